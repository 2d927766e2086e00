/*
 * Shows a small top-most bar while the user picks shapes on a PowerPoint slide, then reports
 * whether the pick was finished or abandoned. BeginPick puts the owner form into slide-pick mode,
 * activates PowerPoint and shows the bar. However the bar closes, FormClosed leaves pick mode and
 * runs exactly one callback: onComplete only after the complete button, otherwise onCancel. The
 * callback is posted to the owner's UI thread when the owner still has a handle, and otherwise
 * runs directly.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.UI
{
    /// <summary>置顶条：完成选取 / 取消。</summary>
    internal sealed class LatheSlidePickBarForm : Form
    {
        private readonly Form _ownerForm;
        private readonly Action _onComplete;
        private readonly Action _onCancel;
        /// <summary>
        /// 0 means the bar was closed without a button, 1 means complete and 2 means cancel; any
        /// value other than 1 runs the cancel callback.
        /// </summary>
        private int _closeReason;

        internal LatheSlidePickBarForm(
            Form ownerForm,
            string instruction,
            Action onComplete,
            Action onCancel)
        {
            _ownerForm = ownerForm;
            _onComplete = onComplete;
            _onCancel = onCancel;

            Text = "旋转赋型 · 选取";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(560, 120);
            MinimumSize = new Size(480, 140);
            TopMost = true;
            ShowInTaskbar = false;
            Font = UiTheme.DefaultUiFont;
            BackColor = UiTheme.Surface;
            ForeColor = UiTheme.TextPrimary;
            Padding = new Padding(14, 12, 14, 12);

            var label = new Label
            {
                Text = instruction ?? string.Empty,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopLeft,
                ForeColor = UiTheme.TextSecondary
            };

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 40,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };

            var cancel = new Button { Text = "取消", Width = 80, Height = 30 };
            var complete = new Button { Text = "完成选取", Width = 104, Height = 30 };
            complete.Click += (_, __) =>
            {
                _closeReason = 1;
                Close();
            };
            cancel.Click += (_, __) =>
            {
                _closeReason = 2;
                Close();
            };

            buttonPanel.Controls.Add(cancel);
            buttonPanel.Controls.Add(complete);
            Controls.Add(label);
            Controls.Add(buttonPanel);
            // Enter triggers complete and Esc triggers cancel, and both set _closeReason before
            // closing.
            AcceptButton = complete;
            CancelButton = cancel;

            UiTheme.StylePrimaryButton(complete);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(complete);
            UiTheme.FormatDialogButton(cancel);
            UiTheme.ApplyFormChrome(this);
            // The size is set again after theming, so the final client size and the larger
            // 150-pixel minimum are what remain in effect.
            ClientSize = new Size(560, 120);
            MinimumSize = new Size(480, 150);

            Load += (_, __) => CenterOnScreenTop();
            Shown += (_, __) => Activate();
            FormClosed += (_, __) =>
            {
                // Pick mode is ended before the callback is run or posted, so the callback always
                // runs with the owner already out of pick mode.
                FormSlidePickMode.Exit(_ownerForm);
                PostPickCallback(_closeReason);
            };
        }

        private void PostPickCallback(int reason)
        {
            void Run()
            {
                if (reason == 1)
                    _onComplete?.Invoke();
                else
                    _onCancel?.Invoke();
            }

            // Posting the callback to the owner lets it run after the bar has finished closing. If
            // the owner is gone, has no handle, or posting throws, the callback runs immediately
            // instead.
            if (_ownerForm != null && !_ownerForm.IsDisposed && _ownerForm.IsHandleCreated)
            {
                try
                {
                    _ownerForm.BeginInvoke((Action)Run);
                    return;
                }
                catch
                {
                    // ignore
                }
            }

            Run();
        }

        /// <summary>
        /// Returns the bar so the caller can close it; onCancel may be null, in which case nothing
        /// runs on cancel.
        /// </summary>
        internal static LatheSlidePickBarForm BeginPick(
            PowerPoint.Application app,
            Form ownerForm,
            string instruction,
            Action onComplete,
            Action onCancel = null)
        {
            FormSlidePickMode.Enter(ownerForm);
            PowerPointFocusHelper.TryActivateApplication(app);

            var bar = new LatheSlidePickBarForm(ownerForm, instruction, onComplete, onCancel);
            bar.Show();
            bar.Activate();
            return bar;
        }

        private void CenterOnScreenTop()
        {
            // If this screen reports an empty working area, the primary screen is tried. If both
            // are empty, the window falls back to system centring.
            var wa = Screen.FromControl(this).WorkingArea;
            if (wa.IsEmpty)
                wa = Screen.PrimaryScreen?.WorkingArea ?? Rectangle.Empty;
            if (wa.IsEmpty)
            {
                StartPosition = FormStartPosition.CenterScreen;
                return;
            }

            // Centres horizontally and places the bar 28 pixels below the top of the working area.
            // For example, an area starting at 0 and 1920 wide with a 600-wide bar gives Left 660
            // and Top 28. A bar wider than the area is pinned to the left edge.
            Left = wa.Left + Math.Max(0, (wa.Width - Width) / 2);
            Top = wa.Top + 28;
        }
    }
}
