/*
 * Uploads a local file as a multipart POST and downloads a remote file to disk with resume and
 * retries, both through the core client's download HttpClient and URL builder. Upload replies pass
 * through ParseJson, so callers always read one dictionary shape with "success", "status" and
 * "message", whether the body was JSON, empty or not JSON. Upload failures come back in that same
 * shape through Error and TimeoutError. Downloads write to a ".part" file next to the destination,
 * which is appended to across attempts using a Range header and moved into place once it is
 * complete.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Globalization;
using Newtonsoft.Json;
using System.IO;

namespace VelviNex.Shared.Net.Transfer
{
    public sealed class ApiTransferClient
    {
        private readonly ApiClientCore _api;
        /// <summary>
        /// Called again on every Strings access rather than cached, so each message uses whatever
        /// the factory returns at that moment.
        /// </summary>
        private readonly Func<ApiClientStrings> _stringsFactory;

        private ApiClientStrings Strings => _stringsFactory();

        public ApiTransferClient(ApiClientCore api, Func<ApiClientStrings> stringsFactory)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _stringsFactory = stringsFactory ?? throw new ArgumentNullException(nameof(stringsFactory));
        }

        /// <summary>
        /// Transport and parsing failures are returned as dictionaries with "success" false rather
        /// than thrown. onProgress receives the bytes sent so far and the file length.
        /// </summary>
        public async Task<Dictionary<string, object>> UploadFileAsync(
            string endpoint,
            string localFilePath,
            string remoteFileName,
            string contentType,
            string? idempotencyKey = null,
            bool ensureFreshToken = true,
            Action<long, long>? onProgress = null,
            CancellationToken ct = default)
        {
            try
            {
                // The token refresh with a 120-second threshold happens before the file is checked
                // or any request is built.
                if (ensureFreshToken)
                    await _api.EnsureAccessTokenFreshAsync(thresholdSeconds: 120).ConfigureAwait(false);

                // A missing local file reports the generic invalid-response message, so its
                // message matches that of a bad server reply.
                if (!File.Exists(localFilePath))
                    return Error(Strings.InvalidResponseMessage);

                var http = _api.DownloadHttpClient;
                var fullUrl = _api.BuildUrl(endpoint);
                var fileStream = File.OpenRead(localFilePath);
                await using var fileStreamDisposal = fileStream.ConfigureAwait(false);

                using var form = new MultipartFormDataContent();
                using var req = new HttpRequestMessage(HttpMethod.Post, fullUrl) { Content = form };

                // The key is set on this request only, not on the shared client's default headers,
                // so it never rides along on another upload or a later download.
                if (!string.IsNullOrWhiteSpace(idempotencyKey))
                {
                    req.Headers.Add("X-Idempotency-Key", idempotencyKey);
                }

                // Wrapping the stream reports progress once per buffer of 81920 bytes. For
                // example, a 200,000-byte file reports 81920, then 163840, then 200000.
                using var fileContent = new ProgressableStreamContent(
                    fileStream,
                    fileStream.Length,
                    onProgress,
                    bufferSize: 81920
                );
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(contentType);
                // The part is named "file" and carries remoteFileName as its filename, so the
                // server never sees the local path.
                form.Add(fileContent, "file", remoteFileName);

                // The whole response is buffered here, because the body is read as one string
                // straight after.
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                var obj = ParseJson(resp, body);

                // A 409 without a reason from the server is tagged "hash_conflict" so callers can
                // branch on it. A reason the server sent is kept.
                if (resp.StatusCode == HttpStatusCode.Conflict && !obj.ContainsKey("reason"))
                    obj["reason"] = "hash_conflict";

                return obj;
            }
            catch (TaskCanceledException)
            {
                return TimeoutError();
            }
            catch (Exception ex)
            {
                return Error(Strings.ConnectionErrorPrefix + " " + ex.Message);
            }
        }

        /// <summary>
        /// Downloads a file from the transfer endpoint to a local path with resume (Range) + retry.
        /// Assumes the API supports "Range: bytes=start-".
        /// </summary>
        public async Task<ApiDownloadResult> DownloadToFileAsync(
            string endpoint,
            string destinationPath,
            int maxAttempts = 3,
            Action<long, long>? onProgress = null,
            CancellationToken ct = default)
        {
            // The ".part" file survives between attempts within this call, but the finally block
            // removes any leftover, so resume never spans separate calls.
            var tempPath = destinationPath + ".part";

            try
            {
                var dir = Path.GetDirectoryName(destinationPath);
                // A destination with no directory part, such as a bare file name, yields an empty
                // dir and is rejected.
                if (string.IsNullOrWhiteSpace(dir))
                    return new ApiDownloadResult(false, Strings.InvalidResponseMessage);

                Directory.CreateDirectory(dir);

                for (var attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    try
                    {
                        var http = _api.DownloadHttpClient;
                        var fullUrl = _api.BuildUrl(endpoint);

                        long existing = 0;
                        // The size of the existing ".part" file sets the resume offset. If that
                        // size cannot be read, the offset is treated as zero.
                        if (File.Exists(tempPath))
                        {
                            try { existing = new FileInfo(tempPath).Length; }
                            catch { existing = 0; }
                        }

                        using var req = new HttpRequestMessage(HttpMethod.Get, fullUrl);
                        // With 500,000 bytes already on disk, the request carries "Range:
                        // bytes=500000-". A fresh download sends no Range header.
                        if (existing > 0)
                            req.Headers.Range = new RangeHeaderValue(existing, null);

                        // ResponseHeadersRead returns as soon as the headers arrive, so the body
                        // streams to disk instead of being buffered in memory.
                        using var resp = await http.SendAsync(
                            req,
                            HttpCompletionOption.ResponseHeadersRead,
                            ct).ConfigureAwait(false);

                        // If we asked for resume and API replied 200, it ignored range => restart
                        if (resp.StatusCode == HttpStatusCode.OK && existing > 0)
                        {
                            try { File.Delete(tempPath); } catch { }
                            existing = 0;
                        }

                        // Non-success statuses, including a 416 for a range past the end, return
                        // at once with the status code and are not retried.
                        if (!resp.IsSuccessStatusCode)
                        {
                            return new ApiDownloadResult(false, string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Strings.InvalidResponseMessage, (int)resp.StatusCode));
                        }

                        // On a 206 reply, Content-Length covers only the remaining range, so the
                        // bytes already on disk are added back. For example, 500,000 on disk plus
                        // a 1,500,000-byte remainder gives 2,000,000. Without a Content-Length,
                        // progress reports -1 as the total.
                        long? totalBytes = resp.Content.Headers.ContentLength;
                        if (totalBytes is not null && existing > 0)
                            totalBytes = totalBytes + existing;

                        // Stream to disk with progress
                        var net = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                        // Append continues after the last byte already written, matching the Range
                        // offset. FileShare.None keeps other writers out during the download.
                        var file = new FileStream(
                            tempPath,
                            FileMode.Append,
                            FileAccess.Write,
                            FileShare.None,
                            bufferSize: 256 * 1024,
                            useAsync: true
                        );

                        await using (net.ConfigureAwait(false))
                        await using (file.ConfigureAwait(false))
                        {
                            var buffer = new byte[256 * 1024];
                            // Progress starts at the resumed offset, so the first callback already
                            // counts bytes from earlier attempts.
                            long downloaded = existing;
                            int read;

                            while ((read = await net.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false)) > 0)
                            {
                                await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                                downloaded += read;
                                onProgress?.Invoke(downloaded, totalBytes ?? -1);
                            }
                        }

                        // Move/replace final file
                        if (File.Exists(destinationPath))
                        {
                            // Failures are swallowed here. The overwriting Move below still
                            // replaces the file, and if it throws, control goes to the retry path.
                            try { File.Delete(destinationPath); } catch { }
                        }

                        File.Move(tempPath, destinationPath, true);
                        return new ApiDownloadResult(true, "");
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled ct ends the download at once. Otherwise a timeout is retried
                        // immediately, without the backoff, until the last attempt.
                        if (ct.IsCancellationRequested || attempt == maxAttempts)
                            return new ApiDownloadResult(false, Strings.TimeoutMessage);
                    }
                    catch (Exception ex)
                    {
                        if (attempt == maxAttempts)
                            return new ApiDownloadResult(false, Strings.ConnectionErrorPrefix + " " + ex.Message);

                        // small backoff then retry (keeps .part for resume)
                        try { await Task.Delay(750, ct).ConfigureAwait(false); } catch { }
                    }
                }

                // Reached only when maxAttempts is below one, because every path on the last
                // attempt returns from inside the loop.
                return new ApiDownloadResult(false, Strings.ConnectionErrorPrefix);
            }
            finally
            {
                // After a success, the Move has already consumed the ".part" file, so this only
                // clears leftovers from failed or cancelled downloads.
                try { if (File.Exists(tempPath)) File.Delete(tempPath); } catch { }
            }
        }

        // ---------------- Helpers ----------------

        private Dictionary<string, object> TimeoutError() => new(StringComparer.Ordinal)
        {
            ["success"] = false,
            ["message"] = Strings.TimeoutMessage
        };

        /// <summary>
        /// Keys are ordinal, so lookups of "success" and "message" are case-sensitive.
        /// </summary>
        private static Dictionary<string, object> Error(string msg) => new(StringComparer.Ordinal)
        {
            ["success"] = false,
            ["message"] = msg
        };

        /// <summary>
        /// A "status" key is always set, with 0 when resp is null. "success" falls back to the HTTP
        /// outcome, and a failed reply without "message" gets one that names the status code.
        /// </summary>
        private Dictionary<string, object> ParseJson(HttpResponseMessage? resp, string body)
        {
            // An empty body is reported as a failure even when the status code was a success.
            if (string.IsNullOrWhiteSpace(body))
                return new(StringComparer.Ordinal)
                {
                    ["success"] = false,
                    ["message"] = Strings.InvalidResponseMessage,
                    ["status"] = resp != null ? (int)resp.StatusCode : 0
                };

            try
            {
                // A body of the literal null deserialises to null and becomes an empty dictionary.
                // A JSON array or scalar throws and takes the non-JSON path below.
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(body)
                           ?? new(StringComparer.Ordinal);

                dict["status"] = resp != null ? (int)resp.StatusCode : 0;

                if (!dict.ContainsKey("success") && resp != null)
                    dict["success"] = resp.IsSuccessStatusCode;

                // A "success" sent as the text "true" or "false" becomes a real bool. Unparsable
                // text such as "yes" stays a string.
                if (dict.TryGetValue("success", out var successValue) && successValue is string successText && bool.TryParse(successText, out var parsed))
                    dict["success"] = parsed;

                if (resp != null && !resp.IsSuccessStatusCode && !dict.ContainsKey("message"))
                    dict["message"] = string.Format(CultureInfo.InvariantCulture, "{0}: {1}", Strings.InvalidResponseMessage, (int)resp.StatusCode);

                return dict;
            }
            catch
            {
                var raw = (body ?? "").Trim();
                // A 1,000-character HTML error page is cut to its first 300 characters followed by
                // "...".
                if (raw.Length > 300) raw = raw[..300] + "...";

                return new(StringComparer.Ordinal)
                {
                    ["success"] = false,
                    ["message"] = Strings.BuildNonJsonResponse(
                        resp != null ? string.Format(CultureInfo.InvariantCulture, "{0} {1}", (int)resp.StatusCode, resp.ReasonPhrase) : "no_status",
                        resp?.Content?.Headers?.ContentType?.MediaType ?? "unknown",
                        raw
                    ),
                    ["status"] = resp != null ? (int)resp.StatusCode : 0
                };
            }
        }

        /// <summary>
        /// Stream wrapper that supports upload progress.
        /// </summary>
        private sealed class ProgressableStreamContent : HttpContent
        {
            private readonly Stream _source;
            private readonly int _bufferSize;
            private readonly Action<long, long>? _progress;
            /// <summary>
            /// This value is both the part's declared length and the total passed to every progress
            /// callback.
            /// </summary>
            private readonly long _totalBytes;

            public ProgressableStreamContent(Stream source, long totalBytes, Action<long, long>? progress, int bufferSize = 81920)
            {
                _source = source;
                _bufferSize = bufferSize;
                _progress = progress;
                _totalBytes = totalBytes;
            }

            /// <summary>
            /// Reads from the source's current position to its end and never seeks back to the
            /// start.
            /// </summary>
            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
            {
                var buffer = new byte[_bufferSize];
                long uploaded = 0;
                int read;

                while ((read = await _source.ReadAsync(buffer.AsMemory()).ConfigureAwait(false)) > 0)
                {
                    await stream.WriteAsync(buffer.AsMemory(0, read)).ConfigureAwait(false);
                    uploaded += read;
                    _progress?.Invoke(uploaded, _totalBytes);
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                length = _totalBytes;
                // Returning true lets the enclosing multipart content compute a fixed length
                // instead of sending the body chunked.
                return true;
            }

            protected override void Dispose(bool disposing)
            {
                // Disposing the content also disposes the wrapped file stream.
                if (disposing)
                    _source.Dispose();

                base.Dispose(disposing);
            }
        }
    }

    public sealed class ApiUploadResult
    {
        public Dictionary<string, object> Payload { get; }

        public ApiUploadResult(Dictionary<string, object> payload)
        {
            // A null payload becomes an empty ordinal dictionary, so Payload is never null.
            Payload = payload ?? new(StringComparer.Ordinal);
        }
    }

    public readonly record struct TransferProgress(long CurrentBytes, long TotalBytes);
}
