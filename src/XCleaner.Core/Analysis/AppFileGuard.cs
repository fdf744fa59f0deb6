using System;
using System.Collections.Generic;
using System.IO;

namespace XCleaner.Core;

/// <summary>AppFileGuard가 내리는 판정 값입니다.</summary>
public enum AppFileVerdict
{
    /// <summary>지워도 프로그램 실행에 지장이 없는 파일입니다.</summary>
    Deletable,
    /// <summary>실행 파일·라이브러리처럼 프로그램 실행에 쓰이는 파일입니다.</summary>
    RuntimeFile,
    /// <summary>주 실행 파일 또는 제거 관리자입니다.</summary>
    EntryPoint,
}

/// <summary>AppFileGuard의 판정 결과입니다. 차단 근거를 사람이 읽을 수 있는 문장으로 함께 담습니다.</summary>
public sealed record AppFileCheck(AppFileVerdict Verdict, string Reason)
{
    /// <summary>판정 값을 다시 확인하지 않아도 실제로 삭제해도 되는지를 알려 줍니다.</summary>
    public bool CanDelete => Verdict == AppFileVerdict.Deletable;
}

/// <summary>
/// 삭제 후보가 '그 프로그램'에 닿는 설치 파일인지 판정합니다.
///
/// 잔여 폴더·캐시처럼 저장 장소만으로 고아임이 보장되는 항목은 이 판정의 적용 대상이 아닙니다.
/// '프로그램에서 찾은 잔여 파일'은 폴더가 남아도 그 안의 실행 파일·DLL·매니페스트가 살아
/// 있는 설치 잔해일 수 있기 때문에, 지우려는 파일 자체를 따로 확인합니다.
/// </summary>
public static class AppFileGuard
{
    /// <summary>이 확장자의 파일은 설치 위치에 있어도 프로그램 실행에 직접 쓰입니다.</summary>
    private static readonly HashSet<string> RuntimeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".ocx", ".cpl", ".drv", ".efi", ".scr",
        ".node", ".pyd", ".so", ".dylib", ".jar", ".wasm",
        ".config", ".manifest", ".deps.json", ".runtimeconfig.json", ".pri",
        ".bat", ".cmd", ".ps1", ".vbs", ".js", ".mjs", ".cjs", ".py",
        ".msi", ".cat", ".p7s", ".asar"
    };

    /// <summary>설치 위치 안에서 이 이름의 폴더에 있는 파일은 쓰고 버리는 파일로 취급합니다.</summary>
    private static readonly HashSet<string> DisposableFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "logs", "log", "cache", "caches", "crashes", "crashdumps", "crashpad",
        "temp", "tmp", "gpucache", "code cache", "dawncache", "shadercache",
        "blob_storage", "component_crx_cache", "reportarchive", "reportqueue"
    };

    /// <summary>경로 하나를 검사합니다. 호출이 잦을 때는 <see cref="CreateMatcher"/>로 정규화를 한 번만 합니다.</summary>
    public static AppFileCheck Inspect(string filePath, string? installLocation = null,
        string? mainExecutable = null, string? uninstallTarget = null)
    {
        return CreateMatcher(installLocation, mainExecutable, uninstallTarget).Inspect(filePath);
    }

    /// <summary>같은 프로그램의 파일을 여러 개 검사할 때 씁니다. 정규화한 근거 경로를 재사용해 호출당 Path API 부르기를 줄입니다.</summary>
    public static AppFileMatcher CreateMatcher(string? installLocation = null,
        string? mainExecutable = null, string? uninstallTarget = null)
    {
        // A blank input becomes null, which turns that check off in the matcher instead of
        // matching an empty path.
        return new AppFileMatcher(
            string.IsNullOrWhiteSpace(installLocation) ? null : Normalize(installLocation),
            string.IsNullOrWhiteSpace(mainExecutable) ? null : Normalize(mainExecutable),
            string.IsNullOrWhiteSpace(uninstallTarget) ? null : Normalize(uninstallTarget));
    }

    public static bool HasRuntimeExtension(string path)
    {
        string name = Path.GetFileName(path);
        // A path ending in a separator has no file name and never counts as a runtime file.
        if (name.Length == 0)
        {
            return false;
        }
        // Every dotted suffix of the file name is tried, so multi-part extensions also match. For
        // example, "app.deps.json" hits ".deps.json", and "lib.v2.dll" hits ".dll" on the second
        // try.
        for (int dot = name.IndexOf('.'); dot >= 0; dot = name.IndexOf('.', dot + 1))
        {
            if (RuntimeExtensions.Contains(name[dot..]))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsInDisposableFolder(string fullPath, string installRoot)
    {
        // Requires fullPath to lie under installRoot, which the caller checks first with IsUnder.
        // Example: root "C:\App" and "C:\App\logs\a.dll" give "logs\a.dll", and its "logs" segment
        // matches.
        string relative = fullPath.Length > installRoot.Length
            ? fullPath[(installRoot.Length + 1)..]
            : string.Empty;
        foreach (string segment in relative.Split(Path.DirectorySeparatorChar,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            if (DisposableFolderNames.Contains(segment))
            {
                return true;
            }
        }
        return false;
    }

    private static bool IsUnder(string candidate, string root)
    {
        // Adding the separator keeps "C:\App" from matching "C:\Apple\x". The root itself never
        // counts as inside itself.
        return root.Length > 0 &&
               candidate.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static bool SamePath(string full, string other)
    {
        return !string.IsNullOrWhiteSpace(other) &&
               string.Equals(full, Normalize(other), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 경로를 정규화합니다. <see cref="Path.GetFullPath(string)"/>은 문자열만 다루고
    /// 파일 시스템에 접근하지 않으므로 경로가 지워진 뒤에도 계산됩니다.
    /// 비정상 경로에서 던지는 예외는 정규화되지 않은 경로로 판정을 이어 가도록 삼킵니다.
    /// </summary>
    private static string Normalize(string path)
    {
        try
        {
            // Whitespace and surrounding quotes are stripped first. The trailing separator is
            // removed so "C:\App\" and "C:\App" compare equal and IsUnder adds exactly one
            // separator.
            return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim().Trim('"')));
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// 정규화한 근거 경로를 품어 요청 경계마다의 재정규화와 그 실패 처리를 피합니다.
    /// 같은 입력에 대한 결과는 항상 같습니다.
    /// </summary>
    public sealed class AppFileMatcher
    {
        private readonly string? _install;
        private readonly string? _mainExe;
        private readonly string? _uninstall;

        internal AppFileMatcher(string? install, string? mainExe, string? uninstall)
        {
            _install = install;
            _mainExe = mainExe;
            _uninstall = uninstall;
        }

        /// <summary>경로 하나를 검사합니다. <paramref name="alreadyNormalized"/>가 true이면 입력이 이미 정규화된 상태라고 보고 정규화를 생략합니다.</summary>
        public AppFileCheck Inspect(string filePath, bool alreadyNormalized = false)
        {
            // An empty path is reported as a runtime file so that it is never deletable.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return new AppFileCheck(AppFileVerdict.RuntimeFile, "경로가 비어 있습니다.");
            }

            // When alreadyNormalized is true, the caller must pass a full path with no trailing
            // separator, as Normalize produces. Otherwise the equality and prefix checks below do
            // not match.
            string full = alreadyNormalized ? filePath : AppFileGuard.Normalize(filePath);

            // Entry points are checked before anything else, so they stay blocked even inside a
            // disposable folder.
            if (_mainExe is not null && string.Equals(full, _mainExe, StringComparison.OrdinalIgnoreCase))
            {
                return new AppFileCheck(AppFileVerdict.EntryPoint, "프로그램의 주 실행 파일입니다.");
            }

            if (_uninstall is not null && string.Equals(full, _uninstall, StringComparison.OrdinalIgnoreCase))
            {
                return new AppFileCheck(AppFileVerdict.EntryPoint,
                    "제거 관리자입니다. 지우면 프로그램을 정상적으로 제거할 수 없습니다.");
            }

            bool inside = _install is not null && AppFileGuard.IsUnder(full, _install);
            // A disposable folder under the install location overrides the extension check, so
            // "C:\App\cache\x.js" is deletable. Outside the install location, folder names grant
            // nothing.
            if (inside && AppFileGuard.IsInDisposableFolder(full, _install!))
            {
                return new AppFileCheck(AppFileVerdict.Deletable, string.Empty);
            }

            // Runtime extensions are blocked outside the install location too; only the reason
            // text differs.
            if (AppFileGuard.HasRuntimeExtension(full))
            {
                return new AppFileCheck(AppFileVerdict.RuntimeFile,
                    inside
                        ? "프로그램 실행에 필요한 파일입니다. 지우면 프로그램이 실행되지 않습니다."
                        : "실행 파일 또는 라이브러리입니다.");
            }

            return new AppFileCheck(AppFileVerdict.Deletable, string.Empty);
        }
    }
}
