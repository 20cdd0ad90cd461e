/*
 * Recomputes a package folder's hash and rewrites its meta.json with the id taken from the folder
 * name and the current UTC time, then returns the hash.
 */
using System;
using System.Globalization;
using System.IO;

namespace VelviNex.Shared.Packages;

public static class PackageLocalMetaWriter
{
    public static string WriteComputed(string folderPath, ContentKind kind, DateTimeOffset? utcNow = null)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
            throw new ArgumentException("folderPath inválido.", nameof(folderPath));
        if (!Directory.Exists(folderPath))
            throw new DirectoryNotFoundException(folderPath);

        // Trailing separators are trimmed first; otherwise GetFileName of "…/routes/bus_a/" would
        // return an empty name.
        var pkgId = PackageId.Normalize(kind, Path.GetFileName(folderPath.TrimEnd('\\', '/')));
        var hash = PackageHashing.ComputeFolderHash(folderPath);
        // The timestamp is in UTC, with milliseconds and a Z suffix, whatever the local time zone.
        var updatedAt = (utcNow ?? DateTimeOffset.UtcNow).UtcDateTime
            .ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

        PackageMetaIO.Write(folderPath, new LocalPackMeta
        {
            Id = pkgId,
            UltimaAtualizacao = updatedAt,
            VersaoHash = hash
        });

        return hash;
    }
}
