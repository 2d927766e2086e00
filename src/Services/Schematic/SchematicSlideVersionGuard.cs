/*
 * Asks the user, in a modal dialog, whether to save the current slide as a version before a heavy
 * operation runs. Cancel stops the operation, while Skip and Save let it go ahead. A static flag,
 * set from the dialog's checkbox, turns the prompt off for the rest of the process until
 * ResetSessionSuppress clears it.
 */
using EVNERIA.UI;
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Schematic
{
    /// <summary>重磅改图前确认是否先存版，避免直接改出来的图无法对照反悔。</summary>
    internal static class SchematicSlideVersionGuard
    {
        /// <summary>
        /// Shared by all callers; once set, every later call returns true at once without showing a
        /// dialog.
        /// </summary>
        private static bool _suppressForSession;

        public static void ResetSessionSuppress() => _suppressForSession = false;

        /// <summary>点击「取消操作」时返回 false，否则返回 true 继续操作。</summary>
        public static bool OfferSaveBeforeHeavyOp(Microsoft.Office.Interop.PowerPoint.Application app, string operationName)
        {
            // A null app also skips the prompt and lets the operation proceed rather than blocking
            // it.
            if (app == null || _suppressForSession) return true;

            using (var form = new Form())
            {
                form.Text = "先存一版？";
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.ClientSize = new Size(420, 150);
                UiTheme.ApplyFormChrome(form);

                var lbl = new Label
                {
                    Left = 16,
                    Top = 16,
                    Width = 380,
                    Height = 48,
                    Text = "即将执行「" + (operationName ?? "操作") + "」。\n建议先存当前页为一版，方便对照与反悔。"
                };
                var chk = new CheckBox
                {
                    Left = 16,
                    Top = 72,
                    AutoSize = true,
                    Text = "本会话不再询问"
                };
                UiTheme.StyleCheckBox(chk);

                var yes = new Button { Text = "先存一版", Left = 120, Top = 105, Width = 90, Height = 30, DialogResult = DialogResult.Yes };
                var no = new Button { Text = "跳过", Left = 220, Top = 105, Width = 80, Height = 30, DialogResult = DialogResult.No };
                var cancel = new Button { Text = "取消操作", Left = 310, Top = 105, Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
                UiTheme.StylePrimaryButton(yes);
                UiTheme.StyleSecondaryButton(no);
                UiTheme.StyleSecondaryButton(cancel);

                form.Controls.AddRange(new Control[] { lbl, chk, yes, no, cancel });
                // Enter maps to Yes, so the default action saves a version first.
                form.AcceptButton = yes;
                // Esc maps to Cancel, and so does closing the window, so both abort the operation
                // instead of skipping the save.
                form.CancelButton = cancel;
                var dr = OfficeModalHelper.ShowDialog(form, null);

                // The checkbox is honoured whichever button was pressed, including Cancel.
                if (chk.Checked) _suppressForSession = true;

                if (dr == DialogResult.Cancel) return false;
                if (dr == DialogResult.Yes)
                {
                    try
                    {
                        // For example, an operationName of "重排" gives the version name "改重排前", and
                        // a null name gives "改操作前".
                        var versionName = "改" + (operationName ?? "操作") + "前";
                        SchematicSlideVersionService.SaveCurrentVersion(app, versionName, false, true);
                    }
                    catch (Exception ex)
                    {
                        // A failed save does not abort; execution falls through to return true, so
                        // the operation runs without a saved version.
                        MessageBox.Show(
                            "存版失败：" + ex.Message + "\n可选择跳过继续操作。",
                            "FireLorvara",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    }
                }
                return true;
            }
        }
    }
}
