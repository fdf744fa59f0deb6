// Stand-in for the maker's report client library (ZalnoRel.Report.Client), which no package registry serves:
// the check that an attachment is a JPEG, PNG or WebP image, by its signature.
namespace ZalnoRel.Report.Client;

public static class RasterImageValidator
{
    private const int HeaderLength = 12;

    /// <summary>Reads the first bytes of <paramref name="stream"/>; throws <see cref="InvalidDataException"/> unless JPEG, PNG or WebP.</summary>
    public static void Validate(Stream stream, long length)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Span<byte> head = stackalloc byte[HeaderLength];
        var read = length < HeaderLength ? 0 : stream.ReadAtLeast(head, HeaderLength, throwOnEndOfStream: false);
        var jpeg = head.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8, 0xFF]);
        var png = head.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var webp = head.StartsWith("RIFF"u8) && head[8..].SequenceEqual("WEBP"u8);
        if (read < HeaderLength || !(jpeg || png || webp))
            throw new InvalidDataException("The file is not a JPEG, PNG or WebP image.");
    }
}
