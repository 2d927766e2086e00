using EVNERIA.Services;
using EVNERIA.Services.SemParticleLab;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>云端粒径分析参数对话框；Options 在确定时由控件重建。</summary>
    internal sealed class SemCloudParticleOptionsForm : WinForms.Form
    {
        private readonly WinForms.ComboBox _engine;
        private readonly WinForms.CheckBox _gpu;
        private readonly WinForms.CheckBox _side;
        private readonly WinForms.CheckBox _replace;
        private readonly WinForms.CheckBox _statsText;

        public SemCloudParticleOptions Options { get; private set; }

        public SemCloudParticleOptionsForm(bool hasCalibration)
        {
            Text = ProductBrand.Caption("云端粒径");
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = WinForms.FormStartPosition.CenterScreen;
            ClientSize = new Drawing.Size(400, 230);
            Font = new Drawing.Font("Segoe UI", 9f);

            Controls.Add(new WinForms.Label
            {
                Left = 14,
                Top = 12,
                Width = 370,
                Height = 36,
                Text = hasCalibration
                    ? "已标定：云端直径将按 nm 统计（D10/D50/D90）。"
                    : "未标定：云端将先识别标尺；识别不到时按像素统计。"
            });

            Controls.Add(new WinForms.Label { Left = 14, Top = 60, Width = 120, Text = "分割引擎" });
            _engine = new WinForms.ComboBox
            {
                Left = 140,
                Top = 56,
                Width = 180,
                DropDownStyle = WinForms.ComboBoxStyle.DropDown
            };
            // Editable: an own instance may serve other engine names.
            _engine.Items.Add("microsam");
            _engine.SelectedIndex = 0;
            Controls.Add(_engine);

            _gpu = new WinForms.CheckBox { Left = 14, Top = 96, Width = 200, Text = "使用 GPU", Checked = true };
            _side = new WinForms.CheckBox { Left = 14, Top = 122, Width = 200, Text = "优先并排对比图", Checked = false };
            _replace = new WinForms.CheckBox { Left = 220, Top = 96, Width = 160, Text = "替换为上色图", Checked = true };
            _statsText = new WinForms.CheckBox { Left = 220, Top = 122, Width = 160, Text = "插入统计文本", Checked = true };
            Controls.Add(_gpu);
            Controls.Add(_side);
            Controls.Add(_replace);
            Controls.Add(_statsText);

            var ok = new WinForms.Button { Text = "分析", DialogResult = WinForms.DialogResult.OK, Left = 210, Top = 180, Width = 80 };
            ok.Click += (_, __) => Options = BuildOptions();
            var cancel = new WinForms.Button { Text = "取消", DialogResult = WinForms.DialogResult.Cancel, Left = 300, Top = 180, Width = 80 };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
            Options = BuildOptions();
        }

        private SemCloudParticleOptions BuildOptions()
        {
            return new SemCloudParticleOptions
            {
                Engine = string.IsNullOrWhiteSpace(_engine.Text) ? "microsam" : _engine.Text.Trim(),
                UseGpu = _gpu.Checked,
                PreferSideBySide = _side.Checked,
                ReplacePicture = _replace.Checked,
                InsertStatsText = _statsText.Checked
            };
        }
    }
}
