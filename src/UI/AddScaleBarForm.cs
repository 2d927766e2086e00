/*
 * Modal dialog that collects the settings for one scale bar: line length in centimetres, line
 * weight in points, line colour as an OLE RGB value, and a label text. The starting colour and
 * weight come from the stored scale bar format, while the length and label start at fixed
 * defaults. The colour is held in a field that only the colour button's handler changes, and a
 * hint label beside the button shows it. The caller reads the four public properties after the
 * dialog closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    internal sealed class AddScaleBarForm : Form
    {
        private readonly NumericUpDown _numLengthCm;
        private readonly NumericUpDown _numWeightPt;
        private readonly TextBox _txtScaleLabel;
        private readonly Button _btnColor;
        private readonly Label _lblColorHint;
        private readonly Button _ok;
        private readonly Button _cancel;
        /// <summary>
        /// OLE (COLORREF-style) colour value. It starts from the stored format and changes only
        /// when the colour picker is confirmed with OK.
        /// </summary>
        private int _lineColorOleRgb;

        public AddScaleBarForm()
        {
            Text = "添加标尺";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            // Only the colour and weight are taken from the stored format. The length and the
            // label text ignore it.
            SemScaleBarFormatFile fmt = SemScaleBarFormatStore.Load();
            _lineColorOleRgb = fmt.LineColorOleRgb;

            TableLayoutPanel root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 5,
                Padding = new Padding(0)
            };
            // The label column has a fixed width of 132 px so the labels line up, and the input
            // column takes the remaining width.
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 132F));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // Rows 0 to 3 hold the four input rows. The extra row added below is row 4, which
            // holds the OK/Cancel buttons.
            for (int row = 0; row < 4; row++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label lblLen = new Label
            {
                Text = "直线长度（cm）:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 6),
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Length accepts 0.1 to 50 cm in 0.1 steps, shown with two decimals, and starts at 2
            // cm.
            _numLengthCm = new NumericUpDown
            {
                Minimum = 0.1m,
                Maximum = 50m,
                DecimalPlaces = 2,
                Increment = 0.1m,
                Value = 2m,
                Width = 200,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 2, 0, 4)
            };

            Label lblWt = new Label
            {
                Text = "直线宽度（磅）:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 6)
            };
            _numWeightPt = new NumericUpDown
            {
                Minimum = 0.25m,
                Maximum = 20m,
                DecimalPlaces = 2,
                Increment = 0.25m,
                Value = (decimal)Math.Max(0.25, fmt.LineWeightPt),
                Width = 200,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 2, 0, 4)
            };

            Label lblColor = new Label
            {
                Text = "直线颜色:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 6)
            };
            FlowLayoutPanel colorRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 2, 0, 4)
            };
            _btnColor = new Button
            {
                Text = "选择颜色…",
                AutoSize = true,
                Margin = new Padding(0, 0, 8, 0)
            };
            _lblColorHint = new Label
            {
                Text = FormatColorHint(_lineColorOleRgb),
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 6, 0, 0)
            };
            colorRow.Controls.Add(_btnColor);
            colorRow.Controls.Add(_lblColorHint);

            Label lblLabel = new Label
            {
                Text = "标尺比例（文本）:",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 6, 8, 6)
            };
            _txtScaleLabel = new TextBox
            {
                Text = "5μm",
                Width = 200,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 2, 0, 4)
            };

            root.Controls.Add(lblLen, 0, 0);
            root.Controls.Add(_numLengthCm, 1, 0);
            root.Controls.Add(lblWt, 0, 1);
            root.Controls.Add(_numWeightPt, 1, 1);
            root.Controls.Add(lblColor, 0, 2);
            root.Controls.Add(colorRow, 1, 2);
            root.Controls.Add(lblLabel, 0, 3);
            root.Controls.Add(_txtScaleLabel, 1, 3);

            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 12, 0, 0)
            };
            // Each button's DialogResult closes the modal dialog with that result, so no Click
            // handlers are needed for OK or Cancel.
            _ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 88 };
            _cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 88 };
            // The panel flows right to left, so Cancel is added first and ends up rightmost, with
            // OK to its left.
            buttons.Controls.Add(_cancel);
            buttons.Controls.Add(_ok);
            TableLayoutPanel buttonHost = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 1,
                Dock = DockStyle.Fill
            };
            buttonHost.Controls.Add(buttons, 0, 0);
            // The button host spans both columns so that the right-anchored button panel aligns
            // with the dialog's right edge rather than with the narrow label column.
            root.Controls.Add(buttonHost, 0, 4);
            root.SetColumnSpan(buttonHost, 2);

            _btnColor.Click += delegate
            {
                using (ColorDialog dlg = new ColorDialog())
                {
                    // If converting the current value to a Color throws, the picker opens on black
                    // instead of failing.
                    try
                    {
                        dlg.Color = ColorTranslator.FromOle(_lineColorOleRgb);
                    }
                    catch
                    {
                        dlg.Color = Color.Black;
                    }

                    // The field and the hint change only when the picker returns OK. Cancelling
                    // the picker keeps the previous colour.
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _lineColorOleRgb = ColorTranslator.ToOle(dlg.Color);
                        _lblColorHint.Text = FormatColorHint(_lineColorOleRgb);
                    }
                }
            };

            Controls.Add(root);
            // Enter triggers OK and Esc triggers Cancel.
            AcceptButton = _ok;
            CancelButton = _cancel;
            // Theming runs after every control has been created and added, so the styling calls
            // can reach all of them.
            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(_ok);
            UiTheme.StyleSecondaryButton(_cancel);
            UiTheme.StyleSecondaryButton(_btnColor);
            UiTheme.StyleTextBox(_txtScaleLabel);
            UiTheme.StyleNumericUpDown(_numLengthCm);
            UiTheme.StyleNumericUpDown(_numWeightPt);
            UiTheme.FormatDialogButton(_ok);
            UiTheme.FormatDialogButton(_cancel);
            UiTheme.FormatDialogButton(_btnColor);
        }

        /// <summary>用户输入的线段物理长度（cm）。</summary>
        public double LengthCm
        {
            // Converts the control's decimal value to double. The value stays within 0.1 to 50.
            get { return (double)_numLengthCm.Value; }
        }

        public float LineWeightPt
        {
            get { return (float)_numWeightPt.Value; }
        }

        public int LineColorOleRgb
        {
            get { return _lineColorOleRgb; }
        }

        public string ScaleLabelText
        {
            get
            {
                string t = _txtScaleLabel.Text;
                // Blank or whitespace-only input falls back to "5μm". Other input is trimmed, so "
                // 10 nm " becomes "10 nm".
                return string.IsNullOrWhiteSpace(t) ? "5μm" : t.Trim();
            }
        }

        /// <summary>
        /// Turns an OLE colour into "RGB(r,g,b)" text for the hint label. OLE values store red in
        /// the low byte, so 255 is shown as RGB(255,0,0). An empty string is returned if the
        /// conversion throws.
        /// </summary>
        private static string FormatColorHint(int oleRgb)
        {
            try
            {
                Color c = ColorTranslator.FromOle(oleRgb);
                return string.Format(System.Globalization.CultureInfo.CurrentCulture, "RGB({0},{1},{2})", c.R, c.G, c.B);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
