// Stand-in for the maker's report client library (ZalnoRel.Report.Client), which no package registry serves:
// the compressed session log (GZip of length-prefixed records) and the critical log file.
using System.IO.Compression;
using System.Text;

namespace ZalnoRel.Report.Client;

public enum BinaryLogLevel { Trace, Debug, Information, Warning, Error, Critical }

/// <summary>Writes records; each is flushed, so a log still open can be read back or attached.</summary>
public sealed class BinaryLogWriter : IDisposable
{
    private static ReadOnlySpan<byte> Magic => "XLOGB1"u8;
    private readonly BinaryWriter _out;

    public BinaryLogWriter(string path, CompressionLevel compressionLevel)
    {
        var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        _out = new BinaryWriter(new GZipStream(file, compressionLevel), Encoding.UTF8);
        _out.Write(Magic);
        _out.Flush();
    }

    public void Write(BinaryLogLevel level, int eventId, string category, string message,
                      IReadOnlyDictionary<string, string>? properties = null)
    {
        _out.Write(DateTime.UtcNow.Ticks);
        _out.Write((byte)level);
        _out.Write(eventId);
        _out.Write(category);
        _out.Write(message);
        _out.Write7BitEncodedInt(properties?.Count ?? 0);
        foreach (var (key, value) in properties ?? new Dictionary<string, string>())
        {
            _out.Write(key);
            _out.Write(value);
        }
        _out.Flush();
    }

    public void Dispose() => _out.Dispose();
}

public static class CriticalLogFile
{
    /// <summary>Replaces the file at <paramref name="path"/> with one Critical record; false when it cannot be written.</summary>
    public static bool TryWrite(string path, string context, Exception exception)
    {
        try
        {
            using var writer = new BinaryLogWriter(path, CompressionLevel.Optimal);
            writer.Write(BinaryLogLevel.Critical, 0, "Critical", "Unhandled exception", new Dictionary<string, string>
            {
                ["context"] = context,
                ["type"] = exception.GetType().FullName ?? "Unknown",
                ["exception"] = exception.ToString(),
            });
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }
}
