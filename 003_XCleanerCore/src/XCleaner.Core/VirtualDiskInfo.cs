namespace XCleaner.Core;

/// <summary>
/// 마운트된 가상 디스크(.vhdx) 하나의 정보입니다. <see cref="VirtualDiskMaintenance.DetectVirtualDisks"/>가 채웁니다.
/// </summary>
public sealed record VirtualDiskInfo(
    string DriveLetter,
    string VhdxPath,
    long VhdxSizeBytes,
    long FreeBytes,
    long UsedBytes)
{
    public static string FormatSize(long bytes)
    {
        if (bytes <= 0) return "0 B";
        if (bytes >= 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
        if (bytes >= 1024L * 1024) return $"{bytes / (1024.0 * 1024):F2} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F2} KB";
        return $"{bytes} B";
    }
}
