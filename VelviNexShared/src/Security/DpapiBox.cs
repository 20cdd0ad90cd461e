/*
 * Encrypts and decrypts bytes with Windows DPAPI for the current user, mixing in Entropy.Get, so
 * Unprotect needs the same user and the same entropy inputs that Protect saw.
 */
using System.Security.Cryptography;

namespace VelviNex.Shared.Security;

public static class DpapiBox
{
    public static byte[] Protect(ReadOnlySpan<byte> data)
    {
        var entropy = Entropy.Get();
        return ProtectedData.Protect(data.ToArray(), entropy, DataProtectionScope.CurrentUser);
    }

    public static byte[] Unprotect(ReadOnlySpan<byte> protectedData)
    {
        var entropy = Entropy.Get();
        return ProtectedData.Unprotect(protectedData.ToArray(), entropy, DataProtectionScope.CurrentUser);
    }
}
