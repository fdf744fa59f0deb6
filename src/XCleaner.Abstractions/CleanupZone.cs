namespace XCleaner.Abstractions;

/// <summary>폴더가 속한 영역입니다. 드라이브 탐색이 폴더를 트리에 보일지, 건너뛸지, 파고들지 정합니다.</summary>
public enum CleanupZone
{
    /// <summary>어느 영역에도 속하지 않은 폴더입니다.</summary>
    Unknown,
    /// <summary>링크·접합 지점이나 읽을 수 없는 경로처럼 절대 건드리지 않는 곳입니다.</summary>
    NeverTouch,
    /// <summary>규칙이 탐색에서 뺀 곳입니다.</summary>
    Excluded,
    /// <summary>문서·사진·다운로드 같은 사용자 데이터입니다.</summary>
    UserDocuments,
    /// <summary>Windows 시스템 영역입니다.</summary>
    System,
    /// <summary>Program Files 같은 프로그램 설치 영역입니다.</summary>
    App,
}

/// <summary>
/// C# 14 extension block. It adds static members to the CleanupZone type itself, so they are called
/// as CleanupZone.IsSystem(zone), not on a value.
/// </summary>
public static class CleanupZoneExtensions
{
    extension(CleanupZone)
    {
        public static bool IsSystem(CleanupZone zone) => zone == CleanupZone.System;

        public static bool IsApp(CleanupZone zone) => zone == CleanupZone.App;
    }
}

/// <summary>
/// <see cref="IPathGuard.Classify"/>의 결과입니다. <see cref="IncludeInDeepDrill"/>이면 탐색이 그 폴더를
/// 트리에 보이지 않고 하위 폴더로 파고듭니다(사용자 프로필, AppData 같은 컨테이너).
/// </summary>
public sealed record ZoneClassification(CleanupZone Zone, bool IncludeInDeepDrill = false);
