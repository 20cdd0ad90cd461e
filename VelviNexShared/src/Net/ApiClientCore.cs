/*
 * Keeps a bearer session of access and refresh tokens and turns calls to a JSON API into
 * dictionaries that always hold "success" and usually "message" and "status". JSON calls go
 * through SendJsonWithRefreshAsync, and BearerHandler adds the current header to each one as it is
 * sent. On a 401, SendJsonWithRefreshAsync runs RefreshAsync once and repeats the request.
 * RefreshAsync is serialized by a semaphore and posts on a client with no bearer handler.
 * Successful login, register and refresh responses store the returned tokens and raise
 * OnTokensRefreshed. Raw byte downloads use a third client with no timeout and no refresh retry.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VelviNex.Shared.Net
{
    /// <summary>
    /// Owns its three HttpClients and the semaphore; Dispose releases them, so the instance is
    /// meant to live as long as the session it holds.
    /// </summary>
    public sealed class ApiClientCore : IDisposable
    {
        /// <summary>
        /// Read at construction for timeouts, and again on every URL build and every message
        /// lookup, so the base URL and texts come from the factories at call time.
        /// </summary>
        private readonly ApiClientOptions _options;
        /// <summary>
        /// Carries the bearer header through BearerHandler and times out after JsonTimeout; used
        /// for every JSON call, including login and register.
        /// </summary>
        private readonly HttpClient _httpJson;
        /// <summary>
        /// Has no BearerHandler, so the /refresh post never carries the access token, which may
        /// already be expired.
        /// </summary>
        private readonly HttpClient _httpNoAuthRetry;
        /// <summary>
        /// Carries the bearer header but has an infinite timeout, so a large download is not cut
        /// off by a fixed limit.
        /// </summary>
        private readonly HttpClient _httpDownload;
        /// <summary>
        /// Count of one, so only one refresh runs at a time; later callers wait and then see the
        /// tokens the first one stored.
        /// </summary>
        private readonly SemaphoreSlim _refreshLock = new(1, 1);

        /// <summary>
        /// Trimmed, or null when blank; see SetAccessToken and SetRefreshToken.
        /// </summary>
        private string? _accessToken;
        private string? _refreshToken;
        /// <summary>
        /// The Bearer header that BearerHandler puts on each request of the JSON and download
        /// clients as it is sent; null when signed out.
        /// </summary>
        private AuthenticationHeaderValue? _authHeader;
        /// <summary>
        /// Lets EnsureDefaultHeaders set Accept and User-Agent only once; its callers invoke it
        /// before every request.
        /// </summary>
        private bool _headersInitialized;
        /// <summary>
        /// Makes a second Dispose call a no-op.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// Calls the options factory on each access, so every message uses whatever texts the
        /// factory returns at that moment.
        /// </summary>
        private ApiClientStrings Strings => _options.StringsFactory();

        /// <summary>
        /// Raised with the current access and refresh tokens after a successful login, register or
        /// refresh, even when the response held only one of them.
        /// </summary>
        public event Action<string?, string?>? OnTokensRefreshed;

        public ApiClientCore(ApiClientOptions options)
        {
            _options = options ?? throw new ArgumentNullException(nameof(options));

            // The bearer handler wraps the inner handler, so the header is read per request rather
            // than fixed when the client is built.
            _httpJson = new HttpClient(new BearerHandler(this, new HttpClientHandler()))
            {
                Timeout = _options.JsonTimeout
            };

            _httpNoAuthRetry = new HttpClient
            {
                Timeout = _options.RefreshTimeout
            };

            _httpDownload = new HttpClient(new BearerHandler(this, new SocketsHttpHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All
            }))
            {
                // Download time depends only on the server and the caller, not on JsonTimeout.
                Timeout = Timeout.InfiniteTimeSpan
            };

            // Without the Expect: 100-continue header, a body is sent at once rather than after an
            // extra round trip.
            _httpJson.DefaultRequestHeaders.ExpectContinue = false;
            _httpNoAuthRetry.DefaultRequestHeaders.ExpectContinue = false;

            // Sets the default headers here, so BuildUrl or DownloadHttpClient callers get them
            // even before the first request.
            EnsureDefaultHeaders();
        }

        public bool HasAccessToken => !string.IsNullOrWhiteSpace(_accessToken);
        public bool HasRefreshToken => !string.IsNullOrWhiteSpace(_refreshToken);

        public string? CurrentAccessToken => _accessToken;
        public string? CurrentRefreshToken => _refreshToken;

        public void SetAccessToken(string? token)
        {
            // Whitespace-only input clears the token rather than storing it.
            _accessToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
            // Rebuilds the shared header at once, so the next request on any client uses the new
            // token.
            ApplyJwt();
        }

        public void SetRefreshToken(string? token)
        {
            _refreshToken = string.IsNullOrWhiteSpace(token) ? null : token.Trim();
        }

        /// <summary>
        /// The access token is applied first; the refresh token is stored second and never touches
        /// the header.
        /// </summary>
        public void SetSession(string? accessToken, string? refreshToken)
        {
            SetAccessToken(accessToken);
            SetRefreshToken(refreshToken);
        }

        /// <summary>
        /// Does not raise OnTokensRefreshed; listeners holding persisted tokens are not told of the
        /// clear.
        /// </summary>
        public void ClearSession()
        {
            _accessToken = null;
            _refreshToken = null;
            _authHeader = null;
        }

        /// <summary>
        /// Bypasses the refresh retry, so a 401 for wrong credentials comes back as is instead of
        /// starting a refresh.
        /// </summary>
        public async Task<Dictionary<string, object>> LoginAsync(string email, string password)
        {
            var result = await PostJsonNoAutoRefreshAsync("/login", new
            {
                email,
                password
            }).ConfigureAwait(false);

            // Stores tokens only when the response reports success.
            BindReturnedTokens(result);
            return result;
        }

        public async Task<Dictionary<string, object>> RegisterAsync(
            string? nome,
            string email,
            string password,
            string? birthDate = null,
            bool acceptedTerms = false)
        {
            var result = await PostJsonNoAutoRefreshAsync("/register", new
            {
                nome,
                email,
                password,
                birth_date = birthDate,
                accepted_terms = acceptedTerms
            }).ConfigureAwait(false);

            BindReturnedTokens(result);
            return result;
        }

        /// <summary>
        /// Tokens in this response are not stored, so the session is unchanged.
        /// </summary>
        public async Task<Dictionary<string, object>> RecoverPasswordAsync(
            string email,
            string recoveryCode,
            string newPassword)
        {
            return await PostJsonNoAutoRefreshAsync("/recover-password", new
            {
                email,
                recovery_code = recoveryCode,
                password = newPassword
            }).ConfigureAwait(false);
        }

        public Task<Dictionary<string, object>> UpdateMeAsync(
            string? nome = null,
            string? email = null,
            string? passwordCurrent = null,
            string? passwordNew = null,
            string? birthDate = null)
        {
            // Only non-null arguments become keys, so the PUT changes just the fields given; an
            // empty string is still sent.
            var payload = new Dictionary<string, object?>(StringComparer.Ordinal);

            if (nome is not null)
                payload["nome"] = nome;

            if (email is not null)
                payload["email"] = email;

            if (passwordCurrent is not null)
                payload["password_current"] = passwordCurrent;

            if (passwordNew is not null)
                payload["password_new"] = passwordNew;

            if (birthDate is not null)
                payload["birth_date"] = birthDate;

            return PutJsonAsync("/me", payload);
        }

        public async Task<Dictionary<string, object>> RefreshAsync()
        {
            // Waits with no timeout or cancellation; the Release in finally always frees the lock,
            // even on an early return.
            await _refreshLock.WaitAsync().ConfigureAwait(false);

            try
            {
                EnsureDefaultHeaders();

                // Fails before any network call when no refresh token is held.
                if (string.IsNullOrWhiteSpace(_refreshToken))
                    return Error("refresh_token_missing");

                // A caller that waited on the lock finds a token valid for more than 120 s,
                // because another caller already refreshed it, and returns success without a
                // second request.
                if (!JwtTokenInspector.IsExpiringSoon(_accessToken, 120))
                {
                    return new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["success"] = true,
                        ["message"] = "Token already refreshed by another thread"
                    };
                }

                var json = JsonConvert.SerializeObject(new
                {
                    refresh_token = _refreshToken
                });

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                // Goes through the plain client, so the body is the only credential sent.
                using var response = await _httpNoAuthRetry.PostAsync(Url("/refresh"), content).ConfigureAwait(false);

                var obj = await ReadJsonResponseAsync(response).ConfigureAwait(false);

                // A 401 from /refresh means the refresh token was rejected, so the whole session
                // is cleared; any other failure leaves the tokens as they are.
                if (IsSuccess(obj))
                    BindReturnedTokens(obj);
                else if (IsUnauthorized(obj))
                    ClearSession();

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
            finally
            {
                _refreshLock.Release();
            }
        }

        public Task<Dictionary<string, object>> GetJsonAsync(string endpoint)
        {
            // The lambda is re-run for the retry, so each attempt builds a new request.
            return SendJsonWithRefreshAsync(() => _httpJson.GetAsync(Url(endpoint)));
        }

        public Task<Dictionary<string, object>> DeleteJsonAsync(string endpoint)
        {
            return SendJsonWithRefreshAsync(() => _httpJson.DeleteAsync(Url(endpoint)));
        }

        public Task<Dictionary<string, object>> MeAsync()
        {
            return GetJsonAsync("/me");
        }

        public Task<Dictionary<string, object>> PostJsonAsync(string endpoint, object payload)
        {
            // Serialized once; the same text is sent again on the retry.
            var json = JsonConvert.SerializeObject(payload);

            return SendJsonWithRefreshAsync(json, content => _httpJson.PostAsync(Url(endpoint), content));
        }

        public Task<Dictionary<string, object>> PutJsonAsync(string endpoint, object payload)
        {
            var json = JsonConvert.SerializeObject(payload);

            return SendJsonWithRefreshAsync(json, content => _httpJson.PutAsync(Url(endpoint), content));
        }

        private Task<Dictionary<string, object>> PostJsonNoAutoRefreshAsync(string endpoint, object payload)
        {
            var json = JsonConvert.SerializeObject(payload);
            return SendJsonWithRefreshAsync(json, content => _httpJson.PostAsync(Url(endpoint), content), autoRefresh: false);
        }

        public async Task<(bool ok, string message, byte[]? data)> GetBytesAsync(string endpoint)
        {
            try
            {
                // Sets the header and defaults before the send, as the JSON paths do, but a 401
                // here is not retried.
                ApplyJwt();
                EnsureDefaultHeaders();

                using var response = await _httpDownload.GetAsync(Url(endpoint)).ConfigureAwait(false);

                // A non-success status gives a message such as "invalid_response: 404" with the
                // default strings.
                if (!response.IsSuccessStatusCode)
                    return (false, Strings.InvalidResponseMessage + ": " + ((int)response.StatusCode).ToString(System.Globalization.CultureInfo.InvariantCulture), null);

                var data = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);

                // An empty body counts as failure, even with a 2xx status.
                if (data is null || data.Length == 0)
                    return (false, Strings.InvalidResponseMessage, null);

                return (true, "", data);
            }
            catch (TaskCanceledException)
            {
                return (false, Strings.TimeoutMessage, null);
            }
            catch (Exception ex)
            {
                return (false, Strings.ConnectionErrorPrefix + " " + ex.Message, null);
            }
        }

        /// <summary>
        /// A missing or unreadable token counts as expiring, so this also refreshes when no access
        /// token is held.
        /// </summary>
        public async Task EnsureAccessTokenFreshAsync(int thresholdSeconds = 120)
        {
            if (!JwtTokenInspector.IsExpiringSoon(_accessToken, thresholdSeconds))
                return;

            await RefreshAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Only a successful result is used; a key that is absent leaves that token unchanged, and
        /// a null value clears it.
        /// </summary>
        private void BindReturnedTokens(Dictionary<string, object>? result)
        {
            if (result is null || !IsSuccess(result))
                return;

            if (result.TryGetValue("token", out var token))
                SetAccessToken(token?.ToString());

            if (result.TryGetValue("refresh_token", out var refreshToken))
                SetRefreshToken(refreshToken?.ToString());

            OnTokensRefreshed?.Invoke(CurrentAccessToken, CurrentRefreshToken);
        }

        /// <summary>
        /// sendOnce may run twice: once, then again after a successful refresh. The retry's result
        /// is returned even if it is another 401, so there is at most one refresh per call.
        /// </summary>
        private async Task<Dictionary<string, object>> SendJsonWithRefreshAsync(Func<Task<HttpResponseMessage>> sendOnce)
        {
            try
            {
                ApplyJwt();
                EnsureDefaultHeaders();

                using var response = await sendOnce().ConfigureAwait(false);

                var result = await ReadJsonResponseAsync(response).ConfigureAwait(false);

                // Any status other than 401, including other errors, is returned directly.
                if (!IsUnauthorized(result))
                    return result;

                // With no refresh token, the 401 result goes back to the caller unchanged.
                if (!HasRefreshToken)
                    return result;

                var refreshed = await RefreshAsync().ConfigureAwait(false);

                // When the refresh fails, the caller gets the first 401 result, not the refresh
                // error.
                if (!IsSuccess(refreshed))
                    return result;

                // RefreshAsync already rebuilt the header through SetAccessToken; this reapplies
                // it from the current token before the retry.
                ApplyJwt();

                using var retryResponse = await sendOnce().ConfigureAwait(false);
                return await ReadJsonResponseAsync(retryResponse).ConfigureAwait(false);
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
        /// For calls with a body; the StringContent is disposed with the first send, so the retry
        /// builds a new one from the same JSON text.
        /// </summary>
        private async Task<Dictionary<string, object>> SendJsonWithRefreshAsync(
    string json,
    Func<HttpContent, Task<HttpResponseMessage>> send,
    bool autoRefresh = true)
        {
            try
            {
                ApplyJwt();
                EnsureDefaultHeaders();

                using var content = new StringContent(json, Encoding.UTF8, "application/json");
                using var response = await send(content).ConfigureAwait(false);

                var result = await ReadJsonResponseAsync(response).ConfigureAwait(false);

                // Login and register stop here, whatever the status.
                if (!autoRefresh)
                    return result;

                if (!IsUnauthorized(result))
                    return result;

                if (!HasRefreshToken)
                    return result;

                var refreshed = await RefreshAsync().ConfigureAwait(false);

                if (!IsSuccess(refreshed))
                    return result;

                ApplyJwt();

                using var retryContent = new StringContent(json, Encoding.UTF8, "application/json");
                using var retryResponse = await send(retryContent).ConfigureAwait(false);

                return await ReadJsonResponseAsync(retryResponse).ConfigureAwait(false);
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

        private void ApplyJwt()
        {
            // Clears the shared header, so requests go out unauthenticated after the token is
            // blanked.
            if (string.IsNullOrWhiteSpace(_accessToken))
            {
                _authHeader = null;
                return;
            }

            // Both clients send the same header object so JSON calls and downloads always use the
            // same token. It is put on each request rather than on the clients' default headers,
            // which concurrent requests copy while they are sent.
            _authHeader = new AuthenticationHeaderValue("Bearer", _accessToken);
        }

        /// <summary>
        /// Only the JSON and refresh clients get Accept: application/json; the download client
        /// keeps its own Accept. All three share the configured User-Agent.
        /// </summary>
        private void EnsureDefaultHeaders()
        {
            if (_headersInitialized)
                return;

            _httpJson.DefaultRequestHeaders.Accept.Clear();
            _httpJson.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            _httpNoAuthRetry.DefaultRequestHeaders.Accept.Clear();
            _httpNoAuthRetry.DefaultRequestHeaders.Accept.Add(
                new MediaTypeWithQualityHeaderValue("application/json"));

            _httpJson.DefaultRequestHeaders.UserAgent.Clear();
            _httpNoAuthRetry.DefaultRequestHeaders.UserAgent.Clear();
            _httpDownload.DefaultRequestHeaders.UserAgent.Clear();

            _httpJson.DefaultRequestHeaders.UserAgent.ParseAdd(_options.UserAgent);
            _httpNoAuthRetry.DefaultRequestHeaders.UserAgent.ParseAdd(_options.UserAgent);
            _httpDownload.DefaultRequestHeaders.UserAgent.ParseAdd(_options.UserAgent);

            _headersInitialized = true;
        }

        /// <summary>
        /// Joins base and endpoint with exactly one slash: a base ending in "/api/" and the
        /// endpoint "me" give ".../api/me". A missing factory or a null result yields just the
        /// path.
        /// </summary>
        private string Url(string endpoint)
        {
            var baseUrl = (_options.BaseUrlFactory?.Invoke() ?? "").Trim().TrimEnd('/');
            var ep = (endpoint ?? "").Trim();

            if (!ep.StartsWith('/'))
                ep = "/" + ep;

            return baseUrl + ep;
        }

        /// <summary>
        /// Same shape as Error, with the configured timeout text.
        /// </summary>
        private Dictionary<string, object> TimeoutError()
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["success"] = false,
                ["message"] = Strings.TimeoutMessage
            };
        }

        private static Dictionary<string, object> Error(string msg)
        {
            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["success"] = false,
                ["message"] = msg
            };
        }

        /// <summary>
        /// Accepts a real bool or a string bool.TryParse reads, such as "True"; a missing, null or
        /// other value counts as failure.
        /// </summary>
        private static bool IsSuccess(Dictionary<string, object>? result)
        {
            if (result is null)
                return false;

            if (!result.TryGetValue("success", out var value) || value is null)
                return false;

            if (value is bool b)
                return b;

            return bool.TryParse(value.ToString(), out var parsed) && parsed;
        }

        /// <summary>
        /// The status may be an int, a long or a numeric string; only exactly 401 matches.
        /// </summary>
        private static bool IsUnauthorized(Dictionary<string, object> result)
        {
            if (!result.TryGetValue("status", out var statusValue) || statusValue is null)
                return false;

            return int.TryParse(statusValue.ToString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var status)
                   && status == 401;
        }

        /// <summary>
        /// A failure while reading the body is treated as an empty body, which ParseJsonResponse
        /// turns into an invalid-response error carrying the HTTP status.
        /// </summary>
        private async Task<Dictionary<string, object>> ReadJsonResponseAsync(HttpResponseMessage response)
        {
            string text;

            try
            {
                text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            catch
            {
                text = "";
            }

            return ParseJsonResponse(response, text);
        }

        private Dictionary<string, object> ParseJsonResponse(HttpResponseMessage response, string body)
        {
            // An empty or whitespace body still records the HTTP status, so IsUnauthorized can see
            // a bare 401.
            if (string.IsNullOrWhiteSpace(body))
            {
                var emptyError = Error(Strings.InvalidResponseMessage);
                emptyError["status"] = (int)response.StatusCode;
                return emptyError;
            }

            try
            {
                // Dates stay the text the server sent (ISO), not a DateTime later printed in the
                // current culture.
                var obj = JsonConvert.DeserializeObject<Dictionary<string, object>>(body, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })
                          ?? new Dictionary<string, object>(StringComparer.Ordinal);

                NormalizeResponse(obj);

                // Overwrites any "status" the server put in the body, so the key always holds the
                // HTTP code.
                obj["status"] = (int)response.StatusCode;

                // A body with no "success" key takes it from the HTTP status, so a 2xx without
                // that key counts as success.
                if (!obj.ContainsKey("success"))
                    obj["success"] = response.IsSuccessStatusCode;

                // A server-supplied message is kept; only a failed response without one gets
                // "invalid_response: 500" or the localized equivalent.
                if (!response.IsSuccessStatusCode && !obj.ContainsKey("message"))
                    obj["message"] = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}: {1}", Strings.InvalidResponseMessage, (int)response.StatusCode);

                return obj;
            }
            catch
            {
                // Reached for a body that is not a JSON object, such as an HTML error page or an
                // array.
                return InvalidJsonResponse(response, body);
            }
        }

        private Dictionary<string, object> InvalidJsonResponse(HttpResponseMessage? response, string body)
        {
            var contentType = response?.Content?.Headers?.ContentType?.MediaType ?? "unknown";
            // Reads like "502 Bad Gateway", or "no_status" when there is no response.
            var status = response != null ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0} {1}", (int)response.StatusCode, response.ReasonPhrase) : "no_status";

            var snippet = (body ?? "").Trim();

            // Caps the body at 300 characters plus "...", so a 5,000-character HTML page adds 303
            // characters to the message.
            if (snippet.Length > 300)
                snippet = snippet.Substring(0, 300) + "...";

            return new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["success"] = false,
                ["message"] = Strings.BuildNonJsonResponse(status, contentType, snippet),
                ["status"] = response != null ? (int)response.StatusCode : 0
            };
        }

        /// <summary>
        /// Works in place on the parsed response, before status and the success default are added.
        /// </summary>
        private static void NormalizeResponse(Dictionary<string, object> result)
        {
            // Only a string that bool.TryParse accepts is converted; a bool is already right, and
            // other values are left as they are.
            if (result.TryGetValue("success", out var successValue) &&
                successValue is string successText &&
                bool.TryParse(successText, out var parsedSuccess))
            {
                result["success"] = parsedSuccess;
            }

            // Copies fields from a nested "user" object to the top level, never overwriting a
            // top-level key that is already set.
            if (result.TryGetValue("user", out var userObj) && userObj is not null)
            {
                try
                {
                    // A nested object usually arrives from Newtonsoft as a JObject; anything else
                    // is converted, and when that fails the catch skips the whole flattening.
                    var user = userObj as JObject ?? JObject.FromObject(userObj);

                    if (!result.ContainsKey("user_id"))
                    {
                        // Falls back to "id" only when "user_id" is absent or null; a blank value
                        // is not copied.
                        var uid = user["user_id"]?.ToString();
                        if (uid is null)
                            uid = user["id"]?.ToString();

                        if (!string.IsNullOrWhiteSpace(uid))
                            result["user_id"] = uid;
                    }

                    if (!result.ContainsKey("nome"))
                    {
                        if (!string.IsNullOrWhiteSpace(user["nome"]?.ToString()))
                            result["nome"] = user["nome"]!.ToString();
                    }

                    if (!result.ContainsKey("email"))
                    {
                        if (!string.IsNullOrWhiteSpace(user["email"]?.ToString()))
                            result["email"] = user["email"]!.ToString();
                    }

                    if (!result.ContainsKey("role"))
                    {
                        if (!string.IsNullOrWhiteSpace(user["role"]?.ToString()))
                            result["role"] = user["role"]!.ToString();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Safe to call more than once; after disposal the clients can no longer send.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;

            _httpJson.Dispose();
            _httpNoAuthRetry.Dispose();
            _httpDownload.Dispose();
            _refreshLock.Dispose();
        }

        /// <summary>
        /// Builds the same absolute URL the request methods use, for callers that send on their
        /// own.
        /// </summary>
        public string BuildUrl(string endpoint) => Url(endpoint);

        /// <summary>
        /// Applies the current token and the default headers before handing out the download
        /// client, so a caller's requests get the session header through BearerHandler.
        /// </summary>
        internal HttpClient DownloadHttpClient
        {
            get
            {
                ApplyJwt();
                EnsureDefaultHeaders();
                return _httpDownload;
            }
        }

        /// <summary>
        /// Adds the session's current Bearer header to each request it sends, unless the request
        /// already carries one.
        /// </summary>
        private sealed class BearerHandler : DelegatingHandler
        {
            private readonly ApiClientCore _owner;

            public BearerHandler(ApiClientCore owner, HttpMessageHandler inner) : base(inner) => _owner = owner;

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // A header set on the request itself wins; otherwise the current shared header, or
                // none, is added at send time.
                request.Headers.Authorization ??= _owner._authHeader;
                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
