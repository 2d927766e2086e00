/*
 * Lets the user edit the AI provider settings in a fixed-size dialog. The constructor lays the
 * controls out top to bottom, fills the provider list from AiSettings.GetPresets, and finally
 * calls LoadFromStore to show the stored values. Picking a preset overwrites the Base URL and
 * model boxes, except for the "custom" preset or while loading, which the _syncing flag marks. The
 * connectivity test and Save each build an AiSettings from the controls and normalize it. The key
 * box is never filled from the store, so an empty box means "use or keep the stored key".
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Ai;

namespace EVNERIA.UI
{
    internal sealed class AiSettingsForm : Form
    {
        /// <summary>
        /// Holds AiProviderPreset items; the Id of the selected preset becomes ProviderId when
        /// BuildSettingsFromUi runs.
        /// </summary>
        private readonly ComboBox _providerBox;
        private readonly TextBox _baseUrlBox;
        private readonly TextBox _modelBox;
        private readonly NumericUpDown _timeoutBox;
        private readonly TextBox _keyBox;
        /// <summary>
        /// Its initial text never stays visible, because LoadFromStore sets it on every branch at
        /// the end of the constructor.
        /// </summary>
        private readonly Label _keyHint;
        /// <summary>
        /// True only while LoadFromStore writes into the controls, so the SelectedIndexChanged
        /// handler does not replace the stored Base URL and model with preset defaults.
        /// </summary>
        private bool _syncing;
        public AiSettingsForm()
        {
            Text = "FireLorvara · AI 设置";
            Font = UiTheme.DefaultUiFont;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(520, 420);
            BackColor = Color.FromArgb(248, 250, 252);

            DialogIconHelper.TryApplyFormIcon(this, "scene_render");

            var intro = new Label
            {
                Text = "填写任意 OpenAI 兼容接口的 Base URL、视觉模型名与 API Key。\n支持 Kimi / OpenAI / DeepSeek / 通义兼容模式 / SiliconFlow / 自建网关等。",
                AutoSize = false,
                Location = new Point(20, 16),
                Size = new Size(480, 40),
                ForeColor = Color.FromArgb(71, 85, 105)
            };

            // Each field takes a 56-pixel row, with the caption at y and the input 20 pixels
            // below; the key row lands at y=290, so its hint sits at 338, above the buttons at
            // 370.
            var y = 66;
            Controls.Add(MakeLabel("厂商预设", 20, y));
            _providerBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(20, y + 20),
                Width = 460
            };
            UiTheme.StyleComboBox(_providerBox);
            foreach (var preset in AiSettings.GetPresets())
                _providerBox.Items.Add(preset);
            // Fires for user choices and also when SelectProvider sets SelectedIndex during
            // loading; OnProviderChanged ignores the second case through _syncing.
            _providerBox.SelectedIndexChanged += (_, __) => OnProviderChanged();
            Controls.Add(_providerBox);

            y += 56;
            Controls.Add(MakeLabel("Base URL（须含 /v1）", 20, y));
            _baseUrlBox = new TextBox { Location = new Point(20, y + 20), Width = 460 };
            UiTheme.StyleTextBox(_baseUrlBox);
            Controls.Add(_baseUrlBox);

            y += 56;
            Controls.Add(MakeLabel("视觉模型名", 20, y));
            _modelBox = new TextBox { Location = new Point(20, y + 20), Width = 460 };
            UiTheme.StyleTextBox(_modelBox);
            Controls.Add(_modelBox);

            y += 56;
            Controls.Add(MakeLabel("超时（秒）", 20, y));
            // The 30–600 range also bounds stored values, because LoadFromStore clamps them into
            // it before assigning Value.
            _timeoutBox = new NumericUpDown
            {
                Location = new Point(20, y + 20),
                Width = 120,
                Minimum = 30,
                Maximum = 600,
                Value = 120
            };
            Controls.Add(_timeoutBox);

            y += 56;
            Controls.Add(MakeLabel("API Key（仅保存在本机，DPAPI 加密）", 20, y));
            _keyBox = new TextBox
            {
                Location = new Point(20, y + 20),
                Width = 460,
                UseSystemPasswordChar = true
            };
            UiTheme.StyleTextBox(_keyBox);
            Controls.Add(_keyBox);
            _keyHint = new Label
            {
                AutoSize = true,
                Location = new Point(20, y + 48),
                ForeColor = Color.FromArgb(100, 116, 139),
                Text = "留空并保存 = 不改动已存 Key；输入新 Key 覆盖。"
            };
            Controls.Add(_keyHint);

            var btnTest = new Button
            {
                Text = "测试连通",
                Width = 100,
                Height = 32,
                Location = new Point(20, 370),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            UiTheme.StyleSecondaryButton(btnTest);
            btnTest.Click += (_, __) => TestConnectivity();

            var btnSave = new Button
            {
                Text = "保存",
                Width = 88,
                Height = 32,
                Location = new Point(300, 370),
                FlatStyle = FlatStyle.Flat,
                Cursor = Cursors.Hand
            };
            UiTheme.StylePrimaryButton(btnSave);
            btnSave.Click += (_, __) => SaveAndClose();

            var btnCancel = new Button
            {
                Text = "取消",
                Width = 88,
                Height = 32,
                Location = new Point(400, 370),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel,
                Cursor = Cursors.Hand
            };
            UiTheme.StyleSecondaryButton(btnCancel);

            Controls.Add(intro);
            Controls.Add(btnTest);
            Controls.Add(btnSave);
            Controls.Add(btnCancel);

            // Enter saves through AcceptButton; Escape closes through CancelButton, whose
            // DialogResult is Cancel.
            AcceptButton = btnSave;
            CancelButton = btnCancel;

            // Must run after every control exists, since it writes into all of them.
            LoadFromStore();
        }

        private void LoadFromStore()
        {
            // Set before SelectProvider so the preset change it causes is ignored; the finally
            // block clears it even if loading throws.
            _syncing = true;
            try
            {
                var settings = AiSettingsStore.Load();
                SelectProvider(settings.ProviderId);
                _baseUrlBox.Text = settings.BaseUrl ?? string.Empty;
                _modelBox.Text = settings.VisionModel ?? string.Empty;
                // Clamps so that a stored 5 shows as 30 and a stored 900 shows as 600.
                _timeoutBox.Value = Math.Max(
                    _timeoutBox.Minimum,
                    Math.Min(_timeoutBox.Maximum, settings.TimeoutSeconds));
                // The stored key is never shown; only the hint reports its source.
                _keyBox.Text = string.Empty;
                // A key file stored on this machine is reported first; otherwise a key that
                // HasApiKey still finds is described as coming from an environment variable.
                if (AiSettingsStore.HasStoredApiKeyFile())
                    _keyHint.Text = "已保存本机 Key（输入新 Key 可覆盖；留空保存则保留原 Key）。";
                else if (AiSettingsStore.HasApiKey())
                    _keyHint.Text = "当前使用环境变量中的 API Key。";
                else
                    _keyHint.Text = "尚未配置 Key，请粘贴后保存。";
            }
            finally
            {
                _syncing = false;
            }
        }

        private void SelectProvider(string id)
        {
            // The first pass matches the stored id ignoring case, so an id that differs only in
            // case still selects its preset.
            for (var i = 0; i < _providerBox.Items.Count; i++)
            {
                if (_providerBox.Items[i] is AiProviderPreset p &&
                    string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    _providerBox.SelectedIndex = i;
                    return;
                }
            }

            // The fallback for an unknown or null id is the "custom" preset; this comparison is
            // case-sensitive.
            for (var i = 0; i < _providerBox.Items.Count; i++)
            {
                if (_providerBox.Items[i] is AiProviderPreset p && p.Id == "custom")
                {
                    _providerBox.SelectedIndex = i;
                    return;
                }
            }

            // As a last resort the first item is chosen; with an empty list nothing is selected
            // and BuildSettingsFromUi falls back to "custom".
            if (_providerBox.Items.Count > 0)
                _providerBox.SelectedIndex = 0;
        }

        private void OnProviderChanged()
        {
            if (_syncing)
                return;
            if (!(_providerBox.SelectedItem is AiProviderPreset preset))
                return;
            // The "custom" preset keeps whatever the user typed in the URL and model boxes.
            if (preset.Id == "custom")
                return;
            _baseUrlBox.Text = preset.BaseUrl;
            _modelBox.Text = preset.VisionModel;
        }

        private AiSettings BuildSettingsFromUi()
        {
            // SelectedItem can be null when nothing is selected, hence the "custom" fallback
            // below.
            var preset = _providerBox.SelectedItem as AiProviderPreset;
            return new AiSettings
            {
                ProviderId = preset?.Id ?? "custom",
                BaseUrl = _baseUrlBox.Text,
                VisionModel = _modelBox.Text,
                TimeoutSeconds = (int)_timeoutBox.Value
            };
        }

        /// <summary>
        /// A typed key, trimmed, wins over the stored one, so a new key can be tested before it is
        /// saved.
        /// </summary>
        private string ResolveKeyForUse()
        {
            var typed = _keyBox.Text?.Trim();
            if (!string.IsNullOrEmpty(typed))
                return typed;
            return AiSettingsStore.TryGetApiKey();
        }

        /// <summary>
        /// Tests the current, unsaved form values; nothing is written to the store here.
        /// </summary>
        private void TestConnectivity()
        {
            var settings = BuildSettingsFromUi();
            settings.Normalize();
            var key = ResolveKeyForUse();
            if (string.IsNullOrWhiteSpace(key))
            {
                MessageBox.Show(this, "请先填写 API Key。", Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The request runs synchronously on the UI thread; the wait cursor is reset in finally
            // whatever the outcome.
            Cursor = Cursors.WaitCursor;
            try
            {
                using (var client = new OpenAiCompatibleChatClient(settings, key))
                {
                    var reply = client.TestConnectivity();
                    // A null reply is shown as an empty model answer instead of failing.
                    MessageBox.Show(this, "连通成功。\r\n模型回复：" + (reply ?? string.Empty).Trim(), Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from constructing the client, is shown as a
                // connection failure with its message.
                MessageBox.Show(this, "连通失败：\r\n" + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Settings are saved first; the key is written only when the box holds non-blank text, so
        /// saving with an empty box keeps the stored key. Setting DialogResult to OK before Close
        /// tells the caller the save happened.
        /// </summary>
        private void SaveAndClose()
        {
            var settings = BuildSettingsFromUi();
            settings.Normalize();
            AiSettingsStore.Save(settings);
            var typedKey = _keyBox.Text?.Trim();
            if (!string.IsNullOrEmpty(typedKey))
                AiSettingsStore.SaveApiKey(typedKey);
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Builds the shared grey caption style used above each input.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Location = new Point(x, y),
                ForeColor = Color.FromArgb(100, 116, 139)
            };
        }
    }
}
