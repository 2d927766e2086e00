using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.UI;

namespace EVNERIA.Services.BuiltinModeler
{
    /// <summary>内置建模器对话框：选择球体模式与尺寸、起伏、颜色参数。</summary>
    internal sealed class BuiltinModelerForm : Form
    {
        /// <summary>
        /// This order must match the combo box items, because SelectedIndex indexes into this
        /// array. Add a mode to both places.
        /// </summary>
        private static readonly BuiltinSphereMode[] Modes = { BuiltinSphereMode.Smooth, BuiltinSphereMode.Rough, BuiltinSphereMode.Relief, BuiltinSphereMode.Porous };
        private readonly ComboBox _mode;
        private readonly NumericUpDown _radius, _roughness, _bumps, _segments, _rings, _seed;
        private readonly Button _color;
        private readonly CheckBox _group;

        /// <summary>The normalized options of the last confirm; null until OK is pressed.</summary>
        public BuiltinModelerOptions ConfirmedOptions { get; private set; }

        public BuiltinModelerForm()
        {
            var initial = new BuiltinModelerOptions();
            Text = "内置建模器";
            UiTheme.ConfigureStandardDialog(this);

            _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            _mode.Items.AddRange(new object[] { "光滑球", "粗糙球（表面凸点）", "起伏球（三角面片）", "多孔球" });
            // A mode missing from Modes gives -1, which leaves nothing selected. ReadOptions then
            // falls back to the first mode.
            _mode.SelectedIndex = Array.IndexOf(Modes, initial.Mode);
            _mode.StyleComboBox();
            // The arguments are min, max, decimal places, step and initial value.
            _radius = MakeNumber(12, 240, 0, 1, (decimal)initial.RadiusPt);
            _roughness = MakeNumber(0, 0.55M, 2, 0.01M, (decimal)initial.Roughness);
            _bumps = MakeNumber(8, 200, 0, 1, initial.BumpCount);
            _segments = MakeNumber(6, 20, 0, 1, initial.Segments);
            _rings = MakeNumber(4, 16, 0, 1, initial.Rings);
            _seed = MakeNumber(0, 99999, 0, 1, initial.Seed);
            _color = new Button { Width = 72, Height = 24, FlatStyle = FlatStyle.Flat, BackColor = FromOle(initial.FillOleRgb) };
            _color.Click += delegate
            {
                using (var d = new ColorDialog { Color = _color.BackColor })
                {
                    if (d.ShowDialog(this) == DialogResult.OK)
                        _color.BackColor = d.Color;
                }
            };
            _group = new CheckBox { Text = "生成后组合", AutoSize = true, Checked = initial.GroupResult };
            _group.StyleCheckBox();

            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true };
            AddRow(grid, "模式", _mode);
            AddRow(grid, "半径 (pt)", _radius);
            AddRow(grid, "粗糙度", _roughness);
            AddRow(grid, "凸点数", _bumps);
            AddRow(grid, "经向分段", _segments);
            AddRow(grid, "纬向环数", _rings);
            AddRow(grid, "随机种子", _seed);
            AddRow(grid, "颜色", _color);
            // AddRow has already advanced RowCount to 8, so the checkbox takes a new row under the
            // colour button in the value column.
            grid.Controls.Add(_group, 1, grid.RowCount);

            var ok = new Button { Text = "生成", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            ok.StylePrimaryButton();
            cancel.StyleSecondaryButton();
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            // The options are captured on the OK click, before the dialog closes. Cancel leaves
            // ConfirmedOptions untouched.
            ok.Click += delegate { ConfirmedOptions = ReadOptions(); };
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right, Padding = new Padding(0, 8, 0, 0) };
            // With the right-to-left flow, the first control added ends up rightmost, so Cancel
            // sits to the right of OK.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            layout.Controls.Add(grid);
            layout.Controls.Add(buttons);
            Controls.Add(layout);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private BuiltinModelerOptions ReadOptions()
        {
            var c = _color.BackColor;
            var opt = new BuiltinModelerOptions
            {
                Mode = Modes[Math.Max(0, _mode.SelectedIndex)],
                RadiusPt = (float)_radius.Value,
                Roughness = (float)_roughness.Value,
                BumpCount = (int)_bumps.Value,
                Segments = (int)_segments.Value,
                Rings = (int)_rings.Value,
                Seed = (int)_seed.Value,
                FillOleRgb = c.R | (c.G << 8) | (c.B << 16),
                GroupResult = _group.Checked
            };
            // Normalize runs here so ConfirmedOptions is always normalized.
            opt.Normalize();
            return opt;
        }

        private static NumericUpDown MakeNumber(decimal min, decimal max, int decimals, decimal step, decimal value)
        {
            var n = new NumericUpDown { Minimum = min, Maximum = max, DecimalPlaces = decimals, Increment = step, Width = 100 };
            // The value is clamped first because NumericUpDown throws when Value is outside
            // Minimum..Maximum.
            n.Value = Math.Max(min, Math.Min(max, value));
            n.StyleNumericUpDown();
            return n;
        }

        private static void AddRow(TableLayoutPanel grid, string label, Control control)
        {
            // The post-increment returns the old count as the new row's index and grows the grid
            // by one.
            int row = grid.RowCount++;
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 8, 0) }, 0, row);
            grid.Controls.Add(control, 1, row);
        }

        private static Color FromOle(int ole)
        {
            // This is the inverse of the packing in ReadOptions. Alpha is always 255.
            return Color.FromArgb(ole & 0xFF, (ole >> 8) & 0xFF, (ole >> 16) & 0xFF);
        }
    }
}
