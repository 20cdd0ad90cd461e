using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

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

        Directory.CreateDirectory(UpdatePaths.GetUpdaterTempDir());
        var scriptPath = UpdatePaths.GetApplyScriptPath();

        var scriptContent = PowerShellUpdateScript.BuildApplyZipScript();

        File.WriteAllText(scriptPath, scriptContent);

        // The elevated PowerShell reads the script once, checks those bytes against the hash of the
        // text written here and runs only them, so a script replaced in the temp folder before the
        // start is refused instead of run.
        string scriptHash;
        using (var sha = SHA256.Create())
            scriptHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(scriptContent)));

        var pidStr = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
        var args = $"-ExecutionPolicy Bypass -NoProfile -Command \"$b = [IO.File]::ReadAllBytes({Quote(scriptPath)}); " +
                   $"if ([BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash($b)) -ne '{scriptHash}') {{ exit 1 }}; " +
                   "& ([ScriptBlock]::Create([Text.Encoding]::UTF8.GetString($b))) " +
                   $"-ProcessId {pidStr} " +
                   $"-ZipPath {Quote(localZipPath)} " +
                   $"-InstallDir {Quote(appDir)} " +
                   $"-ExePath {Quote(exePath)}\"";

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

    /// <summary>
    /// A PowerShell single-quoted literal; PowerShell also takes the typographic single quotes as
    /// quotes, so every kind is doubled.
    /// </summary>
    private static string Quote(string value) => "'" + Regex.Replace(value, "['\u2018-\u201B]", "$0$0") + "'";
}
