namespace XCleaner.Abstractions;

/// <summary>Why an item could not be removed. Blocked = a safety guard refused it.</summary>
public enum DeletionFailureKind { Error, Blocked, RecycleUnavailable }

/// <summary>One item's removal failure, reported back to the UI.</summary>
public sealed record DeletionFailure(string Path, string Reason, DeletionFailureKind Kind = DeletionFailureKind.Error);
