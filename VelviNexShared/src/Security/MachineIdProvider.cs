/*
 * Supplies the machine and user identifiers for Entropy: the registry MachineGuid and the current
 * Windows user's SID. Any failure yields a fixed placeholder instead of throwing, so the entropy
 * stays deterministic.
 */
using System.Security.Principal;
using Microsoft.Win32;

namespace VelviNex.Shared.Security;

public static class MachineIdProvider
{
    public static string GetMachineGuid()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid")?.ToString() ?? "unknown-machine";
        }
        catch { return "unknown-machine"; }
    }

    public static string GetUserSid()
    {
        try
        {
            return WindowsIdentity.GetCurrent().User?.Value ?? "unknown-sid";
        }
        catch { return "unknown-sid"; }
    }
}
