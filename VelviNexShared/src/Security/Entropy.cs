/*
 * Derives a 32-byte DPAPI entropy by SHA-256 hashing the machine GUID, user SID, optional
 * VELVINEX_KEY variable and a fixed suffix joined by "|"; changing any input makes older protected
 * data unreadable.
 */
using System.Security.Cryptography;
using System.Text;

namespace VelviNex.Shared.Security;

public static class Entropy
{
    public static byte[] Get()
    {
        var machineGuid = MachineIdProvider.GetMachineGuid();
        var sid = MachineIdProvider.GetUserSid();
        var mix = Environment.GetEnvironmentVariable("VELVINEX_KEY") ?? "";
        var raw = $"{machineGuid}|{sid}|{mix}|velvinex-v1";
        return SHA256.HashData(Encoding.UTF8.GetBytes(raw));
    }
}
