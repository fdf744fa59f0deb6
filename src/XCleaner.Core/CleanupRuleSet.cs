/*
 * Builds a list of cleanup rules from well-known Windows, GPU driver, browser, developer tool and
 * app cache folders. Each rule is a root folder with a category, a description, a minimum age and
 * a flag that says whether subfolders count as items, and only roots that exist when the list is
 * built are kept. EvaluateAsync runs every rule in parallel through EvaluateRule, which filters
 * top-level entries by name, link status, age and the path guard, and sizes matched folders with
 * CalculateDirectorySize. Worker results merge into shared lists under one lock. Recycle bin
 * totals per drive and a project artifact scan of the target root are then appended.
 */
using XCleaner.Abstractions;

namespace XCleaner.Core;

/// <summary>
/// Pairs a rule list, chosen once at construction, with the scanning logic. The rule building and
/// evaluation helpers are static, so only EvaluateAsync and Rules depend on the instance.
/// </summary>
public sealed class CleanupRuleSet
{
    /// <summary>
    /// Rules that EvaluateAsync walks; set once in the constructor and never replaced.
    /// </summary>
    private readonly IReadOnlyList<CleanupRule> _rules;

    /// <summary>
    /// Adds rules for editor, IDE, package manager, chat, media and game client caches and for the
    /// Downloads folder. Each group is skipped when its base folder argument is empty or
    /// whitespace. Version and product folders are found by enumeration, so how many rules come out
    /// depends on what is installed.
    /// </summary>
    private static void RegisterDevelopmentAndAppRules(List<CleanupRule> rules, string localAppData, string appData, string userProfile)
    {
        // 1. VS Code (app data)
        if (!string.IsNullOrWhiteSpace(appData))
        {
            // Every VS Code rule hangs off this roaming folder. File-only rules (MatchDirectories
            // false) look only at files directly in their cache folder, while the others also
            // offer each top-level subfolder as one item.
            var codeRoot = Path.Combine(appData, "Code");
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(codeRoot, "Cache", "Cache_Data"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Visual Studio Code의 웹 뷰 및 에디터 HTTP 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(3),
                MatchDirectories = false
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(codeRoot, "CachedData"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Visual Studio Code의 V8 자바스크립트 컴파일 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(3),
                MatchDirectories = true
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(codeRoot, "Code Cache", "js"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Visual Studio Code의 자바스크립트 코드 바이트코드 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(3),
                MatchDirectories = false
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(codeRoot, "GPUCache"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Visual Studio Code 렌더링 GPU 셰이더 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(3),
                MatchDirectories = false
            });

            // Logs use a 7-day age instead of the 3 days used by the caches above, so logs written
            // in the last week are not offered.
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(codeRoot, "logs"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Visual Studio Code 과거 실행 로그 파일입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });
        }

        // 2. Visual Studio, JetBrains, Yarn, Golang (local app data)
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            // Visual Studio ComponentModelCache
            var vsRoot = Path.Combine(localAppData, "Microsoft", "VisualStudio");
            // Checked first so enumeration only runs on a folder that exists. Each subfolder is
            // treated as one version and gets its own ComponentModelCache rule if that cache
            // exists.
            if (Directory.Exists(vsRoot))
            {
                // An access or I/O error while listing ends this loop but keeps the rules already
                // added, so the rest of the list is still built.
                try
                {
                    foreach (var versionDir in Directory.EnumerateDirectories(vsRoot))
                    {
                        var cachePath = Path.Combine(versionDir, "ComponentModelCache");
                        AddIfExists(rules, new CleanupRule
                        {
                            Root = cachePath,
                            Category = CleanupCategory.DevelopmentCache,
                            Description = "Visual Studio MEF 확장 컴포넌트 모델 캐시입니다.",
                            MinimumAge = TimeSpan.FromDays(7),
                            MatchDirectories = true
                        });
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
            }

            // JetBrains caches & log
            var jetBrainsRoot = Path.Combine(localAppData, "JetBrains");
            if (Directory.Exists(jetBrainsRoot))
            {
                try
                {
                    // Same pattern as Visual Studio: each product folder can add a caches rule and
                    // a log rule, and each is added only if that folder is present.
                    foreach (var productDir in Directory.EnumerateDirectories(jetBrainsRoot))
                    {
                        var cachePath = Path.Combine(productDir, "caches");
                        AddIfExists(rules, new CleanupRule
                        {
                            Root = cachePath,
                            Category = CleanupCategory.DevelopmentCache,
                            Description = "JetBrains IDE(IntelliJ/Rider 등)의 인덱스 및 심볼 캐시입니다.",
                            MinimumAge = TimeSpan.FromDays(7),
                            MatchDirectories = true
                        });

                        var logPath = Path.Combine(productDir, "log");
                        AddIfExists(rules, new CleanupRule
                        {
                            Root = logPath,
                            Category = CleanupCategory.DevelopmentCache,
                            Description = "JetBrains IDE(IntelliJ/Rider 등) 과거 실행 로그입니다.",
                            MinimumAge = TimeSpan.FromDays(7),
                            MatchDirectories = true
                        });
                    }
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
            }

            // Yarn Cache
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Yarn", "Cache"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Yarn 패키지 관리자 다운로드 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            // Go build cache
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "go-build"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Go 프로그래밍 언어 빌드 아티팩트 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            // Python pip cache
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "pip", "cache"),
                Category = CleanupCategory.PackageManagerCache,
                Description = "Python pip 패키지 다운로드 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            // NuGet v3-cache
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "NuGet", "v3-cache"),
                Category = CleanupCategory.PackageManagerCache,
                Description = ".NET NuGet 패키지 메타데이터 및 HTTP 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(14),
                MatchDirectories = true
            });
        }

        // 3. Rust, Gradle (user profile)
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            // Rust Cargo registry
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(userProfile, ".cargo", "registry", "cache"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Rust Cargo 패키지 레지스트리 다운로드 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(14),
                MatchDirectories = true
            });

            // Gradle build cache
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(userProfile, ".gradle", "caches", "build-cache-1"),
                Category = CleanupCategory.DevelopmentCache,
                Description = "Gradle 빌드 캐시 파일입니다.",
                MinimumAge = TimeSpan.FromDays(14),
                MatchDirectories = true
            });
        }

        // 4. npm (app data), Discord, Slack, Telegram
        if (!string.IsNullOrWhiteSpace(appData))
        {
            // npm cache
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(appData, "npm-cache"),
                Category = CleanupCategory.PackageManagerCache,
                Description = "Node.js npm 패키지 다운로드 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            // Discord cache
            RegisterElectronApp(rules, Path.Combine(appData, "discord"), "Discord");

            // Slack cache
            RegisterElectronApp(rules, Path.Combine(appData, "Slack"), "Slack");

            // Telegram cache
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(appData, "Telegram Desktop", "tdata", "temp"),
                Category = CleanupCategory.ApplicationCache,
                Description = "Telegram 메신저의 미디어 임시 캐시 파일입니다.",
                MinimumAge = TimeSpan.FromHours(24),
                MatchDirectories = true
            });
        }

        // 5. Spotify, Steam (local app data)
        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            // Spotify caches
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Spotify", "Storage"),
                Category = CleanupCategory.ApplicationCache,
                Description = "Spotify 음악 스트리밍 오프라인/재생 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(3),
                MatchDirectories = true
            });
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Spotify", "Data"),
                Category = CleanupCategory.ApplicationCache,
                Description = "Spotify 임시 로컬 데이터입니다.",
                MinimumAge = TimeSpan.FromDays(3),
                MatchDirectories = true
            });

            // Steam htmlcache
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Steam", "htmlcache", "Cache", "Cache_Data"),
                Category = CleanupCategory.ApplicationCache,
                Description = "Steam 클라이언트 내장 웹 브라우저 캐시입니다.",
                MinimumAge = TimeSpan.FromHours(24),
                MatchDirectories = false
            });
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Steam", "htmlcache", "Code Cache", "js"),
                Category = CleanupCategory.ApplicationCache,
                Description = "Steam 클라이언트 내장 브라우저 자바스크립트 캐시입니다.",
                MinimumAge = TimeSpan.FromHours(24),
                MatchDirectories = false
            });
        }

        // 6. Downloads folder (user profile)
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            // Added with its own existence check instead of AddIfExists, to the same effect.
            // MatchDirectories is false, so only files directly in Downloads that are at least 30
            // days old are offered, and nothing inside its subfolders.
            var downloadsPath = Path.Combine(userProfile, "Downloads");
            if (Directory.Exists(downloadsPath))
            {
                rules.Add(new CleanupRule
                {
                    Root = downloadsPath,
                    Category = CleanupCategory.SetupAndUpgradeLeftover,
                    Description = "30일 이상 지난 100MB 이상 대용량 설치/압축 패키지 파일입니다.",
                    MinimumAge = TimeSpan.FromDays(30),
                    MatchDirectories = false
                });
            }
        }
    }

    /// <summary>
    /// Adds GPU shader cache and browser cache rules. When localAppData is empty the early return
    /// below skips everything here, including the NV_Cache rule under programData and the Opera
    /// rules under appData.
    /// </summary>
    private static void RegisterGpuAndBrowserRules(List<CleanupRule> rules, string localAppData, string programData, string appData)
    {
        if (string.IsNullOrWhiteSpace(localAppData))
        {
            return;
        }

        // 1. GPU & Graphics Shader Caches
        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(localAppData, "D3DSCache"),
            Category = CleanupCategory.ShaderCache,
            Description = "DirectX 게임 및 그래픽 렌더링 셰이더 캐시입니다.",
            MinimumAge = TimeSpan.FromDays(7),
            MatchDirectories = true
        });

        // Each vendor cache is registered separately, and AddIfExists drops those for drivers that
        // have no folder.
        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(localAppData, "NVIDIA", "DXCache"),
            Category = CleanupCategory.ShaderCache,
            Description = "NVIDIA 그래픽 드라이버 DirectX 셰이더 캐시입니다.",
            MinimumAge = TimeSpan.FromDays(7),
            MatchDirectories = true
        });

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(localAppData, "NVIDIA", "GLCache"),
            Category = CleanupCategory.ShaderCache,
            Description = "NVIDIA 그래픽 드라이버 OpenGL/Vulkan 셰이더 캐시입니다.",
            MinimumAge = TimeSpan.FromDays(7),
            MatchDirectories = true
        });

        // NV_Cache sits under ProgramData, not the user profile, so it also needs programData to
        // be resolved.
        if (!string.IsNullOrWhiteSpace(programData))
        {
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(programData, "NVIDIA Corporation", "NV_Cache"),
                Category = CleanupCategory.ShaderCache,
                Description = "NVIDIA 시스템 그래픽 연산 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });
        }

        // AMD, Intel
        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(localAppData, "AMD", "DxCache"),
            Category = CleanupCategory.ShaderCache,
            Description = "AMD 그래픽 드라이버 DirectX 셰이더 캐시입니다.",
            MinimumAge = TimeSpan.FromDays(7),
            MatchDirectories = true
        });

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(localAppData, "AMD", "GLCache"),
            Category = CleanupCategory.ShaderCache,
            Description = "AMD 그래픽 드라이버 OpenGL 셰이더 캐시입니다.",
            MinimumAge = TimeSpan.FromDays(7),
            MatchDirectories = true
        });

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(localAppData, "Intel", "ShaderCache"),
            Category = CleanupCategory.ShaderCache,
            Description = "Intel 그래픽 드라이버 셰이더 캐시입니다.",
            MinimumAge = TimeSpan.FromDays(7),
            MatchDirectories = true
        });

        // 2. Browsers
        // Google Chrome
        RegisterChromiumBrowser(rules, Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default"), "Google Chrome");

        // Microsoft Edge
        RegisterChromiumBrowser(rules, Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default"), "Microsoft Edge");

        // Brave Browser
        RegisterChromiumBrowser(rules, Path.Combine(localAppData, "BraveSoftware", "Brave-Browser", "User Data", "Default"), "Brave Browser");

        // Naver Whale
        RegisterChromiumBrowser(rules, Path.Combine(localAppData, "Naver", "Naver Whale", "User Data", "Default"), "Naver Whale");

        // Vivaldi
        RegisterChromiumBrowser(rules, Path.Combine(localAppData, "Vivaldi", "User Data", "Default"), "Vivaldi");

        // Opera & Opera GX (roaming appData)
        if (!string.IsNullOrWhiteSpace(appData))
        {
            // These paths point straight at the Opera profile folder, with no User Data\Default
            // layer, so that folder is passed as the profile root.
            RegisterChromiumBrowser(rules, Path.Combine(appData, "Opera Software", "Opera Stable"), "Opera");
            RegisterChromiumBrowser(rules, Path.Combine(appData, "Opera Software", "Opera GX Stable"), "Opera GX");
        }

        // Firefox
        var firefoxProfilesDir = Path.Combine(localAppData, "Mozilla", "Firefox", "Profiles");
        if (Directory.Exists(firefoxProfilesDir))
        {
            try
            {
                // Each Firefox profile folder gets its own pair of rules. The cache2 entries are
                // matched as single files after 24 hours, while startupCache also offers
                // subfolders after 3 days.
                foreach (var profileDir in Directory.EnumerateDirectories(firefoxProfilesDir))
                {
                    var cache2Path = Path.Combine(profileDir, "cache2", "entries");
                    AddIfExists(rules, new CleanupRule
                    {
                        Root = cache2Path,
                        Category = CleanupCategory.BrowserCache,
                        Description = "Mozilla Firefox 웹 브라우저의 웹 콘텐츠 캐시입니다.",
                        MinimumAge = TimeSpan.FromHours(24),
                        MatchDirectories = false
                    });

                    var startupCachePath = Path.Combine(profileDir, "startupCache");
                    AddIfExists(rules, new CleanupRule
                    {
                        Root = startupCachePath,
                        Category = CleanupCategory.BrowserCache,
                        Description = "Mozilla Firefox 웹 브라우저의 시작 가속 캐시입니다.",
                        MinimumAge = TimeSpan.FromDays(3),
                        MatchDirectories = true
                    });
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
        }
    }

    /// <summary>
    /// Passing null builds the default rules here from the current user's folders, so the set of
    /// roots is fixed at construction. A supplied list is used as given.
    /// </summary>
    public CleanupRuleSet(IReadOnlyList<CleanupRule>? rules = null)
    {
        _rules = rules ?? CreateDefaultRules();
    }

    public IReadOnlyList<CleanupRule> Rules => _rules;

    /// <summary>
    /// Returns matched items and the paths that could not be read. Work runs in three steps: all
    /// rules in parallel, then recycle bins, then project artifacts under targetRoot. In the rule
    /// step, onItemFound can be called from several worker threads at once, because EvaluateRule
    /// invokes it outside the lock. Cancellation through ct comes out as
    /// OperationCanceledException, while other failures in the last two steps are swallowed.
    /// </summary>
    public async Task<(IReadOnlyList<CleanupItem> Items, IReadOnlyList<InaccessiblePath> Inaccessible)> EvaluateAsync(
        IPathGuard guard,
        IProgress<ScanProgress>? progress = null,
        Action<CleanupItem>? onItemFound = null,
        string? targetRoot = null,
        CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var inaccessible = new List<InaccessiblePath>();
        // Guards items, inaccessible, both counters and progress reporting across parallel workers
        // and the later steps.
        var lockObj = new object();

        // One worker per logical processor, and Math.Max keeps the value at least 1. The token
        // stops new rules from being scheduled once it is cancelled.
        var parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount),
            CancellationToken = ct
        };

        int scannedDirs = 0;
        long scannedBytes = 0;

        // Each rule is evaluated on its own worker into private lists, so the lock is held only
        // for the merge and not during disk I/O. The order of items across rules depends on which
        // worker finishes first.
        await Parallel.ForEachAsync(_rules, parallelOptions, (rule, token) =>
        {
            // A cancelled scan starts no new disk work for further rules.
            token.ThrowIfCancellationRequested();

            var (ruleItems, ruleInaccessible, ruleDirs, ruleBytes) = EvaluateRule(rule, guard, onItemFound, token);

            lock (lockObj)
            {
                items.AddRange(ruleItems);
                inaccessible.AddRange(ruleInaccessible);
                scannedDirs += ruleDirs;
                scannedBytes += ruleBytes;

                // Reported under the lock, so the scannedDirs and scannedBytes values arrive in
                // rising order. rule.Root names the rule just finished, and the trailing fields
                // are always zero in this step.
                progress?.Report(new ScanProgress(rule.Root, scannedDirs, scannedBytes, 0, 0.0, 0, 0));
            }
            return ValueTask.CompletedTask;
        });

        // True when no target is given or the target is a whole drive. For example, C:\ has root
        // C:\, both trim to C: and match, while C:\Projects differs from C: and so skips the
        // recycle bins. Short-circuiting keeps TrimEnd from running on a null targetRoot.
        var isTargetDriveRoot = string.IsNullOrWhiteSpace(targetRoot) ||
                                  string.Equals(Path.GetPathRoot(targetRoot)?.TrimEnd('\\'), targetRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

        if (OperatingSystem.IsWindows() && isTargetDriveRoot)
        {
            // The catch filter lets cancellation escape. Any other failure ends this step, and bin
            // items already added stay in the list.
            try
            {
                // With a target, only its drive root is queried. Otherwise every ready fixed drive
                // is queried, which leaves removable and network drives out.
                var drives = !string.IsNullOrWhiteSpace(targetRoot)
                    ? new[] { Path.GetPathRoot(targetRoot) ?? targetRoot }
                    : DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).Select(d => d.RootDirectory.FullName);

                // Ignoring case keeps the same drive from being queried twice when two roots
                // differ only in letter case.
                foreach (var drive in drives.Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    ct.ThrowIfCancellationRequested();
                    // Only non-empty bins become items; a failed query or zero bytes adds nothing.
                    if (RecycleBinHelper.TryQuery(drive, out long rbBytes, out long rbCount) && rbBytes > 0)
                    {
                        // The whole bin becomes one directory item. FileCount is clamped, so a
                        // count of 3,000,000,000 becomes 2,147,483,647. LastWriteUtc is set to the
                        // scan time.
                        var rbItem = new CleanupItem(
                            Path: Path.Combine(drive, "$Recycle.Bin"),
                            SizeBytes: rbBytes,
                            FileCount: (int)Math.Min(int.MaxValue, rbCount),
                            Category: CleanupCategory.RecycleBin,
                            LastWriteUtc: DateTime.UtcNow,
                            Description: $"{drive} 드라이브의 휴지통에 보관 중인 삭제 파일입니다 (영구 비우기 가능).",
                            IsDirectory: true);

                        // Here the callback runs under the lock, unlike in the rule step.
                        lock (lockObj)
                        {
                            items.Add(rbItem);
                            onItemFound?.Invoke(rbItem);
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Ignore recycle bin enumeration failures
            }
        }

        // Project artifact scan
        if (!string.IsNullOrWhiteSpace(targetRoot) && Directory.Exists(targetRoot))
        {
            // Runs for any existing targetRoot, whether or not it is a drive root. The scanner
            // gets onItemFound and reports items itself, so only adding them to the shared list
            // happens here, under the lock. A failure other than cancellation keeps the items
            // already added.
            try
            {
                foreach (var item in ProjectArtifactScanner.ScanProjectArtifacts(targetRoot, guard, null, onItemFound, ct))
                {
                    lock (lockObj)
                    {
                        items.Add(item);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Ignore project artifact scanning exceptions
            }
        }

        return (items, inaccessible);
    }

    /// <summary>
    /// Scans one rule's root and goes deeper only inside matched folders. With MatchDirectories
    /// true, each top-level subfolder is a candidate measured as a whole and the top-level files
    /// are checked too; with false, only top-level files are checked. Returns the items, the
    /// unreadable paths, the number of folders actually measured, and the bytes of all measured
    /// folders and files.
    /// </summary>
    public static (IReadOnlyList<CleanupItem> Items, IReadOnlyList<InaccessiblePath> Inaccessible, int ScannedDirectories, long ScannedBytes) EvaluateRule(CleanupRule rule, IPathGuard guard, Action<CleanupItem>? onItemFound = null, CancellationToken ct = default)
    {
        var items = new List<CleanupItem>();
        var inaccessible = new List<InaccessiblePath>();
        var scannedDirectories = 0;
        var scannedBytes = 0L;

        // A root that has vanished since the rules were built gives empty results instead of an
        // error.
        if (!Directory.Exists(rule.Root))
        {
            return (items, inaccessible, scannedDirectories, scannedBytes);
        }

        var rootInfo = new DirectoryInfo(rule.Root);
        // Entries written after this moment are too new. For example, with MinimumAge of 7 days
        // and a scan at day 10 noon, the threshold is day 3 noon: an entry written on day 5 is
        // skipped and one from day 1 is kept.
        var threshold = DateTime.UtcNow - rule.MinimumAge;

        if (rule.MatchDirectories)
        {
            IEnumerable<DirectoryInfo> topLevelDirs;
            // If the root cannot be listed, it is recorded as inaccessible and the whole rule
            // ends, file pass included.
            try
            {
                topLevelDirs = rootInfo.EnumerateDirectories(rule.Pattern, SearchOption.TopDirectoryOnly);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                inaccessible.Add(new InaccessiblePath(rule.Root, ex.Message));
                return (items, inaccessible, scannedDirectories, scannedBytes);
            }

            foreach (var candidate in topLevelDirs)
            {
                ct.ThrowIfCancellationRequested();

                // Exclusions compare only the entry name, ignoring case.
                if (rule.ExcludeNames.Contains(candidate.Name, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Junctions and symbolic links are never candidates, so sizing does not follow
                // links out of the root.
                if (candidate.Attributes.HasFlag(FileAttributes.ReparsePoint))
                {
                    continue;
                }

                // Any exception while reading the timestamp, not only access errors, skips the
                // entry without recording it as inaccessible.
                try
                {
                    if (candidate.LastWriteTimeUtc > threshold)
                    {
                        continue;
                    }
                }
                catch
                {
                    continue;
                }

                // Any guard verdict other than Allowed skips the candidate before it is sized.
                if (guard.Inspect(candidate.FullName, false, false) != GuardVerdict.Allowed)
                {
                    continue;
                }

                // The counters grow for every measured folder, even one that turns out empty.
                // Errors inside the folder are passed up but do not stop it from becoming an item.
                var (size, entryCount, dirInaccessible) = CalculateDirectorySize(candidate, ct);
                scannedDirectories += 1;
                scannedBytes += size;
                if (dirInaccessible.Count > 0)
                {
                    inaccessible.AddRange(dirInaccessible);
                }

                // A folder with zero bytes and no readable files is not reported. A folder holding
                // only zero-length files still is, because entryCount counts files.
                if (size > 0 || entryCount > 0)
                {
                    var newItem = new CleanupItem(
                        candidate.FullName,
                        size,
                        entryCount,
                        rule.Category,
                        candidate.LastWriteTimeUtc,
                        rule.Description,
                        IsDirectory: true);
                    items.Add(newItem);
                    onItemFound?.Invoke(newItem);
                }
            }
        }

        // This pass runs for every rule, after the folder pass when there is one. A listing
        // failure here returns early but keeps any folder items already collected.
        IEnumerable<FileInfo> files;
        try
        {
            files = rootInfo.EnumerateFiles(rule.Pattern, SearchOption.TopDirectoryOnly);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            inaccessible.Add(new InaccessiblePath(rule.Root, ex.Message));
            return (items, inaccessible, scannedDirectories, scannedBytes);
        }

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();

            if (rule.ExcludeNames.Contains(file.Name, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                continue;
            }

            // Same age, link and guard filters as for folders; a timestamp read failure again
            // skips silently.
            try
            {
                if (file.LastWriteTimeUtc > threshold)
                {
                    continue;
                }
            }
            catch
            {
                continue;
            }

            if (guard.Inspect(file.FullName, false, false) != GuardVerdict.Allowed)
            {
                continue;
            }

            // A file whose length cannot be read is recorded as inaccessible and skipped. A
            // zero-length file passes and becomes an item, unlike an empty folder.
            long fileSize;
            try
            {
                fileSize = file.Length;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                inaccessible.Add(new InaccessiblePath(file.FullName, ex.Message));
                continue;
            }

            // File bytes add to scannedBytes but leave scannedDirectories unchanged, and each file
            // item carries a count of 1.
            scannedBytes += fileSize;
            var newFileItem = new CleanupItem(
                file.FullName,
                fileSize,
                1,
                rule.Category,
                file.LastWriteTimeUtc,
                rule.Description,
                IsDirectory: false);
            items.Add(newFileItem);
            onItemFound?.Invoke(newFileItem);
        }

        return (items, inaccessible, scannedDirectories, scannedBytes);
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion, so deep trees cannot overflow
    /// the call stack. EntryCount counts files only. For example, a folder with a.txt of 10 bytes
    /// and sub\b.txt of 20 bytes gives 30 bytes and 2 entries.
    /// </summary>
    public static (long Bytes, int EntryCount, IReadOnlyList<InaccessiblePath> Inaccessible) CalculateDirectorySize(DirectoryInfo dir, CancellationToken ct = default)
    {
        long bytes = 0;
        int count = 0;
        var inaccessible = new List<InaccessiblePath>();

        var stack = new Stack<DirectoryInfo>();
        stack.Push(dir);

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = stack.Pop();

            // One try covers a whole folder. If listing fails partway, files already counted stay
            // in the totals, subfolders not yet pushed are never visited, and the folder is
            // recorded once as inaccessible.
            try
            {
                foreach (var file in current.EnumerateFiles())
                {
                    // Linked files are left out, so the walk does not count data that lives
                    // outside dir.
                    if (file.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        continue;
                    }

                    // A failed length read is recorded for that file alone, and the rest of the
                    // folder keeps counting.
                    try
                    {
                        bytes += file.Length;
                        count++;
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
                    {
                        inaccessible.Add(new InaccessiblePath(file.FullName, ex.Message));
                    }
                }

                foreach (var subDir in current.EnumerateDirectories())
                {
                    // Skipping linked folders keeps the walk inside dir and stops it from looping
                    // through a junction that points back up the tree.
                    if (subDir.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        continue;
                    }
                    stack.Push(subDir);
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                inaccessible.Add(new InaccessiblePath(current.FullName, ex.Message));
            }
        }

        return (bytes, count, inaccessible);
    }

    /// <summary>
    /// Resolves the well-known folders once and passes them to the three registration groups.
    /// GetFolderPath returns an empty string for a folder it cannot resolve, and the groups test
    /// for this with IsNullOrWhiteSpace. Only rules whose roots exist now are returned, in order:
    /// system, then GPU and browser, then development and apps.
    /// </summary>
    public static IReadOnlyList<CleanupRule> CreateDefaultRules()
    {
        var rules = new List<CleanupRule>();

        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var temp = Path.GetTempPath();

        RegisterSystemRules(rules, windows, programData, temp, localAppData);
        RegisterGpuAndBrowserRules(rules, localAppData, programData, appData);
        RegisterDevelopmentAndAppRules(rules, localAppData, appData, userProfile);

        return rules;
    }

    /// <summary>
    /// Existence is tested when the rule is built. EvaluateRule tests it again at scan time because
    /// the folder may be removed in between.
    /// </summary>
    private static void AddIfExists(List<CleanupRule> rules, CleanupRule rule)
    {
        if (Directory.Exists(rule.Root))
        {
            rules.Add(rule);
        }
    }

    /// <summary>
    /// Covers only the profile folder passed in, and a missing profile adds no rules. Every rule
    /// here matches files only and uses a 24-hour age.
    /// </summary>
    private static void RegisterChromiumBrowser(List<CleanupRule> rules, string profileRoot, string browserName)
    {
        if (!Directory.Exists(profileRoot))
        {
            return;
        }

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(profileRoot, "Cache", "Cache_Data"),
            Category = CleanupCategory.BrowserCache,
            Description = $"{browserName} 웹 브라우저의 임시 웹 콘텐츠 캐시입니다.",
            MinimumAge = TimeSpan.FromHours(24),
            MatchDirectories = false
        });

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(profileRoot, "Code Cache", "js"),
            Category = CleanupCategory.BrowserCache,
            Description = $"{browserName} 웹 브라우저의 스크립트 컴파일 캐시입니다.",
            MinimumAge = TimeSpan.FromHours(24),
            MatchDirectories = false
        });

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(profileRoot, "Code Cache", "wasm"),
            Category = CleanupCategory.BrowserCache,
            Description = $"{browserName} 웹 브라우저의 WebAssembly 컴파일 캐시입니다.",
            MinimumAge = TimeSpan.FromHours(24),
            MatchDirectories = false
        });

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(profileRoot, "GPUCache"),
            Category = CleanupCategory.BrowserCache,
            Description = $"{browserName} 웹 브라우저의 하드웨어 가속 GPU 캐시입니다.",
            MinimumAge = TimeSpan.FromHours(24),
            MatchDirectories = false
        });
    }

    /// <summary>
    /// Same shape as the Chromium helper without the wasm cache: three file-only 24-hour rules
    /// under the app's folder, or none if that folder is missing.
    /// </summary>
    private static void RegisterElectronApp(List<CleanupRule> rules, string appRoot, string appName)
    {
        if (!Directory.Exists(appRoot))
        {
            return;
        }

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(appRoot, "Cache", "Cache_Data"),
            Category = CleanupCategory.ApplicationCache,
            Description = $"{appName} 메신저의 임시 웹/미디어 캐시 파일입니다.",
            MinimumAge = TimeSpan.FromHours(24),
            MatchDirectories = false
        });

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(appRoot, "Code Cache", "js"),
            Category = CleanupCategory.ApplicationCache,
            Description = $"{appName} 메신저의 자바스크립트 컴파일 캐시입니다.",
            MinimumAge = TimeSpan.FromHours(24),
            MatchDirectories = false
        });

        AddIfExists(rules, new CleanupRule
        {
            Root = Path.Combine(appRoot, "GPUCache"),
            Category = CleanupCategory.ApplicationCache,
            Description = $"{appName} 메신저의 그래픽 렌더링 GPU 캐시입니다.",
            MinimumAge = TimeSpan.FromHours(24),
            MatchDirectories = false
        });
    }

    /// <summary>
    /// Adds rules for the Windows folder, ProgramData, temp folders, and per-user crash dump and
    /// thumbnail folders. Each block is skipped when its base path is empty.
    /// </summary>
    private static void RegisterSystemRules(List<CleanupRule> rules, string windows, string programData, string temp, string localAppData)
    {
        if (!string.IsNullOrWhiteSpace(windows))
        {
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "Temp"),
                Category = CleanupCategory.WindowsTemp,
                Description = "시스템 및 서비스에서 생성한 임시 파일입니다.",
                MinimumAge = TimeSpan.FromHours(24),
                MatchDirectories = true
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "SoftwareDistribution", "Download"),
                Category = CleanupCategory.WindowsUpdateCache,
                Description = "다운로드가 완료되어 설치된 Windows 업데이트 패키지 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            // The pattern limits matching to prefetch files, and only those directly in Prefetch
            // are considered.
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "Prefetch"),
                Category = CleanupCategory.Prefetch,
                Description = "앱 실행 속도를 돕기 위해 기록된 프리페치 데이터입니다.",
                Pattern = "*.pf",
                MinimumAge = TimeSpan.FromDays(14),
                MatchDirectories = false
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "Minidump"),
                Category = CleanupCategory.CrashDump,
                Description = "블루스크린(BSOD) 발생 시 기록된 커널 미니덤프 파일입니다.",
                Pattern = "*.dmp",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = false
            });

            // The root here is the Windows folder itself, so the File.Exists check and the
            // exact-name pattern keep this rule to that one dump. MatchDirectories false stops any
            // subfolder of Windows from being offered.
            if (File.Exists(Path.Combine(windows, "MEMORY.DMP")))
            {
                AddIfExists(rules, new CleanupRule
                {
                    Root = windows,
                    Category = CleanupCategory.CrashDump,
                    Description = "블루스크린(BSOD) 발생 시 기록된 전체 메모리 덤프 파일입니다.",
                    Pattern = "MEMORY.DMP",
                    MinimumAge = TimeSpan.FromDays(14),
                    MatchDirectories = false
                });
            }

            // Only top-level .log files in Logs are matched; the CBS and DISM subfolders are
            // reached through their own rules below.
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "Logs"),
                Category = CleanupCategory.SystemLog,
                Description = "Windows 시스템 구성요소 및 설치 로그 파일입니다.",
                Pattern = "*.log",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = false
            });

            // Two rules share this root, one per pattern, and their patterns do not overlap, so no
            // file is reported by both.
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "Logs", "CBS"),
                Category = CleanupCategory.SystemLog,
                Description = "Windows 구성요소 기반 서비스(CBS)의 과거 로그 및 압축 백업입니다.",
                Pattern = "CbsPersist_*.log",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = false
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "Logs", "CBS"),
                Category = CleanupCategory.SystemLog,
                Description = "Windows 구성요소 기반 서비스(CBS)의 압축된 과거 로그 보관 파일입니다.",
                Pattern = "*.cab",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = false
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "Logs", "DISM"),
                Category = CleanupCategory.SystemLog,
                Description = "Windows 배포 이미지 서비스(DISM) 로그 파일입니다.",
                Pattern = "*.log",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = false
            });

            // No Pattern is set, so this rule uses CleanupRule's default pattern and keeps its
            // 30-day age for setup leftovers.
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "Panther"),
                Category = CleanupCategory.SetupAndUpgradeLeftover,
                Description = "Windows 설치 및 업그레이드 작업 완료 후 남겨진 셋업 로그입니다.",
                MinimumAge = TimeSpan.FromDays(30),
                MatchDirectories = false
            });
            // This cache sits under the NetworkService profile inside the Windows folder, so it
            // depends on the windows argument and not on localAppData.
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(windows, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache"),
                Category = CleanupCategory.DeliveryOptimization,
                Description = "피어 투 피어 Windows 업데이트 분산을 위해 캐시된 전달 최적화 파일입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });
        }

        // ProgramData copies of the Delivery Optimization and error reporting folders; the
        // per-user error reporting folders follow in the localAppData block.
        if (!string.IsNullOrWhiteSpace(programData))
        {
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(programData, "Microsoft", "Windows", "DeliveryOptimization", "Cache"),
                Category = CleanupCategory.DeliveryOptimization,
                Description = "공용 데이터 영역에 저장된 전달 최적화 업데이트 캐시입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportArchive"),
                Category = CleanupCategory.CrashDump,
                Description = "시스템 전체 프로그램 오류 보고 보관 파일입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(programData, "Microsoft", "Windows", "WER", "ReportQueue"),
                Category = CleanupCategory.CrashDump,
                Description = "전송 대기 중인 시스템 오류 보고 큐 데이터입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(programData, "Microsoft", "Windows", "WER", "Temp"),
                Category = CleanupCategory.CrashDump,
                Description = "오류 보고 작성 중 생성된 시스템 임시 진단 파일입니다.",
                MinimumAge = TimeSpan.FromHours(24),
                MatchDirectories = true
            });
        }

        // Added with its own checks. GetTempPath normally ends with a separator, which is why the
        // comparison below trims it.
        if (!string.IsNullOrWhiteSpace(temp) && Directory.Exists(temp))
        {
            rules.Add(new CleanupRule
            {
                Root = temp,
                Category = CleanupCategory.UserTemp,
                Description = "사용자 애플리케이션이 작업 도중 생성한 임시 파일입니다.",
                MinimumAge = TimeSpan.FromHours(24),
                MatchDirectories = true
            });
        }

        if (!string.IsNullOrWhiteSpace(localAppData))
        {
            var userTemp = Path.Combine(localAppData, "Temp");
            if (Directory.Exists(userTemp))
            {
                // Prevents a second rule for the same folder, which would report every temp item
                // twice. For example, a temp path of C:\Users\name\AppData\Local\Temp\ trims to
                // the same text as userTemp, so this rule is skipped; if temp points somewhere
                // else, both rules are kept.
                if (!string.Equals(userTemp, temp?.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
                {
                    rules.Add(new CleanupRule
                    {
                        Root = userTemp,
                        Category = CleanupCategory.UserTemp,
                        Description = "사용자 로컬 앱 데이터 영역의 임시 파일입니다.",
                        MinimumAge = TimeSpan.FromHours(24),
                        MatchDirectories = true
                    });
                }
            }

            // Crash dumps are matched as single .dmp files after 24 hours, while the error
            // reporting folders below are offered as whole subfolders.
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "CrashDumps"),
                Category = CleanupCategory.CrashDump,
                Description = "응용 프로그램 비정상 종료 시 기록된 크래시 메모리 덤프입니다.",
                Pattern = "*.dmp",
                MinimumAge = TimeSpan.FromHours(24),
                MatchDirectories = false
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportArchive"),
                Category = CleanupCategory.CrashDump,
                Description = "사용자 응용 프로그램 오류 보고 보관 파일입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue"),
                Category = CleanupCategory.CrashDump,
                Description = "전송 대기 중인 사용자 오류 보고 데이터입니다.",
                MinimumAge = TimeSpan.FromDays(7),
                MatchDirectories = true
            });

            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Microsoft", "Windows", "WER", "Temp"),
                Category = CleanupCategory.CrashDump,
                Description = "사용자 오류 보고 작성 중 생성된 임시 데이터입니다.",
                MinimumAge = TimeSpan.FromHours(24),
                MatchDirectories = true
            });

            // Only thumbnail database files directly in the Explorer folder match; other files
            // there are left alone.
            AddIfExists(rules, new CleanupRule
            {
                Root = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer"),
                Category = CleanupCategory.ThumbnailCache,
                Description = "파일 탐색기의 이미지 및 동영상 미리보기 캐시 파일입니다.",
                Pattern = "thumbcache_*.db",
                MinimumAge = TimeSpan.FromDays(3),
                MatchDirectories = false
            });
        }
    }
}
