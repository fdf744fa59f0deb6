using XCleaner.Abstractions;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 정리 목록의 한 줄입니다 (검사에서 찾은 <see cref="CleanupItem"/> 하나). 미디어와 Windows 업데이트 항목의 바탕이기도 합니다.
/// </summary>
public class CleanupItemViewModel : ViewModelBase
{
    private bool _isSelected;

    public CleanupItemViewModel(CleanupItem item)
    {
        Item = item;
    }

    public CleanupItem Item { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>분류의 한국어 이름</summary>
    public string Category => CleanupCategoryText.Name(Item.Category);

    /// <summary>
    /// Trailing separators are trimmed first because GetFileName returns "" for "C:\Temp\". After
    /// trimming it gives "Temp".
    /// </summary>
    public string FileName => System.IO.Path.GetFileName(Item.Path.TrimEnd('\\', '/'));
    public string Path => Item.Path;
    public long SizeBytes => Item.SizeBytes;
    public string FormattedSize => MainViewModel.FormatSize(SizeBytes);
    public string Description => Item.Description;
    /// <summary>
    /// The stored value is UTC; it is shown in local time.
    /// </summary>
    public DateTime LastWriteTime => Item.LastWriteUtc.ToLocalTime();

    public CleanupItem ToCleanupItem() => Item;
}
