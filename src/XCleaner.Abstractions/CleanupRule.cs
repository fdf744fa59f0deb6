using System.Text.RegularExpressions;

namespace XCleaner.Abstractions;

/// <summary>정리 대상 후보를 찾는 규칙입니다.</summary>
public sealed record CleanupRule
{
    public required string Root { get; init; }
    public required CleanupCategory Category { get; init; }
    public required string Description { get; init; }
    public string Pattern { get; init; } = "*";
    public TimeSpan MinimumAge { get; init; } = TimeSpan.FromHours(24);
    public bool MatchDirectories { get; init; } = true;
    public IReadOnlyList<string> ExcludeNames { get; init; } = [];

    /// <summary>규칙이 속한 영역입니다. <see cref="CleanupZone.Excluded"/> 규칙은 <see cref="PathPattern"/>에 맞는 폴더를 탐색 트리에서 뺍니다.</summary>
    public CleanupZone Zone { get; init; } = CleanupZone.Unknown;

    /// <summary>규칙이 닿는 경로입니다: <see cref="Root"/>와 그 아래 경로입니다.</summary>
    public Regex PathPattern
    {
        // Built on first read and then cached in the backing field. Trailing separators are
        // trimmed, and the group then requires a separator or the end of the string, so root
        // "C:\Temp" matches "C:\Temp" and "C:\Temp\a" but not "C:\Temp2". Matching ignores case.
        get => field ??= new Regex("^" + Regex.Escape(Root.TrimEnd('\\', '/')) + @"([\\/]|$)", RegexOptions.IgnoreCase);
    }
}
