using XCleaner.Abstractions;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;


namespace XCleaner.Core;

public enum MediaType
{
    Video,
    Image,
}

/// <summary>
/// LastWriteLocal holds local time, taken from FileInfo.LastWriteTime.
/// </summary>
public sealed record MediaItem(
        string Path,
        string Name,
        long SizeBytes,
        DateTime LastWriteLocal,
        MediaType Type,
        string Extension);

/// <summary>
/// Media File Scanner.
///
/// Hard requirement: ALL file enumeration and size calculation must occur ONLY inside
/// the user-selected root path. No fixed drive roots (C:\, D:\) or hardcoded paths.
/// If user selects "Downloads", scanning covers ONLY Downloads. Do not auto-select the drive root.
/// </summary>
public sealed class MediaScanner
{
    /// <summary>
    /// Matching is case-insensitive, so .JPG and .jpg are the same extension.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".bmp",
        ".gif",
        ".webp",
        ".raw",
        ".heic",
        ".tiff",
        ".tif",
        ".ico",
        ".svg"
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4",
        ".mkv",
        ".avi",
        ".mov",
        ".wmv",
        ".flv",
        ".webm",
        ".m4v",
        ".ts",
        ".3gp",
        ".mpeg",
        ".mpg"
    };

    private static readonly EnumerationOptions FastEnumOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        BufferSize = 65536,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
    };

    /// <summary>
    /// Collects video and image items found under the user-selected root into a result list.
    /// Partial results are returned if the operation is cancelled while scanning.
    /// Optionally filter by a folder name pattern (e.g. "*webcam*" or "cam").
    /// </summary>
    public static async Task<IReadOnlyList<MediaItem>> ScanMediaAsync(
        string rootPath,
        long minSizeBytes = 1048576,
        Action<MediaItem>? onMediaFound = null,
        IProgress<string>? progress = null,
        string? folderFilterPattern = null,
        CancellationToken ct = default)
    {
        // A blank or missing root returns an empty list rather than throwing.
        var result = new List<MediaItem>();

        if (string.IsNullOrWhiteSpace(rootPath) || !Directory.Exists(rootPath))
        {
            return result;
        }

        // A token that is already cancelled before the delegate starts makes this await throw.
        // Cancellation after that point returns the partial list.
        await Task.Run(() =>
        {
            // Media files can be directly inside root, or inside subdirectories.
            // We do top-directory and query recursive for subdirectories.

            var rootDir = new DirectoryInfo(rootPath);
            if (!rootDir.Exists)
            {
                // The root is checked again because it can disappear between the first check and
                // this delegate running.
                return;
            }

            // Walk the tree one directory at a time, querying video and image
            // extensions separately in each directory.

            var directories = new Stack<DirectoryInfo>();
            // This is a depth-first walk on an explicit stack. Subfolders are popped in reverse
            // enumeration order.
            directories.Push(rootDir);

            while (directories.Count > 0)
            {
                if (ct.IsCancellationRequested)
                {
                    return;
                }

                var currentDir = directories.Pop();
                progress?.Report($"Scanning: {currentDir.FullName}");

                // Check if this directory matches the folder name filter
                var dirMatchesFilter = string.IsNullOrWhiteSpace(folderFilterPattern) || PatternMatcher.MatchesFolderPattern(currentDir.FullName, folderFilterPattern);

                // Recursive search: enumerate subdirectories for next level.
                try
                {
                    // A folder that cannot be listed simply contributes no subfolders. Its own
                    // files are still queried.
                    foreach (var subDir in currentDir.EnumerateDirectories("*", FastEnumOptions))
                    {
                        directories.Push(subDir);
                    }
                }
                catch (Exception)
                {
                    // skip inaccessible directories
                }

                // If a folder filter is active and this directory doesn't match,
                // skip the file enumeration but still recurse into subdirectories
                if (!dirMatchesFilter)
                {
                    // A non-matching folder contributes no files, but its subfolders have already
                    // been queued and are still searched.
                    continue;
                }

                // Query both video and image extensions in this directory
                var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                // One query runs per extension in each folder. The seen set keeps a file that
                // matches two patterns from being reported twice.
                foreach (var ext in VideoExtensions)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        foreach (var file in currentDir.EnumerateFiles($"*{ext}", FastEnumOptions))
                        {
                            if (ct.IsCancellationRequested)
                            {
                                return;
                            }

                            if (!seenFiles.Add(file.FullName))
                            {
                                continue;
                            }

                            // Files smaller than minSizeBytes are dropped; the default is 1048576
                            // bytes, which is 1 MiB. A file is recorded as seen before this check.
                            if (file.Length < minSizeBytes)
                            {
                                continue;
                            }

                            var item = new MediaItem(
                                Path: file.FullName,
                                Name: file.Name,
                                SizeBytes: file.Length,
                                LastWriteLocal: file.LastWriteTime,
                                Type: MediaType.Video,
                                Extension: file.Extension);

                            result.Add(item);
                            // The callback runs on the thread-pool thread doing the scan, not on
                            // the caller's context.
                            onMediaFound?.Invoke(item);
                        }
                    }
                    catch (Exception)
                    {
                        // skip inaccessible directories
                    }
                }

                foreach (var ext in ImageExtensions)
                {
                    if (ct.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        foreach (var file in currentDir.EnumerateFiles($"*{ext}", FastEnumOptions))
                        {
                            if (ct.IsCancellationRequested)
                            {
                                return;
                            }

                            if (!seenFiles.Add(file.FullName))
                            {
                                continue;
                            }

                            if (file.Length < minSizeBytes)
                            {
                                continue;
                            }

                            var item = new MediaItem(
                                Path: file.FullName,
                                Name: file.Name,
                                SizeBytes: file.Length,
                                LastWriteLocal: file.LastWriteTime,
                                Type: MediaType.Image,
                                Extension: file.Extension);

                            result.Add(item);
                            onMediaFound?.Invoke(item);
                        }
                    }
                    catch (Exception)
                    {
                        // skip inaccessible directories
                    }
                }
            }
        }, ct);

        return result;
    }

    /// <summary>
    /// Open a file with the system's default image/video viewer.
    /// </summary>
    public static bool OpenFileWithDefaultViewer(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = filePath,
                UseShellExecute = true,
            };

            // UseShellExecute makes the file open through its registered association instead of
            // being run as a program.
            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Open the containing folder in Explorer and select the file.
    /// </summary>
    public static bool OpenInExplorer(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            // The /select argument opens the containing folder with the file highlighted. The path
            // is quoted so spaces survive.
            var psi = new ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{filePath}\"",
                UseShellExecute = true,
            };

            Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds a folder tree from already-discovered media items. The scan root becomes the tree
    /// root; each item contributes its size and count to its own directory's node, and totals
    /// roll up the hierarchy. Directories outside the root path are ignored.
    /// </summary>
    public static FolderNode BuildFolderTree(string rootPath, IEnumerable<MediaItem> items)
    {
        var root = NormalizeDirectoryPath(rootPath);
        var rootNode = new FolderNode(root, root);
        var nodes = new Dictionary<string, FolderNode>(StringComparer.OrdinalIgnoreCase) { [root] = rootNode };

        foreach (var item in items)
        {
            var dir = Path.GetDirectoryName(item.Path);
            if (string.IsNullOrEmpty(dir))
            {
                continue;
            }

            var normalized = NormalizeDirectoryPath(dir);
            // Items whose folder lies outside the root get no node and are not counted anywhere.
            var node = EnsureNodeHierarchy(normalized, root, nodes);
            if (node is not null)
            {
                node.SelfSizeBytes += item.SizeBytes;
                node.SelfFileCount++;
            }
        }

        ComputeTotalsAndSort(rootNode);
        return rootNode;
    }

    private static FolderNode? EnsureNodeHierarchy(string dir, string root, Dictionary<string, FolderNode> nodes)
    {
        if (nodes.TryGetValue(dir, out var existing))
        {
            return existing;
        }

        // Only track directories that live at or under the root.
        if (!PathGuard.IsSameOrUnder(dir, root) || dir.Length <= root.Length)
        {
            // Directories outside the root, and any path no longer than the root, get no node.
            return null;
        }

        // Parent nodes are created first by recursion, so every new node hangs under an existing
        // one.
        var parentDir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        if (string.IsNullOrEmpty(parentDir))
        {
            return null;
        }

        var normalizedParent = NormalizeDirectoryPath(parentDir);
        // If no parent node can be made, the new node is attached directly to the root.
        var parentNode = EnsureNodeHierarchy(normalizedParent, root, nodes) ?? nodes[root];

        var name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        var node = new FolderNode(dir, string.IsNullOrEmpty(name) ? dir : name);
        parentNode.Children.Add(node);
        nodes[dir] = node;
        return node;
    }

    private static void ComputeTotalsAndSort(FolderNode node)
    {
        long total = node.SelfSizeBytes;
        int count = node.SelfFileCount;

        foreach (var child in node.Children)
        {
            // Children are totalled first (post-order), so their totals are ready before they are
            // added here.
            ComputeTotalsAndSort(child);
            total += child.TotalSizeBytes;
            count += child.TotalFileCount;
        }

        node.TotalSizeBytes = total;
        node.TotalFileCount = count;
        // Every media file counts as cleanable, so cleanable bytes equal the total size.
        node.CleanableBytes = total;

        // Children are sorted largest first by total size.
        node.Children.Sort(static (a, b) => b.TotalSizeBytes.CompareTo(a.TotalSizeBytes));
    }

    // Trailing separators are trimmed; drive roots get theirs back in the "X:\" form
    // so string comparisons treat them consistently.
    private static string NormalizeDirectoryPath(string path)
    {
        var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // For example, C:\ is trimmed to C: and gets its separator back as C:\, while D:\Media\
        // becomes D:\Media.
        return full.Length == 2 && full[1] == ':' ? full + Path.DirectorySeparatorChar : full;
    }
}
