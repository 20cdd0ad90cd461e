/*
 * Lists the server packages that PackageSyncDecider says should be installed or replaced, each
 * paired with its normalized id. Null entries, entries without a filename and entries whose id
 * resolves to empty are skipped.
 */
using System.Collections.Generic;

namespace VelviNex.Shared.Packages;

public static class PackageSyncPlanner
{
    public static List<PackageSyncCandidate> BuildPendingRemoteUpdates(
        string baseDir,
        ContentKind kind,
        IEnumerable<ContentMeta?> serverMetas)
    {
        var pending = new List<PackageSyncCandidate>();

        foreach (var meta in serverMetas)
        {
            if (meta is null) continue;
            // A filename is needed because DownloadAndInstallAsync rejects metas without one.
            if (string.IsNullOrWhiteSpace(meta.Filename)) continue;

            var remoteId = PackageId.ResolveRemoteId(kind, meta);
            if (string.IsNullOrWhiteSpace(remoteId)) continue;

            var remoteUpdatedAt = ContentMetaReader.TryParseUpdatedAt(meta);
            if (!PackageSyncDecider.ShouldApplyRemoteUpdate(
                    baseDir,
                    kind,
                    remoteId,
                    meta.VersaoHash,
                    remoteUpdatedAt))
                continue;

            pending.Add(new PackageSyncCandidate(remoteId, meta));
        }

        return pending;
    }
}
