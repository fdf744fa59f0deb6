namespace XCleaner.Abstractions;

/// <summary>
/// Outcome of the safety guard's check on a single target. Every deletion is funnelled through
/// <see cref="IPathGuard.Inspect"/>, so no code path bypasses these rules.
/// </summary>
public enum GuardVerdict
{
    /// <summary>
    /// Allowed is the zero value, so an uninitialised GuardVerdict reads as Allowed.
    /// </summary>
    Allowed,
    ProtectedSystemPath,
    ProtectedUserDataPath,
    DriveRoot,
    ReparsePoint,
    OutsideScanRoot,
    NotFound,
    /// <summary>The path is empty or cannot be resolved; refused (fail closed).</summary>
    Indeterminate,
}
