using Microsoft.Win32;
using XCleaner.Abstractions;
using XCleaner.Core;

namespace XCleaner.Core;

public sealed record AppOccupiedFile(
    string FilePath,
    string RelativePath,
    long SizeBytes,
    DateTime LastModifiedLocal,
    string Extension)
{
    public string FormattedSize => FormatSize(SizeBytes);

    public static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F2} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F2} KB";
        return $"{bytes} B";
    }
}

public sealed class InstalledAppInfo
{
    public string Id { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string DisplayVersion { get; init; } = string.Empty;
    public string Publisher { get; init; } = string.Empty;
    public string InstallDate { get; init; } = string.Empty;
    public string InstallLocation { get; set; } = string.Empty;
    public long TotalSizeBytes { get; set; }
    public int FileCount { get; set; }
    public long EstimatedSizeBytes { get; init; }
    public bool IsSizeEstimated { get; set; }
    public bool HasExplicitInstallLocation { get; init; }

    public long DeletableSizeBytes { get; set; }
    public string FormattedDeletableSize => AppOccupiedFile.FormatSize(DeletableSizeBytes);

    public bool HasOfficialUninstaller => !string.IsNullOrWhiteSpace(UninstallString) || !string.IsNullOrWhiteSpace(QuietUninstallString);
    public string UninstallString { get; init; } = string.Empty;
    public string QuietUninstallString { get; init; } = string.Empty;
    public string DisplayIcon { get; init; } = string.Empty;

    public IReadOnlyList<string> OccupiedFolders { get; set; } = Array.Empty<string>();
    public IReadOnlyList<AppOccupiedFile> TopFiles { get; set; } = Array.Empty<AppOccupiedFile>();

    public bool IsSizeUnknown => TotalSizeBytes == 0 && OccupiedFolders.Count == 0;

    public string FormattedTotalSize
    {
        get
        {
            if (IsSizeUnknown) return "알 수 없음";
            return IsSizeEstimated
                ? $"{AppOccupiedFile.FormatSize(TotalSizeBytes)} (추정)"
                : AppOccupiedFile.FormatSize(TotalSizeBytes);
        }
    }
}
