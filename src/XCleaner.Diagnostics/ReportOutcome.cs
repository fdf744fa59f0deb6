/*
 * Upload result: success carries the report id in its Korean confirmation and disallows retry;
 * failure has no id.
 */
namespace XCleaner.Diagnostics;

public sealed record ReportOutcome(bool Succeeded, string? ReportId, string Message, bool CanRetry)
{
    public static ReportOutcome Success(string reportId)
        => new(true, reportId, $"접수되었습니다. 접수 번호 {reportId}", false);

    public static ReportOutcome Failure(string message, bool canRetry)
        => new(false, null, message, canRetry);
}
