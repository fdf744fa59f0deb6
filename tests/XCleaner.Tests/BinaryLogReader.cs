// Test helper: reads back the session log that the stand-in's BinaryLogWriter writes (GZip of length-prefixed records).
using System.IO.Compression;
using System.Text;
using ZalnoRel.Report.Client;

namespace XCleaner.Tests;

internal sealed record BinaryLogRecord(DateTime TimeUtc,
                                     BinaryLogLevel Level,
                                     int EventId,
                                     string Category,
                                     string Message,
                                     IReadOnlyDictionary<string, string> Properties);

/// <summary>
/// The field order must match BinaryLogWriter exactly: a gzip stream opening with the magic bytes,
/// then per record the ticks, a level byte, the event id, category and message as length-prefixed
/// strings, a 7-bit property count and that many key/value strings.
/// </summary>
internal static class BinaryLogReader
{
    private static ReadOnlySpan<byte> Magic => "XLOGB1"u8;

    /// <summary>Reads every whole record; throws <see cref="InvalidDataException"/> for a file of another kind.</summary>
    public static IReadOnlyList<BinaryLogRecord> Read(string path)
    {
        // ReadWrite sharing is needed to open a log that a writer still holds open for writing.
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var input = new BinaryReader(new GZipStream(file, CompressionMode.Decompress), Encoding.UTF8);
        if (!input.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            throw new InvalidDataException("Not a binary log file.");

        var records = new List<BinaryLogRecord>();
        try
        {
            // The loop ends only through EndOfStreamException: a file holding only the magic gives
            // an empty list, and a record cut short at the end is dropped while earlier records
            // are returned.
            while (true)
            {
                var time = new DateTime(input.ReadInt64(), DateTimeKind.Utc);
                var level = (BinaryLogLevel)input.ReadByte();
                var eventId = input.ReadInt32();
                var category = input.ReadString();
                var message = input.ReadString();
                var properties = new Dictionary<string, string>();
                // A repeated key keeps the value read last.
                for (var count = input.Read7BitEncodedInt(); count > 0; count--)
                    properties[input.ReadString()] = input.ReadString();
                records.Add(new BinaryLogRecord(time, level, eventId, category, message, properties));
            }
        }
        catch (EndOfStreamException) { return records; }
    }
}
