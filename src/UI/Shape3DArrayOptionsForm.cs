/*
 * Two modal dialogs that collect Shape3DArrayOptions for building a three-dimensional grid of
 * copies. The full form has separate X, Y and Z counts and spacing scales; the quick form applies
 * one count to all three axes. Both load their starting values from Shape3DArrayOptionsStore, work
 * on a clone, and clamp each numeric value into its editor's range. On OK each builds a fresh
 * options object that TryShow saves back to the same store, so settings made in one dialog become
 * the starting point of the other. Each also embeds a ShapeFieldDomainPanel whose values are
 * written in from, and merged back into, the options object.
 */
using System;
using EVNERIA.Services;
using Drawing = System.Drawing;
using WinForms = System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>
    /// Full editor, normally opened through TryShow, which handles loading, showing and saving.
    /// </summary>
    internal sealed class Shape3DArrayOptionsForm : WinForms.Form
    {
        private readonly WinForms.NumericUpDown _countX;
        private readonly WinForms.NumericUpDown _countY;
        private readonly WinForms.NumericUpDown _countZ;
        private readonly WinForms.NumericUpDown _spacingX;
        private readonly WinForms.NumericUpDown _spacingY;
        private readonly WinForms.NumericUpDown _depth;
        private readonly WinForms.NumericUpDown _verticalShift;
        private readonly WinForms.CheckBox _groupAfter;
        private readonly WinForms.CheckBox _copyThreeD;
        /// <summary>
        /// Edits the field-related part of the options, converted through ToFieldOptions on the way
        /// in and FromFieldOptions on the way out.
        /// </summary>
        private readonly ShapeFieldDomainPanel _fieldPanel;

        /// <summary>
        /// Null until the OK button is clicked; TryShow reads it only after an OK result.
        /// </summary>
        public Shape3DArrayOptions Options { get; private set; }

        public Shape3DArrayOptionsForm(Shape3DArrayOptions initial)
        {
            // The form reads only from this clone, never from the passed instance, and a null
            // argument falls back to new default options. The clone also serves as the fallback in
            // ReadOptions.
            initial = initial?.Clone() ?? new Shape3DArrayOptions();
            Text = "FireLorvara · 三维阵列";
            DialogIconHelper.TryApplyFormIcon(this, "sphere_array");
            SchematicModernDialog.ApplyShell(this, 540, 700);
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UiTheme.FormBack;

            // Counts stay int, while the double and float fields become decimal for the Create
            // helpers to clamp. Casting a NaN or out-of-range double to decimal throws
            // OverflowException before any clamping happens.
            _countX = CreateCount(initial.CountX);
            _countY = CreateCount(initial.CountY);
            _countZ = CreateCount(initial.CountZ);
            _spacingX = CreateScale((decimal)initial.SpacingXScale);
            _spacingY = CreateScale((decimal)initial.SpacingYScale);
            _depth = CreateDepth((decimal)initial.DepthPt);
            _verticalShift = CreateShift((decimal)initial.VerticalShiftPt);
            _groupAfter = new WinForms.CheckBox
            {
                Text = "完成后组合",
                AutoSize = true,
                Checked = initial.GroupAfter
            };
            _copyThreeD = new WinForms.CheckBox
            {
                Text = "复制三维格式",
                AutoSize = true,
                Checked = initial.CopyThreeDFormat
            };

            // Styling is applied to all seven numeric editors in one pass.
            foreach (var editor in new[] { _countX, _countY, _countZ, _spacingX, _spacingY, _depth, _verticalShift })
                UiTheme.StyleNumericUpDown(editor);
            UiTheme.StyleCheckBox(_groupAfter);
            UiTheme.StyleCheckBox(_copyThreeD);

            var card = UiTheme.CreateModernCard(true);
            var layout = new WinForms.TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = WinForms.DockStyle.Top,
                BackColor = Drawing.Color.Transparent
            };
            layout.Controls.Add(UiTheme.CreateSectionTitle("高级阵列"));
            layout.Controls.Add(BuildHint("X/Y 排幻灯片平面；Z 为立体层数（配合顶/前/左视）。\n深度与垂移均为 0：层距=对象高度，层间相切。\n深度>0：层距=深度；垂移仅额外上下错层。"));

            var table = new WinForms.TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = WinForms.DockStyle.Top,
                Margin = new WinForms.Padding(0, 8, 0, 4)
            };
            // Fixed 150-pixel label column with the editor column taking the rest; AddRow places
            // labels in column 0 and editors in column 1.
            table.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 150));
            table.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
            AddRow(table, "X 份数", _countX);
            AddRow(table, "Y 份数", _countY);
            AddRow(table, "Z 份数", _countZ);
            AddRow(table, "水平间距（×宽）", _spacingX);
            AddRow(table, "垂直间距（×高）", _spacingY);
            AddRow(table, "深度（pt）", _depth);
            AddRow(table, "垂移（pt/层）", _verticalShift);
            layout.Controls.Add(table);
            layout.Controls.Add(new WinForms.FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = WinForms.FlowDirection.TopDown,
                WrapContents = false,
                Margin = new WinForms.Padding(0, 8, 0, 0),
                Controls = { _groupAfter, _copyThreeD }
            });
            card.Controls.Add(layout);

            var fieldCard = UiTheme.CreateModernCard(true);
            _fieldPanel = new ShapeFieldDomainPanel();
            // The panel is filled from the clone before display and read back in ReadOptions.
            _fieldPanel.WriteOptions(initial.ToFieldOptions());
            fieldCard.Controls.Add(_fieldPanel);

            var body = new WinForms.TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = WinForms.DockStyle.Fill,
                BackColor = Drawing.Color.Transparent
            };
            body.Controls.Add(card);
            body.Controls.Add(fieldCard);

            var ok = new WinForms.Button
            {
                Text = "确定",
                DialogResult = WinForms.DialogResult.OK,
                Width = 100,
                Height = 34
            };
            var cancel = new WinForms.Button
            {
                Text = "取消",
                DialogResult = WinForms.DialogResult.Cancel,
                Width = 90,
                Height = 34
            };
            var buttons = UiTheme.CreateDialogButtonBar(ok, cancel);
            var root = SchematicModernDialog.CreateRootLayout(
                UiTheme.CreateDialogHeader("三维阵列", "分别设置 X/Y/Z 份数与间距，生成立体网格。", "sphere_array"),
                null,
                body,
                buttons);
            root.BackColor = UiTheme.FormBack;
            root.Padding = new WinForms.Padding(20, 16, 20, 16);
            Controls.Add(root);

            AcceptButton = ok;
            CancelButton = cancel;
            // Options is built only on the OK click, with the clone as fallback. Enter reaches the
            // same handler through AcceptButton, while cancel leaves Options null.
            ok.Click += (_, __) => ReadOptions(initial);
        }

        /// <summary>
        /// Loads the stored options and shows the form modally over owner. On OK it saves and
        /// returns the built options; any other result returns false with options null and leaves
        /// the store unchanged. The using block disposes the form either way.
        /// </summary>
        public static bool TryShow(WinForms.IWin32Window owner, out Shape3DArrayOptions options)
        {
            options = null;
            using (var form = new Shape3DArrayOptionsForm(Shape3DArrayOptionsStore.LoadOrDefault()))
            {
                if (OfficeModalHelper.ShowDialog(form, owner) != WinForms.DialogResult.OK) return false;
                options = form.Options;
                Shape3DArrayOptionsStore.Save(options);
                return true;
            }
        }

        /// <summary>
        /// Builds a new options object from the editors, truncating decimal counts to int and
        /// narrowing depth and shift to float. The field panel's values are then applied on top.
        /// </summary>
        private void ReadOptions(Shape3DArrayOptions fallback)
        {
            Options = new Shape3DArrayOptions
            {
                CountX = (int)_countX.Value,
                CountY = (int)_countY.Value,
                CountZ = (int)_countZ.Value,
                SpacingXScale = (double)_spacingX.Value,
                SpacingYScale = (double)_spacingY.Value,
                DepthPt = (float)_depth.Value,
                VerticalShiftPt = (float)_verticalShift.Value,
                GroupAfter = _groupAfter.Checked,
                CopyThreeDFormat = _copyThreeD.Checked
            };
            Options.FromFieldOptions(_fieldPanel.ReadOptions());
            // A 1×1×1 grid is not kept; all three counts revert to the fallback's. Example: stored
            // 3, 2, 2, then 1, 1, 1 entered, saves 3, 2, 2, while the other fields keep their new
            // values. The fallback is the unclamped clone, so a stored 25 returns as 25 even
            // though the editor showed 20.
            if (Options.CountX == 1 && Options.CountY == 1 && Options.CountZ == 1)
            {
                Options.CountX = fallback.CountX;
                Options.CountY = fallback.CountY;
                Options.CountZ = fallback.CountZ;
            }
        }

        /// <summary>
        /// Hint label in the secondary text color that wraps at 480 pixels; a maximum height of 0
        /// lets it grow downward as needed.
        /// </summary>
        private static WinForms.Label BuildHint(string text)
        {
            return new WinForms.Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Drawing.Size(480, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new WinForms.Padding(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// Count editor limited to 1–20. NumericUpDown throws ArgumentOutOfRangeException for a
        /// Value outside Minimum–Maximum, so the value is clamped first and the initializer sets
        /// the range before Value; this property order matters. Example: a stored 0 shows as 1, and
        /// 35 shows as 20.
        /// </summary>
        private static WinForms.NumericUpDown CreateCount(int value)
        {
            return new WinForms.NumericUpDown
            {
                Minimum = 1,
                Maximum = 20,
                Width = 100,
                Value = Math.Max(1, Math.Min(20, value))
            };
        }

        /// <summary>
        /// Spacing multiplier limited to 0.05–10 in 0.05 steps with two decimals; a stored 0 is
        /// raised to 0.05 by the same clamp-before-assign rule.
        /// </summary>
        private static WinForms.NumericUpDown CreateScale(decimal value)
        {
            return new WinForms.NumericUpDown
            {
                Minimum = 0.05m,
                Maximum = 10,
                DecimalPlaces = 2,
                Increment = 0.05m,
                Width = 100,
                Value = Math.Max(0.05m, Math.Min(10m, value))
            };
        }

        /// <summary>
        /// Depth in points, 0–500 with one decimal place; a negative stored value is clamped to 0.
        /// </summary>
        private static WinForms.NumericUpDown CreateDepth(decimal value)
        {
            return new WinForms.NumericUpDown
            {
                Minimum = 0,
                Maximum = 500,
                DecimalPlaces = 1,
                Increment = 1,
                Width = 100,
                Value = Math.Max(0, Math.Min(500, value))
            };
        }

        /// <summary>
        /// Vertical shift per layer in points, which may be negative, clamped to the range -200 to
        /// 200 and stepped by 0.5.
        /// </summary>
        private static WinForms.NumericUpDown CreateShift(decimal value)
        {
            return new WinForms.NumericUpDown
            {
                Minimum = -200,
                Maximum = 200,
                DecimalPlaces = 1,
                Increment = 0.5m,
                Width = 100,
                Value = Math.Max(-200, Math.Min(200, value))
            };
        }

        /// <summary>
        /// Appends one label/editor row. RowCount++ yields the old count as the new row's index:
        /// the first call uses row 0 and leaves RowCount at 1. Each row gets a fixed 36-pixel
        /// style, and docking the editor left keeps its 100-pixel width instead of stretching it
        /// across the column.
        /// </summary>
        private static void AddRow(WinForms.TableLayoutPanel table, string label, WinForms.Control editor)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 36));
            table.Controls.Add(new WinForms.Label
            {
                Text = label,
                Dock = WinForms.DockStyle.Fill,
                TextAlign = Drawing.ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary
            }, 0, row);
            editor.Dock = WinForms.DockStyle.Left;
            editor.Margin = new WinForms.Padding(0, 4, 0, 4);
            table.Controls.Add(editor, 1, row);
        }
    }

    /// <summary>
    /// Quick variant: one count drives X, Y and Z alike. It has no spacing editors, so the spacing
    /// scales carry over unchanged from the stored options. Its constructor is private, so TryShow
    /// is the only way to open it.
    /// </summary>
    internal sealed class Shape3DArrayQuickOptionsForm : WinForms.Form
    {
        private readonly WinForms.NumericUpDown _scale;
        private readonly WinForms.NumericUpDown _depth;
        private readonly WinForms.NumericUpDown _verticalShift;
        private readonly WinForms.CheckBox _groupAfter;
        private readonly WinForms.CheckBox _copyThreeD;
        private readonly ShapeFieldDomainPanel _fieldPanel;

        public Shape3DArrayOptions Options { get; private set; }

        private Shape3DArrayQuickOptionsForm(Shape3DArrayOptions initial)
        {
            initial = initial?.Clone() ?? new Shape3DArrayOptions();
            Text = "FireLorvara · 三维网格阵列";
            DialogIconHelper.TryApplyFormIcon(this, "sphere_array");
            SchematicModernDialog.ApplyShell(this, 520, 620);
            FormBorderStyle = WinForms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            BackColor = UiTheme.FormBack;

            // GetUnifiedScale reduces the stored options to one count, which CreateCount then
            // clamps to 1–20.
            int scale = initial.GetUnifiedScale();
            _scale = CreateCount(scale);
            _depth = CreateDepth((decimal)initial.DepthPt);
            _verticalShift = CreateShift((decimal)initial.VerticalShiftPt);
            _groupAfter = new WinForms.CheckBox
            {
                Text = "完成后组合",
                AutoSize = true,
                Checked = initial.GroupAfter
            };
            _copyThreeD = new WinForms.CheckBox
            {
                Text = "复制三维格式",
                AutoSize = true,
                Checked = initial.CopyThreeDFormat
            };
            UiTheme.StyleCheckBox(_groupAfter);
            UiTheme.StyleCheckBox(_copyThreeD);
            UiTheme.StyleNumericUpDown(_scale);
            UiTheme.StyleNumericUpDown(_depth);
            UiTheme.StyleNumericUpDown(_verticalShift);

            var card = UiTheme.CreateModernCard(true);
            var layout = new WinForms.TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = WinForms.DockStyle.Top,
                BackColor = Drawing.Color.Transparent
            };
            layout.Controls.Add(UiTheme.CreateSectionTitle("网格参数"));
            layout.Controls.Add(BuildHint("份数 2 = 每层 2×2 共 4 个，两层合计 8 个。\n深度与垂移均为 0：层距=球径，层间相切（立体分层）。\n生成后用「顶视 / 前视 / 左视」查看三面。"));

            var table = new WinForms.TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = WinForms.DockStyle.Top,
                Margin = new WinForms.Padding(0, 8, 0, 4)
            };
            // The label column is 140 pixels here, narrower than the full form's 150, to suit the
            // narrower shell.
            table.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Absolute, 140));
            table.ColumnStyles.Add(new WinForms.ColumnStyle(WinForms.SizeType.Percent, 100));
            AddRow(table, "缩放（份数）", _scale);
            AddRow(table, "深度（pt）", _depth);
            AddRow(table, "垂移（pt/层）", _verticalShift);
            layout.Controls.Add(table);
            layout.Controls.Add(new WinForms.FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = WinForms.FlowDirection.TopDown,
                WrapContents = false,
                Margin = new WinForms.Padding(0, 8, 0, 0),
                Controls = { _groupAfter, _copyThreeD }
            });
            card.Controls.Add(layout);

            var fieldCard = UiTheme.CreateModernCard(true);
            _fieldPanel = new ShapeFieldDomainPanel();
            _fieldPanel.WriteOptions(initial.ToFieldOptions());
            fieldCard.Controls.Add(_fieldPanel);

            var body = new WinForms.TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = WinForms.DockStyle.Fill,
                BackColor = Drawing.Color.Transparent
            };
            body.Controls.Add(card);
            body.Controls.Add(fieldCard);

            var ok = new WinForms.Button
            {
                Text = "确定",
                DialogResult = WinForms.DialogResult.OK,
                Width = 100,
                Height = 34
            };
            var cancel = new WinForms.Button
            {
                Text = "取消",
                DialogResult = WinForms.DialogResult.Cancel,
                Width = 90,
                Height = 34
            };
            var buttons = UiTheme.CreateDialogButtonBar(ok, cancel);
            var root = SchematicModernDialog.CreateRootLayout(
                UiTheme.CreateDialogHeader("三维网格阵列", "以当前选中对象为模板，按统一份数生成立体网格。", "sphere_array"),
                null,
                body,
                buttons);
            root.BackColor = UiTheme.FormBack;
            root.Padding = new WinForms.Padding(20, 16, 20, 16);
            Controls.Add(root);

            AcceptButton = ok;
            CancelButton = cancel;
            // Options is built only on OK, with the loaded clone supplying the values this form
            // does not edit.
            ok.Click += (_, __) => ReadOptions(initial);
        }

        /// <summary>
        /// Same load, show and save flow as the full form, writing to the same store. A quick run
        /// therefore replaces any separate X, Y and Z counts saved earlier with the unified value.
        /// </summary>
        public static bool TryShow(WinForms.IWin32Window owner, out Shape3DArrayOptions options)
        {
            options = null;
            using (var form = new Shape3DArrayQuickOptionsForm(Shape3DArrayOptionsStore.LoadOrDefault()))
            {
                if (OfficeModalHelper.ShowDialog(form, owner) != WinForms.DialogResult.OK) return false;
                options = form.Options;
                Shape3DArrayOptionsStore.Save(options);
                return true;
            }
        }

        /// <summary>
        /// Example: a count of 3 gives Scale 3 and a grid of 3 along each axis, with spacing taken
        /// from the loaded clone. Unlike the full form, a count of 1 does not revert and is saved
        /// as 1×1×1.
        /// </summary>
        private void ReadOptions(Shape3DArrayOptions fallback)
        {
            int u = (int)_scale.Value;
            Options = new Shape3DArrayOptions
            {
                Scale = u,
                CountX = u,
                CountY = u,
                CountZ = u,
                SpacingXScale = fallback.SpacingXScale,
                SpacingYScale = fallback.SpacingYScale,
                DepthPt = (float)_depth.Value,
                VerticalShiftPt = (float)_verticalShift.Value,
                GroupAfter = _groupAfter.Checked,
                CopyThreeDFormat = _copyThreeD.Checked
            };
            // Field panel values are applied last, over the object just built.
            Options.FromFieldOptions(_fieldPanel.ReadOptions());
        }

        /// <summary>
        /// Same hint label as the full form, but wrapping at 460 pixels to fit the 520-wide shell.
        /// </summary>
        private static WinForms.Label BuildHint(string text)
        {
            return new WinForms.Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Drawing.Size(460, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new WinForms.Padding(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// Same clamp-before-assign rule as the full form: the range is set first and the value is
        /// clamped to 1–20, since an out-of-range Value throws.
        /// </summary>
        private static WinForms.NumericUpDown CreateCount(int value)
        {
            return new WinForms.NumericUpDown
            {
                Minimum = 1,
                Maximum = 20,
                Width = 100,
                Value = Math.Max(1, Math.Min(20, value))
            };
        }

        /// <summary>
        /// Depth editor for 0–500 points, clamped the same way before assignment.
        /// </summary>
        private static WinForms.NumericUpDown CreateDepth(decimal value)
        {
            return new WinForms.NumericUpDown
            {
                Minimum = 0,
                Maximum = 500,
                DecimalPlaces = 1,
                Increment = 1,
                Width = 100,
                Value = Math.Max(0, Math.Min(500, value))
            };
        }

        /// <summary>
        /// Shift editor for -200 to 200 points in 0.5 steps, clamped the same way before
        /// assignment.
        /// </summary>
        private static WinForms.NumericUpDown CreateShift(decimal value)
        {
            return new WinForms.NumericUpDown
            {
                Minimum = -200,
                Maximum = 200,
                DecimalPlaces = 1,
                Increment = 0.5m,
                Width = 100,
                Value = Math.Max(-200, Math.Min(200, value))
            };
        }

        /// <summary>
        /// Same row logic as the full form: the post-incremented RowCount gives the new row's
        /// index, and docking left keeps the editor's width.
        /// </summary>
        private static void AddRow(WinForms.TableLayoutPanel table, string label, WinForms.Control editor)
        {
            int row = table.RowCount++;
            table.RowStyles.Add(new WinForms.RowStyle(WinForms.SizeType.Absolute, 36));
            table.Controls.Add(new WinForms.Label
            {
                Text = label,
                Dock = WinForms.DockStyle.Fill,
                TextAlign = Drawing.ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary
            }, 0, row);
            editor.Dock = WinForms.DockStyle.Left;
            editor.Margin = new WinForms.Padding(0, 4, 0, 4);
            table.Controls.Add(editor, 1, row);
        }
    }
}
