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
    /// <summary>
    /// Delegates to AppOccupiedFile.FormatSize so disk sizes display the same way as other sizes.
    /// </summary>
    public static string FormatSize(long bytes) => AppOccupiedFile.FormatSize(bytes);
}
