/*
 * Shows a fixed-layout dialog for editing module-card options, with no preview. The constructor
 * copies and normalizes the incoming options and fills the controls from them. The colour button
 * is the only interactive handler before confirmation: it updates _fillOle and the button's
 * colours. Clicking insert builds a new options object from every control, normalizes it, stores
 * it in ConfirmedOptions and closes with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>模块框 / 流程卡片插图参数。</summary>
    internal sealed class SchematicModuleFrameForm : Form
    {
        /// <summary>
        /// Null until insert is clicked, and set before DialogResult becomes OK.
        /// </summary>
        public SchematicModuleFrameOptions ConfirmedOptions { get; private set; }

        private readonly NumericUpDown _numCount;
        private readonly ComboBox _cbLayout;
        private readonly NumericUpDown _numCols;
        private readonly NumericUpDown _numW;
        private readonly NumericUpDown _numH;
        private readonly NumericUpDown _numGap;
        private readonly TextBox _txtPrefix;
        private readonly CheckBox _chkNumbered;
        private readonly CheckBox _chkGroup;
        private readonly Button _btnColor;
        /// <summary>
        /// The chosen base fill colour as an OLE RGB integer, read only when the options are built.
        /// </summary>
        private int _fillOle;

        public SchematicModuleFrameForm(SchematicModuleFrameOptions initial)
        {
            // Cloning keeps the caller's object unchanged. Normalize runs before the values are
            // copied into the controls.
            var cur = initial ?? new SchematicModuleFrameOptions();
            cur = cur.Clone();
            cur.Normalize();
            _fillOle = cur.BaseFillOleRgb;

            Text = "FireLorvara · 模块框";
            MinimumSize = new Size(440, 420);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_callout");
            UiTheme.ConfigureStandardDialog(this, true);

            // These values come straight from the normalized options, with no clamping like the
            // loop-arrow form's helper.
            _numCount = new NumericUpDown { Minimum = 1, Maximum = 24, Value = cur.Count, Width = 110 };
            _cbLayout = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            _cbLayout.Items.AddRange(new object[] { "横排", "竖排", "网格" });
            // The combo index and the layout enum are cast both ways, so item i stands for enum
            // value i. The three items keep that order.
            _cbLayout.SelectedIndex = (int)cur.Layout;
            _numCols = new NumericUpDown { Minimum = 1, Maximum = 8, Value = cur.Columns, Width = 110 };
            _numW = new NumericUpDown { Minimum = 12, Maximum = 120, DecimalPlaces = 1, Increment = 1, Value = (decimal)cur.CardWidthMm, Width = 110 };
            _numH = new NumericUpDown { Minimum = 10, Maximum = 90, DecimalPlaces = 1, Increment = 1, Value = (decimal)cur.CardHeightMm, Width = 110 };
            _numGap = new NumericUpDown { Minimum = 0, Maximum = 30, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)cur.GapMm, Width = 110 };
            _txtPrefix = new TextBox { Text = cur.TitlePrefix, Width = 200, MaxLength = 20 };
            _chkNumbered = new CheckBox { Text = "标题带序号", AutoSize = true, Checked = cur.NumberedTitles };
            _chkGroup = new CheckBox { Text = "插入后组合", AutoSize = true, Checked = cur.GroupAll };
            _btnColor = new Button { Text = "基色…", Width = 110, Height = 30 };
            RefreshColorBtn();
            // There is no preview here, so OK in the colour dialog only updates the stored colour
            // and the button's look.
            _btnColor.Click += (_, _) =>
            {
                using var dlg = new ColorDialog { Color = SchematicAssetHueRecolorService.ColorFromOle(_fillOle) };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _fillOle = SchematicAssetHueRecolorService.ColorToOle(dlg.Color);
                    RefreshColorBtn();
                }
            };

            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "数量", _numCount);
            UiTheme.AddFormGridRow(grid, "布局", _cbLayout);
            UiTheme.AddFormGridRow(grid, "网格列数", _numCols);
            UiTheme.AddFormGridRow(grid, "宽 mm", _numW);
            UiTheme.AddFormGridRow(grid, "高 mm", _numH);
            UiTheme.AddFormGridRow(grid, "间距 mm", _numGap);
            UiTheme.AddFormGridRow(grid, "标题前缀", _txtPrefix);
            UiTheme.AddFormGridRow(grid, "填充基色", _btnColor);

            var card = UiTheme.CreateModernCard(true);
            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top,
            };
            stack.Controls.Add(UiTheme.CreateSectionTitle("流程卡片"));
            stack.Controls.Add(grid);
            stack.Controls.Add(_chkNumbered);
            stack.Controls.Add(_chkGroup);
            stack.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(380, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = "在幻灯片中央生成等距圆角模块框；多张卡片会按色相错开，便于区分步骤。",
            });
            card.Controls.Add(stack);

            var ok = new Button { Text = "插入", Width = 100, Height = 36 };
            var cancel = new Button { Text = "取消", Width = 88, Height = 36, DialogResult = DialogResult.Cancel };

            ok.Click += (_, _) =>
            {
                // The object is built fresh rather than from the cloned input, so any option
                // without a control here takes the new object's defaults.
                ConfirmedOptions = new SchematicModuleFrameOptions
                {
                    Count = (int)_numCount.Value,
                    Layout = (SchematicModuleFrameLayout)_cbLayout.SelectedIndex,
                    Columns = (int)_numCols.Value,
                    CardWidthMm = (float)_numW.Value,
                    CardHeightMm = (float)_numH.Value,
                    GapMm = (float)_numGap.Value,
                    TitlePrefix = _txtPrefix.Text,
                    NumberedTitles = _chkNumbered.Checked,
                    GroupAll = _chkGroup.Checked,
                    BaseFillOleRgb = _fillOle,
                };
                // Normalizing after construction means callers get values corrected the same way
                // as on the way in.
                ConfirmedOptions.Normalize();
                DialogResult = DialogResult.OK;
                Close();
            };

            // One column holding the header, the parameter card and the button bar, top to bottom
            // in order of adding.
            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
            };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("模块框 / 流程卡片", "圆角卡片组 + 等距对齐，适合机理/流程示意。"));
            root.Controls.Add(card);
            root.Controls.Add(UiTheme.CreateDialogButtonBar(ok, cancel));
            Controls.Add(root);

            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void RefreshColorBtn()
        {
            var c = SchematicAssetHueRecolorService.ColorFromOle(_fillOle);
            _btnColor.BackColor = c;
            // Integer luma with 299/587/114 weights. A value under 140 selects white text; for
            // example, dark blue (0,0,200) gives 22.
            var lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
            _btnColor.ForeColor = lum < 140 ? Color.White : Color.Black;
        }
    }
}
