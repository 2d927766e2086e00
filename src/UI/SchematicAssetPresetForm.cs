/*
 * A modal dialog that edits the insertion settings for a schematic asset and, when the user
 * confirms with a non-blank name, builds a SchematicAssetPreset in Result. The constructor seeds
 * each control from the optional initial preset, clamping numbers into each control's range and
 * using defaults when initial is null. Fill and line colours are held in two OLE integer fields
 * that the colour buttons read and write through closures, so the picker and the OK handler share
 * that state. A colour reaches the result only if its checkbox is ticked; otherwise it is stored
 * as null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    internal sealed class SchematicAssetPresetForm : Form
    {
        /// <summary>
        /// Used only to pass on to the colour picker when a colour button is clicked.
        /// </summary>
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        private readonly TextBox _name;
        private readonly NumericUpDown _scale;
        private readonly NumericUpDown _width;
        private readonly NumericUpDown _lineWeight;
        private readonly CheckBox _useFill;
        private readonly CheckBox _useLine;
        private readonly Button _fillColor;
        private readonly Button _lineColor;
        private readonly CheckBox _global;
        /// <summary>
        /// Default colours held as OLE integers. Initial FillRgb or LineRgb replaces them when
        /// present, and a picked colour is kept even while its checkbox is off, so ticking the box
        /// again restores the last pick.
        /// </summary>
        private int _fillOle = ColorTranslator.ToOle(Color.FromArgb(59, 130, 246));
        private int _lineOle = ColorTranslator.ToOle(Color.FromArgb(30, 41, 59));
        /// <summary>
        /// Stays null until OK passes the name check, so it is still null after Cancel or closing
        /// the window.
        /// </summary>
        public SchematicAssetPreset Result { get; private set; }

        /// <summary>
        /// Reads the live checkbox, so after OK it matches Result.IsGlobal.
        /// </summary>
        public bool SaveAsGlobal => _global.Checked;

        public SchematicAssetPresetForm(
            Microsoft.Office.Interop.PowerPoint.Application app,
            SchematicAssetPreset initial,
            string assetName)
        {
            _app = app;
            Text = "FireLorvara · 插入预设";
            Font = UiTheme.DefaultUiFont;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 386);
            BackColor = Color.White;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_connector");

            var hint = new Label
            {
                Text = string.IsNullOrWhiteSpace(assetName) ? "新建预设" : $"为「{assetName}」建预设",
                AutoSize = true,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(20, 16)
            };
            var sub = new Label
            {
                Text = "留空/为 0 的项表示不改动素材原样（含渐变）。",
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(21, 42)
            };
            Controls.Add(hint);
            Controls.Add(sub);

            int y = 76;
            Controls.Add(MakeLabel("预设名", 20, y + 4));
            _name = new TextBox
            {
                Location = new Point(120, y),
                Width = 268,
                Text = initial?.Name ?? string.Empty
            };
            Controls.Add(_name);
            y += 40;

            Controls.Add(MakeLabel("缩放 %", 20, y + 4));
            _scale = new NumericUpDown
            {
                Location = new Point(120, y),
                Width = 96,
                Minimum = 10,
                Maximum = 400,
                Value = ClampDec(initial?.ScalePercent ?? 100f, 10, 400)
            };
            Controls.Add(_scale);
            y += 40;

            Controls.Add(MakeLabel("目标宽 pt", 20, y + 4));
            _width = new NumericUpDown
            {
                Location = new Point(120, y),
                Width = 96,
                Minimum = 0,
                Maximum = 1600,
                Value = ClampDec(initial?.TargetWidthPt ?? 0f, 0, 1600)
            };
            Controls.Add(_width);
            Controls.Add(new Label
            {
                Text = "0 = 用缩放",
                AutoSize = true,
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(224, y + 4)
            });
            y += 40;

            Controls.Add(MakeLabel("描边 pt", 20, y + 4));
            _lineWeight = new NumericUpDown
            {
                Location = new Point(120, y),
                Width = 96,
                Minimum = 0,
                Maximum = 24,
                DecimalPlaces = 2,
                Increment = 0.25m,
                Value = ClampDec(initial?.LineWeightPt ?? 0f, 0, 24)
            };
            Controls.Add(_lineWeight);
            Controls.Add(new Label
            {
                Text = "0 = 不改",
                AutoSize = true,
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(224, y + 4)
            });
            y += 44;

            _useFill = new CheckBox
            {
                Text = "指定填充色",
                AutoSize = true,
                Location = new Point(20, y + 4),
                Checked = initial?.FillRgb != null
            };
            UiTheme.StyleCheckBox(_useFill);
            // Replaces the default fill only when the preset carries a value; a null FillRgb
            // leaves the checkbox unticked and the default colour in place.
            if (initial?.FillRgb != null) _fillOle = initial.FillRgb.Value;
            // The getter and setter lambdas capture this form's field, so each click opens the
            // picker on the current colour and stores the new pick where the OK handler reads it.
            _fillColor = MakeColorButton(new Point(160, y), () => _fillOle, (v) => _fillOle = v);
            Controls.Add(_useFill);
            Controls.Add(_fillColor);
            y += 40;

            _useLine = new CheckBox
            {
                Text = "指定线条色",
                AutoSize = true,
                Location = new Point(20, y + 4),
                Checked = initial?.LineRgb != null
            };
            UiTheme.StyleCheckBox(_useLine);
            if (initial?.LineRgb != null) _lineOle = initial.LineRgb.Value;
            _lineColor = MakeColorButton(new Point(160, y), () => _lineOle, (v) => _lineOle = v);
            Controls.Add(_useLine);
            Controls.Add(_lineColor);
            y += 44;

            _global = new CheckBox
            {
                Text = "存为全局预设（所有素材可用）",
                AutoSize = true,
                Location = new Point(20, y),
                Checked = initial?.IsGlobal == true
            };
            UiTheme.StyleCheckBox(_global);
            Controls.Add(_global);

            // Both buttons sit 46 px above the bottom of the client area, which is y = 340 with
            // the 386 px height.
            var ok = new Button { Text = "保存", Width = 96, Height = 32, Location = new Point(196, ClientSize.Height - 46), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 88, Height = 32, Location = new Point(300, ClientSize.Height - 46), DialogResult = DialogResult.Cancel };
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;

            // This handler runs before the dialog closes. Setting DialogResult to None on a blank
            // name cancels the close that the OK button's DialogResult would otherwise trigger.
            ok.Click += (_, __) =>
            {
                if (string.IsNullOrWhiteSpace(_name.Text))
                {
                    MessageBox.Show(this, "请先填写预设名。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None;
                    return;
                }
                // The name is trimmed; the numeric values are converted from decimal to float as
                // they stand, so zeros are kept for width and line weight.
                Result = new SchematicAssetPreset
                {
                    Name = _name.Text.Trim(),
                    ScalePercent = (float)_scale.Value,
                    TargetWidthPt = (float)_width.Value,
                    LineWeightPt = (float)_lineWeight.Value,
                    FillRgb = _useFill.Checked ? (int?)_fillOle : null,
                    LineRgb = _useLine.Checked ? (int?)_lineOle : null,
                    IsGlobal = _global.Checked
                };
            };
        }

        private static Label MakeLabel(string text, int x, int y) => new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = Color.FromArgb(51, 65, 85),
            Location = new Point(x, y)
        };

        /// <summary>
        /// Builds a swatch button whose BackColor shows the colour from get. A click opens the
        /// picker seeded with that value. On OK the choice is written through set and the swatch is
        /// repainted; on cancel nothing changes. The picker is disposed when the click handler
        /// finishes.
        /// </summary>
        private Button MakeColorButton(Point location, Func<int> get, Action<int> set)
        {
            var btn = new Button
            {
                Location = location,
                Width = 120,
                Height = 28,
                Text = string.Empty,
                FlatStyle = FlatStyle.Flat,
                BackColor = SafeFromOle(get())
            };
            btn.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
            btn.Click += (_, __) =>
            {
                using (var p = new OfficeLikeColorPickerForm(_app, get()))
                {
                    if (p.ShowDialog(this) == DialogResult.OK)
                    {
                        set(p.SelectedOleRgb);
                        btn.BackColor = SafeFromOle(p.SelectedOleRgb);
                    }
                }
            };
            return btn;
        }

        /// <summary>
        /// Any exception from the conversion yields gray, so an unconvertible stored value still
        /// gives a usable swatch colour.
        /// </summary>
        private static Color SafeFromOle(int ole)
        {
            try { return ColorTranslator.FromOle(ole); }
            catch { return Color.Gray; }
        }

        /// <summary>
        /// Converts the float to decimal and pins it to the control's bounds, because assigning a
        /// value outside Minimum–Maximum to a NumericUpDown throws. For example, 0.1 with bounds
        /// 10–400 returns 10.
        /// </summary>
        private static decimal ClampDec(float v, decimal min, decimal max)
        {
            decimal d = (decimal)v;
            if (d < min) return min;
            if (d > max) return max;
            return d;
        }
    }
}
