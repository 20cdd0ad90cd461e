/*
 * Runs one interactive update pass: it asks the core service whether a newer version exists, asks
 * the user, shows the progress dialog, then starts the downloaded installer with elevation. It
 * returns true only when that launch succeeds; a failed check, no update, a No answer, a non-OK
 * dialog or a missing file all return false. Exceptions go to the optional logger with a label
 * naming the step and never escape.
 */
using System;
using System.IO;
using System.Windows.Forms;
using VelviNex.Shared.Update;
using VelviNex.Shared.Update.AppUpdater;

namespace DesktopUpdate;

public static class AppUpdateRunner
{
    public static bool CheckAndApply(AppUpdateRunnerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        try
        {
            var result = AppUpdateCore.CheckForUpdate(options.CoreOptions);
            if (!result.Success || !result.UpdateAvailable)
                return false;

            // An empty latest version displays as "?" and a null current version as "0.0.0".
            var latest = string.IsNullOrWhiteSpace(result.LatestVersion) ? "?" : result.LatestVersion;
            var message = options.DialogStrings.UpdateAvailableMessageTemplate
                .Replace("{current}", options.CoreOptions.CurrentVersion ?? "0.0.0", StringComparison.Ordinal)
                .Replace("{latest}", latest, StringComparison.Ordinal);

            var choice = options.Owner is null
                ? MessageBox.Show(message, options.DialogStrings.UpdateAvailableTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information)
                : MessageBox.Show(options.Owner, message, options.DialogStrings.UpdateAvailableTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Information);

            if (choice != DialogResult.Yes)
                return false;

            string? downloaded = null;
            // The using block disposes the form, and with it its cancellation source, before the
            // installer is launched; only the path string is kept.
            using (var progressForm = new AppUpdateProgressForm(result.DownloadUrl, result.ExpectedSha256, options.CoreOptions, options.DialogStrings))
            {
                var dlgResult = options.Owner is null
                    ? progressForm.ShowDialog()
                    : progressForm.ShowDialog(options.Owner);

                if (dlgResult != DialogResult.OK)
                    return false;

                downloaded = progressForm.DownloadedFilePath;
            }

            // Checked again on disk, so a null path or a file removed after the download never
            // reaches the launcher.
            if (string.IsNullOrWhiteSpace(downloaded) || !File.Exists(downloaded))
                return false;

            try
            {
                ElevatedUpdaterLauncher.LaunchOrThrow(downloaded);
                return true;
            }
            catch (Exception ex)
            {
                options.ErrorLogger?.Invoke(ex, "AppUpdateRunner.LaunchOrThrow");
                MessageBox.Show(options.Owner, options.DialogStrings.LaunchFailedMessage, options.DialogStrings.ErrorTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
        catch (Exception ex)
        {
            options.ErrorLogger?.Invoke(ex, "AppUpdateRunner.CheckAndApply");
            return false;
        }
    }
}
