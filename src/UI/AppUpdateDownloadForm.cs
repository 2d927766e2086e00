/*
 * Downloads an update installer while showing a modal, always-on-top progress window. TryDownload
 * creates and shows the form; its Load event starts AppUpdateService.DownloadInstallerAsync on the
 * thread pool with the URL, hash and a cancellation token. Progress and the final outcome are
 * passed back to the UI thread through BeginInvoke, which sets the outcome fields and then closes
 * the form. After ShowDialog returns, TryDownload reads CompletedOk, SavedPath and Error. Both the
 * Cancel button and closing the window cancel the shared token source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 更新包下载窗口（带进度条与取消；强制置顶）。
    /// </summary>
    internal sealed class AppUpdateDownloadForm : Form
    {
        private readonly string _downloadUrl;
        private readonly string _sha256Hex;
        private readonly Label _lblStatus;
        private readonly ProgressBar _bar;
        private readonly Label _lblDetail;
        private readonly Button _btnCancel;
        /// <summary>
        /// Created in OnLoadStartDownload, so it is null before the form loads; the cancel and
        /// closing handlers check for that.
        /// </summary>
        private CancellationTokenSource _cts;
        private string _savedPath;
        /// <summary>
        /// Set only on the UI thread inside BeginInvoke callbacks, either on cancellation or on
        /// failure.
        /// </summary>
        private Exception _error;
        /// <summary>
        /// True only after a successful download, and set before Close so TryDownload sees it once
        /// ShowDialog returns.
        /// </summary>
        private bool _completedOk;

        internal string SavedPath => _savedPath;
        internal bool CompletedOk => _completedOk;
        internal Exception Error => _error;

        internal AppUpdateDownloadForm(
            string downloadUrl,
            string sha256Hex,
            string versionLabel)
        {
            _downloadUrl = downloadUrl;
            _sha256Hex = sha256Hex;

            Text = "FireLorvara";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ClientSize = new Size(440, 168);
            BackColor = UiTheme.FormBack;
            Font = UiTheme.DefaultUiFont;
            ForeColor = UiTheme.TextPrimary;

            _lblStatus = new Label
            {
                AutoSize = false,
                Location = new Point(20, 18),
                Size = new Size(400, 24),
                Text = string.IsNullOrWhiteSpace(versionLabel)
                    ? UiLanguageStore.UiText("正在下载更新…", "Downloading update…")
                    : string.Format(UiLanguageStore.UiText("正在下载 {0}…", "Downloading {0}…"), versionLabel.Trim()),
                ForeColor = UiTheme.TextPrimary
            };

            // Starts as a marquee because the size is unknown; ApplyProgress switches to a
            // continuous bar once a positive total is reported.
            _bar = new ProgressBar
            {
                Location = new Point(20, 52),
                Size = new Size(400, 22),
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Minimum = 0,
                Maximum = 100
            };

            _lblDetail = new Label
            {
                AutoSize = false,
                Location = new Point(20, 86),
                Size = new Size(400, 22),
                Text = UiLanguageStore.UiText("请稍候，下载完成后将关闭 PowerPoint 并启动安装。", "Please wait. PowerPoint will close after download."),
                ForeColor = UiTheme.TextSecondary
            };

            _btnCancel = new Button
            {
                Text = UiLanguageStore.UiText("取消", "Cancel"),
                Size = new Size(88, 30),
                Location = new Point(332, 120)
            };
            _btnCancel.Click += OnCancelClick;
            UiTheme.StyleSecondaryButton(_btnCancel);

            Controls.Add(_lblStatus);
            Controls.Add(_bar);
            Controls.Add(_lblDetail);
            Controls.Add(_btnCancel);

            // The download starts on Load, not in the constructor, so the window handle that
            // BeginInvoke needs already exists.
            Load += OnLoadStartDownload;
            FormClosing += OnFormClosing;
        }

        /// <summary>在主线程 ShowDialog 并在线程池中下载。</summary>
        internal static bool TryDownload(
            IWin32Window owner,
            string downloadUrl,
            string sha256Hex,
            string versionLabel,
            out string savedPath,
            out string errorMessage)
        {
            savedPath = null;
            errorMessage = null;
            using (var form = new AppUpdateDownloadForm(
                       downloadUrl,
                       sha256Hex,
                       versionLabel))
            {
                OfficeModalHelper.PrepareWinFormsModal(form);
                // Reapplies TopMost so the window stays on top whatever PrepareWinFormsModal set.
                form.TopMost = true;
                form.ShowDialog();
                if (form.CompletedOk)
                {
                    savedPath = form.SavedPath;
                    return true;
                }

                // Uses the generic message when the form closed with neither success nor a
                // recorded error.
                errorMessage = form.Error?.Message ?? UiLanguageStore.UiText("下载已取消或失败。", "Download cancelled or failed.");
                return false;
            }
        }

        private void OnLoadStartDownload(object sender, EventArgs e)
        {
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The work runs on the thread pool so the dialog stays responsive; the same token goes
            // to Task.Run and to the download.
            Task.Run(async () =>
            {
                try
                {
                    var path = await AppUpdateService.DownloadInstallerAsync(
                            _downloadUrl,
                            _sha256Hex,
                            (received, total) =>
                            {
                                // The callback runs off the UI thread; it skips updates once the
                                // form is disposed and swallows BeginInvoke failures so a failed
                                // progress report does not abort the download.
                                if (IsDisposed)
                                    return;
                                try
                                {
                                    BeginInvoke(new Action(() => ApplyProgress(received, total)));
                                }
                                catch
                                {
                                }
                            },
                            token)
                        .ConfigureAwait(false);

                    if (IsDisposed)
                        return;
                    BeginInvoke(new Action(() =>
                    {
                        _savedPath = path;
                        _completedOk = true;
                        DialogResult = DialogResult.OK;
                        Close();
                    }));
                }
                catch (OperationCanceledException)
                {
                    if (IsDisposed)
                        return;
                    BeginInvoke(new Action(() =>
                    {
                        // Cancellation becomes a new exception with a localized message, so
                        // TryDownload reports "cancelled" rather than a raw exception text.
                        _error = new OperationCanceledException(UiLanguageStore.UiText("已取消下载。", "Download cancelled."));
                        DialogResult = DialogResult.Cancel;
                        Close();
                    }));
                }
                catch (Exception ex)
                {
                    if (IsDisposed)
                        return;
                    BeginInvoke(new Action(() =>
                    {
                        _error = ex;
                        // Abort tells failure apart from Cancel in DialogResult, though
                        // TryDownload itself only checks CompletedOk and Error.
                        DialogResult = DialogResult.Abort;
                        Close();
                    }));
                }
            }, token);
        }

        private void ApplyProgress(long received, long? total)
        {
            // Example: 5,242,880 of 10,485,760 bytes gives 50 and shows "5.0 MB / 10.0 MB  (50%)";
            // the clamp keeps a count above total at 100.
            if (total.HasValue && total.Value > 0)
            {
                if (_bar.Style != ProgressBarStyle.Continuous)
                    _bar.Style = ProgressBarStyle.Continuous;
                var percent = (int)Math.Max(0L, Math.Min(100L, received * 100L / total.Value));
                _bar.Value = percent;
                _lblDetail.Text = FormatBytes(received) + " / " + FormatBytes(total.Value) + "  (" + percent + "%)";
                return;
            }

            // With an unknown or zero total, only the byte count received so far is shown.
            if (_bar.Style != ProgressBarStyle.Marquee)
                _bar.Style = ProgressBarStyle.Marquee;
            _lblDetail.Text = FormatBytes(received) + UiLanguageStore.UiText(" 已下载…", " downloaded…");
        }

        /// <summary>
        /// Uses 1024-based thresholds; for example 1536 gives "1.5 KB" and 500 gives "500 B".
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
                return bytes + " B";
            if (bytes < 1024 * 1024)
                return (bytes / 1024.0).ToString("0.0") + " KB";
            return (bytes / (1024.0 * 1024.0)).ToString("0.0") + " MB";
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            try
            {
                // Only requests cancellation; the form closes later, once the download task
                // reports OperationCanceledException. The button is disabled to prevent repeated
                // clicks.
                _cts?.Cancel();
            }
            catch
            {
            }

            _btnCancel.Enabled = false;
            _lblStatus.Text = UiLanguageStore.UiText("正在取消…", "Cancelling…");
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing with no outcome yet and no pending cancel, for example through the title
            // bar, stops the download in the background.
            if (!_completedOk && _error == null && _cts != null && !_cts.IsCancellationRequested)
            {
                try
                {
                    _cts.Cancel();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Disposes the token source along with the form; errors during disposal are ignored.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    _cts?.Dispose();
                }
                catch
                {
                }
            }

            base.Dispose(disposing);
        }
    }
}
