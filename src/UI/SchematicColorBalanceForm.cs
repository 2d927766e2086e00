/*
 * Two WinForms dialogs for schematic adjustments. The color balance dialog keeps nine values in
 * three three-element arrays (shadows, midtones, highlights) but shows only one tone at a time in
 * three shared numeric controls. Switching the tone combo saves the visible values into the old
 * slot and loads the new slot. The live preview callback reads the arrays directly, while the
 * public properties are filled only by Commit from the OK click; CaptureParams serializes those
 * properties under the same short keys the constructor reads. The legend dialog seeds its controls
 * from normalized options and publishes a new normalized options object only when its generate
 * button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    /// <summary>
    /// 色彩平衡：色调切换（阴影 / 中间调 / 高光），支持 PS 三色滑杆 + 数值框。
    /// </summary>
    internal sealed class SchematicColorBalanceForm : Form
    {
        /// <summary>
        /// Its SelectedIndex chooses which array slot the numeric controls edit: 0 shadows, 1
        /// midtones, 2 highlights.
        /// </summary>
        private readonly ComboBox _tone;
        private readonly NumericUpDown _cr, _mg, _yb;
        private readonly CheckBox _preserve;
        /// <summary>
        /// Set while OnToneChanged loads another tone into the controls. Each assignment fires
        /// ValueChanged; without this guard, setting _cr would store the new cyan-red value
        /// together with the previous tone's magenta-green and yellow-blue values into the newly
        /// selected slot.
        /// </summary>
        private bool _syncingTone;

        /// <summary>
        /// These stay at 0 and false until Commit runs, so after Cancel they hold defaults, and
        /// PreserveLuminosity reads false even though the checkbox defaults to checked.
        /// </summary>
        public float ShadowCyanRed { get; private set; }
        public float ShadowMagentaGreen { get; private set; }
        public float ShadowYellowBlue { get; private set; }
        public float MidCyanRed { get; private set; }
        public float MidMagentaGreen { get; private set; }
        public float MidYellowBlue { get; private set; }
        public float HighCyanRed { get; private set; }
        public float HighMagentaGreen { get; private set; }
        public float HighYellowBlue { get; private set; }
        public bool PreserveLuminosity { get; private set; }

        /// <summary>
        /// Working values per tone. They feed the preview and are copied to the properties on
        /// commit.
        /// </summary>
        private readonly float[] _cyanRed = new float[3];
        private readonly float[] _magentaGreen = new float[3];
        private readonly float[] _yellowBlue = new float[3];
        /// <summary>
        /// Starts at 1 to match the combo's initial SelectedIndex of 1.
        /// </summary>
        private int _toneIndex = 1;

        /// <summary>
        /// Saved keys are a tone letter (s, m, h) plus an axis (cr, mg, yb). Missing keys give 0,
        /// and "pl" defaults to true.
        /// </summary>
        public SchematicColorBalanceForm(IDictionary<string, string>? saved = null, string? previewPng = null)
        {
            Text = "FireLorvara · 色彩平衡";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_color_grade");

            _cyanRed[0] = SchematicAdjustStore.GetFloat(saved, "scr", 0f);
            _magentaGreen[0] = SchematicAdjustStore.GetFloat(saved, "smg", 0f);
            _yellowBlue[0] = SchematicAdjustStore.GetFloat(saved, "syb", 0f);
            _cyanRed[1] = SchematicAdjustStore.GetFloat(saved, "mcr", 0f);
            _magentaGreen[1] = SchematicAdjustStore.GetFloat(saved, "mmg", 0f);
            _yellowBlue[1] = SchematicAdjustStore.GetFloat(saved, "myb", 0f);
            _cyanRed[2] = SchematicAdjustStore.GetFloat(saved, "hcr", 0f);
            _magentaGreen[2] = SchematicAdjustStore.GetFloat(saved, "hmg", 0f);
            _yellowBlue[2] = SchematicAdjustStore.GetFloat(saved, "hyb", 0f);

            _tone = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            _tone.Items.AddRange(new object[] { "阴影", "中间调", "高光" });
            // Set before the SelectedIndexChanged handler is attached, so OnToneChanged does not
            // run during construction.
            _tone.SelectedIndex = 1;
            UiTheme.StyleComboBox(_tone);

            // The controls start on the midtone slot. No ValueChanged handler exists yet, so
            // seeding them leaves the arrays unchanged even when ClampNum alters the displayed
            // value.
            _cr = Num(_cyanRed[1]);
            _mg = Num(_magentaGreen[1]);
            _yb = Num(_yellowBlue[1]);
            _preserve = new CheckBox { Text = "保留明度", AutoSize = true,
                Checked = SchematicAdjustStore.GetBool(saved, "pl", true), Margin = new Padding(0, 12, 0, 0) };
            UiTheme.StyleCheckBox(_preserve);

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // Commit copies the arrays into the public properties; the caller reads them once
            // ShowDialog returns OK.
            ok.Click += (_, _) => Commit();
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            foreach (var n in new[] { _cr, _mg, _yb }) UiTheme.StyleNumericUpDown(n);

            _tone.SelectedIndexChanged += (_, _) => OnToneChanged();
            // Any edit writes all three visible values into the active slot.
            _cr.ValueChanged += (_, _) => StoreCurrentAxis();
            _mg.ValueChanged += (_, _) => StoreCurrentAxis();
            _yb.ValueChanged += (_, _) => StoreCurrentAxis();

            var cyan = System.Drawing.Color.FromArgb(0, 180, 200);
            var red = System.Drawing.Color.FromArgb(220, 56, 56);
            var mag = System.Drawing.Color.FromArgb(210, 48, 170);
            var green = System.Drawing.Color.FromArgb(48, 180, 80);
            var yel = System.Drawing.Color.FromArgb(230, 200, 40);
            var blue = System.Drawing.Color.FromArgb(56, 110, 230);

            PsFormUtil.MountModern(this, 520, 520, new Control[]
            {
                UiTheme.CreateTextDialogHeader("色彩平衡",
                    "对齐 PS：色调（阴影/中间调/高光）+ 三色轴渐变滑杆与数值框。"),
                PsFormUtil.LabelValue("色调", _tone),
                PsFormUtil.ColorAxisSlider("青色", "红色", cyan, red, _cr),
                PsFormUtil.ColorAxisSlider("洋红", "绿色", mag, green, _mg),
                PsFormUtil.ColorAxisSlider("黄色", "蓝色", yel, blue, _yb),
                _preserve,
                PsFormUtil.OkCancel(ok, cancel)
            });

            // The visible values are stored first, so edits to the current tone are included. Then
            // all nine values are applied to mat in place.
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                StoreCurrentAxis();
                SchematicProPictureOps.ColorBalanceInPlace(mat,
                    _cyanRed[0], _magentaGreen[0], _yellowBlue[0],
                    _cyanRed[1], _magentaGreen[1], _yellowBlue[1],
                    _cyanRed[2], _magentaGreen[2], _yellowBlue[2], _preserve.Checked);
            });
        }

        /// <summary>
        /// Serializes the committed properties, not the working arrays, using invariant culture so
        /// the decimal separator is always '.'. For example, MidCyanRed 25 becomes "mcr"="25", and
        /// a checked preserve box becomes "pl"="1".
        /// </summary>
        public Dictionary<string, string> CaptureParams() => new(StringComparer.OrdinalIgnoreCase)
        {
            ["scr"] = ShadowCyanRed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["smg"] = ShadowMagentaGreen.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["syb"] = ShadowYellowBlue.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["mcr"] = MidCyanRed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["mmg"] = MidMagentaGreen.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["myb"] = MidYellowBlue.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["hcr"] = HighCyanRed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["hmg"] = HighMagentaGreen.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["hyb"] = HighYellowBlue.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["pl"] = PreserveLuminosity ? "1" : "0",
        };

        /// <summary>
        /// The order matters. The visible values are saved under the old _toneIndex before the
        /// index changes, and only then is the new slot loaded.
        /// </summary>
        private void OnToneChanged()
        {
            if (_syncingTone)
                return;
            StoreCurrentAxis();
            // Keeps the index in 0..2; a SelectedIndex of -1 becomes 0.
            _toneIndex = Math.Max(0, Math.Min(2, _tone.SelectedIndex));
            _syncingTone = true;
            try
            {
                // Slot values outside -100..100 are clamped here. Because the guard blocks
                // StoreCurrentAxis, the slot keeps its raw value until the user edits a control.
                _cr.Value = ClampNum(_cyanRed[_toneIndex]);
                _mg.Value = ClampNum(_magentaGreen[_toneIndex]);
                _yb.Value = ClampNum(_yellowBlue[_toneIndex]);
            }
            finally
            {
                _syncingTone = false;
            }

            // One refresh is requested after all three controls hold the new tone's values.
            SchematicLivePreview.RequestRefresh(this);
        }

        private void StoreCurrentAxis()
        {
            if (_syncingTone)
                return;
            // Clamped again so that an out-of-range index can never index past the arrays.
            int i = Math.Max(0, Math.Min(2, _toneIndex));
            _cyanRed[i] = (float)_cr.Value;
            _magentaGreen[i] = (float)_mg.Value;
            _yellowBlue[i] = (float)_yb.Value;
        }

        private void Commit()
        {
            // Captures edits to the currently shown tone, which otherwise reach the arrays only
            // through ValueChanged.
            StoreCurrentAxis();
            ShadowCyanRed = _cyanRed[0];
            ShadowMagentaGreen = _magentaGreen[0];
            ShadowYellowBlue = _yellowBlue[0];
            MidCyanRed = _cyanRed[1];
            MidMagentaGreen = _magentaGreen[1];
            MidYellowBlue = _yellowBlue[1];
            HighCyanRed = _cyanRed[2];
            HighMagentaGreen = _magentaGreen[2];
            HighYellowBlue = _yellowBlue[2];
            PreserveLuminosity = _preserve.Checked;
        }

        /// <summary>
        /// Limits a value to the controls' range: 150 becomes 100, -250 becomes -100. The
        /// float-to-decimal cast throws OverflowException for NaN or for magnitudes beyond
        /// decimal's range.
        /// </summary>
        private static decimal ClampNum(float v) => Math.Max(-100, Math.Min(100, (decimal)v));

        /// <summary>
        /// Minimum and Maximum come before Value in the initializer. Initializers assign in order,
        /// so Value is checked against -100..100 rather than the default 0..100.
        /// </summary>
        private static NumericUpDown Num(float val) => new()
        {
            Minimum = -100, Maximum = 100, DecimalPlaces = 0, Increment = 1,
            Value = ClampNum(val), Width = 64,
        };
    }

    /// <summary>绘制图例色块条（方向/边长/间距/标签）。</summary>
    internal sealed class SchematicLegendForm : Form
    {
        private readonly ComboBox _cbOrient;
        private readonly NumericUpDown _numSwatch, _numGap;
        private readonly CheckBox _chkLabels, _chkGroup;
        private readonly TextBox _txtPrefix, _txtLabels;

        /// <summary>
        /// Stays null unless the generate button is clicked; Cancel leaves it null.
        /// </summary>
        public EVNERIA.Services.SchematicLegendOptions? ConfirmedOptions { get; private set; }

        public SchematicLegendForm(EVNERIA.Services.SchematicLegendOptions? initial, int sampledCount)
        {
            // Normalize runs before the values seed the controls. The controls throw
            // ArgumentOutOfRangeException for an Orientation index other than 0 or 1, for SwatchMm
            // outside 3..24, and for GapMm outside 0..20.
            var o = (initial ?? new EVNERIA.Services.SchematicLegendOptions()).Clone();
            o.Normalize();

            Text = "FireLorvara · 图例色块";
            MinimumSize = new System.Drawing.Size(440, 400);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_callout");
            UiTheme.ConfigureStandardDialog(this, true);

            _cbOrient = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            _cbOrient.Items.AddRange(new object[] { "水平", "垂直" });
            // The item order must match the numeric values of the orientation enum, because the
            // index is cast both here and when the options are built.
            _cbOrient.SelectedIndex = (int)o.Orientation;

            // Minimum and Maximum are assigned before Value in the initializer, so the range check
            // uses 3..24 for the swatch and 0..20 for the gap.
            _numSwatch = new NumericUpDown
            {
                Minimum = 3,
                Maximum = 24,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Value = (decimal)o.SwatchMm,
                Width = 110,
            };
            _numGap = new NumericUpDown
            {
                Minimum = 0,
                Maximum = 20,
                DecimalPlaces = 1,
                Increment = 0.5M,
                Value = (decimal)o.GapMm,
                Width = 110,
            };
            _chkLabels = new CheckBox { Text = "显示文字标签", AutoSize = true, Checked = o.ShowLabels };
            _chkGroup = new CheckBox { Text = "插入后组合", AutoSize = true, Checked = o.GroupAll };
            // MaxLength limits what the user can type, not Text assigned from the options.
            _txtPrefix = new TextBox { Text = o.LabelPrefix, Width = 200, MaxLength = 20 };
            _txtLabels = new TextBox { Text = o.LabelsCsv, Width = 260, MaxLength = 200 };

            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "方向", _cbOrient);
            UiTheme.AddFormGridRow(grid, "色块边长 mm", _numSwatch);
            UiTheme.AddFormGridRow(grid, "间距 mm", _numGap);
            UiTheme.AddFormGridRow(grid, "标签前缀", _txtPrefix);
            UiTheme.AddFormGridRow(grid, "自定义标签", _txtLabels);

            var cardPanel = UiTheme.CreateModernCard(true);
            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top
            };
            stack.Controls.Add(UiTheme.CreateSectionTitle("图例"));
            stack.Controls.Add(grid);
            stack.Controls.Add(_chkLabels);
            stack.Controls.Add(_chkGroup);
            // sampledCount is shown only as information; it does not limit how many labels can be
            // entered.
            stack.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(380, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = $"已从选区采样 {sampledCount} 种填充色。自定义标签用逗号分隔，不足则用前缀+序号补齐。"
            });
            cardPanel.Controls.Add(stack);

            // Has no DialogResult, so the click handler can build the options before it sets OK
            // and closes the form explicitly.
            var ok = new Button { Text = "生成", Width = 100, Height = 36 };
            var cancel = new Button { Text = "取消", Width = 88, Height = 36, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) =>
            {
                // A fresh object is built from the controls, so fields not shown in this form get
                // their default values rather than values from initial.
                ConfirmedOptions = new EVNERIA.Services.SchematicLegendOptions
                {
                    Orientation = (EVNERIA.Services.SchematicLegendOrientation)_cbOrient.SelectedIndex,
                    SwatchMm = (float)_numSwatch.Value,
                    GapMm = (float)_numGap.Value,
                    ShowLabels = _chkLabels.Checked,
                    GroupAll = _chkGroup.Checked,
                    LabelPrefix = _txtPrefix.Text,
                    LabelsCsv = _txtLabels.Text,
                };
                // Normalized again, since the free-text prefix and labels reach the options
                // unchecked.
                ConfirmedOptions.Normalize();
                DialogResult = DialogResult.OK;
                Close();
            };

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            layout.Controls.Add(UiTheme.CreateTextDialogHeader("图例色块条", "从当前选中形状的填充色生成图例，适合机理图 / 分组标注。"));
            layout.Controls.Add(cardPanel);
            layout.Controls.Add(UiTheme.CreateDialogButtonBar(ok, cancel));
            Controls.Add(layout);
            // Enter triggers the generate handler, and Escape maps to the Cancel button.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
