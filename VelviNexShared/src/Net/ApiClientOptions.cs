/*
 * Settings read by ApiClientCore: a required base-URL factory called on every URL build, a strings
 * factory, the User-Agent, and the JSON and refresh timeouts.
 */
using System;

namespace VelviNex.Shared.Net
{
    public sealed class ApiClientOptions
    {
        public required Func<string?> BaseUrlFactory { get; init; }
        public Func<ApiClientStrings> StringsFactory { get; init; } = () => new ApiClientStrings();
        public string UserAgent { get; init; } = "velvinex-client/1.0";
        public TimeSpan JsonTimeout { get; init; } = TimeSpan.FromSeconds(60);
        public TimeSpan RefreshTimeout { get; init; } = TimeSpan.FromSeconds(30);
    }
}
