/*
 * Reads and writes a package folder's meta.json as LocalPackMeta. The read helpers return null
 * when the file is missing or unparsable or the value is absent, and the sync decision treats that
 * null as unknown.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using VelviNex.Shared;

namespace VelviNex.Shared.Packages;

public static class PackageMetaIO
{
    public static LocalPackMeta? TryRead(string folderPath)
    {
        try
        {
            var metaPath = PackagePaths.GetMetaPath(folderPath);
            if (!File.Exists(metaPath)) return null;
            return JsonConvert.DeserializeObject<LocalPackMeta>(File.ReadAllText(metaPath));
        }
        catch
        {
            return null;
        }
    }

    public static string? TryReadHash(string folderPath)
        => TryRead(folderPath)?.VersaoHash;

    public static DateTimeOffset? TryReadUpdatedAt(string folderPath)
        => ContentMetaReader.TryParseIsoUtc(TryRead(folderPath)?.UltimaAtualizacao);

    /// <summary>
    /// Creates the folder if needed and replaces any existing meta.json in full, as indented JSON.
    /// </summary>
    public static void Write(string folderPath, LocalPackMeta meta)
    {
        Directory.CreateDirectory(folderPath);
        var metaPath = PackagePaths.GetMetaPath(folderPath);
        var json = JsonConvert.SerializeObject(meta, Newtonsoft.Json.Formatting.Indented);
        File.WriteAllText(metaPath, json);
    }
}
