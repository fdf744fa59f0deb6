namespace XCleaner.Abstractions;

/// <summary>
/// Carries application-specific metadata needed by safe deletion.
/// </summary>
public sealed record AppDeletionContext(
    string? InstallLocation = null,
    string? MainExecutable = null,
    string? UninstallTarget = null);
