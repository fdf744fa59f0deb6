/*
 * Runs a deletion plan on a background thread and returns a DeletionReport. Execute opens one
 * audit log, records the plan's pre-blocked items as failures, then passes each planned item to
 * Remove. Remove re-checks the item with the path guard and, for files when the plan carries an
 * app context, with the app file matcher. It then empties the recycle bin, recycles the item or
 * deletes it permanently. Successes, freed bytes and failures are collected into the report, and
 * audit-log problems never stop deletion.
 */
using System.IO;
using XCleaner.Abstractions;

namespace XCleaner.Core;

/// <summary>
/// 삭제 계획을 실행합니다. 화면이 검증한 계획이라도 항목마다 경로 가드(프로그램 파일이면
/// <see cref="AppFileGuard"/>도)로 다시 검사한 뒤 휴지통으로 보내거나 영구 삭제하고,
/// 실행 한 번마다 감사 기록 파일을 하나 남깁니다.
/// </summary>
public sealed class DeletionEngine
{
    private readonly IPathGuard _pathGuard;
    private readonly string _auditDirectory;

    public DeletionEngine(IPathGuard? pathGuard = null, string? auditDirectory = null)
    {
        _pathGuard = pathGuard ?? new PathGuard();
        // An empty or whitespace-only folder falls back to the default audit folder.
        _auditDirectory = string.IsNullOrWhiteSpace(auditDirectory) ? DefaultAuditDirectory : auditDirectory;
    }

    /// <summary>감사 기록의 기본 폴더입니다 (%LocalAppData%\zalnoRel\xcleaner\audit).</summary>
    public static string DefaultAuditDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "zalnoRel", "xcleaner", "audit");

    /// <summary>
    /// 계획을 UI 스레드 밖에서 실행합니다. 항목 하나를 마칠 때마다 진행률을 알리고,
    /// 취소되면 다음 항목 앞에서 멈춰 <see cref="DeletionReport.Cancelled"/>를 설정합니다 (예외를 던지지 않습니다).
    /// </summary>
    public Task<DeletionReport> ExecuteAsync(DeletionPlan plan, IProgress<DeletionProgress>? progress = null,
        CancellationToken ct = default)
    {
        return Task.Run(() => Execute(plan, progress, ct));
    }

    private DeletionReport Execute(DeletionPlan plan, IProgress<DeletionProgress>? progress, CancellationToken ct)
    {
        // The writer may be null when the log cannot be created; WriteAudit accepts null, so
        // deletion runs without a log and the report gets an empty path.
        using var audit = OpenAudit(plan, out string logPath);
        // The failure list starts with the plan's blocked items, so the report lists them even
        // though they are never attempted; they are logged with size 0.
        var failures = new List<DeletionFailure>(plan.BlockedItems);
        foreach (var blocked in plan.BlockedItems)
        {
            WriteAudit(audit, OutcomeText(blocked.Kind), blocked.Path, 0, blocked.Reason);
        }

        // The matcher is built once per run, and only when the plan carries an app context.
        var matcher = plan.AppContext is { } app
            ? AppFileGuard.CreateMatcher(app.InstallLocation, app.MainExecutable, app.UninstallTarget)
            : null;
        int completed = 0;
        int succeeded = 0;
        long freed = 0;
        bool cancelled = false;

        foreach (var item in plan.Items)
        {
            // Cancellation is checked only between items, so an item already being removed always
            // finishes. The run ends with a report marked cancelled instead of throwing.
            if (ct.IsCancellationRequested)
            {
                cancelled = true;
                // For example, with TotalCount 10 and 4 items completed, the log records 6
                // unprocessed items.
                WriteAudit(audit, "취소", string.Empty, 0, $"처리하지 않은 항목 {plan.TotalCount - completed}개");
                break;
            }

            var failure = Remove(item, plan, matcher);
            if (failure is null)
            {
                succeeded++;
                // Freed space is the size recorded in the plan item, not a size measured on disk.
                freed += item.SizeBytes;
                string outcome = item.Category == CleanupCategory.RecycleBin ? "휴지통 비움"
                    : plan.UseRecycleBin ? "휴지통으로 이동" : "영구 삭제";
                WriteAudit(audit, outcome, item.Path, item.SizeBytes, null);
            }
            else
            {
                failures.Add(failure);
                WriteAudit(audit, OutcomeText(failure.Kind), item.Path, item.SizeBytes, failure.Reason);
            }

            // Progress is reported after every item, whether it succeeded or failed; the
            // pre-increment makes the first report read 1 of TotalCount.
            progress?.Report(new DeletionProgress(++completed, plan.TotalCount, freed, item.Path));
        }

        return new DeletionReport(succeeded, freed, failures, cancelled, logPath);
    }

    /// <summary>항목 하나를 검사하고 지웁니다. 성공하면 null을, 실패하면 그 이유를 돌려줍니다.</summary>
    private DeletionFailure? Remove(CleanupItem item, DeletionPlan plan,
        AppFileGuard.AppFileMatcher? matcher)
    {
        // The guard runs again here, so a plan built earlier cannot delete a path the guard now
        // rejects.
        var verdict = _pathGuard.Inspect(item.Path, plan.AllowUserData, plan.AllowProgramFilesMedia);
        if (verdict != GuardVerdict.Allowed)
        {
            return new DeletionFailure(item.Path, $"안전 규칙에 따라 차단되었습니다 ({verdict}).",
                DeletionFailureKind.Blocked);
        }

        // Only files go through the app matcher; directory items skip this check.
        if (matcher is not null && !item.IsDirectory && matcher.Inspect(item.Path) is { CanDelete: false } check)
        {
            return new DeletionFailure(item.Path, check.Reason, DeletionFailureKind.Blocked);
        }

        try
        {
            if (item.Category == CleanupCategory.RecycleBin)
            {
                // A recycle-bin item empties the bin for its drive root, for example C:\ for any
                // path under C:.
                var (success, error) = RecycleBinHelper.Empty(Path.GetPathRoot(item.Path));
                return success ? null : new DeletionFailure(item.Path, error ?? string.Empty);
            }

            if (plan.UseRecycleBin)
            {
                // If the recycle bin is unavailable, the item is left in place rather than deleted
                // permanently.
                if (!RecycleBinHelper.IsAvailable)
                {
                    return new DeletionFailure(item.Path,
                        "이 시스템에서는 휴지통을 사용할 수 없어 삭제하지 않았습니다.", DeletionFailureKind.RecycleUnavailable);
                }
                RecycleBinHelper.SendToRecycleBin(item.Path);
            }
            else if (item.IsDirectory)
            {
                Directory.Delete(item.Path, recursive: true);
            }
            else
            {
                File.Delete(item.Path);
            }
            return null;
        }
        catch (Exception ex)
        {
            // Any exception becomes this item's failure with its message, and the loop moves on to
            // the next item.
            return new DeletionFailure(item.Path, ex.Message);
        }
    }

    /// <summary>
    /// Any kind other than Blocked or RecycleUnavailable is logged as an error.
    /// </summary>
    private static string OutcomeText(DeletionFailureKind kind) => kind switch
    {
        DeletionFailureKind.Blocked => "차단",
        DeletionFailureKind.RecycleUnavailable => "휴지통 사용 불가",
        _ => "오류",
    };

    /// <summary>실행 한 번의 감사 기록 파일을 엽니다. 만들 수 없으면 null과 빈 경로를 돌려주고 삭제는 그대로 진행합니다.</summary>
    private StreamWriter? OpenAudit(DeletionPlan plan, out string logPath)
    {
        try
        {
            Directory.CreateDirectory(_auditDirectory);
            // The local time, down to milliseconds, in the file name gives each run its own log
            // file.
            logPath = Path.Combine(_auditDirectory, $"deletion-{DateTime.Now:yyyyMMdd-HHmmss-fff}.log");
            // AutoFlush puts each line on disk as soon as it is written, so the log stays complete
            // if the run stops partway.
            var writer = new StreamWriter(logPath, append: false) { AutoFlush = true };
            writer.WriteLine($"# XCleaner 삭제 기록 {DateTime.Now:yyyy-MM-dd HH:mm:ss} · 항목 {plan.TotalCount}개 · " +
                $"{(plan.UseRecycleBin ? "휴지통으로 이동" : "영구 삭제")} · 사용자 데이터 허용 {YesNo(plan.AllowUserData)} · " +
                $"Program Files 미디어 허용 {YesNo(plan.AllowProgramFilesMedia)}");
            return writer;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException)
        {
            logPath = string.Empty;
            return null;
        }
    }

    private static string YesNo(bool value) => value ? "예" : "아니요";

    /// <summary>감사 기록 한 줄: 시각, 결과, 크기(바이트), 경로, 이유를 탭으로 나눕니다. 쓰기 실패는 삭제를 막지 않습니다.</summary>
    private static void WriteAudit(StreamWriter? audit, string outcome, string path, long sizeBytes, string? reason)
    {
        try
        {
            // A null reason leaves the last tab-separated field empty.
            audit?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{outcome}\t{sizeBytes}\t{path}\t{reason}");
        }
        catch (IOException)
        {
            // 감사 기록을 더 쓸 수 없어도 삭제는 계속합니다
        }
    }
}
