/*
 * Shows a modal dialog that edits a private working copy of the lattice options and hands back a
 * normalized clone once the user confirms. The constructor seeds `_working`, builds every control
 * from its values, and connects the kind combo and all numeric boxes to `RefreshUi`. `RefreshUi`
 * and `TryCommit` both copy the controls back into `_working` through `SyncFromControls`, which
 * normalizes it each time. `RefreshUi` then enables inputs by lattice kind and shows an atom
 * estimate. `UserOptions` holds a clone of the starting options until `TryCommit` accepts the
 * input and replaces it.
 */
using System;
using System.Windows.Forms;
using EVNERIA.Services.Lattice;

namespace EVNERIA.UI
{
    /// <summary>
    /// 点阵模型对话框 — 保留球/保留棍、快速模式均在此设置。
    /// </summary>
    internal sealed class LatticeModelOptionsForm : Form
    {
        /// <summary>
        /// `_kind`'s list index and the `LatticeKind` numeric value are used interchangeably, in
        /// the constructor in one direction and in `SyncFromControls` in the other.
        /// </summary>
        private readonly ComboBox _kind;
        private readonly NumericUpDown _cols;
        private readonly NumericUpDown _rows;
        private readonly NumericUpDown _layers;
        private readonly NumericUpDown _points;
        private readonly NumericUpDown _spacing;
        private readonly NumericUpDown _sphere;
        private readonly NumericUpDown _overall;
        private readonly ComboBox _color;
        private readonly NumericUpDown _seed;
        private readonly CheckBox _keepSpheres;
        private readonly CheckBox _keepSticks;
        private readonly CheckBox _showBox;
        private readonly CheckBox _fastMode;
        private readonly Label _estimate;
        /// <summary>
        /// Mutable options that every control change is written into. `RefreshUi` estimates from it
        /// and `TryCommit` clones it.
        /// </summary>
        private LatticeOptions _working;

        /// <summary>最终参数。</summary>
        public LatticeOptions UserOptions { get; private set; }

        public LatticeModelOptionsForm(LatticeOptions initial)
        {
            // Works on a clone rather than the instance the caller passed in. A null argument
            // falls back to `LatticeStyleStore.LoadOrDefault()`.
            _working = initial?.Clone() ?? LatticeStyleStore.LoadOrDefault();
            // `LivePreview` is forced off before normalizing here, and again in `SyncFromControls`
            // and `TryCommit`.
            _working.LivePreview = false;
            _working.Normalize();
            // `UserOptions` starts as this normalized starting copy, so a cancelled dialog still
            // exposes the initial values rather than null.
            UserOptions = _working.Clone();

            Text = "点阵模型";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

            _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            _kind.Items.AddRange(LatticeKindNames.All);
            // Clamps the enum value into the list range, because an out-of-range `SelectedIndex`
            // throws. An over-large `Kind` selects the last entry and a negative one selects the
            // first.
            _kind.SelectedIndex = Math.Max(0, Math.Min(LatticeKindNames.All.Length - 1, (int)_working.Kind));
            // The handler is attached only after `SelectedIndex` is set. `RefreshUi` reads `_cols`
            // and the other boxes, which are still null at this point.
            _kind.SelectedIndexChanged += (_, __) => RefreshUi();

            // `MakeInt` clamps each starting value into its range. The float sizes are rounded
            // first, so a `SpacingPt` of 12.6 starts the box at 13.
            _cols = MakeInt(1, 20, _working.Columns);
            _rows = MakeInt(1, 20, _working.Rows);
            _layers = MakeInt(1, 20, _working.Layers);
            _points = MakeInt(4, 500, _working.PointCount);
            _spacing = MakeInt(8, 120, (int)Math.Round(_working.SpacingPt));
            _sphere = MakeInt(2, 40, (int)Math.Round(_working.SphereRadiusPt));
            _overall = MakeInt(80, 600, (int)Math.Round(_working.OverallSizePt));
            _seed = MakeInt(0, 999, _working.RandomSeed);

            _color = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
            _color.Items.AddRange(LatticePalette.PresetNames);
            _color.SelectedIndex = Math.Max(0, Math.Min(LatticePalette.PresetNames.Length - 1, (int)_working.ColorPreset));
            // Choosing a preset turns off `UseCustomColors`. Because the handler is attached after
            // the initial selection, simply opening the dialog keeps custom colors on.
            _color.SelectedIndexChanged += (_, __) => _working.UseCustomColors = false;

            _keepSpheres = new CheckBox { Text = "保留球", AutoSize = true, Checked = _working.KeepSpheres };
            _keepSticks = new CheckBox { Text = "保留棍", AutoSize = true, Checked = _working.KeepSticks };
            _showBox = new CheckBox { Text = "显示外框", AutoSize = true, Checked = _working.ShowBoundingBox };
            _fastMode = new CheckBox { Text = "快速模式", AutoSize = true, Checked = _working.FastMode };

            _estimate = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(520, 0), Padding = new Padding(0, 6, 0, 6) };

            var hint = new Label
            {
                AutoSize = true,
                MaximumSize = new System.Drawing.Size(520, 0),
                ForeColor = System.Drawing.Color.FromArgb(217, 119, 6),
                Text = "快速模式为平面轻量渲染；取消快速模式后使用立体 3D 球棍。立体模式加载大量点阵可能卡顿甚至导致 PowerPoint 崩溃，请谨慎使用。",
            };

            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 6,
                RowCount = 5,
                Padding = new Padding(0),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));

            // A span above 1 makes `AddRow` stretch the kind combo across columns 1 to 5 instead
            // of one 72-px cell.
            AddRow(grid, 0, "点阵类型", _kind, null, null, null, null, 6);
            AddRow(grid, 1, "X / 列数", _cols, "Y / 行数", _rows, "Z / 层数", _layers);
            AddRow(grid, 2, "点数", _points, "间距 (pt)", _spacing, "球大小 (pt)", _sphere);
            AddRow(grid, 3, "整体尺寸 (pt)", _overall, "颜色", _color, "随机种子", _seed);

            var checkRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 8, 0, 0),
            };
            checkRow.Controls.Add(_keepSpheres);
            checkRow.Controls.Add(_keepSticks);
            checkRow.Controls.Add(_showBox);
            checkRow.Controls.Add(_fastMode);

            var ok = new Button { Text = "生成", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            // The button's `DialogResult` of OK would close the form after the click. Resetting it
            // to None when `TryCommit` fails keeps the dialog open.
            ok.Click += (_, __) =>
            {
                if (!TryCommit())
                {
                    DialogResult = DialogResult.None;
                }
            };

            var btnRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 12, 0, 0),
            };
            btnRow.Controls.Add(ok);
            btnRow.Controls.Add(cancel);

            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
            };
            stack.Controls.Add(grid);
            stack.Controls.Add(_estimate);
            stack.Controls.Add(checkRow);
            stack.Controls.Add(hint);
            stack.Controls.Add(btnRow);
            Controls.Add(stack);

            AcceptButton = ok;
            CancelButton = cancel;

            // Subscribed only now that every control exists, since any change runs
            // `SyncFromControls` over all of them.
            foreach (var nud in new[] { _cols, _rows, _layers, _points, _spacing, _sphere, _overall, _seed })
            {
                nud.ValueChanged += (_, __) => RefreshUi();
            }

            UiTheme.ApplyFormChrome(this);
            UiTheme.StyleComboBox(_kind);
            UiTheme.StyleComboBox(_color);
            UiTheme.StyleNumericUpDown(_cols);
            UiTheme.StyleNumericUpDown(_rows);
            UiTheme.StyleNumericUpDown(_layers);
            UiTheme.StyleNumericUpDown(_points);
            UiTheme.StyleNumericUpDown(_spacing);
            UiTheme.StyleNumericUpDown(_sphere);
            UiTheme.StyleNumericUpDown(_overall);
            UiTheme.StyleNumericUpDown(_seed);
            UiTheme.StyleCheckBox(_keepSpheres);
            UiTheme.StyleCheckBox(_keepSticks);
            UiTheme.StyleCheckBox(_showBox);
            UiTheme.StyleCheckBox(_fastMode);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);

            // First pass sets the enabled states and the estimate text before the dialog is shown.
            RefreshUi();
        }

        /// <summary>
        /// Re-reads the controls into `_working`, then decides which inputs apply. Grid-dimension
        /// kinds and `RadialLattice` enable columns, rows and layers. The count box is enabled for
        /// the three point-count kinds or for any kind that does not use grid dimensions.
        /// </summary>
        private void RefreshUi()
        {
            SyncFromControls();
            bool grid = _working.UsesGridDimensions();
            bool count = _working.Kind == LatticeKind.SpiralArray
                || _working.Kind == LatticeKind.UniformSurfacePoints
                || _working.Kind == LatticeKind.GoldenLattice;
            bool radial = _working.Kind == LatticeKind.RadialLattice;
            _rows.Enabled = _layers.Enabled = grid || radial;
            _cols.Enabled = grid || radial;
            _points.Enabled = count || !grid;

            // The estimate is computed from the freshly synced and normalized `_working`, so it
            // reflects the current control values.
            int est = LatticeGeometry.EstimateAtomCount(_working);
            _estimate.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "预计原子数：{0}，可单独保留球或棍", est);
            if (grid)
            {
                // For grid kinds the count box mirrors the estimate, clamped to 4–500; an estimate
                // of 800 shows 500 while the label still says 800. This assignment raises
                // `ValueChanged` and re-enters `RefreshUi` once, which ends because setting an
                // unchanged value raises no event.
                _points.Value = Math.Max(_points.Minimum, Math.Min(_points.Maximum, est));
            }
        }

        /// <summary>
        /// Refuses input where both spheres and sticks are unchecked, leaving `UserOptions` as it
        /// was. Otherwise it stores a normalized clone with `LivePreview` off and returns true.
        /// </summary>
        private bool TryCommit()
        {
            SyncFromControls();
            if (!_working.KeepSpheres && !_working.KeepSticks)
            {
                MessageBox.Show(this, "请至少勾选「保留球」或「保留棍」。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            UserOptions = _working.Clone();
            UserOptions.Normalize();
            UserOptions.LivePreview = false;
            return true;
        }

        private void SyncFromControls()
        {
            // `Math.Max(0, …)` maps a combo with no selection (-1) to the first enum value.
            _working.Kind = (LatticeKind)Math.Max(0, _kind.SelectedIndex);
            _working.Columns = (int)_cols.Value;
            _working.Rows = (int)_rows.Value;
            _working.Layers = (int)_layers.Value;
            _working.PointCount = (int)_points.Value;
            _working.SpacingPt = (float)_spacing.Value;
            _working.SphereRadiusPt = (float)_sphere.Value;
            _working.OverallSizePt = (float)_overall.Value;
            _working.ColorPreset = (LatticeColorPreset)Math.Max(0, _color.SelectedIndex);
            _working.RandomSeed = (int)_seed.Value;
            _working.KeepSpheres = _keepSpheres.Checked;
            _working.KeepSticks = _keepSticks.Checked;
            _working.ShowBoundingBox = _showBox.Checked;
            _working.FastMode = _fastMode.Checked;
            _working.LivePreview = false;
            // `Normalize` may adjust `_working`, but the controls are not updated from it, except
            // the count box in `RefreshUi`.
            _working.Normalize();
        }

        /// <summary>
        /// Clamps first because `NumericUpDown.Value` throws outside `Minimum`..`Maximum`. The
        /// initializer sets the bounds before `Value`, so a value such as 500 is not checked
        /// against the default maximum of 100.
        /// </summary>
        private static NumericUpDown MakeInt(int min, int max, int value)
        {
            value = Math.Max(min, Math.Min(max, value));
            return new NumericUpDown { Minimum = min, Maximum = max, Value = value, Width = 72 };
        }

        /// <summary>
        /// Places label/control pairs in columns 0–1, 2–3 and 4–5 of the given row; a null second
        /// or third label skips that pair. With span above 1, only the first pair is added and its
        /// control covers columns 1 through 5.
        /// </summary>
        private static void AddRow(TableLayoutPanel grid, int row, string l1, Control c1, string l2, Control c2, string l3, Control c3, int span = 1)
        {
            if (span > 1)
            {
                grid.Controls.Add(MakeLabel(l1), 0, row);
                grid.SetColumnSpan(c1, 5);
                grid.Controls.Add(c1, 1, row);
                return;
            }

            grid.Controls.Add(MakeLabel(l1), 0, row);
            grid.Controls.Add(c1, 1, row);
            if (l2 != null)
            {
                grid.Controls.Add(MakeLabel(l2), 2, row);
                grid.Controls.Add(c2, 3, row);
            }

            if (l3 != null)
            {
                grid.Controls.Add(MakeLabel(l3), 4, row);
                grid.Controls.Add(c3, 5, row);
            }
        }

        /// <summary>
        /// Labels are anchored left inside their auto-sized cell. The top padding of 6 lowers the
        /// text toward the middle of the neighbouring input.
        /// </summary>
        private static Label MakeLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Padding = new Padding(0, 6, 8, 0),
            };
        }
    }
}
