/*
 * Manages virtual disk (VHDX) drives with a one-click sequence that frees space inside the
 * selected drive's VHDX, plus separate dismount, compact and mount actions. Each action reports
 * progress through StatusText and returns a success flag with error text instead of throwing. Once
 * work has started, each action refreshes drives and ends its operation in a finally block.
 * DismountedVhdxPaths tracks disks this code detached: paths are added on dismount or on a failed
 * remount and removed on a successful mount, so those disks can be compacted or reattached later.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading.Tasks;
using XCleaner.Core;

namespace XCleaner.App.ViewModels;

/// <summary>
/// VHDX 가상 디스크: 원클릭 공간 회수, 분리(언마운트), 분리된 디스크의 압축과 다시 연결(마운트)을 담당합니다.
/// 확인과 결과 안내는 창이 하고, 여기서는 진행 상황을 상태 표시줄에 알립니다.
/// </summary>
public sealed partial class MainViewModel
{
    /// <summary>
    /// This text is shared by both card-based actions when the card has no VHDX path.
    /// </summary>
    private const string UnknownVhdxPathMessage = "가상 디스크 파일 경로를 알 수 없습니다.";

    /// <summary>
    /// 선택한 드라이브가 가상 디스크이고 회수할 공간(1GB 초과)이 있을 때 원클릭 회수를 허용합니다.
    /// </summary>
    public bool CanCompactSelectedVhdx => CanOperate && SelectedDriveCard is { HasReclaimableSpace: true };

    /// <summary>
    /// Dismount needs only a virtual-disk card; compaction also needs the card to report
    /// reclaimable space.
    /// </summary>
    public bool CanDismountSelectedVhdx => CanOperate && SelectedDriveCard is { IsVirtualDisk: true };

    /// <summary>
    /// 이 앱에서 분리한 VHDX 파일 경로 (상단 패널에서 압축하거나 다시 마운트)
    /// </summary>
    public ObservableCollection<string> DismountedVhdxPaths { get; } = new();

    /// <summary>
    /// Both Can properties are computed, so they are re-raised here on every operation-count or
    /// card change to keep buttons in step.
    /// </summary>
    partial void OnOperationStateChanged()
    {
        OnPropertyChanged(nameof(CanCompactSelectedVhdx));
        OnPropertyChanged(nameof(CanDismountSelectedVhdx));
    }

    /// <summary>
    /// 확인 창이 안내한 순서대로 공간을 회수합니다: 볼륨 축소 → 1. TRIM → 2. 분리 → 3. diskpart 압축 → 4. 재마운트 → 볼륨 확장.
    /// 볼륨을 축소한 뒤에는 중간 단계가 실패해도 다시 연결하고 원래 크기로 확장합니다.
    /// </summary>
    public async Task<(bool Success, long FreedBytes, string? Error)> OneClickCompactVhdxAsync(DriveCardViewModel card)
    {
        string? vhdxPath = card.VhdxPath;
        string drive = card.DriveLetter;
        // A missing path ends the call before BeginOperation, so no state changes and no drive
        // refresh runs.
        if (string.IsNullOrWhiteSpace(vhdxPath))
        {
            return (false, 0, UnknownVhdxPathMessage);
        }

        // The host drive safety check also runs before BeginOperation, so a refusal returns its
        // warning without touching operation state.
        var (isSafe, _, warning) = VirtualDiskMaintenance.CheckHostDriveSafety(vhdxPath);
        if (!isSafe)
        {
            return (false, 0, warning);
        }

        BeginOperation();
        try
        {
            // The lock check runs inside try, so even this early return refreshes drives and ends
            // the operation.
            if (await VirtualDiskMaintenance.IsBitLockerLockedAsync(drive))
            {
                return (false, 0, $"{drive} 드라이브가 BitLocker로 잠겨 있습니다. 잠금을 해제한 뒤 다시 시도해 주세요.");
            }

            // One status reporter is shared by the shrink and compact steps so that their progress
            // texts land in the status bar.
            var status = new Progress<string>(s => StatusText = s);
            // If shrinking fails, the method returns before trim, dismount or extend are
            // attempted.
            var shrink = await VirtualDiskMaintenance.ShrinkVolumeForCompactAsync(drive, null, status);
            if (!shrink.Success)
            {
                return (false, 0, shrink.ErrorMessage);
            }

            // The error text accumulates messages from later steps; it stays null only when every
            // step succeeds.
            string? error = null;
            long freedBytes = 0;

            StatusText = $"{drive} 볼륨 TRIM 최적화 중...";
            var trim = await VirtualDiskMaintenance.OptimizeVolumeAsync(drive);
            if (!trim.Success)
            {
                error = "TRIM 최적화 실패: " + trim.ErrorMessage;
            }
            else
            {
                StatusText = $"{drive} 가상 디스크 분리 중...";
                var dismount = await VirtualDiskMaintenance.DismountVirtualDiskAsync(vhdxPath);
                if (!dismount.Success)
                {
                    error = "가상 디스크 분리 실패: " + dismount.ErrorMessage;
                }
                else
                {
                    // A compact error does not stop the remount. SavedBytes is taken whatever the
                    // outcome.
                    var compact = await VirtualDiskMaintenance.CompactVirtualDiskAsync(vhdxPath, null, status);
                    freedBytes = compact.SavedBytes;
                    error = compact.ErrorMessage;

                    StatusText = $"{Path.GetFileName(vhdxPath)} 다시 마운트 중...";
                    var mount = await VirtualDiskMaintenance.MountVirtualDiskAsync(vhdxPath);
                    if (!mount.Success)
                    {
                        // 분리된 채로 남은 디스크는 상단 패널에서 다시 마운트할 수 있게 둡니다.
                        DismountedVhdxPaths.Add(vhdxPath);
                        StatusText = "VHDX 다시 마운트 실패";
                        // A failed remount returns at once, skipping the volume extend, and
                        // reports freedBytes from the compact step.
                        return (false, freedBytes, AddLine(error,
                            $"가상 디스크를 다시 마운트하지 못했습니다: {mount.ErrorMessage}\n상단 목록에서 다시 마운트해 주세요."));
                    }
                }
            }

            // The extend also runs when trim or dismount failed, since the volume was already
            // shrunk before those steps.
            StatusText = $"{drive} 볼륨을 원래 크기로 확장하는 중...";
            var extend = await VirtualDiskMaintenance.ExtendVolumeAsync(drive);
            if (!extend.Success)
            {
                error = AddLine(error, "볼륨을 원래 크기로 확장하지 못했습니다: " + extend.ErrorMessage);
            }
            else if (card.IsBitLockerProtected && await VirtualDiskMaintenance.IsBitLockerLockedAsync(drive))
            {
                error = AddLine(error,
                    $"다시 마운트한 {drive} 드라이브가 BitLocker로 잠겨 있어 볼륨을 확장하지 못했습니다. 잠금을 해제한 뒤 볼륨 크기를 확인해 주세요.");
            }

            StatusText = error is null ? $"VHDX 공간 회수 완료: {FormatSize(freedBytes)}" : "VHDX 공간 회수 실패";
            // Success means no step produced error text. FreedBytes can be non-zero even when a
            // later step failed.
            return (error is null, freedBytes, error);
        }
        finally
        {
            // The drive refresh runs on every exit from the try, including the early returns for
            // BitLocker and shrink failures.
            RefreshDrives();
            EndOperation();
        }

        // 앞 단계의 오류 문구가 있으면 그 아래 줄에 덧붙입니다
        static string AddLine(string? error, string line) => error is null ? line : error + "\n" + line;
    }

    public async Task<(bool Success, string? Error)> DismountVhdxAsync(DriveCardViewModel card)
    {
        string? vhdxPath = card.VhdxPath;
        if (string.IsNullOrWhiteSpace(vhdxPath))
        {
            return (false, UnknownVhdxPathMessage);
        }

        BeginOperation();
        try
        {
            StatusText = $"{card.DriveLetter} 가상 디스크 분리 중...";
            var (success, error) = await VirtualDiskMaintenance.DismountVirtualDiskAsync(vhdxPath);
            // The Contains check keeps the list free of duplicates when the same disk is
            // dismounted twice.
            if (success && !DismountedVhdxPaths.Contains(vhdxPath))
            {
                DismountedVhdxPaths.Add(vhdxPath);
            }

            StatusText = success ? $"{Path.GetFileName(vhdxPath)} 분리 완료" : "VHDX 분리 실패";
            return (success, error);
        }
        finally
        {
            RefreshDrives();
            EndOperation();
        }
    }

    public async Task<(bool Success, long FreedBytes, string? Error)> CompactDismountedVhdxAsync(string vhdxPath)
    {
        // The same host drive safety check as the one-click path runs before any operation starts.
        var (isSafe, _, warning) = VirtualDiskMaintenance.CheckHostDriveSafety(vhdxPath);
        if (!isSafe)
        {
            return (false, 0, warning);
        }

        BeginOperation();
        try
        {
            // The status reporter sends the compact step's progress texts to the status bar.
            var (success, savedBytes, error) = await VirtualDiskMaintenance.CompactVirtualDiskAsync(
                vhdxPath, null, new Progress<string>(s => StatusText = s));
            StatusText = success ? $"{Path.GetFileName(vhdxPath)} 압축 완료: {FormatSize(savedBytes)}" : "VHDX 압축 실패";
            return (success, savedBytes, error);
        }
        finally
        {
            RefreshDrives();
            EndOperation();
        }
    }

    public async Task<(bool Success, string? Error)> MountVhdxAsync(string vhdxPath)
    {
        BeginOperation();
        try
        {
            StatusText = $"{Path.GetFileName(vhdxPath)} 마운트 중...";
            var (success, error) = await VirtualDiskMaintenance.MountVirtualDiskAsync(vhdxPath);
            if (success)
            {
                // A successful mount removes the path from the dismounted list, so the disk no
                // longer shows in the top panel.
                DismountedVhdxPaths.Remove(vhdxPath);
            }

            StatusText = success ? $"{Path.GetFileName(vhdxPath)} 마운트 완료" : "VHDX 마운트 실패";
            return (success, error);
        }
        finally
        {
            RefreshDrives();
            EndOperation();
        }
    }
}
