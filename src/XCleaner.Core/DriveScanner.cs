/*
 * Scans a folder tree in two concurrent parts and merges them into one result. The rule set's
 * evaluation finds cleanup items while a background task walks the top-level folders and builds a
 * FolderNode tree for display. Both parts add to one shared completed-units counter and report
 * through one throttled progress function. Once both finish, the tree is indexed by path, and each
 * found item's size is charged to the deepest node that contains it. A post-order pass then adds
 * child totals into their parents, so the index and the size map must be filled before that pass
 * runs.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using XCleaner.Abstractions;

namespace XCleaner.Core;

public sealed class DriveScanner
{
    /// <summary>
    /// Recursion is off because EnumerateTopDirAsync descends by hand, classifying each folder
    /// before deciding whether to enter it.
    /// </summary>
    private static readonly EnumerationOptions FastEnumOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        BufferSize = 65536,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false
    };

    private readonly IPathGuard _pathGuard;
    private readonly CleanupRuleSet _ruleSet;

    public DriveScanner(IPathGuard? pathGuard = null, CleanupRuleSet? ruleSet = null)
    {
        _pathGuard = pathGuard ?? new PathGuard();
        _ruleSet = ruleSet ?? new CleanupRuleSet();
    }

    public async Task<ScanResult> ScanAsync(
        string rootPath,
        IProgress<ScanProgress>? progress = null,
        Action<CleanupItem>? onItemFound = null,
        Action<FolderNode>? onFolderDiscovered = null,
        string? folderFilterPattern = null,
        CancellationToken ct = default)
    {
        // A blank or missing root fails before any task starts, with a Korean-language message.
        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            throw new DirectoryNotFoundException($"스캔할 디렉터리를 찾을 수 없습니다: '{rootPath}'");
        }

        var sw = Stopwatch.StartNew();
        var fullRoot = Path.GetFullPath(rootPath);
        var rootInfo = new DirectoryInfo(fullRoot);
        var inaccessible = new List<InaccessiblePath>();

        int scannedDirs = 0;
        long scannedBytes = 0;
        int scannedFiles = 0;

        // Pre-count top-level directories for deterministic progress weighting
        List<DirectoryInfo> topLevelDirs = [];
        // If the root cannot be listed, the list stays empty, so the enumeration task has nothing
        // to do and only the rules add to progress.
        try
        {
            topLevelDirs = rootInfo.EnumerateDirectories("*", FastEnumOptions).ToList();
        }
        catch { }

        var ruleCount = _ruleSet.Rules.Count;
        // Keeping at least one folder unit keeps totalUnits above zero even with no rules.
        // Example: 5 rules and 3 top-level folders give 8 units, so 4 completed units show 50%.
        var topLevelCount = Math.Max(1, topLevelDirs.Count);
        var totalUnits = ruleCount + topLevelCount;
        int completedUnits = 0;

        // Throttling: 마지막 보고 시간 및 최소 간격 (100ms)
        long lastReportTimestamp = 0;
        // Converts 0.1 second into Stopwatch timestamp ticks for the throttle below.
        long minIntervalTicks = (long)(Stopwatch.Frequency * 0.1);

        // Called from both the rule progress callback and the enumeration task. A timestamp of 0
        // means nothing has been sent yet, so the first call always reports; force skips the
        // interval check.
        void ReportProgress(string currentPath, bool force = false)
        {
            var now = Stopwatch.GetTimestamp();
            if (!force && lastReportTimestamp > 0 && (now - Volatile.Read(ref lastReportTimestamp)) < minIntervalTicks)
            {
                return;
            }
            Volatile.Write(ref lastReportTimestamp, now);

            // Capped at 99 so that only the final report after aggregation shows 100%.
            var percent = Math.Min(99.0, ((double)Volatile.Read(ref completedUnits) / totalUnits) * 100.0);
            progress?.Report(new ScanProgress(
                currentPath,
                Volatile.Read(ref scannedDirs),
                Volatile.Read(ref scannedBytes),
                Volatile.Read(ref scannedFiles),
                percent,
                Volatile.Read(ref completedUnits),
                totalUnits));
        }

        // Every progress report from the rule set counts as one completed unit.
        void ForwardRuleProgress(ScanProgress p)
        {
            Interlocked.Increment(ref completedUnits);
            ReportProgress(p.CurrentPath);
        }

        // With no callback, null is passed so the rule set has nothing to invoke; otherwise items
        // are streamed through the folder filter first.
        var onItemFoundLocal = onItemFound is null ? null : (Action<CleanupItem>)ForwardRuleItem;
        void ForwardRuleItem(CleanupItem item)
        {
            // An empty pattern lets every item through.
            if (string.IsNullOrWhiteSpace(folderFilterPattern) || PatternMatcher.MatchesFolderPattern(item.Path, folderFilterPattern))
            {
                onItemFound!(item);
            }
        }

        // --- Concurrent Execution: CleanupRuleSet & Root Enumeration run simultaneously ---
        var ruleTask = _ruleSet.EvaluateAsync(_pathGuard, new Progress<ScanProgress>(ForwardRuleProgress), onItemFoundLocal, fullRoot, ct);

        // Build skeleton root node early
        var rootNode = new FolderNode(fullRoot, string.IsNullOrEmpty(rootInfo.Name) ? fullRoot : rootInfo.Name);

        // Start root folder enumeration in Task.Run so UI updates immediately
        var enumTask = Task.Run(ProcessRootFolders, ct);

        // Wait for both the rule evaluation and the enumeration before processing results
        await Task.WhenAll(ruleTask, enumTask);

        // Forced, so the last counts show even if a report went out within the previous 100 ms.
        ReportProgress(fullRoot, force: true);

        // The task has already finished here, so awaiting it only unwraps its result.
        var ruleSetResult = await ruleTask;
        var items = ruleSetResult.Items;
        // Paths the rule set could not read are appended after any recorded during enumeration.
        inaccessible.AddRange(ruleSetResult.Inaccessible);

        // Apply folder filter to the final items list for Completion Dialog
        if (!string.IsNullOrWhiteSpace(folderFilterPattern))
        {
            // The rule set's item list is unfiltered, because the callback only filtered the live
            // stream, so the same pattern is applied again here.
            items = items.Where(i => PatternMatcher.MatchesFolderPattern(i.Path, folderFilterPattern)).ToList();
        }

        // --- Assign nested FolderNodes using path-based layout ---
        var nodeMap = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase);
        // Runs only after enumeration ends, so every node is in the map. Keys are full paths
        // without trailing separators, matched case-insensitively.
        IndexAllNodes(rootNode);

        // Accumulate CleanableBytes for all items directly under each FolderNode
        var directCleanableMap = new Dictionary<FolderNode, long>();
        // Directory items are charged to their own folder; file items are charged to the folder
        // that holds them.
        foreach (var item in items)
        {
            // If IsDirectory==true (built-in Developer Cachesscans), item.Path is the direct cache root folder; do NOT go up one level
            var parentDir = item.IsDirectory ? item.Path : Path.GetDirectoryName(item.Path) ?? item.Path;
            
            // Assign size to the deepest matching FolderNode, or fallback to rootNode if no match
            FolderNode? target = null;
            // Walks upward until a path has a node. Example: for C:\r\a\b\x.tmp, where only C:\r
            // and C:\r\a have nodes, C:\r\a\b misses and C:\r\a matches.
            var current = parentDir;
            while (!string.IsNullOrWhiteSpace(current))
            {
                string full;
                try
                {
                    // GetFullPath can throw on a malformed path; the raw text is then trimmed and
                    // used as is.
                    full = Path.GetFullPath(current).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                catch
                {
                    full = current.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                }
                // On a miss TryGetValue sets target to null, so target stays null if the walk ends
                // without a match.
                if (nodeMap.TryGetValue(full, out target)) break;
                var up = Path.GetDirectoryName(full);
                // Stops at a drive root, where GetDirectoryName gives null, or when going up no
                // longer changes the path.
                if (string.IsNullOrEmpty(up) || string.Equals(up, current, StringComparison.OrdinalIgnoreCase)) break;
                current = up;
            }

            // Items outside every indexed folder count toward the root.
            if (target is null)
                target = rootNode;

            // A node seen for the first time starts from 0.
            directCleanableMap.TryGetValue(target, out var cur);
            directCleanableMap[target] = cur + item.SizeBytes;
        }

        // Post-order aggregation: leaves → parent
        AggregateNode(rootNode);

        // Sent directly rather than through ReportProgress, which would cap it at 99% and might
        // throttle it.
        progress?.Report(new ScanProgress(fullRoot, scannedDirs, scannedBytes, scannedFiles, 100.0, totalUnits, totalUnits));
        sw.Stop();

        // ScannedBytes and ScannedFileCount cover only the files the enumeration walked, not the
        // rule items.
        return new ScanResult
        {
            Root = fullRoot,
            Tree = rootNode,
            Items = items,
            Inaccessible = inaccessible,
            Elapsed = sw.Elapsed,
            ScannedBytes = scannedBytes,
            ScannedFileCount = scannedFiles,
        };

        // Walks the top-level folders one after another. An error other than cancellation ends the
        // walk silently and leaves the remaining folders out, while cancellation propagates and
        // makes the WhenAll await throw.
        async Task ProcessRootFolders()
        {
            try
            {
                foreach (var dir in topLevelDirs)
                {
                    ct.ThrowIfCancellationRequested();
                    await EnumerateTopDirAsync(dir, rootNode);
                    // One unit per finished top-level folder, matching topLevelCount.
                    Interlocked.Increment(ref completedUnits);
                    ReportProgress(dir.FullName);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Ignore inaccessible root access errors during enumeration; ruleTask emits DirectoryInaccessible
            }
        }

        // Recursive walk that adds subfolders to the tree and counts files and folders. Skipping a
        // folder's node does not skip its contents: the folder is still listed, and its children
        // attach to the nearest ancestor that has a node.
        async Task EnumerateTopDirAsync(DirectoryInfo dir, FolderNode currentParent)
        {
            ct.ThrowIfCancellationRequested();
            var classification = _pathGuard.Classify(dir.FullName);
            // A folder counts as excluded when it matches any rule in the Excluded zone, even if
            // PathGuard would allow it.
            var isExcluded = _ruleSet.Rules.Any(r => r.Zone == CleanupZone.Excluded && r.PathPattern.IsMatch(dir.FullName));

            var currentNode = currentParent;
            var isIgnored = classification.Zone == CleanupZone.NeverTouch
                            || isExcluded
                            || CleanupZone.IsSystem(classification.Zone)
                            || CleanupZone.IsApp(classification.Zone)
                            || PatternMatcher.IsIgnoredByPattern(dir.FullName, folderFilterPattern);

            // For deep-drill registry folders (AppData, Developer Caches), drill through without creating node.
            // Exception: if this IS a cleanable target (Zone != NeverTouch && !isExcluded), do NOT drill through!
            var isDrillable = (classification.IncludeInDeepDrill || classification.Zone == CleanupZone.UserDocuments) 
                              && !isExcluded 
                              && (classification.Zone == CleanupZone.NeverTouch || classification.Zone == CleanupZone.Unknown);
            // A non-null LinkTarget marks a symbolic link or junction, which is never drilled
            // through and so always gets its own node unless it is ignored.
            var isLink = dir.LinkTarget is not null;

            // An ignored folder, or a drill-through folder that is not a link, gets no node of its
            // own.
            var skipNode = isIgnored || (isDrillable && !isLink);

            if (!skipNode)
            {
                // Always show active folders in the left pane so users can see child directories and existing junctions
                if (currentNode == rootNode)
                {
                    currentNode = new FolderNode(dir.FullName, dir.Name, currentParent);
                    currentParent.Children.Add(currentNode);
                    onFolderDiscovered?.Invoke(currentNode);
                }
            }

            try
            {
                // Lists one level at a time, using the non-recursive options.
                var entries = dir.EnumerateFileSystemInfos("*", FastEnumOptions);
                foreach (var entry in entries)
                {
                    ct.ThrowIfCancellationRequested();

                    if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                    if (entry is DirectoryInfo child)
                    {
                        var childClassification = _pathGuard.Classify(child.FullName);
                        var childIsExcluded = _ruleSet.Rules.Any(r => r.Zone == CleanupZone.Excluded && r.PathPattern.IsMatch(child.FullName));

                        // Unlike the top-level check, app-zone folders are walked when a folder
                        // filter is set. Routed children are neither entered nor counted.
                        var routeToParent = childClassification.Zone == CleanupZone.NeverTouch 
                                            || childIsExcluded 
                                            || CleanupZone.IsSystem(childClassification.Zone) 
                                            || (CleanupZone.IsApp(childClassification.Zone) && string.IsNullOrWhiteSpace(folderFilterPattern))
                                            || PatternMatcher.IsIgnoredByPattern(child.FullName, folderFilterPattern);

                        if (routeToParent)
                        {
                            continue;
                        }

                        var childIsDrillable = (childClassification.IncludeInDeepDrill || childClassification.Zone == CleanupZone.UserDocuments) 
                                               && !childIsExcluded 
                                               && (childClassification.Zone == CleanupZone.NeverTouch || childClassification.Zone == CleanupZone.Unknown);
                        var childIsLink = child.LinkTarget is not null;

                        // Drill-through children take the current node as parent, so their
                        // subfolders appear directly under it.
                        if (childIsDrillable && !childIsLink)
                        {
                            await EnumerateTopDirAsync(child, currentNode);
                        }
                        else
                        {
                            var childNode = new FolderNode(child.FullName, child.Name, currentNode);
                            currentNode.Children.Add(childNode);
                            onFolderDiscovered?.Invoke(childNode);

                            await EnumerateTopDirAsync(child, childNode);
                        }

                        // Counted only after the child's whole subtree has been walked.
                        Interlocked.Increment(ref scannedDirs);
                    }
                    else
                    {
                        // Only files reach this branch, so the cast holds. Their sizes sum into
                        // the scanned total regardless of cleanup rules.
                        Interlocked.Add(ref scannedBytes, ((FileInfo)entry).Length);
                        Interlocked.Increment(ref scannedFiles);

                        // A report is attempted on every 100th file, and the 100 ms throttle can
                        // still drop it.
                        if (Volatile.Read(ref scannedFiles) % 100 == 0)
                        {
                            ReportProgress(entry.FullName);
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (Exception ex)
            {
                // Access-denied errors are dropped silently; any other error records the folder,
                // keeping whatever entries were read before it.
                inaccessible.Add(new InaccessiblePath(dir.FullName, ex.Message));
            }
        }

        // Depth-first; a later node with the same normalized path overwrites an earlier one.
        void IndexAllNodes(FolderNode node)
        {
            var key = Path.GetFullPath(node.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            nodeMap[key] = node;
            foreach (var child in node.Children)
                IndexAllNodes(child);
        }

        // Post-order: children are summed before their parent. Example: root with 10 direct bytes
        // and child A with 5 direct bytes plus a grandchild with 3 gives A = 8 and root = 18.
        long AggregateNode(FolderNode node)
        {
            directCleanableMap.TryGetValue(node, out var direct);
            long childrenSum = 0;
            foreach (var child in node.Children)
                childrenSum += AggregateNode(child);
            node.CleanableBytes = direct + childrenSum;
            return node.CleanableBytes;
        }
    }
}
