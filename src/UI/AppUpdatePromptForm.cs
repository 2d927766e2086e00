/*
 * Shows a modal dialog offering to update the application now, remind later, or skip a version,
 * and reports which one the user picked. The constructor lays out every control at fixed pixel
 * positions. When forceByMin is set it adds a warning line, pushes the release-notes section down
 * and disables skipping. Each button handler stores a Choice and closes the form. ShowPrompt
 * builds the dialog, shows it modally, and returns Choice after it closes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    internal sealed class AppUpdatePromptForm : Form
    {
        /// <summary>
        /// Starts as RemindLater, so closing the window from the title bar without pressing a
        /// button still reports RemindLater.
        /// </summary>
        internal AppUpdatePromptChoice Choice { get; private set; } = AppUpdatePromptChoice.RemindLater;

        internal AppUpdatePromptForm(string currentVersion, string latestVersion, string releaseNotes, bool forceByMin)
        {
            Text = "FireLorvara";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ClientSize = new Size(560, 460);
            MinimumSize = new Size(560, 460);
            BackColor = UiTheme.FormBack;
            Font = UiTheme.DefaultUiFont;
            ForeColor = UiTheme.TextPrimary;
            Padding = new Padding(20);

            var title = new Label
            {
                Text = UiLanguageStore.UiText("发现新版本", "Update available"),
                AutoSize = false,
                Location = new Point(20, 18),
                Size = new Size(520, 30),
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 14f, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary
            };
            // A null or whitespace-only version is shown as "?"; other values are trimmed before
            // being put into the localized format string.
            var versionLine = new Label
            {
                Text = string.Format(
                    CultureInfo.CurrentCulture,
                    UiLanguageStore.UiText("本地 {0}  →  最新 {1}", "Local {0}  →  Latest {1}"),
                    string.IsNullOrWhiteSpace(currentVersion) ? "?" : currentVersion.Trim(),
                    string.IsNullOrWhiteSpace(latestVersion) ? "?" : latestVersion.Trim()),
                AutoSize = false,
                Location = new Point(20, 52),
                Size = new Size(520, 24),
                ForeColor = UiTheme.TextSecondary
            };

            Label minLabel = null;
            // detailY is the top of the notes section. The warning label sits at y 80 with height
            // 36 and ends at 116, so when it is present the section moves from 84 to 120 to clear
            // it.
            int detailY = 84;
            if (forceByMin)
            {
                minLabel = new Label
                {
                    Text = UiLanguageStore.UiText("当前版本已不再受支持，请尽快更新。", "Your version is no longer supported. Please update."),
                    AutoSize = false,
                    Location = new Point(20, 80),
                    Size = new Size(520, 36),
                    ForeColor = Color.FromArgb(185, 28, 28),
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9f, FontStyle.Bold)
                };
                detailY = 120;
            }

            var notesLabel = new Label
            {
                Text = UiLanguageStore.UiText("本版更新内容", "What's new"),
                AutoSize = false,
                Location = new Point(20, detailY),
                Size = new Size(520, 22),
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5f, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary
            };
                // The box is 40 px shorter in the forced case to make up for the larger detailY.
                // Forced: 120+26+200 = bottom 346. Normal: 84+26+240 = bottom 350. Either way the
                // hint and buttons still fit above y 404.
                var notesBox = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(20, detailY + 26),
                Size = new Size(520, forceByMin ? 200 : 240),
                Text = NormalizeReleaseNotes(releaseNotes),
                TabStop = false
            };

            // Positioned from notesBox.Bottom, so notesBox must already have its final location
            // and size. That gives y 356 or 360, ending at 396 or 400.
            var hintLabel = new Label
            {
                Text = UiLanguageStore.UiText(
                    "立即更新将关闭 PowerPoint 并启动安装；已激活授权不会丢失。请先保存未保存的幻灯片。",
                    "Updating will close PowerPoint and start the installer. Activation is kept. Save unsaved slides first."),
                AutoSize = false,
                Location = new Point(20, notesBox.Bottom + 10),
                Size = new Size(520, 40),
                ForeColor = UiTheme.TextSecondary
            };

            // ClientSize was set to 460 high earlier, so the button row sits at y 404. The buttons
            // start at x 20, 148 and 276, each 8 px after the previous 120 px button.
            var btnUpdate = new Button
            {
                Text = UiLanguageStore.UiText("立即更新", "Update now"),
                Size = new Size(120, 36),
                Location = new Point(20, ClientSize.Height - 56)
            };
            var btnLater = new Button
            {
                Text = UiLanguageStore.UiText("下次提醒", "Remind later"),
                Size = new Size(120, 36),
                Location = new Point(148, ClientSize.Height - 56)
            };
            // Skipping is unavailable when forceByMin is true, so the user can only update or
            // postpone.
            var btnSkip = new Button
            {
                Text = UiLanguageStore.UiText("跳过该版本", "Skip this version"),
                Size = new Size(128, 36),
                Location = new Point(276, ClientSize.Height - 56),
                Enabled = !forceByMin
            };

            // Each handler sets Choice before closing, and ShowPrompt reads Choice after the
            // dialog returns. The distinct DialogResult values (OK, Cancel, Ignore) are not what
            // ShowPrompt returns.
            btnUpdate.Click += (_, __) =>
            {
                Choice = AppUpdatePromptChoice.UpdateNow;
                DialogResult = DialogResult.OK;
                Close();
            };
            btnLater.Click += (_, __) =>
            {
                Choice = AppUpdatePromptChoice.RemindLater;
                DialogResult = DialogResult.Cancel;
                Close();
            };
            btnSkip.Click += (_, __) =>
            {
                Choice = AppUpdatePromptChoice.SkipVersion;
                DialogResult = DialogResult.Ignore;
                Close();
            };

            Controls.Add(title);
            Controls.Add(versionLine);
            if (minLabel != null) Controls.Add(minLabel);
            Controls.Add(notesLabel);
            Controls.Add(notesBox);
            Controls.Add(hintLabel);
            Controls.Add(btnUpdate);
            Controls.Add(btnLater);
            Controls.Add(btnSkip);

            // Enter triggers the update button. Escape runs the Remind-later handler, which also
            // sets Choice to RemindLater.
            AcceptButton = btnUpdate;
            CancelButton = btnLater;

            UiTheme.StylePrimaryButton(btnUpdate);
            UiTheme.StyleSecondaryButton(btnLater);
            UiTheme.StyleSecondaryButton(btnSkip);
            UiTheme.FormatDialogButton(btnUpdate);
            UiTheme.FormatDialogButton(btnLater);
            UiTheme.FormatDialogButton(btnSkip);
            // The tooltip is only attached in the forced case, to explain why the skip button is
            // disabled.
            if (forceByMin)
            {
                var toolTip = new ToolTip();
                toolTip.SetToolTip(
                    btnSkip,
                    UiLanguageStore.UiText("当前版本低于最低支持版本，无法跳过。", "Cannot skip: below minimum supported version."));
            }
        }

        /// <summary>
        /// Returns the user's choice rather than a DialogResult. The owner may be null, in which
        /// case the dialog is shown without an owner window.
        /// </summary>
        internal static AppUpdatePromptChoice ShowPrompt(
            IWin32Window owner,
            string currentVersion,
            string latestVersion,
            string releaseNotes,
            bool forceByMin)
        {
            using (var dlg = new AppUpdatePromptForm(currentVersion, latestVersion, releaseNotes, forceByMin))
            {
                // If showing with the owner throws, the catch retries with no owner. An exception
                // from that second call is not caught here.
                try
                {
                    if (owner != null)
                        dlg.ShowDialog(owner);
                    else
                        dlg.ShowDialog();
                }
                catch
                {
                    dlg.ShowDialog();
                }

                // Read before the using block disposes the form. The property keeps its value
                // after Close.
                return dlg.Choice;
            }
        }

        /// <summary>
        /// Produces the text for the read-only notes box, substituting a localized placeholder when
        /// there are no notes.
        /// </summary>
        private static string NormalizeReleaseNotes(string releaseNotes)
        {
            // A null value is treated as empty, so whitespace-only or missing notes get the
            // placeholder.
            var text = (releaseNotes ?? string.Empty).Trim();
            if (text.Length == 0)
                return UiLanguageStore.UiText(
                    "（暂无详细说明，建议更新以获取最新修复与功能。）",
                    "(No release notes. Updating is recommended for the latest fixes and features.)");
            // CRLF is collapsed to LF first so it is not doubled, then lone CR becomes LF, then
            // every LF becomes Environment.NewLine for the multiline TextBox. For example,
            // "a\rb\nc\r\nd" becomes "a", "b", "c", "d" separated by Environment.NewLine.
            return text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", Environment.NewLine);
        }
    }
}
