/*
 * Dialog that collects the radius, sweep angle, line weight and colour of an arc-line flow arrow.
 * Initial options are cloned and normalized before they seed the controls. The colour lives in an
 * OLE int field updated by the colour picker. Insert builds new options from the controls,
 * normalizes them, exposes them as ConfirmedOptions and closes with OK; cancelling leaves
 * ConfirmedOptions null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>圆弧线框流程箭头参数。</summary>
    internal sealed class SchematicArcLineArrowForm : Form
    {
        /// <summary>
        /// Null unless Insert was clicked.
        /// </summary>
        public SchematicArcLineArrowOptions ConfirmedOptions { get; private set; }

        private readonly NumericUpDown _numRadius;
        private readonly NumericUpDown _numSweep;
        private readonly NumericUpDown _numWeight;
        private readonly Button _btnColor;
        private int _lineOle;

        public SchematicArcLineArrowForm(SchematicArcLineArrowOptions initial)
        {
            // Values below go straight into NumericUpDown.Value, which throws outside
            // Minimum/Maximum, so the normalized values must fall inside those control ranges.
            var cur = (initial ?? new SchematicArcLineArrowOptions()).Clone();
            cur.Normalize();
            _lineOle = cur.LineOleRgb;

            Text = "FireLorvara · 圆弧线箭头";
            MinimumSize = new Size(400, 320);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "ring_arrow");
            UiTheme.ConfigureStandardDialog(this, true);

            _numRadius = new NumericUpDown { Minimum = 1, Maximum = 20, DecimalPlaces = 1, Increment = 0.5m, Value = (decimal)cur.RadiusCm, Width = 110 };
            // Rounded to whole degrees because this control shows no decimal places.
            _numSweep = new NumericUpDown { Minimum = 30, Maximum = 270, Increment = 5, Value = (decimal)Math.Round(cur.SweepDeg), Width = 110 };
            _numWeight = new NumericUpDown { Minimum = 0.75m, Maximum = 12, DecimalPlaces = 2, Increment = 0.25m, Value = (decimal)cur.WeightPt, Width = 110 };
            _btnColor = new Button { Text = "线条色…", Width = 110, Height = 30 };
            RefreshColorBtn();
            _btnColor.Click += (_, _) =>
            {
                using var dlg = new ColorDialog { Color = SchematicAssetHueRecolorService.ColorFromOle(_lineOle) };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // Stored as an OLE int, matching LineOleRgb.
                    _lineOle = SchematicAssetHueRecolorService.ColorToOle(dlg.Color);
                    RefreshColorBtn();
                }
            };

            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "AC 半径 cm", _numRadius);
            UiTheme.AddFormGridRow(grid, "扫角 °", _numSweep);
            UiTheme.AddFormGridRow(grid, "线宽 pt", _numWeight);
            UiTheme.AddFormGridRow(grid, "线条色", _btnColor);
            var card = UiTheme.CreateModernCard(true);
            card.Controls.Add(grid);

            var ok = new Button { Text = "插入", Width = 100, Height = 36 };
            var cancel = new Button { Text = "取消", Width = 88, Height = 36, DialogResult = DialogResult.Cancel };
            // Insert has no DialogResult of its own; this handler sets it and closes.
            ok.Click += (_, _) =>
            {
                // Built fresh rather than from the clone, so any property not set here takes its
                // default.
                ConfirmedOptions = new SchematicArcLineArrowOptions
                {
                    RadiusCm = (float)_numRadius.Value,
                    SweepDeg = (float)_numSweep.Value,
                    WeightPt = (float)_numWeight.Value,
                    LineOleRgb = _lineOle,
                };
                ConfirmedOptions.Normalize();
                DialogResult = DialogResult.OK;
                Close();
            };

            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            root.Controls.Add(UiTheme.CreateTextDialogHeader("圆弧线箭头", "A→半圆→AC→半圆→B 的圆弧线框流程连线。"));
            root.Controls.Add(card);
            root.Controls.Add(UiTheme.CreateDialogButtonBar(ok, cancel));
            Controls.Add(root);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void RefreshColorBtn()
        {
            var c = SchematicAssetHueRecolorService.ColorFromOle(_lineOle);
            _btnColor.BackColor = c;
            // Integer luminance with 0.299/0.587/0.114 weights: pure red gives 76, so white text;
            // yellow gives 225, so black text.
            var lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
            _btnColor.ForeColor = lum < 140 ? Color.White : Color.Black;
        }
    }
}
