/*
 * Encrypts and decrypts content files with AES-GCM in a self-describing layout: magic, version
 * byte, mode byte, nonce, tag, ciphertext. Each mode has its own key, and the version and mode
 * bytes are authenticated as associated data, so a file decrypts only under the mode it was
 * written with. The public methods wrap file I/O around the private EncryptBytes/DecryptBytes pair
 * and report every failure as false instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelviNex.Shared.Crypto;

/// <summary>
/// These numbers are written at offset 5 and fed into the associated data, so renumbering them
/// makes existing files unreadable.
/// </summary>
public enum CryptoMode : byte
{
    Routes = 1,
    Vehicles = 2
}

public static class CryptoBridge
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("SBCR");
    /// <summary>
    /// Changing this makes IsSbcr reject all existing files, since it is checked in the header and
    /// included in the associated data.
    /// </summary>
    private const byte Version = 1;
    private const int NonceSize = 12; // AES-GCM standard
    private const int TagSize = 16;   // AES-GCM standard

    /// <summary>
    /// AES 256-bit key derived from text constant via SHA-256.
    /// </summary>
    private static byte[] DeriveKey(CryptoMode mode)
    {
        // The same text always yields the same 32-byte SHA-256 digest, so each mode's key is
        // deterministic and never stored in the file.
        var constant = mode == CryptoMode.Routes
            ? "<ROUTES_KEY_CONSTANT>"
            : "<VEHICLES_KEY_CONSTANT>";

        var keyMaterial = Encoding.UTF8.GetBytes(constant);
        return SHA256.HashData(keyMaterial);
    }

    /// <summary>
    /// Internal AAD to bind file-type and version (anti tamper/confusão).
    /// </summary>
    private static byte[] BuildAad(CryptoMode mode)
        => new[] { Version, (byte)mode };

    /// <summary>
    /// Reads the whole plaintext into memory and overwrites any existing output; any exception,
    /// including a missing input, gives false.
    /// </summary>
    public static bool Encrypt(CryptoMode mode, string inputPlaintextPath, string outputEncryptedPath)
    {
        try
        {
            var plain = File.ReadAllBytes(inputPlaintextPath);
            var encrypted = EncryptBytes(mode, plain);

            EnsureDir(outputEncryptedPath);
            File.WriteAllBytes(outputEncryptedPath, encrypted);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Goes through TryReadUtf8, so the output is the text re-encoded; Encoding.UTF8 makes
    /// WriteAllText emit a byte order mark.
    /// </summary>
    public static bool Decrypt(CryptoMode mode, string inputEncryptedPath, string outputPlaintextPath)
    {
        try
        {
            if (!TryReadUtf8(mode, inputEncryptedPath, out var text))
                return false;

            EnsureDir(outputPlaintextPath);
            File.WriteAllText(outputPlaintextPath, text, Encoding.UTF8);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// text is emptied first so it is defined on every false return. Checks run in order: file
    /// read, header, mode, then the tag inside DecryptBytes, whose CryptographicException is caught
    /// below.
    /// </summary>
    public static bool TryReadUtf8(CryptoMode mode, string inputPath, out string text)
    {
        text = string.Empty;

        try
        {
            var encrypted = File.ReadAllBytes(inputPath);

            if (!IsSbcr(encrypted, out var fileMode))
                return false;

            if (fileMode != mode)
                return false;

            var plain = DecryptBytes(mode, encrypted);
            text = Encoding.UTF8.GetString(plain);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool EncryptUtf8(CryptoMode mode, string utf8Text, string outputEncryptedPath)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(utf8Text);
            var encrypted = EncryptBytes(mode, plain);

            EnsureDir(outputEncryptedPath);
            File.WriteAllBytes(outputEncryptedPath, encrypted);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A header sniff only: magic and version are compared, but not the mode byte, length or tag,
    /// so true does not promise that TryReadUtf8 will succeed.
    /// </summary>
    public static bool IsEncryptedFile(string path)
    {
        try
        {
            using var fs = File.OpenRead(path);
            Span<byte> header = stackalloc byte[6];

            var read = fs.Read(header);
            if (read < 6)
                return false;

            return header[0] == Magic[0] &&
                   header[1] == Magic[1] &&
                   header[2] == Magic[2] &&
                   header[3] == Magic[3] &&
                   header[4] == Version;
        }
        catch
        {
            return false;
        }
    }

    private static void EnsureDir(string filePath)
    {
        var dir = Path.GetDirectoryName(filePath);
        // A bare file name has no directory part, so nothing is created.
        if (!string.IsNullOrWhiteSpace(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
    }

    private static bool IsSbcr(ReadOnlySpan<byte> bytes, out CryptoMode mode)
    {
        mode = default;

        // 34 bytes is the smallest valid file: 6 header bytes, a 12-byte nonce and a 16-byte tag
        // with empty ciphertext.
        if (bytes.Length < 4 + 1 + 1 + NonceSize + TagSize)
            return false;

        if (bytes[0] != Magic[0] ||
            bytes[1] != Magic[1] ||
            bytes[2] != Magic[2] ||
            bytes[3] != Magic[3])
            return false;

        if (bytes[4] != Version)
            return false;

        mode = (CryptoMode)bytes[5];
        // Any mode byte other than 1 or 2 fails here.
        return mode is CryptoMode.Routes or CryptoMode.Vehicles;
    }

    /// <summary>
    /// File layout:
    /// [4] Magic "SBCR"
    /// [1] Version
    /// [1] Mode
    /// [12] Nonce
    /// [16] Tag
    /// [N] CipherText
    /// </summary>
    private static byte[] EncryptBytes(CryptoMode mode, byte[] plaintext)
    {
        var key = DeriveKey(mode);
        // A fresh random nonce for each call, so encrypting the same text twice gives different
        // files.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        // GCM does not pad, so ciphertext length equals plaintext length.
        var cipher = new byte[plaintext.Length];

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plaintext, cipher, tag, BuildAad(mode));

        // Example: 100 plaintext bytes give a 134-byte file, with the ciphertext starting at
        // offset 34.
        var output = new byte[4 + 1 + 1 + NonceSize + TagSize + cipher.Length];

        Buffer.BlockCopy(Magic, 0, output, 0, 4);
        output[4] = Version;
        output[5] = (byte)mode;
        Buffer.BlockCopy(nonce, 0, output, 6, NonceSize);
        Buffer.BlockCopy(tag, 0, output, 6 + NonceSize, TagSize);
        Buffer.BlockCopy(cipher, 0, output, 6 + NonceSize + TagSize, cipher.Length);

        return output;
    }

    private static byte[] DecryptBytes(CryptoMode mode, byte[] encrypted)
    {
        if (!IsSbcr(encrypted, out var fileMode))
            throw new InvalidDataException("Formato inválido (SBCR esperado).");

        if (fileMode != mode)
            throw new InvalidDataException("Modo do arquivo não confere.");

        var key = DeriveKey(mode);

        var nonce = new byte[NonceSize];
        var tag = new byte[TagSize];

        var cipherLen = encrypted.Length - (6 + NonceSize + TagSize);
        if (cipherLen < 0)
            throw new InvalidDataException("Tamanho inválido.");

        var cipher = new byte[cipherLen];

        Buffer.BlockCopy(encrypted, 6, nonce, 0, NonceSize);
        Buffer.BlockCopy(encrypted, 6 + NonceSize, tag, 0, TagSize);
        Buffer.BlockCopy(encrypted, 6 + NonceSize + TagSize, cipher, 0, cipherLen);

        var plain = new byte[cipherLen];

        using var aes = new AesGcm(key, TagSize);
        // Throws if the tag does not match the key, nonce, ciphertext or associated data, so an
        // altered file never yields plaintext.
        aes.Decrypt(nonce, cipher, tag, plain, BuildAad(mode));

        return plain;
    }
}
