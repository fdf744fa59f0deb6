namespace XCleaner.Abstractions;

/// <summary>
/// Progress of an executing plan, reported after each item: items done, items in all,
/// bytes freed so far and the item just handled.
/// </summary>
public sealed record DeletionProgress(int CompletedCount, int TotalCount, long FreedBytes, string CurrentPath);
