namespace XCleaner.Abstractions;

/// <summary>Checks a single target path against the safety rules before it may be removed.</summary>
public interface IPathGuard
{
    /// <summary>
    /// Both flags default to false, so callers that omit them get the strictest check.
    /// </summary>
    GuardVerdict Inspect(string path, bool allowUserData = false, bool allowProgramFilesMedia = false);

    /// <summary>Tells which zone a folder lies in, so that a scan knows whether to show, skip or drill through it.</summary>
    ZoneClassification Classify(string path);
}
