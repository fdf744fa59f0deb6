/*
 * Builds the installed-program list shown to the user. Uninstall entries are read from three
 * registry views and merged by name and version. For each entry an install folder is chosen from
 * the explicit location, the icon path or the uninstaller path. Measure then walks that folder
 * recursively for totals, the deletable share and the largest files, and falls back to the
 * registry's size estimate when no usable folder exists. InstalledAppInfo carries both the
 * registry values and the measured values.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;
using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.Core;

/// <summary>
/// RelativePath is taken against the install folder passed to Measure.
/// </summary>
public sealed record AppOccupiedFile(
    string FilePath,
    string RelativePath,
    long SizeBytes,
    DateTime LastModifiedLocal,
    string Extension)
{
    public string FormattedSize => FormatSize(SizeBytes);

    /// <summary>
    /// Uses 1024-based units with two decimals in the current culture. Example: 1536 gives "1.50
    /// KB"; zero or negative gives "0 B".
    /// </summary>
    public static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F2} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F2} KB";
        return $"{bytes} B";
    }
}

public sealed class InstalledAppInfo
{
    /// <summary>
    /// Holds the registry root key name and the subkey name, joined by a backslash.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string DisplayVersion { get; init; } = string.Empty;
    public string Publisher { get; init; } = string.Empty;
    public string InstallDate { get; init; } = string.Empty;
    /// <summary>
    /// Settable, unlike the registry fields, so the folder can be changed and Measure run again.
    /// </summary>
    public string InstallLocation { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }
    public int FileCount { get; set; }
    public long EstimatedSizeBytes { get; init; }
    public bool IsSizeEstimated { get; set; }
    /// <summary>
    /// True only when the chosen folder is the registry's own InstallLocation rather than one
    /// inferred from the icon or uninstaller path.
    /// </summary>
    public bool HasExplicitInstallLocation { get; init; }

    public long DeletableSizeBytes { get; set; }
    public string FormattedDeletableSize => AppOccupiedFile.FormatSize(DeletableSizeBytes);

    public bool HasOfficialUninstaller => !string.IsNullOrWhiteSpace(UninstallString) || !string.IsNullOrWhiteSpace(QuietUninstallString);
    public string UninstallString { get; init; } = string.Empty;
    public string QuietUninstallString { get; init; } = string.Empty;
    public string DisplayIcon { get; init; } = string.Empty;

    public IReadOnlyList<string> OccupiedFolders { get; set; } = Array.Empty<string>();
    public IReadOnlyList<AppOccupiedFile> TopFiles { get; set; } = Array.Empty<AppOccupiedFile>();

    /// <summary>
    /// True when no folder was measured and the registry estimate is zero. A measured folder
    /// holding 0 bytes still counts as known.
    /// </summary>
    public bool IsSizeUnknown => TotalSizeBytes == 0 && OccupiedFolders.Count == 0;

    public string FormattedTotalSize
    {
        get
        {
            if (IsSizeUnknown) return "알 수 없음";
            return IsSizeEstimated
                ? $"{AppOccupiedFile.FormatSize(TotalSizeBytes)} (추정)"
                : AppOccupiedFile.FormatSize(TotalSizeBytes);
        }
    }
}

/// <summary>
/// 레지스트리 Uninstall 키에 등록된 프로그램을 읽고, 설치 폴더가 차지한 크기와 파일을 잽니다.
/// 레지스트리는 Windows에서만 읽으며, 다른 시스템에서는 빈 목록을 돌려줍니다.
/// </summary>
public static class InstalledAppsScanner
{
    /// <summary>
    /// Opened under each hive and view listed in ReadUninstallEntries.
    /// </summary>
    private const string UninstallKeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>프로그램마다 <see cref="InstalledAppInfo.TopFiles"/>에 담는 가장 큰 파일의 수입니다.</summary>
    private const int TopFileCount = 50;

    /// <summary>
    /// Recurses into subfolders but skips reparse points, so folders reached through links are not
    /// counted.
    /// </summary>
    private static readonly EnumerationOptions EnumOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        RecurseSubdirectories = true,
        ReturnSpecialDirectories = false
    };

    /// <summary>설치된 프로그램을 읽고 각각의 설치 폴더를 잰 뒤 이름순으로 돌려줍니다. UI 스레드 밖에서 실행합니다.</summary>
    public static Task<IReadOnlyList<InstalledAppInfo>> ScanAsync(CancellationToken ct = default)
    {
        // If the token is cancelled before the work starts, the task ends cancelled; cancellation
        // inside the work throws OperationCanceledException.
        return Task.Run<IReadOnlyList<InstalledAppInfo>>(() =>
        {
            if (!OperatingSystem.IsWindows())
            {
                return Array.Empty<InstalledAppInfo>();
            }

            List<InstalledAppInfo> apps = ReadUninstallEntries(ct);
            foreach (InstalledAppInfo app in apps)
            {
                // Folders are measured one program at a time on this one background thread.
                Measure(app, ct);
            }
            return apps.OrderBy(a => a.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
        }, ct);
    }

    /// <summary>
    /// 설치 폴더를 파일 시스템에서 잽니다: 차지한 폴더, 전체 크기와 파일 수, 가장 큰 파일들,
    /// <see cref="AppFileGuard"/>가 지워도 된다고 보는 파일의 합계. 잴 폴더가 없으면 레지스트리의 추정 크기를 씁니다.
    /// </summary>
    public static void Measure(InstalledAppInfo app, CancellationToken ct = default)
    {
        string folder = app.InstallLocation;
        // Example: with no folder and an EstimatedSize of 0, TotalSizeBytes stays 0 and
        // IsSizeEstimated is false, so IsSizeUnknown becomes true.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            app.OccupiedFolders = Array.Empty<string>();
            app.TopFiles = Array.Empty<AppOccupiedFile>();
            app.FileCount = 0;
            app.DeletableSizeBytes = 0;
            app.TotalSizeBytes = app.EstimatedSizeBytes;
            app.IsSizeEstimated = app.EstimatedSizeBytes > 0;
            return;
        }

        // When the uninstaller is msiexec, ExecutablePath gives an empty uninstall target.
        var matcher = AppFileGuard.CreateMatcher(folder, mainExecutable: null,
            uninstallTarget: ExecutablePath(app.UninstallString));
        // Holds at most 50 files. Each new file is added first, then the smallest is removed, so
        // after the 51st file the smallest of the 51 is dropped and the 50 largest remain.
        var largest = new PriorityQueue<FileInfo, long>(); // 가장 작은 것이 먼저 빠지는 힙
        long total = 0, deletable = 0;
        int count = 0;
        foreach (FileInfo file in new DirectoryInfo(folder).EnumerateFiles("*", EnumOptions))
        {
            ct.ThrowIfCancellationRequested();
            total += file.Length;
            count++;
            if (matcher.Inspect(file.FullName).CanDelete)
            {
                deletable += file.Length;
            }
            largest.Enqueue(file, file.Length);
            if (largest.Count > TopFileCount)
            {
                largest.Dequeue();
            }
        }

        app.OccupiedFolders = [folder];
        app.TotalSizeBytes = total;
        app.FileCount = count;
        app.DeletableSizeBytes = deletable;
        app.IsSizeEstimated = false;
        // The heap's items come out in no set order, so they are sorted by size, largest first.
        app.TopFiles = largest.UnorderedItems
            .OrderByDescending(entry => entry.Priority)
            .Select(entry => new AppOccupiedFile(entry.Element.FullName,
                Path.GetRelativePath(folder, entry.Element.FullName), entry.Priority,
                entry.Element.LastWriteTime, entry.Element.Extension))
            .ToList();
    }

    /// <summary>HKLM(64비트·32비트 보기)과 HKCU의 Uninstall 키에서 시스템 구성 요소와 업데이트를 뺀 프로그램을 읽습니다.</summary>
    [SupportedOSPlatform("windows")]
    private static List<InstalledAppInfo> ReadUninstallEntries(CancellationToken ct)
    {
        var apps = new List<InstalledAppInfo>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        (RegistryHive Hive, RegistryView View)[] views =
        [
            (RegistryHive.LocalMachine, RegistryView.Registry64),
            (RegistryHive.LocalMachine, RegistryView.Registry32),
            (RegistryHive.CurrentUser, RegistryView.Default)
        ];
        // The 64-bit machine view is read first, so an entry found there wins over the same
        // program in later views.
        foreach (var (hive, view) in views)
        {
            using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
            using RegistryKey? uninstall = root.OpenSubKey(UninstallKeyPath);
            // A view without the Uninstall key contributes nothing.
            foreach (string name in uninstall?.GetSubKeyNames() ?? [])
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    using RegistryKey? entry = uninstall!.OpenSubKey(name);
                    InstalledAppInfo? app = entry is null ? null : ReadEntry(entry, $"{root.Name}\\{name}");
                    // 같은 프로그램이 여러 보기에 등록되어 있으면 처음 본 것만 둡니다
                    if (app is not null && seen.Add($"{app.DisplayName}\n{app.DisplayVersion}"))
                    {
                        apps.Add(app);
                    }
                }
                catch (System.Security.SecurityException)
                {
                    // 읽을 수 없는 항목은 건너뜁니다
                }
            }
        }
        return apps;
    }

    [SupportedOSPlatform("windows")]
    private static InstalledAppInfo? ReadEntry(RegistryKey entry, string id)
    {
        // A missing value gives an empty string, and numbers become text, so a SystemComponent
        // DWORD of 1 compares equal to "1".
        string Text(string name) => entry.GetValue(name)?.ToString()?.Trim() ?? string.Empty;

        string releaseType = Text("ReleaseType");
        // Entries without a name, system components, child entries with a parent key, and updates
        // or hotfixes are all left out.
        if (Text("DisplayName").Length == 0 || Text("SystemComponent") == "1" || Text("ParentKeyName").Length > 0 ||
            releaseType.Contains("Update", StringComparison.OrdinalIgnoreCase) ||
            releaseType.Contains("Hotfix", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string explicitLocation = Path.TrimEndingDirectorySeparator(Text("InstallLocation").Trim('"'));
        // Candidates are tried in order and the first that passes IsAppFolder wins. If none
        // passes, the location is empty and Measure uses the estimate.
        string location = new[]
        {
            explicitLocation,
            Path.GetDirectoryName(ExecutablePath(Text("DisplayIcon"))) ?? string.Empty,
            Path.GetDirectoryName(ExecutablePath(Text("UninstallString"))) ?? string.Empty
        }.FirstOrDefault(IsAppFolder) ?? string.Empty;

        return new InstalledAppInfo
        {
            Id = id,
            DisplayName = Text("DisplayName"),
            DisplayVersion = Text("DisplayVersion"),
            Publisher = Text("Publisher"),
            InstallDate = Text("InstallDate"),
            InstallLocation = location,
            HasExplicitInstallLocation = location.Length > 0 && location == explicitLocation,
            EstimatedSizeBytes = entry.GetValue("EstimatedSize") is int kb ? (uint)kb * 1024L : 0,
            UninstallString = Text("UninstallString"),
            QuietUninstallString = Text("QuietUninstallString"),
            DisplayIcon = Text("DisplayIcon")
        };
    }

    /// <summary>명령줄(또는 "경로,아이콘 번호")의 실행 파일 경로입니다. msiexec는 프로그램의 파일이 아니므로 빈 문자열입니다.</summary>
    private static string ExecutablePath(string commandLine)
    {
        string file = AppUninstaller.ParseCommandLine(commandLine).FileName;
        // Matches msiexec by file name, case-insensitively, with or without an extension.
        return Path.GetFileNameWithoutExtension(file).Equals("msiexec", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : file;
    }

    /// <summary>설치 폴더로 쓸 수 있는 절대 경로인지 봅니다. 드라이브 루트와 Windows 폴더 아래(System32의 rundll32 등)는 프로그램 폴더가 아닙니다.</summary>
    private static bool IsAppFolder(string folder)
    {
        // If the Windows folder path is empty, the under-Windows check is skipped.
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // An empty string fails the first test. A bare root such as C:\ equals its own path root
        // and is rejected. Whether the folder exists is checked later, in Measure.
        return Path.IsPathFullyQualified(folder) && Path.GetPathRoot(folder) != folder &&
               (windows.Length == 0 || !PathGuard.IsSameOrUnder(folder, windows));
    }
}
