using System.Runtime.InteropServices;
using Microsoft.VisualBasic.FileIO;

namespace XCleaner.Core;

/// <summary>
/// Windows 셸의 휴지통을 다룹니다 (SHQueryRecycleBin / SHEmptyRecycleBin, 휴지통으로 보내기).
/// Windows에서만 동작하며, 다른 시스템에서는 휴지통이 없는 것으로 답합니다.
/// </summary>
public static class RecycleBinHelper
{
    /// <summary>
    /// Together these three flags empty the bin with no confirmation, no progress window and no
    /// sound.
    /// </summary>
    private const uint SHERB_NOCONFIRMATION = 0x1;
    private const uint SHERB_NOPROGRESSUI = 0x2;
    private const uint SHERB_NOSOUND = 0x4;
    /// <summary>
    /// Empty counts this HRESULT as success, so emptying an already-empty bin is not reported as an
    /// error.
    /// </summary>
    private const int E_UNEXPECTED = unchecked((int)0x8000FFFF);

    /// <summary>이 시스템에 셸 휴지통이 있는지 여부입니다.</summary>
    public static bool IsAvailable => OperatingSystem.IsWindows();

    /// <summary>드라이브(예: "C:\")의 휴지통 크기와 항목 수를 묻습니다. 드라이브가 비어 있으면 모든 드라이브입니다.</summary>
    public static bool TryQuery(string? drive, out long bytes, out long count)
    {
        bytes = 0;
        count = 0;
        if (!IsAvailable)
        {
            return false;
        }

        // cbSize must hold the struct size before the call.
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        // A blank drive is passed as null, which queries all drives. On a nonzero HRESULT both
        // outputs stay 0.
        if (SHQueryRecycleBin(string.IsNullOrWhiteSpace(drive) ? null : drive, ref info) != 0)
        {
            return false;
        }

        bytes = info.i64Size;
        count = info.i64NumItems;
        return true;
    }

    /// <summary>드라이브의 휴지통을 확인 창 없이 비웁니다. 이미 비어 있으면 성공입니다.</summary>
    public static (bool Success, string? Error) Empty(string? drive)
    {
        if (!IsAvailable)
        {
            return (false, "이 시스템에서는 휴지통을 사용할 수 없습니다.");
        }

        int hr = SHEmptyRecycleBin(IntPtr.Zero, string.IsNullOrWhiteSpace(drive) ? null : drive,
            SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
        return hr == 0 || hr == E_UNEXPECTED
            ? (true, null)
            : (false, $"휴지통을 비우지 못했습니다 (0x{hr:X8}).");
    }

    /// <summary>파일이나 폴더를 휴지통으로 보냅니다. 실패하면 예외를 던집니다.</summary>
    public static void SendToRecycleBin(string path)
    {
        // Any path that is not an existing directory goes to DeleteFile, which throws if it is not
        // a file either.
        if (Directory.Exists(path))
        {
            // ThrowException turns a cancel in the error dialog into an exception instead of a
            // silent return.
            FileSystem.DeleteDirectory(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
        }
        else
        {
            FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin, UICancelOption.ThrowException);
        }
    }

    /// <summary>
    /// Sequential layout keeps the native field order that the shell fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, uint dwFlags);
}
