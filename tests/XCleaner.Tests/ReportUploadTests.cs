/*
 * Uploads feedback through XCleanerReportApi to a ReportServerHost started with port 0, whose
 * address is then read from Endpoint. The server keeps reports in a store folder inside the test's
 * temp directory. Successful uploads are checked through the files written under the report's
 * folder. Rejected uploads are checked through the user-facing message and the absence of the
 * store folder.
 */
using ReportServer;
using XCleaner.Diagnostics;
using ZalnoRel.Report.Client;

namespace XCleaner.Tests;

/// <summary>
/// DisableParallelization stops these tests from running beside others, because the endpoint
/// variable is shared by the whole process.
/// </summary>
[CollectionDefinition(nameof(ReportEndpointCollection), DisableParallelization = true)]
public sealed class ReportEndpointCollection;

/// <summary>Sets the process-wide ZALNOREL_REPORT_ENDPOINT to a loopback stand-in server for each test.</summary>
[Collection(nameof(ReportEndpointCollection))]
public sealed class ReportUploadTests : IAsyncLifetime
{
    /// <summary>
    /// The server is started with this key only, so any other key makes uploads fail as not
    /// configured.
    /// </summary>
    private const string Key = "test-key";
    private static readonly byte[] Png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48];
    private readonly string _dir = Directory.CreateTempSubdirectory("xcleaner-report-").FullName;
    /// <summary>
    /// The test never creates Store. Failure cases assert it is absent to show that nothing reached
    /// storage.
    /// </summary>
    private string Store => Path.Combine(_dir, "store");
    private ReportServerHost? _server;
    private string? _previousEndpoint;

    public async Task InitializeAsync()
    {
        _server = await ReportServerHost.StartAsync(0, Store, [Key]);
        _previousEndpoint = Environment.GetEnvironmentVariable(XCleanerReportApi.EndpointVariable);
        // Set after the server starts, because only then is its Endpoint known. The previous
        // value, possibly null, is kept for DisposeAsync.
        Environment.SetEnvironmentVariable(XCleanerReportApi.EndpointVariable, _server.Endpoint.ToString());
    }

    public async Task DisposeAsync()
    {
        // The variable is restored first, then the server is stopped before the folder holding its
        // store is deleted. Setting null removes the variable.
        Environment.SetEnvironmentVariable(XCleanerReportApi.EndpointVariable, _previousEndpoint);
        await _server!.DisposeAsync();
        Directory.Delete(_dir, true);
    }

    private string WriteFile(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public async Task FeedbackReachesTheServerWithLogAndImage()
    {
        var image = WriteFile("shot.png", Png);
        using var log = XCleanerLog.Open(Path.Combine(_dir, "logs"));
        log.Write(BinaryLogLevel.Information, LogEvents.AppStarted, LogCategories.AppLifecycle, "started");
        using var api = new XCleanerReportApi(Key);

        var outcome = await api.UploadFeedbackAsync("화면이 멈춥니다", log.CurrentPath, [image], CancellationToken.None);

        Assert.True(outcome.Succeeded, outcome.Message);
        // ReportId names the folder the server stored this report in, holding message.txt,
        // log.xlogb and image1.png.
        var stored = Path.Combine(Store, outcome.ReportId!);
        Assert.Equal("화면이 멈춥니다", File.ReadAllText(Path.Combine(stored, "message.txt")));
        Assert.Equal(LogEvents.AppStarted, Assert.Single(BinaryLogReader.Read(Path.Combine(stored, "log.xlogb"))).EventId);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(stored, "image1.png")));
    }

    [Theory]
    [InlineData("no content", "의견, 로그, 이미지 중 하나는 있어야 합니다.")]
    [InlineData("four images", "이미지는 최대 3개까지 첨부할 수 있습니다.")]
    [InlineData("missing log", "선택한 로그 파일을 찾을 수 없습니다.")]
    [InlineData("not an image", "첨부한 이미지 형식을 확인할 수 없습니다. JPEG, PNG, WebP만 보낼 수 있습니다.")]
    [InlineData("unknown key", "의견 전송이 구성되지 않았습니다.")]
    public async Task FailuresAreToldToTheUser(string fault, string expected)
    {
        var png = WriteFile("a.png", Png);
        // Only the unknown-key case uses a key the server was not started with.
        using var api = new XCleanerReportApi(fault == "unknown key" ? "other-key" : Key);

        // Each arm breaks one rule. The last arm calls the message-only overload with valid input,
        // so the key is its only fault.
        var outcome = await (fault switch
        {
            "no content" => api.UploadFeedbackAsync(" ", null, [], CancellationToken.None),
            "four images" => api.UploadFeedbackAsync("m", null, [png, png, png, png], CancellationToken.None),
            "missing log" => api.UploadFeedbackAsync("m", Path.Combine(_dir, "gone.xlogb"), null, CancellationToken.None),
            "not an image" => api.UploadFeedbackAsync("m", null, [WriteFile("a.jpg", "text"u8.ToArray())], CancellationToken.None),
            _ => api.UploadFeedbackAsync("m", CancellationToken.None),
        });

        Assert.Equal((false, expected), (outcome.Succeeded, outcome.Message));
        // None of the rejected uploads may create the store folder.
        Assert.False(Directory.Exists(Store));
    }
}
