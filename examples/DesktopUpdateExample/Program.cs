// DesktopUpdate example: checks the server for a newer version of an app and, when the user agrees,
// downloads it, starts the updater script and exits (see README).
//   mono DesktopUpdateExample.exe <app> <serverUrl> [currentVersion]
using System;
using System.Windows.Forms;
using DesktopUpdate;
using VelviNex.Shared.Update.AppUpdater;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: DesktopUpdateExample <app> <serverUrl> [currentVersion]");
            return 2;
        }

        string app = args[0], server = args[1], current = args.Length > 2 ? args[2] : "1.0.0";
        Application.EnableVisualStyles();
        Console.WriteLine($"Checking {server} for updates of {app} (current {current}); the folder to update is {AppContext.BaseDirectory}");

        bool launched = AppUpdateRunner.CheckAndApply(new AppUpdateRunnerOptions
        {
            CoreOptions = new AppUpdateOptions { AppName = app, ApiBaseUrlFactory = () => server, CurrentVersion = current },
            DialogStrings = new AppUpdateDialogStrings(),
            ErrorLogger = (ex, where) => Console.WriteLine($"{where}: {ex.Message}")
        });

        // A launched updater exits the process inside CheckAndApply, so this line means no update ran.
        Console.WriteLine($"CheckAndApply returned {launched}");
        return 0;
    }
}
