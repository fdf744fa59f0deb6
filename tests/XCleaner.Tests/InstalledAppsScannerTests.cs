/*
 * Checks that Measure fills an InstalledAppInfo from its install folder when the folder exists,
 * and from the registry size estimate when it does not. It also checks the file count, the
 * deletable size and the ordered list of largest files.
 */
using XCleaner.Core;
using XCleaner.Tests.Core;

namespace XCleaner.Tests;

public sealed class InstalledAppsScannerTests
{
    [Fact]
    public void MeasureReadsInstallFolder()
    {
        using var install = new TempDir();
        string root = install.Root;
        install.Write("app.exe", 300);
        install.Write("core.dll", 200);
        install.Write("data.bin", 1000);
        install.Write(Path.Combine("logs", "old.log"), 60);
        // Fifty one-byte notes bring the count to 54 files and the total to 1610
        // (300+200+1000+60+50).
        for (int i = 0; i < 50; i++)
        {
            install.Write($"note{i}.txt", 1);
        }
        var app = new InstalledAppInfo
        {
            InstallLocation = root,
            EstimatedSizeBytes = 999,
            UninstallString = $"\"{Path.Combine(root, "app.exe")}\" /uninstall"
        };

        // The measured 1610 replaces EstimatedSizeBytes of 999, so IsSizeEstimated stays false.
        InstalledAppsScanner.Measure(app);

        Assert.Equal([root], app.OccupiedFolders);
        Assert.Equal(1610, app.TotalSizeBytes);
        Assert.Equal(54, app.FileCount);
        Assert.False(app.IsSizeEstimated);
        Assert.Equal(1110, app.DeletableSizeBytes); // .exe와 .dll을 뺀 크기
        // With 54 files, TopFiles holds 50, largest first: data.bin 1000, app.exe 300, core.dll
        // 200, old.log 60, then one-byte notes.
        Assert.Equal(50, app.TopFiles.Count);
        Assert.Equal(["data.bin", "app.exe", "core.dll", Path.Combine("logs", "old.log")],
            app.TopFiles.Take(4).Select(f => f.RelativePath));
        Assert.Equal(1000, app.TopFiles[0].SizeBytes);
    }

    [Fact]
    public void MissingFolderFallsBackToRegistryEstimate()
    {
        var app = new InstalledAppInfo
        {
            InstallLocation = Path.Combine(Path.GetTempPath(), "xcleaner-missing-" + Guid.NewGuid().ToString("N")),
            EstimatedSizeBytes = 4096
        };

        // With no folder, OccupiedFolders is empty, TotalSizeBytes takes the 4096 estimate,
        // IsSizeEstimated is set and the count is 0.
        InstalledAppsScanner.Measure(app);

        Assert.Empty(app.OccupiedFolders);
        Assert.Equal(4096, app.TotalSizeBytes);
        Assert.True(app.IsSizeEstimated);
        Assert.Equal(0, app.FileCount);
    }
}
