/*
 * Tests the pure helpers of VirtualDiskMaintenance. It checks progress-line parsing for diskpart
 * and SDelete output, and the shrink target computed from a minimum and a current size in bytes.
 */
using XCleaner.Core;

namespace XCleaner.Tests.Core;

public sealed class VirtualDiskMaintenanceTests
{
    [Theory]
    [InlineData("diskpart", "  50 percent completed", true, 50)]
    [InlineData("diskpart", "DiskPart successfully compacted the virtual disk file.", false, 0)]
    [InlineData("diskpart", "", false, 0)]
    [InlineData("sdelete", "45% (102.45 MB/s)", true, 45)]
    [InlineData("sdelete", "SDelete v2.05 - Secure file delete", false, 0)]
    public void TryParseProgress_ReadsThePercentage(string tool, string line, bool parsed, double expected)
    {
        // percentage is declared by the first call's out variable and reused by the second, so
        // either branch fills the same local.
        var ok = tool == "diskpart"
            ? VirtualDiskMaintenance.TryParseDiskpartProgress(line, out var percentage)
            : VirtualDiskMaintenance.TryParseSDeleteProgress(line, out percentage);

        Assert.Equal((parsed, expected), (ok, percentage));
    }

    /// <summary>
    /// For a 10 GiB minimum, the 5 GiB buffer is larger, giving 15. For 200 GiB, 5 % is 10 GiB,
    /// giving 210. For 99 GiB, 99+5 would pass the 100 GiB current size, so the result is capped at
    /// 100.
    /// </summary>
    [Theory]
    [InlineData(10, 100, 15)] // buffer: 5 GiB
    [InlineData(200, 1000, 210)] // buffer: 5 % of the minimum
    [InlineData(99, 100, 100)] // target would pass the current size
    [InlineData(100, 100, 100)]
    public void CalculateShrinkTargetSize_AddsBufferToMinimum(long minGiB, long currentGiB, long expectedGiB)
    {
        // Sizes are given in GiB and scaled to bytes here, because the method works in bytes.
        const long GiB = 1L << 30;

        Assert.Equal(expectedGiB * GiB, VirtualDiskMaintenance.CalculateShrinkTargetSize(minGiB * GiB, currentGiB * GiB));
    }
}
