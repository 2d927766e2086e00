using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>云端任务进度窗（非模态）；SetProgress 可从后台线程调用。</summary>
    internal sealed class SemCloudProgressForm : Form
    {
        private readonly Label _status;
        private readonly ProgressBar _bar;

        public SemCloudProgressForm(string caption)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(420, 90);
            _status = new Label { AutoSize = false, Location = new Point(20, 14), Size = new Size(380, 22) };
            _bar = new ProgressBar { Location = new Point(20, 46), Size = new Size(380, 18), Minimum = 0, Maximum = 100 };
            Controls.Add(_status);
            Controls.Add(_bar);
            UiTheme.ApplyFormChrome(this);
        }

        public void SetProgress(int percent, string text)
        {
            if (IsDisposed)
                return;
            void apply()
            {
                if (IsDisposed)
                    return;
                _bar.Value = Math.Max(0, Math.Min(100, percent));
                _status.Text = text ?? string.Empty;
                // The caller blocks the UI thread between steps, so the form is painted here.
                Update();
            }

            if (InvokeRequired)
            {
                try { BeginInvoke((Action)apply); } catch { }
            }
            else
            {
                apply();
            }
        }
    }
}
