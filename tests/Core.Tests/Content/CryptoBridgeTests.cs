/*
 * Checks CryptoBridge file encryption per CryptoMode. Files and strings round-trip in the mode
 * that wrote them. Another mode, a flipped byte, a truncated or foreign file, or a missing file
 * yields false rather than an exception. Each test instance works in its own temporary folder.
 */
using VelviNex.Shared.Crypto;
using Xunit;

namespace Core.Tests.Content;

public class CryptoBridgeTests
{
    private readonly string _dir = Directory.CreateTempSubdirectory("crypto").FullName;

    private string P(string name) => Path.Combine(_dir, name);

    [Fact]
    public void Plain_files_and_text_round_trip_in_their_own_mode()
    {
        File.WriteAllText(P("plain.json"), "{\"nome\":\"Linha ção\"}");
        // Encrypt and Decrypt create missing output folders (sub/, out/), and non-ASCII text
        // survives the round trip.
        Assert.True(CryptoBridge.Encrypt(CryptoMode.Routes, P("plain.json"), P("sub/enc.rou")));
        Assert.True(CryptoBridge.IsEncryptedFile(P("sub/enc.rou")));
        Assert.True(CryptoBridge.Decrypt(CryptoMode.Routes, P("sub/enc.rou"), P("out/plain.json")));
        Assert.Equal("{\"nome\":\"Linha ção\"}", File.ReadAllText(P("out/plain.json")));

        Assert.True(CryptoBridge.EncryptUtf8(CryptoMode.Vehicles, "veículo", P("v.vel")));
        Assert.True(CryptoBridge.TryReadUtf8(CryptoMode.Vehicles, P("v.vel"), out var text));
        Assert.Equal("veículo", text);
        Assert.False(CryptoBridge.IsEncryptedFile(P("plain.json")));
    }

    [Fact]
    public void Other_mode_changed_byte_short_and_foreign_files_are_refused()
    {
        CryptoBridge.EncryptUtf8(CryptoMode.Vehicles, "veículo", P("v.vel"));
        Assert.False(CryptoBridge.TryReadUtf8(CryptoMode.Routes, P("v.vel"), out _));
        Assert.False(CryptoBridge.Decrypt(CryptoMode.Routes, P("v.vel"), P("x.json")));
        // A failed decrypt leaves no output file behind.
        Assert.False(File.Exists(P("x.json")));

        var bytes = File.ReadAllBytes(P("v.vel"));
        bytes[^1] ^= 1;
        File.WriteAllBytes(P("tampered.vel"), bytes);
        File.WriteAllBytes(P("short.vel"), bytes[..20]);
        File.WriteAllText(P("foreign.vel"), "PK not an encrypted file at all, long enough");
        foreach (var name in new[] { "tampered.vel", "short.vel", "foreign.vel", "missing.vel" })
            Assert.False(CryptoBridge.TryReadUtf8(CryptoMode.Vehicles, P(name), out _), name);

        // IsEncryptedFile still reports the 20-byte truncated file as encrypted although it cannot
        // be read. It is therefore no proof that decryption will succeed.
        Assert.True(CryptoBridge.IsEncryptedFile(P("short.vel")));
        Assert.False(CryptoBridge.IsEncryptedFile(P("missing.vel")));
        Assert.False(CryptoBridge.Encrypt(CryptoMode.Routes, P("missing.json"), P("y.rou")));
    }
}
