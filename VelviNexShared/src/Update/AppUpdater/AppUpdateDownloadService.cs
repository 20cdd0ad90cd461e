/*
 * Downloads an update package to a uniquely named temp file, resuming and retrying on failures,
 * then checks its SHA-256 against the hash from the update check. DownloadUpdateAsync runs
 * DownloadWithRetriesAsync, which calls DownloadOnceAsync for each attempt. A partial file left by
 * a failed attempt is continued with an HTTP Range request. ValidateSha256Async then hashes the
 * finished file with UpdateHashing. Cancellation and other errors are caught at the top, where the
 * temp file is deleted and a failed result is returned; on success the caller owns the file at
 * DownloadedFilePath.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using VelviNex.Shared;
using VelviNex.Shared.Formatting;
using VelviNex.Shared.Update;

namespace VelviNex.Shared.Update.AppUpdater;

public sealed class AppUpdateDownloadResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = "";
    public string DownloadedFilePath { get; init; } = "";
}

public static class AppUpdateDownloadService
{
    private static readonly HttpClient DownloadHttp = CreateDownloadHttpClient();

    private static HttpClient CreateDownloadHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 4
        };

        // The client sets no time limit, so stopping a stalled transfer rests on the cancellation
        // token.
        var http = new HttpClient(handler)
        {
            Timeout = Timeout.InfiniteTimeSpan
        };
        // Asks caches along the way not to serve a stored copy of the package.
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return http;
    }

    /// <summary>
    /// Download, hash and cancellation failures come back in the result's Message rather than as
    /// exceptions, with "cancelled" for cancellation.
    /// </summary>
    public static Task<AppUpdateDownloadResult> DownloadUpdateAsync(
        string url,
        string expectedSha256,
        AppUpdateOptions options,
        Action<string>? statusCallback,
        Action<int, long, long>? progressCallback, // percent, totalReadBytes, totalExpectedBytes (-1 if unknown)
        CancellationToken cancellationToken)
    {
        return DownloadUpdateCoreAsync(url, expectedSha256, options, statusCallback, progressCallback, cancellationToken);
    }

    private static async Task<AppUpdateDownloadResult> DownloadUpdateCoreAsync(
        string url,
        string expectedSha256,
        AppUpdateOptions options,
        Action<string>? statusCallback,
        Action<int, long, long>? progressCallback,
        CancellationToken cancellationToken)
    {
        string? tempFile = null;
        try
        {
            // A fresh GUID name per call means resumption only happens between retries inside one
            // call, never across calls.
            tempFile = Path.Combine(Path.GetTempPath(), string.Format(CultureInfo.InvariantCulture, "velvinex_update_{0}.zip", Guid.NewGuid()));

            await DownloadWithRetriesAsync(url, tempFile, options, statusCallback, progressCallback, cancellationToken).ConfigureAwait(false);

            await ValidateSha256Async(tempFile, expectedSha256, options, statusCallback, cancellationToken).ConfigureAwait(false);

            return new AppUpdateDownloadResult { Success = true, DownloadedFilePath = tempFile, Message = "" };
        }
        catch (OperationCanceledException)
        {
            // Both catch paths remove the partial or unverified file, so no stale package is left
            // in the temp folder.
            SafeDelete(tempFile);
            return new AppUpdateDownloadResult { Success = false, DownloadedFilePath = "", Message = "cancelled" };
        }
        catch (Exception ex)
        {
            SafeDelete(tempFile);
            return new AppUpdateDownloadResult { Success = false, DownloadedFilePath = "", Message = ex.Message };
        }
    }

    private static async Task ValidateSha256Async(string tempFile, string expectedSha256, AppUpdateOptions options, Action<string>? statusCallback, CancellationToken cancellationToken)
    {
        // A missing expected hash fails the download outright, even if the file arrived intact.
        if (string.IsNullOrWhiteSpace(expectedSha256))
        {
            SafeDelete(tempFile);
            throw new InvalidDataException(options.Strings.MissingHashMessage);
        }

        var expected = expectedSha256.Trim().ToLowerInvariant();
        statusCallback?.Invoke(options.Strings.ValidatingUpdateMessage);
        await Task.Delay(150, cancellationToken).ConfigureAwait(false);

        string got;
        try
        {
            // Returns lowercase hex; the expected value is trimmed and lowercased and the compare
            // ignores case, so upper-case hex from the server still matches.
            got = UpdateHashing.ComputeSha256Hex(tempFile);
        }
        catch (Exception ex)
        {
            // The file is not deleted here; the outer catch in DownloadUpdateCoreAsync removes it.
            throw new IOException(options.Strings.HashCalcFailedTemplate.Replace("{error}", ex.Message, StringComparison.OrdinalIgnoreCase));
        }

        // A mismatch deletes the file and reports both hashes through IntegrityFailedMessage.
        if (!string.Equals(got, expected, StringComparison.OrdinalIgnoreCase))
        {
            SafeDelete(tempFile);
            throw new InvalidDataException(
                options.Strings.IntegrityFailedMessage.Replace("{expected}", expected, StringComparison.OrdinalIgnoreCase).Replace("{got}", got, StringComparison.OrdinalIgnoreCase));
        }
    }

    private static async Task DownloadWithRetriesAsync(
        string url,
        string filePath,
        AppUpdateOptions options,
        Action<string>? statusCallback,
        Action<int, long, long>? progressCallback,
        CancellationToken cancellationToken)
    {
        var attempt = 0;
        var maxAttempts = Math.Max(1, options.MaxDownloadAttempts);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            attempt++;

            try
            {
                await DownloadOnceAsync(url, filePath, options, statusCallback, progressCallback, cancellationToken).ConfigureAwait(false);
                return;
            }
            catch (Exception) when (attempt < maxAttempts)
            {
                // The backoff doubles and is capped at 10 seconds, so failures of attempts 1 to 4
                // wait 2, 4, 8 and 10 seconds. The last attempt's failure is not caught by the
                // filter and propagates.
                var seconds = (int)Math.Min(10, Math.Pow(2, attempt));
                statusCallback?.Invoke(options.Strings.ConnectionUnstableRetryTemplate.Replace("{seconds}", seconds.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
                // Resets the progress display to zero, with an unknown total, while waiting.
                progressCallback?.Invoke(0, 0, -1);
                // A cancellation raised inside an attempt also passes the filter, but this delay
                // then throws on the same token, so the download still ends as cancelled.
                await Task.Delay(TimeSpan.FromSeconds(seconds), cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static async Task DownloadOnceAsync(
        string url,
        string filePath,
        AppUpdateOptions options,
        Action<string>? statusCallback,
        Action<int, long, long>? progressCallback,
        CancellationToken cancellationToken)
    {
        // Bytes kept from an earlier failed attempt become the resume offset, sent as an
        // open-ended Range starting at that byte.
        var existing = 0L;
        if (File.Exists(filePath))
        {
            existing = new FileInfo(filePath).Length;
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (existing > 0)
        {
            request.Headers.Range = new RangeHeaderValue(existing, null);
            statusCallback?.Invoke(options.Strings.ResumingDownloadMessage);
        }
        else
        {
            statusCallback?.Invoke(options.Strings.DownloadingMessage);
        }

        using var response = await DownloadHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);

        // A 200 reply to a range request means the server sent the whole file, so the partial copy
        // is dropped and writing restarts at byte 0; a 206 reply keeps it and appends.
        if (existing > 0 && response.StatusCode == HttpStatusCode.OK)
        {
            existing = 0;
            SafeDelete(filePath);
        }

        response.EnsureSuccessStatusCode();

        // With 1000 bytes already kept and "Content-Range: bytes 1000-4999/5000", the total is
        // 5000, so this first report is 20 percent.
        var totalExpected = TryGetTotalSize(response, existing);
        progressCallback?.Invoke(totalExpected > 0 ? (int)Math.Min(100, existing * 100.0 / totalExpected) : 0, existing, totalExpected);

        Directory.CreateDirectory(Path.GetDirectoryName(filePath) ?? Path.GetTempPath());

        await using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // When resuming, new bytes are appended after the kept ones; otherwise Create truncates
        // any leftover.
        await using var fileStream = new FileStream(
            filePath,
            existing > 0 ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 64 * 1024,
            useAsync: true);

        var buffer = new byte[64 * 1024];
        long totalRead = existing;
        while (true)
        {
            var read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            await fileStream.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            totalRead += read;

            if (totalExpected > 0)
            {
                var percent = (int)Math.Min(100, totalRead * 100.0 / totalExpected);
                progressCallback?.Invoke(percent, totalRead, totalExpected);
            }
            else
            {
                // Without a known size, the percent stays 0 and the status text shows the running
                // byte count instead.
                progressCallback?.Invoke(0, totalRead, -1);
                statusCallback?.Invoke(options.Strings.DownloadedSoFarTemplate.Replace("{totalRead}", ByteSizeFormatter.Format(totalRead), StringComparison.OrdinalIgnoreCase));
            }
        }

        // A body that ends short of the known total becomes an error, so a retry resumes from the
        // bytes already on disk. When the size is unknown, an early end passes here and only the
        // hash check can catch it.
        if (totalExpected > 0 && totalRead < totalExpected)
        {
            throw new IOException(
                options.Strings.ConnectionDroppedTemplate
                    .Replace("{totalRead}", totalRead.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                    .Replace("{totalExpected}", totalExpected.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Prefers the complete size from Content-Range. Otherwise Content-Length counts only the
    /// remaining body, so 1000 kept bytes plus a length of 4000 gives 5000. Returns -1 when neither
    /// header is positive.
    /// </summary>
    private static long TryGetTotalSize(HttpResponseMessage response, long existing)
    {
        var range = response.Content?.Headers?.ContentRange;
        if (range?.Length is > 0)
        {
            return range.Length.Value;
        }

        var len = response.Content?.Headers?.ContentLength;
        if (len is > 0)
        {
            return existing > 0 ? existing + len.Value : len.Value;
        }

        return -1;
    }

    private static void SafeDelete(string? path)
    {
        try
        {
            // Missing or blank paths are ignored and any delete error is swallowed, so cleanup
            // cannot replace the result being returned.
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
        }
        catch
        {
        }
    }
}
