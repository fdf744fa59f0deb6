// Stand-in for the maker's report server, on loopback only: takes the report client's multipart POST,
// refuses a missing (401) or unknown (403) product key, stores the report under a folder, answers its id.
using System.Net;
using System.Text.Json;

namespace ReportServer;

public sealed class ReportServerHost : IAsyncDisposable
{
    public const string ProductKeyHeader = "X-Product-Key";

    private readonly WebApplication _app;

    private ReportServerHost(WebApplication app, Uri endpoint)
    {
        _app = app;
        Endpoint = endpoint;
    }

    /// <summary>Where the client posts, e.g. http://127.0.0.1:5080/.</summary>
    public Uri Endpoint { get; }

    /// <summary>Starts on 127.0.0.1:<paramref name="port"/> (0: any free port); each report goes to storeDirectory/&lt;id&gt;/.</summary>
    public static async Task<ReportServerHost> StartAsync(int port, string storeDirectory, IEnumerable<string> productKeys)
    {
        var keys = productKeys.ToHashSet(StringComparer.Ordinal);
        var store = Path.GetFullPath(storeDirectory);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.MapPost("/", (HttpRequest request) => ReceiveAsync(request, keys, store));
        await app.StartAsync().ConfigureAwait(false);
        return new ReportServerHost(app, new Uri(app.Urls.First() + "/"));
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    private static async Task<IResult> ReceiveAsync(HttpRequest request, HashSet<string> keys, string store)
    {
        var key = request.Headers[ProductKeyHeader].ToString();
        if (key.Length == 0) return Results.Unauthorized();
        if (!keys.Contains(key)) return Results.StatusCode(StatusCodes.Status403Forbidden);
        if (!request.HasFormContentType) return Results.BadRequest();

        var form = await request.ReadFormAsync().ConfigureAwait(false);
        var message = form["message"].ToString();
        var log = form.Files.GetFile("log");
        var images = form.Files.GetFiles("image");
        if (message.Length == 0 && log is null && images.Count == 0) return Results.BadRequest();

        var reportId = $"{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid():N}"[..17];
        var folder = Directory.CreateDirectory(Path.Combine(store, reportId)).FullName;
        var meta = new Dictionary<string, string>
        {
            ["product"] = form["product"].ToString(),
            ["version"] = form["version"].ToString(),
            ["type"] = form["type"].ToString(),
            ["received"] = DateTime.UtcNow.ToString("O"),
        };
        await File.WriteAllTextAsync(Path.Combine(folder, "report.json"), JsonSerializer.Serialize(meta)).ConfigureAwait(false);
        await File.WriteAllTextAsync(Path.Combine(folder, "message.txt"), message).ConfigureAwait(false);
        if (log is not null) await SaveAsync(log, Path.Combine(folder, "log" + Path.GetExtension(log.FileName))).ConfigureAwait(false);
        for (var i = 0; i < images.Count; i++)
            await SaveAsync(images[i], Path.Combine(folder, $"image{i + 1}{Path.GetExtension(images[i].FileName)}")).ConfigureAwait(false);
        return Results.Ok(new Dictionary<string, string> { ["reportId"] = reportId });
    }

    private static async Task SaveAsync(IFormFile file, string path)
    {
        await using var output = File.Create(path);
        await file.CopyToAsync(output).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync().ConfigureAwait(false);
        await _app.DisposeAsync().ConfigureAwait(false);
    }
}
