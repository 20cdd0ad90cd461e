/*
 * Lists content metas of a given type through the shared ApiClientCore, so the calls share its
 * session and refresh handling.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using VelviNex.Shared.Packages;

namespace VelviNex.Shared.Net
{
    public sealed class ContentApiClient
    {
        private readonly ApiClientCore _api;

        public ContentApiClient(ApiClientCore api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        public Task<Dictionary<string, object>> ListMetasRawAsync(string type)
        {
            // The type is escaped as one path segment, so a slash in it cannot add a level; null
            // becomes an empty segment.
            return _api.GetJsonAsync("/metas/" + Uri.EscapeDataString(type ?? ""));
        }

        public async Task<List<ContentMeta>?> ListTypedMetasAsync(
            string type,
            string invalidResponseMessage,
            bool allowLegacyAliases = false)
        {
            var result = ContentMetaApiReader.FromDictionary(
                await ListMetasRawAsync(type).ConfigureAwait(false),
                invalidResponseMessage,
                allowLegacyAliases);

            // Callers get null, not an empty list, when the reader reports failure.
            return result.Success ? result.Items : null;
        }
    }
}
