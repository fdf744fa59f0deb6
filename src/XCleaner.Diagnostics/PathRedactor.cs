/*
 * Turns file paths and free text into forms that can go into logs and reports without exposing
 * full locations. Known folders such as temp, app data, program files, system and profile are
 * replaced by tokens like {Temp}, matched longest first. Paths under a token keep at most two
 * directory names and lose the file name except its extension; other paths keep only the drive and
 * a masked leaf. Free text gets plain substring replacement of the same roots plus the current
 * user name, and the size and count buckets give coarse ranges in place of exact numbers.
 */
using System.Text;

namespace XCleaner.Diagnostics;

public sealed class PathRedactor
{
    private const int MaxKeptSegments = 2;
    private readonly (string Path, string Token)[] _tokens;

    public PathRedactor() : this(DefaultRoots()) { }

    public PathRedactor(IEnumerable<(string Path, string Token)> knownRoots)
    {
        // Blank roots are dropped, and after normalizing so are paths of three characters or
        // fewer, such as a bare "C:\". Sorting longest first makes a root nested inside another
        // match before its parent.
        _tokens = knownRoots
            .Where(r => !string.IsNullOrWhiteSpace(r.Path))
            .Select(r => (Path: Normalize(r.Path), r.Token))
            .Where(r => r.Path.Length > 3)
            .OrderByDescending(r => r.Path.Length)
            .ToArray();
    }

    public string Redact(string path)
    {
        // Blank input and paths that GetFullPath rejects return fixed markers instead of throwing;
        // relative paths are resolved against the current directory.
        if (string.IsNullOrWhiteSpace(path)) return "{empty}";
        string full;
        try { full = Normalize(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        { return "{invalid}"; }

        foreach (var (root, token) in _tokens)
        {
            if (string.Equals(full, root, StringComparison.OrdinalIgnoreCase)) return token;
            // Appending the separator makes the prefix test stop at a folder boundary, so a root
            // "D:\Tmp" does not match "D:\Tmp2\a.txt".
            var rooted = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            // With root "D:\Tmp" as {Temp}, "D:\Tmp\A\B\C\d.LOG" leaves "A\B\C\d.LOG" and returns
            // "{Temp}\A\B\...\*.log".
            if (full.StartsWith(rooted, StringComparison.OrdinalIgnoreCase))
                return token + Path.DirectorySeparatorChar + Tail(full[rooted.Length..]);
        }

        // When no known root matches, "D:\data\x.txt" becomes "D:\{unknown}\*.txt"; if no root can
        // be read the label is "{drive}".
        var drive = Path.GetPathRoot(full);
        var label = string.IsNullOrEmpty(drive) ? "{drive}" : drive.TrimEnd(Path.DirectorySeparatorChar);
        return label + Path.DirectorySeparatorChar + "{unknown}" + Path.DirectorySeparatorChar + MaskLeaf(full);
    }

    public string RedactText(string? text)
    {
        // Replacement is case-insensitive and uses the normalized roots without trailing
        // separators, so unlike Redact nothing below a root is masked. User names shorter than two
        // characters are skipped, and the result is cut to 512 characters.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var redacted = text;
        foreach (var (root, token) in _tokens)
            redacted = redacted.Replace(root, token, StringComparison.OrdinalIgnoreCase);

        var user = Environment.UserName;
        if (!string.IsNullOrWhiteSpace(user) && user.Length >= 2)
            redacted = redacted.Replace(user, "{user}", StringComparison.OrdinalIgnoreCase);

        return redacted.Length > 512 ? redacted[..512] : redacted;
    }

    /// <summary>
    /// Bounds are binary shifts: 1L &lt;&lt; 20 is 1,048,576 bytes. For 5,000,000 bytes the first
    /// test fails but it is under 10L &lt;&lt; 20 (10,485,760), giving "1-10MiB"; negative input
    /// gives "invalid".
    /// </summary>
    public static string SizeBucket(long bytes) => bytes switch
    {
        < 0 => "invalid",
        0 => "0",
        < 1L << 20 => "<1MiB",
        < 10L << 20 => "1-10MiB",
        < 100L << 20 => "10-100MiB",
        < 1L << 30 => "100MiB-1GiB",
        < 10L << 30 => "1-10GiB",
        < 100L << 30 => "10-100GiB",
        _ => ">100GiB",
    };

    /// <summary>
    /// Each label runs up to but not including the next power of ten, so 1,000 gives "1k-10k" and
    /// 10,000 gives "10k-100k".
    /// </summary>
    public static string CountBucket(long count) => count switch
    {
        < 0 => "invalid",
        0 => "0",
        < 10 => "1-9",
        < 100 => "10-99",
        < 1000 => "100-999",
        < 10_000 => "1k-10k",
        < 100_000 => "10k-100k",
        < 1_000_000 => "100k-1M",
        _ => ">1M",
    };

    /// <summary>
    /// Splits on both separators and keeps at most MaxKeptSegments leading directories. Any further
    /// directories collapse into a single "...", and the last segment is masked. An empty relative
    /// part yields an empty string.
    /// </summary>
    private static string Tail(string relative)
    {
        var parts = relative.Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return string.Empty;
        var builder = new StringBuilder();
        var directories = Math.Min(MaxKeptSegments, parts.Length - 1);
        for (var i = 0; i < directories; i++) builder.Append(parts[i]).Append(Path.DirectorySeparatorChar);
        if (parts.Length - 1 > directories) builder.Append("...").Append(Path.DirectorySeparatorChar);
        builder.Append(MaskLeaf(parts[^1]));
        return builder.ToString();
    }

    /// <summary>
    /// Keeps only the lowercased extension with its dot when it is at most 16 characters, so
    /// "Photo.JPEG" becomes "*.jpeg"; no extension or a longer one gives "*".
    /// </summary>
    private static string MaskLeaf(string leaf)
    {
        var file = Path.GetFileName(leaf);
        if (file.Length == 0) return "*";
        var extension = Path.GetExtension(file);
        if (extension.Length is <= 0 or > 16) return "*";
        return "*" + extension.ToLowerInvariant();
    }

    /// <summary>
    /// Order here does not matter because the constructor sorts by length; unavailable folders come
    /// back empty and are dropped by its blank filter.
    /// </summary>
    private static IEnumerable<(string Path, string Token)> DefaultRoots()
    {
        yield return (Path.GetTempPath(), "{Temp}");
        yield return (Folder(Environment.SpecialFolder.LocalApplicationData), "{LocalAppData}");
        yield return (Folder(Environment.SpecialFolder.ApplicationData), "{RoamingAppData}");
        yield return (Folder(Environment.SpecialFolder.CommonApplicationData), "{ProgramData}");
        yield return (Folder(Environment.SpecialFolder.ProgramFilesX86), "{ProgramFilesX86}");
        yield return (Folder(Environment.SpecialFolder.ProgramFiles), "{ProgramFiles}");
        yield return (Folder(Environment.SpecialFolder.System), "{System32}");
        yield return (Folder(Environment.SpecialFolder.Windows), "{Windows}");
        yield return (Folder(Environment.SpecialFolder.UserProfile), "{UserProfile}");
    }

    private static string Folder(Environment.SpecialFolder folder)
    {
        try { return Environment.GetFolderPath(folder); }
        catch (Exception ex) when (ex is PlatformNotSupportedException or ArgumentException) { return string.Empty; }
    }

    /// <summary>
    /// Strips trailing separators so roots and paths compare alike, but puts the separator back on
    /// a bare drive like "C:" so it stays the drive root "C:\".
    /// </summary>
    private static string Normalize(string path)
    {
        var normalized = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return normalized.Length == 2 && normalized[1] == ':' ? normalized + Path.DirectorySeparatorChar : normalized;
    }
}
