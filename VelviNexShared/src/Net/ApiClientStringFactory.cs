/*
 * Builds ApiClientStrings from a lookup function t, called with a key and "network". The non-JSON
 * message is a template in which {connection_error}, {status}, {ct} and {snippet} are replaced in
 * order. The template is looked up on each call, so the message follows the lookup at that moment.
 */
using System;

namespace VelviNex.Shared.Net
{
    public static class ApiClientStringFactory
    {
        public static ApiClientStrings Create(
            Func<string, string, string> t)
        {
            ArgumentNullException.ThrowIfNull(t);

            return new ApiClientStrings
            {
                TimeoutMessage = t("timeout_error", "network"),
                InvalidResponseMessage = t("invalid_response", "network"),
                ConnectionErrorPrefix = t("connection_error", "network"),
                NonJsonResponseFactory = (status, contentType, snippet) =>
                    t("non_json_response", "network")
                        .Replace("{connection_error}", t("connection_error", "network"), StringComparison.Ordinal)
                        .Replace("{status}", status, StringComparison.Ordinal)
                        .Replace("{ct}", contentType, StringComparison.Ordinal)
                        .Replace("{snippet}", snippet, StringComparison.Ordinal)
            };
        }
    }
}
