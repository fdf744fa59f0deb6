namespace XCleaner.Tests.Core;

/// <summary>A fresh folder under <see cref="Path.GetTempPath"/> (or under <c>parent</c>), deleted on dispose.</summary>
internal sealed class TempDir : IDisposable
{
    public TempDir(string? parent = null)
    {
        // The GUID name keeps parallel tests apart. With AppContext.BaseDirectory as parent, the
        // folder lands inside the program's own folder.
        Root = Path.Combine(parent ?? Path.GetTempPath(), "xc-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
    }

    public string Root { get; }

    /// <summary>Writes <paramref name="size"/> bytes at a relative path, last written <paramref name="ageDays"/> days ago.</summary>
    public string Write(string relative, int size = 10, int ageDays = 0)
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[size]);
        // Set after writing, because the write itself stamps the current time. An age of 0 keeps
        // it at now.
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-ageDays));
        return path;
    }

    /// <summary>
    /// Throws if a file inside is still open.
    /// </summary>
    public void Dispose() => Directory.Delete(Root, recursive: true);
}
