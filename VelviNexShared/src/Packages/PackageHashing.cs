/*
 * Computes a lowercase hex SHA-256 over a folder's files, returning an empty string for a blank or
 * missing path.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace VelviNex.Shared.Packages;

public static class PackageHashing
{
    public static string ComputeFolderHash(string folderPath)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
            return "";

        using var sha = SHA256.Create();

        // Files named meta.json at any depth are excluded; the rest are sorted ignoring case so
        // the hash does not depend on enumeration order.
        var files = Directory
            .EnumerateFiles(folderPath, "*", SearchOption.AllDirectories)
            .Where(f => !string.Equals(Path.GetFileName(f), "meta.json", StringComparison.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();

        foreach (var file in files)
        {
            // Each file contributes its relative path with forward slashes, then its bytes, so
            // renaming or moving a file changes the hash.
            string rel = Path.GetRelativePath(folderPath, file).Replace('\\', '/');
            byte[] relBytes = Encoding.UTF8.GetBytes(rel);
            sha.TransformBlock(relBytes, 0, relBytes.Length, null, 0);

            byte[] data = File.ReadAllBytes(file);
            sha.TransformBlock(data, 0, data.Length, null, 0);
        }

        sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
        return Convert.ToHexString(sha.Hash!).ToLowerInvariant();
    }
}
