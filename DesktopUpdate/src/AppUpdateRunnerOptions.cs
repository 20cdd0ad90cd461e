/*
 * Groups what one update run needs: core options, dialog text, an optional error logger, and an
 * optional owner window for the dialogs.
 */
using System;
using System.Windows.Forms;
using VelviNex.Shared.Update.AppUpdater;

namespace DesktopUpdate;

public sealed class AppUpdateRunnerOptions
{
    public required AppUpdateOptions CoreOptions { get; init; }
    public required AppUpdateDialogStrings DialogStrings { get; init; }
    public Action<Exception, string>? ErrorLogger { get; init; }
    public IWin32Window? Owner { get; init; }
}
