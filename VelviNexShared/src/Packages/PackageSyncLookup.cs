/*
 * Returns the first non-null server meta whose resolved id matches remoteId ignoring case, or null
 * when none matches or the input is null or blank.
 */
using System;
using System.Collections.Generic;

namespace VelviNex.Shared.Packages;

public static class PackageSyncLookup
{
    public static ContentMeta? FindByRemoteId(
        ContentKind kind,
        IEnumerable<ContentMeta?>? metas,
        string? remoteId)
    {
        if (metas is null || string.IsNullOrWhiteSpace(remoteId))
            return null;

        foreach (var meta in metas)
        {
            if (meta is null) continue;
            var id = PackageId.ResolveRemoteId(kind, meta);
            if (string.Equals(id, remoteId, StringComparison.OrdinalIgnoreCase))
                return meta;
        }

        return null;
    }
}
