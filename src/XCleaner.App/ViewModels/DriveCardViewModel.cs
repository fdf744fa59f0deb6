using System;
using System.IO;
using System.Windows.Media;
using XCleaner.Core;

namespace XCleaner.App.ViewModels;

/// <summary>
/// 디스크 카드 UI를 위한 ViewModel입니다.
/// 디스크 실시간 용량 및 사용률 비율(색상 포함) 파싱을 담당합니다.
/// </summary>
public sealed class DriveCardViewModel : ViewModelBase
{
    private readonly DriveInfo _driveInfo;
    private bool _isSelected;
    private long _totalBytes;
    /// <summary>
    /// These stay 0 until the drive reports ready. A zero total makes both percentages 0.0.
    /// </summary>
    private long _freeBytes;

    public DriveCardViewModel(DriveInfo driveInfo, bool isSelected = false)
    {
        _driveInfo = driveInfo;
        _isSelected = isSelected;

        RootDirectory = driveInfo.RootDirectory.FullName;
        // "C:\" becomes "C:".
        DriveLetter = RootDirectory.TrimEnd('\\');
        
        RefreshMetrics();
    }

    // ---- VHDX 비율 및 반환량 바인딩 속성 ----
    private bool _isVirtualDisk;
    private string? _vhdxPath;
    private long _vhdxSizeBytes;
    private long _reclaimableBytes;

    public bool IsVirtualDisk
    {
        get => _isVirtualDisk;
        private set => SetField(ref _isVirtualDisk, value);
    }

    public string? VhdxPath
    {
        get => _vhdxPath;
        private set => SetField(ref _vhdxPath, value);
    }

    public long VhdxSizeBytes
    {
        get => _vhdxSizeBytes;
        private set => SetField(ref _vhdxSizeBytes, value);
    }

    public long ReclaimableBytes
    {
        get => _reclaimableBytes;
        private set => SetField(ref _reclaimableBytes, value);
    }

    private bool _isBitLockerProtected;

    public bool IsBitLockerProtected
    {
        get => _isBitLockerProtected;
        set => SetField(ref _isBitLockerProtected, value);
    }

    public string FormattedReclaimableSize => FormatSize(ReclaimableBytes);

    /// <summary>
    /// The value must be strictly more than 1 GiB (1,073,741,824 bytes), so exactly 1 GiB of
    /// reclaimable space is not flagged.
    /// </summary>
    public bool HasReclaimableSpace => IsVirtualDisk && ReclaimableBytes > 1024L * 1024 * 1024; // 1GB 초과 회수 가능

    /// <summary>
    /// VHDX 가상 디스크 정보를 반영하고 회수 가능 용량 상태를 동기화합니다.
    /// </summary>
    public void UpdateVirtualDiskInfo(VirtualDiskInfo? info)
    {
        if (info != null)
        {
            IsVirtualDisk = true;
            VhdxPath = info.VhdxPath;
            // Reclaimable space is the VHDX file size minus UsedBytes, floored at 0. For example,
            // a 100 GB file with 60 GB used gives 40 GB. It relies on the metrics read most
            // recently.
            VhdxSizeBytes = info.VhdxSizeBytes;
            // 가상 디스크 파일 크기에서 실제 사용 용량을 제하면 회수 가능한 용량이 도출됨
            ReclaimableBytes = Math.Max(0, info.VhdxSizeBytes - UsedBytes);
        }
        else
        {
            IsVirtualDisk = false;
            VhdxPath = null;
            VhdxSizeBytes = 0;
            ReclaimableBytes = 0;
        }

        // These properties are computed and have no setter, so their change must be raised here by
        // hand.
        OnPropertyChanged(nameof(FormattedReclaimableSize));
        OnPropertyChanged(nameof(HasReclaimableSpace));
    }

    /// <summary>
    /// 루트 드라이브 경로 (예: C:\)
    /// </summary>
    public string RootDirectory { get; }

    /// <summary>
    /// 드라이브 알파벳 (예: C:)
    /// </summary>
    public string DriveLetter { get; }

    /// <summary>
    /// 드라이브 볼륨 레이블 (이름)
    /// </summary>
    public string VolumeLabel
    {
        get
        {
            try
            {
                // Reading the label can throw, for example on a drive that is not ready. A failure
                // and a blank label both show "로컬 디스크".
                var label = _driveInfo.VolumeLabel;
                return string.IsNullOrWhiteSpace(label) ? "로컬 디스크" : label;
            }
            catch
            {
                return "로컬 디스크";
            }
        }
    }

    /// <summary>
    /// 디스크 콤보박스 표시 텍스트 (예: C: [로컬 디스크])
    /// </summary>
    public string DisplayName => $"{DriveLetter} [{VolumeLabel}]";

    /// <summary>
    /// 체크박스 또는 리스트 선택 여부
    /// </summary>
    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    /// <summary>
    /// 총 용량 (바이트)
    /// </summary>
    public long TotalBytes
    {
        get => _totalBytes;
        private set => SetField(ref _totalBytes, value);
    }

    /// <summary>
    /// 여유 용량 (바이트)
    /// </summary>
    public long FreeBytes
    {
        get => _freeBytes;
        private set => SetField(ref _freeBytes, value);
    }

    /// <summary>
    /// 사용 중인 용량 (바이트)
    /// </summary>
    public long UsedBytes => Math.Max(0, TotalBytes - FreeBytes);

    /// <summary>
    /// 사용률 퍼센티지 (0.0 ~ 100.0)
    /// </summary>
    public double UsagePercentage => TotalBytes > 0 ? Math.Round((double)UsedBytes / TotalBytes * 100.0, 1) : 0.0;

    /// <summary>
    /// 남은 용량 퍼센티지 (0.0 ~ 100.0)
    /// </summary>
    public double FreePercentage => TotalBytes > 0 ? Math.Round((double)FreeBytes / TotalBytes * 100.0, 1) : 0.0;

    public string FormattedTotalSize => FormatSize(TotalBytes);
    public string FormattedUsedSize => FormatSize(UsedBytes);
    public string FormattedFreeSize => FormatSize(FreeBytes);
    public string FormattedUsageRatio => $"{FormattedUsedSize} / {FormattedTotalSize}";
    public string FormattedPercentageText => $"{UsagePercentage:0.0}%";
    public string FormattedFreeDetail => $"여유: {FormattedFreeSize}";

    /// <summary>
    /// 디스크 점유 상태에 따른 색상 라벨 테마
    /// </summary>
    public string UsageStatusText
    {
        get
        {
            // The thresholds 90, 80 and 65 are repeated in UsageBrush and BadgeBackgroundBrush, so
            // change all three together.
            double usage = UsagePercentage;
            if (usage >= 90.0) return "위험";
            if (usage >= 80.0) return "주의";
            if (usage >= 65.0) return "보통";
            return "여유";
        }
    }

    /// <summary>
    /// 점유율 퍼센트 바 프로그래스 색상
    /// </summary>
    public SolidColorBrush UsageBrush
    {
        get
        {
            double usage = UsagePercentage;
            string color;
            if (usage >= 90.0)
            {
                color = "#EF4444"; // Danger
            }
            else if (usage >= 80.0)
            {
                color = "#F97316"; // Warning
            }
            else if (usage >= 65.0)
            {
                color = "#EAB308"; // Caution
            }
            else
            {
                color = "#10B981"; // Success
            }

            // A new brush is parsed from the hex text on every read.
            return (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        }
    }

    /// <summary>
    /// 뱃지 배경 투명 색상
    /// </summary>
    public SolidColorBrush BadgeBackgroundBrush
    {
        get
        {
            double usage = UsagePercentage;
            string color;
            if (usage >= 90.0)
            {
                // The leading 33 is the alpha byte: 0x33 = 51 of 255, about 20%. The hues are the
                // same as in UsageBrush.
                color = "#33EF4444";
            }
            else if (usage >= 80.0)
            {
                color = "#33F97316";
            }
            else if (usage >= 65.0)
            {
                color = "#33EAB308";
            }
            else
            {
                color = "#3310B981";
            }

            // 20% 반투명
            return (SolidColorBrush)new BrushConverter().ConvertFromString(color)!;
        }
    }

    /// <summary>
    /// 실시간 용량 지표 재검색 및 속성 동기화
    /// </summary>
    public void Refresh()
    {
        // Metrics are refreshed first because the reclaimable figure below subtracts the new
        // UsedBytes.
        RefreshMetrics();

        // ---- VHDX 파일 자체 크기 재측정 ----
        if (IsVirtualDisk && !string.IsNullOrWhiteSpace(VhdxPath) && System.IO.File.Exists(VhdxPath))
        {
            try
            {
                VhdxSizeBytes = new FileInfo(VhdxPath).Length;
                // 가상 디스크 파일 크기에서 실제 사용 용량을 제하면 회수 가능한 용량이 산출됩니다.
                ReclaimableBytes = Math.Max(0, VhdxSizeBytes - UsedBytes);
                OnPropertyChanged(nameof(FormattedReclaimableSize));
                OnPropertyChanged(nameof(HasReclaimableSpace));
            }
            catch { /* 무시 */ }
        }

        // TotalBytes and FreeBytes raise their own change through SetField. Every derived property
        // is listed here by hand, so a new computed property must be added to this list.
        OnPropertyChanged(nameof(VolumeLabel));
        OnPropertyChanged(nameof(DisplayName));
        OnPropertyChanged(nameof(UsedBytes));
        OnPropertyChanged(nameof(UsagePercentage));
        OnPropertyChanged(nameof(FreePercentage));
        OnPropertyChanged(nameof(FormattedTotalSize));
        OnPropertyChanged(nameof(FormattedUsedSize));
        OnPropertyChanged(nameof(FormattedFreeSize));
        OnPropertyChanged(nameof(FormattedUsageRatio));
        OnPropertyChanged(nameof(FormattedPercentageText));
        OnPropertyChanged(nameof(FormattedFreeDetail));
        OnPropertyChanged(nameof(UsageStatusText));
        OnPropertyChanged(nameof(UsageBrush));
        OnPropertyChanged(nameof(BadgeBackgroundBrush));
    }

    private void RefreshMetrics()
    {
        try
        {
            // When the drive is not ready, the previous values stay; only an exception resets them
            // to 0.
            if (_driveInfo.IsReady)
            {
                TotalBytes = _driveInfo.TotalSize;
                FreeBytes = _driveInfo.AvailableFreeSpace;
            }
        }
        catch
        {
            TotalBytes = 0;
            FreeBytes = 0;
        }
    }

    /// <summary>
    /// This divides by 1024 until the value is below 1024. For example, 1,572,864 bytes gives "1.5
    /// MB". Negative input shows "0 B".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 0) return "0 B";

        string[] sizes = { "B", "KB", "MB", "GB", "TB", "PB" };
        double len = bytes;
        int order = 0;
        // The order < Length - 1 check caps the unit at PB, so the index never passes the end of
        // the array.
        while (len >= 1024 && order < sizes.Length - 1)
        {
            order++;
            len /= 1024;
        }
        return $"{len:0.##} {sizes[order]}";
    }
}
