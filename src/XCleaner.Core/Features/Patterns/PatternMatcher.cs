using System;
using System.IO;
using System.IO.Enumeration;
using System.Text.RegularExpressions;

namespace XCleaner.Core;

/// <summary>
/// Matches file/folder <i>names</i> against user wildcard patterns.
///
/// Deliberately separate from <see cref="PathGuard"/>, which answers the
/// different question of whether a path may be deleted at all: pattern matching
/// only narrows an already-permitted candidate set, it can never make a guarded
/// path deletable. Use <see cref="PathGuard.Inspect"/> first, then this.
///
/// Patterns are wildcards, not regular expressions:
/// <c>*</c> matches any run of characters (including none),
/// <c>?</c> matches exactly one.
/// </summary>
public static class PatternMatcher
{
    /// <summary>
    /// True when <paramref name="path"/> as a whole, or any of its segments,
    /// matches the folder name pattern (e.g. "*webcam*"). An empty path or
    /// pattern matches.
    /// </summary>
    public static bool MatchesFolderPattern(string path, string pattern)
    {
        // Unlike MatchesWildcard, a missing filter here means "pass". IsIgnoredByPattern repeats
        // the blank check, so an empty pattern never ignores anything.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(pattern))
        {
            return true; // no filter => everything passes
        }

        // Only the pattern is trimmed; the path is matched exactly as given.
        var trimmed = pattern.Trim();

        // If the whole path string itself matches (e.g. a wildcard intended for
        // the full path), accept it.
        if (MatchesWildcard(path, trimmed))
        {
            return true;
        }

        // RemoveEmptyEntries drops blanks left by doubled or leading separators, e.g.
        // "C:\Cams\\Webcam" yields "C:", "Cams", "Webcam".
        var segments = path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);

        foreach (var segment in segments)
        {
            // An exact folder-name wildcard match is the primary semantics.
            if (MatchesWildcard(segment, trimmed))
            {
                return true;
            }

            // A plain substring (no wildcard chars) matches case-insensitively,
            // so "cam" also selects a "Webcam" folder.
            if (!trimmed.Contains('*') && !trimmed.Contains('?') &&
                segment.Contains(trimmed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// True when a folder filter is set and <paramref name="path"/> does not match it.
    /// Without a pattern nothing is ignored.
    /// </summary>
    public static bool IsIgnoredByPattern(string path, string? pattern)
    {
        return !string.IsNullOrWhiteSpace(pattern) && !MatchesFolderPattern(path, pattern);
    }

    /// <summary>
    /// True when <paramref name="text"/> matches the wildcard <paramref name="pattern"/>.
    /// An empty text or pattern matches nothing.
    /// </summary>
    public static bool MatchesWildcard(string text, string pattern)
    {
        if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(pattern))
        {
            return false;
        }

        // FileSystemName handles standard '*' and '?' wildcards, matched
        // case-insensitively here.
        try
        {
            // Tried first. If it throws, control falls through to the regex path instead of
            // failing the match.
            if (FileSystemName.MatchesSimpleExpression(pattern.AsSpan(), text.AsSpan(), ignoreCase: true))
            {
                return true;
            }
        }
        catch
        {
            // fall through
        }

        // Fall back to a regex treatment for anything the simple matcher rejects.
        try
        {
            // Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and ., so
            // "*cam?" becomes "^.*cam.$". The anchors force a whole-string match.
            var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(text, regex, RegexOptions.IgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
