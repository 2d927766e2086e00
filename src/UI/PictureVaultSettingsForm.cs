/*
 * A modal dialog that edits the settings for backing up original images: whether automatic backup
 * is on, and whether the backup root is the default location or a custom directory. The
 * constructor fills the controls from the given settings, or from PictureVaultSettingsStore.Load()
 * when none are given. It also wires both checkboxes to ApplyPathControlsState so the path
 * controls follow them. When the dialog closes with OK, OnFormClosing checks and creates the
 * custom directory, then stores a fresh PictureVaultSettingsFile in ResultSettings; if the check
 * fails, it blocks the close with a warning. TryShow runs this whole flow and hands back settings
 * only after an OK close.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>原始图像备份默认存储位置设置。</summary>
    internal sealed class PictureVaultSettingsForm : Form
    {
        private const int FormWidth = 560;
        private const int FormHeight = 420;
        /// <summary>
        /// Width for full-width labels: 560 − 48 = 512 pixels, which leaves a margin on each side
        /// of the 16-pixel left inset.
        /// </summary>
        private const int ContentWidth = FormWidth - 48;
        private readonly CheckBox _enableBackup;
        private readonly CheckBox _useDefaultRoot;
        private readonly TextBox _customRoot;
        private readonly Button _browse;
        private readonly Label _defaultHint;

        public PictureVaultSettingsFile ResultSettings { get; private set; }

        public PictureVaultSettingsForm(PictureVaultSettingsFile initial)
        {
            Text = "原始底片库设置";
            UiTheme.ConfigureStandardDialog(this, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ClientSize = new Size(FormWidth, FormHeight);
            MinimumSize = new Size(FormWidth, FormHeight);
            MaximizeBox = false;
            AutoScroll = false;

            var current = initial ?? PictureVaultSettingsStore.Load();
            // A null BackupEnabled counts as enabled, so settings that never set the flag open
            // with backup switched on.
            var useCustom = current.BackupEnabled.GetValueOrDefault(true);
            // A null, empty or whitespace-only root means the default location. Any other text
            // unchecks the default option and leaves that path in the text box.
            var useDefault = string.IsNullOrWhiteSpace(current.BackupRootPath);

            var title = new Label
            {
                Text = "原始底片库",
                AutoSize = false,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 13f, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(16, 16),
                Size = new Size(ContentWidth, 28)
            };
            var intro = new Label
            {
                Text = "导入或标定时可自动备份原图；关闭后导入备份停用，示意图后期原图仍会写入底片库。",
                AutoSize = false,
                ForeColor = UiTheme.TextSecondary,
                Location = new Point(16, 46),
                Size = new Size(ContentWidth, 36)
            };
            var optionsHeader = new Label
            {
                Text = "备份选项",
                AutoSize = false,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, UiTheme.DefaultUiFont.Size, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(16, 96),
                Size = new Size(ContentWidth, 22)
            };
            _enableBackup = new CheckBox
            {
                Text = "启用原始底片自动备份",
                AutoSize = true,
                Checked = useCustom,
                Location = new Point(16, 122)
            };
            var locationHeader = new Label
            {
                Text = "存储位置",
                AutoSize = false,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, UiTheme.DefaultUiFont.Size, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(16, 158),
                Size = new Size(ContentWidth, 22)
            };
            _useDefaultRoot = new CheckBox
            {
                Text = "使用默认位置（%AppData%\\ALVOFEN-LORVARA\\vault）",
                AutoSize = true,
                Checked = useDefault,
                Location = new Point(16, 184)
            };
            var pathLabel = new Label
            {
                Text = "自定义目录",
                AutoSize = true,
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(16, 216)
            };
            // The stored path is shown even when the default option starts checked, so switching
            // to custom brings back the earlier value.
            _customRoot = new TextBox
            {
                Location = new Point(16, 240),
                Size = new Size(420, 28),
                Text = current.BackupRootPath ?? string.Empty
            };
            _browse = new Button
            {
                Text = "浏览…",
                Location = new Point(444, 238),
                Size = new Size(84, 30),
                AutoSize = false
            };
            // The resolved default root is shown in full, because the checkbox text only gives the
            // general location.
            var defaultText = PictureVaultSettingsStore.GetDefaultVaultRoot();
            _defaultHint = new Label
            {
                Text = "默认：" + defaultText,
                AutoSize = false,
                ForeColor = UiTheme.TextSecondary,
                Location = new Point(16, 278),
                Size = new Size(ContentWidth, 40)
            };

            var ok = new Button
            {
                Text = "确定",
                DialogResult = DialogResult.OK,
                Location = new Point(360, 340),
                Size = new Size(88, 32)
            };
            var cancel = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Location = new Point(456, 340),
                Size = new Size(88, 32)
            };

            // Both checkboxes feed the same state method; the direct call after wiring makes the
            // starting enabled state match the loaded values before the form is shown.
            _enableBackup.CheckedChanged += delegate { ApplyPathControlsState(); };
            _useDefaultRoot.CheckedChanged += delegate { ApplyPathControlsState(); };
            ApplyPathControlsState();

            _browse.Click += delegate
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    dialog.Description = "选择原始底片库根目录";
                    dialog.ShowNewFolderButton = true;
                    // A cancelled folder browser, or an empty selection, leaves the typed path as
                    // it was.
                    if (dialog.ShowDialog(this) == DialogResult.OK
                        && !String.IsNullOrWhiteSpace(dialog.SelectedPath))
                    {
                        _customRoot.Text = dialog.SelectedPath;
                    }
                }
            };

            Controls.Add(title);
            Controls.Add(intro);
            Controls.Add(optionsHeader);
            Controls.Add(_enableBackup);
            Controls.Add(locationHeader);
            Controls.Add(_useDefaultRoot);
            Controls.Add(pathLabel);
            Controls.Add(_customRoot);
            Controls.Add(_browse);
            Controls.Add(_defaultHint);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            UiTheme.StyleCheckBox(_enableBackup);
            UiTheme.StyleCheckBox(_useDefaultRoot);
            UiTheme.StyleTextBox(_customRoot);
            UiTheme.StyleSecondaryButton(_browse);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            // Sizes are set again after the style helpers run, so these buttons keep their fixed
            // dimensions whatever the styling sets.
            _browse.AutoSize = false;
            _browse.Size = new Size(84, 30);
            ok.AutoSize = false;
            ok.Size = new Size(88, 32);
            cancel.AutoSize = false;
            cancel.Size = new Size(88, 32);
        }

        private void ApplyPathControlsState()
        {
            var enabled = _enableBackup.Checked;
            var useDefault = _useDefaultRoot.Checked;
            // With backup off, every location control is disabled. The text box and browse button
            // are enabled only when backup is on and the default option is unchecked, e.g. enabled
            // = true and useDefault = false enables both.
            _useDefaultRoot.Enabled = enabled;
            _customRoot.Enabled = enabled && !useDefault;
            _browse.Enabled = enabled && !useDefault;
            // The hint is greyed out while backup is off, to match the disabled controls around
            // it.
            _defaultHint.ForeColor = enabled ? UiTheme.TextSecondary : SystemColors.GrayText;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Any close other than OK (Cancel, Esc, the close box) skips validation and leaves
            // ResultSettings null.
            if (DialogResult != DialogResult.OK)
            {
                base.OnFormClosing(e);
                return;
            }

            var draft = new PictureVaultSettingsFile
            {
                BackupEnabled = _enableBackup.Checked
            };

            // A custom path is read only when backup is on and the default option is unchecked. In
            // every other case the root is stored as null, which the constructor later reads back
            // as the default location.
            if (_enableBackup.Checked && !_useDefaultRoot.Checked)
            {
                var custom = (_customRoot.Text ?? string.Empty).Trim();
                // A whitespace-only entry trims to empty and is rejected here.
                if (string.IsNullOrEmpty(custom))
                {
                    MessageBox.Show(this, "请填写自定义目录，或勾选使用默认位置。", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Cancelling the close keeps the dialog open so the user can correct the
                    // entry.
                    e.Cancel = true;
                    return;
                }

                try
                {
                    // CreateDirectory also creates missing parent folders and does nothing if the
                    // directory already exists. An invalid path or denied access throws, and that
                    // error is shown below.
                    Directory.CreateDirectory(custom);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "目录不可用：" + ex.Message, Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    e.Cancel = true;
                    return;
                }

                draft.BackupRootPath = custom;
            }
            else
            {
                // With backup off, or the default chosen, any custom path in the text box is
                // dropped from the saved settings.
                draft.BackupRootPath = null;
            }

            ResultSettings = draft;
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Returns true only after an OK close that produced settings; otherwise settings stays
        /// null. The dialog is disposed once its result has been read.
        /// </summary>
        public static bool TryShow(IWin32Window owner, PictureVaultSettingsFile initial, out PictureVaultSettingsFile settings)
        {
            settings = null;
            using (var dialog = new PictureVaultSettingsForm(initial))
            {
                if (OfficeModalHelper.ShowDialog(dialog, owner) != DialogResult.OK)
                    return false;

                settings = dialog.ResultSettings;
                return settings != null;
            }
        }
    }
}
