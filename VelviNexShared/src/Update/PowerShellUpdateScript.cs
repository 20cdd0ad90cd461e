/*
 * Supplies the PowerShell script that applies a downloaded update zip once the app has exited. It
 * waits for the given process to end plus one more second. It rejects zips whose entry names are
 * absolute, carry a drive letter or contain "../". It then extracts over the install folder with
 * overwrite, deletes the zip and starts the executable again from its own folder.
 */
namespace VelviNex.Shared.Update;

public static class PowerShellUpdateScript
{
    public static string BuildApplyZipScript()
    {
        // With $ErrorActionPreference set to Stop, any failure in the zip check or extraction
        // reaches the catch, which shows an error, waits for Enter and exits with code 1, leaving
        // the zip in place and the app not restarted.
        return """

            param(
              [Parameter(Mandatory=$true)][int]$ProcessId,
              [Parameter(Mandatory=$true)][string]$ZipPath,
              [Parameter(Mandatory=$true)][string]$InstallDir,
              [Parameter(Mandatory=$true)][string]$ExePath
            )

            $ErrorActionPreference = 'Stop'

            Write-Host 'Waiting for the application to close...' -ForegroundColor Cyan

            try {
              $p = Get-Process -Id $ProcessId -ErrorAction SilentlyContinue
              if ($p) { $p.WaitForExit() }
            } catch {}

            Start-Sleep -Seconds 1

            Write-Host 'Applying update...' -ForegroundColor Green

            function Assert-ZipSafe([string]$zipPath) {
              Add-Type -AssemblyName System.IO.Compression.FileSystem
              $zip = [System.IO.Compression.ZipFile]::OpenRead($zipPath)
              try {
                foreach ($e in $zip.Entries) {
                  $n = $e.FullName -replace '\\','/'
                  if ([string]::IsNullOrWhiteSpace($n)) { continue }
                  if ($n.StartsWith('/') -or $n.StartsWith('\')) { throw "Zip contém path absoluto: $n" }
                  if ($n -match '^[A-Za-z]:/') { throw "Zip contém drive absoluto: $n" }
                  if ($n.Contains('../') -or $n.Contains('..\')) { throw "Zip contém traversal: $n" }
                }
              } finally {
                $zip.Dispose()
              }
            }

            try {
              Assert-ZipSafe $ZipPath
              Expand-Archive -Path $ZipPath -DestinationPath $InstallDir -Force
            }
            catch {
              Write-Error 'Failed to extract files. The application may be in use or access was denied.' -ErrorAction Continue
              Read-Host 'Press Enter to exit...'
              exit 1
            }

            Remove-Item -Path $ZipPath -Force -ErrorAction SilentlyContinue

            Start-Process -FilePath $ExePath -WorkingDirectory (Split-Path $ExePath)

            """;
    }
}
