/*
 * Turns a cleanup category into its Korean display label, with a fallback label for any value the
 * switch does not list.
 */
namespace XCleaner.Abstractions;

public static class CleanupCategoryText
{
    /// <summary>
    /// The discard arm keeps this from throwing on unlisted or undefined enum values, so a new
    /// category without its own arm silently shows the generic fallback.
    /// </summary>
    public static string Name(CleanupCategory category) => category switch
    {
        CleanupCategory.WindowsTemp => "Windows 임시 파일",
        CleanupCategory.UserTemp => "사용자 임시 파일",
        CleanupCategory.WindowsUpdateCache => "Windows 업데이트 캐시",
        CleanupCategory.SetupAndUpgradeLeftover => "설치·업그레이드 잔여물",
        CleanupCategory.SystemLog => "시스템 로그",
        CleanupCategory.CrashDump => "오류 덤프",
        CleanupCategory.Prefetch => "프리페치 데이터",
        CleanupCategory.ThumbnailCache => "썸네일 캐시",
        CleanupCategory.BrowserCache => "브라우저 캐시",
        CleanupCategory.ShaderCache => "그래픽 셰이더 캐시",
        CleanupCategory.PackageManagerCache => "패키지 관리자 캐시",
        CleanupCategory.RecycleBin => "휴지통",
        CleanupCategory.DevelopmentCache => "개발 도구 캐시",
        CleanupCategory.ApplicationCache => "애플리케이션 캐시",
        CleanupCategory.DeliveryOptimization => "전달 최적화 캐시",
        CleanupCategory.Media => "대용량 미디어 파일",
        CleanupCategory.AppRemnant => "프로그램 잔여 파일",
        _ => "기타"
    };
}
