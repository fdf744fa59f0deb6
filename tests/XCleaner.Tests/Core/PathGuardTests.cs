/*
 * Checks PathGuard's Inspect verdicts and Classify zones by resolving short prefixed paths to real
 * locations. tmp: is a temp folder holding a file, a file symlink and a directory symlink. own: is
 * a folder created under the running program's base directory. home: is the user profile. Every
 * test builds fresh fixtures through Prepare and deletes them on dispose, so cases share no files.
 */
using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.Tests.Core;

public sealed class PathGuardTests
{
    /// <summary>
    /// home: cases use the real profile, not a fixture, so the NotFound expectation relies on
    /// Downloads holding no xc-missing file.
    /// </summary>
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    [Theory]
    [InlineData("tmp:file.txt", false, false, GuardVerdict.Allowed)]
    [InlineData("tmp:missing.txt", false, false, GuardVerdict.NotFound)]
    [InlineData("tmp:link", false, false, GuardVerdict.ReparsePoint)]
    [InlineData("tmp:dirlink/inner.txt", false, false, GuardVerdict.ReparsePoint)] // reached through a link
    [InlineData("/", false, false, GuardVerdict.DriveRoot)]
    [InlineData("", false, false, GuardVerdict.Indeterminate)]
    [InlineData("own:clip.mp4", false, false, GuardVerdict.ProtectedSystemPath)]
    [InlineData("own:clip.mp4", false, true, GuardVerdict.ProtectedSystemPath)] // media opt-in is for Program Files only
    [InlineData("home:", false, false, GuardVerdict.ProtectedSystemPath)] // a container and its ancestors
    [InlineData("home:Downloads/xc-missing.txt", false, false, GuardVerdict.ProtectedUserDataPath)]
    [InlineData("home:Downloads/xc-missing.txt", true, false, GuardVerdict.NotFound)]
    public void Inspect_GivesTheVerdictOfItsRules(string path, bool allowUserData, bool allowProgramFilesMedia, GuardVerdict expected)
    {
        using var tmp = new TempDir();
        // Placing this folder under AppContext.BaseDirectory puts own: paths inside the program's
        // directory. These paths are expected to stay ProtectedSystemPath even with the Program
        // Files media opt-in set.
        using var own = new TempDir(AppContext.BaseDirectory);
        Prepare(tmp, own);

        // Arguments are the path, then the user-data allowance, then the Program Files media
        // allowance, as in each InlineData row.
        Assert.Equal(expected, new PathGuard().Inspect(Resolve(path, tmp, own), allowUserData, allowProgramFilesMedia));
    }

    [Theory]
    [InlineData("tmp:dirlink", CleanupZone.NeverTouch, false)]
    [InlineData("tmp:dir", CleanupZone.Unknown, false)]
    [InlineData("own:", CleanupZone.System, false)]
    [InlineData("home:", CleanupZone.Unknown, true)]
    [InlineData("home:Downloads/xc-missing", CleanupZone.UserDocuments, false)]
    [InlineData("", CleanupZone.NeverTouch, false)]
    public void Classify_GivesTheZoneOfItsLists(string path, CleanupZone zone, bool deepDrill)
    {
        using var tmp = new TempDir();
        using var own = new TempDir(AppContext.BaseDirectory);
        Prepare(tmp, own);

        // home: itself is Unknown but with deep drill set, while a directory link and the empty
        // path are NeverTouch.
        Assert.Equal(new ZoneClassification(zone, deepDrill), new PathGuard().Classify(Resolve(path, tmp, own)));
    }

    private static void Prepare(TempDir tmp, TempDir own)
    {
        File.CreateSymbolicLink(Path.Combine(tmp.Root, "link"), tmp.Write("file.txt"));
        Directory.CreateSymbolicLink(Path.Combine(tmp.Root, "dirlink"), Path.GetDirectoryName(tmp.Write("dir/inner.txt"))!);
        own.Write("clip.mp4");
    }

    /// <summary>
    /// Splits at the first colon only, so the rest may be empty (home: yields the profile itself).
    /// Inputs without a known prefix, such as "/" or "", pass through unchanged.
    /// </summary>
    private static string Resolve(string path, TempDir tmp, TempDir own) => path.Split(':', 2) switch
    {
        ["tmp", var rest] => Path.Combine(tmp.Root, rest),
        ["own", var rest] => Path.Combine(own.Root, rest),
        ["home", var rest] => Path.Combine(Home, rest),
        _ => path,
    };
}
