using System.Collections.ObjectModel;
using System.Linq;
using XCleaner.Core;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 설치된 프로그램 한 개의 ViewModel입니다.
/// 목록의 체크 상태와 프로그램이 차지한 파일 목록(<see cref="InstalledAppInfo.TopFiles"/>)을 담습니다.
/// </summary>
public sealed class InstalledAppViewModel : ViewModelBase
{
    private bool _isChecked;

    public InstalledAppViewModel(InstalledAppInfo info)
    {
        Info = info;
        // The list is filled from whatever TopFiles holds at construction time.
        RefreshFiles();
    }

    public InstalledAppInfo Info { get; }

    public string DisplayName => Info.DisplayName;

    public string InstallLocation => Info.InstallLocation;

    public ObservableCollection<AppOccupiedFileViewModel> OccupiedFiles { get; } = new();

    /// <summary>
    /// 일괄 제거 대상으로 체크되었는지 여부
    /// </summary>
    public bool IsChecked
    {
        get => _isChecked;
        set => SetField(ref _isChecked, value);
    }

    /// <summary>
    /// 삭제하려고 체크한 파일 수
    /// </summary>
    public int SelectedFileCount => OccupiedFiles.Count(f => f.IsSelected);

    /// <summary>
    /// 파일 목록 전체의 체크 상태를 한 번에 바꿉니다.
    /// </summary>
    public void ToggleAllFilesSelection(bool isSelected)
    {
        // Each file raises its own change, and the count is raised once afterwards.
        foreach (var file in OccupiedFiles)
        {
            file.IsSelected = isSelected;
        }

        NotifyFilesSelectionChanged();
    }

    /// <summary>
    /// SelectedFileCount is counted on each read and has no backing field. Whoever changes a file's
    /// IsSelected must call this so the count updates.
    /// </summary>
    public void NotifyFilesSelectionChanged() => OnPropertyChanged(nameof(SelectedFileCount));

    /// <summary>
    /// 다시 측정한 <see cref="InstalledAppInfo.TopFiles"/>로 파일 목록을 새로 채웁니다.
    /// </summary>
    public void RefreshFiles()
    {
        // Every row is recreated, so earlier file selections are dropped.
        OccupiedFiles.Clear();
        foreach (var file in Info.TopFiles)
        {
            OccupiedFiles.Add(new AppOccupiedFileViewModel(file));
        }

        NotifyFilesSelectionChanged();
    }
}
