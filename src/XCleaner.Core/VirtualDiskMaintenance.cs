/*
 * Finds mounted VHD/VHDX disks and prepares and compacts them by running Windows tools in hidden
 * child processes: PowerShell storage cmdlets, diskpart, defrag, manage-bde and the sdelete tool.
 * Each operation builds a script or argument string, starts the tool and reads its exit code and
 * captured output. Most operations catch failures and return a tuple of a success flag, an
 * optional byte count and an error message instead of throwing. Long steps report percentages
 * through IProgress<double> and text through IProgress<string>. Where a tool prints nothing, they
 * parse its output or interpolate from elapsed time. Status labels mark shrinking as step 1 of 2
 * and compacting as step 2 of 2, but the class does not enforce any call order and holds no
 * mutable state beyond its two compiled regexes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace XCleaner.Core;

/// <summary>
/// 가상 디스크(.vhdx)의 탐지 및 자동 압축을 수행하는 유틸리티 클래스.
/// </summary>
public static class VirtualDiskMaintenance
{
    /// <summary>
    /// Matches one to three digits, optionally followed by "%" or "percent", then the completion
    /// word in English or Korean. For example, "  45 percent completed" gives group 1 = "45".
    /// IgnoreCase also accepts "Percent Completed".
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ProgressRegex = new System.Text.RegularExpressions.Regex(
        @"(\d{1,3})\s*(?:%|percent)?\s*(?:completed|완료)",
        System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Takes the first run of one to three digits directly followed by "%". In "45% (102.45 MB/s)"
    /// this gives "45". The rate is skipped because no percent sign follows it.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex SDeleteProgressRegex = new System.Text.RegularExpressions.Regex(
        @"(\d{1,3})%",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// diskpart 진행률 출력에서 퍼센트를 파싱합니다 (예: "50 percent completed" -> 50.0).
    /// </summary>
    public static bool TryParseDiskpartProgress(string line, out double percentage)
    {
        // The out value is set to 0 before any early return, so callers always see 0.0 when false
        // is returned.
        percentage = 0.0;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Only the first match in the line is used; a line without the completion word returns
        // false even if it contains a number.
        var match = ProgressRegex.Match(line);

        if (match.Success && double.TryParse(match.Groups[1].Value, out var val))
        {
            // The clamp keeps out-of-range numbers usable: "150 percent completed" reports 100.0.
            percentage = Math.Clamp(val, 0.0, 100.0);
            return true;
        }

        return false;
    }

    /// <summary>
    /// SDelete64.exe 진행률 출력에서 복구/쓰기 진행률 퍼센트를 파싱합니다 (예: "45% (102.45 MB/s)" -> 45.0).
    /// </summary>
    public static bool TryParseSDeleteProgress(string line, out double percentage)
    {
        percentage = 0.0;
        if (string.IsNullOrWhiteSpace(line))
        {
            return false;
        }

        // Unlike the diskpart pattern, no completion word is required, so any "NN%" in the line
        // counts as progress.
        var match = SDeleteProgressRegex.Match(line);

        if (match.Success && double.TryParse(match.Groups[1].Value, out var val))
        {
            // The same clamp applies here: "999%" reports 100.0.
            percentage = Math.Clamp(val, 0.0, 100.0);
            return true;
        }

        return false;
    }

    /// <summary>
    /// SDelete 64비트 도구(sdelete64.exe)의 전체 경로를 찾습니다.
    /// </summary>
    public static string? FindSDeleteExecutable()
    {
        // AppContext.BaseDirectory is the application's own folder and does not depend on the
        // working directory; only the last candidate uses Environment.CurrentDirectory.
        var baseDir = AppContext.BaseDirectory;
        var candidates = new[]
        {
            Path.Combine(baseDir, "Tools", "sdelete64.exe"),
            Path.Combine(baseDir, "sdelete64.exe"),
            Path.Combine(baseDir, "Tools", "sdelete.exe"),
            Path.Combine(baseDir, "sdelete.exe"),
            Path.Combine(Environment.CurrentDirectory, "Tools", "sdelete64.exe")
        };

        // Candidates are probed in the order listed, so Tools\sdelete64.exe beside the application
        // wins over any other copy. The result is null when none exists, and ZeroFreeSpaceAsync
        // turns null into an error result.
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// 최소 보호 크기와 현재 크기를 기반으로 동적으로 축소 목표 크기(물리적 한계 대응)를 계산합니다.
    /// 물리적 끝 점유 블록(MFT 등) 침해에 의한 파티션 크기 변경 실패를 방지하기 위해,
    /// 보호 한계 최소 크기(SizeMin)에 최소 5GB (또는 5%)의 여유 공간을 더한 크기를 목표로 설정합니다.
    /// </summary>
    public static long CalculateShrinkTargetSize(long minSizeBytes, long currentSizeBytes)
    {
        // Non-positive sizes, or a minimum that already reaches the current size, mean no shrink
        // is possible. The current size is then returned unchanged, e.g. (0, 100) gives 100 and
        // (100, 100) gives 100.
        if (minSizeBytes <= 0 || currentSizeBytes <= 0 || minSizeBytes >= currentSizeBytes)
        {
            return currentSizeBytes;
        }

        // 최소 보호 크기의 5%와 5GB 중 큰 값을 안전 마진(Safety Buffer)으로 설정
        long buffer = Math.Max(5368709120L, (long)(minSizeBytes * 0.05));
        // Example: a 200 GiB minimum gives 10 GiB as 5%, which beats 5 GiB, so the target is 210
        // GiB. A 40 GiB minimum gives only 2 GiB as 5%, so the 5 GiB floor applies and the target
        // is 45 GiB.
        long target = minSizeBytes + buffer;
        // The target never exceeds the current size. With a 40 GiB minimum and a 44 GiB partition,
        // the 45 GiB target is rejected and 44 GiB comes back. The shrink script in
        // ShrinkVolumeForCompactAsync uses the same margin formula.
        return target >= currentSizeBytes ? currentSizeBytes : target;
    }

    /// <summary>
    /// 호스트 드라이브(C: 등)의 여유 공간이 VHDX 압축/복구/및 Hyper-V/WSL 엔진이 런타임에 임시 파일을 쓰기에 충분한지 점검합니다.
    /// 여유 공간이 1GB(기본값) 미만일 경우 작업 중 데이터 I/O 차단으로 인한 Hyper-V 엔진 크래시 및 VHD 손상을 초래하므로 작업을 보호 차단합니다.
    /// </summary>
    public static (bool IsSafe, long FreeBytes, string? WarningMessage) CheckHostDriveSafety(string vhdxPath, long minimumSafeBytes = 1073741824L)
    {
        try
        {
            // For "D:\vms\a.vhdx" the root is "D:\". A relative path has an empty root, so the
            // check passes and reports 0 free bytes.
            string? rootPathStr = Path.GetPathRoot(vhdxPath);
            if (string.IsNullOrWhiteSpace(rootPathStr))
            {
                return (true, 0, null);
            }

            DriveInfo drive = new DriveInfo(rootPathStr);
            // A drive that exists but is not ready, such as a locked volume, is also treated as
            // safe, with 0 free bytes.
            if (!drive.IsReady)
            {
                return (true, 0, null);
            }

            long freeSpace = drive.AvailableFreeSpace;
            // The comparison is strict: exactly 1 GiB free passes with the default threshold, and
            // one byte less fails.
            if (freeSpace < minimumSafeBytes)
            {
                string freeStr = VirtualDiskInfo.FormatSize(freeSpace);
                string minStr = VirtualDiskInfo.FormatSize(minimumSafeBytes);
                return (false, freeSpace, $"호스트 드라이브({rootPathStr})의 여유 공간이 {freeStr}로 위험 수준입니다. (권장 최소 여유: {minStr})\n디스크 쓰기/임시 파일 생성이 차단되었습니다.");
            }

            return (true, freeSpace, null);
        }
        catch (Exception ex)
        {
            // 드라이브 접근 실패 시에는 정상 진행으로 판정하고 오류 메시지만 반환
            return (true, 0, ex.Message);
        }
    }

    /// <summary>
    /// 지정된 드라이브에 BitLocker가 걸려 있는지 여부를 manage-bde.exe를 통해 검사합니다.
    /// </summary>
    public static async Task<bool> IsBitLockerProtectedAsync(string driveLetter, CancellationToken ct = default)
    {
        // "D", "D:", "D:\" and " d: " all reduce to a bare letter, so the argument is always of
        // the form "-status X:".
        string drive = driveLetter.Trim().TrimEnd(':', '\\');

        var psi = new ProcessStartInfo
        {
            FileName = "manage-bde.exe",
            Arguments = $"-status {drive}:",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                return false;
            }

            // Standard output is read to the end before waiting for exit, so the child never
            // stalls on a full output pipe. Cancellation throws here and is caught below,
            // returning false.
            string output = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            // The result is true only when the output names BitLocker and also contains one of the
            // encryption, protection or lock markers in English or Korean; "Locked" must appear as
            // a whole word. Any failure to run the tool returns false, which reads as "not
            // protected".
            return output.Contains("BitLocker", StringComparison.OrdinalIgnoreCase) &&
                   (output.Contains("XTS-AES", StringComparison.OrdinalIgnoreCase) ||
                    output.Contains("AES", StringComparison.OrdinalIgnoreCase) ||
                    output.Contains("보호 켜짐", StringComparison.OrdinalIgnoreCase) ||
                    output.Contains("Protection On", StringComparison.OrdinalIgnoreCase) ||
                    output.Contains("100%", StringComparison.OrdinalIgnoreCase) ||
                    output.Contains("잠김", StringComparison.OrdinalIgnoreCase) ||
                    System.Text.RegularExpressions.Regex.IsMatch(output, @"\bLocked\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 지정된 드라이브가 BitLocker 잠금 상태인지 여부를 판정합니다.
    /// </summary>
    public static async Task<bool> IsBitLockerLockedAsync(string driveLetter, CancellationToken ct = default)
    {
        string dl = driveLetter.Trim().TrimEnd(':', '\\');
        try
        {
            var di = new DriveInfo(dl);
            // "Locked" means the volume is not ready and is BitLocker-protected. A ready protected
            // drive counts as unlocked, and short-circuiting skips manage-bde entirely when the
            // drive is ready.
            return !di.IsReady && await IsBitLockerProtectedAsync(dl, ct);
        }
        catch
        {
            // If DriveInfo cannot be built for the letter, only the protection check decides. A
            // protected drive is then reported as locked even if it is actually open.
            return await IsBitLockerProtectedAsync(dl, ct);
        }
    }

    /// <summary>
    /// BitLocker로 잠긴 드라이브의 잠금을 해제합니다.
    /// 암호가 주어지면 Unlock-BitLocker로, 없으면 manage-bde 자동 잠금 해제(-AutoUnlock)로 해제합니다.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> UnlockBitLockerAsync(string driveLetter, string? password = null, CancellationToken ct = default)
    {
        string dl = driveLetter.Trim().TrimEnd(':', '\\');

        if (!string.IsNullOrWhiteSpace(password))
        {
            // 암호 잠금 해제 (SecureString 생성 후 Unlock-BitLocker -Password 실행)
            string safePass = password.Replace("'", "''");
            // The password is embedded in a single-quoted PowerShell literal, where a quote is
            // written twice beforehand, e.g. it's becomes 'it''s'. With $ErrorActionPreference set
            // to Stop, any cmdlet error jumps to the catch, which writes the message to stderr and
            // exits with 1.
            string script = $@"
$ErrorActionPreference = 'Stop'
try {{
    $sec = ConvertTo-SecureString '{safePass}' -AsPlainText -Force
    Unlock-BitLocker -MountPoint '{dl}:' -Password $sec -ErrorAction Stop
    exit 0
}} catch {{
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}}
";
            // Only stderr is redirected, because the script reports failures solely there and
            // signals success through its exit code.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -EncodedCommand {ToEncodedCommand(script)}",
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                using var proc = Process.Start(psi);
                if (proc is null)
                {
                    return (false, "PowerShell 프로세스를 시작할 수 없습니다.");
                }

                // Stderr is drained before waiting for exit so the child cannot block on a full
                // error pipe.
                string error = await proc.StandardError.ReadToEndAsync(ct);
                await proc.WaitForExitAsync(ct);

                if (proc.ExitCode == 0)
                {
                    return (true, null);
                }

                // On failure the trimmed stderr text is preferred; an empty stderr falls back to a
                // message carrying the exit code.
                string msg = string.IsNullOrWhiteSpace(error) ? $"잠금 해제 실패 (ExitCode: {proc.ExitCode})" : error.Trim();
                return (false, msg);
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
        else
        {
            // 자동 자격 증명(manage-bde -unlock -AutoUnlock) 실행
            var psi = new ProcessStartInfo
            {
                FileName = "manage-bde.exe",
                Arguments = $"-unlock {dl}: -AutoUnlock",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                // Without a password, manage-bde tries the drive's automatic unlock; there is no
                // prompt for a key or recovery password.
                using var proc = Process.Start(psi);
                if (proc is null)
                {
                    return (false, "manage-bde 프로세스를 시작할 수 없습니다.");
                }

                string output = await proc.StandardOutput.ReadToEndAsync(ct);
                await proc.WaitForExitAsync(ct);

                // Success is accepted on exit code 0, or on a non-zero exit whose output contains
                // the Korean success word or "unlocked". Otherwise the trimmed output becomes the
                // error message, which may be empty.
                if (proc.ExitCode == 0 || output.Contains("성공", StringComparison.OrdinalIgnoreCase) || output.Contains("unlocked", StringComparison.OrdinalIgnoreCase))
                {
                    return (true, null);
                }

                return (false, output.Trim());
            }
            catch (Exception ex)
            {
                return (false, ex.Message);
            }
        }
    }

    /// <summary>
    /// SDelete(sdelete64.exe -z)를 사용하여 드라이브의 미사용 빈 공간(Free Space)만 0으로 채웁니다.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> ZeroFreeSpaceAsync(
        string driveLetter,
        IProgress<double>? progress = null,
        IProgress<string>? statusProgress = null,
        CancellationToken ct = default)
    {
        // The tool lookup happens before anything else, so no process starts when the executable
        // is absent.
        string? tool = FindSDeleteExecutable();
        if (tool is null)
        {
            return (false, "sdelete64.exe 도구를 찾을 수 없습니다.");
        }

        // Only trailing backslashes are trimmed, then a colon is added if missing: "D" and "D:\"
        // both become "D:".
        string dl = driveLetter.Trim().TrimEnd('\\');
        if (!dl.EndsWith(':'))
        {
            dl += ":";
        }

        // -z zeros the free space only. -accepteula and -nobanner keep the run non-interactive and
        // keep header lines out of the parsed output.
        var psi = new ProcessStartInfo
        {
            FileName = tool,
            Arguments = $"-nobanner -accepteula -z {dl}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        // Filled from the ErrorDataReceived callback and read only after the process has exited.
        var errorSb = new StringBuilder();

        try
        {
            statusProgress?.Report($"{dl} 드라이브 미사용 공간 0(Zero) 청소 중 (SDelete)...");
            // Progress starts at 0 before the process launches, so a previous operation's value
            // does not linger.
            progress?.Report(0);

            using var proc = new Process { StartInfo = psi };
            // Lines carrying a percentage update both the bar and the status text. Other non-blank
            // lines are forwarded verbatim as status. Null data marks the end of the stream and is
            // ignored.
            proc.OutputDataReceived += (s, e) =>
            {
                if (e.Data is null)
                {
                    return;
                }

                string line = e.Data.Trim();
                if (TryParseSDeleteProgress(line, out double currentPct))
                {
                    progress?.Report(currentPct);
                    statusProgress?.Report($"{dl} 미사용 공간 0(Zero) 청소 중... ({currentPct:F0}%)");
                }
                else if (!string.IsNullOrWhiteSpace(line))
                {
                    statusProgress?.Report(line);
                }
            };

            proc.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    errorSb.AppendLine(e.Data.Trim());
                }
            };

            if (!proc.Start())
            {
                return (false, "sdelete64 프로세스를 시작할 수 없습니다.");
            }

            // Asynchronous reads can start only after Start. The handlers are attached earlier, so
            // no early line is lost.
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // Cancellation throws out of WaitForExitAsync into the catch, so the caller gets a
            // failure tuple carrying the cancellation message.
            await proc.WaitForExitAsync(ct);
            // 100 is reported once the process exits, whatever its exit code.
            progress?.Report(100);

            if (proc.ExitCode == 0)
            {
                return (true, null);
            }

            // A failure message prefers the collected stderr lines; with none, the exit code is
            // reported.
            string msg = errorSb.ToString().Trim();
            return (false, string.IsNullOrWhiteSpace(msg) ? $"SDelete 종료 코드: {proc.ExitCode}" : msg);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// 호스트 VHDX 자동 압축(Compact) 작업 전, 볼륨 파티션을 축소하여 VHDX 끝부분의 공간을 해제합니다.
    /// 먼저 defrag로 빈 공간을 통합한 뒤, PowerShell로 최소 크기(SizeMin)에 안전 여유를 더한 크기로 축소하고,
    /// 실패 시 diskpart shrink 명령을 Fallback으로 사용합니다.
    /// 각 단계의 진행 상황과 경과 시간을 사용자에게 고지합니다.
    /// </summary>
    public static async Task<(bool Success, long ReleasedBytes, string? ErrorMessage)> ShrinkVolumeForCompactAsync(
        string driveLetter,
        IProgress<double>? progress = null,
        IProgress<string>? statusProgress = null,
        CancellationToken ct = default)
    {
        string dl = driveLetter.Trim().TrimEnd(':', '\\');
        statusProgress?.Report($"[1/2] {dl}: 드라이브 빈 공간 최적화 및 파티션 축소 준비 중...");
        // Progress bands used through this method: 10 at start, 15–30 during defrag, 30–68 during
        // analysis, 70 once sizes are calculated, 72–95 while resizing, and 100 when done.
        progress?.Report(10.0);

        // 1. Defrag /X (빈 공간 통합으로 파일 시스템 끝부분 여유 공간 정리).
        try
        {
            statusProgress?.Report($"[1/2] {dl}: 파일 조각 통합 및 빈 공간 끝으로 정리 중 (최대 15초)...");
            progress?.Report(15.0);
            // Windows 내장 defrag.exe를 백그라운드에서 비동기로 실행하되, 최대 대기 시간을 15초로 제한하여 사용자 체감 무한 대기 최소화.
            var defragPsi = new ProcessStartInfo
            {
                FileName = "defrag.exe",
                Arguments = $"{dl}: /X /U",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // The defrag step is best effort. A null process or any exception in this block is
            // swallowed, and the shrink proceeds regardless.
            using var defragProc = Process.Start(defragPsi);
            if (defragProc is not null)
            {
                // The linked source fires after 15 seconds or on caller cancellation, whichever
                // comes first.
                using var defragCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                defragCts.CancelAfter(TimeSpan.FromSeconds(15));

                // 대기 중 시간을 실시간으로 집계하여 고지.
                var defragSw = Stopwatch.StartNew();
                // The loop polls once per second. When Task.Delay throws because the 15-second
                // limit or caller cancellation fired, the loop ends.
                while (!defragProc.HasExited && !defragCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(1000, defragCts.Token);
                    }
                    catch
                    {
                        break;
                    }

                    int elapsed = (int)defragSw.Elapsed.TotalSeconds;
                    statusProgress?.Report($"[1/2] {dl}: 파일 조각 통합 및 빈 공간 정리 중... ({elapsed}초/15초)");
                    // Elapsed seconds map one-to-one onto the 15–30 band: after 7 s progress is
                    // 22, and it caps at 30.
                    progress?.Report(15.0 + Math.Min(15.0, elapsed));
                }

                // A defrag still running after the loop is killed, and Kill errors are ignored.
                // Caller cancellation only stops the defrag here; it surfaces later in the resize
                // loop.
                if (!defragProc.HasExited)
                {
                    try
                    {
                        defragProc.Kill();
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }

        progress?.Report(30.0);
        statusProgress?.Report($"[1/2] {dl}: 파티션 MFT 및 클러스터 분석 시작...");

        // 2. PowerShell 기반 파티션 정밀 분석 및 축소 (진행 중임을 고지하기 위해 Stdout 파싱).
        string safeDl = dl.Replace("'", "''");
        // The script talks to C# through stdout markers: STAGE:ANALYZE, STAGE:CALCULATED followed
        // by four colon-separated size fields, STAGE:RESIZING, and finally OK:<bytes released>. It
        // resizes only when the target is below the current size; otherwise it prints OK:0. Any
        // error goes to stderr with exit code 1.
        string script = $@"
$ErrorActionPreference = 'Stop'
try {{
    Write-Output ""STAGE:ANALYZE""
    $part = Get-Partition -DriveLetter '{safeDl}'
    $supp = Get-PartitionSupportedSize -DriveLetter '{safeDl}'
    $curSize = $part.Size
    $minSize = $supp.SizeMin
    
    # 안전 여유 공간: 최소 크기(SizeMin)에 5GB 또는 5% 중 더 큰 값을 안전 마진으로 추가
    $margin = [math]::Max(5GB, [long]($minSize * 0.05))
    $targetSize = $minSize + $margin
    
    $curGb = [math]::Round($curSize / 1GB, 1)
    $minGb = [math]::Round($minSize / 1GB, 1)
    $targetGb = [math]::Round($targetSize / 1GB, 1)
    $marginGb = [math]::Round($margin / 1GB, 1)
    Write-Output ""STAGE:CALCULATED:$curGb`:$minGb`:$targetGb`:$marginGb""

    if ($targetSize -lt $curSize) {{
        Write-Output ""STAGE:RESIZING""
        Resize-Partition -DriveLetter '{safeDl}' -Size $targetSize
        $shrunk = $curSize - $targetSize
        Write-Output ""OK:$shrunk""
        exit 0
    }} else {{
        Write-Output ""OK:0""
        exit 0
    }}
}} catch {{
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}}
";

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -EncodedCommand {ToEncodedCommand(script)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            // stdoutLines and errorSb are filled on event callback threads, hence the locks around
            // each write.
            using var proc = new Process { StartInfo = psi };
            var stdoutLines = new List<string>();
            var errorSb = new StringBuilder();

            // 실시간 스테이지 수집 및 퍼센티지 보정
            int currentStage = 1;
            // currentStage is 1 for analysis, 2 for calculated, 3 for resizing and 4 for done. The
            // output handler sets it together with currentStageText, and the polling loop reads
            // both to pick the interpolation curve and the status text.
            string currentStageText = "파티션 최소 안전 크기 정밀 계산 중 (MFT/클러스터 전수 분석)";
            // Restarted at each stage marker, so the interpolation curves measure time spent in
            // the current stage only.
            var stageSw = Stopwatch.StartNew();

            proc.OutputDataReceived += (s, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data))
                {
                    return;
                }

                string line = e.Data.Trim();
                lock (stdoutLines)
                {
                    stdoutLines.Add(line);
                }

                if (line == "STAGE:ANALYZE")
                {
                    currentStage = 1;
                    currentStageText = "파티션 최소 안전 크기 정밀 계산 중 (MFT/클러스터 전수 분석)";
                    stageSw.Restart(); // 단계 경과 시간 리셋
                }
                else if (line.StartsWith("STAGE:CALCULATED:"))
                {
                    currentStage = 2;
                    // When the marker line splits into at least five colon-separated parts, a
                    // summary text is built from its fields; otherwise a generic completion text
                    // is used.
                    var split = line.Split(':');
                    if (split.Length >= 5)
                    {
                        string curGb = split[1];
                        string targetGb = split[3];
                        string marginGb = split[4];
                        currentStageText = $"계산 완료: 현재 {curGb}GB -> 목표 {targetGb}GB (안전여유 {marginGb}GB)";
                    }
                    else
                    {
                        currentStageText = "파티션 목표 크기 계산 완료";
                    }
                    // Calculation jumps progress to 70. Stage 2 has no interpolation curve, so the
                    // bar stays at 70 until RESIZING arrives.
                    progress?.Report(70.0);
                    stageSw.Restart();
                }
                else if (line == "STAGE:RESIZING")
                {
                    currentStage = 3;
                    currentStageText = "파티션 크기 실제 축소 적용 중 (NTFS 파일 시스템 조정)";
                    progress?.Report(72.0);
                    stageSw.Restart();
                }
                else if (line.StartsWith("OK:"))
                {
                    // The OK marker moves to stage 4, which the loop does not interpolate, so the
                    // reported 100 is not overwritten.
                    currentStage = 4;
                    currentStageText = "파티션 축소 완료";
                    progress?.Report(100.0);
                }
            };

            proc.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    lock (errorSb)
                    {
                        errorSb.AppendLine(e.Data);
                    }
                }
            };

            // The return value of Start is not checked; a launch failure throws and is turned into
            // a failure result by the outer catch.
            proc.Start();
            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // 대기 중 백그라운드에서 경과 시간 실시간 출력
            var totalSw = Stopwatch.StartNew();
            while (!proc.HasExited)
            {
                int totalElapsed = (int)totalSw.Elapsed.TotalSeconds;
                int stageElapsed = (int)stageSw.Elapsed.TotalSeconds;
                // Elapsed time is formatted in minutes and seconds from 60 s upward: 75 s shows as
                // "1분 15초", 42 s as "42초".
                string timeStr = totalElapsed >= 60 ? $"{totalElapsed / 60}분 {(totalElapsed % 60):D2}초" : $"{totalElapsed}초";

                // 진행률은 보고된 퍼센트를 기반으로 실시간 보간(Interpolation) 하여 멈춘 것처럼 보이지 않게 함 (최대 68~95%까지 부드럽게 상승).
                if (currentStage == 1)
                {
                    // 30% -> 68% 까지 로그 스케일 상승
                    double pct = Math.Min(68.0, 30.0 + (Math.Log(stageElapsed + 1) * 8.0));
                    // 30 + 8·ln(t+1): after 10 s this gives about 49.2, and it reaches the 68 cap
                    // after roughly 115 s, so a long analysis still shows movement.
                    progress?.Report(pct);
                }
                else if (currentStage == 3)
                {
                    // 72% -> 95% 까지 로그 스케일 상승
                    double pct = Math.Min(95.0, 72.0 + (Math.Log(stageElapsed + 1) * 6.0));
                    // 72 + 6·ln(t+1): after 10 s this gives about 86.4, and it reaches the 95 cap
                    // after roughly 45 s.
                    progress?.Report(pct);
                }

                statusProgress?.Report($"[1/2] {dl}: {currentStageText}... ({timeStr} 경과)");

                // On cancellation the script is killed and OperationCanceledException is thrown.
                // The outer catch converts it into a failure tuple, so the caller sees Success =
                // false rather than an exception.
                if (ct.IsCancellationRequested)
                {
                    try
                    {
                        proc.Kill();
                    }
                    catch
                    {
                    }
                    ct.ThrowIfCancellationRequested();
                }

                await Task.Delay(1000, ct);
            }

            // The final wait after HasExited lets the redirected streams finish delivering lines
            // before stdoutLines is joined.
            await proc.WaitForExitAsync(ct);
            progress?.Report(100.0);

            string allOut = string.Join("\n", stdoutLines);
            // Success needs exit code 0 and an OK marker somewhere in the output; anything else
            // goes to the diskpart fallback.
            if (proc.ExitCode == 0 && allOut.Contains("OK:"))
            {
                // Parse released bytes
                var match = System.Text.RegularExpressions.Regex.Match(allOut, @"OK:(\d+)");
                // "OK:53687091200" yields 53687091200 bytes, shown as 50.0 GB. "OK:0" or an
                // unparseable value yields 0 and no size note.
                long releasedBytes = match.Success && long.TryParse(match.Groups[1].Value, out var n) ? n : 0;
                string releasedNote = releasedBytes > 0 ? $" ({releasedBytes / (1024.0 * 1024 * 1024):F1} GB 할당 해제됨)" : "";
                statusProgress?.Report($"[1/2] {dl}: 파티션 축소 완료" + releasedNote);
                return (true, releasedBytes, null);
            }

            // Fallback to diskpart if Powershell failed (E.g. locked by other reasons)
            statusProgress?.Report($"[1/2] {dl}: diskpart shrink 로 대체 축소 시도 중...");
            // A GUID in the file name keeps concurrent runs from sharing a script file.
            string dpShrinkScript = Path.Combine(Path.GetTempPath(), $"dp_shrink_{Guid.NewGuid():N}.txt");
            // The diskpart script is written as Unicode text, as in the other diskpart scripts in
            // this class.
            await File.WriteAllLinesAsync(dpShrinkScript, new[]
            {
                $"select volume {dl}",
                "shrink desired=250000 minimum=30000",
                "exit"
            }, Encoding.Unicode, ct);

            var dpPsi = new ProcessStartInfo
            {
                FileName = "diskpart.exe",
                Arguments = $"/s \"{dpShrinkScript}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var dpProc = Process.Start(dpPsi);
            if (dpProc is not null)
            {
                await dpProc.WaitForExitAsync(ct);
            }

            try
            {
                // Deleting the script is best effort and does not affect the result.
                File.Delete(dpShrinkScript);
            }
            catch
            {
            }

            // The pattern fails both when diskpart did not start and when it exited non-zero. The
            // message prefers the PowerShell stderr so the first failure's cause is shown.
            if (dpProc is not { ExitCode: 0 })
            {
                string psError = errorSb.ToString().Trim();
                return (false, 0, "파티션 축소 실패: " + (psError.Length > 0 ? psError : "diskpart shrink도 실패했습니다."));
            }

            statusProgress?.Report($"[1/2] {dl}: 파티션 축소 완료");
            // The fallback path does not measure the released space, so it always reports 0 bytes
            // even on success.
            return (true, 0, null);
        }
        catch (Exception ex)
        {
            return (false, 0, "파티션 축소 중 오류: " + ex.Message);
        }
    }

    /// <summary>
    /// 물리 디스크 또는 VHDX에 마운트된 호스트 볼륨 파티션을 지원되는 최대 크기(SizeMax)로 확장합니다.
    /// BitLocker로 잠겨있을 경우 잠금을 자동 해제한 뒤 확장 작업을 수행합니다.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> ExtendVolumeAsync(string driveLetter, CancellationToken ct = default)
    {
        string dl = driveLetter.Trim().TrimEnd(':', '\\');

        try
        {
            // Unlocking is best effort: its result is ignored and exceptions are swallowed, so
            // extension is attempted even on a drive that stays locked.
            if (await IsBitLockerLockedAsync(dl, ct))
            {
                await UnlockBitLockerAsync(dl, null, ct);
            }
        }
        catch
        {
        }

        string safeDl = dl.Replace("'", "''");
        // The resize targets SizeMax, the largest size the partition supports. -ErrorAction Stop
        // on Resize-Partition makes a resize failure exit with 1, which triggers the diskpart
        // fallback.
        string script = $@"
$ErrorActionPreference = 'SilentlyContinue'
try {{
    $supp = Get-PartitionSupportedSize -DriveLetter '{safeDl}'
    Resize-Partition -DriveLetter '{safeDl}' -Size $supp.SizeMax -ErrorAction Stop
    exit 0
}} catch {{
    exit 1
}}
";
        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -EncodedCommand {ToEncodedCommand(script)}",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var proc = Process.Start(psi);
            if (proc is not null)
            {
                await proc.WaitForExitAsync(ct);
                // Exit code 0 ends the method. A non-zero exit, or a null process, falls through
                // to diskpart.
                if (proc.ExitCode == 0)
                {
                    return (true, null);
                }
            }

            // Fallback to diskpart (드라이브에 포커스 후 extend)
            string dpExtScript = Path.Combine(Path.GetTempPath(), $"dp_ext_{Guid.NewGuid():N}.txt");
            // diskpart's extend on the selected volume is used as the second attempt.
            await File.WriteAllLinesAsync(dpExtScript, new[]
            {
                $"select volume {dl}",
                "extend",
                "exit"
            }, Encoding.Unicode, ct);

            var dpPsi = new ProcessStartInfo
            {
                FileName = "diskpart.exe",
                Arguments = $"/s \"{dpExtScript}\"",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var dpProc = Process.Start(dpPsi);
            if (dpProc is not null)
            {
                await dpProc.WaitForExitAsync(ct);
            }

            try
            {
                File.Delete(dpExtScript);
            }
            catch
            {
            }

            // The failure message distinguishes a diskpart that never started from one that exited
            // non-zero.
            if (dpProc is not { ExitCode: 0 })
            {
                return (false, dpProc is null ? "diskpart 프로세스를 시작할 수 없습니다." : $"diskpart extend 종료 코드: {dpProc.ExitCode}");
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Windows에 현재 마운트되어 있는 모든 VHDX 가상 디스크 목록을 검색합니다.
    /// Get-CimInstance MSFT_Disk(BusType=15) 및 MSFT_Partition을 통해 실시간으로 마운트된 볼륨만 정확하게 탐지합니다.
    /// </summary>
    public static List<VirtualDiskInfo> DetectVirtualDisks()
    {
        // The list may come back empty; this method does not throw.
        var results = new List<VirtualDiskInfo>();
        try
        {
            // BusType=15(File Backed Virtual Disk VHD/VHDX) 이거나 파일 경로가 .vhd/.vhdx 인 활성 가상 디스크를 PowerShell로 열거합니다.
            string script = @"
$ErrorActionPreference = 'SilentlyContinue'
$disks = Get-CimInstance -Namespace ROOT/Microsoft/Windows/Storage -ClassName MSFT_Disk | Where-Object { $_.BusType -eq 15 -or $_.Location -like '*.vhd*' }
$list = @()
foreach ($d in $disks) {
    $partitions = Get-CimInstance -Namespace ROOT/Microsoft/Windows/Storage -ClassName MSFT_Partition | Where-Object DiskNumber -eq $d.Number
    foreach ($p in $partitions) {
        if ($p.DriveLetter) {
            $list += [PSCustomObject]@{
                DiskNumber = $d.Number
                Location = $d.Location
                DriveLetter = [string]$p.DriveLetter
            }
        }
    }
}
if ($list.Count -gt 0) {
    $list | ConvertTo-Json -Compress
}
";

            // The script lists only partitions that have a drive letter, on disks with BusType 15
            // or a Location ending in .vhd*. It prints compressed JSON, or nothing at all when no
            // such partition exists.
            var psi = new ProcessStartInfo
            {
                FileName = "powershell.exe",
                Arguments = $"-NoProfile -NonInteractive -EncodedCommand {ToEncodedCommand(script)}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var proc = Process.Start(psi);
            if (proc is null)
            {
                return results;
            }

            // The whole output is read first and then the exit is awaited for at most 5 s; unlike
            // the other operations, this method is synchronous.
            string output = proc.StandardOutput.ReadToEnd().Trim();
            proc.WaitForExit(5000);

            // Empty output means no lettered virtual-disk partition was found.
            if (string.IsNullOrWhiteSpace(output))
            {
                return results;
            }

            // ConvertTo-Json emits a bare object, not an array, for a single item, so both shapes
            // are handled. Any other JSON kind adds nothing.
            using var doc = JsonDocument.Parse(output);
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var element in doc.RootElement.EnumerateArray())
                {
                    TryAddVirtualDiskInfo(element, results);
                }
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                TryAddVirtualDiskInfo(doc.RootElement, results);
            }
        }
        catch
        {
        }

        // A failure at any point returns whatever entries were collected before it.
        return results;
    }

    /// <summary>
    /// Adds one entry per JSON element. Elements lacking either key, with blank values, or whose
    /// file is not on disk are skipped silently.
    /// </summary>
    private static void TryAddVirtualDiskInfo(JsonElement element, List<VirtualDiskInfo> results)
    {
        if (!element.TryGetProperty("Location", out var locProp) ||
            !element.TryGetProperty("DriveLetter", out var dlProp))
        {
            return;
        }

        string? vhdxPath = locProp.GetString();
        // "E:" becomes "E". The colon is added back when the entry is created.
        string? driveLetter = dlProp.GetString()?.Trim().TrimEnd(':');

        if (string.IsNullOrWhiteSpace(vhdxPath) || string.IsNullOrWhiteSpace(driveLetter) || !File.Exists(vhdxPath))
        {
            return;
        }

        long sizeBytes = 0;
        try
        {
            // sizeBytes is the VHDX file's length on the host, not the guest volume size; it stays
            // 0 if the file cannot be read.
            sizeBytes = new FileInfo(vhdxPath).Length;
        }
        catch
        {
        }

        long freeBytes = 0;
        // totalBytes defaults to the file size. When the mounted drive is not ready, free stays 0
        // and used equals the file size, e.g. a 20 GiB file reports 20 GiB used.
        long totalBytes = sizeBytes;
        try
        {
            var di = new DriveInfo(driveLetter);
            if (di.IsReady)
            {
                freeBytes = di.AvailableFreeSpace;
                totalBytes = di.TotalSize;
            }
        }
        catch
        {
        }

        // The clamp keeps used bytes at zero or above even if free space exceeds the total.
        long usedBytes = Math.Max(0L, totalBytes - freeBytes);

        // The arguments passed are, in order: drive letter with colon, file path, file size, free
        // bytes and used bytes.
        results.Add(new VirtualDiskInfo(
            driveLetter + ":",
            vhdxPath,
            sizeBytes,
            freeBytes,
            usedBytes));
    }

    private static string ToEncodedCommand(string script)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces. "a"
        // becomes bytes 61 00 and then "YQA=". This keeps quotes and newlines in scripts out of
        // command-line parsing.
        byte[] bytes = Encoding.Unicode.GetBytes(script);
        return Convert.ToBase64String(bytes);
    }

    /// <summary>
    /// 드라이브를 디프래그(Defrag) 및 TRIM 하여 Compact 압축률을 높입니다.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> OptimizeVolumeAsync(string driveLetter, CancellationToken ct = default)
    {
        string dl = driveLetter.Trim().TrimEnd(':', '\\');

        // BitLocker 잠금 드라이브에서 Optimize-Volume(DriveLetter) 호출 시 예외가 발생하므로
        // 볼륨 상태가 정상이 아닌 경우 PowerShell 내부에서 선 방어하여 오류 메시지를 반환합니다.
        string safeDl = dl.Replace("'", "''");
        // Get-Volume runs first with errors silenced. A missing volume or a status other than OK
        // writes a message and exits with 1 before Optimize-Volume runs. Otherwise both defrag and
        // retrim are requested in one call.
        string script = $@"
$ErrorActionPreference = 'Stop'
try {{
    $vol = Get-Volume -DriveLetter '{safeDl}' -ErrorAction SilentlyContinue
    if (-not $vol -or $vol.OperationalStatus -ne 'OK') {{
        [Console]::Error.WriteLine('{safeDl} 드라이브가 BitLocker로 잠겨 있거나 접근할 수 없는 상태입니다.')
        exit 1
    }}
    Optimize-Volume -DriveLetter '{safeDl}' -Defrag -ReTrim -ErrorAction Stop
    exit 0
}} catch {{
    [Console]::Error.WriteLine($_.Exception.Message)
    exit 1
}}
";

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -EncodedCommand {ToEncodedCommand(script)}",
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                return (false, "PowerShell 프로세스를 시작할 수 없습니다.");
            }

            // Only stderr is read, since the script reports problems there.
            string error = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            if (proc.ExitCode == 0)
            {
                return (true, null);
            }

            string msg = string.IsNullOrWhiteSpace(error) ? $"ExitCode: {proc.ExitCode}" : error.Trim();
            return (false, msg);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Hyper-V/WSL 엔진 충돌을 방지하기 위해 VHDX 파일을 안전하게 분리(Dismount)합니다.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> DismountVirtualDiskAsync(string vhdxPath, CancellationToken ct = default)
    {
        // A missing file fails immediately without starting PowerShell.
        if (!File.Exists(vhdxPath))
        {
            return (false, "VHDX 파일이 존재하지 않습니다.");
        }

        string safePath = vhdxPath.Replace("'", "''");
        // The script makes up to 5 attempts one second apart, and exits with 0 as soon as the
        // image is not attached or the dismount succeeds. After five failures it writes a diskpart
        // detach script and exits with diskpart's exit code. The diskpart lines use vhdxPath as
        // given, not the quote-doubled form.
        string script = $@"
$ErrorActionPreference = 'SilentlyContinue'
for ($i = 0; $i -lt 5; $i++) {{
    $img = Get-DiskImage -ImagePath '{safePath}'
    if (-not $img -or -not $img.Attached) {{ exit 0 }}
    try {{
        Dismount-DiskImage -ImagePath '{safePath}' -ErrorAction Stop
        exit 0
    }} catch {{
        Start-Sleep -Milliseconds 1000
    }}
}}
# PowerShell Dismount 실패 시 diskpart detach 로 강제 분리 시도
$dpScript = Join-Path $env:TEMP ""dp_detach_$([guid]::NewGuid().ToString('N')).txt""
@'
select vdisk file=""{vhdxPath}""
detach vdisk
exit
'@ | Out-File -FilePath $dpScript -Encoding unicode
& diskpart.exe /s $dpScript | Out-Null
Remove-Item $dpScript -Force -ErrorAction SilentlyContinue
exit $LASTEXITCODE
";

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -EncodedCommand {ToEncodedCommand(script)}",
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var proc = Process.Start(psi);
            if (proc is not null)
            {
                await proc.WaitForExitAsync(ct);
                // A non-zero exit can only come from the diskpart path and is reported as its exit
                // code. A null process skips straight to the handle wait.
                if (proc.ExitCode != 0)
                {
                    return (false, $"diskpart detach 종료 코드: {proc.ExitCode}");
                }
            }

            // 분리 후 파일 핸들 해제를 보장하기 위해 배타적 액세스를 최대 5초간 대기
            var releaseSw = Stopwatch.StartNew();
            // An exclusive open with FileShare.None succeeds only when no other handle is open, so
            // it is retried every 500 ms for up to 5 s. Success is returned even if the exclusive
            // open never succeeded within that time.
            while (releaseSw.ElapsedMilliseconds < 5000)
            {
                try
                {
                    using var fs = new FileStream(vhdxPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    break; // 배타적 열람 성공! 핸들 반환 확인 완료
                }
                catch (IOException)
                {
                    await Task.Delay(500, ct);
                }
                catch (UnauthorizedAccessException)
                {
                    await Task.Delay(500, ct);
                }
            }

            return (true, null);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// 가상 디스크 .vhdx 파일을 읽기/쓰기 상태로 마운트(Mount-DiskImage)합니다.
    /// </summary>
    public static async Task<(bool Success, string? ErrorMessage)> MountVirtualDiskAsync(string vhdxPath, CancellationToken ct = default)
    {
        if (!File.Exists(vhdxPath))
        {
            return (false, "VHDX 파일이 존재하지 않습니다.");
        }

        string safePath = vhdxPath.Replace("'", "''");
        // The script makes up to 6 attempts with 1.5 s pauses, about 7.5 s of sleeping in total.
        // An image that is already attached counts as success, and an error message is written
        // only after the last failed attempt.
        string script = $@"
$ErrorActionPreference = 'SilentlyContinue'
for ($i = 0; $i -lt 6; $i++) {{
    $img = Get-DiskImage -ImagePath '{safePath}'
    if ($img -and $img.Attached) {{ exit 0 }}
    try {{
        Mount-DiskImage -ImagePath '{safePath}' -ErrorAction Stop
        exit 0
    }} catch {{
        if ($i -eq 5) {{ [Console]::Error.WriteLine($_.Exception.Message); exit 1 }}
        Start-Sleep -Milliseconds 1500
    }}
}}
";

        var psi = new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -NonInteractive -EncodedCommand {ToEncodedCommand(script)}",
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        try
        {
            using var proc = Process.Start(psi);
            if (proc is null)
            {
                return (false, "PowerShell 프로세스를 시작할 수 없습니다.");
            }

            // Stderr holds the last mount error, if any, and becomes the failure message.
            string error = await proc.StandardError.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);

            if (proc.ExitCode == 0)
            {
                return (true, null);
            }

            return (false, string.IsNullOrWhiteSpace(error) ? $"마운트 실패 (ExitCode: {proc.ExitCode})" : error.Trim());
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Windows diskpart 도구를 사용하여 VHDX 파일을 읽기 전용으로 마운트한 뒤 컴팩트(Compact) 압축을 수행합니다.
    /// </summary>
    public static async Task<(bool Success, long SavedBytes, string? ErrorMessage)> CompactVirtualDiskAsync(
        string vhdxPath,
        IProgress<double>? progress = null,
        IProgress<string>? statusProgress = null,
        CancellationToken ct = default)
    {
        if (!File.Exists(vhdxPath))
        {
            return (false, 0, "VHDX 파일이 존재하지 않습니다.");
        }

        // The size is measured before compaction to compute the savings afterwards. This line is
        // outside the try, so an I/O error here propagates to the caller.
        long initialSizeBytes = new FileInfo(vhdxPath).Length;

        // The unique temp script is removed in the finally block whatever the outcome.
        string tempScript = Path.Combine(Path.GetTempPath(), $"diskpart_compact_{Guid.NewGuid():N}.txt");
        // The disk is attached read-only, compacted, then detached inside a single diskpart
        // session.
        string[] lines = new[]
        {
            $"select vdisk file=\"{vhdxPath}\"",
            "attach vdisk readonly",
            "compact vdisk",
            "detach vdisk",
            "exit"
        };

        await File.WriteAllLinesAsync(tempScript, lines, Encoding.Unicode, ct);

        var psi = new ProcessStartInfo
        {
            FileName = "diskpart.exe",
            Arguments = $"/s \"{tempScript}\"",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var stdoutList = new List<string>();
        var errorSb = new StringBuilder();

        try
        {
            // The run starts after a 2 s pause; cancellation during the pause returns a failure
            // through the catch.
            await Task.Delay(2000, ct);
            statusProgress?.Report("VHDX 압축 작업 시작 중 (대용량 디스크는 수 분 소요될 수 있습니다)...");
            progress?.Report(0);

            using var proc = new Process { StartInfo = psi };
            // Written by the output handler and read by the heartbeat task to decide which status
            // text to show.
            double lastKnownPct = 0;
            var startTime = DateTime.UtcNow;

            // 비동기 스트림 수집
            proc.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                {
                    return;
                }

                string? line = e.Data;
                lock (stdoutList)
                {
                    // Trimmed lines are kept for the keyword checks and the failure detail after
                    // exit.
                    stdoutList.Add(line.Trim());
                }

                if (TryParseDiskpartProgress(line, out double currentPct))
                {
                    lastKnownPct = currentPct;
                    progress?.Report(currentPct);

                    var elapsed = DateTime.UtcNow - startTime;
                    // Elapsed time shows minutes from one minute upward: 75 s becomes "1분 15초".
                    string elapsedStr = elapsed.TotalMinutes >= 1.0
                        ? $"{(int)elapsed.TotalMinutes}분 {elapsed.Seconds:D2}초"
                        : $"{elapsed.Seconds}초";
                    statusProgress?.Report($"[2/2] VHDX 미사용 공간 압축(Compact) 실행 중... ({currentPct:F0}% 완료, {elapsedStr} 경과)");
                }
                else if (line.Contains("DiskPart", StringComparison.OrdinalIgnoreCase) ||
                         line.Contains("vdisk", StringComparison.OrdinalIgnoreCase) ||
                         line.Contains("percent", StringComparison.OrdinalIgnoreCase) ||
                         line.Contains("%", StringComparison.OrdinalIgnoreCase))
                {
                    // Lines mentioning DiskPart, vdisk, percent or "%" are forwarded raw; other
                    // lines are only collected.
                    statusProgress?.Report(line.Trim());
                }
            };

            proc.ErrorDataReceived += (s, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    errorSb.AppendLine(e.Data.Trim());
                }
            };

            if (!proc.Start())
            {
                return (false, 0, "diskpart 프로세스를 시작할 수 없습니다.");
            }

            proc.BeginOutputReadLine();
            proc.BeginErrorReadLine();

            // 상태창 갱신 및 하트비트(Heartbeat) 감시 루프
            using var heartbeatCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Ticks once per second. After the first real percentage, it repeats that value with
            // fresh elapsed time. Before that, it simulates progress at 0.4 per second capped at
            // 6, reached after 15 s, e.g. 4 after 10 s.
            var heartbeatTask = Task.Run(async () =>
            {
                while (!heartbeatCts.Token.IsCancellationRequested)
                {
                    try
                    {
                        await Task.Delay(1000, heartbeatCts.Token);

                        var elapsed = DateTime.UtcNow - startTime;
                        string elapsedStr = elapsed.TotalMinutes >= 1.0
                            ? $"{(int)elapsed.TotalMinutes}분 {elapsed.Seconds:D2}초"
                            : $"{elapsed.Seconds}초";

                        if (lastKnownPct > 0)
                        {
                            statusProgress?.Report($"[2/2] VHDX 미사용 공간 압축(Compact) 실행 중... ({lastKnownPct:F0}% 완료, {elapsedStr} 경과)");
                        }
                        else
                        {
                            statusProgress?.Report($"[2/2] VHDX 파일 읽기 전용 탑재 및 diskpart 준비 중... ({elapsedStr} 경과)");
                            double simulatedPct = Math.Min(6.0, elapsed.TotalSeconds * 0.4);
                            progress?.Report(simulatedPct);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
            }, heartbeatCts.Token);

            try
            {
                // The finally block cancels the heartbeat even when this wait is cancelled, so no
                // background reporting outlives the method.
                await proc.WaitForExitAsync(ct);
            }
            finally
            {
                // heartbeat 루프 정상 종료(Cancel) 및 대기(Await)
                heartbeatCts.Cancel();
                try
                {
                    // Awaiting the heartbeat task guarantees no report arrives after the method
                    // returns; its exceptions are ignored.
                    await heartbeatTask;
                }
                catch
                {
                }
            }

            // 압축 완료 후 파일 핸들 해제 및 NTFS 상태 반영을 위해 2초간 명시적 대기
            await Task.Delay(2000, ct);

            long finalSizeBytes = new FileInfo(vhdxPath).Length;
            // Going from 80 GiB to 60 GiB gives 20 GiB saved. A file that grew is clamped to 0.
            long savedBytes = Math.Max(0, initialSizeBytes - finalSizeBytes);

            progress?.Report(100);

            string allOut = string.Join("\n", stdoutList);
            // The keywords show that the compact ran even when the size did not change.
            bool hasKeyword = allOut.Contains("100 percent completed", StringComparison.OrdinalIgnoreCase) ||
                              allOut.Contains("compacted", StringComparison.OrdinalIgnoreCase) ||
                              allOut.Contains("압축했습니다", StringComparison.OrdinalIgnoreCase);

            // Any "error" substring anywhere in the output, the English or Korean failure phrases,
            // or any stderr line marks the run as failed.
            bool hasError = allOut.Contains("error", StringComparison.OrdinalIgnoreCase) ||
                            allOut.Contains("already attached", StringComparison.OrdinalIgnoreCase) ||
                            allOut.Contains("cannot be performed", StringComparison.OrdinalIgnoreCase) ||
                            allOut.Contains("오류", StringComparison.OrdinalIgnoreCase) ||
                            errorSb.Length > 0;

            // Success needs exit code 0, no error signs, and either measured savings or a
            // completion keyword. An unchanged file with "100 percent completed" succeeds with 0
            // bytes saved.
            if (proc.ExitCode == 0 && !hasError && (savedBytes > 0 || hasKeyword))
            {
                return (true, savedBytes, null);
            }

            var lastLines = stdoutList.Where(l =>
                !string.IsNullOrWhiteSpace(l) &&
                !l.StartsWith("Microsoft DiskPart", StringComparison.OrdinalIgnoreCase) &&
                !l.StartsWith("Copyright", StringComparison.OrdinalIgnoreCase) &&
                !l.Contains("percent completed", StringComparison.OrdinalIgnoreCase)
            ).TakeLast(3);

            string detail = string.Join("\n", lastLines);
            string errOut = errorSb.ToString().Trim();
            // The failure message falls back in order: diskpart detail lines, then stderr, then
            // the bare exit code.
            string finalMsg = !string.IsNullOrWhiteSpace(detail) ? detail : (!string.IsNullOrWhiteSpace(errOut) ? errOut : $"ExitCode: {proc.ExitCode}");

            // The failure result still carries the measured savings, which may be non-zero.
            return (false, savedBytes, $"diskpart 압축 실패:\n{finalMsg}");
        }
        catch (Exception ex)
        {
            // Exceptions, including cancellation after the process starts, report 0 bytes saved.
            return (false, 0, ex.Message);
        }
        finally
        {
            try
            {
                // Deleting the temp script is best effort, so a locked or missing file never
                // changes the result.
                if (File.Exists(tempScript))
                {
                    File.Delete(tempScript);
                }
            }
            catch
            {
            }
        }
    }
}
