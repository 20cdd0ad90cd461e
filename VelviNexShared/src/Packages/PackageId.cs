/*
 * Turns package ids into lowercase, folder-safe names, and picks the id for a server entry from
 * its Id or, failing that, its filename without extension.
 */
using System;
using System.Linq;

namespace VelviNex.Shared.Packages;

public static class PackageId
{
    public static string Normalize(ContentKind kind, string? id)
    {
        _ = kind;
        id = (id ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(id)) return "";

        var invalid = Path.GetInvalidFileNameChars();
        var safe = new string(id.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        // Runs of underscores collapse and edge underscores are stripped, so "Bus//A" becomes
        // "bus__a" and then "bus_a"; the kind argument plays no part.
        while (safe.Contains("__", StringComparison.Ordinal))
            safe = safe.Replace("__", "_", StringComparison.Ordinal);
        return safe.Trim('_');
    }

    public static string ResolveRemoteId(ContentKind kind, ContentMeta? meta)
    {
        if (meta is null) return "";

        var candidate = !string.IsNullOrWhiteSpace(meta.Id)
            ? meta.Id
            : Path.GetFileNameWithoutExtension(meta.Filename ?? "");
        return Normalize(kind, candidate);
    }
}
