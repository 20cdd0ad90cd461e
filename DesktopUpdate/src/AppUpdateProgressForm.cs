/*
 * Shows a fixed modal dialog that downloads and checks an update file while reporting status and
 * progress, then closes with OK or Cancel. Loading the form starts the download; the service calls
 * back from any thread, and those callbacks are marshalled onto the UI thread before controls
 * change. The Cancel button and a user close during the download both trigger one shared
 * cancellation token. Every path out of the download sets a flag before closing so the closing
 * handler lets that close through, and on OK the caller reads the downloaded path.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using VelviNex.Shared.Formatting;
using VelviNex.Shared.Update.AppUpdater;

namespace DesktopUpdate;

internal sealed class AppUpdateProgressForm : Form
{
    private readonly string _url;
    private readonly string _expectedSha256;
    private readonly AppUpdateOptions _options;
    private readonly AppUpdateDialogStrings _strings;

    /// <summary>
    /// Cancelled by the Cancel button and passed to both the download and the short pause after it;
    /// disposed with the form.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set just before the form closes itself, once the download has stopped; until then a close by
    /// the user is turned into a cancel.
    /// </summary>
    private bool _downloadStopped;

    private ProgressBar _progressBar = null!;
    private Label _statusLabel = null!;
    private Label _percLabel = null!;
    private Button _cancelBtn = null!;

    public string? DownloadedFilePath { get; private set; }

    public AppUpdateProgressForm(string url, string expectedSha256, AppUpdateOptions options, AppUpdateDialogStrings strings)
    {
        _url = url;
        _expectedSha256 = expectedSha256 ?? "";
        _options = options;
        _strings = strings;

        InitializeComponent();

        // The download begins only once the form is loaded, so status and progress callbacks find
        // the controls already created.
        Load += async (_, _) => await StartDownload();

        // Alt+F4 closes the form even without a control box; while the download runs, that close
        // acts as the Cancel button, so the form stays until the download has stopped.
        FormClosing += (_, e) =>
        {
            if (e.CloseReason != CloseReason.UserClosing || _downloadStopped) return;
            e.Cancel = true;
            _cancelBtn.PerformClick();
        };
    }

    private void InitializeComponent()
    {
        Size = new Size(440, 200);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        Text = _strings.WindowTitle;
        ControlBox = false;

        var titleLabel = new Label
        {
            Text = _strings.DownloadTitle,
            Font = new Font("Segoe UI", 12f, FontStyle.Bold),
            Location = new Point(20, 20),
            AutoSize = true
        };

        _statusLabel = new Label
        {
            Text = _strings.StartingMessage,
            Location = new Point(20, 50),
            Size = new Size(390, 20),
            AutoEllipsis = true
        };

        _progressBar = new ProgressBar
        {
            Location = new Point(20, 80),
            Size = new Size(380, 25),
            Style = ProgressBarStyle.Continuous
        };

        _percLabel = new Label
        {
            Text = "0%",
            Location = new Point(360, 110),
            AutoSize = true
        };

        _cancelBtn = new Button
        {
            Text = _strings.CancelButtonText,
            Location = new Point(20, 130),
            Size = new Size(110, 30)
        };
        _cancelBtn.Click += (_, _) =>
        {
            _cancelBtn.Enabled = false;
            _statusLabel.Text = _strings.CancellingMessage;
            _cts.Cancel();
        };

        Controls.Add(titleLabel);
        Controls.Add(_statusLabel);
        Controls.Add(_progressBar);
        Controls.Add(_percLabel);
        Controls.Add(_cancelBtn);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cts.Dispose();
        }

        base.Dispose(disposing);
    }

    private async Task StartDownload()
    {
        try
        {
            var result = await AppUpdateDownloadService.DownloadUpdateAsync(
                _url,
                _expectedSha256,
                _options,
                UpdateStatusSafe,
                UpdateProgressSafe,
                _cts.Token).ConfigureAwait(true);

            if (!result.Success)
            {
                // A failure whose message is "cancelled", in any letter case, closes quietly
                // without an error box.
                if (string.Equals(result.Message, "cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    _downloadStopped = true;
                    DialogResult = DialogResult.Cancel;
                    Close();
                    return;
                }

                MessageBox.Show(
                    this,
                    _strings.DownloadErrorTemplate.Replace("{error}", result.Message ?? "", StringComparison.Ordinal),
                    _strings.ErrorTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);

                _downloadStopped = true;
                DialogResult = DialogResult.Cancel;
                Close();
                return;
            }

            DownloadedFilePath = result.DownloadedFilePath;
            _statusLabel.Text = _strings.PreparingInstallationMessage;
            // Keeps the preparing message visible briefly; a cancel during this pause raises
            // OperationCanceledException and ends with Cancel even though the path was already
            // stored.
            await Task.Delay(800, _cts.Token).ConfigureAwait(true);

            _downloadStopped = true;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            _downloadStopped = true;
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void UpdateStatusSafe(string text)
    {
        if (IsDisposed) return;
        // Callbacks may come from a worker thread; BeginInvoke queues the same call on the UI
        // thread without blocking the downloader.
        if (InvokeRequired)
        {
            BeginInvoke(new Action<string>(UpdateStatusSafe), text);
            return;
        }

        _statusLabel.Text = text;
    }

    private void UpdateProgressSafe(int percentage, long received, long total)
    {
        if (IsDisposed) return;
        if (InvokeRequired)
        {
            BeginInvoke(new Action<int, long, long>(UpdateProgressSafe), percentage, received, total);
            return;
        }

        // An unknown or zero total switches to a marquee bar and shows only the bytes received so
        // far.
        if (total <= 0)
        {
            _progressBar.Style = ProgressBarStyle.Marquee;
            _percLabel.Text = ByteSizeFormatter.Format(received);
            return;
        }

        _progressBar.Style = ProgressBarStyle.Continuous;
        // Clamped because ProgressBar.Value throws outside its 0 to 100 range; for example 104
        // becomes 100 and -2 becomes 0.
        percentage = Math.Max(0, Math.Min(100, percentage));
        _progressBar.Value = percentage;
        _percLabel.Text = string.Create(CultureInfo.InvariantCulture, $"{percentage}%");

        _statusLabel.Text = _strings.DownloadProgressTemplate
            .Replace("{received}", ByteSizeFormatter.Format(received), StringComparison.Ordinal)
            .Replace("{total}", ByteSizeFormatter.Format(total), StringComparison.Ordinal);
    }
}
