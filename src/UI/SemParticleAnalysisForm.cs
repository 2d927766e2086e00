/*
 * Two modal dialogs for particle-size analysis. The first collects analysis settings into a
 * SemParticleAnalysisOptions object; the second edits and saves the base URL of the remote
 * SemParticleLab service. The analysis dialog fills its public Options from the current control
 * values twice: when it is built and again when the analyze button is clicked. A caller reading
 * Options after the dialog closes therefore gets the user's final choices, or the defaults if it
 * was cancelled. The settings dialog is reached through EnsureConfigured, which shows it only when
 * the service is not yet configured and then reports whether it is configured.
 */
using EVNERIA.Services.SemParticleLab;
using EVNERIA.Services;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>
    /// Fixed-size dialog whose controls map one-to-one onto SemParticleAnalysisOptions fields
    /// through BuildOptions. The caller passes whether a calibration exists, and that flag changes
    /// only the hint text.
    /// </summary>
    internal sealed class SemParticleAnalysisForm : WinForms.Form
    {
        private readonly WinForms.NumericUpDown _minDia;
        private readonly WinForms.NumericUpDown _maxDia;
        private readonly WinForms.NumericUpDown _alpha;
        private readonly WinForms.CheckBox _dark;
        private readonly WinForms.CheckBox _split;
        private readonly WinForms.CheckBox _replace;
        private readonly WinForms.CheckBox _statsText;
        private readonly WinForms.ComboBox _colorMode;
        private readonly WinForms.Label _hint;

        /// <summary>
        /// Never null after construction. It is seeded with the default control values and rebuilt
        /// on the analyze click, so it holds defaults when the dialog is cancelled.
        /// </summary>
        public SemParticleAnalysisOptions Options { get; private set; }

        public SemParticleAnalysisForm(bool hasCalibration)
        {
            Text = ProductBrand.Caption("粒径分析");
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = WinForms.FormStartPosition.CenterScreen;
            ClientSize = new Drawing.Size(400, 320);
            Font = new Drawing.Font("Segoe UI", 9f);

            // The wording depends only on hasCalibration; no other control or option changes with
            // calibration, and the diameter limits are always entered in pixels.
            _hint = new WinForms.Label
            {
                Left = 14,
                Top = 12,
                Width = 370,
                Height = 36,
                Text = hasCalibration
                    ? "已标定：直径将按 nm 统计（D10/D50/D90）。"
                    : "未标定：直径按像素统计。建议先「自动标定」再分析。"
            };
            Controls.Add(_hint);

            Controls.Add(new WinForms.Label { Left = 14, Top = 56, Width = 120, Text = "最小直径 (px)" });
            _minDia = new WinForms.NumericUpDown
            {
                Left = 140,
                Top = 52,
                Width = 80,
                Minimum = 1,
                Maximum = 2000,
                Value = 8,
                DecimalPlaces = 0
            };
            Controls.Add(_minDia);

            Controls.Add(new WinForms.Label { Left = 14, Top = 88, Width = 120, Text = "最大直径 (px)" });
            // Minimum is 0 rather than 1 because this value goes to MaxDiameterPx unchanged, and
            // the label beside the box marks 0 as no upper limit.
            _maxDia = new WinForms.NumericUpDown
            {
                Left = 140,
                Top = 84,
                Width = 80,
                Minimum = 0,
                Maximum = 5000,
                Value = 0,
                DecimalPlaces = 0
            };
            Controls.Add(_maxDia);
            Controls.Add(new WinForms.Label { Left = 230, Top = 88, Width = 150, Text = "0 = 不限制" });

            Controls.Add(new WinForms.Label { Left = 14, Top = 120, Width = 120, Text = "上色不透明度" });
            // Opacity is limited to 0.10–0.95 in 0.05 steps, and two decimal places keep values
            // such as 0.55 displayed exactly.
            _alpha = new WinForms.NumericUpDown
            {
                Left = 140,
                Top = 116,
                Width = 80,
                Minimum = 0.10m,
                Maximum = 0.95m,
                Increment = 0.05m,
                DecimalPlaces = 2,
                Value = 0.55m
            };
            Controls.Add(_alpha);

            Controls.Add(new WinForms.Label { Left = 14, Top = 152, Width = 120, Text = "上色模式" });
            _colorMode = new WinForms.ComboBox
            {
                Left = 140,
                Top = 148,
                Width = 180,
                DropDownStyle = WinForms.ComboBoxStyle.DropDownList
            };
            // Item order matters: BuildOptions maps index 1 to PerParticle and every other index
            // to BySize, so inserting or reordering entries changes the mapping.
            _colorMode.Items.Add("按粒径伪彩");
            _colorMode.Items.Add("每颗独立色");
            // Selecting index 0 up front means the list never reads as -1, though BuildOptions
            // would map -1 to BySize anyway.
            _colorMode.SelectedIndex = 0;
            Controls.Add(_colorMode);

            _dark = new WinForms.CheckBox { Left = 14, Top = 186, Width = 220, Text = "暗颗粒（亮背景）", Checked = false };
            Controls.Add(_dark);
            _split = new WinForms.CheckBox { Left = 14, Top = 212, Width = 220, Text = "拆分粘连颗粒", Checked = true };
            Controls.Add(_split);
            _replace = new WinForms.CheckBox { Left = 220, Top = 186, Width = 160, Text = "替换为上色图", Checked = true };
            Controls.Add(_replace);
            _statsText = new WinForms.CheckBox { Left = 220, Top = 212, Width = 160, Text = "插入统计文本", Checked = true };
            Controls.Add(_statsText);

            // The button's DialogResult is OK, so clicking it closes the modal dialog after its
            // Click handlers run. Options is therefore rebuilt from the final control values
            // before the caller reads it.
            var ok = new WinForms.Button { Text = "分析", DialogResult = WinForms.DialogResult.OK, Left = 210, Top = 260, Width = 80 };
            ok.Click += (_, __) =>
            {
                Options = BuildOptions();
            };
            var cancel = new WinForms.Button
            {
                Text = "取消",
                DialogResult = WinForms.DialogResult.Cancel,
                Left = 300,
                Top = 260,
                Width = 80
            };
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter performs a click on the analyze button, so Options is rebuilt on that path
            // too; Escape maps to cancel.
            AcceptButton = ok;
            CancelButton = cancel;
            // Seeds Options with the defaults just placed in the controls, so it is valid even if
            // the dialog is cancelled or closed from the title bar.
            Options = BuildOptions();
        }

        /// <summary>
        /// Copies control state into a new options object, converting the decimal control values to
        /// double and choosing ColorMode by the combo index rule above.
        /// </summary>
        private SemParticleAnalysisOptions BuildOptions()
        {
            return new SemParticleAnalysisOptions
            {
                MinDiameterPx = (double)_minDia.Value,
                MaxDiameterPx = (double)_maxDia.Value,
                OverlayAlpha = (double)_alpha.Value,
                DarkParticles = _dark.Checked,
                SplitTouching = _split.Checked,
                ReplacePicture = _replace.Checked,
                InsertStatsText = _statsText.Checked,
                ColorMode = _colorMode.SelectedIndex == 1
                    ? SemParticleColorMode.PerParticle
                    : SemParticleColorMode.BySize
            };
        }
    }

    /// <summary>
    /// Edits the service base URL. The text box starts from SemParticleLabApiSettings.BaseUrl, and
    /// the save button writes it back through SaveBaseUrl.
    /// </summary>
    internal sealed class SemParticleLabSettingsForm : WinForms.Form
    {
        private readonly WinForms.TextBox _urlBox;

        public SemParticleLabSettingsForm()
        {
            Text = EVNERIA.Services.ProductBrand.Caption("云端 SemParticleLab");
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = WinForms.FormStartPosition.CenterScreen;
            ClientSize = new Drawing.Size(520, 160);
            Font = new Drawing.Font("Microsoft YaHei UI", 9f);

            var notes = new WinForms.Label
            {
                AutoSize = false,
                Left = 16,
                Top = 14,
                Width = 480,
                Height = 40,
                Text = "安装包默认：https://sem.example（官方 GPU 云端）。可改为自有实例根地址，勿带尾部斜杠，例如：\n" +
                       "https://sem.example"
            };
            Controls.Add(notes);

            var lb = new WinForms.Label { AutoSize = true, Left = 16, Top = 64, Text = "Base URL" };
            Controls.Add(lb);
            // A null stored URL shows as an empty box rather than failing.
            _urlBox = new WinForms.TextBox
            {
                Left = 90,
                Top = 60,
                Width = 400,
                Text = SemParticleLabApiSettings.BaseUrl ?? string.Empty
            };
            Controls.Add(_urlBox);

            var save = new WinForms.Button
            {
                Text = "保存",
                DialogResult = WinForms.DialogResult.OK,
                Left = 320,
                Top = 110,
                Width = 80
            };
            // The text goes to SaveBaseUrl exactly as typed, with no trimming or checking here;
            // EnsureConfigured rechecks IsConfigured afterwards to judge the result.
            save.Click += (_, __) =>
            {
                SemParticleLabApiSettings.SaveBaseUrl(_urlBox.Text);
                // Setting DialogResult and closing explicitly ends the modal loop with OK right
                // after the save, matching the button's own DialogResult.
                DialogResult = WinForms.DialogResult.OK;
                Close();
            };
            var cancel = new WinForms.Button
            {
                Text = "取消",
                DialogResult = WinForms.DialogResult.Cancel,
                Left = 410,
                Top = 110,
                Width = 80
            };
            Controls.Add(save);
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;
        }

        /// <summary>
        /// Returns true at once when the service is already configured, without showing anything.
        /// Otherwise it shows the settings dialog with no owner and returns true only if the user
        /// saved and IsConfigured then holds. Cancelling, or saving a value that leaves it
        /// unconfigured, gives false.
        /// </summary>
        internal static bool EnsureConfigured()
        {
            if (SemParticleLabApiSettings.IsConfigured) return true;
            // The using block disposes the dialog however it closes.
            using (var form = new SemParticleLabSettingsForm())
            {
                return OfficeModalHelper.ShowDialog(form, null) == WinForms.DialogResult.OK
                    && SemParticleLabApiSettings.IsConfigured;
            }
        }
    }
}
