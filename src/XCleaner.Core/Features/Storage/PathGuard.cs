using XCleaner.Abstractions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace XCleaner.Core;

/// <summary>
/// The single, absolute answer to "is this path off-limits?".
///
/// Everything that deletes or moves a file passes its candidate through
/// <see cref="Inspect"/> first. Operations fail closed: a path that cannot be
/// resolved, or that cannot be classified, is presumed guarded.
///
/// <para>The rules deliberately lean conservative: container folders and their
/// ancestors are refused even when they are empty.</para>
///
/// <para>Three classes of ground are protected:</para>
/// <list type="number">
///   <item><description>
///     <b>System</b> – Windows itself, the ProgramFiles trees, and the
///     application's own folder.
///   </description></item>
///   <item><description>
///     <b>User data</b> – the user's personal folders: Documents, Desktop,
///     Pictures, Videos, Music, Favorites, Downloads and similar.
///   </description></item>
///   <item><description>
///     <b>Reparse points</b> – links and junctions are never followed.
///   </description></item>
/// </list>
/// </summary>
public sealed class PathGuard : IPathGuard
{
    /// <summary>
    /// The Program Files roots also appear in _systemSubtrees. This list only marks which of those
    /// may release media files and which zone Classify reports.
    /// </summary>
    private readonly string[] _systemSubtrees;
    private readonly string[] _programFilesSubtrees;
    private readonly string[] _userDataSubtrees;
    private readonly string[] _containers;

    public PathGuard()
    {
        // A folder that cannot be resolved comes back empty and Build drops it, so it adds no
        // root.
        var winDir = SafeFolder(Environment.SpecialFolder.Windows);
        var userProfile = SafeFolder(Environment.SpecialFolder.UserProfile);

        // Program Files trees — the only system ground where media files may be let through on request.
        _programFilesSubtrees = Build(
            SafeFolder(Environment.SpecialFolder.ProgramFiles),
            SafeFolder(Environment.SpecialFolder.ProgramFilesX86),
            SafeFolder(Environment.SpecialFolder.CommonProgramFiles),
            SafeFolder(Environment.SpecialFolder.CommonProgramFilesX86));

        // System subtrees: refused, except Program Files media when the caller opts in.
        _systemSubtrees = Build(
            SafeFolder(Environment.SpecialFolder.System),
            SafeFolder(Environment.SpecialFolder.SystemX86),
            SafeFolder(Environment.SpecialFolder.ProgramFiles),
            SafeFolder(Environment.SpecialFolder.ProgramFilesX86),
            SafeFolder(Environment.SpecialFolder.CommonProgramFiles),
            SafeFolder(Environment.SpecialFolder.CommonProgramFilesX86),
            SafeFolder(Environment.SpecialFolder.StartMenu),
            SafeFolder(Environment.SpecialFolder.CommonStartMenu),

            Under(winDir, "WinSxS"),
            Under(winDir, "assembly"),
            Under(winDir, "Boot"),
            Under(winDir, "Fonts"),
            Under(winDir, "System"),
            Under(winDir, "servicing"),
            Under(winDir, "Microsoft.NET"),

            AppContext.BaseDirectory // the application's own folder
        );

        // User-data subtrees: personal files, guarded unless allowUserData is set (old, large Downloads packages excepted).
        _userDataSubtrees = Build(
            SafeFolder(Environment.SpecialFolder.MyDocuments),
            SafeFolder(Environment.SpecialFolder.Desktop),
            SafeFolder(Environment.SpecialFolder.DesktopDirectory),
            SafeFolder(Environment.SpecialFolder.MyPictures),
            SafeFolder(Environment.SpecialFolder.MyVideos),
            SafeFolder(Environment.SpecialFolder.MyMusic),
            SafeFolder(Environment.SpecialFolder.Favorites),
            Under(userProfile, "Downloads"),
            Under(userProfile, "OneDrive"),
            Under(userProfile, "Contacts"),
            Under(userProfile, "Links"),
            Under(userProfile, "Saved Games"),
            Under(userProfile, "Searches"));

        // The roots themselves (and everything above them, up to a drive root)
        // are refused even though the folder may be empty.
        _containers = Build(winDir, userProfile,
            SafeFolder(Environment.SpecialFolder.CommonApplicationData),
            SafeFolder(Environment.SpecialFolder.ApplicationData),
            SafeFolder(Environment.SpecialFolder.LocalApplicationData));
    }

    /// <summary>Roots that must never themselves be deleted, moved or wiped.</summary>
    public IReadOnlyList<string> SystemSubtrees => _systemSubtrees;

    /// <summary>Roots whose contents are personal files the user may care for.</summary>
    public IReadOnlyList<string> UserDataSubtrees => _userDataSubtrees;

    /// <summary>
    /// Folders that must survive operations on their own behalf; they and their
    /// ancestors are refused even when they are empty.
    /// </summary>
    public IReadOnlyList<string> Containers => _containers;

    /// <summary>
    /// Checks run in a fixed order and the first match wins: blank or unresolvable path, drive
    /// root, user data, system roots, containers, then reparse points on the path and its parents.
    /// The two flags only loosen the user-data and Program Files steps.
    /// </summary>
    public GuardVerdict Inspect(string path, bool allowUserData = false, bool allowProgramFilesMedia = false)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return GuardVerdict.Indeterminate; // fail closed
        }

        string full;
        try
        {
            full = Normalize(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return GuardVerdict.Indeterminate;
        }

        // For "C:\Temp\a.iso" this is "C:\". Normalize keeps the separator, so the equality test
        // below compares like with like.
        var driveRoot = Normalize(Path.GetPathRoot(full) ?? string.Empty);
        if (driveRoot.Length == 0)
        {
            return GuardVerdict.Indeterminate;
        }

        // A volume root is always refused.
        if (string.Equals(full, driveRoot, StringComparison.OrdinalIgnoreCase))
        {
            return GuardVerdict.DriveRoot;
        }

        // User data is refused unless the caller allows it; old, large Downloads packages pass.
        if (!allowUserData)
        {
            // User data is checked before the system roots. A Downloads package that passes only
            // leaves this loop; it still faces the system, container and reparse checks.
            foreach (var userData in _userDataSubtrees)
            {
                if (IsSameOrUnder(full, userData))
                {
                    if (IsAllowedDownloadPackage(full, userData))
                    {
                        break;
                    }
                    return GuardVerdict.ProtectedUserDataPath;
                }
            }
        }

        // System and program paths always need checking.
        foreach (var system in _systemSubtrees)
        {
            // Program Files roots are in this list too, so a file under them returns here unless
            // the caller opted in and the file qualifies. A match on any other system root always
            // refuses.
            if (IsSameOrUnder(full, system))
            {
                // Program Files and its subdirectories stay protected unless the caller explicitly opts in AND the file is a known media file.
                if (!allowProgramFilesMedia || !IsAllowedProgramFilesMedia(full, system))
                {
                    return GuardVerdict.ProtectedSystemPath;
                }
            }
        }

        // A container root verdict, even if file checks would pass.
        foreach (var container in _containers)
        {
            // The second test is reversed: it refuses the path when a container lies under it. For
            // example, "C:\Users" is refused for a profile at "C:\Users\name", so deleting a
            // parent cannot take a container with it.
            if (string.Equals(full, container, StringComparison.OrdinalIgnoreCase) ||
                IsSameOrUnder(container, full))
            {
                return GuardVerdict.ProtectedSystemPath;
            }
        }

        // Reparse points last — a junction pointing outward must not take
        //   us anywhere.
        var attributes = TryGetAttributes(full);
        // Attributes are read only after the list checks, so a guarded path gets its guard verdict
        // even when it does not exist.
        if (attributes is null)
        {
            return GuardVerdict.NotFound;
        }
        if ((attributes.Value & FileAttributes.ReparsePoint) != 0)
        {
            return GuardVerdict.ReparsePoint;
        }
        // ... nor may any folder on the way to it be one.
        for (var parent = Path.GetDirectoryName(full); parent is not null && parent.Length > driveRoot.Length; parent = Path.GetDirectoryName(parent))
        {
            if ((TryGetAttributes(parent) & FileAttributes.ReparsePoint) != 0)
            {
                return GuardVerdict.ReparsePoint;
            }
        }

        return GuardVerdict.Allowed;
    }

    /// <summary>
    /// The zone a folder lies in, from the same lists that <see cref="Inspect"/> guards:
    /// Program Files is an App zone, the other system subtrees a System zone, user data
    /// is UserDocuments, containers and their ancestors are drilled through, and reparse
    /// points and unreadable paths are never touched. Any other folder is Unknown.
    /// </summary>
    public ZoneClassification Classify(string path)
    {
        string full;
        try
        {
            full = Normalize(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Null or blank paths end up here too: GetFullPath throws ArgumentNullException, which
            // is an ArgumentException, or ArgumentException itself.
            return new ZoneClassification(CleanupZone.NeverTouch);
        }

        // Program Files must be tested before the system list, which also holds it. Otherwise
        // every app folder would classify as System.
        if (_programFilesSubtrees.Any(pf => IsSameOrUnder(full, pf)))
        {
            return new ZoneClassification(CleanupZone.App);
        }
        if (_systemSubtrees.Any(system => IsSameOrUnder(full, system)))
        {
            return new ZoneClassification(CleanupZone.System);
        }
        if (_userDataSubtrees.Any(userData => IsSameOrUnder(full, userData)))
        {
            return new ZoneClassification(CleanupZone.UserDocuments);
        }
        // Reversed test: the path is a container or one of its ancestors, such as "C:\Users". It
        // is marked for deep drill rather than refused.
        if (_containers.Any(container => IsSameOrUnder(container, full)))
        {
            return new ZoneClassification(CleanupZone.Unknown, IncludeInDeepDrill: true);
        }

        // Unlike in Inspect, a missing path (null attributes) stays Unknown. An unreadable path
        // comes back as ReparsePoint and becomes NeverTouch.
        var attributes = TryGetAttributes(full);
        if (attributes is not null && (attributes.Value & FileAttributes.ReparsePoint) != 0)
        {
            return new ZoneClassification(CleanupZone.NeverTouch);
        }

        return new ZoneClassification(CleanupZone.Unknown);
    }

    /// <summary>
    /// Whether <paramref name="candidate"/> lies on or under <paramref name="root"/>.
    /// </summary>
    public static bool IsSameOrUnder(string candidate, string root)
    {
        // An empty root matches nothing.
        if (root.Length == 0)
        {
            return false;
        }

        if (string.Equals(root, candidate, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Appending the separator keeps "C:\Windows2" from counting as under "C:\Windows". The
        // test is a plain text prefix, so both sides must already be normalised full paths.
        var prefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        return candidate.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The attributes of <paramref name="path"/>, or <c>null</c> when the path is
    /// missing. An unreadable path reports as a reparse point. Both fail closed
    /// in the caller.
    /// </summary>
    private static FileAttributes? TryGetAttributes(string path)
    {
        try { return File.GetAttributes(path); }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Reporting an unreadable path as a reparse point makes Inspect return ReparsePoint
            // and Classify NeverTouch, rather than Allowed or Unknown.
            return FileAttributes.ReparsePoint; // unreadable → fail closed downstream
        }
    }

    /// <summary>
    /// Length &gt; 3 drops a bare drive root such as "C:\", which is three characters after
    /// Normalize. Distinct removes folders that resolve to the same path, e.g. Desktop and
    /// DesktopDirectory.
    /// </summary>
    private static string[] Build(params string[] paths) =>
        paths
            .Where(static p => !string.IsNullOrWhiteSpace(p))
            .Select(Normalize)
            .Where(static p => p.Length > 3) // never let a drive root drag a whole volume in
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static string Under(string root, string child) =>
        string.IsNullOrWhiteSpace(root) ? string.Empty : Path.Combine(root, child);

    private static string SafeFolder(Environment.SpecialFolder folder)
    {
        try { return Environment.GetFolderPath(folder); }
        catch (Exception ex) when (ex is PlatformNotSupportedException or ArgumentException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Trim trailing separators so that <c>C:\Windows\</c> and
    /// <c>C:\Windows</c> compare equal. A drive root keeps its separator;
    /// everything else does not.
    /// </summary>
    private static string Normalize(string path)
    {
        if (path.Length == 0)
        {
            return path;
        }

        // Examples: "C:\Windows\" becomes "C:\Windows"; "C:\" trims to "C:" and becomes "C:\"
        // again; "\" trims to empty and comes back as "\".
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return trimmed.Length == 0 || (trimmed.Length == 2 && trimmed[1] == ':')
            ? trimmed + Path.DirectorySeparatorChar
            : trimmed;
    }

    /// <summary>
    /// The extensions that Downloads may legitimately accumulate and
    /// that XCleaner considers waste: disk images, installers and archives.
    /// Everything else in Downloads is refused.
    /// </summary>
    private static readonly HashSet<string> AllowedDownloadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".iso",  ".img",   ".msi",  ".exe",
        ".zip",  ".7z",    ".tar.gz", ".tar",
    };

    /// <summary>
    /// A Downloads file whose last write is this recent is left alone —
    /// a file still downloading is never a deletion candidate.
    /// </summary>
    public static readonly TimeSpan MinimumDownloadPackageAge = TimeSpan.FromDays(30);

    /// <summary>
    /// True when <paramref name="fullPath"/> sits under the Downloads folder,
    /// has an installer-shaped extension, is at least 100 MB, and has not been
    /// touched in 30 days.
    /// </summary>
    public static bool IsAllowedDownloadPackage(string fullPath, string guardedFolder)
    {
        // Only a guarded root whose name ends in "Downloads" grants this exception.
        if (!guardedFolder.EndsWith("Downloads", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (string.Equals(fullPath, guardedFolder, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var ext = Path.GetExtension(fullPath);
        // GetExtension returns only ".gz" for "x.tar.gz", so the double extension is restored
        // before the lookup.
        if (fullPath.EndsWith(".tar.gz", StringComparison.OrdinalIgnoreCase))
        {
            ext = ".tar.gz";
        }
        if (string.IsNullOrEmpty(ext) || !AllowedDownloadExtensions.Contains(ext))
        {
            return false;
        }

        try
        {
            var info = new FileInfo(fullPath);
            // A directory is refused even when it is named like "setup.iso".
            if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0)
            {
                return false;
            }
            // 100 * 1024 * 1024 = 104,857,600 bytes, so a 99 MB installer stays guarded.
            if (info.Length < MinimumDownloadPackageSizeBytes)
            {
                return false;
            }
            // .UtcNow because LastWriteTimeUtc is what NTFS keeps honest across
            // timezone changes; comparing it to local time would slip by hours.
            if (DateTime.UtcNow - info.LastWriteTimeUtc < MinimumDownloadPackageAge)
            {
                // A file last written 10 days ago is refused; one written 31 days ago passes.
                return false;
            }
            return true;
        }
        catch
        {
            return false; // on any error, fail closed
        }
    }

    /// <summary>
    /// The 100 MB floor keeps small files out: it is well under any
    /// installer or disk image the user would actually delete.
    /// </summary>
    public const long MinimumDownloadPackageSizeBytes = 100 * 1024 * 1024;

    /// <summary>
    /// The set of file extensions that are considered safe for cleanup (media
    /// files only).  Core OS binaries (.exe, .dll, .config, etc.) are deny-
    /// listed even under a Program Files root.
    /// </summary>
    private static readonly HashSet<string> AllowedMediaExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4",  ".mkv",  ".avi", ".mov", ".wmv", ".flv", ".webm", ".m4v", ".mpg", ".mpeg", ".ts", ".tp",
        ".jpg",  ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tiff", ".ico",  ".raw", ".heic"
    };

    /// <summary>
    /// Returns true when <paramref name="fullPath"/> points to a known-safe
    /// media file within <paramref name="guardedFolder"/> (a protected Program
    /// Files subtree). Other files and other system roots remain fully
    /// protected.
    /// </summary>
    public bool IsAllowedProgramFilesMedia(string fullPath, string guardedFolder)
    {
        // Only applies to Program Files trees
        if (!_programFilesSubtrees.Any(pf => IsSameOrUnder(guardedFolder, pf) || IsSameOrUnder(pf, guardedFolder)))
        {
            // Reached when guardedFolder lies neither on, under nor above any Program Files root.
            return false;
        }

        // Refuse the folder itself
        if (string.Equals(fullPath, guardedFolder, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Must be a known media extension
        var ext = Path.GetExtension(fullPath);
        if (string.IsNullOrEmpty(ext) || !AllowedMediaExtensions.Contains(ext))
        {
            return false;
        }

        // Refuse known OS binary files by extension
        if (ext.Equals(".exe", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".sys", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".ini", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".json", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".xml", StringComparison.OrdinalIgnoreCase) ||
            ext.Equals(".config", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Must be an existing file and not a reparse point
        try
        {
            var info = new FileInfo(fullPath);
            if (!info.Exists || (info.Attributes & FileAttributes.Directory) != 0)
            {
                return false;
            }
            // A linked media file is refused here as well as by Inspect's own reparse check.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            return true;
        }
        catch
        {
            return false; // fail closed on any error
        }
    }
}
