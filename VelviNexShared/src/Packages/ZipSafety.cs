/*
 * Rejects a zip if any entry name, once combined with the destination, would resolve outside that
 * folder, such as "../x"; it only checks and extracts nothing.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace VelviNex.Shared.Packages;

public static class ZipSafety
{
    public static void ValidateEntries(string zipPath, string destinationPath)
    {
        using var archive = ZipFile.OpenRead(zipPath);
        var destinationFullPath = Path.GetFullPath(destinationPath);
        // The trailing separator keeps "/data/pkg2/x" from passing the prefix test for
        // "/data/pkg".
        if (!destinationFullPath.EndsWith(Path.DirectorySeparatorChar))
            destinationFullPath += Path.DirectorySeparatorChar;

        foreach (var entry in archive.Entries)
        {
            var entryFullPath = Path.GetFullPath(Path.Combine(destinationPath, entry.FullName));
            if (!entryFullPath.StartsWith(destinationFullPath, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Unsafe zip entry: " + entry.FullName);
        }
    }
}
