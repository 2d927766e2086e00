/*
 * A modal WinForms dialog that edits inset-figure settings: anchor, edge margin, size ratio,
 * decoration line weight, dash style and colour, and whether to draw the dashed selection box. The
 * constructor builds every control from one style snapshot, taken from the stored default in
 * Create mode or from the caller's options otherwise, and clamps each value into its control's
 * range. The chosen colour lives in a field that both the colour button and the OK handler use.
 * Pressing OK packs the controls into a new UserOptions and closes with DialogResult.OK. In
 * SelectedGroupStyle mode the layout controls are disabled and a save-as-default checkbox appears.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 图中图选项：支持“新建 / 默认样式 / 已选图中图组更新”三种模式。
    /// </summary>
    internal sealed class InsetFigureOptionsForm : Form
    {
        /// <summary>
        /// Starts as a fresh default instance and is replaced only by the OK handler, so after
        /// Cancel it still holds those defaults.
        /// </summary>
        public InsetFigureUserOptions UserOptions { get; private set; } = new InsetFigureUserOptions();

        /// <summary>
        /// Set only through the save-as-default checkbox, which is shown only in SelectedGroupStyle
        /// mode; it stays false in the other modes.
        /// </summary>
        public bool SaveAlsoAsDefault { get; private set; }

        public InsetFigureOptionsForm()
            : this(InsetFigureOptionsFormMode.Create, null)
        {
        }

        public InsetFigureOptionsForm(InsetFigureOptionsFormMode mode, InsetFigureUserOptions? initial)
        {
            // Create mode always starts from the stored default style. Other modes use the
            // caller's options, or, when those are null, the stored default passed through
            // FromSnapshot and ToStyleSnapshot.
            InsetFigureStyleSnapshot st = mode == InsetFigureOptionsFormMode.Create
                ? InsetFigureStyleStore.LoadOrDefault()
                : (initial ?? InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault()))
                  .ToStyleSnapshot();
            if (mode != InsetFigureOptionsFormMode.Create && initial != null)
            {
                st = initial.ToStyleSnapshot();
            }

            // The title label built further down copies this caption.
            Text = mode switch
            {
                InsetFigureOptionsFormMode.DefaultStyle => "图中图 — 默认样式",
                InsetFigureOptionsFormMode.SelectedGroupStyle => "图中图 — 装饰样式",
                _ => "图中图 — 位置与比例",
            };

            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = false;
            bool isNew = mode == InsetFigureOptionsFormMode.Create;
            // Create mode is 100 pixels taller (640 against 540), which gives room for its
            // four-paragraph hint.
            ClientSize = new System.Drawing.Size(560, isNew ? 640 : 540);
            MinimumSize = new System.Drawing.Size(560, isNew ? 640 : 540);
            Padding = new Padding(20);
            BackColor = UiTheme.FormBack;

            _anchor = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 240
            };
            _anchor.Items.AddRange(new object[] { "右上", "左上", "右下", "左下", "中央偏悬浮" });
            // Clamps the enum's integer value to 0–4, one index per item above. The OK handler
            // casts SelectedIndex back to InsetFigureAnchor, so item order must match the enum
            // order.
            _anchor.SelectedIndex = Math.Max(0, Math.Min(4, (int)st.DefaultAnchor));

            // NumericUpDown throws if Value lies outside Minimum..Maximum, so the stored margin is
            // clamped first; for example, 60 pt becomes 48 and 1 pt becomes 2.
            decimal m = (decimal)(double)st.DefaultMarginPt;
            if (m < 2m) m = 2m;
            if (m > 48m) m = 48m;
            _margin = new NumericUpDown
            {
                Minimum = 2m,
                Maximum = 48m,
                Value = m,
                Width = 80
            };

            // The ratio is stored as a fraction but edited as a whole percentage: 0.25 shows as
            // 25. The result is clamped to 10–50 before it is assigned.
            decimal ratioIni = (decimal)(double)(st.DefaultInsetSizeRatio * 100f);
            if (ratioIni < 10m) ratioIni = 10m;
            if (ratioIni > 50m) ratioIni = 50m;
            _sizeRatio = new NumericUpDown
            {
                Minimum = 10m,
                Maximum = 50m,
                DecimalPlaces = 0,
                Increment = 1m,
                Value = ratioIni,
                Width = 80
            };

            // The line weight is clamped to 0.25–12 pt, the same range as the control below. It
            // uses two decimals and quarter-point steps.
            decimal lineW = (decimal)(double)st.LineWeightPt;
            if (lineW < 0.25m) lineW = 0.25m;
            if (lineW > 12m) lineW = 12m;
            _lineWt = new NumericUpDown
            {
                Minimum = 0.25m,
                Maximum = 12m,
                DecimalPlaces = 2,
                Increment = 0.25m,
                Value = lineW,
                Width = 80
            };

            _dashStyle = new MsoLineDashStyleComboBox();
            _dashStyle.SelectMsoValue(st.MsoLineDashStyle);
            // The colour is kept as an OLE RGB integer in a field rather than in a control. It
            // changes only through the colour picker and is read back by the OK handler.
            _lineColorOleRgb = st.LineColorOleRgb;

            _btnLineColor = new Button
            {
                Text = "选择颜色…",
                AutoSize = true,
                Margin = new Padding(0, 0, 8, 0)
            };

            _lblLineColorHint = new Label
            {
                Text = FormatColorHint(_lineColorOleRgb),
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 6, 0, 0)
            };
            // Field and hint label change only when the picker returns OK. Cancelling the picker
            // keeps the previous colour.
            _btnLineColor.Click += (_, _) =>
            {
                if (TryPickColor(_lineColorOleRgb, out int newOle))
                {
                    _lineColorOleRgb = newOle;
                    _lblLineColorHint.Text = FormatColorHint(newOle);
                }
            };

            var colorRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            colorRow.Controls.Add(_btnLineColor);
            colorRow.Controls.Add(_lblLineColorHint);

            // The box is checked when the snapshot does not omit the dashed box; the OK handler
            // turns the checked state back into DrawDashedBox.
            _drawDashedBox = new CheckBox
            {
                Text = "绘制选区虚线框(局放模式)",
                AutoSize = true,
                Checked = !st.OmitDashedBox
            };
            bool groupMode = mode == InsetFigureOptionsFormMode.SelectedGroupStyle;
            // Disabled controls keep their initial values, and the OK handler still reads them, so
            // group mode sends back the anchor, margin, ratio and box flag unchanged.
            if (groupMode)
            {
                _anchor.Enabled = false;
                _margin.Enabled = false;
                _sizeRatio.Enabled = false;
                _drawDashedBox.Enabled = false;
            }

            var saveAlsoDefault = new CheckBox
            {
                Text = "同时存为新建默认",
                AutoSize = true,
                Visible = groupMode
            };
            // Reset explicitly, then kept in sync with the checkbox on every change, so the
            // property matches the box when the dialog closes.
            SaveAlsoAsDefault = false;
            saveAlsoDefault.CheckedChanged += (_, _) => SaveAlsoAsDefault = saveAlsoDefault.Checked;

            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Padding = new Padding(0)
            };
            int row = 0;
            // Adds one grid row: a label in column 0 and the control in column 1. It then advances
            // the shared row counter that the later manual rows and the RowStyles loop depend on.
            void rowFor(string label, Control c)
            {
                root.Controls.Add(new Label
                {
                    Text = label,
                    AutoSize = true,
                    Anchor = AnchorStyles.Top | AnchorStyles.Left,
                    Margin = new Padding(0, 4, 8, 4),
                    ForeColor = UiTheme.TextPrimary
                }, 0, row);
                root.Controls.Add(c, 1, row);
                c.Margin = new Padding(0, 2, 0, 2);
                row++;
            }
            rowFor(string.Empty, _anchor);
            rowFor(string.Empty, _margin);
            rowFor(string.Empty, _sizeRatio);
            rowFor(string.Empty, _lineWt);
            rowFor(string.Empty, _dashStyle);
            rowFor(string.Empty, colorRow);
            // The checkbox row is added by hand rather than through rowFor, but it follows the
            // same two-column pattern and advances row the same way.
            root.Controls.Add(new Label { Text = string.Empty, AutoSize = true }, 0, row);
            root.Controls.Add(_drawDashedBox, 1, row);
            _drawDashedBox.Margin = new Padding(0, 2, 0, 2);
            row++;
            if (groupMode)
            {
                root.Controls.Add(new Label { Text = string.Empty, AutoSize = true }, 0, row);
                root.Controls.Add(saveAlsoDefault, 1, row);
                saveAlsoDefault.Margin = new Padding(0, 2, 0, 2);
                row++;
            }
            // Adds one AutoSize RowStyle for each row actually added, so the count is one higher
            // in group mode.
            for (int r = 0; r < row; r++)
            {
                root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            }

            var hint = new Label
            {
                Text = mode switch
                {
                    InsetFigureOptionsFormMode.DefaultStyle =>
                        "编辑新建图中图时的默认锚点、边距、比例与装饰线型；下次点「局部放大/外图嵌入」时预填。",
                    InsetFigureOptionsFormMode.SelectedGroupStyle =>
                        "仅更新选中图中图组的装饰线宽、线型与颜色（虚线框、引线、内嵌图边框）。锚点/比例需重新创建或后续版本支持。",
                    _ =>
                        "模式1（局部放大）：先选中主位图，再选包围放大区的矩形(置于主图上方)。装饰线宽/线型/颜色同时作用于虚线框、连接线与内嵌图边框。\n" +
                    "模式2（外图嵌入）：Ctrl 同时选两张位图(建议先点主图、再点要嵌入的副图)；不绘制虚线框与引线。\n" +
                        "若副图有本插件「快速标尺」，内嵌图会复制可编辑的线+字并关联嵌图(原副图与标尺仍保留在页上)。\n" +
                    "内嵌位图将不参与本插件的自动角标与「图片排列」。",
                },
                AutoSize = true,
                MaximumSize = new Size(500, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 10)
            };
            var title = new Label
            {
                Text = this.Text,
                AutoSize = true,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 13f, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Margin = new Padding(0, 0, 0, 6)
            };

            // With DialogResult None the button does not close the form on its own, so the Click
            // handler can build UserOptions before setting OK itself.
            var ok = new Button
            {
                Text = "确定",
                DialogResult = DialogResult.None,
                Width = 112,
                Height = 34
            };
            var cancel = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Width = 112,
                Height = 34
            };
            // Builds a new options object from the controls' current values; disabled controls
            // also contribute.
            ok.Click += (_, _) =>
            {
                // Turns the percentage back into a fraction and then clamps it to 0.12–0.55. A
                // spinner value of 10 gives 0.10, which becomes 0.12; 30 gives 0.30 unchanged.
                float ratio = (float)((double)_sizeRatio.Value / 100d);
                UserOptions = new InsetFigureUserOptions
                {
                    Anchor = (InsetFigureAnchor)_anchor.SelectedIndex,
                    EdgeMarginPt = (float)_margin.Value,
                    InsetToMainShortEdgeRatio = Math.Max(0.12f, Math.Min(0.55f, ratio)),
                    DecorLineWeightPt = (float)_lineWt.Value,
                    DecorDashStyle = _dashStyle.SelectedMsoValue,
                    DecorLineColorOleRgb = _lineColorOleRgb,
                    DrawDashedBox = _drawDashedBox.Checked
                };
                DialogResult = DialogResult.OK;
                Close();
            };

            var bar = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(0, 14, 0, 0)
            };
            bar.Controls.Add(ok);
            bar.Controls.Add(cancel);

            // Fills the client area with a vertical, scrollable stack of title, hint, grid and
            // buttons, so content taller than the fixed dialog can still be reached.
            var body = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(4)
            };
            body.Controls.Add(title);
            body.Controls.Add(hint);
            body.Controls.Add(root);
            body.Controls.Add(bar);
            Controls.Add(body);
            // Enter triggers the OK handler and Esc triggers Cancel, which closes with
            // DialogResult.Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            // Theme styling runs after every control exists and has been added. The group checkbox
            // is styled only in the mode that shows it.
            UiTheme.ApplyFormChrome(this);
            UiTheme.StyleComboBox(_anchor);
            UiTheme.StyleNumericUpDown(_margin);
            UiTheme.StyleNumericUpDown(_sizeRatio);
            UiTheme.StyleNumericUpDown(_lineWt);
            UiTheme.StyleComboBox(_dashStyle);
            UiTheme.StyleSecondaryButton(_btnLineColor);
            UiTheme.StyleCheckBox(_drawDashedBox);
            if (groupMode)
            {
                UiTheme.StyleCheckBox(saveAlsoDefault);
            }
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
        }

        private readonly ComboBox _anchor;
        private readonly NumericUpDown _margin;
        private readonly NumericUpDown _sizeRatio;
        private readonly NumericUpDown _lineWt;
        private readonly MsoLineDashStyleComboBox _dashStyle;
        private readonly Button _btnLineColor;
        private readonly Label _lblLineColorHint;
        /// <summary>
        /// Not readonly, because the colour button handler replaces it after construction.
        /// </summary>
        private int _lineColorOleRgb;
        private readonly CheckBox _drawDashedBox;

        /// <summary>
        /// Seeds the dialog with the current colour, falling back to white if the OLE value cannot
        /// be converted. It returns false on cancel, leaving newOle equal to the input; otherwise
        /// it converts the picked colour back to an OLE integer.
        /// </summary>
        private bool TryPickColor(int currentOle, out int newOle)
        {
            newOle = currentOle;
            using var dlg = new ColorDialog();
            try
            {
                dlg.Color = System.Drawing.ColorTranslator.FromOle(currentOle);
            }
            catch
            {
                dlg.Color = Color.White;
            }
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }
            newOle = System.Drawing.ColorTranslator.ToOle(dlg.Color);
            return true;
        }

        /// <summary>
        /// Produces the "RGB(r,g,b)" text for the hint label, or an empty string if the OLE value
        /// cannot be converted to a Color.
        /// </summary>
        private static string FormatColorHint(int oleRgb)
        {
            try
            {
                var c = System.Drawing.ColorTranslator.FromOle(oleRgb);
                return string.Format(CultureInfo.CurrentCulture, "RGB({0},{1},{2})", c.R, c.G, c.B);
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
