using System.Diagnostics;
using RssCafe.Core;

namespace RssCafe;

/// <summary>
/// Checks the update server (or shows a reply already fetched), shows the announcement and the
/// changelog, and downloads and starts the installer, after which the program closes.
/// </summary>
internal sealed class UpdateForm : Form
{
    readonly AppSettings _settings;
    readonly Action _openSettings;
    readonly CancellationTokenSource _cts = new();
    CancellationTokenSource? _downloadCts;
    UpdateReply? _reply;
    readonly Label _status = new() { AutoSize = true, MinimumSize = new Size(400, 0), MaximumSize = new Size(520, 0), UseMnemonic = false, Margin = new Padding(0, 0, 0, 12) };
    readonly Label _changelogCaption = new() { AutoSize = true, Text = Loc.T("Update.Changelog"), Margin = new Padding(0, 0, 0, 3) };
    readonly TextBox _changelog = new()
    {
        Multiline = true,
        ReadOnly = true,
        BackColor = SystemColors.Window,
        ScrollBars = ScrollBars.Vertical,
        Size = new Size(520, 220),
        Margin = new Padding(0, 0, 0, 12),
    };
    readonly ProgressBar _progress = new() { Size = new Size(520, 20), Margin = new Padding(0, 0, 0, 12) };
    readonly LinkLabel _settingsLink = new() { AutoSize = true, Text = Loc.T("Update.Settings") };
    readonly Button _download = UiKit.MakeButton(Loc.T("Update.Download"));
    readonly Button _cancelDownload = UiKit.MakeButton(Loc.T("Dialog.Cancel"));
    readonly Button _close = UiKit.MakeButton(Loc.T("Dialog.Close"), DialogResult.Cancel);

    public UpdateForm(AppSettings settings, UpdateReply? initial, Action openSettings)
    {
        _settings = settings;
        _openSettings = openSettings;
        UiKit.SetupDialog(this, Loc.T("Update.Title"));
        var root = UiKit.NewRoot();
        foreach (var control in new Control[] { _status, _changelogCaption, _changelog, _progress })
            UiKit.AddControl(root, control);
        _settingsLink.LinkClicked += (_, _) => OpenSettings();
        UiKit.AddControl(root, _settingsLink);
        _download.Click += async (_, _) => await DownloadAsync();
        _cancelDownload.Click += (_, _) => _downloadCts?.Cancel();
        UiKit.AddControl(root, UiKit.ButtonRow(_close, _cancelDownload, _download));
        CancelButton = _close;
        ShowBusy(Loc.T("Update.Checking"));
        FormClosed += (_, _) => _cts.Cancel();
        // A reply handed in (from the update popup) is shown as it is; otherwise the check runs
        // once the window is up.
        if (initial is not null) Load += async (_, _) => await ShowReplyAsync(initial);
        else Load += async (_, _) => await CheckAsync();
        UiKit.Finish(this, root);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cts.Dispose();
            _downloadCts?.Dispose();
        }
        base.Dispose(disposing);
    }

    void ShowBusy(string text)
    {
        _status.Text = text;
        _changelogCaption.Visible = _changelog.Visible = false;
        _progress.Visible = _download.Visible = _cancelDownload.Visible = false;
    }

    async Task CheckAsync()
    {
        ShowBusy(Loc.T("Update.Checking"));
        try
        {
            var outcome = await UpdateClient.CheckAsync(_settings, _cts.Token);
            await ShowReplyAsync(outcome.Reply);
        }
        catch (OperationCanceledException) { /* closed */ }
    }

    async Task ShowReplyAsync(UpdateReply reply)
    {
        _reply = reply;
        if (reply.Kind != UpdateReplyKind.OkUpdate)
        {
            // An error reply or a failed check carries its own wording.
            _status.Text = reply.Kind == UpdateReplyKind.UpToDate
                ? Loc.T("Update.UpToDate", AppInfo.VersionDisplay)
                : reply.Text.Trim();
            return;
        }

        _status.Text = reply.Text.Trim();
        _download.Visible = true;
        _download.Enabled = !string.IsNullOrWhiteSpace(reply.DownloadUrl);
        if (!_download.Enabled) _status.Text += Environment.NewLine + Environment.NewLine + Loc.T("Update.ErrBadLink");
        AcceptButton = _download;
        _changelogCaption.Visible = _changelog.Visible = true;
        _changelog.Text = Loc.T("Update.ChangelogLoading");
        try
        {
            var changelog = await UpdateClient.ChangelogAsync(_settings, _cts.Token);
            // A newer check may have replaced the reply meanwhile.
            if (_reply != reply) return;
            _changelog.Text = UiKit.TextBoxLines(changelog.Failed || changelog.Reply.Kind == UpdateReplyKind.Error
                ? Loc.T("Update.ChangelogFailed", changelog.Reply.Text.Trim())
                : changelog.Reply.Text.Trim());
        }
        catch (OperationCanceledException) { /* closed */ }
    }

    async void OpenSettings()
    {
        if (_downloadCts is not null) return;
        _openSettings();
        // The channel may have changed, so the answer is asked again.
        await CheckAsync();
    }

    async Task DownloadAsync()
    {
        if (_reply?.DownloadUrl is not { } url || _downloadCts is not null) return;
        _downloadCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        _download.Enabled = false;
        _settingsLink.Enabled = false;
        _cancelDownload.Visible = true;
        _progress.Value = 0;
        _progress.Visible = true;
        var status = _status.Text;
        _status.Text = Loc.T("Update.Downloading", 0);
        var progress = new Progress<int>(p =>
        {
            _progress.Value = Math.Max(0, Math.Min(100, p));
            if (_downloadCts is not null) _status.Text = Loc.T("Update.Downloading", p);
        });
        try
        {
            var path = await UpdateClient.DownloadAsync(url, progress, _downloadCts.Token);
            _status.Text = Loc.T("Update.Starting");
            try
            {
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
            {
                _status.Text = Loc.T("Update.StartFailed", ex.Message);
                return;
            }
            // The installer replaces the program's files, so the program gets out of its way.
            Application.Exit();
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed) _status.Text = status + Environment.NewLine + Environment.NewLine + Loc.T("Update.Cancelled");
        }
        catch (UpdateException ex)
        {
            _status.Text = ex.Message;
        }
        finally
        {
            _downloadCts.Dispose();
            _downloadCts = null;
            if (!IsDisposed)
            {
                _cancelDownload.Visible = false;
                _progress.Visible = false;
                _download.Enabled = true;
                _settingsLink.Enabled = true;
            }
        }
    }
}
