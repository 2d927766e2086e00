/*
 * Provides a panel of labelled editors for the spatial-domain settings of a shape field, and
 * converts between those editors and a ShapeFieldDomainOptions value. ReadOptions builds the value
 * from the editors, and WriteOptions loads one into them. Each domain combo maps its list position
 * to a RandomizeDomainKind through KindFromIndex and IndexOfKind, where position 0 means None.
 * After every change that matters, SyncEnabled greys out the editors when the master check box is
 * off. It also ties the extents box to the clamp box, enables the linear-axis combo only for
 * Linear, and shows the four cylinder rows only for Cylinder.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>形状场「空间域」编辑面板。</summary>
    internal sealed class ShapeFieldDomainPanel : Panel
    {
        /// <summary>
        /// Primary domain combo. Its item order must match the switch tables in KindFromIndex and
        /// IndexOfKind.
        /// </summary>
        private readonly ComboBox _kind;
        private readonly ComboBox _secondary;
        private readonly ComboBox _blend;
        private readonly ComboBox _curve;
        private readonly ComboBox _linearAxis;
        private readonly NumericUpDown _margin;
        private readonly NumericUpDown _noiseFreq;
        private readonly NumericUpDown _noiseContrast;
        private readonly CheckBox _clamp;
        private readonly CheckBox _extents;
        private readonly CheckBox _strength;
        private readonly CheckBox _invert;
        private readonly CheckBox _guide;
        private readonly CheckBox _heat;
        private readonly NumericUpDown _cylRadius;
        private readonly NumericUpDown _cylHeight;
        private readonly NumericUpDown _cylOffX;
        private readonly NumericUpDown _cylOffY;
        /// <summary>
        /// The whole row containers are kept, not just the editors, so SyncEnabled can hide each
        /// label together with its cylinder editor.
        /// </summary>
        private readonly Control _rowCylRadius;
        private readonly Control _rowCylHeight;
        private readonly Control _rowCylOffX;
        private readonly Control _rowCylOffY;
        private readonly CheckBox _enabled;

        public ShapeFieldDomainPanel()
        {
            AutoSize = true;
            Dock = DockStyle.Top;
            BackColor = Color.Transparent;

            _enabled = MkCheck("启用空间域约束", true);
            // The primary domain starts at position 1 (Rect), and the secondary starts at 0, which
            // reads back as None.
            _kind = MkDomainCombo(1);
            _secondary = MkDomainCombo(0);
            _blend = MkCombo("仅主域", "最大", "最小", "相乘", "相加");
            _curve = MkCombo("线性", "平滑", "阶跃", "平方", "开方");
            // MkCombo always selects index 0, so the curve default is overridden to the second
            // entry here.
            _curve.SelectedIndex = 1;
            _linearAxis = MkCombo("左→右", "右→左", "上→下", "下→上");
            _margin = MkNum(-40, 80, 0);
            _noiseFreq = MkDec(0.5m, 12, 3, 1);
            _noiseContrast = MkDec(0, 1, 0.65m, 2);
            _cylRadius = MkDec(0, 2000, 0, 1);
            _cylHeight = MkDec(0, 2000, 0, 1);
            _cylOffX = MkSignedDec(-2000, 2000, 0, 1);
            _cylOffY = MkSignedDec(-2000, 2000, 0, 1);
            _clamp = MkCheck("硬钳制", true);
            _extents = MkCheck("最外端（限转角）", true);
            _strength = MkCheck("强度采样", false);
            _invert = MkCheck("反转强度", false);
            _guide = MkCheck("绘制域线框", true);
            _heat = MkCheck("强度热力", false);

            // These handlers are attached after the defaults are set, so building the controls
            // does not run SyncEnabled against an empty Controls collection.
            _enabled.CheckedChanged += (_, __) => SyncEnabled();
            _kind.SelectedIndexChanged += (_, __) => SyncEnabled();
            _clamp.CheckedChanged += (_, __) => SyncEnabled();

            _rowCylRadius = Row("柱半径 pt", _cylRadius);
            _rowCylHeight = Row("柱高 pt", _cylHeight);
            _rowCylOffX = Row("中心偏移X", _cylOffX);
            _rowCylOffY = Row("中心偏移Y", _cylOffY);

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };
            layout.Controls.Add(UiTheme.CreateSectionTitle("空间域"));
            layout.Controls.Add(new Label
            {
                Text = "硬钳制：域外缩进。柱/盒/球：最后一枚罐形或真三维挤出圆/立方(矩形)/正圆=自绘域；柱半径/柱高填 0=自动。",
                AutoSize = true,
                MaximumSize = new Size(480, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 4)
            });
            layout.Controls.Add(_enabled);
            layout.Controls.Add(Row("主域", _kind));
            layout.Controls.Add(Row("副域", _secondary));
            layout.Controls.Add(Row("叠加", _blend));
            layout.Controls.Add(Row("曲线", _curve));
            layout.Controls.Add(Row("线性方向", _linearAxis));
            layout.Controls.Add(Row("扩边 %", _margin));
            layout.Controls.Add(_rowCylRadius);
            layout.Controls.Add(_rowCylHeight);
            layout.Controls.Add(_rowCylOffX);
            layout.Controls.Add(_rowCylOffY);
            layout.Controls.Add(Row("噪声频率", _noiseFreq));
            layout.Controls.Add(Row("噪声对比", _noiseContrast));
            layout.Controls.Add(_clamp);
            layout.Controls.Add(_extents);
            layout.Controls.Add(_strength);
            layout.Controls.Add(_invert);
            layout.Controls.Add(_guide);
            layout.Controls.Add(_heat);
            Controls.Add(layout);

            // This runs once the layout is in Controls, because SyncEnabled only reaches editors
            // through that tree.
            SyncEnabled();
        }

        /// <summary>
        /// When the master box is off, only Kind is set to None, and every other property keeps the
        /// type's own initial value. The editor contents are ignored in that case.
        /// </summary>
        public ShapeFieldDomainOptions ReadOptions()
        {
            if (!_enabled.Checked)
            {
                return new ShapeFieldDomainOptions { Kind = RandomizeDomainKind.None };
            }

            // Combo indices are clamped before the enum casts, so a SelectedIndex of -1 (no
            // selection) becomes 0. Channels and HeatmapResolution are fixed here and have no
            // editor in this panel.
            return new ShapeFieldDomainOptions
            {
                Kind = KindFromIndex(_kind.SelectedIndex),
                SecondaryKind = KindFromIndex(_secondary.SelectedIndex),
                BlendMode = (DomainBlendMode)ClampIndex(_blend.SelectedIndex, 4),
                Curve = (DomainFalloffCurve)ClampIndex(_curve.SelectedIndex, 4),
                LinearAxis = (DomainLinearAxis)ClampIndex(_linearAxis.SelectedIndex, 3),
                MarginPercent = (float)_margin.Value,
                Clamp = _clamp.Checked,
                ClampExtents = _extents.Checked,
                UseStrength = _strength.Checked,
                Invert = _invert.Checked,
                Channels = DomainChannelMask.All,
                NoiseFrequency = (float)_noiseFreq.Value,
                NoiseContrast = (float)_noiseContrast.Value,
                DrawGuide = _guide.Checked,
                DrawHeatmap = _heat.Checked,
                HeatmapResolution = 16,
                CylinderRadiusPt = (float)_cylRadius.Value,
                CylinderHeightPt = (float)_cylHeight.Value,
                CylinderCenterOffsetXPt = (float)_cylOffX.Value,
                CylinderCenterOffsetYPt = (float)_cylOffY.Value
            };
        }

        /// <summary>
        /// A null argument is treated as a fresh default options object.
        /// </summary>
        public void WriteOptions(ShapeFieldDomainOptions opt)
        {
            opt = opt ?? new ShapeFieldDomainOptions();
            _enabled.Checked = opt.Kind != RandomizeDomainKind.None;
            // A None kind clears the master box, but the primary combo still shows Rect. That way,
            // re-enabling the box yields a real domain instead of None.
            _kind.SelectedIndex = IndexOfKind(opt.Kind == RandomizeDomainKind.None ? RandomizeDomainKind.Rect : opt.Kind);
            _secondary.SelectedIndex = IndexOfKind(opt.SecondaryKind);
            // These enum-to-index casts assume each enum value lies within its combo's item count.
            _blend.SelectedIndex = (int)opt.BlendMode;
            _curve.SelectedIndex = (int)opt.Curve;
            _linearAxis.SelectedIndex = (int)opt.LinearAxis;
            // Each value is clamped to the editor's Minimum..Maximum first, because
            // NumericUpDown.Value rejects anything outside that range. For example, a
            // MarginPercent of 100 is shown as 80.
            _margin.Value = (decimal)Math.Max(-40f, Math.Min(80f, opt.MarginPercent));
            _noiseFreq.Value = (decimal)Math.Max(0.5, Math.Min(12f, opt.NoiseFrequency));
            _noiseContrast.Value = (decimal)Math.Max(0f, Math.Min(1f, opt.NoiseContrast));
            _cylRadius.Value = (decimal)Math.Max(0f, Math.Min(2000f, opt.CylinderRadiusPt));
            _cylHeight.Value = (decimal)Math.Max(0f, Math.Min(2000f, opt.CylinderHeightPt));
            _cylOffX.Value = (decimal)Math.Max(-2000f, Math.Min(2000f, opt.CylinderCenterOffsetXPt));
            _cylOffY.Value = (decimal)Math.Max(-2000f, Math.Min(2000f, opt.CylinderCenterOffsetYPt));
            _clamp.Checked = opt.Clamp;
            _extents.Checked = opt.ClampExtents;
            _strength.Checked = opt.UseStrength;
            _invert.Checked = opt.Invert;
            _guide.Checked = opt.DrawGuide;
            _heat.Checked = opt.DrawHeatmap;
            // Assigning a property its current value raises no change event, so the enablement
            // state is resynchronised explicitly.
            SyncEnabled();
        }

        /// <summary>
        /// Sets a preset: a cylinder primary multiplied (blend index 3, "相乘") by a noise secondary,
        /// with hard clamping, extents and the guide turned on. Curve, margin, noise and cylinder
        /// sizes keep whatever they held.
        /// </summary>
        public void ApplyFiberQuick()
        {
            _enabled.Checked = true;
            _kind.SelectedIndex = IndexOfKind(RandomizeDomainKind.Cylinder);
            _secondary.SelectedIndex = IndexOfKind(RandomizeDomainKind.Noise);
            _blend.SelectedIndex = 3;
            _clamp.Checked = true;
            _extents.Checked = true;
            _guide.Checked = true;
            SyncEnabled();
        }

        /// <summary>
        /// Enablement runs in a fixed order. First, every editor in the tree follows the master
        /// box. Then, when the panel is on, the finer rules are applied over the top.
        /// </summary>
        private void SyncEnabled()
        {
            bool on = _enabled.Checked;
            foreach (Control c in Controls)
            {
                // The only top-level control is the layout, so the c == _enabled test does not
                // match. The master box is switched along with everything else.
                EnableTree(c, on || c == _enabled);
            }
            // The master box is turned back on here, because the loop above may have disabled it.
            // Without this, the panel could never be re-enabled.
            _enabled.Enabled = true;
            // When the panel is off, row visibility is left as it was last set.
            if (!on) return;
            // The extents option only applies under hard clamping.
            _extents.Enabled = _clamp.Checked;
            _linearAxis.Enabled = KindFromIndex(_kind.SelectedIndex) == RandomizeDomainKind.Linear;
            bool cyl = KindFromIndex(_kind.SelectedIndex) == RandomizeDomainKind.Cylinder;
            // Visibility hides the cylinder rows entirely for other kinds. The Enabled flags below
            // also keep those editors inert while hidden.
            _rowCylRadius.Visible = cyl;
            _rowCylHeight.Visible = cyl;
            _rowCylOffX.Visible = cyl;
            _rowCylOffY.Visible = cyl;
            _cylRadius.Enabled = on && cyl;
            _cylHeight.Enabled = on && cyl;
            _cylOffX.Enabled = on && cyl;
            _cylOffY.Enabled = on && cyl;
        }

        /// <summary>
        /// Walks the tree depth-first and toggles only check boxes, combos and numeric boxes.
        /// Labels and panels stay enabled, and the root control itself is never changed.
        /// </summary>
        private static void EnableTree(Control root, bool on)
        {
            if (root == null) return;
            foreach (Control child in root.Controls)
            {
                if (child is CheckBox || child is ComboBox || child is NumericUpDown)
                    child.Enabled = on;
                EnableTree(child, on);
            }
        }

        /// <summary>
        /// Limits i to 0..max. For example, -1 becomes 0, and 7 with max 4 becomes 4.
        /// </summary>
        private static int ClampIndex(int i, int max)
        {
            return Math.Max(0, Math.Min(max, i));
        }

        /// <summary>
        /// Maps a combo position to a kind. Position 0, -1 and anything past 9 all give None.
        /// </summary>
        private static RandomizeDomainKind KindFromIndex(int index)
        {
            switch (index)
            {
                case 1: return RandomizeDomainKind.Rect;
                case 2: return RandomizeDomainKind.Ellipse;
                case 3: return RandomizeDomainKind.Box;
                case 4: return RandomizeDomainKind.Sphere;
                case 5: return RandomizeDomainKind.Cylinder;
                case 6: return RandomizeDomainKind.Linear;
                case 7: return RandomizeDomainKind.Radial;
                case 8: return RandomizeDomainKind.Noise;
                case 9: return RandomizeDomainKind.ReferenceShape;
                default: return RandomizeDomainKind.None;
            }
        }

        /// <summary>
        /// This is the inverse of KindFromIndex. Any kind not listed, including None, maps to
        /// position 0.
        /// </summary>
        private static int IndexOfKind(RandomizeDomainKind kind)
        {
            switch (kind)
            {
                case RandomizeDomainKind.Rect: return 1;
                case RandomizeDomainKind.Ellipse: return 2;
                case RandomizeDomainKind.Box: return 3;
                case RandomizeDomainKind.Sphere: return 4;
                case RandomizeDomainKind.Cylinder: return 5;
                case RandomizeDomainKind.Linear: return 6;
                case RandomizeDomainKind.Radial: return 7;
                case RandomizeDomainKind.Noise: return 8;
                case RandomizeDomainKind.ReferenceShape: return 9;
                default: return 0;
            }
        }

        /// <summary>
        /// Builds a two-column row with a fixed 88-pixel label column. The editor is docked left in
        /// the remaining column, so it keeps its own width.
        /// </summary>
        private static Control Row(string label, Control editor)
        {
            var row = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 2, 0, 2),
                ColumnStyles = { new ColumnStyle(SizeType.Absolute, 88f), new ColumnStyle(SizeType.Percent, 100f) }
            };
            row.Controls.Add(new Label
            {
                Text = label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary
            }, 0, 0);
            editor.Dock = DockStyle.Left;
            row.Controls.Add(editor, 1, 0);
            return row;
        }

        private static ComboBox MkDomainCombo(int selected)
        {
            var c = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200
            };
            c.Items.AddRange(new object[]
            {
                "无", "矩形", "椭圆", "长方体", "球", "柱", "线性", "径向", "噪声", "参考形"
            });
            // The requested selection is clamped to the item range, so an out-of-range argument
            // cannot throw.
            c.SelectedIndex = Math.Max(0, Math.Min(c.Items.Count - 1, selected));
            return c;
        }

        private static ComboBox MkCombo(params string[] items)
        {
            var c = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200
            };
            c.Items.AddRange(items);
            c.SelectedIndex = 0;
            return c;
        }

        private static CheckBox MkCheck(string text, bool on)
        {
            var c = new CheckBox
            {
                Text = text,
                Checked = on,
                AutoSize = true,
                Margin = new Padding(0, 3, 8, 2)
            };
            UiTheme.StyleCheckBox(c);
            return c;
        }

        /// <summary>
        /// Builds an integer box. In the initializer, Minimum and Maximum are set before Value, so
        /// Value is checked against the requested range and not the control's default range.
        /// </summary>
        private static NumericUpDown MkNum(decimal min, decimal max, decimal val)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, val)),
                Width = 90,
                DecimalPlaces = 0
            };
            UiTheme.StyleNumericUpDown(n);
            return n;
        }

        /// <summary>
        /// Uses a step of 0.05 for two or more decimal places, and 0.1 otherwise. So noise contrast
        /// (2 places) steps by 0.05, and noise frequency (1 place) steps by 0.1.
        /// </summary>
        private static NumericUpDown MkDec(decimal min, decimal max, decimal val, int places)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = places,
                Increment = places > 1 ? 0.05m : 0.1m,
                Value = Math.Max(min, Math.Min(max, val)),
                Width = 90
            };
            UiTheme.StyleNumericUpDown(n);
            return n;
        }

        /// <summary>
        /// Forwards unchanged, since MkDec already accepts a negative minimum.
        /// </summary>
        private static NumericUpDown MkSignedDec(decimal min, decimal max, decimal val, int places)
        {
            return MkDec(min, max, val, places);
        }
    }
}
