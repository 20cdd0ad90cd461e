/*
 * Messages ApiClientCore puts into error results, with plain defaults; the non-JSON message comes
 * from an optional factory or from a fixed English format.
 */
using System;

namespace VelviNex.Shared.Net
{
    public sealed class ApiClientStrings
    {
        public Func<string, string, string, string>? NonJsonResponseFactory { get; init; }

        public string BuildNonJsonResponse(string status, string contentType, string snippet)
        {
            if (NonJsonResponseFactory is not null)
                return NonJsonResponseFactory(status, contentType, snippet);

            // The default reads like "connection_error Non-JSON response. Status=502 Bad Gateway;
            // Content-Type=text/html; Body=...".
            return $"{ConnectionErrorPrefix} Non-JSON response. Status={status}; Content-Type={contentType}; Body={snippet}";
        }
        public string TimeoutMessage { get; init; } = "timeout";
        public string InvalidResponseMessage { get; init; } = "invalid_response";
        public string ConnectionErrorPrefix { get; init; } = "connection_error";
    }
}
