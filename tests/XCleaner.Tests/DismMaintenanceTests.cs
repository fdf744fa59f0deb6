/*
 * Feeds ParseAnalysisOutput sample DISM console text. It checks that success needs both a zero
 * exit code and the component-store analysis lines. On success, the reclaimable bytes and the
 * cleanup recommendation are read from those lines and the raw output is kept. On failure, both
 * values stay at their defaults.
 */
using XCleaner.Core;

namespace XCleaner.Tests;

public sealed class DismMaintenanceTests
{
    /// <summary>
    /// This output has an error and no component-store section, and is paired with exit code 0, so
    /// parsing alone decides the failure.
    /// </summary>
    private const string ElevationError =
        "Deployment Image Servicing and Management tool\r\nVersion: 10.0.22621.1\r\n\r\n" +
        "Error: 740\r\n\r\nElevated permissions are required to run DISM.\r\n" +
        "Use an elevated command prompt to complete these tasks.\r\n";

    /// <summary>
    /// Only the Backups and Disabled Features size and the Cleanup Recommended answer vary. The
    /// other sizes stay fixed, so the test can show which line supplies the reclaimable figure.
    /// </summary>
    private static string Analysis(string reclaimable, string recommended) =>
        "Deployment Image Servicing and Management tool\r\nVersion: 10.0.22621.1\r\n\r\n" +
        "Image Version: 10.0.22621.2428\r\n\r\n[===========================100.0%==========================]\r\n\r\n" +
        "Component Store (WinSxS) information:\r\n\r\n" +
        "Windows Explorer Reported Size of Component Store : 8.11 GB\r\n\r\n" +
        "Actual Size of Component Store : 7.88 GB\r\n\r\n" +
        "    Shared with Windows : 5.45 GB\r\n" +
        $"    Backups and Disabled Features : {reclaimable}\r\n" +
        "    Cache and Temporary Data : 313.25 MB\r\n\r\n" +
        "Date of Last Cleanup : 2024-03-01 10:12:44\r\n\r\n" +
        "Number of Reclaimable Packages : 3\r\n" +
        $"Component Store Cleanup Recommended : {recommended}\r\n\r\n" +
        "The operation completed successfully.\r\n";

    [Fact]
    public void AnalysisOutputGivesReclaimableBytesAndRecommendation()
    {
        string output = Analysis("1.50 GB", "Yes");

        var result = DismMaintenance.ParseAnalysisOutput(output, 0);

        Assert.True(result.Success);
        // 1.50 GB is read in binary units: 1.5 × 1024³ = 1,610,612,736, taken from the Backups and
        // Disabled Features line.
        Assert.Equal(1610612736L, result.ReclaimableBytes);
        Assert.True(result.CleanupRecommended);
        Assert.Equal(output, result.RawOutput);
    }

    /// <summary>
    /// Exit code 87 fails the run even though the analysis lines parse. A failed result reports
    /// zero bytes and no recommendation.
    /// </summary>
    [Theory]
    [InlineData(false, 0)]   // 분석 줄이 없는 출력
    [InlineData(true, 87)]   // 분석 줄이 있어도 종료 코드가 실패
    public void FailedRunIsNotSuccess(bool withAnalysis, int exitCode)
    {
        string output = withAnalysis ? Analysis("1.50 GB", "Yes") : ElevationError;

        var result = DismMaintenance.ParseAnalysisOutput(output, exitCode);

        Assert.False(result.Success);
        Assert.Equal(0, result.ReclaimableBytes);
        Assert.False(result.CleanupRecommended);
    }
}
