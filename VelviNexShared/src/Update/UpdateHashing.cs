/*
 * Streams a file through SHA-256 and returns 64 lowercase hex characters, two per byte, which the
 * download service compares with the server's hash.
 */
using System.Security.Cryptography;

namespace VelviNex.Shared.Update;

public static class UpdateHashing
{
    public static string ComputeSha256Hex(string filePath)
    {
        using var sha = SHA256.Create();
        using var fs = File.OpenRead(filePath);
        var hashBytes = sha.ComputeHash(fs);
        var sb = new System.Text.StringBuilder(hashBytes.Length * 2);
        foreach (var b in hashBytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
