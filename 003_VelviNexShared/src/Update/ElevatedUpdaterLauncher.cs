using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace VelviNex.Shared.Update;

public static class ElevatedUpdaterLauncher
{
    public static void LaunchOrThrow(string localZipPath)
    {
        if (string.IsNullOrWhiteSpace(localZipPath))
            throw new ArgumentException("Caminho do zip inválido.", nameof(localZipPath));

        if (!File.Exists(localZipPath))
            throw new FileNotFoundException("Zip de update não encontrado.", localZipPath);

        var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var exePath = Environment.ProcessPath;

        if (string.IsNullOrWhiteSpace(exePath))
            throw new InvalidOperationException("Não foi possível determinar o executável atual.");

        var currentProcessId = Environment.ProcessId;

        Directory.CreateDirectory(UpdatePaths.GetUpdaterTempDir());
        var scriptPath = UpdatePaths.GetApplyScriptPath();

        var scriptContent = PowerShellUpdateScript.BuildApplyZipScript();

        File.WriteAllText(scriptPath, scriptContent);

        var pidStr = currentProcessId.ToString(CultureInfo.InvariantCulture);
        var args = $"-ExecutionPolicy Bypass -NoProfile -File \"{scriptPath}\" " +
                   $"-ProcessId {pidStr} " +
                   $"-ZipPath \"{localZipPath}\" " +
                   $"-InstallDir \"{appDir}\" " +
                   $"-ExePath \"{exePath}\"";

        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell",
            Arguments = args,
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Normal
        });

        Environment.Exit(0);
    }
}
