/*
 * Asks which style items to unify across Origin graphs in the selection, and the value for each.
 * The constructor places a check box beside each editor and hooks the OK button so that a click
 * copies the controls into a new OriginStyleBatchRequest. TryShow shows the form through
 * OfficeModalHelper and hands that copy back. Cancel leaves Request null.
 */
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>批量样式的选择结果：各项仅在对应 Apply* 为 true 时应用。</summary>
    internal sealed class OriginStyleBatchRequest
    {
        public bool ApplyFont { get; set; }
        public string FontName { get; set; }
        public bool ApplyFontSize { get; set; }
        public float FontSizePt { get; set; }
        public bool ApplyLineWeight { get; set; }
        public float LineWeightPt { get; set; }
    }

    /// <summary>Origin 图批量样式：字体、字号、线宽（作用于当前选区，含组合内）。</summary>
    internal sealed class OriginStyleBatchForm : Form
    {
        /// <summary>
        /// Only the font item starts ticked, so OK without changes requests just the font. The
        /// controls are internal so callers can preset them before showing the form.
        /// </summary>
        internal readonly CheckBox ChkFont = new CheckBox { Text = "字体", AutoSize = true, Checked = true };
        internal readonly ComboBox CmbFont = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDown };
        internal readonly CheckBox ChkSize = new CheckBox { Text = "字号 (pt)", AutoSize = true };
        /// <summary>
        /// Font size runs from 1 to 400 pt in 0.5 steps with one decimal, starting at 8.
        /// </summary>
        internal readonly NumericUpDown NumSize = new NumericUpDown { Minimum = 1, Maximum = 400, DecimalPlaces = 1, Increment = 0.5m, Value = 8 };
        internal readonly CheckBox ChkLine = new CheckBox { Text = "线宽 (pt)", AutoSize = true };
        /// <summary>
        /// Line weight runs from 0.25 to 20 pt in 0.25 steps, starting at 1.
        /// </summary>
        internal readonly NumericUpDown NumLine = new NumericUpDown { Minimum = 0.25m, Maximum = 20, DecimalPlaces = 2, Increment = 0.25m, Value = 1 };
        internal readonly Button BtnOk = new Button { Text = "确定", DialogResult = DialogResult.OK };

        public OriginStyleBatchRequest Request { get; private set; }

        public OriginStyleBatchForm()
        {
            Text = "Origin 批量样式";
            UiTheme.ConfigureStandardDialog(this, true);

            CmbFont.Items.AddRange(new object[] { "Arial", "Times New Roman", "Calibri", "Helvetica", "Symbol", "Courier New" });
            // The combo is editable, so any typed font name counts; the value is read from Text,
            // not from the selected item.
            CmbFont.SelectedIndex = 0;

            var grid = UiTheme.CreateFormGrid();
            grid.Controls.Add(ChkFont, 0, 0);
            grid.Controls.Add(CmbFont, 1, 0);
            grid.Controls.Add(ChkSize, 0, 1);
            grid.Controls.Add(NumSize, 1, 1);
            grid.Controls.Add(ChkLine, 0, 2);
            grid.Controls.Add(NumLine, 1, 2);
            var card = UiTheme.CreateModernCard(true);
            card.Controls.Add(grid);

            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("Origin 批量样式", "勾选要统一的项，作用于当前选区（含组合内）的文本与线条。"));
            root.Controls.Add(card);
            root.Controls.Add(UiTheme.CreateDialogButtonBar(BtnOk, cancel));
            Controls.Add(root);

            AcceptButton = BtnOk;
            CancelButton = cancel;
            UiTheme.StyleComboBox(CmbFont);
            UiTheme.StyleNumericUpDown(NumSize);
            UiTheme.StyleNumericUpDown(NumLine);
            // Runs on the OK click, before ShowDialog returns. Font is applied only when ticked
            // and the text is not blank, and the name is trimmed, so "  Arial " becomes "Arial".
            // Size and weight values are copied even when their boxes are unticked.
            BtnOk.Click += (_, __) => Request = new OriginStyleBatchRequest
            {
                ApplyFont = ChkFont.Checked && !string.IsNullOrWhiteSpace(CmbFont.Text),
                FontName = (CmbFont.Text ?? string.Empty).Trim(),
                ApplyFontSize = ChkSize.Checked,
                FontSizePt = (float)NumSize.Value,
                ApplyLineWeight = ChkLine.Checked,
                LineWeightPt = (float)NumLine.Value
            };
        }

        /// <summary>True when OK was chosen with at least one item ticked.</summary>
        public static bool TryShow(IWin32Window owner, out OriginStyleBatchRequest request)
        {
            request = null;
            using var dlg = new OriginStyleBatchForm();
            if (OfficeModalHelper.ShowDialog(dlg, owner) != DialogResult.OK)
                return false;
            // Request stays readable after the using block disposes the form, because it is a
            // separate object.
            request = dlg.Request;
            // With OK but nothing effective, such as only font ticked with an empty name, this
            // returns false while request still holds the copied object.
            return request != null && (request.ApplyFont || request.ApplyFontSize || request.ApplyLineWeight);
        }
    }
}
