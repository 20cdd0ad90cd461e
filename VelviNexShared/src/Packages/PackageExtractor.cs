/*
 * Extracts a zip into a folder, optionally wiping the folder first. Entries are checked by
 * ZipSafety before extraction, which then overwrites existing files with the same names.
 */
using System.IO;
using System.IO.Compression;

namespace VelviNex.Shared.Packages;

public static class PackageExtractor
{
    public static void ExtractZipSafe(string zipPath, string destinationPath, bool cleanDestination = false)
    {
        if (cleanDestination && Directory.Exists(destinationPath))
        {
            Directory.Delete(destinationPath, recursive: true);
        }

        Directory.CreateDirectory(destinationPath);

        ZipSafety.ValidateEntries(zipPath, destinationPath);
        ZipFile.ExtractToDirectory(zipPath, destinationPath, overwriteFiles: true);
    }
}
