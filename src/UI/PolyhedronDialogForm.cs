/*
 * A two-tab modal WinForms dialog collects settings for a regular polygon or an assembled
 * polyhedron, each with optional ball-and-stick styling, and hands them back to the caller. The
 * constructor copies the starting options into `_working`, normalizes them and seeds every control
 * from that copy. Either tab's generate button calls `Commit`, which reads the controls of both
 * tabs into a fresh clone of `_working` and records which shape to build. It then closes the
 * dialog with OK. Colors travel as OLE RGB integers kept in each color button's `Tag`, and the
 * caller reads `UserOptions` and `GenerateKind` once the dialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Polyhedron;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    /// <summary>
    /// 多面形与多面体窗口。
    /// </summary>
    sealed class PolyhedronDialogForm : Form
    {
        private readonly Application _app;
        /// <summary>
        /// Built once in the constructor and not reassigned later. `ReadOptions` clones it as its
        /// base, so any option fields without a control here pass through unchanged.
        /// </summary>
        private PolyhedronDialogOptions _working;

        private readonly TabControl _tabs;

        // 正多边形
        private readonly NumericUpDown _polySides;
        private readonly NumericUpDown _polySideLen;
        private readonly CheckBox _polyRotCenter;
        private readonly CheckBox _polyBallStick;
        private readonly NumericUpDown _polySphereD;
        private readonly Button _polySphereColor;
        private readonly NumericUpDown _polyRodW;
        private readonly Button _polyRodColor;

        // 多面体
        private readonly ComboBox _polyKind;
        private readonly NumericUpDown _polyEdgeLen;
        private readonly CheckBox _polyhedronBallStick;
        private readonly NumericUpDown _solidSphereD;
        private readonly Button _solidSphereColor;
        private readonly NumericUpDown _solidRodW;
        private readonly Button _solidRodColor;

        /// <summary>生成时写回的选项快照</summary>
        public PolyhedronDialogOptions UserOptions { get; private set; }
        /// <summary>
        /// Assigned only in `Commit`. When the dialog is dismissed with the close button, it keeps
        /// its default value.
        /// </summary>
        public PolyhedronDialogGenerateKind GenerateKind { get; private set; }

        public PolyhedronDialogForm(PolyhedronDialogOptions initial, Application app)
        {
            _app = app;
            // A null `initial` falls back to whatever the style store loads or defaults to.
            _working = initial?.Clone() ?? PolyhedronStyleStore.LoadDialogOrDefault();
            _working.Normalize();
            // Seeded here so that a cancelled dialog still exposes a normalized snapshot of the
            // starting values.
            UserOptions = _working.Clone();
            Text = "多面形与多面体";
            UiTheme.ConfigureStandardDialog(this, true);

            _tabs = new TabControl { Width = 440, Height = 380, MinimumSize = new Size(440, 360) };
            var tabPoly = new TabPage("正多边形");
            var tabSolid = new TabPage("拼接多面体");

            // ── 正多边形 ──
            _polySides = MakeInt(3, 64, _working.Polygon.Sides);
            // Float point sizes are rounded to whole numbers for the integer spinners. For
            // example, 12.6 shows as 13, so even untouched values come back as integers.
            _polySideLen = MakeInt(10, 600, (int)Math.Round(_working.Polygon.SideLengthPt));
            _polyRotCenter = new CheckBox { Text = "旋转中心补位", AutoSize = true, Checked = _working.Polygon.RotationCenterCompensate };
            _polyBallStick = new CheckBox { Text = "球棍化", AutoSize = true, Checked = _working.Polygon.BallStick };
            // Both ball-stick checkboxes share one refresh handler, which updates the enabled
            // state on both tabs at once.
            _polyBallStick.CheckedChanged += (_, __) => RefreshBallStickUi();
            _polySphereD = MakeInt(2, 120, (int)Math.Round(_working.Polygon.BallStickStyle.SphereDiameterPt));
            _polyRodW = MakeInt(1, 40, (int)Math.Round(_working.Polygon.BallStickStyle.RodDiameterPt));
            _polySphereColor = MakeColorButton(_working.Polygon.BallStickStyle.SphereOleRgb);
            _polyRodColor = MakeColorButton(_working.Polygon.BallStickStyle.RodOleRgb);

            tabPoly.Controls.Add(BuildPolygonPanel());

            // ── 多面体 ──
            _polyKind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            _polyKind.Items.AddRange(PolyhedronKindNames.Labels);
            // The index returned for the stored kind must fall within the `Labels` range, or
            // setting `SelectedIndex` throws.
            _polyKind.SelectedIndex = PolyhedronKindNames.ToIndex(_working.Polyhedron.Kind);
            _polyEdgeLen = MakeInt(10, 600, (int)Math.Round(_working.Polyhedron.EdgeLengthPt));
            _polyhedronBallStick = new CheckBox { Text = "球棍化", AutoSize = true, Checked = _working.Polyhedron.BallStick };
            _polyhedronBallStick.CheckedChanged += (_, __) => RefreshBallStickUi();
            _solidSphereD = MakeInt(2, 120, (int)Math.Round(_working.Polyhedron.BallStickStyle.SphereDiameterPt));
            _solidRodW = MakeInt(1, 40, (int)Math.Round(_working.Polyhedron.BallStickStyle.RodDiameterPt));
            _solidSphereColor = MakeColorButton(_working.Polyhedron.BallStickStyle.SphereOleRgb);
            _solidRodColor = MakeColorButton(_working.Polyhedron.BallStickStyle.RodOleRgb);

            tabSolid.Controls.Add(BuildPolyhedronPanel());

            _tabs.TabPages.Add(tabPoly);
            _tabs.TabPages.Add(tabSolid);

            var btnClose = new Button { Text = "关闭", DialogResult = DialogResult.Cancel };
            UiTheme.StyleSecondaryButton(btnClose);
            UiTheme.FormatDialogButton(btnClose);
            CancelButton = btnClose;
            var flowBtns = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };
            flowBtns.Controls.Add(btnClose);

            var page = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            page.Controls.Add(UiTheme.CreateTextDialogHeader(
                "多面形与多面体",
                "生成正多边形或柏拉图/阿基米德多面体，可选球棍化。"));
            page.Controls.Add(_tabs);
            page.Controls.Add(flowBtns);
            Controls.Add(page);

            // Needed once here because the checkboxes got their `Checked` values before their
            // handlers were attached, so no `CheckedChanged` fired to set the initial enabled
            // state.
            RefreshBallStickUi();
            UiTheme.StyleTabControl(_tabs);
        }

        private Control BuildPolygonPanel()
        {
            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 4,
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Absolute, 80),
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Absolute, 80)
                }
            };

            AddLabelRow(grid, 0, "边数", _polySides);
            AddLabelRow(grid, 1, "边长 / 磅", _polySideLen);
            // The checkboxes span all four columns so their text is not squeezed into the fixed
            // 80-pixel column.
            grid.Controls.Add(_polyRotCenter, 0, 2); grid.SetColumnSpan(_polyRotCenter, 4);
            grid.Controls.Add(_polyBallStick, 0, 3); grid.SetColumnSpan(_polyBallStick, 4);
            AddLabelRow(grid, 4, "球体直径 / 磅", _polySphereD, "球体颜色", _polySphereColor);
            AddLabelRow(grid, 5, "圆棍宽度 / 磅", _polyRodW, "圆棍颜色", _polyRodColor);

            var gen = new Button { Text = "生成正多边形", AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
            // This button commits the values of both tabs. Only the recorded generate kind differs
            // from the other tab's button.
            gen.Click += (_, __) => Commit(PolyhedronDialogGenerateKind.RegularPolygon);
            grid.Controls.Add(gen, 0, 6);
            grid.SetColumnSpan(gen, 4);

            return grid;
        }

        private Control BuildPolyhedronPanel()
        {
            // Laid out like the polygon grid, except that the second column is 160 wide to fit the
            // 160-pixel kind combo box.
            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 4,
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Absolute, 160),
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Absolute, 80)
                }
            };

            AddLabelRow(grid, 0, "多面体", _polyKind);
            AddLabelRow(grid, 1, "棱长 / 磅", _polyEdgeLen);
            grid.Controls.Add(_polyhedronBallStick, 0, 2); grid.SetColumnSpan(_polyhedronBallStick, 4);
            AddLabelRow(grid, 3, "球体直径 / 磅", _solidSphereD, "球体颜色", _solidSphereColor);
            AddLabelRow(grid, 4, "圆棍宽度 / 磅", _solidRodW, "圆棍颜色", _solidRodColor);

            var gen = new Button { Text = "生成多面体", AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
            gen.Click += (_, __) => Commit(PolyhedronDialogGenerateKind.AssembledPolyhedron);
            grid.Controls.Add(gen, 0, 5);
            grid.SetColumnSpan(gen, 4);

            return grid;
        }

        private void Commit(PolyhedronDialogGenerateKind kind)
        {
            // Always reads every control on both tabs, whichever button was pressed.
            UserOptions = ReadOptions();
            UserOptions.Normalize();
            GenerateKind = kind;
            DialogResult = DialogResult.OK;
            Close();
        }

        private PolyhedronDialogOptions ReadOptions()
        {
            // Starting from a clone of `_working` keeps fields that no control edits, and leaves
            // `_working` itself untouched between commits.
            var o = _working.Clone();
            o.Polygon.Sides = (int)_polySides.Value;
            o.Polygon.SideLengthPt = (float)_polySideLen.Value;
            o.Polygon.RotationCenterCompensate = _polyRotCenter.Checked;
            o.Polygon.BallStick = _polyBallStick.Checked;
            o.Polygon.BallStickStyle.SphereDiameterPt = (float)_polySphereD.Value;
            o.Polygon.BallStickStyle.RodDiameterPt = (float)_polyRodW.Value;
            // The unbox to int works because `MakeColorButton` and the picker callback only ever
            // store int values in `Tag`.
            o.Polygon.BallStickStyle.SphereOleRgb = (int)_polySphereColor.Tag;
            o.Polygon.BallStickStyle.RodOleRgb = (int)_polyRodColor.Tag;

            // Converts the combo position back to a kind, so the order of `Labels` must match the
            // indexes used by `ToIndex` and `FromIndex`.
            o.Polyhedron.Kind = PolyhedronKindNames.FromIndex(_polyKind.SelectedIndex);
            o.Polyhedron.EdgeLengthPt = (float)_polyEdgeLen.Value;
            o.Polyhedron.BallStick = _polyhedronBallStick.Checked;
            o.Polyhedron.BallStickStyle.SphereDiameterPt = (float)_solidSphereD.Value;
            o.Polyhedron.BallStickStyle.RodDiameterPt = (float)_solidRodW.Value;
            o.Polyhedron.BallStickStyle.SphereOleRgb = (int)_solidSphereColor.Tag;
            o.Polyhedron.BallStickStyle.RodOleRgb = (int)_solidRodColor.Tag;

            // The display mode follows only the polyhedron tab's checkbox, even when a regular
            // polygon is being generated.
            o.DisplayMode = o.Polyhedron.BallStick
                ? PolyhedronDisplayMode.BallStick
                : PolyhedronDisplayMode.Solid;
            return o;
        }

        private void RefreshBallStickUi()
        {
            bool p = _polyBallStick.Checked;
            // A chained assignment that enables or disables the four polygon style controls
            // together.
            _polySphereD.Enabled = _polyRodW.Enabled = _polySphereColor.Enabled = _polyRodColor.Enabled = p;
            bool h = _polyhedronBallStick.Checked;
            _solidSphereD.Enabled = _solidRodW.Enabled = _solidSphereColor.Enabled = _solidRodColor.Enabled = h;
        }

        /// <summary>
        /// `Minimum` and `Maximum` are set before `Value`, and `Value` is clamped first, because
        /// `NumericUpDown` throws when `Value` falls outside its range. For example, `MakeInt(10,
        /// 600, 1000)` starts at 600.
        /// </summary>
        private static NumericUpDown MakeInt(int min, int max, int value) => new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            Value = Math.Max(min, Math.Min(max, value)),
            Width = 80
        };

        /// <summary>
        /// This is an instance method because the click handler needs `_app` to open the picker and
        /// `this` as the picker's owner window.
        /// </summary>
        private Button MakeColorButton(int oleRgb)
        {
            var btn = new Button
            {
                Width = 72,
                Height = 24,
                Tag = oleRgb,
                BackColor = OleToColor(oleRgb),
                FlatStyle = FlatStyle.Flat
            };
            btn.Click += (_, __) =>
            {
                // Without an application object the button does nothing, and the stored color
                // stays as it was.
                if (_app == null) return;
                using (var picker = new OfficeLikeColorPickerForm(_app, (int)btn.Tag))
                {
                    // `Tag` and the swatch are updated only when the picker returns OK, so
                    // cancelling leaves the earlier color.
                    if (picker.ShowDialog(this) == DialogResult.OK)
                    {
                        btn.Tag = picker.SelectedOleRgb;
                        btn.BackColor = OleToColor(picker.SelectedOleRgb);
                    }
                }
            };
            return btn;
        }

        /// <summary>
        /// OLE RGB keeps red in the low byte, green in the next and blue in the third. For example,
        /// 0x0000FF gives (255, 0, 0) red and 0xFF0000 gives (0, 0, 255) blue. The top byte is
        /// ignored, and the result is fully opaque.
        /// </summary>
        private static Color OleToColor(int ole)
        {
            int r = ole & 0xFF;
            int g = (ole >> 8) & 0xFF;
            int b = (ole >> 16) & 0xFF;
            return Color.FromArgb(r, g, b);
        }

        /// <summary>
        /// Places a label in column 0 and its control in column 1, plus an optional second pair in
        /// columns 2 and 3.
        /// </summary>
        private static void AddLabelRow(TableLayoutPanel grid, int row, string label1, Control c1, string label2 = null, Control c2 = null)
        {
            // Each call appends one auto-size row style. Rows filled directly with `Controls.Add`
            // get no style from this method.
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(new Label { Text = label1, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
            grid.Controls.Add(c1, 1, row);
            // The second pair is added only when both its label and its control are given. If
            // either is null, that part of the row stays empty.
            if (label2 != null && c2 != null)
            {
                grid.Controls.Add(new Label { Text = label2, AutoSize = true, Anchor = AnchorStyles.Left }, 2, row);
                grid.Controls.Add(c2, 3, row);
            }
        }
    }
}
