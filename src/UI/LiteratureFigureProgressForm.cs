/*
 * Runs a caller-supplied function on a thread-pool thread while a fixed-size modal dialog shows a
 * marquee bar, a status label and a cancel button, then closes the dialog with OK or Cancel.
 * RunWork hooks the form's Shown event so the work starts only once the dialog is on screen, and
 * it blocks in the modal helper until that handler closes the form. The label joins a base
 * message, which SetStatusSafe can replace from any thread, with an elapsed-seconds suffix that a
 * one-second UI timer refreshes. Callers read the outcome afterwards through CompletedOk, Error
 * and Result.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    internal sealed class LiteratureFigureProgressForm : Form
    {
        private readonly Label _status;
        private readonly ProgressBar _bar;
        private readonly Button _btnCancel;
        private readonly System.Windows.Forms.Timer _tick;
        private DateTime _startedUtc;
        /// <summary>
        /// Label text without the elapsed suffix. ApplyStatusText rebuilds the whole label from
        /// this field on every call.
        /// </summary>
        private string _baseStatus;
        /// <summary>
        /// Created anew by each RunWork call. The cancel button only signals it, so the work
        /// function must watch the token itself.
        /// </summary>
        private CancellationTokenSource _cts;
        private Exception _error;
        private object _result;
        private bool _ok;

        internal bool CompletedOk => _ok;
        internal Exception Error => _error;
        internal object Result => _result;

        public LiteratureFigureProgressForm()
        {
            Text = Services.ProductBrand.Caption("文献图");
            Font = UiTheme.DefaultUiFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;
            ClientSize = new Size(420, 140);
            BackColor = Color.FromArgb(248, 250, 252);

            _baseStatus = "正在调用视觉模型，请稍候…\n（推理模型可能需要 1–4 分钟）";
            _status = new Label
            {
                Text = _baseStatus,
                AutoSize = false,
                Location = new Point(20, 16),
                Size = new Size(380, 40),
                ForeColor = Color.FromArgb(51, 65, 85)
            };
            _bar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Location = new Point(20, 64),
                Size = new Size(380, 18)
            };
            _btnCancel = new Button
            {
                Text = "取消",
                Width = 88,
                Height = 28,
                Location = new Point(312, 98),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            UiTheme.StyleSecondaryButton(_btnCancel);
            // Only requests cancellation. The dialog stays open until the work returns or throws,
            // and then the Shown handler closes it.
            _btnCancel.Click += (_, __) =>
            {
                try { _cts?.Cancel(); } catch { }
                _status.Text = "正在取消…";
            };
            _tick = new System.Windows.Forms.Timer { Interval = 1000 };
            _tick.Tick += (_, __) => RefreshElapsed();

            Controls.Add(_status);
            Controls.Add(_bar);
            Controls.Add(_btnCancel);
        }

        internal DialogResult RunWork(Func<CancellationToken, object> work)
        {
            if (work == null) throw new ArgumentNullException(nameof(work));
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // The clock and timer start here, when the dialog is visible, rather than when RunWork
            // is called.
            Shown += async (_, __) =>
            {
                _startedUtc = DateTime.UtcNow;
                _tick.Start();
                try
                {
                    // The token given to Task.Run only stops a start that has not begun yet.
                    // ConfigureAwait(true) resumes on the UI thread, so the field writes and Close
                    // below run there.
                    var result = await Task.Run(() => work(token), token).ConfigureAwait(true);
                    // A result that comes back after cancellation was requested is dropped and
                    // reported as a cancellation.
                    if (token.IsCancellationRequested)
                    {
                        _ok = false;
                        _error = new OperationCanceledException();
                    }
                    else
                    {
                        _result = result;
                        _ok = true;
                    }
                }
                catch (OperationCanceledException ex)
                {
                    _ok = false;
                    _error = ex;
                }
                catch (Exception ex)
                {
                    _ok = false;
                    _error = ex;
                }
                finally
                {
                    try { _tick.Stop(); } catch { }
                    try
                    {
                        // OK only when the work returned without an exception or a cancel request.
                        // Every other outcome maps to Cancel, and Error tells the cases apart.
                        DialogResult = _ok ? DialogResult.OK : DialogResult.Cancel;
                        Close();
                    }
                    catch { }
                }
            };
            // Returns once the Shown handler has called Close.
            return OfficeModalHelper.ShowDialog(this, null);
        }

        internal void SetStatusSafe(string text)
        {
            _baseStatus = text ?? string.Empty;
            ApplyStatusText();
        }

        private void RefreshElapsed()
        {
            ApplyStatusText();
        }

        private void ApplyStatusText()
        {
            if (IsDisposed || _status == null) return;
            void apply()
            {
                if (IsDisposed || _status == null) return;
                // For example, a start 75.6 seconds ago shows as 75. The result is clamped at zero
                // if the clock moves backwards.
                int secs = (int)Math.Max(0, (DateTime.UtcNow - _startedUtc).TotalSeconds);
                // Before Shown runs, _startedUtc still holds its default value, so the label shows
                // only the base text.
                string suffix = _startedUtc == default
                    ? string.Empty
                    : "\n已等待 " + secs + " 秒";
                _status.Text = (_baseStatus ?? string.Empty) + suffix;
            }
            if (InvokeRequired)
            {
                // BeginInvoke queues the update without waiting. Exceptions are swallowed, for
                // example when the form has no handle yet or is closing.
                try { BeginInvoke((Action)apply); } catch { }
            }
            else
            {
                apply();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The timer is stopped before it is disposed, so no further tick reaches a
                // disposed label.
                try { _tick?.Stop(); } catch { }
                try { _tick?.Dispose(); } catch { }
                try { _cts?.Dispose(); } catch { }
            }
            base.Dispose(disposing);
        }
    }
}
