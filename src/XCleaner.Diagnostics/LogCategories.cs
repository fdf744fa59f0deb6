/*
 * Constant category strings for tagging log entries, each a dotted area and component name, such
 * as Scan.Engine and Scan.Rules.
 */
namespace XCleaner.Diagnostics;

public static class LogCategories
{
    public const string AppLifecycle = "App.Lifecycle";
    public const string ScanEngine = "Scan.Engine";
    public const string ScanRules = "Scan.Rules";
    public const string SafetyGuard = "Safety.Guard";
    public const string DeleteExecutor = "Delete.Executor";
    public const string Reporting = "Report.Client";
    public const string Settings = "App.Settings";
}
