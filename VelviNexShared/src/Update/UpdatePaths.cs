/*
 * Names the fixed temp subfolder and script file where the elevated updater's PowerShell script is
 * written before launch.
 */
using System.IO;

namespace VelviNex.Shared.Update;

public static class UpdatePaths
{
    public const string UpdaterTempFolderName = "velvinex_updater";
    public const string ApplyScriptFileName = "apply_update.ps1";

    public static string GetUpdaterTempDir() => Path.Combine(Path.GetTempPath(), UpdaterTempFolderName);

    public static string GetApplyScriptPath() => Path.Combine(GetUpdaterTempDir(), ApplyScriptFileName);
}
