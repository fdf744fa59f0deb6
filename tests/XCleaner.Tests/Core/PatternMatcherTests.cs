using XCleaner.Core;

namespace XCleaner.Tests.Core;

public sealed class PatternMatcherTests
{
    [Theory]
    [InlineData("/data/Webcam/a.mp4", "cam", true)] // plain text: a part of a folder name
    [InlineData("/data/Webcam/a.mp4", "Web*", true)] // a wildcard matching one folder name
    [InlineData("/data/Webcam/a.mp4", "web?", false)] // a wildcard must match a whole name
    [InlineData("/data/Photos/a.jpg", "/data/*", true)] // or the whole path
    [InlineData("/data/Photos/a.jpg", "cam", false)]
    [InlineData("/data/Photos/a.jpg", " ", true)] // no filter
    public void MatchesFolderPattern_MatchesNamesAndPaths(string path, string pattern, bool expected)
    {
        Assert.Equal(expected, PatternMatcher.MatchesFolderPattern(path, pattern));
    }

    [Theory]
    [InlineData("report.LOG", "*.log", true)]
    [InlineData("abbc", "a?c", false)]
    [InlineData("", "*", false)]
    public void MatchesWildcard_MatchesWholeText(string text, string pattern, bool expected)
    {
        Assert.Equal(expected, PatternMatcher.MatchesWildcard(text, pattern));
    }

    [Theory]
    [InlineData("/data/Photos", null, false)]
    [InlineData("/data/Photos", "cam", true)]
    [InlineData("/data/Webcam", "cam", false)]
    public void IsIgnoredByPattern_IgnoresOnlyWhatAFilterMisses(string path, string? pattern, bool expected)
    {
        Assert.Equal(expected, PatternMatcher.IsIgnoredByPattern(path, pattern));
    }
}
