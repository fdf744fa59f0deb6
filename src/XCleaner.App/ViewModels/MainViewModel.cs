/*
 * Drives the main window: picking a drive cancels any running scan, clears every list and starts a
 * new scan. The scan fills three item sets (cleanup, media and Windows update), each with an All
 * collection, a Filtered collection rebuilt from the tree selection and folder pattern, and a
 * folder tree. Deletions go through ExecuteDeletionAsync, which runs the shared DeletionEngine and
 * then removes deleted items from all three sets. Scans, deletions, DISM runs and VHDX work raise
 * a running-operation counter that backs CanOperate. Program updates use Velopack with a feed URL
 * taken from an environment variable.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using Velopack;
using XCleaner.Abstractions;
using XCleaner.Core;
using XCleaner.Diagnostics;
using ZalnoRel.Report.Client;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 주 창의 ViewModel입니다. 드라이브를 고르면 그 드라이브를 검사해 불필요한 파일, Windows 업데이트 항목,
/// 휴지통 크기, 미디어 파일을 채우고, 고른 항목을 삭제 엔진으로 정리합니다. DISM 정리와 프로그램 업데이트도 맡습니다.
/// 앱 탭과 VHDX 작업은 MainViewModel.Apps.cs와 MainViewModel.Vhdx.cs에 있습니다.
/// </summary>
public sealed partial class MainViewModel : ViewModelBase
{
    /// <summary>
    /// CheckForUpdatesAsync reads this variable on each call; a blank value means updates are not
    /// configured.
    /// </summary>
    private const string UpdateUrlVariable = "XCLEANER_UPDATE_URL";

    /// <summary>Windows가 설치된 드라이브의 루트 (예: C:\)</summary>
    private static readonly string? SystemDrive = Path.GetPathRoot(Environment.SystemDirectory);

    /// <summary>
    /// One guard instance is shared by the deletion engine, every DriveScanner and the app tab's
    /// residual plans.
    /// </summary>
    private readonly PathGuard _pathGuard = new();
    private readonly DeletionEngine _deletionEngine;
    /// <summary>
    /// This holds the token source of the current scan only. ScanAsync compares it with its own to
    /// tell whether it has been superseded.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// This is a counter rather than a flag because operations nest; for example, an app file
    /// deletion raises it to two. CanOperate becomes true again only at zero.
    /// </summary>
    private int _runningOperations;
    private string? _selectedDrive;
    private DriveCardViewModel? _selectedDriveCard;
    private FolderNodeViewModel? _selectedFolderNode;
    private FolderNodeViewModel? _selectedMediaFolderNode;
    private FolderNodeViewModel? _selectedWindowsUpdateFolderNode;
    private string? _folderFilterText;
    private string? _mediaFolderFilterText;
    private int _selectedTabIndex;
    private long _recycleBinBytes;
    private long _recycleBinCount;
    private string _statusText = string.Empty;
    /// <summary>
    /// The update manager is created on the first configured check and kept so that
    /// ApplyPendingUpdateOnExit can find a downloaded update.
    /// </summary>
    private UpdateManager? _updateManager;
    /// <summary>
    /// This is set only by ApplyUpdateAndRestart; it chooses between a silent apply and an apply
    /// with restart on exit.
    /// </summary>
    private bool _restartAfterUpdate;

    public MainViewModel()
    {
        // The engine gets the same guard the scanners use, so scanning and deletion apply one set
        // of path rules.
        _deletionEngine = new DeletionEngine(_pathGuard);
        // The drive list must be filled first; setting SelectedDrive below then runs SelectDrive
        // and starts the first scan.
        RefreshDrives();

        // 시작할 때는 시스템 드라이브를 검사합니다
        SelectedDrive = AvailableDrives.FirstOrDefault(d => string.Equals(d, SystemDrive, StringComparison.OrdinalIgnoreCase))
                        ?? AvailableDrives.FirstOrDefault();
    }

    // ---- 드라이브 ----

    /// <summary>준비된 고정 드라이브의 루트 (예: C:\)</summary>
    public ObservableCollection<string> AvailableDrives { get; } = new();

    /// <summary>선택한 드라이브의 루트입니다. 바꾸면 진행 중인 검사를 취소하고 새로 검사합니다.</summary>
    public string? SelectedDrive
    {
        get => _selectedDrive;
        set
        {
            // SelectDrive runs only when SetField reports a change, so picking the already
            // selected drive does not rescan.
            if (SetField(ref _selectedDrive, value))
            {
                SelectDrive(value);
            }
        }
    }

    public DriveCardViewModel? SelectedDriveCard
    {
        get => _selectedDriveCard;
        private set
        {
            // A new card changes whether the VHDX actions apply, so the operation-state hook
            // re-raises their Can properties.
            if (SetField(ref _selectedDriveCard, value))
            {
                OnOperationStateChanged();
            }
        }
    }

    /// <summary>검사, 정리, 유지 관리 작업이 하나도 진행 중이 아닐 때 true입니다.</summary>
    public bool CanOperate => _runningOperations == 0;

    /// <summary>
    /// This is evaluated on every read. ScanAsync uses it to decide whether the WinSxS analysis can
    /// run.
    /// </summary>
    public bool IsAdministrator => DismMaintenance.IsAdministrator();

    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set => SetField(ref _selectedTabIndex, value);
    }

    /// <summary>아래 막대의 상태 한 줄 (검사·정리 진행 상황)</summary>
    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    /// <summary>
    /// 드라이브 목록을 다시 읽고, 선택한 드라이브 카드의 용량, VHDX 정보, BitLocker 상태를 새로 고칩니다.
    /// </summary>
    public void RefreshDrives()
    {
        // Only fixed drives that are ready are listed, as root paths such as C:\.
        var ready = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName)
            .ToList();

        // 목록을 통째로 바꾸면 콤보박스 선택이 풀리므로 달라진 것만 고칩니다
        foreach (var gone in AvailableDrives.Except(ready).ToList())
        {
            AvailableDrives.Remove(gone);
        }

        // For example, with the list [C:\, D:\] and ready drives [C:\, E:\], D:\ is removed and
        // E:\ appended, while C:\ keeps its place and selection.
        foreach (var added in ready.Except(AvailableDrives).ToList())
        {
            AvailableDrives.Add(added);
        }

        // Only the selected card is refreshed. Its virtual disk info is reloaded without awaiting.
        if (SelectedDriveCard is { } card)
        {
            card.Refresh();
            _ = RefreshVirtualDiskInfoAsync(card);
        }
    }

    private void SelectDrive(string? drive)
    {
        // The old scan is cancelled before the lists are cleared, so after its awaits it stops
        // before adding results for the previous drive.
        _scanCts?.Cancel();
        ClearResults();

        // A null drive only clears the card; no scan or recycle bin query runs.
        if (drive is null)
        {
            SelectedDriveCard = null;
            return;
        }

        // Each selection builds a new card rather than reusing an earlier one.
        var card = new DriveCardViewModel(new DriveInfo(drive), isSelected: true);
        SelectedDriveCard = card;
        _ = RefreshVirtualDiskInfoAsync(card);
        // SelectedDrive already holds the new value here, because SetField ran before SelectDrive,
        // so the recycle bin figures belong to the new drive.
        RefreshRecycleBin();
        // The scan is started without awaiting; it owns its own cancellation source and operation
        // count.
        _ = ScanAsync(drive);
    }

    private async Task RefreshVirtualDiskInfoAsync(DriveCardViewModel card)
    {
        // Detection runs on the thread pool; the card gets the entry whose drive letter matches,
        // or null when the drive is not a virtual disk.
        var disks = await Task.Run(VirtualDiskMaintenance.DetectVirtualDisks);
        card.UpdateVirtualDiskInfo(disks.FirstOrDefault(d =>
            string.Equals(d.DriveLetter, card.DriveLetter, StringComparison.OrdinalIgnoreCase)));
        card.IsBitLockerProtected = await VirtualDiskMaintenance.IsBitLockerProtectedAsync(card.DriveLetter);
        // The hook is raised after both updates because the VHDX Can properties read IsVirtualDisk
        // and HasReclaimableSpace from the card.
        OnOperationStateChanged();
    }

    // ---- 검사 ----

    public ObservableCollection<CleanupItemViewModel> AllItems { get; } = new();
    public ObservableCollection<CleanupItemViewModel> FilteredItems { get; } = new();
    public ObservableCollection<FolderNodeViewModel> FolderNodes { get; } = new();

    public ObservableCollection<MediaItemViewModel> MediaAllItems { get; } = new();
    public ObservableCollection<MediaItemViewModel> MediaFilteredItems { get; } = new();
    public ObservableCollection<FolderNodeViewModel> MediaFolderNodes { get; } = new();

    public ObservableCollection<WindowsUpdateItemViewModel> WindowsUpdateAllItems { get; } = new();
    public ObservableCollection<WindowsUpdateItemViewModel> WindowsUpdateFilteredItems { get; } = new();
    public ObservableCollection<FolderNodeViewModel> WindowsUpdateFolderNodes { get; } = new();

    /// <summary>왼쪽 트리에서 고른 폴더입니다. 그 아래 항목만 목록에 남깁니다.</summary>
    public FolderNodeViewModel? SelectedFolderNode
    {
        get => _selectedFolderNode;
        // Changing the tree selection refilters the lists at once through SetAndFilter.
        set => SetAndFilter(ref _selectedFolderNode, value);
    }

    public FolderNodeViewModel? SelectedMediaFolderNode
    {
        get => _selectedMediaFolderNode;
        set => SetAndFilter(ref _selectedMediaFolderNode, value);
    }

    public FolderNodeViewModel? SelectedWindowsUpdateFolderNode
    {
        get => _selectedWindowsUpdateFolderNode;
        set => SetAndFilter(ref _selectedWindowsUpdateFolderNode, value);
    }

    /// <summary>폴더 이름 패턴 (예: *cache*)입니다. 맞는 경로의 항목만 남기고 트리에서 맞지 않는 폴더를 흐리게 합니다.</summary>
    public string? FolderFilterText
    {
        get => _folderFilterText;
        set
        {
            if (SetField(ref _folderFilterText, value))
            {
                // The pattern does two jobs: it dims non-matching nodes in the tree and filters
                // the cleanup list.
                ApplyTreePattern(FolderNodes, value);
                ApplyFilters();
            }
        }
    }

    public string? MediaFolderFilterText
    {
        get => _mediaFolderFilterText;
        set
        {
            if (SetField(ref _mediaFolderFilterText, value))
            {
                ApplyTreePattern(MediaFolderNodes, value);
                ApplyFilters();
            }
        }
    }

    /// <summary>
    /// CallerMemberName passes the calling property's name, so the right PropertyChanged event
    /// fires for each of the three tree selections.
    /// </summary>
    private void SetAndFilter(ref FolderNodeViewModel? field, FolderNodeViewModel? value, [CallerMemberName] string? propertyName = null)
    {
        // Filters are reapplied only when the node actually changed.
        if (SetField(ref field, value, propertyName))
        {
            ApplyFilters();
        }
    }

    /// <summary>
    /// These counts run over the All collections, so items hidden by a filter still count.
    /// RaiseSelectionCounts tells the view to reread them.
    /// </summary>
    public int SelectedItemCount => AllItems.Count(i => i.IsSelected);
    public int SelectedMediaCount => MediaAllItems.Count(i => i.IsSelected);
    public int SelectedUpdateCount => WindowsUpdateAllItems.Count(i => i.IsSelected);

    public long RecycleBinBytes
    {
        get => _recycleBinBytes;
        private set => SetField(ref _recycleBinBytes, value);
    }

    public long RecycleBinCount
    {
        get => _recycleBinCount;
        private set => SetField(ref _recycleBinCount, value);
    }

    /// <summary>
    /// This property is computed, so RefreshRecycleBin raises its change explicitly after updating
    /// the two values.
    /// </summary>
    public bool CanEmptyRecycleBin => RecycleBinBytes > 0 || RecycleBinCount > 0;

    /// <summary>
    /// 드라이브 하나를 검사합니다: 규칙에 맞는 불필요한 파일(그중 업데이트 분류는 업데이트 탭에도),
    /// 시스템 드라이브면 WinSxS 항목, 그리고 미디어 파일. 새 드라이브를 고르면 취소됩니다.
    /// </summary>
    private async Task ScanAsync(string drive)
    {
        // Each scan owns its token source, stored in a field so that a later SelectDrive can
        // cancel it.
        var cts = new CancellationTokenSource();
        _scanCts = cts;
        BeginOperation();
        // The drive root is redacted before logging. The dictionary is reused as the base for the
        // completion and cancellation entries.
        var root = new Dictionary<string, string> { ["root"] = App.Log.Redactor.Redact(drive) };
        App.Log.Write(BinaryLogLevel.Information, LogEvents.ScanStarted, LogCategories.ScanEngine, "Scan started", root);

        try
        {
            var progress = new Progress<ScanProgress>(p =>
            {
                // Progress callbacks can arrive after cancellation; dropping them keeps a
                // superseded scan from overwriting the new scan's status.
                if (!cts.IsCancellationRequested)
                {
                    StatusText = $"검사 중… {p.Percentage:0}% · {p.CurrentPath}";
                }
            });
            // 규칙 평가 뒤의 휴지통·빌드 산출물 검사가 UI 스레드에서 돌지 않도록 스레드 풀에서 시작합니다
            var result = await Task.Run(() => new DriveScanner(_pathGuard).ScanAsync(drive, progress, ct: cts.Token));
            // Checking after the await means a superseded scan adds nothing to the lists that
            // SelectDrive has already cleared.
            cts.Token.ThrowIfCancellationRequested();

            foreach (var inaccessible in result.Inaccessible)
            {
                App.Log.Write(BinaryLogLevel.Warning, LogEvents.ScanPathInaccessible, LogCategories.ScanEngine,
                    "Path inaccessible during scan",
                    new Dictionary<string, string>
                    {
                        ["path"] = App.Log.Redactor.Redact(inaccessible.Path),
                        ["reason"] = App.Log.Redactor.RedactText(inaccessible.Reason),
                    });
            }

            foreach (var item in result.Items)
            {
                AllItems.Add(Track(new CleanupItemViewModel(item)));
                // Items in the three update categories also get a separate
                // WindowsUpdateItemViewModel in the update tab. Both are tracked, and removal by
                // path drops both.
                if (item.Category is CleanupCategory.WindowsUpdateCache or CleanupCategory.DeliveryOptimization
                    or CleanupCategory.SetupAndUpgradeLeftover)
                {
                    WindowsUpdateAllItems.Add(Track(new WindowsUpdateItemViewModel(item)));
                }
            }

            // The scan result's tree becomes the single, expanded root node; the current folder
            // pattern is then reapplied to it.
            FolderNodes.Add(new FolderNodeViewModel(result.Tree) { IsExpanded = true });
            ApplyTreePattern(FolderNodes, _folderFilterText);
            ApplyFilters();

            // WinSxS 분석(관리자 권한 필요)은 미디어 검사와 함께 돌립니다
            var isSystemDrive = string.Equals(drive, SystemDrive, StringComparison.OrdinalIgnoreCase);
            // The analysis task is started before the media scan and awaited after it, so both run
            // at once. It stays null on other drives or without admin rights.
            var analysisTask = isSystemDrive && IsAdministrator ? DismMaintenance.AnalyzeComponentStoreAsync(cts.Token) : null;

            StatusText = "미디어 파일 검사 중…";
            var media = await MediaScanner.ScanMediaAsync(drive, ct: cts.Token);
            var analysis = analysisTask is null ? null : await analysisTask;
            // This second check covers cancellation during the media scan or analysis, before
            // media items are added.
            cts.Token.ThrowIfCancellationRequested();

            foreach (var item in media)
            {
                MediaAllItems.Add(Track(new MediaItemViewModel(item)));
            }

            MediaFolderNodes.Add(new FolderNodeViewModel(MediaScanner.BuildFolderTree(drive, media)) { IsExpanded = true });
            ApplyTreePattern(MediaFolderNodes, _mediaFolderFilterText);

            // 분석하지 못했으면(관리자 권한 없음) 크기 0으로 보이고, 정리할 때 창이 관리자 권한을 안내합니다
            if (isSystemDrive)
            {
                // The WinSxS entry is synthetic: its size is the analysis's reclaimable bytes, or
                // 0 when analysis did not run or failed; its file count is 0 and its timestamp is
                // the current time.
                var winSxS = new CleanupItem(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS"),
                    analysis is { Success: true } ? analysis.ReclaimableBytes : 0, 0, CleanupCategory.WindowsUpdateCache,
                    DateTime.UtcNow, "DISM으로 정리하는 이전 업데이트의 구성 요소 백업입니다.", IsDirectory: true);
                // The requiresDism flag keeps this entry out of file deletion plans and lets
                // RunDismCleanupAsync remove it on success.
                WindowsUpdateAllItems.Add(Track(new WindowsUpdateItemViewModel(winSxS, requiresDism: true)));
            }

            // The update tree is built after the WinSxS entry is added, so that entry's folder
            // gets a node too.
            BuildUpdateFolderNodes();
            ApplyFilters();

            // The completion log records item counts and a size bucket instead of exact byte
            // totals.
            App.Log.Write(BinaryLogLevel.Information, LogEvents.ScanCompleted, LogCategories.ScanEngine, "Scan completed",
                new Dictionary<string, string>(root)
                {
                    ["items"] = result.Items.Count.ToString(),
                    ["cleanable"] = PathRedactor.SizeBucket(result.CleanableBytes),
                    ["media"] = media.Count.ToString(),
                    ["elapsedMs"] = ((long)result.Elapsed.TotalMilliseconds).ToString(),
                });
            StatusText = $"검사 완료: 정리 가능 {result.Items.Count:N0}개 ({FormatSize(result.CleanableBytes)}), 미디어 {media.Count:N0}개";
        }
        catch (OperationCanceledException)
        {
            App.Log.Write(BinaryLogLevel.Information, LogEvents.ScanCancelled, LogCategories.ScanEngine, "Scan cancelled", root);
            // The cancel message is shown only if this scan is still current. When a new drive was
            // picked, _scanCts already points to the new scan and the status is left alone.
            if (_scanCts == cts)
            {
                StatusText = "검사를 취소했습니다.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable drive root ends the scan with a status message; other exception types
            // are not caught here.
            App.Log.Write(BinaryLogLevel.Warning, LogEvents.ScanPathInaccessible, LogCategories.ScanEngine,
                "Scan root inaccessible", new Dictionary<string, string>(root) { ["reason"] = App.Log.Redactor.RedactText(ex.Message) });
            StatusText = $"{drive} 드라이브를 검사하지 못했습니다: {ex.Message}";
        }
        finally
        {
            // The field is cleared only if it still points to this scan, so a newer scan's source
            // is never dropped.
            if (_scanCts == cts)
            {
                _scanCts = null;
            }

            // The source is disposed in every case, after the field no longer refers to it.
            cts.Dispose();
            EndOperation();
        }
    }

    /// <summary>업데이트 항목을 상위 폴더별로 묶은 목록을 업데이트 탭의 트리로 씁니다.</summary>
    private void BuildUpdateFolderNodes()
    {
        // Items are grouped case-insensitively by parent folder, and a path with no parent uses
        // itself as the key. For example, ...\SoftwareDistribution\Download and
        // ...\SoftwareDistribution\DataStore share one node for ...\SoftwareDistribution.
        foreach (var group in WindowsUpdateAllItems.GroupBy(i => Path.GetDirectoryName(i.Path) ?? i.Path, StringComparer.OrdinalIgnoreCase))
        {
            // Total and cleanable bytes are the same sum, since every update item is counted as
            // cleanable.
            var node = new FolderNode(group.Key, group.Key)
            {
                TotalSizeBytes = group.Sum(i => i.SizeBytes),
                CleanableBytes = group.Sum(i => i.SizeBytes),
                TotalFileCount = group.Sum(i => i.Item.FileCount),
            };
            WindowsUpdateFolderNodes.Add(new FolderNodeViewModel(node));
        }
    }

    private void ClearResults()
    {
        // The fields are set directly, not through the setters, so no per-node filter pass runs
        // and a single ApplyFilters at the end covers all three lists.
        _selectedFolderNode = null;
        _selectedMediaFolderNode = null;
        _selectedWindowsUpdateFolderNode = null;
        AllItems.Clear();
        FolderNodes.Clear();
        MediaAllItems.Clear();
        MediaFolderNodes.Clear();
        WindowsUpdateAllItems.Clear();
        WindowsUpdateFolderNodes.Clear();
        ApplyFilters();
    }

    private static void ApplyTreePattern(IEnumerable<FolderNodeViewModel> nodes, string? pattern)
    {
        foreach (var node in nodes)
        {
            // Each top-level node receives the pattern for its own subtree.
            node.ApplyPatternFilter(pattern);
        }
    }

    /// <summary>세 목록을 트리 선택과 폴더 패턴으로 다시 거릅니다. 선택과 패턴이 비면 전체가 보입니다.</summary>
    private void ApplyFilters()
    {
        Refill(FilteredItems, AllItems, _selectedFolderNode, _folderFilterText);
        Refill(MediaFilteredItems, MediaAllItems, _selectedMediaFolderNode, _mediaFolderFilterText);
        // The update list has no folder pattern, so only its tree selection narrows it.
        Refill(WindowsUpdateFilteredItems, WindowsUpdateAllItems, _selectedWindowsUpdateFolderNode, null);
        // Counts are re-raised because refilling can follow a removal that changed the All
        // collections.
        RaiseSelectionCounts();
    }

    // 정렬 설정이 목록 인스턴스의 기본 뷰에 걸려 있으므로 컬렉션을 바꾸지 않고 내용만 다시 채웁니다
    private static void Refill<T>(ObservableCollection<T> target, IEnumerable<T> source, FolderNodeViewModel? node, string? pattern)
        where T : CleanupItemViewModel
    {
        // An item is kept when it is at or under the selected node (or no node is selected) and
        // its path matches the folder pattern. A null pattern is passed as an empty string.
        target.Clear();
        foreach (var item in source)
        {
            if ((node is null || PathGuard.IsSameOrUnder(item.Path, node.Path)) &&
                PatternMatcher.MatchesFolderPattern(item.Path, pattern ?? string.Empty))
            {
                target.Add(item);
            }
        }
    }

    private T Track<T>(T item) where T : CleanupItemViewModel
    {
        // Every item added to an All collection is subscribed, so checking a box updates the
        // selection counts.
        item.PropertyChanged += OnItemPropertyChanged;
        return item;
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only IsSelected changes matter; other property changes are ignored.
        if (e.PropertyName == nameof(CleanupItemViewModel.IsSelected))
        {
            RaiseSelectionCounts();
        }
    }

    private void RaiseSelectionCounts()
    {
        // All three counts are raised together because the same handler serves items from every
        // list.
        OnPropertyChanged(nameof(SelectedItemCount));
        OnPropertyChanged(nameof(SelectedMediaCount));
        OnPropertyChanged(nameof(SelectedUpdateCount));
    }

    private void RefreshRecycleBin()
    {
        // The success result is not checked; whatever the out values hold is shown.
        RecycleBinHelper.TryQuery(SelectedDrive, out var bytes, out var count);
        RecycleBinBytes = bytes;
        RecycleBinCount = count;
        OnPropertyChanged(nameof(CanEmptyRecycleBin));
    }

    // ---- 미디어 ----

    public void OpenMediaFile(MediaItemViewModel item)
    {
        if (!MediaScanner.OpenFileWithDefaultViewer(item.Path))
        {
            StatusText = $"파일을 열 수 없습니다: {item.FileName}";
        }
    }

    public void OpenMediaInExplorer(MediaItemViewModel item)
    {
        if (!MediaScanner.OpenInExplorer(item.Path))
        {
            StatusText = $"탐색기에서 보여 줄 수 없습니다: {item.FileName}";
        }
    }

    // ---- 정리 ----

    /// <summary>불필요한 파일 탭의 정리 계획입니다. 현재 목록에서 체크한 항목, 없으면 전체에서 체크한 항목을 담습니다.</summary>
    public DeletionPlan CreateCurrentPlan(bool useRecycleBin)
    {
        // Checked items in the visible list come first; if none are checked there, for example
        // when the filter hides them, every checked item is used.
        var selected = FilteredItems.Where(i => i.IsSelected).ToList();
        if (selected.Count == 0)
        {
            selected = AllItems.Where(i => i.IsSelected).ToList();
        }

        return CreatePlan(selected.Select(i => i.Item), useRecycleBin, allowUserFiles: false);
    }

    /// <summary>미디어 탭의 정리 계획입니다. 사용자 폴더와 Program Files 안의 미디어도 지울 수 있게 합니다.</summary>
    public DeletionPlan CreateCurrentMediaPlan(bool useRecycleBin)
    {
        // Media plans draw from all checked media items regardless of the current filter.
        return CreatePlan(MediaAllItems.Where(i => i.IsSelected).Select(i => i.ToCleanupItem()), useRecycleBin, allowUserFiles: true);
    }

    /// <summary>업데이트 탭의 파일 정리 계획입니다. DISM 항목은 빠집니다.</summary>
    public DeletionPlan CreateCurrentUpdatePlan(bool useRecycleBin)
    {
        // DISM entries are left out because they are cleaned by RunDismCleanupAsync, not by
        // deleting files.
        return CreatePlan(WindowsUpdateAllItems.Where(i => i.IsSelected && !i.RequiresDism).Select(i => i.ToCleanupItem()),
            useRecycleBin, allowUserFiles: false);
    }

    private static DeletionPlan CreatePlan(IEnumerable<CleanupItem> items, bool useRecycleBin, bool allowUserFiles)
    {
        // One flag drives both AllowUserData and AllowProgramFilesMedia, so only media plans
        // enable either.
        var plan = new DeletionPlan(items.ToList(), useRecycleBin, AllowUserData: allowUserFiles, AllowProgramFilesMedia: allowUserFiles);
        // Every plan is logged as soon as it is created, before the user confirms or it runs.
        LogPlanCreated(plan);
        return plan;
    }

    private static void LogPlanCreated(DeletionPlan plan)
    {
        App.Log.Write(BinaryLogLevel.Information, LogEvents.DeletionPlanCreated, LogCategories.DeleteExecutor, "Deletion plan created",
            new Dictionary<string, string>
            {
                ["items"] = plan.TotalCount.ToString(),
                ["bytes"] = PathRedactor.SizeBucket(plan.TotalBytes),
                ["recycleBin"] = plan.UseRecycleBin ? "true" : "false",
                ["allowUserData"] = plan.AllowUserData ? "true" : "false",
                ["appContext"] = plan.AppContext is null ? "false" : "true",
            });
    }

    /// <summary>
    /// 계획을 삭제 엔진으로 실행합니다. 지운 항목은 모든 목록에서 빠지고 드라이브 카드와 휴지통 크기를 새로 읽습니다.
    /// </summary>
    public async Task<DeletionReport> ExecuteDeletionAsync(DeletionPlan plan, IProgress<DeletionProgress>? progress, CancellationToken ct)
    {
        BeginOperation();
        try
        {
            // The report is logged before the lists change, so log entries exist even if later
            // steps throw.
            var report = await _deletionEngine.ExecuteAsync(plan, progress, ct);
            LogReport(report);

            // 엔진은 항목을 순서대로 처리하므로, 취소되면 앞의 처리한 항목만 봅니다
            var processed = report.SucceededCount + report.Failures.Count - plan.BlockedItems.Count;
            // Paths that failed are matched case-insensitively and kept in the lists.
            var failed = report.Failures.Select(f => f.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var removed = plan.Items.Take(processed).Select(i => i.Path).Where(p => !failed.Contains(p))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Removal spans all three sets, so a path listed in both the cleanup and update lists
            // disappears from both.
            RemoveItems(i => removed.Contains(i.Path));

            SelectedDriveCard?.Refresh();
            RefreshRecycleBin();
            StatusText = $"정리 완료: {report.SucceededCount:N0}개, {FormatSize(report.FreedBytes)} 확보" +
                         (report.Failures.Count > 0 ? $", 실패 {report.Failures.Count:N0}개" : string.Empty) +
                         (report.Cancelled ? " (취소됨)" : string.Empty);
            return report;
        }
        finally
        {
            EndOperation();
        }
    }

    public Task<DeletionReport> ExecuteMediaDeletionAsync(DeletionPlan plan, IProgress<DeletionProgress>? progress, CancellationToken ct)
    {
        return ExecuteDeletionAsync(plan, progress, ct);
    }

    /// <summary>
    /// 업데이트 탭의 정리입니다. 파일 계획이 있으면 엔진으로 실행하고, <paramref name="runDism"/>이면 이어서 DISM 구성 요소 정리를 돌립니다.
    /// DismError는 DISM이 돌려준 결과 문구입니다.
    /// </summary>
    public async Task<(DeletionReport? Report, bool DismHasItems, string? DismError)> ExecuteUpdateCleanupAsync(
        DeletionPlan plan, bool runDism, IProgress<DeletionProgress>? progress, CancellationToken ct)
    {
        // The engine is skipped when the file plan is empty, and the report is then null.
        var report = plan.TotalCount > 0 ? await ExecuteDeletionAsync(plan, progress, ct) : null;
        if (!runDism)
        {
            return (report, false, null);
        }

        // The DISM success flag is discarded here; its message is returned as DismError, and
        // DismHasItems is true whenever DISM was asked to run.
        var (_, message) = await RunDismCleanupAsync(ct);
        return (report, true, message);
    }

    /// <summary>DISM StartComponentCleanup을 실행합니다. 성공하면 WinSxS 항목이 목록에서 빠집니다.</summary>
    public async Task<(bool Success, string Message)> RunDismCleanupAsync(CancellationToken ct)
    {
        BeginOperation();
        StatusText = "Windows 업데이트 컴포넌트 정리(DISM) 중… 몇 분 걸릴 수 있습니다.";
        try
        {
            var (success, message) = await DismMaintenance.StartComponentCleanupAsync(ct);
            if (success)
            {
                // Only entries marked RequiresDism are dropped; other update items stay.
                RemoveItems(i => i is WindowsUpdateItemViewModel { RequiresDism: true });
                SelectedDriveCard?.Refresh();
            }

            StatusText = message;
            return (success, message);
        }
        finally
        {
            EndOperation();
        }
    }

    /// <summary>선택한 드라이브의 휴지통을 비웁니다.</summary>
    public async Task<(bool Success, string? Error)> EmptyRecycleBinAsync()
    {
        var drive = SelectedDrive;
        // The drive is captured before the await, so switching drives meanwhile does not change
        // which recycle bin is emptied.
        var result = await Task.Run(() => RecycleBinHelper.Empty(drive));
        if (result.Success)
        {
            // On success, scanned items in the RecycleBin category are removed from every list.
            RemoveItems(i => i.Item.Category == CleanupCategory.RecycleBin);
        }

        // The recycle bin figures and drive card are refreshed whether or not emptying succeeded.
        RefreshRecycleBin();
        SelectedDriveCard?.Refresh();
        return result;
    }

    public void ResetDeletionProgress()
    {
        StatusText = "정리를 시작합니다…";
    }

    public void ReportDeletionProgress(DeletionProgress progress, string unit)
    {
        // For example, after 12 of 40 items with 3 GB freed and the unit 파일, the status reads 정리
        // 중… 12/40 파일 · 3 GB 확보 (size text from FormatSize).
        StatusText = $"정리 중… {progress.CompletedCount:N0}/{progress.TotalCount:N0} {unit} · {FormatSize(progress.FreedBytes)} 확보";
    }

    private void RemoveItems(Func<CleanupItemViewModel, bool> match)
    {
        RemoveWhere(AllItems, match);
        RemoveWhere(MediaAllItems, match);
        RemoveWhere(WindowsUpdateAllItems, match);
        // One refilter runs after all three sets have been pruned.
        ApplyFilters();
    }

    private static void RemoveWhere<T>(ObservableCollection<T> list, Func<CleanupItemViewModel, bool> match)
        where T : CleanupItemViewModel
    {
        // The loop walks backward so that RemoveAt does not shift the indexes still to be visited.
        for (var i = list.Count - 1; i >= 0; i--)
        {
            if (match(list[i]))
            {
                list.RemoveAt(i);
            }
        }
    }

    private static void LogReport(DeletionReport report)
    {
        App.Log.Write(BinaryLogLevel.Information,
            report.Cancelled ? LogEvents.DeletionCancelled : LogEvents.DeletionCompleted,
            LogCategories.DeleteExecutor,
            report.Cancelled ? "Deletion cancelled" : "Deletion completed",
            new Dictionary<string, string>
            {
                ["succeeded"] = report.SucceededCount.ToString(),
                ["freed"] = PathRedactor.SizeBucket(report.FreedBytes),
                ["failed"] = report.Failures.Count.ToString(),
            });

        foreach (var failure in report.Failures)
        {
            // The failure kind selects the log event and category; any kind other than Blocked or
            // RecycleUnavailable is logged as a plain item failure.
            var (eventId, category, message) = failure.Kind switch
            {
                DeletionFailureKind.Blocked => (LogEvents.GuardBlocked, LogCategories.SafetyGuard, "Item blocked by the path guard"),
                DeletionFailureKind.RecycleUnavailable => (LogEvents.RecycleBinFallbackRefused, LogCategories.DeleteExecutor,
                    "Recycle bin unavailable; permanent deletion refused"),
                _ => (LogEvents.DeletionItemFailed, LogCategories.DeleteExecutor, "Item deletion failed"),
            };
            // Each failure's path and reason are redacted before being written.
            App.Log.Write(BinaryLogLevel.Warning, eventId, category, message,
                new Dictionary<string, string>
                {
                    ["path"] = App.Log.Redactor.Redact(failure.Path),
                    ["reason"] = App.Log.Redactor.RedactText(failure.Reason),
                });
        }
    }

    // ---- 작업 상태 ----

    private void BeginOperation()
    {
        _runningOperations++;
        OnPropertyChanged(nameof(CanOperate));
        // The hook lets the VHDX part re-raise its Can properties whenever the count changes.
        OnOperationStateChanged();
    }

    private void EndOperation()
    {
        // Each EndOperation must match one BeginOperation, which is why callers put it in finally
        // blocks.
        _runningOperations--;
        OnPropertyChanged(nameof(CanOperate));
        OnOperationStateChanged();
    }

    /// <summary>CanOperate나 SelectedDriveCard가 바뀔 때마다 불립니다 (VHDX 부분이 구현합니다).</summary>
    partial void OnOperationStateChanged();

    /// <summary>
    /// Size text is delegated to VirtualDiskInfo so that every tab formats sizes the same way.
    /// </summary>
    public static string FormatSize(long bytes) => VirtualDiskInfo.FormatSize(bytes);

    // ---- 프로그램 업데이트 (Velopack) ----

    /// <summary>
    /// XCLEANER_UPDATE_URL의 피드에서 새 버전을 확인하고 받아 둡니다. 받은 업데이트는 종료할 때나
    /// '업데이트 적용 후 재시작'에서 적용됩니다. 직접 확인(<paramref name="manual"/>)이면 결과를 알립니다.
    /// 시작할 때는 백그라운드 스레드에서 불립니다.
    /// </summary>
    public async Task CheckForUpdatesAsync(bool manual)
    {
        var feed = Environment.GetEnvironmentVariable(UpdateUrlVariable);
        if (string.IsNullOrWhiteSpace(feed))
        {
            if (manual)
            {
                ShowUpdateMessage($"업데이트가 구성되지 않았습니다 ({UpdateUrlVariable} 없음).");
            }
            return;
        }

        try
        {
            // The manager is created on the first configured call and reused afterwards with the
            // feed it was built with.
            var manager = _updateManager ??= new UpdateManager(feed);
            // A copy not installed through Velopack cannot update; only a manual check says so.
            if (!manager.IsInstalled)
            {
                if (manual)
                {
                    ShowUpdateMessage("설치된 XCleaner에서만 업데이트를 확인할 수 있습니다.");
                }
                return;
            }

            var update = await manager.CheckForUpdatesAsync();
            if (update is null)
            {
                if (manual)
                {
                    ShowUpdateMessage("최신 버전을 사용하고 있습니다.");
                }
                return;
            }

            // The update is only downloaded here; applying it waits for exit or a restart request.
            await manager.DownloadUpdatesAsync(update);
            var message = $"새 버전 {update.TargetFullRelease.Version}을(를) 받았습니다. '업데이트 적용 후 재시작'을 누르거나 프로그램을 닫으면 적용됩니다.";
            // The status is set through the dispatcher because this method can run off the UI
            // thread; if there is no application, the status is left unchanged.
            Application.Current?.Dispatcher.Invoke(() => StatusText = message);
            if (manual)
            {
                ShowUpdateMessage(message);
            }
        }
        catch (Exception ex)
        {
            // 업데이트 확인 실패는 프로그램 사용을 막지 않습니다
            if (manual)
            {
                ShowUpdateMessage($"업데이트를 확인하지 못했습니다: {ex.Message}");
            }
        }
    }

    /// <summary>받아 둔 업데이트가 있으면 프로그램이 끝난 뒤 적용되게 합니다 (창을 닫을 때 불립니다).</summary>
    public void ApplyPendingUpdateOnExit()
    {
        if (_updateManager?.UpdatePendingRestart is { } pending)
        {
            // The update is applied silently unless a restart was requested, in which case it
            // applies with restart.
            _updateManager.WaitExitThenApplyUpdates(pending, silent: !_restartAfterUpdate, restart: _restartAfterUpdate);
        }
    }

    /// <summary>받아 둔 업데이트를 적용하고 다시 시작합니다. 창을 닫아 설정을 저장한 뒤 적용됩니다.</summary>
    public void ApplyUpdateAndRestart()
    {
        if (_updateManager?.UpdatePendingRestart is null)
        {
            ShowUpdateMessage("적용할 업데이트가 없습니다. 먼저 '업데이트 확인'을 눌러 주세요.");
            return;
        }

        // The flag must be set before Close, because ApplyPendingUpdateOnExit reads it during the
        // window's closing path.
        _restartAfterUpdate = true;
        Application.Current.MainWindow?.Close();
    }

    private static void ShowUpdateMessage(string message)
    {
        // The dispatcher marshals the message box to the UI thread when a check runs in the
        // background.
        Application.Current?.Dispatcher.Invoke(() =>
            MessageBox.Show(message, "업데이트 확인", MessageBoxButton.OK, MessageBoxImage.Information));
    }
}
