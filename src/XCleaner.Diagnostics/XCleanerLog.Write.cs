/*
 * Sends one record to the session log writer under the shared lock, dropping it silently when
 * there is no writer, when the log is already disposed, or when writing fails with an IOException.
 */
using ZalnoRel.Report.Client;

namespace XCleaner.Diagnostics;

public sealed partial class XCleanerLog
{
    public void Write(BinaryLogLevel level,
                      int eventId,
                      string category,
                      string message,
                      IReadOnlyDictionary<string, string>? properties = null)
    {
        if (_writer is null) return;
        lock (_gate)
        {
            if (_disposed) return;
            try { _writer.Write(level, eventId, category, message, properties); }
            catch (IOException) { }
        }
    }
}
