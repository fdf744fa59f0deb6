/*
 * Sends feedback, logs and crash logs to a report service through ReportClient, turning results
 * and expected failures into a ReportOutcome with a Korean message and a retry hint. The endpoint
 * and product key can come from environment variables, with a built-in default endpoint, and the
 * reported version comes from the entry assembly. The public upload methods differ only in
 * attachment and request type. Each goes through SendAsync, which checks input locally before any
 * network call and maps exceptions and HTTP status codes to outcomes.
 */
using System.Net;
using System.Net.Http;
using System.Reflection;
using ZalnoRel.Report.Client;

namespace XCleaner.Diagnostics;

public sealed class XCleanerReportApi : IDisposable
{
    public const string ProductId = "xcleaner";
    public const int MaximumImageCount = 3;
    public const string ProductKeyVariable = "ZALNOREL_REPORT_PRODUCT_KEY";
    public const string EndpointVariable = "ZALNOREL_REPORT_ENDPOINT";
    /// <summary>
    /// Used when the endpoint variable is unset or blank.
    /// </summary>
    public static readonly Uri Endpoint = new("https://reports.example/report-api/");

    private const int MaximumVersionLength = 40;
    private const int MaximumMessageLength = 10_000;

    private readonly ReportClient _client;
    private readonly PathRedactor _redactor;

    /// <summary>
    /// Blank keys throw ArgumentException; endpoint and version are read once here, so later
    /// environment changes do not affect this instance.
    /// </summary>
    public XCleanerReportApi(string productKey, HttpClient? httpClient = null, PathRedactor? redactor = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(productKey);
        _redactor = redactor ?? new PathRedactor();
        _client = new ReportClient(new ReportClientOptions
        {
            Endpoint = ResolveEndpoint(),
            Product = ProductId,
            Version = ResolveVersion(),
            ProductKey = productKey,
        }, httpClient);
    }

    public static string? TryResolveProductKey()
    {
        var value = Environment.GetEnvironmentVariable(ProductKeyVariable);
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// A non-blank value that is not an absolute URI makes the Uri constructor throw
    /// UriFormatException, which then escapes the XCleanerReportApi constructor.
    /// </summary>
    public static Uri ResolveEndpoint()
    {
        var value = Environment.GetEnvironmentVariable(EndpointVariable);
        return string.IsNullOrWhiteSpace(value) ? Endpoint : new Uri(value.Trim());
    }

    public static string ResolveVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(XCleanerReportApi).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            // Build metadata after '+' is dropped and the rest capped at 40 characters, so
            // "1.4.2+abc123" becomes "1.4.2"; without an informational version the assembly
            // version is used, then "0.0.0".
            var plus = informational.IndexOf('+');
            var core = plus < 0 ? informational : informational[..plus];
            return core.Length <= MaximumVersionLength ? core : core[..MaximumVersionLength];
        }

        return assembly.GetName().Version?.ToString() ?? "0.0.0";
    }

    /// <summary>
    /// Sends the fixed critical log path as a bug report; if that file does not exist, SendAsync
    /// fails with a not-found message before sending.
    /// </summary>
    public Task<ReportOutcome> UploadCriticalLogAsync(string message, CancellationToken cancellationToken)
        => SendAsync(message, XCleanerLog.CriticalLogPath, null, ReportRequestType.Bug, cancellationToken);

    public Task<ReportOutcome> UploadLogAsync(string logPath, string message, CancellationToken cancellationToken)
        => SendAsync(message, logPath, null, ReportRequestType.Log, cancellationToken);

    public Task<ReportOutcome> UploadFeedbackAsync(string message, CancellationToken cancellationToken)
        => SendAsync(message, null, null, ReportRequestType.Feedback, cancellationToken);

    /// <summary>
    /// This general overload sends the request type as Unspecified, unlike the single-purpose
    /// methods.
    /// </summary>
    public Task<ReportOutcome> UploadFeedbackAsync(string message,
                                                   string? logPath,
                                                   IReadOnlyList<string>? imagePaths,
                                                   CancellationToken cancellationToken)
        => SendAsync(message, logPath, imagePaths, ReportRequestType.Unspecified, cancellationToken);

    private async Task<ReportOutcome> SendAsync(string message,
                                                string? logPath,
                                                IReadOnlyList<string>? imagePaths,
                                                ReportRequestType requestType,
                                                CancellationToken cancellationToken)
    {
        // Checks run in order and each returns a non-retryable failure. Blank image paths are
        // dropped before counting, and more than three images are refused. A request with no
        // message, log or image is refused, as is a message over 10,000 characters. A given log
        // path must exist.
        var images = (imagePaths ?? []).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
        if (images.Length > MaximumImageCount)
            return ReportOutcome.Failure($"이미지는 최대 {MaximumImageCount}개까지 첨부할 수 있습니다.", false);
        if (string.IsNullOrWhiteSpace(message) && string.IsNullOrWhiteSpace(logPath) && images.Length == 0)
            return ReportOutcome.Failure("의견, 로그, 이미지 중 하나는 있어야 합니다.", false);
        // A null message passes here because the null-conditional length is null.
        if (message?.Length > MaximumMessageLength)
            return ReportOutcome.Failure("의견은 10,000자 이하여야 합니다.", false);
        if (!string.IsNullOrWhiteSpace(logPath) && !File.Exists(logPath))
            return ReportOutcome.Failure("선택한 로그 파일을 찾을 수 없습니다.", false);

        try
        {
            // Blank log paths and an empty image list reach the client as null.
            var result = await _client.SendAsync(
                message,
                string.IsNullOrWhiteSpace(logPath) ? null : logPath,
                cancellationToken,
                requestType,
                images.Length == 0 ? null : images).ConfigureAwait(false);
            return ReportOutcome.Success(result.ReportId);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return ReportOutcome.Failure("전송을 취소했습니다.", true);
        }
        catch (ArgumentException ex)
        {
            // The text goes through RedactText so known folders and the user name are masked
            // before display.
            return ReportOutcome.Failure(_redactor.RedactText(ex.Message), false);
        }
        catch (InvalidDataException)
        {
            return ReportOutcome.Failure("첨부한 이미지 형식을 확인할 수 없습니다. JPEG, PNG, WebP만 보낼 수 있습니다.", false);
        }
        catch (FileNotFoundException)
        {
            return ReportOutcome.Failure("첨부 파일을 찾을 수 없습니다.", false);
        }
        catch (IOException)
        {
            return ReportOutcome.Failure("첨부 파일을 읽지 못했습니다. 파일이 사용 중인지 확인해 주세요.", true);
        }
        catch (HttpRequestException ex)
        {
            // The status code, null when no response arrived, picks the message in Translate.
            return Translate(ex.StatusCode);
        }
        catch (OperationCanceledException)
        {
            return ReportOutcome.Failure("서버 응답이 없습니다. 잠시 후 다시 시도해 주세요.", true);
        }
    }

    /// <summary>
    /// 400, 401/403 and 413 are not retryable. 429 and any other status are retryable, the other
    /// statuses with a generic server message. A null status means the server was not reached.
    /// </summary>
    private static ReportOutcome Translate(HttpStatusCode? status) => status switch
    {
        HttpStatusCode.BadRequest => ReportOutcome.Failure("입력을 서버가 받아들이지 않았습니다. 내용을 확인해 주세요.", false),
        HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden =>
            ReportOutcome.Failure("의견 전송이 구성되지 않았습니다.", false),
        HttpStatusCode.RequestEntityTooLarge => ReportOutcome.Failure("첨부가 너무 큽니다. 더 작은 로그나 이미지를 선택해 주세요.", false),
        HttpStatusCode.TooManyRequests => ReportOutcome.Failure("요청이 많습니다. 잠시 후 다시 시도해 주세요.", true),
        { } => ReportOutcome.Failure("서버에서 처리하지 못했습니다. 잠시 후 다시 시도해 주세요.", true),
        null => ReportOutcome.Failure("서버에 연결하지 못했습니다. 네트워크를 확인해 주세요.", true),
    };

    public void Dispose() => _client.Dispose();
}
