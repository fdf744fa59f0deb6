/*
 * Covers XCleanerLog session logging, retention and critical logging, plus PathRedactor. Each test
 * writes into a fresh temp subfolder and reads records back through BinaryLogReader. Retention
 * cases are sized from XCleanerLog.MaxTotalBytes and MaxAge, so they follow its limits. The
 * critical-log test touches a fixed path outside the temp folder and restores it afterwards.
 */
using XCleaner.Diagnostics;
using ZalnoRel.Report.Client;

namespace XCleaner.Tests;

public sealed class DiagnosticsTests : IDisposable
{
    /// <summary>
    /// Created per test instance and deleted recursively in Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("xcleaner-diag-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SessionLogIsWrittenAndReadBack()
    {
        var log = XCleanerLog.Open(_dir);
        log.Write(BinaryLogLevel.Information, LogEvents.FeedbackSent, LogCategories.Reporting, "Feedback sent",
                  new Dictionary<string, string> { ["reportId"] = "r-1" });

        var record = Assert.Single(BinaryLogReader.Read(log.CurrentPath!));
        Assert.Equal((BinaryLogLevel.Information, LogEvents.FeedbackSent, LogCategories.Reporting, "Feedback sent"),
                     (record.Level, record.EventId, record.Category, record.Message));
        Assert.Equal("r-1", record.Properties["reportId"]);

        // After Dispose, a write is dropped without throwing, so the file still holds exactly one
        // record.
        log.Dispose();
        log.Write(BinaryLogLevel.Error, LogEvents.AppShutdown, LogCategories.AppLifecycle, "after dispose");
        Assert.Single(BinaryLogReader.Read(log.CurrentPath!));
    }

    [Fact]
    public void LogThatCannotBeCreatedIsDisabledAndIgnoresWrites()
    {
        // A plain file sits where the log folder must be created, so creation fails. Open returns
        // a log with IsEnabled false, and Write on it must not throw.
        var file = Path.Combine(_dir, "file");
        File.WriteAllText(file, "");
        using var log = XCleanerLog.Open(Path.Combine(file, "logs"));

        Assert.False(log.IsEnabled);
        log.Write(BinaryLogLevel.Warning, LogEvents.SlowScan, LogCategories.ScanEngine, "ignored");
    }

    [Fact]
    public void RetentionRemovesOldAndSurplusLogsButKeepsTheOpenOne()
    {
        // SetLength gives the file its size without writing content, then the write time is moved
        // back by the given age.
        string Make(string name, TimeSpan age, long length = 1)
        {
            var path = Path.Combine(_dir, name);
            using (var stream = File.Create(path)) stream.SetLength(length);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow - age);
            return path;
        }
        // Four deletions are expected. expired is past MaxAge, big alone reaches MaxTotalBytes,
        // and r5 and r6, the oldest of the six recent logs, go as surplus. open is kept, and
        // notes.txt survives despite being 100 days old.
        var open = Make("open.xlogb", TimeSpan.Zero);
        var big = Make("big.xlogb", TimeSpan.FromMinutes(1), XCleanerLog.MaxTotalBytes);
        var recent = Enumerable.Range(1, 6).Select(i => Make($"r{i}.xlogb", TimeSpan.FromHours(i))).ToArray();
        var expired = Make("expired.xlogb", XCleanerLog.MaxAge + TimeSpan.FromDays(1));
        var other = Make("notes.txt", TimeSpan.FromDays(100));

        Assert.Equal(4, XCleanerLog.TryApplyRetention(_dir, open));
        Assert.Equal([other, open, .. recent[..4]],
                     Directory.GetFiles(_dir).Order().ToArray(), StringComparer.Ordinal);
        Assert.False(File.Exists(big) || File.Exists(expired));
    }

    [Fact]
    public void WriteCriticalLeavesTheCriticalLogRedacted()
    {
        // CriticalLogPath lies outside _dir. The test records the first of its two parent folders
        // that is missing, or else the file's prior bytes, so the finally block can put things
        // back as they were.
        var critical = XCleanerLog.CriticalLogPath;
        var folder = Path.GetDirectoryName(critical)!;
        var made = new[] { Path.GetDirectoryName(folder)!, folder }.FirstOrDefault(d => !Directory.Exists(d));
        var before = File.Exists(critical) ? File.ReadAllBytes(critical) : null;
        try
        {
            // The redactor maps _dir to {Base}. The critical log's context is stored redacted, and
            // the session log gets an UnhandledException record whose message is redacted too.
            using var log = XCleanerLog.Open(_dir, new PathRedactor([(_dir, "{Base}")]));
            log.WriteCritical($"open {_dir}/a.txt", new InvalidOperationException($"boom in {_dir}/b.txt"));

            var left = Assert.Single(BinaryLogReader.Read(critical));
            Assert.Equal(BinaryLogLevel.Critical, left.Level);
            Assert.Equal("open {Base}/a.txt", left.Properties["context"]);
            Assert.Contains("boom in", left.Properties["exception"]);
            var session = Assert.Single(BinaryLogReader.Read(log.CurrentPath!));
            Assert.Equal(LogEvents.UnhandledException, session.EventId);
            Assert.Equal("boom in {Base}/b.txt", session.Properties["message"]);
        }
        finally
        {
            // Deleting the first missing folder also removes everything created below it.
            // Otherwise the file is removed if it was new, or its old bytes are rewritten.
            if (made is not null) Directory.Delete(made, true);
            else if (before is null) File.Delete(critical);
            else File.WriteAllBytes(critical, before);
        }
    }

    [Theory]
    [InlineData("", "{Base}")]
    [InlineData("a/secret.txt", "{Base}/a/*.txt")]
    [InlineData("a/b/c/d/secret.DOCX", "{Base}/a/b/.../*.docx")]
    [InlineData("a/no-extension", "{Base}/a/*")]
    public void RedactorReplacesKnownRoots(string relative, string expected)
    {
        var redactor = new PathRedactor([(_dir, "{Base}")]);
        // Expected strings are written with '/' and converted to the platform separator before
        // comparing.
        Assert.Equal(expected.Replace('/', Path.DirectorySeparatorChar), redactor.Redact(Path.Combine(_dir, relative)));
    }

    [Fact]
    public void RedactorHidesUnknownPathsButTheirRootAndExtension()
    {
        var root = Path.GetPathRoot(_dir)!;
        // A path under no known root keeps only its drive root and its extension; {unknown}
        // replaces every folder and the name.
        var redacted = new PathRedactor([(_dir, "{Base}")]).Redact(Path.Combine(root, "srv", "private", "report.pdf"));
        var s = Path.DirectorySeparatorChar;
        // TrimEnd avoids a doubled separator when the root already ends with one, as "/" and "C:\"
        // do.
        Assert.Equal($"{root.TrimEnd(s)}{s}{{unknown}}{s}*.pdf", redacted);
    }
}
