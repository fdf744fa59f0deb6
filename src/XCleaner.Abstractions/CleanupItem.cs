/*
 * Holds scan output: cleanup candidates, a folder tree with own and subtree figures, unreadable
 * paths with reasons, and a result bundling them.
 */
namespace XCleaner.Abstractions;

public sealed record CleanupItem(
    string Path,
    long SizeBytes,
    int FileCount,
    CleanupCategory Category,
    DateTime LastWriteUtc,
    string Description,
    bool IsDirectory);

/// <summary>
/// Parent is fixed at construction; the child must still be added to the parent's Children
/// separately.
/// </summary>
public sealed class FolderNode(string path, string name, FolderNode? parent = null)
{
    public string Path { get; } = path;
    public string Name { get; } = name;
    public FolderNode? Parent { get; } = parent;
    public List<FolderNode> Children { get; } = [];
    public long SelfSizeBytes { get; set; }
    public int SelfFileCount { get; set; }
    /// <summary>
    /// Stored, not summed from Children; whatever builds the tree must fill it.
    /// </summary>
    public long TotalSizeBytes { get; set; }
    public int TotalFileCount { get; set; }
    public long CleanableBytes { get; set; }
}

public sealed record InaccessiblePath(string Path, string Reason);

public sealed class ScanResult
{
    public required string Root { get; init; }
    public required FolderNode Tree { get; init; }
    public required IReadOnlyList<CleanupItem> Items { get; init; }
    public required IReadOnlyList<InaccessiblePath> Inaccessible { get; init; }
    public required TimeSpan Elapsed { get; init; }
    public required long ScannedBytes { get; init; }
    public required int ScannedFileCount { get; init; }
    /// <summary>
    /// Recomputed on each read: items of 100 and 250 bytes give 350, and empty Items gives 0.
    /// </summary>
    public long CleanableBytes => Items.Sum(i => i.SizeBytes);
}
