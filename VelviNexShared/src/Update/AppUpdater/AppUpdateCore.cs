/*
 * Asks the update server whether a newer build exists and turns its JSON answer into an
 * AppUpdateCheckResult. The base URL comes from the options factory on every call; the check
 * request is built from it, and a relative download link is resolved against the same base.
 * Failures of any kind, including timeouts and non-success status codes, come back as Success =
 * false with a message rather than as exceptions. The returned URL and hash then feed
 * AppUpdateDownloadService.
 */
using System.Net.Http;
using System.Text.Json;

namespace VelviNex.Shared.Update.AppUpdater;

public sealed class AppUpdateOptions
{
    public required string AppName { get; init; }
    public required Func<string> ApiBaseUrlFactory { get; init; }
    public required string CurrentVersion { get; init; }

    public AppUpdateStrings Strings { get; init; } = new();
    public TimeSpan CheckTimeout { get; init; } = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Download attempts per call; the download service treats values below 1 as 1.
    /// </summary>
    public int MaxDownloadAttempts { get; init; } = 5;
}

public sealed class AppUpdateStrings
{
    public string InvalidResponseMessage { get; init; } = "invalid_response";
    public string ConnectionErrorPrefix { get; init; } = "connection_error";
    /// <summary>
    /// The download service fills these {name} placeholders with case-insensitive replacement; text
    /// without them is shown as is.
    /// </summary>
    public string IntegrityFailedMessage { get; init; } = "integrity_failed"; // contains {expected}/{got}
    public string MissingHashMessage { get; init; } = "missing_update_hash";
    public string HashCalcFailedTemplate { get; init; } = "hash_calc_failed"; // contains {error}
    public string ConnectionUnstableRetryTemplate { get; init; } = "connection_unstable_retry"; // contains {seconds}
    public string ResumingDownloadMessage { get; init; } = "resuming_download";
    public string DownloadingMessage { get; init; } = "downloading";
    public string DownloadedSoFarTemplate { get; init; } = "downloaded_so_far"; // contains {totalRead}
    public string ConnectionDroppedTemplate { get; init; } = "connection_dropped"; // contains {totalRead}/{totalExpected}
    public string ValidatingUpdateMessage { get; init; } = "validating_update";
}

public sealed class AppUpdateCheckResult
{
    public bool Success { get; init; }
    public bool UpdateAvailable { get; init; }
    public string Message { get; init; } = "";
    public string LatestVersion { get; init; } = "";
    public string DownloadUrl { get; init; } = "";
    public string ExpectedSha256 { get; init; } = "";
}

public static class AppUpdateCore
{
    /// <summary>
    /// The 15-second client timeout and the per-call CheckTimeout token both apply, so the shorter
    /// one ends the request.
    /// </summary>
    private static readonly HttpClient CheckHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Case-insensitive matching lets differently cased JSON keys bind to the snake_case DTO
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    public static AppUpdateCheckResult CheckForUpdate(AppUpdateOptions options)
    {
        return CheckForUpdateAsync(options).GetAwaiter().GetResult();
    }

    public static async Task<AppUpdateCheckResult> CheckForUpdateAsync(AppUpdateOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // A null factory or a blank URL fails early with InvalidResponseMessage, without sending
        // any request.
        var apiBaseUrl = (options.ApiBaseUrlFactory?.Invoke() ?? "").Trim();
        if (string.IsNullOrWhiteSpace(apiBaseUrl))
        {
            return new AppUpdateCheckResult { Success = false, Message = options.Strings.InvalidResponseMessage };
        }

        // normalize: remove trailing slash
        apiBaseUrl = apiBaseUrl.TrimEnd('/');

        try
        {
            // A trailing slash on the base has already been removed, so for version 1.2.0 the
            // request goes to {base}/updates/{AppName}/check?current=1.2.0; a null version is sent
            // as 0.0.0.
            var checkUrl = $"{apiBaseUrl}/updates/{options.AppName}/check?current={Uri.EscapeDataString(options.CurrentVersion ?? "0.0.0")}";
            using var cts = new CancellationTokenSource(options.CheckTimeout);
            // GetStringAsync throws on a non-success status, and the token throws on timeout; both
            // land in the catch below.
            var response = await CheckHttp.GetStringAsync(checkUrl, cts.Token).ConfigureAwait(false);
            var dto = JsonSerializer.Deserialize<UpdateCheckResponse>(response, JsonOptions);

            if (dto == null)
            {
                return new AppUpdateCheckResult { Success = false, Message = options.Strings.InvalidResponseMessage };
            }

            // A server-reported failure prefers its message over its error text, and falls back to
            // InvalidResponseMessage when both are blank.
            if (!dto.success)
            {
                var msg = (!string.IsNullOrWhiteSpace(dto.message)) ? dto.message : dto.error;
                return new AppUpdateCheckResult { Success = false, Message = string.IsNullOrWhiteSpace(msg) ? options.Strings.InvalidResponseMessage : msg! };
            }

            // A missing link defaults to the standard download route. Any link starting with "/"
            // is prefixed with the base, so "/updates/x/download" becomes
            // "{base}/updates/x/download", while absolute links pass through unchanged.
            var downloadUrl = dto.download_url ?? ("/updates/" + options.AppName + "/download");
            if (downloadUrl.StartsWith('/'))
            {
                downloadUrl = apiBaseUrl + downloadUrl;
            }

            // Success only means the server answered; UpdateAvailable tells whether to download,
            // and an empty ExpectedSha256 will make the download service reject the file.
            return new AppUpdateCheckResult
            {
                Success = true,
                UpdateAvailable = dto.update_available,
                LatestVersion = string.IsNullOrWhiteSpace(dto.latest_version) ? "" : dto.latest_version!,
                DownloadUrl = downloadUrl,
                ExpectedSha256 = string.IsNullOrWhiteSpace(dto.sha256) ? "" : dto.sha256!,
                Message = ""
            };
        }
        catch (Exception ex)
        {
            return new AppUpdateCheckResult { Success = false, Message = options.Strings.ConnectionErrorPrefix + ": " + ex.Message };
        }
    }
}
