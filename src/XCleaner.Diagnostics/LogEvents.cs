/*
 * Numeric event ids for log entries, grouped by thousands: 1xxx for application lifecycle, 2xxx
 * for scanning and deletion, 4xxx for settings, 5xxx for feedback, 6xxx for slow operations and
 * 9xxx for unhandled failures.
 */
namespace XCleaner.Diagnostics;

public static class LogEvents
{
    public const int AppStarted = 1001;
    public const int AppShutdown = 1002;
    public const int LogRetentionApplied = 1010;
    public const int ReportingDisabled = 1020;

    /// <summary>
    /// Scan ids sit at 20xx and deletion ids at 21xx inside the shared 2xxx block, and every value
    /// in the class is distinct.
    /// </summary>
    public const int ScanStarted = 2001;
    public const int ScanCompleted = 2002;
    public const int ScanCancelled = 2003;
    public const int ScanPathInaccessible = 2010;
    public const int RuleMatched = 2020;
    public const int RuleRootMissing = 2021;
    public const int GuardBlocked = 2030;

    public const int DeletionPlanCreated = 2101;
    public const int DeletionCompleted = 2102;
    public const int DeletionCancelled = 2103;
    public const int DeletionItemFailed = 2110;
    public const int RecycleBinFallbackRefused = 2120;

    public const int SettingsChanged = 4001;

    public const int FeedbackSendFailed = 5001;
    public const int FeedbackImageRejected = 5002;
    public const int FeedbackSent = 5003;

    public const int SlowScan = 6001;
    public const int UnhandledException = 9001;
}
