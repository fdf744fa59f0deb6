using System.IO;
using System.Windows;
using Velopack;
using XCleaner.App.ViewModels;
using XCleaner.App.Views;
using XCleaner.Diagnostics;
using ZalnoRel.Report.Client;

namespace XCleaner.App;

/// <summary>
/// 프로그램의 시작점입니다. 세션 로그와 의견 전송을 준비하고, 처리되지 않은 예외를 기록하며 주 창을 엽니다.
/// </summary>
public partial class App : Application
{
    /// <summary>이번 실행의 세션 로그입니다.</summary>
    public static XCleanerLog Log { get; private set; } = null!;

    /// <summary>의견 전송 클라이언트입니다. 제품 키가 없으면 null입니다.</summary>
    public static XCleanerReportApi? Reports { get; private set; }

    /// <summary><see cref="Reports"/>가 null인 이유입니다 (의견 창에 보입니다).</summary>
    public static string? ReportingUnavailableReason { get; private set; }

    /// <summary>직전 실행이 남긴 치명 오류 로그(로그 폴더로 옮긴 것)입니다. 없으면 null입니다.</summary>
    public static string? PendingCrashLogPath { get; private set; }

    /// <summary>Velopack이 설치·업데이트 명령을 먼저 처리한 뒤 WPF를 시작합니다.</summary>
    [STAThread]
    public static void Main()
    {
        // This must run before any WPF object exists, because Velopack handles its install and
        // update hooks here and can end the process.
        VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The log is opened before any exception handler is attached, because every handler writes
        // to it.
        Log = XCleanerLog.Open();
        // Handled is never set, so the dispatcher exception still ends the app after it is logged.
        DispatcherUnhandledException += (_, args) => Log.WriteCritical("Dispatcher", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject is typed object, so a thrown value that is not an Exception is not
            // logged.
            if (args.ExceptionObject is Exception ex)
            {
                Log.WriteCritical("AppDomain", ex);
            }
        };
        TaskScheduler.UnobservedTaskException += (_, args) => Log.WriteCritical("TaskScheduler", args.Exception);

        Log.Write(BinaryLogLevel.Information, LogEvents.AppStarted, LogCategories.AppLifecycle, "Application started",
            new Dictionary<string, string> { ["version"] = XCleanerReportApi.ResolveVersion() });

        // This must follow Log.Open, because the crash log is moved into Log.Directory.
        PendingCrashLogPath = TakePendingCrashLog();

        var productKey = XCleanerReportApi.TryResolveProductKey();
        if (productKey is null)
        {
            ReportingUnavailableReason = $"의견 전송이 구성되지 않았습니다 ({XCleanerReportApi.ProductKeyVariable} 없음).";
            Log.Write(BinaryLogLevel.Information, LogEvents.ReportingDisabled, LogCategories.Reporting,
                "Reporting disabled: no product key");
        }
        else
        {
            Reports = new XCleanerReportApi(productKey, redactor: Log.Redactor);
        }

        // The window is created last, so Reports and ReportingUnavailableReason are already set
        // when the view model reads them.
        MainWindow = new MainWindow { DataContext = new MainViewModel() };
        MainWindow.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Write(BinaryLogLevel.Information, LogEvents.AppShutdown, LogCategories.AppLifecycle, "Application shut down",
            new Dictionary<string, string> { ["exitCode"] = e.ApplicationExitCode.ToString() });
        Reports?.Dispose();
        // The log is disposed after the shutdown entry is written, and nothing may log after this
        // point.
        Log.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// 직전 실행의 치명 오류 로그를 로그 폴더로 옮겨, 한 번만 보낼지 묻게 합니다. 없거나 옮기지 못하면 null입니다.
    /// </summary>
    private static string? TakePendingCrashLog()
    {
        var source = XCleanerLog.CriticalLogPath;
        if (!File.Exists(source))
        {
            return null;
        }

        try
        {
            // The name is stamped in UTC to the second. If the target already exists, File.Move
            // throws IOException and the method returns null.
            var target = Path.Combine(Log.Directory, $"critical-{DateTime.UtcNow:yyyyMMdd-HHmmss}.xlogb");
            File.Move(source, target);
            return target;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
