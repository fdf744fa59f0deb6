// Stand-in for the maker's report client library (ZalnoRel.Report.Client), which no package registry serves:
// one multipart POST of a report (message, log file, images) to the report server.
using System.Text.Json;

namespace ZalnoRel.Report.Client;

public enum ReportRequestType { Unspecified, Bug, Log, Feedback }

public sealed class ReportClientOptions
{
    public required Uri Endpoint { get; init; }
    public required string Product { get; init; }
    public required string Version { get; init; }
    public required string ProductKey { get; init; }
}

public sealed record ReportResult(string ReportId);

public sealed class ReportClient : IDisposable
{
    public const string ProductKeyHeader = "X-Product-Key";

    private readonly ReportClientOptions _options;
    private readonly HttpClient _http;
    private readonly bool _ownsHttp;

    public ReportClient(ReportClientOptions options, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
        _ownsHttp = httpClient is null;
        _http = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Sends the report. Throws ArgumentException (nothing to send), FileNotFoundException (missing file),
    /// IOException (unreadable file), InvalidDataException (not a JPEG/PNG/WebP image),
    /// HttpRequestException (no answer, or an error status in StatusCode), OperationCanceledException (time-out).
    /// </summary>
    public async Task<ReportResult> SendAsync(string? message,
                                              string? logPath,
                                              CancellationToken cancellationToken = default,
                                              ReportRequestType requestType = ReportRequestType.Unspecified,
                                              IReadOnlyList<string>? imagePaths = null)
    {
        var images = imagePaths ?? [];
        if (string.IsNullOrWhiteSpace(message) && logPath is null && images.Count == 0)
            throw new ArgumentException("의견, 로그, 이미지 중 하나는 있어야 합니다.", nameof(message));

        using var form = new MultipartFormDataContent
        {
            { new StringContent(_options.Product), "product" },
            { new StringContent(_options.Version), "version" },
            { new StringContent(requestType.ToString()), "type" },
            { new StringContent(message ?? string.Empty), "message" },
        };
        if (logPath is not null)
            form.Add(new ByteArrayContent(ReadFile(logPath)), "log", Path.GetFileName(logPath));
        foreach (var imagePath in images)
        {
            var bytes = ReadFile(imagePath);
            RasterImageValidator.Validate(new MemoryStream(bytes), bytes.Length);
            form.Add(new ByteArrayContent(bytes), "image", Path.GetFileName(imagePath));
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, _options.Endpoint) { Content = form };
        request.Headers.Add(ProductKeyHeader, _options.ProductKey);
        using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var json = JsonDocument.Parse(body);
            var reportId = json.RootElement.GetProperty("reportId").GetString();
            if (!string.IsNullOrEmpty(reportId)) return new ReportResult(reportId);
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
        throw new HttpRequestException("The report server answered without a report id.", null, response.StatusCode);
    }

    private static byte[] ReadFile(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Attachment not found.", path);
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var buffer = new MemoryStream();
            file.CopyTo(buffer);
            return buffer.ToArray();
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new IOException($"Attachment cannot be read: {Path.GetFileName(path)}", ex);
        }
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
