/*
 * Lists installed packages of one content kind by scanning the kind's folder under a base
 * directory. Each subfolder name is taken as an Id, and the subfolder counts only if its primary
 * file, located through PackagePaths, exists. GetPrimaryPathForId rescans the disk on every call
 * and searches that list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelviNex.Shared.Packages;

public sealed record InstalledContentEntry(
    string Id,
    string FolderPath,
    string PrimaryFilePath);

public static class InstalledContentCatalog
{
    public static IReadOnlyList<InstalledContentEntry> ListInstalled(string baseDir, ContentKind kind)
    {
        string kindDir = Path.Combine(baseDir, PackagePaths.GetFolderName(kind));
        if (!Directory.Exists(kindDir))
        {
            return Array.Empty<InstalledContentEntry>();
        }

        var list = new List<InstalledContentEntry>();
        foreach (var dir in Directory.EnumerateDirectories(kindDir))
        {
            var id = Path.GetFileName(dir);
            if (string.IsNullOrWhiteSpace(id))
            {
                continue;
            }

            string primary = PackagePaths.GetPrimaryFilePath(dir, kind, id);
            if (!File.Exists(primary))
            {
                continue;
            }

            list.Add(new InstalledContentEntry(Id: id, FolderPath: dir, PrimaryFilePath: primary));
        }

        // Sorting uses the current culture and ignores case, so the order can differ between
        // cultures.
        return list.OrderBy(x => x.Id, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Localiza o ficheiro canónico do Id sob uma única implementação sem segundos caminhos paralelos no aplicador.</summary>
    public static string? GetPrimaryPathForId(string baseDir, ContentKind kind, string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        // The Id match ignores case, so "Bus" and "bus" both return the first matching folder in
        // sorted order.
        var row = ListInstalled(baseDir, kind)
            .FirstOrDefault(x => x.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
        return row?.PrimaryFilePath;
    }
}
