/*
 * Shows a modal dialog for editing spiral generation options, with one tab of editors for the 3D
 * case and one for the 2D case. The constructor normalizes the incoming options into `_working`,
 * seeds both tabs' editors from it and wires handlers that keep dependent editors in step. When
 * the dialog closes with OK, `ReadWorking` copies the selected tab's values into `_working`,
 * forces a set of fixed fields and normalizes again. `UserOptions` then receives a clone of
 * `_working`. On any other close, `UserOptions` keeps the clone made at construction, so callers
 * read it after `ShowDialog` either way.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.Spiral;

namespace EVNERIA.UI
{
    /// <summary>上方：页签切换「三维/二维」；下方：<b>生成</b>。无「取消」；右上角关闭。</summary>
    internal sealed class SpiralToolOptionsForm : Form
    {
        /// <summary>
        /// Width of the caption column in every grid; editors get `EditorWidth` both from
        /// `MakeDecimal` and again from `AddRow`.
        /// </summary>
        private const int LabelWidth = 118;
        private const int EditorWidth = 140;
        /// <summary>
        /// Absolute height given to each labeled row by `AddRow`; full-width rows auto-size
        /// instead.
        /// </summary>
        private const int RowHeight = 34;

        private readonly TabControl _tabs;
        private readonly NumericUpDown _density3d;
        private readonly NumericUpDown _turns3d;
        private readonly NumericUpDown _pitch;
        private readonly NumericUpDown _startRadius3d;
        private readonly NumericUpDown _endRadius3d;
        private readonly NumericUpDown _startSize;
        private readonly NumericUpDown _endSize;
        private readonly ComboBox _sizeDecay;
        private readonly NumericUpDown _decayExponent;
        private readonly RadioButton _cw3d;
        private readonly RadioButton _ccw3d;
        private readonly CheckBox _cylindrical;
        private readonly CheckBox _autoRotate;
        private readonly CheckBox _superScale;

        private readonly NumericUpDown _density2d;
        private readonly NumericUpDown _turns2d;
        private readonly NumericUpDown _startRadius2d;
        private readonly NumericUpDown _endRadius2d;
        private readonly RadioButton _cw2d;
        private readonly RadioButton _ccw2d;

        /// <summary>
        /// The one mutable options instance the dialog writes into; `UserOptions` is only ever
        /// assigned clones of it.
        /// </summary>
        private SpiralToolOptions _working;

        public SpiralToolOptions UserOptions { get; private set; }

        public SpiralToolOptionsForm(SpiralToolOptions initial)
        {
            // A null `initial` falls back to default options, and normalizing here means the
            // editors start from normalized values.
            _working = initial?.Clone() ?? new SpiralToolOptions();
            _working.Normalize();
            // Set before the dialog is shown so that a Cancel or title-bar close still leaves the
            // caller a normalized copy of the starting options.
            UserOptions = _working.Clone();

            Text = "螺旋工具";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(440, 0);
            Padding = new Padding(16);

            DialogIconHelper.TryApplyFormIcon(this, "array_along");

            // Each editor's range is fixed here, and `MakeDecimal` clamps the stored value into
            // it; for example, a stored density of 10 is shown as 8.
            _density3d = MakeDecimal(0.02M, 8M, 0.01M, 2, (decimal)_working.Density);
            _turns3d = MakeDecimal(0.25M, 16M, 0.01M, 2, (decimal)_working.Turns);
            _pitch = MakeDecimal(0M, 800M, 1M, 0, (decimal)_working.PitchPerTurnPt);
            _startRadius3d = MakeDecimal(0M, 300M, 1M, 0, (decimal)_working.StartRadiusPt);
            _endRadius3d = MakeDecimal(0M, 300M, 1M, 0, (decimal)_working.EndRadiusPt);
            _startSize = MakeDecimal(1M, 400M, 1M, 0, (decimal)_working.StartSizePercent);
            _endSize = MakeDecimal(1M, 400M, 1M, 0, (decimal)_working.EndSizePercent);

            _sizeDecay = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = EditorWidth,
                Height = 28
            };
            _sizeDecay.Items.AddRange(new object[] { "线型", "幂次" });
            // Index 1 stands for Power; every other decay kind shows as index 0, Linear, and
            // `ReadWorking` maps the index back the same way.
            _sizeDecay.SelectedIndex = _working.SizeDecay == SpiralSizeDecayKind.Power ? 1 : 0;
            _decayExponent = MakeDecimal(0.05M, 8M, 0.1M, 2, (decimal)_working.DecayExponent);

            _cw3d = new RadioButton { Text = "顺时针", AutoSize = true, Checked = _working.Clockwise, Margin = new Padding(0, 4, 16, 4) };
            _ccw3d = new RadioButton { Text = "逆时针", AutoSize = true, Checked = !_working.Clockwise, Margin = new Padding(0, 4, 0, 4) };
            _cylindrical = new CheckBox { Text = "圆柱螺旋", AutoSize = true, Checked = _working.CylindricalHelix, Margin = new Padding(0, 4, 0, 2) };
            _autoRotate = new CheckBox { Text = "自动旋转", AutoSize = true, Checked = _working.AutoRotate, Margin = new Padding(0, 2, 0, 2) };
            _superScale = new CheckBox { Text = "超级缩放", AutoSize = true, Checked = _working.UseSuperScale, Margin = new Padding(0, 2, 0, 2) };

            // The 2D editors take the stored density and radii only when the options are already
            // 2D; otherwise they show 0.5, 0 and 30. Turns and direction are seeded from the
            // stored values on both tabs.
            _density2d = MakeDecimal(0.02M, 8M, 0.01M, 2, _working.Is2DPlane ? (decimal)_working.Density : 0.5M);
            _turns2d = MakeDecimal(0.25M, 16M, 0.01M, 2, (decimal)_working.Turns);
            _startRadius2d = MakeDecimal(0M, 300M, 1M, 0, _working.Is2DPlane ? (decimal)_working.StartRadiusPt : 0M);
            _endRadius2d = MakeDecimal(0M, 300M, 1M, 0, _working.Is2DPlane ? (decimal)_working.EndRadiusPt : 30M);
            // Each radio pair sits in its own flow panel, so the 3D and 2D direction choices are
            // exclusive within their pair only.
            _cw2d = new RadioButton { Text = "顺时针", AutoSize = true, Checked = _working.Clockwise, Margin = new Padding(0, 4, 16, 4) };
            _ccw2d = new RadioButton { Text = "逆时针", AutoSize = true, Checked = !_working.Clockwise, Margin = new Padding(0, 4, 0, 4) };

            _tabs = new TabControl
            {
                Width = 400,
                Height = 460,
                Padding = new Point(8, 4),
                Margin = new Padding(0, 0, 0, 10)
            };
            _tabs.TabPages.Add(Build3dPage());
            _tabs.TabPages.Add(Build2dPage());
            // The selected tab is what `ReadWorking` later uses to decide between 2D and 3D
            // output.
            _tabs.SelectedIndex = _working.Is2DPlane ? 1 : 0;

            var generateButton = new Button
            {
                Text = "生成",
                Width = 120,
                Height = 40,
                DialogResult = DialogResult.OK,
                Margin = new Padding(0, 4, 0, 0)
            };
            // With no visible cancel button, this hidden button gives Escape a Cancel result
            // through `CancelButton`, which the closing handler ignores.
            var cancelHidden = new Button { DialogResult = DialogResult.Cancel, Visible = false };
            AcceptButton = generateButton;
            CancelButton = cancelHidden;

            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            root.Controls.Add(_tabs);
            root.Controls.Add(generateButton);
            Controls.Add(cancelHidden);
            Controls.Add(root);

            _cylindrical.CheckedChanged += (_, __) => SyncCylindricalUi();
            // While cylindrical mode is on, the end radius follows every start radius change. Its
            // editor is disabled then, so this handler is its only source of updates.
            _startRadius3d.ValueChanged += (_, __) =>
            {
                if (_cylindrical.Checked)
                    _endRadius3d.Value = _startRadius3d.Value;
            };
            _sizeDecay.SelectedIndexChanged += (_, __) => SyncDecayUi();
            // Both sync methods run once here because their handlers fire only on later changes;
            // this makes the enabled states match the loaded values.
            SyncCylindricalUi();
            SyncDecayUi();

            // Only an OK close reads the editors; closing with Escape or the close box leaves
            // `UserOptions` unchanged.
            FormClosing += (_, __) =>
            {
                if (DialogResult != DialogResult.OK) return;
                ReadWorking();
                UserOptions = _working.Clone();
            };

            UiTheme.ApplyFormChrome(this);
            UiTheme.StyleTabControl(_tabs);
            _tabs.ItemSize = new Size(100, 32);
            UiTheme.StylePrimaryButton(generateButton);
            UiTheme.FormatDialogButton(generateButton);
            generateButton.Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10.5f, FontStyle.Bold);

            StyleNumerics(_density3d, _turns3d, _pitch, _startRadius3d, _endRadius3d, _startSize, _endSize, _decayExponent,
                _density2d, _turns2d, _startRadius2d, _endRadius2d);
            UiTheme.StyleComboBox(_sizeDecay);
            UiTheme.StyleCheckBox(_cylindrical);
            UiTheme.StyleCheckBox(_autoRotate);
            UiTheme.StyleCheckBox(_superScale);
        }

        /// <summary>
        /// Row order on the page follows the order of the calls below; the editor fields must
        /// already exist, which is why the constructor builds them before the pages.
        /// </summary>
        private TabPage Build3dPage()
        {
            var page = new TabPage("三维") { AutoScroll = false, Padding = new Padding(10, 8, 10, 8) };
            var grid = CreateGrid();

            AddRow(grid, "密度", _density3d);
            AddRow(grid, "圈数", _turns3d);
            AddRow(grid, "螺距/磅", _pitch);
            AddRow(grid, "起始半径/磅", _startRadius3d);
            AddRow(grid, "终止半径/磅", _endRadius3d);
            AddRow(grid, "起始尺寸/%", _startSize);
            AddRow(grid, "终止尺寸/%", _endSize);
            AddRow(grid, "尺寸衰减", _sizeDecay);
            AddRow(grid, "衰减指数", _decayExponent);

            var directionFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 6, 0, 2)
            };
            directionFlow.Controls.Add(_cw3d);
            directionFlow.Controls.Add(_ccw3d);
            AddFullRow(grid, directionFlow);

            var checksFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 0)
            };
            checksFlow.Controls.Add(_cylindrical);
            checksFlow.Controls.Add(_autoRotate);
            checksFlow.Controls.Add(_superScale);
            AddFullRow(grid, checksFlow);

            page.Controls.Add(grid);
            return page;
        }

        private TabPage Build2dPage()
        {
            var page = new TabPage("二维") { AutoScroll = false, Padding = new Padding(10, 8, 10, 8) };
            var grid = CreateGrid();

            AddRow(grid, "密度", _density2d);
            AddRow(grid, "圈数", _turns2d);
            AddRow(grid, "起始半径/磅", _startRadius2d);
            AddRow(grid, "终止半径/磅", _endRadius2d);

            var directionFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 8, 0, 0)
            };
            directionFlow.Controls.Add(_cw2d);
            directionFlow.Controls.Add(_ccw2d);
            AddFullRow(grid, directionFlow);

            page.Controls.Add(grid);
            return page;
        }

        /// <summary>
        /// When checked, the end radius is disabled and copied from the start radius, so a start of
        /// 40 makes the end 40. Unchecking enables it again but keeps the copied value.
        /// </summary>
        private void SyncCylindricalUi()
        {
            var cyl = _cylindrical.Checked;
            _endRadius3d.Enabled = !cyl;
            if (cyl)
                _endRadius3d.Value = _startRadius3d.Value;
        }

        private void SyncDecayUi()
        {
            // The exponent is editable only for Power decay (index 1); for Linear it keeps its
            // value but greyed out.
            _decayExponent.Enabled = _sizeDecay.SelectedIndex == 1;
        }

        private void ReadWorking()
        {
            // The selected tab, not any stored flag, decides which set of editors is read.
            bool is2d = _tabs.SelectedIndex == 1;
            _working.Is2DPlane = is2d;

            if (is2d)
            {
                // In the 2D branch, the 3D-only fields are reset to neutral values: pitch 0, sizes
                // 100%, Linear decay with exponent 1, and the flags off. This keeps leftover 3D
                // settings out of a 2D result.
                _working.Density = (float)_density2d.Value;
                _working.Turns = (float)_turns2d.Value;
                _working.StartRadiusPt = (float)_startRadius2d.Value;
                _working.EndRadiusPt = (float)_endRadius2d.Value;
                _working.Clockwise = _cw2d.Checked;
                _working.CylindricalHelix = false;
                _working.PitchPerTurnPt = 0f;
                _working.AutoRotate = false;
                _working.UseSuperScale = false;
                _working.StartSizePercent = 100f;
                _working.EndSizePercent = 100f;
                _working.SizeDecay = SpiralSizeDecayKind.Linear;
                _working.DecayExponent = 1f;
            }
            else
            {
                _working.Density = (float)_density3d.Value;
                _working.Turns = (float)_turns3d.Value;
                _working.PitchPerTurnPt = (float)_pitch.Value;
                _working.StartRadiusPt = (float)_startRadius3d.Value;
                // In cylindrical mode the end radius is taken from the start editor directly. This
                // holds even if the mirrored end editor was never updated.
                _working.EndRadiusPt = _cylindrical.Checked ? (float)_startRadius3d.Value : (float)_endRadius3d.Value;
                _working.StartSizePercent = (float)_startSize.Value;
                _working.EndSizePercent = (float)_endSize.Value;
                _working.SizeDecay = _sizeDecay.SelectedIndex == 1 ? SpiralSizeDecayKind.Power : SpiralSizeDecayKind.Linear;
                _working.DecayExponent = (float)_decayExponent.Value;
                _working.Clockwise = _cw3d.Checked;
                _working.CylindricalHelix = _cylindrical.Checked;
                _working.AutoRotate = _autoRotate.Checked;
                _working.UseSuperScale = _superScale.Checked;
            }

            // These fields are set the same way whatever the tab, except the top view, which
            // applies only to 3D. `Normalize` runs last so that everything written above goes
            // through it.
            _working.Mode = SpiralToolMode.ArraySelection;
            _working.ApplyPdfFinishing = false;
            _working.ApplyIsometricView = false;
            _working.ApplyGenerationTopView = !_working.Is2DPlane;
            _working.GroupAfter = true;
            _working.Normalize();
        }

        /// <summary>
        /// Two columns: a caption column of fixed `LabelWidth` and an editor column that takes the
        /// remaining width; rows are appended by `AddRow` and `AddFullRow`.
        /// </summary>
        private static TableLayoutPanel CreateGrid() => new TableLayoutPanel
        {
            ColumnCount = 2,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Absolute, LabelWidth),
                new ColumnStyle(SizeType.Percent, 100)
            }
        };

        private static void AddRow(TableLayoutPanel grid, string caption, Control control)
        {
            // The post-increment gives the new row's index and grows the count; on an empty grid
            // the row is 0 and `RowCount` becomes 1. One `RowStyle` is added per row, so styles
            // stay aligned with row indices.
            var row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, RowHeight));
            grid.Controls.Add(new Label
            {
                Text = caption,
                AutoSize = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary,
                Margin = new Padding(0, 0, 8, 0)
            }, 0, row);

            // Overwrites the size, anchor and margin the control was created with, so every editor
            // ends up 140 by 26 and left-anchored.
            control.Width = EditorWidth;
            control.Height = 26;
            control.Anchor = AnchorStyles.Left;
            control.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(control, 1, row);
        }

        private static void AddFullRow(TableLayoutPanel grid, Control control)
        {
            // A full row spans both columns and auto-sizes to its content, such as a flow panel of
            // radio buttons or check boxes.
            var row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            control.Dock = DockStyle.Fill;
            control.Margin = new Padding(0, 4, 0, 2);
            grid.SetColumnSpan(control, 2);
            grid.Controls.Add(control, 0, row);
        }

        /// <summary>
        /// The value is clamped before it is assigned because `NumericUpDown` throws on a `Value`
        /// outside `Minimum`..`Maximum`. The initializer sets the bounds first, so the clamp and
        /// the bounds agree; for example, 500 with a range of 0 to 300 becomes 300.
        /// </summary>
        private static NumericUpDown MakeDecimal(decimal min, decimal max, decimal step, int decimals, decimal value)
            => new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = step,
                DecimalPlaces = decimals,
                Value = Math.Max(min, Math.Min(max, value)),
                TextAlign = HorizontalAlignment.Left,
                Width = EditorWidth,
                Height = 26
            };

        /// <summary>
        /// Applies the theme's numeric styling to each box passed, in order.
        /// </summary>
        private static void StyleNumerics(params NumericUpDown[] boxes)
        {
            foreach (var n in boxes)
                UiTheme.StyleNumericUpDown(n);
        }
    }
}
