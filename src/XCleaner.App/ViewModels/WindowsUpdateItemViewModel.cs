using XCleaner.Abstractions;

namespace XCleaner.App.ViewModels;

/// <summary>
/// Windows 업데이트 목록의 한 줄입니다. <see cref="RequiresDism"/>이면 파일 삭제가 아니라 DISM으로 정리하는
/// WinSxS 컴포넌트 저장소 백업입니다.
/// </summary>
public sealed class WindowsUpdateItemViewModel : CleanupItemViewModel
{
    public WindowsUpdateItemViewModel(CleanupItem item, bool requiresDism = false)
        : base(item)
    {
        RequiresDism = requiresDism;
    }

    public bool RequiresDism { get; }

    /// <summary>
    /// DISM rows get a fixed label because DISM cleans them; they are not removed by deleting this
    /// file.
    /// </summary>
    public string Name => RequiresDism ? "WinSxS 컴포넌트 저장소 백업" : FileName;
}
