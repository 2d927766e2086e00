/*
 * A modal dialog edits a DNA helix options object and returns a new copy of it. The constructor
 * seeds the controls from a working copy and keeps a normalized snapshot in UserOptions. Each
 * change to the output mode, turns, pitch, radius or either density calls RefreshEstimate.
 * RefreshEstimate calls ReadWorking, which copies every control back into the shared _working
 * object and normalizes it, and then rebuilds the preview text and the enabled state of the
 * render-only controls. If the dialog closes with OK, ReadWorking runs once more and UserOptions
 * is replaced with a clone of _working; any other close leaves the constructor's snapshot.
 */
using System;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services.Dna;

namespace EVNERIA.UI
{
    /// <summary>
    /// A fixed-size, auto-sized dialog whose only output is UserOptions, which the caller reads
    /// after the dialog closes.
    /// </summary>
    internal sealed class DnaHelixOptionsForm : Form
    {
        private readonly NumericUpDown _turns;
        private readonly NumericUpDown _pitch;
        private readonly NumericUpDown _radius;
        private readonly NumericUpDown _backboneDensity;
        private readonly NumericUpDown _rungDensity;
        private readonly NumericUpDown _backboneRod;
        private readonly NumericUpDown _rungRod;
        private readonly NumericUpDown _renderWidth;
        private readonly ComboBox _outputMode;
        private readonly CheckBox _pathTrace;
        private readonly CheckBox _clockwise;
        private readonly CheckBox _groupAfter;
        private readonly CheckBox _isometric;
        private readonly Label _estimate;
        /// <summary>
        /// A mutable object that every ReadWorking call overwrites from the controls; UserOptions
        /// is only ever assigned Clone() results of it.
        /// </summary>
        private DnaHelixOptions _working;

        /// <summary>
        /// Holds the constructor's normalized snapshot until an OK close replaces it, so a
        /// cancelled dialog hands back the starting values.
        /// </summary>
        public DnaHelixOptions UserOptions { get; private set; }

        public DnaHelixOptionsForm(DnaHelixOptions initial)
        {
            // A null initial falls back to the stored style, or to defaults, so the controls below
            // always have values to show.
            _working = initial?.Clone() ?? DnaHelixStyleStore.LoadOrDefault();
            _working.Normalize();
            UserOptions = _working.Clone();

            Text = "DNA 双螺旋";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Zero height lets AutoSize choose the height, while the width never drops below 440.
            MinimumSize = new System.Drawing.Size(440, 0);
            Padding = new Padding(16);

            // MakeDecimal clamps each stored value into its range; for example, Turns of 15 is
            // shown as 12. _working only takes the clamped value at the next ReadWorking, which
            // the final RefreshEstimate call triggers.
            _turns = MakeDecimal(0.5M, 12M, 0.5M, (decimal)_working.Turns);
            _pitch = MakeDecimal(12M, 400M, 4M, (decimal)_working.PitchPerTurnPt);
            _radius = MakeDecimal(4M, 200M, 1M, (decimal)_working.HelixRadiusPt);
            _backboneDensity = MakeDecimal(0.25M, 4M, 0.25M, (decimal)_working.BackboneDensity);
            _rungDensity = MakeDecimal(0.02M, 1M, 0.01M, (decimal)_working.RungDensity);
            _backboneRod = MakeDecimal(0.8M, 20M, 0.2M, (decimal)_working.BackboneRodPt);
            _rungRod = MakeDecimal(0.6M, 16M, 0.2M, (decimal)_working.RungRodPt);
            _renderWidth = MakeDecimal(4M, 28M, 0.5M, (decimal)_working.RenderWidthCm);

            _outputMode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 280 };
            _outputMode.Items.AddRange(new object[] { "可编辑三维 + 离线渲染图（推荐）", "仅可编辑三维棍组", "仅离线渲染图" });
            // The item order above must match ModeToIndex and IndexToMode, or the wrong mode would
            // be saved.
            _outputMode.SelectedIndex = ModeToIndex(_working.OutputMode);

            _pathTrace = new CheckBox { Text = "路径追踪渲染（更慢，光照更真）", AutoSize = true, Checked = _working.UsePathTrace };
            _clockwise = new CheckBox { Text = "顺时针螺旋", AutoSize = true, Checked = _working.Clockwise };
            _groupAfter = new CheckBox { Text = "完成后组合", AutoSize = true, Checked = _working.GroupAfter };
            _isometric = new CheckBox { Text = "生成后切等轴测", AutoSize = true, Checked = _working.ApplyIsometricView };

            _estimate = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(400, 0),
                ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(0, 8, 0, 0),
            };

            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(0) };
            // A fixed 116-pixel caption column; the control column takes the rest.
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            AddRow(grid, "输出", _outputMode);
            AddRow(grid, "渲染宽 (cm)", _renderWidth);
            AddRow(grid, "圈数", _turns);
            AddRow(grid, "螺距/圈 (pt)", _pitch);
            AddRow(grid, "螺旋半径 (pt)", _radius);
            AddRow(grid, "主链密度", _backboneDensity);
            AddRow(grid, "碱基对密度", _rungDensity);
            AddRow(grid, "主链棍径 (pt)", _backboneRod);
            AddRow(grid, "碱基对棍径 (pt)", _rungRod);

            var options = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
            options.Controls.Add(_pathTrace);
            options.Controls.Add(_clockwise);
            options.Controls.Add(_groupAfter);
            options.Controls.Add(_isometric);

            var hint = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(400, 0),
                ForeColor = UiTheme.TextSecondary,
                Text = "可生成可编辑双链棍组；可选叠加插件内置 Helix/路径追踪渲染图。不依赖外部三维软件。",
                Margin = new Padding(0, 0, 0, 8),
            };

            var ok = new Button { Text = "生成", Width = 96, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 88, Height = 34, DialogResult = DialogResult.Cancel };
            // Enter and Esc map to these buttons, and each button's DialogResult closes the dialog
            // with that result.
            AcceptButton = ok;
            CancelButton = cancel;
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
            // With right-to-left flow, Cancel is added first and sits rightmost, with OK to its
            // left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            var title = new Label
            {
                Text = "一键 DNA 双螺旋",
                AutoSize = true,
                Font = new System.Drawing.Font(UiTheme.DefaultUiFont.FontFamily, 12f, System.Drawing.FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Margin = new Padding(0, 0, 0, 8),
            };

            // One column with six stacked rows: title, hint, inputs, checkboxes, estimate and
            // buttons.
            var root = new TableLayoutPanel { ColumnCount = 1, AutoSize = true };
            root.Controls.Add(title, 0, 0);
            root.Controls.Add(hint, 0, 1);
            root.Controls.Add(grid, 0, 2);
            root.Controls.Add(options, 0, 3);
            root.Controls.Add(_estimate, 0, 4);
            root.Controls.Add(buttons, 0, 5);
            Controls.Add(root);

            // Only these inputs change the estimate text. Rod sizes, render width and the
            // checkboxes raise no refresh, but their values are still read on every refresh and
            // again on close.
            _turns.ValueChanged += (_, __) => RefreshEstimate();
            _pitch.ValueChanged += (_, __) => RefreshEstimate();
            _radius.ValueChanged += (_, __) => RefreshEstimate();
            _backboneDensity.ValueChanged += (_, __) => RefreshEstimate();
            _rungDensity.ValueChanged += (_, __) => RefreshEstimate();
            _outputMode.SelectedIndexChanged += (_, __) => RefreshEstimate();

            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            UiTheme.StyleNumericUpDown(_turns);
            UiTheme.StyleNumericUpDown(_pitch);
            UiTheme.StyleNumericUpDown(_radius);
            UiTheme.StyleNumericUpDown(_backboneDensity);
            UiTheme.StyleNumericUpDown(_rungDensity);
            UiTheme.StyleNumericUpDown(_backboneRod);
            UiTheme.StyleNumericUpDown(_rungRod);
            UiTheme.StyleNumericUpDown(_renderWidth);
            UiTheme.StyleComboBox(_outputMode);
            UiTheme.StyleCheckBox(_pathTrace);
            UiTheme.StyleCheckBox(_clockwise);
            UiTheme.StyleCheckBox(_groupAfter);
            UiTheme.StyleCheckBox(_isometric);
            UiTheme.ApplyFormChrome(this);

            FormClosing += (_, e) =>
            {
                // Cancel and window-close results skip the read-back, so UserOptions keeps the
                // constructor's snapshot.
                if (DialogResult != DialogResult.OK)
                {
                    return;
                }

                ReadWorking();
                UserOptions = _working.Clone();
            };

            // The first call fills the estimate, sets the render controls' enabled state, and
            // writes the clamped control values into _working before the dialog shows.
            RefreshEstimate();
        }

        /// <summary>
        /// Copies every control into _working, including controls that are currently disabled.
        /// Normalize runs last, after all fields are set, so the values RefreshEstimate reads
        /// reflect the current inputs.
        /// </summary>
        private void ReadWorking()
        {
            _working.OutputMode = IndexToMode(_outputMode.SelectedIndex);
            _working.RenderWidthCm = (float)_renderWidth.Value;
            _working.UsePathTrace = _pathTrace.Checked;
            _working.Turns = (float)_turns.Value;
            _working.PitchPerTurnPt = (float)_pitch.Value;
            _working.HelixRadiusPt = (float)_radius.Value;
            _working.BackboneDensity = (float)_backboneDensity.Value;
            _working.RungDensity = (float)_rungDensity.Value;
            _working.BackboneRodPt = (float)_backboneRod.Value;
            _working.RungRodPt = (float)_rungRod.Value;
            _working.Clockwise = _clockwise.Checked;
            _working.GroupAfter = _groupAfter.Checked;
            _working.ApplyIsometricView = _isometric.Checked;
            // ReorderLayers has no control of its own and follows the group checkbox.
            _working.ReorderLayers = _groupAfter.Checked;
            _working.Normalize();
        }

        /// <summary>
        /// Unlisted modes fall to index 0, the combined entry, so the combo box always gets a valid
        /// selection.
        /// </summary>
        private static int ModeToIndex(DnaHelixOutputMode mode)
        {
            switch (mode)
            {
                case DnaHelixOutputMode.EditableShapes:
                    return 1;
                case DnaHelixOutputMode.OfflineRenderOnly:
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Any index other than 1 or 2, including -1 for no selection, maps back to the combined
        /// mode.
        /// </summary>
        private static DnaHelixOutputMode IndexToMode(int index)
        {
            switch (index)
            {
                case 1:
                    return DnaHelixOutputMode.EditableShapes;
                case 2:
                    return DnaHelixOutputMode.OfflineRenderOnly;
                default:
                    return DnaHelixOutputMode.EditablePlusOfflineRender;
            }
        }

        private static void AddRow(TableLayoutPanel grid, string caption, Control control)
        {
            // The post-increment returns the old count, so the first call fills row 0 and leaves
            // RowCount at 1.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(
                new Label
                {
                    Text = caption,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    ForeColor = UiTheme.TextPrimary,
                    Margin = new Padding(0, 8, 8, 0),
                },
                0,
                row);
            // The caption goes in column 0 and the input in column 1 of the same row.
            grid.Controls.Add(control, 1, row);
        }

        private static NumericUpDown MakeDecimal(decimal min, decimal max, decimal step, decimal value)
        {
            // Object initializers assign in written order, so Minimum and Maximum are set before
            // Value.
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = step,
                DecimalPlaces = step < 1M ? 2 : 1,
                Width = 120,
                Value = Math.Max(min, Math.Min(max, value)),
            };
        }

        /// <summary>
        /// As a side effect, this overwrites _working from the controls on every call, not just
        /// when OK is pressed.
        /// </summary>
        private void RefreshEstimate()
        {
            ReadWorking();
            _estimate.Text = string.Format(
                CultureInfo.CurrentCulture,
                "预计：主链 {0} 段 × 2，碱基对约 {1} 根（圈数 {2}，总高度约 {3:0} pt）",
                _working.BackboneSegmentCount,
                Math.Max(1, (_working.BackboneSegmentCount / _working.RungStep) + 1),
                _working.Turns,
                _working.Turns * _working.PitchPerTurnPt);

            // Render width and path tracing are disabled only in the shapes-only mode, yet
            // ReadWorking still copies their values.
            bool renderEnabled = _working.OutputMode != DnaHelixOutputMode.EditableShapes;
            _renderWidth.Enabled = renderEnabled;
            _pathTrace.Enabled = renderEnabled;
        }
    }
}
