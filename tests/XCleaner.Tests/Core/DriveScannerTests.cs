/*
 * Runs DriveScanner and CleanupRuleSet over temporary trees: a rule-based temp scan combined with
 * the build-output scan, cancellation raised from inside the found-item callback, and a scan root
 * that does not exist.
 */
using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.Tests.Core;

public sealed class DriveScannerTests
{
    /// <summary>
    /// Without a filter, the old junk items and proj's node_modules are found. The pattern JUNK, in
    /// different case from the junk folder, keeps only the junk items.
    /// </summary>
    [Theory]
    [InlineData(null, "junk/old.tmp|UserTemp", "junk/oldDir|UserTemp", "proj/node_modules|DevelopmentCache")]
    [InlineData("JUNK", "junk/old.tmp|UserTemp", "junk/oldDir|UserTemp")]
    public async Task Scan_FindsOldFilesAndBuildOutput_NotYoungOrGuardedOnes(string? filter, params string[] expected)
    {
        using var root = new TempDir();
        using var guarded = new TempDir(AppContext.BaseDirectory); // the program's own folder is a system subtree
        root.Write("junk/old.tmp", ageDays: 10);
        // Written without an age, young.tmp is expected to stay out of the results while the
        // ten-day-old file is found.
        root.Write("junk/young.tmp");
        // Writing a.bin updates oldDir's own write time, so the folder's date is set back
        // afterwards for it to be reported as one old folder.
        Directory.SetLastWriteTimeUtc(Path.GetDirectoryName(root.Write("junk/oldDir/a.bin", 5, 10))!, DateTime.UtcNow.AddDays(-10));
        guarded.Write("old.tmp", ageDays: 10);
        root.Write("proj/package.json");
        root.Write("proj/node_modules/lib/package.json");
        root.Write("proj/node_modules/lib/node_modules/x.js"); // inside a reported folder: not reported again
        root.Write("misc/bin/tool.dll"); // no project file beside it
        var rules = new[] { Path.Combine(root.Root, "junk"), guarded.Root }
            .Select(r => new CleanupRule { Root = r, Category = CleanupCategory.UserTemp, Description = "temp" })
            .ToList();
        var scanner = new DriveScanner(new PathGuard(), new CleanupRuleSet(rules));

        var result = await scanner.ScanAsync(root.Root, folderFilterPattern: filter);

        var found = result.Items.Select(i => Path.GetRelativePath(root.Root, i.Path).Replace('\\', '/') + "|" + i.Category);
        Assert.Equal(expected.Order(), found.Order());
        // The tree's cleanable total must equal the result's, and each item's top-level folder
        // must appear among the tree's children.
        Assert.Equal(result.CleanableBytes, result.Tree.CleanableBytes);
        Assert.All(found, f => Assert.Contains(result.Tree.Children, n => n.Name == f.Split('/')[0]));
    }

    [Fact]
    public async Task RuleSet_CancelledDuringBuildOutputScan_Throws()
    {
        using var root = new TempDir();
        // Two projects mean the scan still has work after the first find, so the token cancelled
        // in the callback is observed and the call must throw instead of finishing.
        foreach (var project in new[] { "a", "b" })
        {
            root.Write(project + "/package.json");
            root.Write(project + "/node_modules/x.js");
        }
        using var cts = new CancellationTokenSource();

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new CleanupRuleSet([])
            .EvaluateAsync(new PathGuard(), onItemFound: _ => cts.Cancel(), targetRoot: root.Root, ct: cts.Token));
    }

    [Fact]
    public async Task Scan_MissingRoot_Throws()
    {
        var scanner = new DriveScanner(new PathGuard(), new CleanupRuleSet([]));

        // Unlike an unreadable folder met during the walk, a missing scan root is an error for the
        // caller.
        await Assert.ThrowsAsync<DirectoryNotFoundException>(
            () => scanner.ScanAsync(Path.Combine(Path.GetTempPath(), "xc-missing-" + Guid.NewGuid())));
    }
}
