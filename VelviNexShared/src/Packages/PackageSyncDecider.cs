/*
 * Decides whether a server package should replace the local copy, judged by the local folder's
 * primary file and meta.json. A matching hash or a newer local meta timestamp means keep the local
 * copy. A missing folder or primary file, a newer remote timestamp or a differing remote hash
 * means update.
 */
using System;
using System.IO;

namespace VelviNex.Shared.Packages;

public static class PackageSyncDecider
{
    /// <summary>
    /// True only when both the package folder and its exact &lt;id&gt;&lt;ext&gt; file exist; blank
    /// inputs give false.
    /// </summary>
    public static bool HasInstalledPrimary(string baseDir, ContentKind kind, string id)
    {
        if (string.IsNullOrWhiteSpace(baseDir) || string.IsNullOrWhiteSpace(id))
            return false;

        var packageDir = PackagePaths.GetPackageFolder(baseDir, kind, id);
        if (!Directory.Exists(packageDir))
            return false;

        var primary = PackagePaths.GetPrimaryFilePath(packageDir, kind, id);
        return File.Exists(primary);
    }

    public static bool ShouldApplyRemoteUpdate(
        string baseDir,
        ContentKind kind,
        string remoteId,
        string? remoteHash,
        DateTimeOffset? remoteUpdatedAt)
    {
        var localDir = PackagePaths.GetPackageFolder(baseDir, kind, remoteId);
        return ShouldApplyRemoteUpdateForFolder(localDir, kind, remoteId, remoteHash, remoteUpdatedAt);
    }

    public static bool ShouldApplyRemoteUpdateForFolder(
        string localDir,
        ContentKind kind,
        string remoteId,
        string? remoteHash,
        DateTimeOffset? remoteUpdatedAt)
    {
        // No local folder at all means a fresh install.
        if (!Directory.Exists(localDir)) return true;

        var primaryPath = PackagePaths.GetPrimaryFilePath(localDir, kind, remoteId);

        // Compatibilidade com exports antigos de rota (ex.: arquivo principal com sufixo diferente).
        if (!File.Exists(primaryPath))
        {
            var ext = PackagePaths.GetPrimaryExtension(kind);
            try
            {
                // Only the top level is searched; no match, several matches or a listing error all
                // count as needing the update.
                var candidates = Directory.GetFiles(localDir, "*" + ext);
                // Só aceita fallback quando for determinístico (único arquivo com a extensão principal)
                if (candidates.Length == 1)
                    primaryPath = candidates[0];
                else
                    return true;
            }
            catch { return true; }
        }

        var localHash = PackageMetaIO.TryReadHash(localDir);

        if (!string.IsNullOrWhiteSpace(remoteHash) &&
            !string.IsNullOrWhiteSpace(localHash) &&
            string.Equals(localHash, remoteHash, StringComparison.Ordinal))
            return false;

        var localUpdatedAt = PackageMetaIO.TryReadUpdatedAt(localDir);

        // Timestamps are checked before hashes, so a newer local edit wins even against a
        // differing hash: with local hash "a", remote "b", local time 10:00 and remote 09:00, the
        // method returns false. Equal timestamps fall through to the hash rule.
        if (remoteUpdatedAt.HasValue && localUpdatedAt.HasValue)
        {
            // Guard against older remote metadata overriding a newer local unlocked edit.
            if (localUpdatedAt.Value > remoteUpdatedAt.Value)
                return false;

            if (remoteUpdatedAt.Value > localUpdatedAt.Value)
                return true;
        }

        // Without a local meta time, the primary file's last write time stands in; a file older
        // than the remote time, or one that cannot be read, means update.
        if (remoteUpdatedAt.HasValue && !localUpdatedAt.HasValue)
        {
            try
            {
                var fi = new FileInfo(primaryPath);
                var localLastWrite = new DateTimeOffset(fi.LastWriteTimeUtc, TimeSpan.Zero);
                if (localLastWrite < remoteUpdatedAt.Value)
                    return true;
            }
            catch { return true; }
        }

        // Primary decision remains hash-based. Timestamp is a supporting guard.
        if (!string.IsNullOrWhiteSpace(remoteHash))
        {
            if (string.IsNullOrWhiteSpace(localHash) || !string.Equals(localHash, remoteHash, StringComparison.Ordinal))
                return true;
        }

        // Without reliable remote hash/timestamp, don't overwrite by default.
        return false;
    }
}
