using System.Diagnostics;
using System.Globalization;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace XCleaner.Core;

/// <summary>
/// DISM으로 Windows 컴포넌트 저장소(WinSxS)를 분석하고 정리합니다.
/// dism.exe는 Windows에서만 실행하며, 다른 시스템에서는 아무것도 실행하지 않고 실패로 답합니다.
/// </summary>
public static class DismMaintenance
{
    /// <summary>
    /// This captures the number and unit from a line such as "Backups and Disabled Features : 1.50
    /// GB".
    /// </summary>
    private static readonly Regex ReclaimableRegex = new(
        @"Backups and Disabled Features\s*:\s*([\d.]+)\s*([KMGT]?B)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex RecommendedRegex = new(
        @"Component Store Cleanup Recommended\s*:\s*(Yes|No)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>현재 프로세스가 관리자 권한으로 실행 중인지 여부입니다. Windows가 아니면 false입니다.</summary>
    public static bool IsAdministrator()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        // WindowsIdentity is Windows-only, which is why the platform check above comes first.
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>컴포넌트 저장소를 분석합니다 (dism /AnalyzeComponentStore).</summary>
    public static async Task<DismAnalysisResult> AnalyzeComponentStoreAsync(CancellationToken ct = default)
    {
        var (exitCode, output) = await RunDismAsync("/AnalyzeComponentStore", ct);
        return ParseAnalysisOutput(output, exitCode);
    }

    /// <summary>
    /// /AnalyzeComponentStore의 영어 출력을 해석합니다. 회수 가능한 크기는 "Backups and Disabled Features" 줄에서,
    /// 정리 권장 여부는 "Component Store Cleanup Recommended" 줄에서 읽습니다.
    /// 종료 코드가 0이 아니거나 두 줄이 없으면 실패입니다.
    /// </summary>
    public static DismAnalysisResult ParseAnalysisOutput(string output, int exitCode)
    {
        Match size = ReclaimableRegex.Match(output);
        Match recommended = RecommendedRegex.Match(output);
        // If either line is missing or the exit code is nonzero, the result is a failure. The raw
        // output is kept for display.
        if (exitCode != 0 || !size.Success || !recommended.Success)
        {
            return new DismAnalysisResult(false, 0, false, output);
        }

        // InvariantCulture makes "1.50" parse the same way whatever the user's decimal separator
        // is.
        double value = double.Parse(size.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture);
        // The unit's first letter gives the power of 1024; B is 0 and G is 3. For example, 1.50 GB
        // gives 1.5 × 1073741824 = 1610612736 bytes.
        int power = "BKMGT".IndexOf(char.ToUpperInvariant(size.Groups[2].Value[0]));
        return new DismAnalysisResult(
            true,
            (long)(value * Math.Pow(1024, power)),
            recommended.Groups[1].Value.Equals("Yes", StringComparison.OrdinalIgnoreCase),
            output);
    }

    /// <summary>
    /// 만료된 업데이트 백업을 정리합니다 (dism /StartComponentCleanup).
    /// 결과는 예외가 아닌 성공 여부와 사용자에게 보여 줄 메시지로 전달합니다.
    /// </summary>
    public static async Task<(bool Success, string Message)> StartComponentCleanupAsync(CancellationToken ct = default)
    {
        var (exitCode, output) = await RunDismAsync("/StartComponentCleanup", ct);
        if (exitCode == 0)
        {
            return (true, "Windows 업데이트 구성 요소 정리를 마쳤습니다.");
        }

        int error = output.IndexOf("Error:", StringComparison.OrdinalIgnoreCase);
        // The detail runs from "Error:" to the end of the output. Without that marker, only the
        // last non-empty line is used.
        string detail = error >= 0 ? output[error..].Trim() : output.Trim().Split('\n')[^1].Trim();
        return (false, $"Windows 업데이트 구성 요소 정리에 실패했습니다 (종료 코드 {exitCode}).\n{detail}");
    }

    /// <summary>
    /// dism.exe /Online /Cleanup-Image를 창 없이 실행하고 종료 코드와 출력을 돌려줍니다.
    /// 실행하지 못하면 종료 코드 -1과 그 까닭을 돌려줍니다.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunDismAsync(string operation, CancellationToken ct)
    {
        if (!OperatingSystem.IsWindows())
        {
            return (-1, "DISM은 Windows에서만 실행할 수 있습니다.");
        }

        // /English keeps the output wording fixed so the regexes match on any display language.
        // Both streams are redirected to capture the text.
        var psi = new ProcessStartInfo
        {
            FileName = "dism.exe",
            Arguments = $"/Online /Cleanup-Image {operation} /English",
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
                return (-1, "DISM 프로세스를 시작하지 못했습니다.");
            }

            // Both streams are read before waiting. This stops a full pipe buffer from blocking
            // dism.exe while this code waits for it to exit.
            Task<string> stdout = proc.StandardOutput.ReadToEndAsync(ct);
            Task<string> stderr = proc.StandardError.ReadToEndAsync(ct);
            try
            {
                await proc.WaitForExitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // 취소하면 dism.exe와 그 하위 프로세스도 멈춥니다. 그대로 두면 저장소를 계속 고칩니다
                proc.Kill(entireProcessTree: true);
                // The cancellation is rethrown to the caller. The outer filter lets it pass
                // instead of turning it into exit code -1.
                throw;
            }

            // The returned text is stdout followed by stderr.
            return (proc.ExitCode, await stdout + await stderr);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (-1, $"DISM을 실행하지 못했습니다: {ex.Message}");
        }
    }
}
