/*
 * Holds the user-visible text for the update prompt and the progress dialog, each with an English
 * default that callers can override at initialization. The brace placeholders in the templates are
 * replaced by ordinal string substitution elsewhere, so an overriding template must spell them
 * exactly.
 */
namespace DesktopUpdate;

public sealed class AppUpdateDialogStrings
{
    public string UpdateAvailableTitle { get; init; } = "Update available";
    public string UpdateAvailableMessageTemplate { get; init; } = "A new version is available.\n\nCurrent: {current}\nLatest: {latest}\n\nDo you want to update now?";

    public string WindowTitle { get; init; } = "Updating application";
    public string DownloadTitle { get; init; } = "Downloading update";
    public string StartingMessage { get; init; } = "Starting...";
    public string CancelButtonText { get; init; } = "Cancel";
    public string CancellingMessage { get; init; } = "Cancelling...";
    public string DownloadErrorTemplate { get; init; } = "Error downloading update: {error}";
    public string PreparingInstallationMessage { get; init; } = "Download completed. Preparing installation...";
    public string LaunchFailedMessage { get; init; } = "Unable to start the updater with administrator privileges.";
    public string ErrorTitle { get; init; } = "Error";
    /// <summary>
    /// Filled with readable byte sizes, and used only when the total download size is known.
    /// </summary>
    public string DownloadProgressTemplate { get; init; } = "{received} / {total}";
}
