/*
 * Dialog that edits a scale-bar format record: line weight and colour, font name, size, colour,
 * bold and italic, and the gap between line and text. The constructor clones the given format, or
 * a default one, and seeds the controls from that clone. The two colours live as OLE RGB ints in
 * fields that only the colour picker changes. The form saves and applies nothing itself: after it
 * closes, the caller reads BuildResult and ApplyToCurrentSlide.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>比例尺默认格式：线宽/线色、字体/字号/字色、粗斜体、线与文字间距；可同时套用到当前幻灯片。</summary>
    internal sealed class ScaleBarFormatSettingsForm : Form
    {
        /// <summary>
        /// Unmodified snapshot; BuildResult clones it as the base and falls back to its font name
        /// when the font box is blank.
        /// </summary>
        private readonly SemScaleBarFormatFile _initial;
        private readonly NumericUpDown _numWeightPt;
        private readonly ComboBox _cmbFont;
        private readonly NumericUpDown _numFontSize;
        private readonly NumericUpDown _numGapPt;
        private readonly CheckBox _chkBold;
        private readonly CheckBox _chkItalic;
        private readonly CheckBox _chkApply;
        private readonly Button _btnLineColor;
        private readonly Button _btnFontColor;
        /// <summary>
        /// Colours are kept as OLE values (red in the low byte), because the buttons only display
        /// them; PickColor writes these fields through ref.
        /// </summary>
        private int _lineColorOleRgb;
        private int _fontColorOleRgb;

        public ScaleBarFormatSettingsForm(SemScaleBarFormatFile current)
        {
            // Cloning means edits never touch the caller's object; a null argument starts from a
            // default format.
            _initial = current?.Clone() ?? new SemScaleBarFormatFile();
            _lineColorOleRgb = _initial.LineColorOleRgb;
            _fontColorOleRgb = _initial.FontColorOleRgb;

            Text = "比例尺格式";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            // Two columns: a fixed 132 px label column and an editor column taking the rest;
            // AddRow appends one row per call.
            TableLayoutPanel root = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            // Allowed range is 0.25–20 in 0.25 steps; NewNumber clamps the stored value into range
            // before assigning it, so an out-of-range saved weight does not throw.
            _numWeightPt = NewNumber(0.25m, 20m, 2, 0.25m, _initial.LineWeightPt);
            _btnLineColor = NewColorButton(_lineColorOleRgb);
            // DropDown style lets the user type a font name that is not in the installed list.
            _cmbFont = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDown, Anchor = AnchorStyles.Left };
            foreach (FontFamily family in FontFamily.Families)
            {
                _cmbFont.Items.Add(family.Name);
            }
            // A saved name missing from the list still appears as typed text.
            _cmbFont.Text = _initial.FontName;
            _numFontSize = NewNumber(4m, 72m, 1, 0.5m, _initial.FontSizePt);
            _btnFontColor = NewColorButton(_fontColorOleRgb);
            _chkBold = new CheckBox { Text = "粗体", AutoSize = true, Checked = _initial.FontBold };
            _chkItalic = new CheckBox { Text = "斜体", AutoSize = true, Checked = _initial.FontItalic };
            FlowLayoutPanel styleRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            styleRow.Controls.Add(_chkBold);
            styleRow.Controls.Add(_chkItalic);
            _numGapPt = NewNumber(0m, 48m, 1, 0.5m, _initial.TextLineGapPt);
            // Starts checked every time, whatever the stored format holds.
            _chkApply = new CheckBox { Text = "同时套用到当前幻灯片的比例尺", AutoSize = true, Checked = true };

            AddRow(root, "直线宽度（磅）:", _numWeightPt);
            AddRow(root, "直线颜色:", _btnLineColor);
            AddRow(root, "字体:", _cmbFont);
            AddRow(root, "字号（磅）:", _numFontSize);
            AddRow(root, "文字颜色:", _btnFontColor);
            AddRow(root, "字形:", styleRow);
            AddRow(root, "线与文字间距（磅）:", _numGapPt);
            // The checkbox spans both columns on its own row; RowCount is raised by hand because
            // AddRow is not used here.
            root.Controls.Add(_chkApply, 0, root.RowCount);
            root.SetColumnSpan(_chkApply, 2);
            root.RowCount++;

            // DialogResult on both buttons closes the modal dialog without a click handler.
            Button ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 88 };
            Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 88 };
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 12, 0, 0)
            };
            // With right-to-left flow the first-added Cancel ends up rightmost and OK sits to its
            // left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            root.Controls.Add(buttons, 0, root.RowCount);
            root.SetColumnSpan(buttons, 2);
            root.RowCount++;

            // ref targets the instance field directly, so a confirmed pick updates the value
            // BuildResult reads.
            _btnLineColor.Click += delegate { PickColor(ref _lineColorOleRgb, _btnLineColor); };
            _btnFontColor.Click += delegate { PickColor(ref _fontColorOleRgb, _btnFontColor); };

            Controls.Add(root);
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleComboBox(_cmbFont);
            UiTheme.StyleNumericUpDown(_numWeightPt);
            UiTheme.StyleNumericUpDown(_numFontSize);
            UiTheme.StyleNumericUpDown(_numGapPt);
        }

        /// <summary>确定后是否同时更新当前幻灯片上的比例尺部件。</summary>
        public bool ApplyToCurrentSlide => _chkApply.Checked;

        /// <summary>按对话框当前值生成要保存的格式（未改动的字段保持原值）。</summary>
        public SemScaleBarFormatFile BuildResult()
        {
            // Starting from a clone keeps any fields this dialog does not edit.
            SemScaleBarFormatFile f = _initial.Clone();
            f.LineWeightPt = (double)_numWeightPt.Value;
            f.LineColorOleRgb = _lineColorOleRgb;
            // Blank or whitespace text keeps the original font; otherwise the text is trimmed,
            // e.g. "  Arial " becomes "Arial".
            f.FontName = string.IsNullOrWhiteSpace(_cmbFont.Text) ? _initial.FontName : _cmbFont.Text.Trim();
            f.FontSizePt = (double)_numFontSize.Value;
            f.FontColorOleRgb = _fontColorOleRgb;
            f.FontBold = _chkBold.Checked;
            f.FontItalic = _chkItalic.Checked;
            f.TextLineGapPt = (double)_numGapPt.Value;
            return f;
        }

        private static NumericUpDown NewNumber(decimal min, decimal max, int decimals, decimal step, double value)
        {
            // Value is clamped into [min, max], e.g. a stored 30 with max 20 shows 20.
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = step,
                Value = Math.Max(min, Math.Min(max, (decimal)value)),
                Width = 200,
                Anchor = AnchorStyles.Left
            };
        }

        private static Button NewColorButton(int oleRgb)
        {
            Button b = new Button { Width = 200, Anchor = AnchorStyles.Left, FlatStyle = FlatStyle.Flat };
            ShowColor(b, oleRgb);
            return b;
        }

        private static void ShowColor(Button b, int oleRgb)
        {
            // Masking keeps only the low 24 bits, so any high byte is dropped before conversion,
            // e.g. 0x010000FF becomes 0x0000FF, pure red.
            Color c = ColorTranslator.FromOle(oleRgb & 0xFFFFFF);
            b.BackColor = c;
            // Contrast text uses HSL lightness: a dark grey (64,64,64) has lightness about 0.25
            // and gets white text.
            b.ForeColor = c.GetBrightness() < 0.5f ? Color.White : Color.Black;
            b.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "RGB({0},{1},{2})", c.R, c.G, c.B);
        }

        private void PickColor(ref int oleRgb, Button shown)
        {
            using (ColorDialog dlg = new ColorDialog { Color = ColorTranslator.FromOle(oleRgb & 0xFFFFFF) })
            {
                // Cancelling the picker leaves both the stored value and the button unchanged.
                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                oleRgb = ColorTranslator.ToOle(dlg.Color);
                ShowColor(shown, oleRgb);
            }
        }

        private static void AddRow(TableLayoutPanel root, string label, Control editor)
        {
            // The row index is the current RowCount, so each call appends the label in column 0
            // and the editor in column 1 on a new row.
            int row = root.RowCount;
            root.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 6) }, 0, row);
            editor.Margin = new Padding(0, 2, 0, 4);
            root.Controls.Add(editor, 1, row);
            root.RowCount = row + 1;
        }
    }
}
