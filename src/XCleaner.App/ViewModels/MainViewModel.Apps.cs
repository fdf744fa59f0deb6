/*
 * Runs the installed-apps tab: it scans registered programs into view models, moves checked
 * occupied files to the recycle bin, and runs official uninstallers, then offers to clear leftover
 * files. Every deletion here builds a DeletionPlan with UseRecycleBin set and goes through
 * ExecuteAppPlanAsync, which logs the plan and calls the shared ExecuteDeletionAsync. Destructive
 * actions check CanOperate (and SelectedApp where one app is meant), then ask for confirmation,
 * then bracket the work with BeginOperation and EndOperation. The uninstall methods rescan the app
 * list only after EndOperation has run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 앱 탭: 설치된 프로그램 검색, 프로그램이 차지한 파일 삭제, 공식 제거와 잔여 파일 정리를 담당합니다.
/// 창이 결과를 받지 않는 호출이므로 확인과 결과 안내를 MessageBox로 직접 합니다.
/// </summary>
public sealed partial class MainViewModel
{
    private InstalledAppViewModel? _selectedApp;
    private bool _isAppScanning;

    public ObservableCollection<InstalledAppViewModel> InstalledApps { get; } = new();

    public InstalledAppViewModel? SelectedApp
    {
        get => _selectedApp;
        set => SetField(ref _selectedApp, value);
    }

    public bool IsAppScanning
    {
        get => _isAppScanning;
        // The setter is private so that only ScanInstalledAppsAsync toggles the scanning flag.
        private set => SetField(ref _isAppScanning, value);
    }

    /// <summary>
    /// 레지스트리에 등록된 프로그램을 검색해 앱 목록을 새로 채웁니다.
    /// </summary>
    public async Task ScanInstalledAppsAsync()
    {
        // Re-entry guard: a second call while a scan runs returns at once. This flag is separate
        // from CanOperate, so app scans do not block other operations.
        if (IsAppScanning)
        {
            return;
        }

        IsAppScanning = true;
        StatusText = "설치된 프로그램을 검색하는 중...";
        try
        {
            var apps = await InstalledAppsScanner.ScanAsync();
            // The list is cleared only after the scan returns, so a failed scan keeps the previous
            // list on screen.
            InstalledApps.Clear();
            foreach (var app in apps)
            {
                InstalledApps.Add(new InstalledAppViewModel(app));
            }

            StatusText = $"설치된 프로그램 {InstalledApps.Count:N0}개를 찾았습니다.";
        }
        catch (Exception ex)
        {
            // Any exception becomes a status message instead of reaching the caller.
            StatusText = "설치된 프로그램 검색 실패: " + ex.Message;
        }
        finally
        {
            IsAppScanning = false;
        }
    }

    public void NotifyCheckedAppsChanged()
    {
        // The checked count is recomputed from the whole list on every call.
        StatusText = $"체크한 앱 {InstalledApps.Count(a => a.IsChecked):N0}개";
    }

    /// <summary>
    /// 선택한 앱에서 체크한 파일을 휴지통으로 보냅니다. 실행에 필요한 파일인지는 엔진 안에서 AppFileGuard가 판정합니다.
    /// </summary>
    public async Task DeleteSelectedOccupiedFilesAsync()
    {
        // The app is captured once, so changing the selection while the confirmation box is open
        // does not change which app is affected.
        var app = SelectedApp;
        if (app is null || !CanOperate)
        {
            return;
        }

        if (app.SelectedFileCount == 0)
        {
            MessageBox.Show("삭제할 파일을 먼저 체크해 주세요.", "선택 파일 삭제", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Each checked file becomes a one-file AppRemnant item. Its local modification time is
        // converted to UTC to match the LastWriteUtc field.
        var items = app.OccupiedFiles
            .Where(f => f.IsSelected)
            .Select(f => new CleanupItem(
                Path: f.Model.FilePath,
                SizeBytes: f.Model.SizeBytes,
                FileCount: 1,
                Category: CleanupCategory.AppRemnant,
                LastWriteUtc: f.Model.LastModifiedLocal.ToUniversalTime(),
                Description: $"[{app.DisplayName}] 프로그램 파일",
                IsDirectory: false))
            .ToList();
        // The context gives the engine the install folder and the uninstaller's file name, parsed
        // from UninstallString, for its own checks on which files to skip. No main executable is
        // supplied.
        var context = new AppDeletionContext(
            InstallLocation: app.InstallLocation,
            MainExecutable: null,
            UninstallTarget: AppUninstaller.ParseCommandLine(app.Info.UninstallString).FileName);
        // Only plan.TotalCount and plan.TotalBytes are used for the confirmation text before the
        // plan runs.
        var plan = new DeletionPlan(items, UseRecycleBin: true, AppContext: context);

        if (MessageBox.Show(
                $"[{app.DisplayName}] 선택한 파일 {plan.TotalCount:N0}개({FormatSize(plan.TotalBytes)})를 휴지통으로 이동하시겠습니까?\n\n" +
                "실행 파일·라이브러리·제거 관리자처럼 프로그램 실행에 필요한 파일은 삭제하지 않고 건너뜁니다.",
                "선택 파일 삭제 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // ExecuteDeletionAsync calls BeginOperation again, so the running-operation count reaches
        // two. CanOperate stays false until both levels have ended.
        BeginOperation();
        try
        {
            ShowAppDeletionReport(await ExecuteAppPlanAsync(plan));

            StatusText = $"{app.DisplayName} 사용 용량을 다시 측정하는 중...";
            // Measure runs on the thread pool and updates app.Info. RefreshFiles then rebuilds the
            // file list from the re-measured TopFiles, and the new total size is shown.
            await Task.Run(() => InstalledAppsScanner.Measure(app.Info));
            app.RefreshFiles();
            StatusText = $"{app.DisplayName}: {app.Info.FormattedTotalSize}";
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>
    /// 선택한 앱의 공식 제거 관리자를 실행하고, 남은 파일이 있으면 정리할지 묻습니다.
    /// </summary>
    public async Task UninstallSelectedAppAsync(bool quiet)
    {
        var app = SelectedApp;
        if (app is null || !CanOperate)
        {
            return;
        }

        if (MessageBox.Show(
                $"{app.DisplayName}을(를) 제거하시겠습니까?\n\n프로그램의 공식 제거 관리자를 실행하고, 끝나면 남은 파일을 확인합니다.",
                "앱 제거 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        BeginOperation();
        try
        {
            StatusText = $"{app.DisplayName} 제거 관리자 실행 중...";
            // The quiet flag is passed through to the uninstaller call unchanged.
            var (success, error) = await AppUninstaller.RunOfficialUninstallerAsync(app.Info, quiet);
            if (!success)
            {
                StatusText = $"{app.DisplayName} 제거 실패";
                MessageBox.Show($"{app.DisplayName} 제거 실패: {error}", "오류", MessageBoxButton.OK, MessageBoxImage.Error);
                // Returning inside the try still runs EndOperation in finally. It also skips the
                // list rescan below, so a failed uninstall leaves the app list as it was.
                return;
            }

            // The residual offer receives just this one app.
            await OfferResidualRemovalAsync($"{app.DisplayName} 제거 관리자가 종료되었습니다.", new[] { app });
        }
        finally
        {
            EndOperation();
        }

        // The rescan runs after EndOperation; it uses the IsAppScanning guard, not CanOperate.
        await ScanInstalledAppsAsync();
    }

    /// <summary>
    /// 체크한 앱을 한 번의 확인으로 차례로 제거하고, 끝에 결과와 남은 파일을 한꺼번에 알립니다.
    /// </summary>
    public async Task UninstallCheckedAppsAsync()
    {
        // The checked apps are snapshotted before any prompt, so unchecking during the
        // confirmation does not change the batch.
        var apps = InstalledApps.Where(a => a.IsChecked).ToList();
        if (!CanOperate)
        {
            return;
        }

        if (apps.Count == 0)
        {
            MessageBox.Show("제거할 앱을 먼저 체크해 주세요.", "체크한 앱 제거", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (MessageBox.Show(
                $"체크한 앱 {apps.Count:N0}개를 차례로 제거하시겠습니까?\n\n" +
                string.Join("\n", apps.Select(a => "• " + a.DisplayName)) +
                "\n\n각 프로그램의 공식 제거 관리자가 순서대로 실행됩니다.",
                "체크한 앱 제거 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        BeginOperation();
        try
        {
            var finished = new List<InstalledAppViewModel>();
            var failures = new List<string>();
            foreach (var app in apps)
            {
                // The position counts the apps already handled plus one. For example, with three
                // apps after one success and one failure, the status reads [3/3].
                StatusText = $"[{finished.Count + failures.Count + 1}/{apps.Count}] {app.DisplayName} 제거 관리자 실행 중...";
                var (success, error) = await AppUninstaller.RunOfficialUninstallerAsync(app.Info);
                if (success)
                {
                    finished.Add(app);
                }
                else
                {
                    // A failure does not stop the loop; the remaining apps are still uninstalled
                    // in order.
                    failures.Add($"• {app.DisplayName}: {error}");
                }
            }

            string summary = $"제거 관리자 실행 완료 {finished.Count:N0}개, 실패 {failures.Count:N0}개";
            if (failures.Count > 0)
            {
                summary += "\n\n" + string.Join("\n", failures);
            }

            // Only apps whose uninstaller succeeded are checked for leftovers. Failures appear
            // only as lines in the summary.
            await OfferResidualRemovalAsync(summary, finished);
        }
        finally
        {
            EndOperation();
        }

        await ScanInstalledAppsAsync();
    }

    public static void OpenFolderInExplorer(string path)
    {
        if (Directory.Exists(path))
        {
            // The path is quoted so that folders with spaces reach Explorer as one argument.
            // Nothing happens when the folder does not exist.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true });
        }
    }

    public static void OpenFileInExplorer(string filePath) => MediaScanner.OpenInExplorer(filePath);

    /// <summary>
    /// 제거한 앱들의 잔여 파일 계획을 만들어 개수와 크기를 알리고, 동의하면 엔진으로 휴지통에 보냅니다.
    /// </summary>
    private async Task OfferResidualRemovalAsync(string summary, IReadOnlyList<InstalledAppViewModel> apps)
    {
        StatusText = "남은 파일을 확인하는 중...";
        // Residual plans for all the apps are built on the thread pool with the shared path guard.
        // Their items are merged into one list.
        var items = await Task.Run(() => apps
            .SelectMany(a => AppUninstaller.CreateResidualDeletionPlan(a.Info, _pathGuard).Items)
            .ToList());
        StatusText = $"남은 파일 {items.Count:N0}개";

        // With nothing left, the summary is shown alone and no plan is created.
        if (items.Count == 0)
        {
            MessageBox.Show(summary + "\n\n남은 파일이 없습니다.", "앱 제거", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // This plan has no AppContext; only the residual plan builder has chosen its items.
        var plan = new DeletionPlan(items, UseRecycleBin: true);
        if (MessageBox.Show(
                summary + $"\n\n설치 폴더에 남은 파일이 {plan.TotalCount:N0}개({FormatSize(plan.TotalBytes)}) 있습니다. 휴지통으로 이동하시겠습니까?\n\n" +
                "※ 제거를 취소했거나 프로그램이 아직 설치되어 있다면 '아니요'를 눌러 주세요.",
                "남은 파일 정리",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            ShowAppDeletionReport(await ExecuteAppPlanAsync(plan));
        }
    }

    /// <summary>
    /// 앱 탭의 삭제 계획을 기록하고, 다른 탭과 같은 길(<see cref="ExecuteDeletionAsync"/> → 삭제 엔진)로 실행합니다.
    /// </summary>
    private async Task<DeletionReport> ExecuteAppPlanAsync(DeletionPlan plan)
    {
        LogPlanCreated(plan);
        ResetDeletionProgress();
        // The plan runs with CancellationToken.None, so it cannot be cancelled. The progress label
        // uses the file unit.
        return await ExecuteDeletionAsync(plan, new Progress<DeletionProgress>(p => ReportDeletionProgress(p, "파일")), CancellationToken.None);
    }

    /// <summary>
    /// 삭제한 개수, 확보한 용량, 삭제하지 않은 파일과 그 이유를 알립니다.
    /// </summary>
    private static void ShowAppDeletionReport(DeletionReport report)
    {
        // Freed bytes come from the engine report, not from the plan's estimate.
        string text = $"{report.SucceededCount:N0}개 파일을 삭제했습니다. (확보한 용량: {FormatSize(report.FreedBytes)})";
        if (report.Failures.Count > 0)
        {
            // At most ten failure lines are listed. For example, with thirteen failures, ten lines
            // are shown and a tail line counts the other three.
            text += $"\n\n삭제하지 않은 파일 {report.Failures.Count:N0}개:\n" +
                    string.Join("\n", report.Failures.Take(10).Select(f => $"• {Path.GetFileName(f.Path)}: {f.Reason}"));
            if (report.Failures.Count > 10)
            {
                text += $"\n… 외 {report.Failures.Count - 10:N0}개";
            }
        }

        // The deletion log path is added only when the engine returned one.
        if (!string.IsNullOrEmpty(report.LogFilePath))
        {
            text += $"\n\n삭제 기록: {report.LogFilePath}";
        }

        // The icon becomes a warning whenever any file was not deleted.
        MessageBox.Show(text, "삭제 결과", MessageBoxButton.OK,
            report.Failures.Count > 0 ? MessageBoxImage.Warning : MessageBoxImage.Information);
    }
}
