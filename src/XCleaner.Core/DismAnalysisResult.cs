/*
 * Immutable outcome of an analysis run: success flag, reclaimable byte count, cleanup advice and
 * raw output.
 */
namespace XCleaner.Core;

public sealed record DismAnalysisResult(
    bool Success,
    long ReclaimableBytes,
    bool CleanupRecommended,
    string RawOutput);
