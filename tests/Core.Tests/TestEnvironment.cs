using System.Runtime.CompilerServices;

namespace Core.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// Points the home and config folders at a temporary one before any test runs, so profiles and
    /// the DPAPI stand-in's key never touch the real user folders.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        var home = Directory.CreateTempSubdirectory("core-tests-home").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
    }
}
