/*
 * Declares eighteen category values numbered from zero in declaration order, so inserting or
 * reordering members changes their underlying integers.
 */
namespace XCleaner.Abstractions;

/// <summary>The kinds of junk the cleaner understands.</summary>
public enum CleanupCategory
{
    WindowsTemp,
    UserTemp,
    WindowsUpdateCache,
    SetupAndUpgradeLeftover,
    SystemLog,
    CrashDump,
    Prefetch,
    ThumbnailCache,
    BrowserCache,
    ShaderCache,
    PackageManagerCache,
    RecycleBin,
    DevelopmentCache,
    ApplicationCache,
    DeliveryOptimization,
    Media,
    AppRemnant,
    Other,
}
