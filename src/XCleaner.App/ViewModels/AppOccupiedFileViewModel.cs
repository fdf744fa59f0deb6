using XCleaner.Core;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 프로그램이 차지한 파일 한 개의 ViewModel입니다. 삭제할 파일은 체크박스로 고릅니다.
/// </summary>
public sealed class AppOccupiedFileViewModel : ViewModelBase
{
    /// <summary>
    /// The selection exists only in this view model. InstalledAppViewModel.RefreshFiles creates new
    /// instances, so any selection is lost.
    /// </summary>
    private bool _isSelected;

    public AppOccupiedFileViewModel(AppOccupiedFile model)
    {
        Model = model;
    }

    public AppOccupiedFile Model { get; }

    public string FilePath => Model.FilePath;

    /// <summary>
    /// 삭제 대상으로 체크되었는지 여부
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }
}
