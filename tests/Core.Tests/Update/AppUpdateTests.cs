/*
 * Tests the app updater: version checks against the shared test server, the download service with
 * its progress, hash checking, cancellation and resume, and the PowerShell script that applies a
 * downloaded zip. The constructor publishes one random payload under two version names, plus a
 * non-version file, in the server's updates/demo folder. The download tests get the URL and
 * expected hash that a check would report. The script tests run pwsh as a separate process and
 * check the install folder and the zip afterwards.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using Core.Tests.Net;
using VelviNex.Shared.Update;
using VelviNex.Shared.Update.AppUpdater;
using Xunit;

namespace Core.Tests.Update;

public class AppUpdateTests : IClassFixture<ServerFixture>
{
    private readonly ServerFixture _f;
    /// <summary>
    /// A 400,000-byte random payload makes the hash check meaningful and is large enough to cut off
    /// partway in the resume test.
    /// </summary>
    private readonly byte[] _zip = RandomNumberGenerator.GetBytes(400_000);

    public AppUpdateTests(ServerFixture fixture)
    {
        _f = fixture;
        var dir = Directory.CreateDirectory(Path.Combine(_f.DataDir, "updates", "demo")).FullName;
        // Both version files hold the same bytes. The check must rank "1.10" above "1.2.0", which
        // only a numeric comparison of the parts does, while notes.zip is not counted as a
        // version.
        File.WriteAllBytes(Path.Combine(dir, "1.2.0.zip"), _zip);
        File.WriteAllBytes(Path.Combine(dir, "1.10.zip"), _zip);
        File.WriteAllBytes(Path.Combine(dir, "notes.zip"), new byte[1]);
    }

    private AppUpdateOptions Options(string current = "1.0", string? baseUrl = null) =>
        new() { AppName = "demo", ApiBaseUrlFactory = () => baseUrl ?? _f.Server.BaseUrl + "/", CurrentVersion = current };

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    [Fact]
    public async Task The_check_finds_the_highest_version_or_none_and_reports_failures()
    {
        var found = await AppUpdateCore.CheckForUpdateAsync(Options("1.9.9"));
        // "1.9.9" is older than "1.10", so an update is reported. The download URL is per app, not
        // per version, and the expected hash is lower case.
        Assert.Equal((true, true, "1.10", _f.Server.BaseUrl + "/updates/demo/download", Sha(_zip)), (found.Success, found.UpdateAvailable, found.LatestVersion, found.DownloadUrl, found.ExpectedSha256));

        // The synchronous check treats "1.10.0" as equal to the published "1.10", so no update is
        // reported.
        var none = AppUpdateCore.CheckForUpdate(Options("1.10.0"));
        Assert.Equal((true, false), (none.Success, none.UpdateAvailable));

        var unknown = await AppUpdateCore.CheckForUpdateAsync(new AppUpdateOptions { AppName = "nope", ApiBaseUrlFactory = () => _f.Server.BaseUrl, CurrentVersion = "1.0" });
        Assert.Equal((false, "No updates are published for nope."), (unknown.Success, unknown.Message));

        // A blank base URL yields "invalid_response", while a URL under a path the server does not
        // serve yields a "connection_error: " message.
        Assert.Equal("invalid_response", (await AppUpdateCore.CheckForUpdateAsync(Options(baseUrl: " "))).Message);
        Assert.StartsWith("connection_error: ", (await AppUpdateCore.CheckForUpdateAsync(Options(baseUrl: _f.Server.BaseUrl + "/nothing"))).Message);
    }

    [Fact]
    public async Task A_download_reports_progress_and_checks_the_hash()
    {
        var url = _f.Server.BaseUrl + "/updates/demo/download";
        var statuses = new List<string>();
        var percents = new List<int>();

        // The progress callback receives the percentage first, and the last value reported is 100.
        // Statuses are reported in order: downloading, then validating.
        var ok = await AppUpdateDownloadService.DownloadUpdateAsync(url, Sha(_zip).ToUpperInvariant(), Options(), statuses.Add, (p, _, _) => percents.Add(p), default);
        Assert.True(ok.Success, ok.Message);
        Assert.Equal(_zip, File.ReadAllBytes(ok.DownloadedFilePath));
        Assert.Equal(100, percents[^1]);
        Assert.Equal(new[] { "downloading", "validating_update" }, statuses);
        File.Delete(ok.DownloadedFilePath);

        // A blank expected hash is refused before any download, and no file path is returned.
        var missing = await AppUpdateDownloadService.DownloadUpdateAsync(url, " ", Options(), null, null, default);
        Assert.Equal((false, "missing_update_hash", ""), (missing.Success, missing.Message, missing.DownloadedFilePath));
        // The custom message fills {expected} and {got}; "got" is the lower-case hash of the
        // received bytes. The base URL factory returns an empty string here, yet the download
        // still happens using the absolute URL.
        var wrong = await AppUpdateDownloadService.DownloadUpdateAsync(url, new string('0', 64), new AppUpdateOptions { AppName = "demo", ApiBaseUrlFactory = () => "", CurrentVersion = "1", Strings = new AppUpdateStrings { IntegrityFailedMessage = "expected {expected}, got {got}" } }, null, null, default);
        Assert.Equal("expected " + new string('0', 64) + ", got " + Sha(_zip), wrong.Message);

        using var cts = new CancellationTokenSource();
        // Cancelling from inside the progress callback ends the download with "cancelled".
        var cancelled = await AppUpdateDownloadService.DownloadUpdateAsync(url, Sha(_zip), Options(), null, (_, _, _) => cts.Cancel(), cts.Token);
        Assert.Equal((false, "cancelled"), (cancelled.Success, cancelled.Message));
    }

    [Fact]
    public async Task A_dropped_connection_is_retried_from_where_it_stopped()
    {
        // One server of the test's own: the first answer stops half way, the next must ask for the rest.
        using var listener = ServerFixture.Listener(out var url);
        string? range = null;
        _ = Task.Run(async () =>
        {
            var first = await listener.GetContextAsync();
            // The response announces the full length but sends only 100,000 bytes before aborting,
            // so the client sees a truncated body.
            first.Response.ContentLength64 = _zip.Length;
            first.Response.OutputStream.Write(_zip, 0, 100_000);
            first.Response.OutputStream.Flush();
            first.Response.Abort();
            var second = await listener.GetContextAsync();
            // The second request's Range header is recorded so the test can check where the client
            // resumed from.
            range = second.Request.Headers["Range"];
            // A 206 response with a matching Content-Range sends only the remaining bytes.
            second.Response.StatusCode = 206;
            second.Response.AddHeader("Content-Range", $"bytes 100000-{_zip.Length - 1}/{_zip.Length}");
            second.Response.ContentLength64 = _zip.Length - 100_000;
            second.Response.OutputStream.Write(_zip, 100_000, _zip.Length - 100_000);
            second.Response.Close();
        });

        var statuses = new List<string>();
        var result = await AppUpdateDownloadService.DownloadUpdateAsync(url, Sha(_zip), Options(), statuses.Add, null, default);
        Assert.True(result.Success, result.Message);
        // The client resumes from byte 100000 with an open-ended range.
        Assert.Equal("bytes=100000-", range);
        Assert.Equal(new[] { "downloading", "connection_unstable_retry", "resuming_download", "validating_update" }, statuses);
        Assert.Equal(_zip, File.ReadAllBytes(result.DownloadedFilePath));
        File.Delete(result.DownloadedFilePath);
    }

    private static (int ExitCode, string Output) RunApplyScript(string zip, string installDir)
    {
        var script = Path.Combine(Path.GetDirectoryName(zip)!, "apply.ps1");
        File.WriteAllText(script, PowerShellUpdateScript.BuildApplyZipScript());
        var psi = new ProcessStartInfo("pwsh") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        // The script is given int.MaxValue as the process id and /bin/true as the program to
        // start, a Unix program that exits at once.
        foreach (var arg in new[] { "-NoProfile", "-File", script, "-ProcessId", int.MaxValue.ToString(), "-ZipPath", zip, "-InstallDir", installDir, "-ExePath", "/bin/true" })
            psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        // One Enter answers the pause that a failed extraction waits in.
        process.StandardInput.WriteLine();
        process.StandardInput.Close();
        // Both output streams are read asynchronously before waiting, so a full pipe cannot block
        // the script. The wait gives up after two minutes.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(120_000), "pwsh did not finish");
        return (process.ExitCode, output.Result + error.Result);
    }

    [Fact]
    public void The_updater_script_applies_a_zip_and_refuses_an_escaping_one()
    {
        var dir = Directory.CreateTempSubdirectory("apply").FullName;
        var install = Directory.CreateDirectory(Path.Combine(dir, "app")).FullName;
        File.WriteAllText(Path.Combine(install, "app.txt"), "old");

        var good = Path.Combine(dir, "good.zip");
        using (var zip = ZipFile.Open(good, ZipArchiveMode.Create))
        {
            // The archive overwrites app.txt and adds a file in a subfolder that does not exist
            // yet.
            using (var w = new StreamWriter(zip.CreateEntry("app.txt").Open())) w.Write("new");
            using (var w = new StreamWriter(zip.CreateEntry("lib/extra.txt").Open())) w.Write("extra");
        }
        var run = RunApplyScript(good, install);
        Assert.True(File.ReadAllText(Path.Combine(install, "app.txt")) == "new", run.Output);
        Assert.Equal("extra", File.ReadAllText(Path.Combine(install, "lib", "extra.txt")));
        // After a successful apply, the script deletes the zip.
        Assert.False(File.Exists(good));

        var evil = Path.Combine(dir, "evil.zip");
        using (var zip = ZipFile.Open(evil, ZipArchiveMode.Create))
        {
            using (var w = new StreamWriter(zip.CreateEntry("fine.txt").Open())) w.Write("x");
            // This entry's path climbs out of the install folder.
            using (var w = new StreamWriter(zip.CreateEntry("../escaped.txt").Open())) w.Write("x");
        }
        run = RunApplyScript(evil, install);
        // The script exits with a nonzero code and prints the extraction failure and the Enter
        // prompt.
        Assert.NotEqual(0, run.ExitCode);
        Assert.True(run.Output.Contains("Failed to extract files") && run.Output.Contains("Press Enter to exit"), run.Output);
        // Not even the harmless entry was extracted, nothing escaped, and the failed zip is left
        // in place.
        Assert.False(File.Exists(Path.Combine(install, "fine.txt")) || File.Exists(Path.Combine(dir, "escaped.txt")));
        Assert.True(File.Exists(evil));
    }
}
