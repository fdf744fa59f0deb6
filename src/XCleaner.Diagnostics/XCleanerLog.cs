/*
 * Manages the session log. Open picks a log directory, prunes old log files and starts a
 * compressed binary log named by the UTC start time; if the directory or file cannot be created,
 * it returns a disabled instance. Retention bounds the folder by age, file count and total size.
 * WriteCritical records an unhandled exception both in the session log and in a separate critical
 * file with redacted text, and Dispose closes the writer once.
 */
using System.IO.Compression;
using ZalnoRel.Report.Client;

namespace XCleaner.Diagnostics;

public sealed partial class XCleanerLog : IDisposable
{
    /// <summary>
    /// Retention limits: files older than 14 days, beyond the fifth kept file, or that would push
    /// the kept total past 20 MiB are deleted.
    /// </summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromDays(14);
    public const int MaxFiles = 5;
    public const long MaxTotalBytes = 20L * 1024L * 1024L;

    /// <summary>
    /// Null when the directory or file could not be created; IsEnabled reports this.
    /// </summary>
    private readonly BinaryLogWriter? _writer;
    private bool _disposed;
    /// <summary>
    /// Guards only the disposed flag, so concurrent Dispose calls close the writer at most once.
    /// </summary>
    private readonly object _gate = new();

    private XCleanerLog(BinaryLogWriter? writer,
                        string directory,
                        string? path,
                        PathRedactor redactor)
    {
        _writer = writer;
        Directory = directory;
        CurrentPath = path;
        Redactor = redactor;
    }

    public string? CurrentPath { get; }
    public string Directory { get; }
    public PathRedactor Redactor { get; }
    public bool IsEnabled => _writer is not null;

    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "zalnoRel", "xcleaner", "logs");

    public static string CriticalLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "zalnoRel", "xcleaner", "critical.xlogb");

    public static XCleanerLog Open(string? directory = null, PathRedactor? redactor = null)
    {
        var target = directory ?? DefaultDirectory;
        var redactorOrDefault = redactor ?? new PathRedactor();
        try { System.IO.Directory.CreateDirectory(target); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new XCleanerLog(null, target, null, redactorOrDefault); }

        // Retention runs before the new file exists, so no open file needs protecting and the new
        // session does not count against the limits.
        TryApplyRetention(target, null);
        // The stamp is year-first UTC with second resolution, so names sort by start time.
        var path = Path.Combine(target, $"session-{DateTime.UtcNow:yyyyMMdd-HHmmss}.xlogb");
        try { return new XCleanerLog(new BinaryLogWriter(path, CompressionLevel.Optimal), target, path, redactorOrDefault); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return new XCleanerLog(null, target, null, redactorOrDefault); }
    }

    public static int TryApplyRetention(string directory, string? openFilePath)
    {
        FileInfo[] files;
        try
        {
            // Newest files come first, so the count and size budgets are spent on recent sessions.
            files = new DirectoryInfo(directory).GetFiles("*.xlogb", SearchOption.TopDirectoryOnly)
                .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return 0; }

        var openFull = openFilePath is null ? null : Path.GetFullPath(openFilePath);
        var cutoff = DateTime.UtcNow - MaxAge;
        var deleted = 0;
        long keptBytes = 0;
        var keptCount = 0;
        foreach (var file in files)
        {
            // The open file is always kept and counted toward the budgets, even when expired; the
            // name match ignores case.
            if (openFull is not null && string.Equals(file.FullName, openFull, StringComparison.OrdinalIgnoreCase))
            {
                keptBytes += file.Length;
                keptCount++;
                continue;
            }

            var expired = file.LastWriteTimeUtc < cutoff;
            var overCount = keptCount >= MaxFiles;
            // Each file is tested only against the running total, so a large file can be dropped
            // while an older, smaller one is kept: sizes 15, 10 and 3 MiB keep 15, delete 10 (25 >
            // 20) and keep 3 (18).
            var overBytes = keptBytes + file.Length > MaxTotalBytes;
            if (!expired && !overCount && !overBytes)
            {
                keptBytes += file.Length;
                keptCount++;
                continue;
            }

            // A file that cannot be deleted still occupies disk space, so it is counted as kept
            // for the later checks.
            try { file.Delete(); deleted++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                keptBytes += file.Length;
                keptCount++;
            }
        }
        // Returns the number of files actually deleted; an unreadable directory yields 0.
        return deleted;
    }

    public void WriteCritical(string context, Exception exception)
    {
        // The session entry stores the context as given and redacts only the message; the critical
        // file below gets a redacted context.
        Write(BinaryLogLevel.Critical,
              LogEvents.UnhandledException,
              LogCategories.AppLifecycle,
              "Unhandled exception",
              new Dictionary<string, string>
              {
                  ["context"] = context,
                  ["type"] = exception.GetType().FullName ?? "Unknown",
                  ["message"] = Redactor.RedactText(exception.Message),
              });

        // Session log may already be flushed/broken; persist independently.
        try
        {
            var path = CriticalLogPath;
            // The parent folder is created first; IO and access failures here are swallowed, so a
            // failed critical write does not raise a second error.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            CriticalLogFile.TryWrite(path, Redactor.RedactText(context), exception);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    public void Dispose()
    {
        // The flag is set under the lock and the writer closed outside it, so a repeat call
        // returns early; an IOException while closing is ignored.
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        try { _writer?.Dispose(); }
        catch (IOException) { }
    }
}
