namespace XCleaner.Abstractions;

/// <summary>Checks a single target path against the safety rules before it may be removed.</summary>
public interface IPathGuard
{
    GuardVerdict Inspect(string path, bool allowUserData = false, bool allowProgramFilesMedia = false);
}
