/*
 * Shows a dialog that edits a callout's direction, length in cm, caption, line weight, end-arrow
 * flag and grouping flag. The constructor clones and normalizes the incoming options, seeds one
 * control per field, stacks them in a titled card above an Add/Cancel row, and places the window
 * near the top right of the screen under the cursor. Pressing Add builds a fresh options object
 * from the controls into ConfirmedOptions and closes with OK. Cancel closes with ConfirmedOptions
 * still null, so callers read it only after an OK result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// FireLorvara 机制图引出说明选项：方向、长度、文字、线宽、箭头。
    /// </summary>
    internal sealed class SchematicCalloutOptionsForm : Form
    {
        private readonly ComboBox _cbDirection;
        private readonly NumericUpDown _numLength;
        private readonly TextBox _txtCaption;
        private readonly NumericUpDown _numWeight;
        private readonly CheckBox _chkArrow;
        private readonly CheckBox _chkGroup;

        /// <summary>
        /// Stays null unless Add is pressed; Cancel, Esc or closing the window all leave it null.
        /// </summary>
        public SchematicCalloutOptions? ConfirmedOptions { get; private set; }

        public SchematicCalloutOptionsForm(SchematicCalloutOptions initial)
        {
            // A null argument falls back to a default-constructed options object, and every
            // control below is seeded from this clone rather than from initial.
            var seed = (initial ?? new SchematicCalloutOptions()).Clone();
            seed.Normalize();

            Text = "FireLorvara · 引出说明";
            MinimumSize = new Size(420, 380);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_callout");
            UiTheme.ConfigureStandardDialog(this, acceptActivation: true);

            _cbDirection = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200
            };
            // The item order has to follow the direction enum's values, because the enum is cast
            // to SelectedIndex here and back again in ReadOptions, so index 0 is enum value 0.
            _cbDirection.Items.AddRange(new object[]
            {
                "右上", "正右", "右下", "正下", "左下", "正左", "左上", "正上"
            });
            // SelectedIndex throws ArgumentOutOfRangeException for anything outside 0–7, so the
            // seeded direction has to be one of the eight listed.
            _cbDirection.SelectedIndex = (int)seed.Direction;

            // Setting Value outside Minimum–Maximum throws, so the seeded length must lie in 0.4–8
            // cm and the line weight below in 0.5–6 pt. Initializers run in order, so the bounds
            // are in place before Value is assigned.
            _numLength = new NumericUpDown
            {
                Minimum = 0.4m,
                Maximum = 8m,
                DecimalPlaces = 1,
                Increment = 0.1m,
                Value = (decimal)seed.LengthCm,
                Width = 110
            };

            _numWeight = new NumericUpDown
            {
                Minimum = 0.5m,
                Maximum = 6m,
                DecimalPlaces = 1,
                Increment = 0.25m,
                Value = (decimal)seed.LineWeightPt,
                Width = 110
            };

            _txtCaption = new TextBox
            {
                Text = seed.Caption,
                Width = 220,
                MaxLength = 80
            };

            _chkArrow = new CheckBox
            {
                Text = "线末端箭头（指向说明）",
                AutoSize = true,
                Checked = seed.EndArrow
            };

            _chkGroup = new CheckBox
            {
                Text = "引出线与说明框组合",
                AutoSize = true,
                Checked = seed.GroupLineAndBox
            };

            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 4)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            AddRow(grid, "方向", _cbDirection);
            AddRow(grid, "引出长度 cm", _numLength);
            AddRow(grid, "说明文字", _txtCaption);
            AddRow(grid, "线宽（磅）", _numWeight);

            // A single-column panel stacks its children in the order they are added: title, grid,
            // both checkboxes, then the hint.
            var cardBody = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                Padding = new Padding(4)
            };
            cardBody.Controls.Add(UiTheme.CreateSectionTitle("引出参数"));
            cardBody.Controls.Add(grid);
            cardBody.Controls.Add(_chkArrow);
            cardBody.Controls.Add(_chkGroup);
            cardBody.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = "选中形状或图片后生成引出线与可编辑说明框。生成后可直接改文字、拖动说明框。"
            });

            var card = UiTheme.CreateModernCard(withShadow: true);
            card.Controls.Add(cardBody);

            // Add has no DialogResult of its own; its Click handler sets the form's result only
            // after filling ConfirmedOptions.
            var btnOk = new Button { Text = "添加", Width = 100, Height = 36 };
            var btnCancel = new Button { Text = "取消", Width = 96, Height = 36, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            btnOk.Click += (_, _) =>
            {
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
            };

            var actionRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 10, 0, 0)
            };
            // With RightToLeft flow the first control added sits at the right edge, so Cancel ends
            // up rightmost and Add to its left.
            actionRow.Controls.Add(btnCancel);
            actionRow.Controls.Add(btnOk);

            var outer = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top
            };
            outer.Controls.Add(UiTheme.CreateTextDialogHeader(
                "引出说明",
                "为选中对象添加引出线与说明框，适合机制图关键标注。"));
            outer.Controls.Add(card);
            outer.Controls.Add(actionRow);
            Controls.Add(outer);

            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            _cbDirection.StyleComboBox();
            _numLength.StyleNumericUpDown();
            _numWeight.StyleNumericUpDown();
            _chkArrow.StyleCheckBox();
            _chkGroup.StyleCheckBox();

            // The window goes 24 px in from the right and 80 px below the top of the working area
            // of the cursor's screen. For a 1920 px wide area and a 420 px wide window, Location.X
            // is 1920 − 420 − 24 = 1476. If the lookup throws, the window is centred instead.
            StartPosition = FormStartPosition.Manual;
            try
            {
                var screen = Screen.FromPoint(Cursor.Position).WorkingArea;
                Location = new Point(screen.Right - Width - 24, screen.Top + 80);
            }
            catch
            {
                StartPosition = FormStartPosition.CenterScreen;
            }
        }

        /// <summary>
        /// Converts the decimal spinners to float and the combo index back to the enum. The caption
        /// is taken as typed, up to the 80-character MaxLength.
        /// </summary>
        private SchematicCalloutOptions ReadOptions()
        {
            return new SchematicCalloutOptions
            {
                Direction = (SchematicCalloutDirection)_cbDirection.SelectedIndex,
                LengthCm = (float)_numLength.Value,
                Caption = _txtCaption.Text,
                LineWeightPt = (float)_numWeight.Value,
                EndArrow = _chkArrow.Checked,
                GroupLineAndBox = _chkGroup.Checked
            };
        }

        /// <summary>
        /// Appends one auto-sized row. RowCount++ yields the old count as the new row's index, so
        /// the first call fills row 0 and leaves RowCount at 1. The label goes in column 0 and the
        /// editor in column 1.
        /// </summary>
        private static void AddRow(TableLayoutPanel grid, string label, Control editor)
        {
            var row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var lbl = new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 4)
            };

            editor.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(lbl, 0, row);
            grid.Controls.Add(editor, 1, row);
        }
    }
}
