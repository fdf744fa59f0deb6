/*
 * Runs DeletionEngine end to end on files in a TempDir, with a real PathGuard and an audit folder
 * inside the same temp root. Each test builds a DeletionPlan of CleanupItem records and runs it
 * through RunAsync. It then checks the DeletionReport counts, the failures and their order, what
 * remains on disk, the progress reports and the audit-log lines.
 */
using XCleaner.Abstractions;
using XCleaner.Core;
using XCleaner.Tests.Core;

namespace XCleaner.Tests;

public sealed class DeletionEngineTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test and calls Dispose afterwards, so every test gets
    /// its own folder, audit log included.
    /// </summary>
    private readonly TempDir _dir = new();

    public void Dispose() => _dir.Dispose();

    /// <summary>
    /// Category, the count of 1, the time and the description text are fixed; only the path, size
    /// and directory flag vary.
    /// </summary>
    private static CleanupItem Item(string path, long size, bool isDirectory = false) =>
        new(path, size, 1, CleanupCategory.Other, DateTime.UtcNow, "테스트", isDirectory);

    /// <summary>
    /// The audit folder lies under the temp root, so report.LogFilePath is removed together with
    /// the test files.
    /// </summary>
    private Task<DeletionReport> RunAsync(DeletionPlan plan, IProgress<DeletionProgress>? progress = null,
        CancellationToken ct = default) =>
        new DeletionEngine(new PathGuard(), Path.Combine(_dir.Root, "audit")).ExecuteAsync(plan, progress, ct);

    /// <summary>
    /// Keeps every report and runs the optional callback inside Report, which lets a test cancel in
    /// the middle of a run.
    /// </summary>
    private sealed class Recorder(Action<DeletionProgress>? onReport = null) : IProgress<DeletionProgress>
    {
        public List<DeletionProgress> Reports { get; } = [];
        public void Report(DeletionProgress value) { Reports.Add(value); onReport?.Invoke(value); }
    }

    [Fact]
    public async Task DeletesFilesAndFolderForGoodWithProgressAndAuditLines()
    {
        string a = _dir.Write("junk/a.tmp", 100), b = _dir.Write("junk/b.tmp", 200);
        _dir.Write("cache/sub/c.bin", 300);
        string folder = Path.Combine(_dir.Root, "cache");
        var progress = new Recorder();

        var report = await RunAsync(new DeletionPlan(
            [Item(a, 100), Item(b, 200), Item(folder, 300, isDirectory: true)], UseRecycleBin: false), progress);

        Assert.Equal((3, 600L, false), (report.SucceededCount, report.FreedBytes, report.Cancelled));
        Assert.Empty(report.Failures);
        Assert.False(File.Exists(a) || File.Exists(b) || Directory.Exists(folder));
        // The final report shows 3 of 3 items and 600 bytes, and names the folder, the last item
        // in the plan.
        Assert.Equal(new DeletionProgress(3, 3, 600, folder), progress.Reports[^1]);
        // The first line is left out; tab fields 1 to 3 hold the action, the size and the path of
        // each deleted item, in plan order.
        var lines = File.ReadAllLines(report.LogFilePath).Skip(1).Select(l => l.Split('\t')[1..4]).ToList();
        Assert.Equal([["영구 삭제", "100", a], ["영구 삭제", "200", b], ["영구 삭제", "300", folder]], lines);
    }

    [Fact]
    public async Task GuardedPathsAreBlockedAndCarriedBlocksReported()
    {
        // This file does not exist, yet the expected reason is ProtectedSystemPath, not NotFound,
        // because it sits beside the test binaries.
        string guarded = Path.Combine(AppContext.BaseDirectory, "no-such-file.tmp");
        string root = Path.GetPathRoot(_dir.Root)!;
        var carried = new DeletionFailure("/elsewhere", "화면에서 차단", DeletionFailureKind.Blocked);

        var report = await RunAsync(new DeletionPlan([Item(guarded, 1), Item(root, 1)], UseRecycleBin: false,
            BlockedItems: [carried]));

        Assert.Equal((0, 0L), (report.SucceededCount, report.FreedBytes));
        // Blocks carried in from the plan come first, then the guarded items in plan order.
        // Nothing is deleted, so both counts stay zero.
        Assert.Equal([carried.Path, guarded, root], report.Failures.Select(f => f.Path));
        Assert.All(report.Failures, f => Assert.Equal(DeletionFailureKind.Blocked, f.Kind));
        Assert.Contains(nameof(GuardVerdict.ProtectedSystemPath), report.Failures[1].Reason);
        Assert.Contains(nameof(GuardVerdict.DriveRoot), report.Failures[2].Reason);
    }

    [Fact]
    public async Task AppContextKeepsMainExecutableAndLibraryButDeletesLog()
    {
        string exe = _dir.Write("app/app.exe", 10), dll = _dir.Write("app/core.dll", 20), log = _dir.Write("app/run.log", 30);
        // With this context, the app's .exe and .dll are blocked and kept, while run.log is
        // deleted, freeing 30 bytes.
        var context = new AppDeletionContext(Path.Combine(_dir.Root, "app"), exe);

        var report = await RunAsync(new DeletionPlan([Item(exe, 10), Item(dll, 20), Item(log, 30)],
            UseRecycleBin: false, AppContext: context));

        Assert.Equal((1, 30L), (report.SucceededCount, report.FreedBytes));
        Assert.Equal([exe, dll], report.Failures.Select(f => f.Path));
        Assert.All(report.Failures, f => Assert.Equal(DeletionFailureKind.Blocked, f.Kind));
        Assert.True(File.Exists(exe) && File.Exists(dll) && !File.Exists(log));
    }

    [Fact]
    public async Task RecycleBinUnavailableKeepsTheFile()
    {
        string file = _dir.Write("keep.tmp", 50);

        // With the recycle bin requested but unavailable, the item fails as RecycleUnavailable,
        // and the test expects the file to remain rather than be deleted permanently.
        var report = await RunAsync(new DeletionPlan([Item(file, 50)], UseRecycleBin: true));

        Assert.Equal((0, 0L), (report.SucceededCount, report.FreedBytes));
        Assert.Equal(DeletionFailureKind.RecycleUnavailable, Assert.Single(report.Failures).Kind);
        Assert.True(File.Exists(file));
    }

    [Fact]
    public async Task CancellingStopsBeforeTheNextItem()
    {
        string first = _dir.Write("first.tmp", 10), second = _dir.Write("second.tmp", 20);
        using var cts = new CancellationTokenSource();

        // The recorder cancels on the first progress report, after the first file is gone. The
        // engine then skips the second and returns Cancelled with one success instead of throwing.
        var report = await RunAsync(new DeletionPlan([Item(first, 10), Item(second, 20)], UseRecycleBin: false),
            new Recorder(_ => cts.Cancel()), cts.Token);

        Assert.Equal((1, 10L, true), (report.SucceededCount, report.FreedBytes, report.Cancelled));
        Assert.True(!File.Exists(first) && File.Exists(second));
    }
}
