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
}
