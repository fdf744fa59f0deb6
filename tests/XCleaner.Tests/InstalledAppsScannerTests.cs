using XCleaner.Core;

namespace XCleaner.Tests;

public sealed class InstalledAppsScannerTests
{
    [Fact]
    public void MeasureReadsInstallFolder()
    {
        string root = Path.Combine(Path.GetTempPath(), "xcleaner-apps-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "logs"));
            File.WriteAllBytes(Path.Combine(root, "app.exe"), new byte[300]);
            File.WriteAllBytes(Path.Combine(root, "core.dll"), new byte[200]);
            File.WriteAllBytes(Path.Combine(root, "data.bin"), new byte[1000]);
            File.WriteAllBytes(Path.Combine(root, "logs", "old.log"), new byte[60]);
            for (int i = 0; i < 50; i++)
            {
                File.WriteAllBytes(Path.Combine(root, $"note{i}.txt"), new byte[1]);
            }
            var app = new InstalledAppInfo
            {
                InstallLocation = root,
                EstimatedSizeBytes = 999,
                UninstallString = $"\"{Path.Combine(root, "app.exe")}\" /uninstall"
            };

            InstalledAppsScanner.Measure(app);

            Assert.Equal([root], app.OccupiedFolders);
            Assert.Equal(1610, app.TotalSizeBytes);
            Assert.Equal(54, app.FileCount);
            Assert.False(app.IsSizeEstimated);
            Assert.Equal(1110, app.DeletableSizeBytes); // .exe와 .dll을 뺀 크기
            Assert.Equal(50, app.TopFiles.Count);
            Assert.Equal(["data.bin", "app.exe", "core.dll", Path.Combine("logs", "old.log")],
                app.TopFiles.Take(4).Select(f => f.RelativePath));
            Assert.Equal(1000, app.TopFiles[0].SizeBytes);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Theory]
    [InlineData(4096L, true)]
    [InlineData(0L, false)]
    public void MissingFolderFallsBackToRegistryEstimate(long estimated, bool isEstimated)
    {
        var app = new InstalledAppInfo
        {
            InstallLocation = Path.Combine(Path.GetTempPath(), "xcleaner-missing-" + Guid.NewGuid().ToString("N")),
            EstimatedSizeBytes = estimated
        };

        InstalledAppsScanner.Measure(app);

        Assert.Empty(app.OccupiedFolders);
        Assert.Equal(estimated, app.TotalSizeBytes);
        Assert.Equal(isEstimated, app.IsSizeEstimated);
        Assert.Equal(0, app.FileCount);
    }
}
