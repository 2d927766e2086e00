using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>太极图参数对话框；确定后 ConfirmedOptions 为新参数，取消时为 null。</summary>
    internal sealed class TaijiOptionsForm : Form
    {
        private readonly NumericUpDown _numRadius;
        private readonly NumericUpDown _numEye;
        private readonly NumericUpDown _numRotation;
        private readonly NumericUpDown _numLineWidth;
        private readonly CheckBox _chkFlip;
        private readonly CheckBox _chkGroup;
        private readonly Button _btnYang;
        private readonly Button _btnYin;
        private readonly Button _btnLine;

        public TaijiOptions ConfirmedOptions { get; private set; }

        public TaijiOptionsForm(TaijiOptions initial)
        {
            var o = (initial ?? new TaijiOptions()).Clone();
            o.Normalize();

            Text = "FireLorvara · 太极图";
            UiTheme.ConfigureStandardDialog(this);

            _numRadius = CreateNud(20, 280, 1, o.RadiusPt);
            _numEye = CreateNud(8, 40, 1, o.EyeSizePercent);
            _numRotation = CreateNud(-360, 360, 1, o.RotationDeg);
            _numLineWidth = CreateNud(0, 8, 0.25m, o.LineWidthPt);
            _chkFlip = new CheckBox { Text = "水平翻转", AutoSize = true, Checked = o.FlipHorizontal };
            _chkGroup = new CheckBox { Text = "生成后组合", AutoSize = true, Checked = o.GroupResult };
            _btnYang = CreateColorButton(o.YangOleRgb);
            _btnYin = CreateColorButton(o.YinOleRgb);
            _btnLine = CreateColorButton(o.LineOleRgb);

            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "半径（磅）", _numRadius);
            UiTheme.AddFormGridRow(grid, "鱼眼直径 %", _numEye);
            UiTheme.AddFormGridRow(grid, "旋转 °", _numRotation);
            UiTheme.AddFormGridRow(grid, "阳色", _btnYang);
            UiTheme.AddFormGridRow(grid, "阴色", _btnYin);
            UiTheme.AddFormGridRow(grid, "描边宽（磅）", _numLineWidth);
            UiTheme.AddFormGridRow(grid, "描边色", _btnLine);

            var card = UiTheme.CreateModernCard(true);
            var stack = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Top };
            stack.Controls.Add(UiTheme.CreateSectionTitle("太极参数"));
            stack.Controls.Add(grid);
            stack.Controls.Add(_chkFlip);
            stack.Controls.Add(_chkGroup);
            card.Controls.Add(stack);

            var btnOk = new Button { Text = "生成" };
            var btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            btnOk.Click += (_, __) =>
            {
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
            };
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("太极图", "在当前幻灯片中央生成阴阳鱼太极图。"));
            root.Controls.Add(card);
            root.Controls.Add(UiTheme.CreateDialogButtonBar(btnOk, btnCancel));
            Controls.Add(root);
        }

        private TaijiOptions ReadOptions()
        {
            var o = new TaijiOptions
            {
                RadiusPt = (float)_numRadius.Value,
                EyeSizePercent = (float)_numEye.Value,
                RotationDeg = (float)_numRotation.Value,
                FlipHorizontal = _chkFlip.Checked,
                YangOleRgb = ColorTranslator.ToOle(_btnYang.BackColor),
                YinOleRgb = ColorTranslator.ToOle(_btnYin.BackColor),
                LineWidthPt = (float)_numLineWidth.Value,
                LineOleRgb = ColorTranslator.ToOle(_btnLine.BackColor),
                GroupResult = _chkGroup.Checked
            };
            o.Normalize();
            return o;
        }

        private static NumericUpDown CreateNud(decimal min, decimal max, decimal step, float value)
        {
            var n = new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = step,
                DecimalPlaces = step < 1 ? 2 : 0,
                Width = 120,
                Value = Math.Max(min, Math.Min(max, (decimal)value))
            };
            UiTheme.StyleNumericUpDown(n);
            return n;
        }

        private Button CreateColorButton(int oleRgb)
        {
            var b = new Button { Width = 120, FlatStyle = FlatStyle.Flat, BackColor = ColorTranslator.FromOle(oleRgb & 0xFFFFFF) };
            b.Click += (_, __) =>
            {
                using (var dlg = new ColorDialog { Color = b.BackColor })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        b.BackColor = dlg.Color;
                }
            };
            return b;
        }
    }
}
