/*
 * Walks the folder tree under a root and reports build-output folders as cleanup items, lazily, so
 * nothing runs until the result is enumerated. A stack of folders drives the walk: each popped
 * folder's direct subfolders are listed, and each subfolder is either an artifact of its parent or
 * an ordinary folder. An artifact is checked with the path guard, sized, passed to the callback
 * and yielded, but never descended into. An ordinary folder is descended into only when the guard
 * places it outside the never-touch and system zones. Cancellation is checked once per popped
 * folder and during sizing.
 */
using XCleaner.Abstractions;

namespace XCleaner.Core;

/// <summary>
/// 스캔 루트 아래의 개발 프로젝트 빌드 산출물 폴더(node_modules, bin/obj, target, build, __pycache__)를 찾습니다.
/// 산출물 폴더는 그것을 만드는 프로젝트 파일이 바로 옆에 있을 때만 후보가 되며, 경로 가드를 통과해야 하고,
/// 찾은 폴더 안으로는 더 들어가지 않습니다.
/// </summary>
public static class ProjectArtifactScanner
{
    /// <summary>산출물 폴더 이름과, 그 폴더의 상위 폴더에 있어야 하는 프로젝트 파일 패턴입니다.</summary>
    private static readonly Dictionary<string, string[]> ArtifactMarkers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["node_modules"] = ["package.json"],
        ["bin"] = ["*.csproj", "*.fsproj", "*.vbproj"],
        ["obj"] = ["*.csproj", "*.fsproj", "*.vbproj"],
        ["target"] = ["Cargo.toml", "pom.xml"],
        ["build"] = ["build.gradle", "build.gradle.kts", "CMakeLists.txt"],
        ["__pycache__"] = ["*.py"],
    };

    /// <summary>
    /// Reparse points are skipped so junctions and symbolic links are not followed out of the root
    /// or round in loops. Recursion is off because the stack in the scan does the descent, and
    /// inaccessible entries are dropped silently.
    /// </summary>
    private static readonly EnumerationOptions EnumOptions = new()
    {
        IgnoreInaccessible = true,
        AttributesToSkip = FileAttributes.ReparsePoint,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false
    };

    /// <summary>
    /// Being an iterator, it throws nothing before enumeration starts. A root that cannot be
    /// listed, including one that does not exist (DirectoryNotFoundException is an IOException),
    /// yields no items instead of throwing.
    /// </summary>
    public static IEnumerable<CleanupItem> ScanProjectArtifacts(
        string root,
        IPathGuard guard,
        IProgress<ScanProgress>? progress = null,
        Action<CleanupItem>? onItemFound = null,
        CancellationToken ct = default)
    {
        // An explicit stack avoids deep call recursion on deep trees; being last-in first-out, the
        // last subfolder pushed is visited first.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var current = pending.Pop();

            List<DirectoryInfo> children;
            try
            {
                // The listing is materialised inside the try because C# forbids yield return
                // inside a try block that has a catch clause. A folder that fails to list is
                // skipped along with its whole subtree.
                children = current.EnumerateDirectories("*", EnumOptions).ToList();
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                continue;
            }

            foreach (var child in children)
            {
                // A known artifact name without its project file beside it counts as an ordinary
                // folder, e.g. misc/bin with no .csproj in misc is walked like any other folder.
                if (!IsArtifactOf(child.Name, current))
                {
                    var zone = guard.Classify(child.FullName).Zone;
                    // Pruning here removes whole guarded subtrees, so no artifact below a
                    // never-touch or system folder is ever found.
                    if (zone != CleanupZone.NeverTouch && !CleanupZone.IsSystem(zone))
                    {
                        pending.Push(child);
                    }
                    continue;
                }

                // Any verdict other than Allowed drops the folder, and the continue also keeps it
                // off the stack.
                if (guard.Inspect(child.FullName) != GuardVerdict.Allowed)
                {
                    continue;
                }

                var (size, count, _) = CleanupRuleSet.CalculateDirectorySize(child, ct);
                // An artifact folder with zero bytes and zero count is not reported.
                if (size == 0 && count == 0)
                {
                    continue;
                }

                var item = new CleanupItem(
                    child.FullName,
                    size,
                    count,
                    CleanupCategory.DevelopmentCache,
                    child.LastWriteTimeUtc,
                    $"개발 프로젝트({current.Name})의 빌드 산출물 폴더입니다. 다시 빌드하면 만들어집니다.",
                    IsDirectory: true);
                onItemFound?.Invoke(item);
                // The item is never pushed, so nested artifacts such as node_modules inside
                // node_modules are not reported a second time.
                yield return item;
            }
        }
    }

    /// <summary>
    /// The folder name is looked up case-insensitively, then the parent must hold at least one file
    /// matching any of its patterns, e.g. obj beside App.csproj gives true, while build beside only
    /// package.json gives false. A parent that cannot be read gives false.
    /// </summary>
    private static bool IsArtifactOf(string folderName, DirectoryInfo project)
    {
        if (!ArtifactMarkers.TryGetValue(folderName, out var markers))
        {
            return false;
        }

        try
        {
            return markers.Any(marker => project.EnumerateFiles(marker, EnumOptions).Any());
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return false;
        }
    }
}
