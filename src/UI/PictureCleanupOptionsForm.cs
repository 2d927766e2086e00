/*
 * Offers one-click picture cleanups on the current PowerPoint selection. Each action button made
 * by MakeAction calls a PictureCleanupService method with the stored application object, reports
 * how many pictures it handled, and ends the dialog with OK. The watermark button only shows a
 * notice, and Close cancels.
 */
using System;
using System.Windows.Forms;
using EVNERIA.Services;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    /// <summary>图片清理：去黑边、还原裁剪、水印说明；每个按钮作用于当前选中的图片。</summary>
    internal sealed class PictureCleanupOptionsForm : Form
    {
        private readonly PowerPointApp _app;

        public PictureCleanupOptionsForm(PowerPointApp app)
        {
            // Required because every action lambda reads _app when its button is clicked.
            _app = app ?? throw new ArgumentNullException(nameof(app));
            Text = UiLanguageStore.UiText("图片清理", "Picture cleanup");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            var root = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
            // A maximum height of 0 means unlimited, so the hint wraps at 360 pixels and grows
            // downward.
            root.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(360, 0),
                Text = UiLanguageStore.UiText("作用于当前选中的图片。", "Applies to the selected pictures."),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 12),
            });
            root.Controls.Add(MakeAction(UiLanguageStore.UiText("去黑边", "Trim dark borders"), () => PictureCleanupService.TrimDarkUniformBordersForSelection(_app)));
            root.Controls.Add(MakeAction(UiLanguageStore.UiText("还原裁剪", "Reset crop"), () => PictureCleanupService.ResetCropForSelection(_app)));
            var watermark = new Button { Text = UiLanguageStore.UiText("关于去水印…", "About watermarks…"), Width = 240, Margin = new Padding(0, 0, 0, 8) };
            // Shows the notice owned by this dialog and leaves the dialog open.
            watermark.Click += (s, e) => PictureCleanupService.ShowWatermarkDisclaimer(this);
            UiTheme.StyleSecondaryButton(watermark);
            root.Controls.Add(watermark);
            // Its DialogResult of Cancel, together with CancelButton, lets both this button and
            // Esc close a modal dialog without a handler.
            var close = new Button { Text = UiLanguageStore.UiText("关闭", "Close"), DialogResult = DialogResult.Cancel, Width = 84, Margin = new Padding(0, 8, 0, 0) };
            UiTheme.StyleSecondaryButton(close);
            UiTheme.FormatDialogButton(close);
            root.Controls.Add(close);
            CancelButton = close;
            UiTheme.ApplyFormChrome(this);
            Controls.Add(root);
        }

        /// <summary>Runs the action; success closes the dialog with OK, a failure shows its message and keeps it open.</summary>
        private Button MakeAction(string text, Func<int> action)
        {
            var b = new Button { Text = text, Width = 240, Margin = new Padding(0, 0, 0, 8) };
            b.Click += (s, e) =>
            {
                try
                {
                    // The action returns a count; e.g. 3 gives the message "3 picture(s) done."
                    int n = action();
                    MessageBox.Show(this, UiLanguageStore.UiText("已处理 " + n + " 张图片。", n + " picture(s) done."),
                        "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Setting DialogResult closes the form when it was shown modally, so the
                    // caller sees OK only after an action ran.
                    DialogResult = DialogResult.OK;
                }
                catch (Exception ex)
                {
                    // Only the exception message is shown, with a warning icon.
                    MessageBox.Show(this, ex.Message, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            };
            UiTheme.StylePrimaryButton(b);
            return b;
        }
    }
}
