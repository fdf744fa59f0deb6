/*
 * Tests the plan for deleting what an uninstalled app leaves behind and the splitting of uninstall
 * command lines into program and arguments.
 */
using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.Tests.Core;

public sealed class AppUninstallerTests
{
    [Fact]
    public void ResidualPlan_ListsFilesOfAllowedFoldersOnly()
    {
        using var install = new TempDir();
        // The second folder sits in the program's own folder, so its file must be left out of the
        // plan. The third folder does not exist and must be skipped without an error.
        using var guarded = new TempDir(AppContext.BaseDirectory);
        var files = new[] { install.Write("app.exe"), install.Write("data/settings.ini") };
        guarded.Write("left.dat");
        var app = new InstalledAppInfo
        {
            DisplayName = "Demo",
            OccupiedFolders = [install.Root, guarded.Root, Path.Combine(install.Root, "missing")],
        };

        var plan = AppUninstaller.CreateResidualDeletionPlan(app, new PathGuard(), permanentDelete: false);

        // Each file is planned on its own, as a single-file AppRemnant item rather than a folder,
        // and permanentDelete false turns into a recycle-bin plan.
        Assert.Equal(files.Order(), plan.Items.Select(i => i.Path).Order());
        Assert.All(plan.Items, i => Assert.Equal((CleanupCategory.AppRemnant, 1, false), (i.Category, i.FileCount, i.IsDirectory)));
        Assert.True(plan.UseRecycleBin);
    }

    /// <summary>
    /// A quoted program ends at its closing quote. An unquoted one containing spaces is cut after
    /// .exe, not at the first space, e.g. the uninstall.exe row gives arguments "/x /quiet".
    /// Whitespace alone gives two empty strings.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\Demo\\uninst.exe\" /S", "C:\\Program Files\\Demo\\uninst.exe", "/S")]
    [InlineData("\"C:\\Demo\\uninst.exe\"", "C:\\Demo\\uninst.exe", "")]
    [InlineData("C:\\Program Files\\Demo\\uninstall.exe /x /quiet", "C:\\Program Files\\Demo\\uninstall.exe", "/x /quiet")]
    [InlineData("MsiExec.exe /X{1234-ABCD}", "MsiExec.exe", "/X{1234-ABCD}")]
    [InlineData("  ", "", "")]
    public void ParseCommandLine_SplitsProgramAndArguments(string commandLine, string fileName, string arguments)
    {
        Assert.Equal((fileName, arguments), AppUninstaller.ParseCommandLine(commandLine));
    }
}
