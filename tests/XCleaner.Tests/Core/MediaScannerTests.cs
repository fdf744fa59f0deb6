/*
 * Tests media scanning and folder-tree building. ScanMediaAsync runs over a small temp tree
 * written through TempDir, and BuildFolderTree runs over hand-made MediaItem records. Results are
 * compared as sorted relative-path strings or as size and count tuples.
 */
using XCleaner.Core;

namespace XCleaner.Tests.Core;

public sealed class MediaScannerTests
{
    [Theory]
    [InlineData(null, "clip.mp4|Video", "Pics/photo.jpg|Image", "Webcam/cap.mkv|Video")]
    [InlineData("cam", "Webcam/cap.mkv|Video")]
    public async Task ScanMedia_FindsVideosAndImagesAboveMinSize(string? filter, params string[] expected)
    {
        // With minSizeBytes 100, tiny.png (50 bytes) is below the limit and notes.txt is not
        // media, so only the three 200-byte files are expected. The "cam" filter keeps only the
        // file under Webcam.
        using var root = new TempDir();
        root.Write("clip.mp4", 200);
        root.Write("Pics/photo.jpg", 200);
        root.Write("Pics/tiny.png", 50);
        root.Write("Pics/notes.txt", 200);
        root.Write("Webcam/cap.mkv", 200);

        var items = await MediaScanner.ScanMediaAsync(root.Root, minSizeBytes: 100, folderFilterPattern: filter);

        // Separators become '/' and both sides are sorted, so the check holds on any OS and in any
        // result order.
        var found = items.Select(i => Path.GetRelativePath(root.Root, i.Path).Replace('\\', '/') + "|" + i.Type);
        Assert.Equal(expected.Order(), found.Order());
    }

    [Fact]
    public void BuildFolderTree_RollsUpSizesSortedBySize_IgnoringOutsideRoot()
    {
        var root = Path.Combine(Path.GetTempPath(), "media");
        MediaItem Item(string relative, long size) =>
            new(Path.Combine(root, relative), Path.GetFileName(relative), size, DateTime.Now, MediaType.Video, ".mp4");
        var items = new[]
        {
            Item("a.mp4", 100), Item("A/x.mp4", 300), Item("A/B/y.mp4", 50), Item("C/z.mp4", 200),
            Item("../other/w.mp4", 999), Item("../media2/v.mp4", 999),
        };

        var tree = MediaScanner.BuildFolderTree(root, items);

        // Only the four items under root count: 100+300+50+200 = 650. The ../ items are excluded,
        // including media2, whose full path begins with the root's own text.
        Assert.Equal((650L, 4), (tree.TotalSizeBytes, tree.TotalFileCount));
        // Children are ordered by total size, A (350) before C (200).
        Assert.Equal(["A", "C"], tree.Children.Select(c => c.Name));
        var a = tree.Children[0];
        // A holds x.mp4 directly (300) and gets B's 50 rolled up, giving a total of 350 over two
        // files.
        Assert.Equal((300L, 350L, 2), (a.SelfSizeBytes, a.TotalSizeBytes, a.TotalFileCount));
        Assert.Equal("B", Assert.Single(a.Children).Name);
    }
}
