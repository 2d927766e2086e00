/*
 * Dialog for the settings of numbered step badges: start number, diameter in millimetres, corner
 * and fill colour. It starts from a normalized clone of the given options, so the caller's object
 * is never touched. On Add it builds a fresh options object, normalizes it and closes with OK. The
 * fill colour is held as an OLE RGB value and converted both for the colour picker and for the
 * button's own preview colours.
 */
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.UI;

namespace EVNERIA.Services
{
    /// <summary>步骤编号徽章参数。</summary>
    internal sealed class SchematicStepBadgeForm : Form
    {
        /// <summary>
        /// Stays null unless Add is clicked, so a cancelled dialog leaves it unset.
        /// </summary>
        public SchematicStepBadgeOptions ConfirmedOptions { get; private set; }

        private readonly NumericUpDown _numStart;
        private readonly NumericUpDown _numDiameter;
        private readonly ComboBox _cbCorner;
        private readonly Button _btnColor;
        private int _fillOle;

        public SchematicStepBadgeForm(SchematicStepBadgeOptions initial)
        {
            // A null argument falls back to defaults. Normalize runs before the values are loaded
            // into the controls.
            var cur = (initial ?? new SchematicStepBadgeOptions()).Clone();
            cur.Normalize();
            _fillOle = cur.FillOleRgb;

            Text = "FireLorvara · 步骤编号";
            MinimumSize = new Size(400, 320);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_callout");
            UiTheme.ConfigureStandardDialog(this, true);

            _numStart = new NumericUpDown { Minimum = 0, Maximum = 999, Value = cur.StartNumber, Width = 110 };
            // Diameter runs from 4 to 30 mm in 0.5 steps.
            _numDiameter = new NumericUpDown { Minimum = 4, Maximum = 30, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)cur.DiameterMm, Width = 110 };
            _cbCorner = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            // Item order matches Corner 0 to 3 as the service places the badge.
            _cbCorner.Items.AddRange(new object[] { "左上", "右上", "左下", "右下" });
            _cbCorner.SelectedIndex = cur.Corner;
            _btnColor = new Button { Text = "填充色…", Width = 110, Height = 30 };
            RefreshColorBtn();
            _btnColor.Click += (_, _) =>
            {
                // The colour dialog is disposed when the lambda ends. A cancelled dialog leaves
                // _fillOle unchanged.
                using var dlg = new ColorDialog { Color = SchematicAssetHueRecolorService.ColorFromOle(_fillOle) };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _fillOle = SchematicAssetHueRecolorService.ColorToOle(dlg.Color);
                    RefreshColorBtn();
                }
            };

            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "起始编号", _numStart);
            UiTheme.AddFormGridRow(grid, "直径 mm", _numDiameter);
            UiTheme.AddFormGridRow(grid, "位置", _cbCorner);
            UiTheme.AddFormGridRow(grid, "填充色", _btnColor);
            var card = UiTheme.CreateModernCard(true);
            card.Controls.Add(grid);

            var ok = new Button { Text = "添加", Width = 100, Height = 36 };
            var cancel = new Button { Text = "取消", Width = 88, Height = 36, DialogResult = DialogResult.Cancel };
            ok.Click += (_, _) =>
            {
                // A new object is built from the controls rather than reusing the clone, and it is
                // normalized again before being handed back.
                ConfirmedOptions = new SchematicStepBadgeOptions
                {
                    StartNumber = (int)_numStart.Value,
                    DiameterMm = (float)_numDiameter.Value,
                    Corner = _cbCorner.SelectedIndex,
                    FillOleRgb = _fillOle,
                };
                ConfirmedOptions.Normalize();
                DialogResult = DialogResult.OK;
                Close();
            };

            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("步骤编号", "按选中顺序在每个对象角上添加编号圆标。"));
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
            // Integer luma with weights 0.299, 0.587 and 0.114. Pure blue gives 28, so the text is
            // white, while yellow (255,255,0) gives 225, so the text is black.
            var lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
            _btnColor.ForeColor = lum < 140 ? Color.White : Color.Black;
        }
    }
}
