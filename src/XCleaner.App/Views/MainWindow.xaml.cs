/*
 * Code-behind for the main window. It restores and saves window size, position, pane width, grid
 * column widths, sort order and the selected drive through UserSettingsStore. It also turns clicks
 * and tree selections into calls on the MainViewModel held in DataContext. On load it restores
 * settings first, then saves again whenever the drive changes, starts a background update check
 * and offers a pending crash log once. Each destructive action (junk, media and update cleanup,
 * recycle bin, DISM, VHDX work) checks view-model state, asks for confirmation, awaits the
 * view-model operation, then shows a report or message box.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using XCleaner.App.ViewModels;
using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set the first time the crash prompt runs, so PromptCrashReportIfPending asks at most once
    /// per window instance even if it is called again.
    /// </summary>
    private bool _crashPromptShown;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Read from DataContext on every access rather than cached, so it is null whenever DataContext
    /// is not a MainViewModel; that is why nearly every handler below checks it first.
    /// </summary>
    private MainViewModel? ViewModel => DataContext as MainViewModel;

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // Restoring comes before the PropertyChanged subscription, so assigning SelectedDrive
        // during restore does not trigger a save through the handler below.
        RestoreUserSettings();

        if (ViewModel is not null)
        {
            // Only SelectedDrive changes are saved right away; the rest of the layout is saved
            // only here and in Window_Closing.
            ViewModel.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName == nameof(MainViewModel.SelectedDrive))
                {
                    SaveUserSettings();
                }
            };

            // 실행 시 백그라운드에서 업데이트 조용히 체크 시작
            var viewModel = ViewModel;
            // The view model is copied into a local because DataContext is a dependency property
            // and can only be read on the UI thread, not inside the thread-pool lambda. The
            // returned task is discarded, so its result and exceptions are not observed here.
            _ = Task.Run(() => viewModel.CheckForUpdatesAsync(false));
        }

        // Runs last, after settings are restored, so the prompt is owned by a window that already
        // has its restored bounds.
        PromptCrashReportIfPending();
    }

    /// <summary>직전 실행이 예기치 않게 종료되었으면, 창이 떠 있는 동안 한 번 묻는다.</summary>
    private void PromptCrashReportIfPending()
    {
        // Returns early when the prompt was already shown or when App.PendingCrashLogPath is null,
        // meaning no crash log is waiting.
        if (_crashPromptShown || App.PendingCrashLogPath is null)
        {
            return;
        }

        // The flag is set before the blocking MessageBox, so a call that re-enters during the
        // modal loop returns early.
        _crashPromptShown = true;

        if (MessageBox.Show(
                this,
                "직전 실행이 예기치 않게 종료되었습니다. 진단 로그를 보내시겠습니까?",
                "xcleaner",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // The crash path opens the dialog with the log attached by default. The manual button
            // instead passes the current session log and leaves attachment off.
            ShowFeedbackDialog(App.PendingCrashLogPath, attachLogByDefault: true);
        }
    }

    private void SendFeedbackButton_Click(object sender, RoutedEventArgs e)
    {
        ShowFeedbackDialog(App.Log.CurrentPath);
    }

    private void ShowFeedbackDialog(string? logPath, bool attachLogByDefault = false)
    {
        // Setting Owner keeps the modal dialog above this window; ShowDialog blocks until it
        // closes.
        var dialog = new FeedbackDialog(logPath, attachLogByDefault) { Owner = this };
        dialog.ShowDialog();
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Settings are written before ApplyPendingUpdateOnExit, so the layout is saved before the
        // update is handed off.
        SaveUserSettings();
        ViewModel?.ApplyPendingUpdateOnExit();
    }

    private void RestoreUserSettings()
    {
        // Each stored value is applied only if it passes its own check; a value that fails keeps
        // the window's declared default.
        var settings = UserSettingsStore.Load();

        // A saved width below MinWidth, including an unset 0, is ignored; with a MinWidth of 800,
        // a stored 300 leaves Width unchanged.
        if (settings.WindowWidth >= MinWidth)
        {
            Width = settings.WindowWidth;
        }

        if (settings.WindowHeight >= MinHeight)
        {
            Height = settings.WindowHeight;
        }

        // The position is restored only when both coordinates were saved.
        if (settings.WindowTop.HasValue && settings.WindowLeft.HasValue)
        {
            var virtualScreenLeft = SystemParameters.VirtualScreenLeft;
            var virtualScreenTop = SystemParameters.VirtualScreenTop;
            var virtualScreenWidth = SystemParameters.VirtualScreenWidth;
            var virtualScreenHeight = SystemParameters.VirtualScreenHeight;

            // The saved top-left corner must lie inside the virtual screen, which spans all
            // monitors, with at least 100 units to spare to the right and below. For a virtual
            // screen at left 0 and width 1920, a saved Left of 1850 fails because 1850 + 100 =
            // 1950 > 1920, so the window keeps its default position instead of opening off-screen.
            if (settings.WindowLeft.Value >= virtualScreenLeft && 
                settings.WindowLeft.Value + 100 <= virtualScreenLeft + virtualScreenWidth &&
                settings.WindowTop.Value >= virtualScreenTop &&
                settings.WindowTop.Value + 100 <= virtualScreenTop + virtualScreenHeight)
            {
                Left = settings.WindowLeft.Value;
                Top = settings.WindowTop.Value;
            }
        }

        // Maximizing happens after size and position are set, so leaving the maximized state
        // returns to those restored bounds.
        if (settings.IsMaximized)
        {
            WindowState = WindowState.Maximized;
        }

        // The pane is given a fixed pixel GridLength, replacing the column's declared sizing, but
        // only if the value is not below the column's MinWidth.
        if (settings.LeftPaneWidth >= LeftColumnDefinition.MinWidth)
        {
            LeftColumnDefinition.Width = new GridLength(settings.LeftPaneWidth);
        }

        // Restore selected drive if available
        if (!string.IsNullOrWhiteSpace(settings.SelectedDrive) && ViewModel is not null)
        {
            // The saved drive is applied only if it is still in AvailableDrives; otherwise the
            // view model's own selection stays.
            if (ViewModel.AvailableDrives.Contains(settings.SelectedDrive))
            {
                ViewModel.SelectedDrive = settings.SelectedDrive;
            }
        }

        // Restore column widths and sorting for Junk categories grid
        if (settings.ColumnWidths.Count > 0)
        {
            foreach (var col in ItemsGrid.Columns)
            {
                // Columns are matched by GetColumnKey, the same key SaveUserSettings writes, so
                // changing a column's header changes its key and its saved width no longer
                // applies.
                var key = GetColumnKey(col);
                // Widths of 10 or less are skipped, so a column dragged almost shut is not
                // restored that way.
                if (settings.ColumnWidths.TryGetValue(key, out var width) && width > 10)
                {
                    col.Width = new DataGridLength(width);
                }
            }
        }

        if (!string.IsNullOrWhiteSpace(settings.SortColumn) && settings.SortDirection.HasValue)
        {
            // The sort column is found by SortMemberPath, ignoring case; if no column matches, no
            // sorting is applied.
            var targetCol = ItemsGrid.Columns.FirstOrDefault(c =>
                string.Equals(c.SortMemberPath, settings.SortColumn, StringComparison.OrdinalIgnoreCase));

            if (targetCol is not null)
            {
                // Both the column's SortDirection and the view's SortDescriptions are set, because
                // DataGridColumn.SortDirection only shows the header arrow and does not reorder
                // the items.
                targetCol.SortDirection = settings.SortDirection.Value;
                // GetDefaultView returns the collection view the grid displays, so sorting it
                // reorders the rows; it is null when ItemsSource is null, which the check below
                // handles.
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ItemsGrid.ItemsSource);
                if (view is not null)
                {
                    view.SortDescriptions.Clear();
                    view.SortDescriptions.Add(new SortDescription(settings.SortColumn, settings.SortDirection.Value));
                }
            }
        }
    }

    private void SaveUserSettings()
    {
        // A new UserSettings object is built on each save, so any field not assigned below keeps
        // its UserSettings default in the object passed to Save.
        var settings = new UserSettings
        {
            IsMaximized = WindowState == WindowState.Maximized
        };

        // Always save RestoreBounds position and size if maximized, or actual bounds if normal
        if (WindowState == WindowState.Maximized)
        {
            // While maximized, the actual size is the screen area, so RestoreBounds supplies the
            // normal-state size and position to reopen with.
            var rb = RestoreBounds;
            // An empty or zero-width RestoreBounds falls back to the actual size with no position,
            // so the next restore keeps the default position.
            if (!rb.IsEmpty && !double.IsNaN(rb.Width) && rb.Width > 0)
            {
                settings.WindowWidth = rb.Width;
                settings.WindowHeight = rb.Height;
                settings.WindowTop = rb.Top;
                settings.WindowLeft = rb.Left;
            }
            else
            {
                if (!double.IsNaN(ActualWidth) && ActualWidth > 0)
                    settings.WindowWidth = ActualWidth;
                if (!double.IsNaN(ActualHeight) && ActualHeight > 0)
                    settings.WindowHeight = ActualHeight;
            }
        }
        else
        {
            if (!double.IsNaN(ActualWidth) && ActualWidth > 0)
                settings.WindowWidth = ActualWidth;
            if (!double.IsNaN(ActualHeight) && ActualHeight > 0)
                settings.WindowHeight = ActualHeight;

            // A NaN Top or Left is not stored, which leaves the position unassigned; restore then
            // skips it because it needs both coordinates.
            if (!double.IsNaN(Top))
                settings.WindowTop = Top;
            if (!double.IsNaN(Left))
                settings.WindowLeft = Left;
        }

        // ActualWidth is 0 before the grid has been laid out, so the declared Width.Value is used
        // as the fallback.
        var leftWidth = LeftColumnDefinition.ActualWidth > 0 ? LeftColumnDefinition.ActualWidth : LeftColumnDefinition.Width.Value;
        if (!double.IsNaN(leftWidth) && leftWidth > 0)
        {
            settings.LeftPaneWidth = leftWidth;
        }

        // Stored as is, so it is null when there is no view model.
        settings.SelectedDrive = ViewModel?.SelectedDrive;

        // Save column widths
        foreach (var col in ItemsGrid.Columns)
        {
            var key = GetColumnKey(col);
            // Columns not yet measured (0 or NaN) are left out, so on restore they keep their
            // declared width.
            if (!double.IsNaN(col.ActualWidth) && col.ActualWidth > 0)
            {
                settings.ColumnWidths[key] = col.ActualWidth;
            }
        }

        // Save sorting
        var sortedCol = ItemsGrid.Columns.FirstOrDefault(c => c.SortDirection.HasValue);
        // SortMemberPath is required because restore uses it both to find the column and as the
        // property name in the SortDescription.
        if (sortedCol is not null && !string.IsNullOrWhiteSpace(sortedCol.SortMemberPath))
        {
            settings.SortColumn = sortedCol.SortMemberPath;
            settings.SortDirection = sortedCol.SortDirection.Value;
        }

        UserSettingsStore.Save(settings);
    }

    /// <summary>컬럼의 영속화 키 결정(Header → SortMemberPath → DisplayIndex 폴백).</summary>
    private static string GetColumnKey(DataGridColumn column)
    {
        // The ?? chain falls back only on null: a header whose ToString returns an empty string is
        // still used as the key. For example, a header "Size" gives "Size"; a null header with
        // SortMemberPath "Path" gives "Path"; both null at display index 2 gives "2".
        return column.Header?.ToString() ?? column.SortMemberPath ?? column.DisplayIndex.ToString();
    }

    private void FolderTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (ViewModel is not null)
        {
            // A tree selection that is not a FolderNodeViewModel sets the filter node to null.
            ViewModel.SelectedFolderNode = e.NewValue as FolderNodeViewModel;
        }
    }

    private void ClearFolderFilter_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            // Deselect the currently selected node in the TreeView
            if (ViewModel.SelectedFolderNode is not null)
            {
                // The node's IsSelected is cleared while the property still refers to it; once the
                // property is set to null below, the node can no longer be reached.
                ViewModel.SelectedFolderNode.IsSelected = false;
            }

            ViewModel.SelectedFolderNode = null;
        }
    }

    private async void EmptyRecycleBinButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || !ViewModel.CanEmptyRecycleBin)
        {
            return;
        }

        // Drive, size text and count are taken before anything is awaited, so both messages show
        // the figures the user confirmed.
        var drive = ViewModel.SelectedDrive;
        var sizeStr = MainViewModel.FormatSize(ViewModel.RecycleBinBytes);
        var recycleBinCount = ViewModel.RecycleBinCount;

        var message = $"{drive} 드라이브의 휴지통에 보관된 모든 파일({recycleBinCount:N0}개, {sizeStr})을 영구 삭제하시겠습니까?\n\n이 작업은 실행 후 되돌릴 수 없습니다.";
        var confirm = MessageBox.Show(
            this,
            message,
            "휴지통 비우기 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // ConfigureAwait(true) resumes on the UI thread, which the MessageBox calls owned by this
        // window need.
        var (ok, error) = await ViewModel.EmptyRecycleBinAsync().ConfigureAwait(true);
        if (ok)
        {
            MessageBox.Show(
                this,
                "휴지통 비우기가 완료되었습니다. (" + sizeStr + " 공간 확보)",
                "휴지통 비우기 완료",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(
                this,
                "휴지통 비우기에 실패했습니다: " + error,
                "오류",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void CleanButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || ViewModel.SelectedItemCount == 0)
        {
            return;
        }

        // 현재 필터 내에서 체크된 항목 (실제로 화면에서 체크하신 항목)
        var selectedItems = ViewModel.FilteredItems.Where(i => i.IsSelected).ToList();
        // If no checked item is visible under the current filter, all checked items are shown
        // instead. For example, with category A filtered and nothing checked there, while B has 3
        // checked, the dialog lists those 3.
        if (selectedItems.Count == 0)
        {
            selectedItems = ViewModel.AllItems.Where(i => i.IsSelected).ToList();
        }

        // The dialog gets the list only to display it; what is actually deleted comes from
        // CreateCurrentPlan, so changing this list does not change the plan.
        var dialog = new DeletionDialog(selectedItems)
        {
            Owner = this
        };

        // ShowDialog returns a nullable bool; any result other than true, including a closed
        // window, cancels.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var useRecycleBin = dialog.UseRecycleBin;
        var plan = ViewModel.CreateCurrentPlan(useRecycleBin);

        ViewModel.ResetDeletionProgress();
        // A Progress<T> created on the UI thread posts each report back to that thread, so
        // ReportDeletionProgress can update bound state. The second argument is the unit label,
        // which differs in the media flow.
        var progress = new Progress<DeletionProgress>(p => ViewModel.ReportDeletionProgress(p, "항목"));
        using var cts = new CancellationTokenSource();
        var report = await ViewModel.ExecuteDeletionAsync(plan, progress, cts.Token);

        var reportDialog = new ReportDialog(report)
        {
            Owner = this
        };
        reportDialog.ShowDialog();
    }

    private async void DismButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || !ViewModel.CanOperate)
        {
            return;
        }

        // 1. Check administrator permission
        if (!DismMaintenance.IsAdministrator())
        {
            MessageBox.Show(
                "Windows 컴포넌트 저장소(WinSxS) 정리는 관리자 권한이 필요합니다.\n\n앱을 마우스 오른쪽 클릭하여 '관리자 권한으로 실행'해 주세요.",
                "관리자 권한 필요",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // 2. Confirmation dialog
        var result = MessageBox.Show(
            "Windows 업데이트 컴포넌트 정리(DISM StartComponentCleanup)를 실행하시겠습니까?\n\n" +
            "• 이전 Windows 업데이트의 만료된 백업을 안전하게 정리하여 수 백 MB ~ 수 GB의 시스템 공간을 확보합니다.\n" +
            "• 시스템 상태에 따라 수 분에서 십수 분 정도 소요될 수 있습니다.",
            "Windows 업데이트 컴포넌트 정리",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (result != MessageBoxResult.Yes)
        {
            return;
        }

        // 3. Execute DISM command in background
        using var cts = new CancellationTokenSource();
        // The output text is shown either way; success only picks the caption and the icon.
        var (success, output) = await ViewModel.RunDismCleanupAsync(cts.Token);

        MessageBox.Show(
            output,
            success ? "정리 완료" : "알림",
            MessageBoxButton.OK,
            success ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void JunkTab_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            // Tab indexes used in this window: 0 junk, 1 media, 2 update, 3 apps.
            ViewModel.SelectedTabIndex = 0;
        }
    }

    private void MediaTab_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.SelectedTabIndex = 1;
        }
    }

    private void MediaTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (ViewModel is not null)
        {
            ViewModel.SelectedMediaFolderNode = e.NewValue as FolderNodeViewModel;
        }
    }

    private void ClearMediaFolderFilter_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            if (ViewModel.SelectedMediaFolderNode is not null)
            {
                ViewModel.SelectedMediaFolderNode.IsSelected = false;
            }

            ViewModel.SelectedMediaFolderNode = null;
        }
    }

    private async void CleanMediaButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null || ViewModel.SelectedMediaCount == 0)
        {
            return;
        }

        // Checked media items are wrapped as CleanupItemViewModel so the same DeletionDialog can
        // show them. Unlike the junk flow, this uses every checked media item, with no filter
        // step.
        var selectedMedia = ViewModel.MediaAllItems.Where(i => i.IsSelected).Select(i => new CleanupItemViewModel(i.ToCleanupItem())).ToList();
        // A nonzero SelectedMediaCount with no item actually checked still ends here, without a
        // dialog.
        if (selectedMedia.Count == 0)
        {
            return;
        }

        var dialog = new DeletionDialog(selectedMedia)
        {
            Owner = this
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var useRecycleBin = dialog.UseRecycleBin;
        // As in the junk flow, the plan comes from the view model, not from selectedMedia.
        var plan = ViewModel.CreateCurrentMediaPlan(useRecycleBin);

        ViewModel.ResetDeletionProgress();
        var progress = new Progress<DeletionProgress>(p => ViewModel.ReportDeletionProgress(p, "파일"));
        using var cts = new CancellationTokenSource();
        var report = await ViewModel.ExecuteMediaDeletionAsync(plan, progress, cts.Token);

        var reportDialog = new ReportDialog(report)
        {
            Owner = this
        };
        reportDialog.ShowDialog();
    }

    private void MediaGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // A file opens only when the grid's selected row holds a MediaItemViewModel.
        if (sender is DataGrid grid && grid.SelectedItem is MediaItemViewModel item)
        {
            ViewModel?.OpenMediaFile(item);
        }
    }

    private void MediaMenuOpen_Click(object sender, RoutedEventArgs e)
    {
        var item = GetSelectedMediaItem();
        if (item is not null)
        {
            ViewModel?.OpenMediaFile(item);
        }
    }

    private void MediaMenuExplorer_Click(object sender, RoutedEventArgs e)
    {
        var item = GetSelectedMediaItem();
        if (item is not null)
        {
            ViewModel?.OpenMediaInExplorer(item);
        }
    }

    private MediaItemViewModel? GetSelectedMediaItem()
    {
        // The grid is looked up by name at run time, so both menu handlers do nothing if no
        // DataGrid named MediaGrid is found.
        if (FindName("MediaGrid") is DataGrid grid)
        {
            return grid.SelectedItem as MediaItemViewModel;
        }

        return null;
    }

    private void UpdateTab_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.SelectedTabIndex = 2;
        }
    }

    private void AppTab_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.SelectedTabIndex = 3;
            // Opening the tab starts a scan only when no apps are loaded and none is running. A
            // later visit with 40 apps already loaded does not rescan; ScanAppsButton starts one
            // on demand.
            if (ViewModel.InstalledApps.Count == 0 && !ViewModel.IsAppScanning)
            {
                _ = ViewModel.ScanInstalledAppsAsync();
            }
        }
    }

    private void ScanAppsButton_Click(object sender, RoutedEventArgs e)
    {
        _ = ViewModel?.ScanInstalledAppsAsync();
    }

    private void UninstallAppButton_Click(object sender, RoutedEventArgs e)
    {
        _ = ViewModel?.UninstallSelectedAppAsync(false);
    }

    private void OpenAppFolderButton_Click(object sender, RoutedEventArgs e)
    {
        var path = ViewModel?.SelectedApp?.InstallLocation;
        // An empty or missing install location opens nothing.
        if (!string.IsNullOrWhiteSpace(path))
        {
            MainViewModel.OpenFolderInExplorer(path);
        }
    }

    private void OpenAppFileInExplorer_Click(object sender, RoutedEventArgs e)
    {
        // The clicked element's DataContext tells which file row was clicked; any other context is
        // ignored.
        if ((sender as FrameworkElement)?.DataContext is AppOccupiedFileViewModel file)
        {
            MainViewModel.OpenFileInExplorer(file.FilePath);
        }
    }

    private void ToggleAllAppFilesSelection_Click(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox cb && ViewModel?.SelectedApp is not null)
        {
            // An indeterminate (null) IsChecked counts as unchecked.
            ViewModel.SelectedApp.ToggleAllFilesSelection(cb.IsChecked == true);
        }
    }

    private void AppFileCheckBox_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.SelectedApp?.NotifyFilesSelectionChanged();
    }

    private void DeleteSelectedAppFilesButton_Click(object sender, RoutedEventArgs e)
    {
        _ = ViewModel?.DeleteSelectedOccupiedFilesAsync();
    }

    private void AppItemCheckBox_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.NotifyCheckedAppsChanged();
    }

    private void UninstallCheckedAppsButton_Click(object sender, RoutedEventArgs e)
    {
        _ = ViewModel?.UninstallCheckedAppsAsync();
    }

    private void UpdateTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (ViewModel is not null)
        {
            ViewModel.SelectedWindowsUpdateFolderNode = e.NewValue as FolderNodeViewModel;
        }
    }

    private void ClearUpdateFolderFilter_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            if (ViewModel.SelectedWindowsUpdateFolderNode is not null)
            {
                ViewModel.SelectedWindowsUpdateFolderNode.IsSelected = false;
            }

            ViewModel.SelectedWindowsUpdateFolderNode = null;
        }
    }

    /// <summary>
    /// The event args parameter is nullable, and the body never reads it.
    /// </summary>
    private async void CleanUpdateButton_Click(object sender, RoutedEventArgs? e)
    {
        if (ViewModel is null || ViewModel.SelectedUpdateCount == 0)
        {
            return;
        }

        var selectedUpdates = ViewModel.WindowsUpdateAllItems.Where(i => i.IsSelected).ToList();
        if (selectedUpdates.Count == 0)
        {
            return;
        }

        // Selected items are split: DISM-backed entries become one flag, and the rest become file
        // cleanups shown in the dialog.
        var hasDismItems = selectedUpdates.Any(i => i.RequiresDism);
        var fileItems = selectedUpdates.Where(i => !i.RequiresDism).ToList();
        var fileCleanups = fileItems.Select(i => new CleanupItemViewModel(i.ToCleanupItem())).ToList();
        // Stays false when no file dialog is shown, that is, when only DISM items run.
        var useRecycleBin = false;

        // Permission warnings
        if (hasDismItems && !ViewModel.IsAdministrator)
        {
            var warn = MessageBox.Show(
                this,
                "선택한 항목에 'WinSxS 컴포넌트 저장소 백업'이 포함되어 있습니다.\n\nWinSxS 정리는 Windows 관리자 권한이 필수적입니다.\n관리자 권한 없이 진행하면 일반 캐시/로그 파일만 정리되고 WinSxS는 건너뜁니다.\n\n그래도 일반 캐시 파일 정리를 계속 진행하시겠습니까?",
                "관리자 권한 권장 안내",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (warn != MessageBoxResult.Yes)
            {
                return;
            }
            // If the user accepts running without admin rights, the DISM part is dropped. With 2
            // file items plus WinSxS selected, answering Yes sends only the 2 files to the dialog.
            hasDismItems = false;
        }

        // When file items exist, the deletion dialog also counts as consent for the DISM part; the
        // separate DISM confirmation appears only when no file items were selected.
        if (fileCleanups.Count > 0)
        {
            var dialog = new DeletionDialog(fileCleanups)
            {
                Owner = this
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            useRecycleBin = dialog.UseRecycleBin;
        }
        else if (hasDismItems)
        {
            var dismConfirm = MessageBox.Show(
                this,
                "선택한 WinSxS 컴포넌트 백업 정리를 실행하시겠습니까?\n\nWindows DISM 공식 도구를 통해 사용되지 않는 구버전 컴포넌트가 완전히 정리됩니다.\n(시스템 사양에 따라 수 분이 소요될 수 있습니다)",
                "WinSxS 컴포넌트 정리 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (dismConfirm != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The plan comes from the view model's update selection, not from selectedUpdates.
        var plan = ViewModel.CreateCurrentUpdatePlan(useRecycleBin);

        ViewModel.ResetDeletionProgress();
        var progress = new Progress<DeletionProgress>(p => ViewModel.ReportDeletionProgress(p, "파일"));
        using var cts = new CancellationTokenSource();

        // Returns an optional report, whether DISM had anything to do, and a DISM message.
        var (report, dismHasItems, dismError) = await ViewModel.ExecuteUpdateCleanupAsync(plan, hasDismItems, progress, cts.Token);

        // A report takes precedence: the DISM message is shown only when there is no report and
        // the message is not blank, so at most one result window appears.
        if (report is not null)
        {
            var reportDialog = new ReportDialog(report)
            {
                Owner = this
            };
            reportDialog.ShowDialog();
        }
        else if (dismHasItems && !string.IsNullOrWhiteSpace(dismError))
        {
            MessageBox.Show(
                this,
                dismError,
                "Windows 업데이트 컴포넌트 정리 결과",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }

    private async void CompactVhdxButton_Click(object sender, RoutedEventArgs e)
    {
        var vhd = ViewModel?.SelectedDriveCard;
        // Requires a selected card that is a virtual disk and that the view model allows
        // compacting.
        if (vhd == null || !vhd.IsVirtualDisk || ViewModel == null || !ViewModel.CanCompactSelectedVhdx)
        {
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"{vhd.DriveLetter} ({Path.GetFileName(vhd.VhdxPath)}) 가상 디스크의 미사용 공간을 압축하여 호스트 드라이브에 약 {vhd.FormattedReclaimableSize}를 회수합니다.\n\n" +
            "작업 진행 순서:\n" +
            "1. 볼륨 TRIM 최적화 (빈 블록 정리)\n" +
            "2. 가상 디스크 임시 분리(언마운트)\n" +
            "3. diskpart 백그라운드 압축 실행\n" +
            "4. 압축 완료 후 자동 재마운트 연결\n\n" +
            "※ 작업 중 해당 드라이브를 사용하는 프로그램(탐색기 등)이 있다면 종료해 주세요.\n\n" +
            "진행하시겠습니까?",
            "VHDX 공간 회수 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // output is shown only on failure; on success, freedBytes picks one of the two messages.
        var (success, freedBytes, output) = await ViewModel.OneClickCompactVhdxAsync(vhd).ConfigureAwait(true);

        if (success)
        {
            // Zero or negative freedBytes leads to the message saying nothing more could be
            // reclaimed.
            if (freedBytes > 0)
            {
                MessageBox.Show(
                    this,
                    $"VHDX 공간 회수가 완료되었습니다!\n\n회수된 물리 용량: {MainViewModel.FormatSize(freedBytes)}",
                    "VHDX 최적화 완료",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show(
                    this,
                    "VHDX 공간 압축이 완료되었으나, 이미 최적화되어 있거나 추가로 회수 가능한 빈 공간이 없습니다.",
                    "VHDX 최적화 완료",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
        }
        else
        {
            MessageBox.Show(
                this,
                $"VHDX 공간 회수 중 오류가 발생했습니다:\n{output}",
                "오류",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void DismountVhdxButton_Click(object sender, RoutedEventArgs e)
    {
        var vhd = ViewModel?.SelectedDriveCard;
        // Same guard as compacting, but checked against CanDismountSelectedVhdx.
        if (vhd == null || !vhd.IsVirtualDisk || ViewModel == null || !ViewModel.CanDismountSelectedVhdx)
        {
            return;
        }

        var confirm = MessageBox.Show(
            this,
            $"{vhd.DriveLetter} ({Path.GetFileName(vhd.VhdxPath)}) 가상 디스크를 안전하게 분리(언마운트)하시겠습니까?\n\n" +
            "분리된 디스크는 상단 패널에서 언제든 다시 마운트하거나 단독으로 압축할 수 있습니다.",
            "VHDX 언마운트 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Only a failure is reported; a successful dismount shows no message.
        var (success, error) = await ViewModel.DismountVhdxAsync(vhd).ConfigureAwait(true);
        if (!success)
        {
            MessageBox.Show(
                this,
                $"VHDX 언마운트 실패: {error}",
                "오류",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void CompactDismountedVhdxButton_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the VHDX path; a sender without a string Tag does nothing.
        if (ViewModel == null || !ViewModel.CanOperate || sender is not FrameworkElement fe || fe.Tag is not string vhdxPath)
        {
            return;
        }

        var fileName = Path.GetFileName(vhdxPath);
        var confirm = MessageBox.Show(
            this,
            $"{fileName} 가상 디스크 압축(Compact)을 실행하시겠습니까?\n\n미사용 공간이 압축되어 호스트 드라이브 용량이 확보됩니다.",
            "VHDX 압축 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        var (success, freedBytes, output) = await ViewModel.CompactDismountedVhdxAsync(vhdxPath).ConfigureAwait(true);
        if (success)
        {
            MessageBox.Show(
                this,
                $"{fileName} 압축이 완료되었습니다!\n\n회수된 용량: {MainViewModel.FormatSize(freedBytes)}",
                "압축 완료",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show(
                this,
                $"{fileName} 압축 실패: {output}",
                "오류",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void MountVhdxButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel == null || !ViewModel.CanOperate || sender is not FrameworkElement fe || fe.Tag is not string vhdxPath)
        {
            return;
        }

        // Only a failure is reported; a successful mount shows no message.
        var (success, error) = await ViewModel.MountVhdxAsync(vhdxPath).ConfigureAwait(true);
        if (!success)
        {
            MessageBox.Show(
                this,
                $"VHDX 마운트 실패: {error}",
                "오류",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void ApplyUpdateRestartButton_Click(object sender, RoutedEventArgs e)
    {
        ViewModel?.ApplyUpdateAndRestart();
    }

    private async void CheckUpdateManualButton_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            // Passes true where Window_Loaded passes false, and is awaited here on the UI thread
            // instead of being started through Task.Run.
            await ViewModel.CheckForUpdatesAsync(true);
        }
    }
}
