namespace XCleaner.Abstractions;

/// <summary>Outcome of an executed plan; <see cref="LogFilePath"/> points at the persisted audit trail.</summary>
public sealed record DeletionReport(
    int SucceededCount,
    long FreedBytes,
    IReadOnlyList<DeletionFailure> Failures,
    bool Cancelled,
    string LogFilePath = "");
