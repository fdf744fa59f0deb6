/*
 * Runs a program's registered uninstall command with elevation and reports the outcome as a
 * success flag and message instead of throwing. It also builds a deletion plan for leftover files
 * under the program's occupied folders, checking each folder and file against a path guard. The
 * runner relies on ParseCommandLine to split the stored command into an executable and arguments,
 * while building the plan never starts the uninstaller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using XCleaner.Abstractions;

namespace XCleaner.Core;

public static class AppUninstaller
{
    /// <summary>
    /// 공식 제거 관리자를 실행합니다. 결과는 예외가 아닌 튜플로만 전달합니다.
    /// </summary>
    public static async Task<(bool Success, string? Error)> RunOfficialUninstallerAsync(
        InstalledAppInfo app, bool quiet = false, CancellationToken ct = default)
    {
        // The quiet command is used only when quiet mode is requested and that command is not
        // blank; otherwise the normal command is used.
        string command = quiet && !string.IsNullOrWhiteSpace(app.QuietUninstallString)
            ? app.QuietUninstallString
            : app.UninstallString;

        if (string.IsNullOrWhiteSpace(command))
        {
            command = app.UninstallString;
        }

        if (string.IsNullOrWhiteSpace(command))
        {
            return (false, "공식 언인스톨러 명령이 등록되어 있지 않습니다.");
        }

        try
        {
            var (fileName, arguments) = ParseCommandLine(command);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return (false, $"언인스톨러 실행 파일을 파싱할 수 없습니다: {command}");
            }

            // Shell execution is needed for the "runas" verb to trigger an elevation prompt.
            // Declining that prompt makes Process.Start throw, and the general catch below turns
            // that into an error message.
            var psi = new ProcessStartInfo
            {
                FileName = fileName,
                Arguments = arguments,
                UseShellExecute = true,
                Verb = "runas"
            };

            using var process = Process.Start(psi);
            if (process is null)
            {
                return (false, "언인스톨러 프로세스를 시작하지 못했습니다.");
            }

            // A cancelled token ends only this wait, not the uninstaller, which keeps running
            // after the method returns.
            await process.WaitForExitAsync(ct);
            // 3010, 1641: Windows Installer가 다시 시작이 필요하다고 알리는 성공 코드입니다
            if (process.ExitCode is not (0 or 3010 or 1641))
            {
                return (false, $"언인스톨러가 취소되었거나 실패했습니다 (종료 코드 {process.ExitCode}).");
            }

            return (true, null);
        }
        catch (OperationCanceledException)
        {
            return (false, "언인스톨러 실행이 취소되었습니다.");
        }
        catch (Exception ex)
        {
            return (false, $"언인스톨러 실행 중 오류가 발생했습니다: {ex.Message}");
        }
    }

    /// <summary>
    /// 프로그램이 차지하던 폴더의 잔여 파일 중 경로 가드를 통과한 것만 담은 삭제 계획을 만듭니다.
    /// 공식 언인스톨러는 이 계획에 포함하지 않습니다.
    /// </summary>
    public static DeletionPlan CreateResidualDeletionPlan(InstalledAppInfo app,
        IPathGuard pathGuard, bool permanentDelete = false)
    {
        var items = new List<CleanupItem>();

        // Reparse points are skipped so junctions and symbolic links are not followed out of the
        // folder. Entries that cannot be read are skipped silently.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            RecurseSubdirectories = true,
            ReturnSpecialDirectories = false
        };

        foreach (string folder in app.OccupiedFolders)
        {
            if (!Directory.Exists(folder))
            {
                continue;
            }

            // 슬롯 자체가 가드에서 차단되면 하위 파일을 후보로 노출하지 않습니다
            if (pathGuard.Inspect(folder, allowUserData: false, allowProgramFilesMedia: false) != GuardVerdict.Allowed)
            {
                continue;
            }

            try
            {
                var dirInfo = new DirectoryInfo(folder);
                // Enumeration is lazy, so a failure partway through keeps the files already added
                // from this folder and continues with the next folder.
                foreach (var file in dirInfo.EnumerateFiles("*", options))
                {
                    // 루프 중에도 개별 가드를 거쳐 차단 대상이 후보에 포함되지 않도록 합니다
                    if (pathGuard.Inspect(file.FullName, allowUserData: false, allowProgramFilesMedia: false) != GuardVerdict.Allowed)
                    {
                        continue;
                    }
                    items.Add(new CleanupItem(
                        Path: file.FullName,
                        SizeBytes: file.Length,
                        FileCount: 1,
                        Category: CleanupCategory.AppRemnant,
                        LastWriteUtc: file.LastWriteTimeUtc,
                        Description: $"[{app.DisplayName}] 프로그램 잔여 파일",
                        IsDirectory: false));
                }
            }
            catch
            {
                // 단일 폴더 열거 실패는 다른 슬롯을 막지 않습니다
            }
        }

        // Blocked files are left out of Items rather than listed, which is why BlockedItems is
        // null.
        return new DeletionPlan(
            Items: items,
            UseRecycleBin: !permanentDelete,
            AllowUserData: false,
            AllowProgramFilesMedia: false,
            BlockedItems: null,
            AppContext: null);
    }

    /// <summary>
    /// 전체 명령줄에서 실행 파일과 명령행 인수를 분리합니다.
    /// </summary>
    public static (string FileName, string Arguments) ParseCommandLine(string commandLine)
    {
        if (string.IsNullOrWhiteSpace(commandLine))
        {
            return (string.Empty, string.Empty);
        }

        string trimmed = commandLine.Trim();

        // For msiexec the command is split at the first space, so "MsiExec.exe /X{code}" gives
        // ("MsiExec.exe", "/X{code}").
        if (trimmed.StartsWith("msiexec", StringComparison.OrdinalIgnoreCase))
        {
            int idx = trimmed.IndexOf(' ');
            if (idx > 0)
            {
                return (trimmed[..idx], trimmed[(idx + 1)..].Trim());
            }
            return (trimmed, string.Empty);
        }

        if (trimmed.StartsWith('"'))
        {
            int closing = trimmed.IndexOf('"', 1);
            // Requiring closing > 1 rejects an empty pair of quotes. An unclosed quote also falls
            // through to the ".exe" search below.
            if (closing > 1)
            {
                string file = trimmed[1..closing];
                string args = closing + 1 < trimmed.Length ? trimmed[(closing + 1)..].Trim() : string.Empty;
                return (file, args);
            }
        }

        int exe = trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0)
        {
            string fileName = trimmed[..(exe + 4)].Trim('"', ' ');
            string arguments = exe + 4 < trimmed.Length ? trimmed[(exe + 4)..].Trim() : string.Empty;
            return (fileName, arguments);
        }

        // Without ".exe" or quotes, the whole string becomes the file name and no arguments are
        // passed.
        return (trimmed, string.Empty);
    }
}
