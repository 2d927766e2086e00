/*
 * Lets the user choose where a library is stored — the default root or a custom folder — and
 * optionally a preview backdrop, returning the choice as a new `LibraryRootSettingsFile`.
 * `TryShow` builds the form, shows it modally, and copies out `ResultSettings` and
 * `MigrateMessage` only when it ends with OK and a result exists. On OK, `OnOk` resolves the
 * effective folder, creating a custom one if needed, and compares it with the current root. When
 * the old root still holds data and a migration callback was given, it asks whether to copy, just
 * switch, or go back. Any validation, creation or migration failure shows a message and leaves the
 * dialog open.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    internal sealed class LibraryRootSettingsForm : Form
    {
        /// <summary>
        /// Every control is placed at absolute coordinates. `ContentWidth` leaves a 16-px margin on
        /// each side of `FormWidth` for the full-width labels.
        /// </summary>
        private const int FormWidth = 560;
        private const int ContentWidth = 512;

        private readonly string _defaultRoot;
        private readonly string _currentEffectiveRoot;
        /// <summary>
        /// Called with (current root, new root). Its return text becomes `MigrateMessage`. When
        /// null, no migration prompt is ever shown.
        /// </summary>
        private readonly Func<string, string, string> _migrateAction;
        private readonly bool _showPreviewBackdrop;

        private readonly CheckBox _useDefaultRoot;
        private readonly TextBox _customRoot;
        private readonly Button _browse;
        private readonly Label _currentHint;
        private readonly ComboBox _previewBackdrop;

        public LibraryRootSettingsFile ResultSettings { get; private set; }
        public string MigrateMessage { get; private set; }

        public LibraryRootSettingsForm(
            string title,
            string subtitle,
            string defaultRootLabel,
            string defaultRoot,
            LibraryRootSettingsFile initial,
            string currentEffectiveRoot,
            Func<string, string, string> migrateAction,
            bool showPreviewBackdrop = false)
        {
            _defaultRoot = defaultRoot ?? string.Empty;
            // A null current root is treated as the default, so `OnOk`'s change check compares
            // against the default path.
            _currentEffectiveRoot = currentEffectiveRoot ?? _defaultRoot;
            _migrateAction = migrateAction;
            _showPreviewBackdrop = showPreviewBackdrop;

            Text = title ?? "库路径设置";
            UiTheme.ConfigureStandardDialog(this, false);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // The extra 80 px holds the backdrop section. The OK/Cancel row moves from y 300 to
            // 380 to match.
            int clientHeight = showPreviewBackdrop ? 460 : 380;
            ClientSize = new System.Drawing.Size(FormWidth, clientHeight);
            MinimumSize = new System.Drawing.Size(FormWidth, clientHeight);
            MaximizeBox = false;
            AutoScroll = false;

            var snap = initial ?? new LibraryRootSettingsFile();
            // An empty or whitespace saved `RootPath` means use the default. `OnOk` writes null in
            // that case, so the round trip stays consistent.
            bool useDefault = string.IsNullOrWhiteSpace(snap.RootPath);

            var titleLabel = new Label
            {
                Text = title ?? "库路径",
                AutoSize = false,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 13f, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(16, 16),
                Size = new Size(ContentWidth, 28),
            };

            var subLabel = new Label
            {
                Text = subtitle ?? string.Empty,
                AutoSize = false,
                ForeColor = UiTheme.TextSecondary,
                Location = new Point(16, 46),
                Size = new Size(ContentWidth, 40),
            };

            var sectionLabel = new Label
            {
                Text = "存储位置",
                AutoSize = false,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, UiTheme.DefaultUiFont.Size, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(16, 100),
                Size = new Size(ContentWidth, 22),
            };

            _useDefaultRoot = new CheckBox
            {
                Text = defaultRootLabel ?? ("使用默认位置：" + _defaultRoot),
                AutoSize = true,
                Checked = useDefault,
                Location = new Point(16, 128),
                MaximumSize = new Size(ContentWidth, 0),
            };

            var customLabel = new Label
            {
                Text = "自定义目录",
                AutoSize = true,
                ForeColor = UiTheme.TextPrimary,
                Location = new Point(16, 168),
            };

            _customRoot = new TextBox
            {
                Location = new Point(16, 192),
                Size = new Size(420, 28),
                Text = snap.RootPath ?? string.Empty,
            };

            _browse = new Button
            {
                Text = "浏览…",
                Location = new Point(444, 190),
                Size = new Size(84, 30),
                AutoSize = false,
            };

            // Shows the root in effect when the dialog opened and the default root, on two lines.
            _currentHint = new Label
            {
                Text = "当前：" + _currentEffectiveRoot + "\n默认：" + _defaultRoot,
                AutoSize = false,
                ForeColor = UiTheme.TextSecondary,
                Location = new Point(16, 232),
                Size = new Size(ContentWidth, 48),
            };

            int buttonTop = 300;
            if (_showPreviewBackdrop)
            {
                var backdropSection = new Label
                {
                    Text = "预览底衬",
                    AutoSize = false,
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, UiTheme.DefaultUiFont.Size, FontStyle.Bold),
                    ForeColor = UiTheme.TextPrimary,
                    Location = new Point(16, 288),
                    Size = new Size(ContentWidth, 22),
                };

                var backdropHint = new Label
                {
                    Text = "缩略图与详情预览的背景（水花/光效建议深色或棋盘格）",
                    AutoSize = false,
                    ForeColor = UiTheme.TextSecondary,
                    Location = new Point(16, 312),
                    Size = new Size(ContentWidth, 22),
                };

                _previewBackdrop = new ComboBox
                {
                    DropDownStyle = ComboBoxStyle.DropDownList,
                    Location = new Point(16, 338),
                    Size = new Size(220, 28),
                };
                _previewBackdrop.Items.AddRange(SchematicLibraryPreviewBackdrop.DisplayNames);
                var bd = SchematicLibraryPreviewBackdrop.Parse(snap.PreviewBackdrop);
                // The parsed backdrop kind's numeric value is used directly as the list index,
                // clamped to 0–2.
                _previewBackdrop.SelectedIndex = Math.Max(0, Math.Min(2, (int)bd));
                UiTheme.StyleComboBox(_previewBackdrop);

                Controls.Add(backdropSection);
                Controls.Add(backdropHint);
                Controls.Add(_previewBackdrop);
                buttonTop = 380;
            }
            else
            {
                // Left null when the section is hidden. `OnOk` checks both this and
                // `_showPreviewBackdrop` before reading it.
                _previewBackdrop = null;
            }

            // OK has no `DialogResult` of its own. `OnOk` sets it and closes only after validation
            // and migration succeed, so each early return keeps the dialog open.
            var ok = new Button
            {
                Text = "确定",
                Location = new Point(360, buttonTop),
                Size = new Size(88, 32),
            };
            var cancel = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Location = new Point(456, buttonTop),
                Size = new Size(88, 32),
            };

            _useDefaultRoot.CheckedChanged += (_, __) => ApplyPathControlsState();
            // Run once so the custom path box and the browse button start disabled whenever the
            // default box is checked.
            ApplyPathControlsState();

            _browse.Click += (_, __) =>
            {
                using (var dlg = new FolderBrowserDialog
                {
                    Description = "选择库根目录",
                    ShowNewFolderButton = true,
                })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dlg.SelectedPath))
                    {
                        _customRoot.Text = dlg.SelectedPath;
                        // Unchecking the default box also raises `CheckedChanged`, which
                        // re-enables the path controls through `ApplyPathControlsState`.
                        _useDefaultRoot.Checked = false;
                    }
                }
            };

            // `snap` is captured so `OnOk` can keep the stored `PreviewBackdrop` when the backdrop
            // combo is not shown.
            ok.Click += (_, __) => OnOk(snap);

            Controls.Add(titleLabel);
            Controls.Add(subLabel);
            Controls.Add(sectionLabel);
            Controls.Add(_useDefaultRoot);
            Controls.Add(customLabel);
            Controls.Add(_customRoot);
            Controls.Add(_browse);
            Controls.Add(_currentHint);
            Controls.Add(ok);
            Controls.Add(cancel);

            AcceptButton = ok;
            CancelButton = cancel;

            UiTheme.StyleCheckBox(_useDefaultRoot);
            UiTheme.StyleTextBox(_customRoot);
            UiTheme.StyleSecondaryButton(_browse);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            // Sizes are set again after the `Style*` calls, so these dimensions are the ones that
            // remain whatever those helpers change.
            _browse.AutoSize = false;
            _browse.Size = new Size(84, 30);
            ok.AutoSize = false;
            ok.Size = new Size(88, 32);
            cancel.AutoSize = false;
            cancel.Size = new Size(88, 32);
        }

        private void ApplyPathControlsState()
        {
            bool useDefault = _useDefaultRoot.Checked;
            _customRoot.Enabled = !useDefault;
            _browse.Enabled = !useDefault;
        }

        private void OnOk(LibraryRootSettingsFile snap)
        {
            string effective;
            string rootOut;
            // Choosing the default stores a null `RootPath`. `effective` still holds the default
            // path so the change check below compares real folders.
            if (_useDefaultRoot.Checked)
            {
                effective = _defaultRoot;
                rootOut = null;
            }
            else
            {
                // Surrounding spaces are trimmed, so " D:\lib " is handled as "D:\lib".
                string path = (_customRoot.Text ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    MessageBox.Show(this, "请填写自定义目录，或勾选使用默认位置。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                try
                {
                    // `CreateDirectory` also creates missing parents and does nothing for an
                    // existing folder. The full path becomes both the effective and the stored
                    // root, so a relative entry like "lib" is saved absolute, resolved against the
                    // process's current directory.
                    Directory.CreateDirectory(path);
                    effective = Path.GetFullPath(path);
                    rootOut = effective;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "无法创建目录：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }

            // The prompt appears only when the root changes, the old folder exists, a callback was
            // supplied, and the folder has at least one file or subfolder. Switching away from an
            // empty old folder skips the prompt and just switches.
            bool pathChanged = !LibraryRootPathHelper.IsSamePath(effective, _currentEffectiveRoot);
            bool hasOldData = pathChanged
                && Directory.Exists(_currentEffectiveRoot)
                && _migrateAction != null
                && Directory.GetFileSystemEntries(_currentEffectiveRoot).Length > 0;

            if (hasOldData)
            {
                var migrateDlg = MessageBox.Show(
                    this,
                    "是否将现有库数据迁移到新目录？\n\n是 = 复制后切换\n否 = 仅切换路径（新目录可为空）\n取消 = 返回",
                    Text,
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Question);
                // Cancel returns without setting `ResultSettings`, so the dialog stays open for
                // another choice.
                if (migrateDlg == DialogResult.Cancel)
                    return;

                // Answering No falls through and switches the path without copying, leaving
                // `MigrateMessage` null.
                if (migrateDlg == DialogResult.Yes)
                {
                    try
                    {
                        // If the callback throws, the whole OK is abandoned before
                        // `ResultSettings` is built, so the root is not switched.
                        MigrateMessage = _migrateAction(_currentEffectiveRoot, effective);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, "迁移失败：" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                }
            }

            // Starts from the stored value so that a hidden backdrop option keeps whatever was
            // saved before.
            string backdropId = snap?.PreviewBackdrop;
            if (_showPreviewBackdrop && _previewBackdrop != null && _previewBackdrop.SelectedIndex >= 0)
            {
                backdropId = SchematicLibraryPreviewBackdrop.ToSettingId(
                    (SchematicLibraryPreviewBackdropKind)_previewBackdrop.SelectedIndex);
            }

            // Built fresh from the two values chosen here rather than by editing `snap`.
            ResultSettings = new LibraryRootSettingsFile
            {
                RootPath = rootOut,
                PreviewBackdrop = backdropId,
            };
            // Setting `DialogResult` to OK before `Close` makes `ShowDialog` return OK, which
            // `TryShow` requires along with a non-null `ResultSettings`.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>显示库路径对话框；取消时返回 false，settings 为 null。</summary>
        public static bool TryShow(
            IWin32Window owner,
            string title,
            string subtitle,
            string defaultRootLabel,
            string defaultRoot,
            LibraryRootSettingsFile initial,
            string currentEffectiveRoot,
            Func<string, string, string> migrateAction,
            out LibraryRootSettingsFile settings,
            out string migrateMessage,
            bool showPreviewBackdrop = false)
        {
            // Outputs are cleared first so every false return leaves both of them null.
            settings = null;
            migrateMessage = null;
            // The form is disposed when the using block ends, after its results have been copied
            // into the out parameters.
            using (var dlg = new LibraryRootSettingsForm(
                title, subtitle, defaultRootLabel, defaultRoot, initial, currentEffectiveRoot, migrateAction,
                showPreviewBackdrop))
            {
                if (dlg.ShowDialog(owner) != DialogResult.OK || dlg.ResultSettings == null)
                    return false;
                settings = dlg.ResultSettings;
                migrateMessage = dlg.MigrateMessage;
                return true;
            }
        }
    }
}
