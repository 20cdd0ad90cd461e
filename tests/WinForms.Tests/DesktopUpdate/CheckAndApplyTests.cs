/*
 * Runs AppUpdateRunner.CheckAndApply end to end against a StandInServer started over a fresh temp
 * data folder, which holds a single 3,000,000-byte zip at updates/demo/2.0.0.zip. Each test sets
 * up a FormWatcher that records and answers the message boxes and can act on any other form that
 * opens, such as the download dialog. It then checks the boolean result, the recorded boxes and
 * the entries passed to the error logger. Tests drive the no-update, decline, integrity, cancel,
 * close and launch-failure paths by changing the zip, the PATH or the dialog at the right moment.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using ContentServer;
using DesktopUpdate;
using VelviNex.Shared.Update.AppUpdater;
using Xunit;

namespace WinForms.Tests.DesktopUpdate;

public sealed class CheckAndApplyTests : IDisposable
{
    /// <summary>
    /// A new GUID per instance keeps each test's data folder apart, since xUnit builds a fresh
    /// instance for every test.
    /// </summary>
    private readonly string _data = Path.Combine(Path.GetTempPath(), "update-data-" + Guid.NewGuid().ToString("N"));
    private readonly string _zip;
    private readonly StandInServer _server;
    private readonly List<string> _logged = new List<string>();

    public CheckAndApplyTests()
    {
        // The zip is named after its version, and the prompt test expects "Latest: 2.0.0", which
        // matches that name.
        _zip = Path.Combine(Directory.CreateDirectory(Path.Combine(_data, "updates", "demo")).FullName, "2.0.0.zip");
        var bytes = new byte[3_000_000];
        // A fixed seed of 2 makes the zip content the same on every run.
        new Random(2).NextBytes(bytes);
        File.WriteAllBytes(_zip, bytes);
        _server = new StandInServer(0, _data, TimeSpan.FromMinutes(5));
        _server.Start();
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// MaxDownloadAttempts = 2 allows a single retry, which the close-during-download test depends
    /// on. The logger stores "where: ExceptionTypeName", so tests can assert exactly which failure
    /// was logged and where.
    /// </summary>
    private bool CheckAndApply(string current = "1.0.0") => AppUpdateRunner.CheckAndApply(new AppUpdateRunnerOptions
    {
        CoreOptions = new AppUpdateOptions { AppName = "demo", ApiBaseUrlFactory = () => _server.BaseUrl, CurrentVersion = current, MaxDownloadAttempts = 2 },
        DialogStrings = new AppUpdateDialogStrings(),
        ErrorLogger = (ex, where) => _logged.Add(where + ": " + ex.GetType().Name)
    });

    [Fact]
    public void No_update_returns_false_without_a_dialog()
    {
        using var watcher = new FormWatcher();
        // A current version of "2.0" against the served 2.0.0 is expected to count as up to date,
        // so no box may appear.
        Assert.False(CheckAndApply("2.0"));
        Assert.Empty(watcher.Boxes);
    }

    [Fact]
    public void Answering_No_returns_false()
    {
        using var watcher = new FormWatcher(_ => DialogResult.No);
        Assert.False(CheckAndApply());
        var box = watcher.Boxes.Single();
        Assert.Equal("Update available", box.Title);
        // The prompt separates the current and latest versions with a bare \n.
        Assert.Contains("Current: 1.0.0\nLatest: 2.0.0", box.Text);
    }

    [Fact]
    public void A_zip_changed_after_the_check_fails_the_integrity_check()
    {
        // The zip is replaced only once the prompt is showing, so the check has already seen the
        // original file. The three-byte download then fails verification, which is shown as an
        // error box but never reaches ErrorLogger.
        using var watcher = new FormWatcher(title =>
        {
            if (title == "Update available")
                File.WriteAllBytes(_zip, new byte[] { 1, 2, 3 });
            return DialogResult.Yes;
        });

        Assert.False(CheckAndApply());
        Assert.Equal(("Error", "Error downloading update: integrity_failed"), watcher.Boxes.Last());
        Assert.Empty(_logged);
    }

    [Fact]
    public void Cancelling_the_download_returns_false_without_an_error()
    {
        // The second callback receives the non-message-box form and clicks its Cancel button. Only
        // the prompt box is recorded, so a cancelled download shows no error.
        using var watcher = new FormWatcher(_ => DialogResult.Yes, form => form.Controls.OfType<Button>().Single(b => b.Text == "Cancel").PerformClick());
        Assert.False(CheckAndApply());
        Assert.Single(watcher.Boxes);
    }

    [Fact]
    public void Closing_the_dialog_during_the_download_cancels_it()
    {
        // The zip is away while the dialog opens, so the download waits 2 s to retry; the dialog is
        // closed meanwhile and the zip put back, which a download left running would then fetch.
        var before = Directory.GetFiles(Path.GetTempPath(), "velvinex_update_*.zip");
        using var watcher = new FormWatcher(title =>
        {
            if (title == "Update available")
                File.Move(_zip, _zip + ".away");
            return DialogResult.Yes;
        }, form =>
        {
            form.Close();
            File.Move(_zip + ".away", _zip);
        });

        Assert.False(CheckAndApply());
        // Waiting 3 s outlasts the 2 s retry delay. Comparing against the files from before means
        // only a temp zip written by this run would fail the assertion.
        System.Threading.Thread.Sleep(3000);
        Assert.Empty(Directory.GetFiles(Path.GetTempPath(), "velvinex_update_*.zip").Except(before));
        Assert.Single(watcher.Boxes);
    }

    [Fact]
    public void A_launch_without_powershell_is_logged_shown_and_returns_false()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // With PATH pointing at an empty folder, powershell cannot be found. Starting the updater
        // then throws Win32Exception, which is logged under AppUpdateRunner.LaunchOrThrow.
        Environment.SetEnvironmentVariable("PATH", Directory.CreateDirectory(Path.Combine(_data, "empty-path")).FullName);
        try
        {
            using var watcher = new FormWatcher(_ => DialogResult.Yes);
            Assert.False(CheckAndApply());
            Assert.Equal(("Error", "Unable to start the updater with administrator privileges."), watcher.Boxes.Last());
            Assert.Equal("AppUpdateRunner.LaunchOrThrow: Win32Exception", _logged.Single());
        }
        finally
        {
            // PATH is process-wide, so it is restored even on failure. Tests run serially because
            // of the assembly attribute in FormWatcher.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
