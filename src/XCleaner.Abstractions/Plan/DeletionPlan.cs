namespace XCleaner.Abstractions;

/// <summary>
/// A validated request to remove a set of items. The UI validates, the engine re-validates
/// and executes; the plan carries the safety flags the user consciously chose.
/// </summary>
public sealed record DeletionPlan(
    IReadOnlyList<CleanupItem> Items,
    bool UseRecycleBin,
    bool AllowUserData = false,
    bool AllowProgramFilesMedia = false,
    IReadOnlyList<DeletionFailure>? BlockedItems = null,
    AppDeletionContext? AppContext = null)
{
    /// <summary>
    /// Recomputed on every access; an empty plan gives 0.
    /// </summary>
    public long TotalBytes => Items.Sum(i => i.SizeBytes);
    public int TotalCount => Items.Count;
    /// <summary>
    /// Replaces the positional property so a null list becomes empty, and readers never need a null
    /// check.
    /// </summary>
    public IReadOnlyList<DeletionFailure> BlockedItems { get; init; } = BlockedItems ?? Array.Empty<DeletionFailure>();
}
