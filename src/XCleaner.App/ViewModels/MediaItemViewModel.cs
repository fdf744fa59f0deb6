using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 미디어 목록의 한 줄입니다. 삭제 계획에는 <see cref="CleanupCategory.Media"/> 항목으로 들어갑니다.
/// </summary>
public sealed class MediaItemViewModel : CleanupItemViewModel
{
    /// <summary>
    /// Each media file counts as one non-directory item, and its local write time is converted to
    /// UTC for the plan.
    /// </summary>
    public MediaItemViewModel(MediaItem media)
        : base(new CleanupItem(media.Path, media.SizeBytes, 1, CleanupCategory.Media,
            media.LastWriteLocal.ToUniversalTime(), string.Empty, IsDirectory: false))
    {
        MediaType = media.Type == Core.MediaType.Video ? "동영상" : "이미지";
    }

    /// <summary>유형의 한국어 이름 (동영상, 이미지)</summary>
    public string MediaType { get; }
}
