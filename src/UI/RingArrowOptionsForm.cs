/*
 * Shows a dialog that edits ring-arrow options, draws a live preview of them, and hands back a new
 * options object when the user confirms. The constructor seeds every editor from the normalized
 * initial options, clamping each value into its editor's range. Most editor changes go through the
 * local Refresh handler, which enables or disables dependent controls and then asks
 * SchedulePreview for a redraw. DrawPreview and the OK button both build their options through
 * ReadOptions, so the preview always shows the same values that OK would return. The preview is a
 * fixed 420×420 bitmap that the PictureBox scales to fit.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.ColorTools;
using EVNERIA.Services.ColorScheme;
using System.Collections.Generic;

namespace EVNERIA.UI
{
    /// <summary>
    /// 环形箭头参数对话框。
    /// </summary>
    internal sealed class RingArrowOptionsForm : Form
    {
        private readonly NumericUpDown _numDivisions, _numDiameter, _numHole, _numGap, _numRotation;
        private readonly NumericUpDown _numCornerR, _numSharp;
        private readonly ComboBox _cboTip;
        private readonly CheckBox _chkGroup, _chkUsePalette, _chkFlow, _chkThreeStop;
        private readonly PictureBox _preview;

        /// <summary>
        /// Stays null until the OK button is clicked; Cancel or closing the window leaves it null.
        /// </summary>
        public RingArrowOptions? ConfirmedOptions { get; private set; }

        /// <summary>
        /// Every control must exist before Refresh first runs, so the initial Refresh call and the
        /// Shown hook come last.
        /// </summary>
        public RingArrowOptionsForm(RingArrowOptions initial)
        {
            // —— 内联定义预览刷新逻辑 ——
            void Refresh(object? s, EventArgs q)
            {
                // An index of -1 or any unknown index falls back to Sharp, so the enable rules
                // below always see a valid style.
                var style = IndexToTipStyle(_cboTip.SelectedIndex);
                // Sharpness applies only to Sharp and Flat, and the corner radius only to Rounded;
                // SemiCircle disables both editors.
                bool arrowMode = style == RingArrowTipStyle.Sharp || style == RingArrowTipStyle.Flat;
                _numSharp.Enabled = arrowMode;
                _numCornerR.Enabled = style == RingArrowTipStyle.Rounded;
                // Three-stop is only editable while flow gradient is on, but its checked state is
                // kept either way and still reaches ReadOptions.
                _chkThreeStop.Enabled = _chkFlow.Checked;
                SchedulePreview();
            }

            // A null initial falls back to a default RingArrowOptions, and Normalize runs before
            // its values seed the editors.
            var o = (initial ?? new RingArrowOptions()).Clone();
            o.Normalize();

            Text = "FireLorvara · 环形箭头";
            MinimumSize = new Size(900, 620);
            ClientSize = new Size(960, 660);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");
            // The border style and maximize box are set after ConfigureStandardDialog, so these
            // values are the ones in effect, whatever that call assigns.
            UiTheme.ConfigureStandardDialog(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // —— 控件初始化 ——
            _numDivisions = CreateIntNud(2, 24, o.Divisions);
            // A step of 0.5 gives this editor one decimal place, and stored values outside 1–40
            // are clamped (for example 50 shows as 40) rather than thrown on.
            _numDiameter  = CreateDecNud(1m, 40m, 0.5m, (decimal)o.DiameterCm);
            _numHole      = CreateDecNud(5m, 85m, 1m, (decimal)o.CenterHolePct);
            _numGap       = CreateDecNud(0m, 80m, 1m, (decimal)o.GapWidthPt);
            _numRotation  = CreateDecNud(-180m, 180m, 1m, (decimal)o.RotationDeg);
            _numCornerR   = CreateDecNud(1m, 80m, 1m, (decimal)o.CornerRadiusPt);
            _numSharp     = CreateDecNud(10m, 100m, 5m, (decimal)o.TipSharpnessPct);

            _cboTip = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 160
            };
            // The item order must match TipStyleToIndex and IndexToTipStyle: 0 Sharp, 1 Flat, 2
            // Rounded, 3 SemiCircle.
            _cboTip.Items.AddRange(new object[] { "尖角", "平角", "圆钝", "半圆" });
            _cboTip.SelectedIndex = TipStyleToIndex(o.TipStyle);

            _chkGroup = new CheckBox { Text = "生成后组合", AutoSize = true, Checked = o.GroupResult };
            _chkUsePalette = new CheckBox { Text = "分段匹配配色系统色卡（收藏夹循环）", AutoSize = true, Checked = o.UseColorSchemePalette };
            _chkFlow = new CheckBox { Text = "流转渐变（教程风：每段渐变角随扇区转）", AutoSize = true, Checked = o.FlowGradient };
            _chkThreeStop = new CheckBox { Text = "三停渐变（暗→亮→暗）", AutoSize = true, Checked = o.ThreeStopGradient };

            // Zoom scales the fixed-size bitmap to fit, and the back color equals the bitmap's
            // clear color, so any letterbox margin blends in.
            _preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(250, 250, 252),
                Margin = new Padding(0),
                SizeMode = PictureBoxSizeMode.Zoom
            };

            // 参数变更自动刷新预览
            _numDivisions.ValueChanged += Refresh;
            // The group and three-stop boxes are not hooked here, because DrawPreview uses neither
            // of them.
            _numDiameter.ValueChanged += Refresh;
            _numHole.ValueChanged += Refresh;
            _numGap.ValueChanged += Refresh;
            _numRotation.ValueChanged += Refresh;
            _numCornerR.ValueChanged += Refresh;
            _numSharp.ValueChanged += Refresh;
            _cboTip.SelectedIndexChanged += Refresh;
            _chkUsePalette.CheckedChanged += Refresh;
            _chkFlow.CheckedChanged += Refresh;

            // —— 左侧参数表单 ——
            var grid = CreateFormGrid();
            AddFormRow(grid, "等分数量", _numDivisions);
            AddFormRow(grid, "外径 cm", _numDiameter);
            AddFormRow(grid, "中心空洞 %", _numHole);
            AddFormRow(grid, "间隙宽（磅）", _numGap);
            AddFormRow(grid, "旋转 °", _numRotation);
            AddFormRow(grid, "头尾造型", _cboTip);
            AddFormRow(grid, "尖锐程度 %", _numSharp);
            AddFormRow(grid, "圆钝半径（磅）", _numCornerR);

            var block = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                Padding = new Padding(4)
            };
            block.Controls.Add(UiTheme.CreateSectionTitle("几何参数"));
            block.Controls.Add(grid);
            block.Controls.Add(_chkUsePalette);
            block.Controls.Add(_chkFlow);
            block.Controls.Add(_chkThreeStop);
            block.Controls.Add(_chkGroup);
            block.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = "尖角/平角可调「尖锐程度」；圆钝可调半径；半圆为最钝。色卡取自「配色系统」收藏夹。间隙=0 时头尾相接。"
            });

            // The auto-scrolling panel lets the parameter column scroll when the window is too
            // short to show it all.
            var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0) };
            scroll.Controls.Add(block);

            var leftCard = UiTheme.CreateFillCard();
            leftCard.Margin = new Padding(0, 0, 8, 0);
            leftCard.Controls.Add(scroll);

            // —— 右侧预览区 ——
            var previewHost = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(4),
                AutoSize = false
            };
            previewHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            previewHost.Controls.Add(UiTheme.CreateSectionTitle("预览"), 0, 0);
            previewHost.Controls.Add(_preview, 0, 1);

            var rightCard = UiTheme.CreateFillCard();
            rightCard.Margin = new Padding(8, 0, 0, 0);
            rightCard.Controls.Add(previewHost);

            // —— 左右并排布局 ——
            var body = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            // The parameter column stays 420 px wide, and the preview column takes all remaining
            // width.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 420f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            body.Controls.Add(leftCard, 0, 0);
            body.Controls.Add(rightCard, 1, 0);

            // —— 底部按钮栏 ——
            var btnOk = new Button { Text = "生成", Width = 110, Height = 36 };
            // Cancel closes through its DialogResult alone, so ConfirmedOptions stays null.
            var btnCancel = new Button { Text = "取消", Width = 96, Height = 36, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            // OK has no DialogResult of its own: the options are read first, and only then does
            // setting DialogResult close the modal dialog.
            btnOk.Click += (_, _) =>
            {
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
            };

            // With right-to-left flow, the first-added Cancel sits at the far right and OK sits to
            // its left.
            var btnFlow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 8, 0, 0),
                WrapContents = false
            };
            btnFlow.Controls.Add(btnCancel);
            btnFlow.Controls.Add(btnOk);

            // —— 组装主窗口 ——
            var layout = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            // The header and the button bar take their natural height, and the body row fills the
            // rest.
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(UiTheme.CreateTextDialogHeader("环形箭头", "等分弯箭头 + 可选教程式流转渐变。下拉「好看箭头」还可生成环绕箭头 / 单线弯箭头。"), 0, 0);
            layout.Controls.Add(body, 0, 1);
            layout.Controls.Add(btnFlow, 0, 2);
            Controls.Add(layout);

            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            UiTheme.StyleNumericUpDown(_numDivisions);
            UiTheme.StyleNumericUpDown(_numDiameter);
            UiTheme.StyleNumericUpDown(_numHole);
            UiTheme.StyleNumericUpDown(_numGap);
            UiTheme.StyleNumericUpDown(_numRotation);
            UiTheme.StyleNumericUpDown(_numCornerR);
            UiTheme.StyleNumericUpDown(_numSharp);
            UiTheme.StyleComboBox(_cboTip);
            UiTheme.StyleCheckBox(_chkGroup);
            UiTheme.StyleCheckBox(_chkUsePalette);
            UiTheme.StyleCheckBox(_chkFlow);
            UiTheme.StyleCheckBox(_chkThreeStop);

            // —— 首次显示的处理 ——
            Refresh(null, EventArgs.Empty);
            // The window is placed 36 px in from the working area's right edge and centered
            // vertically, but no closer than 20 px to the left or 40 px to the top. For a 960×700
            // window on a 1920×1040 area at top 0, this gives Left 924 and Top 170. Any exception
            // leaves the default position.
            Shown += (_, _) =>
            {
                try
                {
                    Rectangle wa = Screen.FromControl(this).WorkingArea;
                    Left = Math.Max(20, wa.Right - Width - 36);
                    Top = Math.Max(40, wa.Top + Math.Max(0, (wa.Height - Height) / 2));
                }
                catch { }
                // The first draw is posted to run after the Shown handler returns, and it calls
                // DrawPreview directly, bypassing the 40 px width check.
                BeginInvoke(new Action(DrawPreview));
            };
            ResizeEnd += (_, _) => DrawPreview();
            // Both this hook and ResizeEnd redraw, so a drag-resize repaints while dragging and
            // once more at the end.
            _preview.SizeChanged += (_, _) => SchedulePreview();
        }

        /// <summary>
        /// Draws synchronously rather than queuing; it does nothing until the preview has a handle
        /// and is at least 40 px wide.
        /// </summary>
        private void SchedulePreview()
        {
            if (!_preview.IsHandleCreated || _preview.ClientSize.Width < 40)
                return;
            DrawPreview();
        }

        /// <summary>读取当前控件组装 RingArrowOptions。</summary>
        private RingArrowOptions ReadOptions()
        {
            // Every read sets the same FillRgb constant, so the dialog never varies the base fill;
            // Normalize then runs on the assembled values.
            var o = new RingArrowOptions
            {
                Divisions = (int)_numDivisions.Value,
                DiameterCm = (float)_numDiameter.Value,
                CenterHolePct = (float)_numHole.Value,
                GapWidthPt = (float)_numGap.Value,
                RotationDeg = (float)_numRotation.Value,
                GroupResult = _chkGroup.Checked,
                TipStyle = IndexToTipStyle(_cboTip.SelectedIndex),
                CornerRadiusPt = (float)_numCornerR.Value,
                TipSharpnessPct = (float)_numSharp.Value,
                FlowGradient = _chkFlow.Checked,
                ThreeStopGradient = _chkThreeStop.Checked,
                UseColorSchemePalette = _chkUsePalette.Checked,
                FillRgb = 0x2B6CB0
            };
            o.Normalize();
            return o;
        }

        /// <summary>
        /// Sharp and any style not listed here map to index 0.
        /// </summary>
        private static int TipStyleToIndex(RingArrowTipStyle style)
        {
            switch (style)
            {
                case RingArrowTipStyle.Flat:
                    return 1;
                case RingArrowTipStyle.Rounded:
                    return 2;
                case RingArrowTipStyle.SemiCircle:
                    return 3;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Index -1 (no selection) and out-of-range indices map to Sharp.
        /// </summary>
        private static RingArrowTipStyle IndexToTipStyle(int index)
        {
            switch (index)
            {
                case 1:
                    return RingArrowTipStyle.Flat;
                case 2:
                    return RingArrowTipStyle.Rounded;
                case 3:
                    return RingArrowTipStyle.SemiCircle;
                default:
                    return RingArrowTipStyle.Sharp;
            }
        }

        /// <summary>在预览区绘制当前参数下的环形箭头示意图。</summary>
        private void DrawPreview()
        {
            if (_preview == null || !_preview.IsHandleCreated) return;
            // Goes through ReadOptions, so the preview uses the same normalized values that OK
            // would return.
            var o = ReadOptions();

            // The bitmap size is fixed regardless of the control's size; the PictureBox's Zoom
            // mode does the scaling.
            const int pw = 420, ph = 420;
            var bmp = new Bitmap(pw, ph);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(250, 250, 252));
                g.SmoothingMode = SmoothingMode.AntiAlias;

                float cx = pw / 2f, cy = ph / 2f;
                // The outer radius is 40% of the width, 168 px. A 50% hole gives rIn 84, mid
                // radius W 126 and band thickness Wdeg 84, with at least 2 enforced.
                float rOut = pw * 0.40f;
                float rIn = rOut * (o.CenterHolePct / 100f);
                float W = (rIn + rOut) * 0.5f;
                float Wdeg = Math.Max(2f, rOut - rIn);
                // The full circle is split evenly, for example 6 divisions give 60° slots.
                float slotDeg = 360f / o.Divisions;

                // Converts the gap to an angle as arc length over the mid radius (at least 6); a
                // gap of 10 at W 126 is about 4.55°. It is then capped at 55% of a slot (33° for 6
                // divisions) and split half to each end.
                float gapDeg = (float)(o.GapWidthPt / Math.Max(6.0, W) * 180 / Math.PI);
                gapDeg = Math.Min(Math.Max(0f, gapDeg), slotDeg * 0.55f);
                float gapHalf = gapDeg * 0.5f;

                float cornerR = o.ResolveRoundRadiusPt();
                // Rounded and semicircle ends shrink gapHalf so the cap bulges into the gap.
                // capDeg is half the band thickness as an angle, times 1.08, kept within 1° and
                // 32% of a slot; with the numbers above, 20.6° is capped to 19.2°. Rounded scales
                // it by cornerR / max(6, 0.22·Wdeg), limited to 0.55–1, while semicircle uses 1.
                // With a zero gap, gapHalf turns negative and the ends move past the slot
                // boundaries.
                if (o.TipStyle == RingArrowTipStyle.Rounded || o.TipStyle == RingArrowTipStyle.SemiCircle)
                {
                    float capDeg = (float)(Wdeg * 0.5 / Math.Max(6.0, W) * 180 / Math.PI);
                    capDeg = Math.Max(1f, Math.Min(capDeg * 1.08f, slotDeg * 0.32f));
                    float sh = o.TipStyle == RingArrowTipStyle.SemiCircle ? 1f : Math.Max(0.55f,
                        Math.Min(1f, cornerR / Math.Max(6f, Wdeg * 0.22f)));
                    gapHalf -= capDeg * sh * 0.5f;
                }

                // The tip angle depends on the adjusted gapHalf and is never below 0.5°.
                float tipDeg = Math.Max(0.5f, o.ResolveTipDeg(gapHalf));

                // The palette is null when the option is off, when there are no favorites, or when
                // loading fails, and each case falls back to FillRgb.
                var palette = o.UseColorSchemePalette ? TryPreviewPalette() : null;

                using var outline = new Pen(Color.FromArgb(50, 30, 80, 140), 1f);
                for (int i = 0; i < o.Divisions; i++)
                {
                    // Segment i spans its slot inset by gapHalf at both ends and shifted by the
                    // rotation; with rotation 0, 60° slots and gapHalf 2.27, segment 0 runs from
                    // 2.27° to 57.73°.
                    float leadAng = o.RotationDeg + i * slotDeg + gapHalf;
                    float trlAng = o.RotationDeg + (i + 1) * slotDeg - gapHalf;
                    // Segments shorter than max(2°, 2.5·tip + 1°) are skipped instead of being
                    // drawn as degenerate shapes.
                    if (trlAng - leadAng < Math.Max(2f, tipDeg * 2.5f + 1f))
                        continue;
                    var pts = RingArrowService.BuildChevronAnnulusPoints(
                        cx, cy, rIn, rOut, W, leadAng, trlAng, tipDeg, o.TipStyle, cornerR);
                    // Fewer than three points cannot form a polygon, so such results are skipped.
                    if (pts == null || pts.Count < 3) continue;

                    var pf = new PointF[pts.Count];
                    for (int k = 0; k < pts.Count; k++)
                        pf[k] = new PointF(pts[k].Item1, pts[k].Item2);

                    int rgb = o.FillRgb;
                    // Palette colors cycle per segment: 3 colors over 6 divisions give
                    // 0,1,2,0,1,2.
                    if (palette != null && palette.Count > 0)
                        rgb = palette[i % palette.Count];

                    // The int stores red in the low byte, green in the next and blue in the third,
                    // so the bytes are unpacked in that order.
                    using (var br = new SolidBrush(Color.FromArgb(rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF)))
                    {
                        g.FillPolygon(br, pf);
                        g.DrawPolygon(outline, pf);
                    }
                }
            }

            // The old bitmap is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            var old = _preview.Image;
            _preview.Image = bmp;
            old?.Dispose();
        }

        /// <summary>从收藏夹读取颜色色卡（十六进制→ OLE RGB）。为空时返回 null。</summary>
        private static IList<int>? TryPreviewPalette()
        {
            // Any exception, including one from a single malformed favorite during conversion,
            // discards the whole palette and returns null.
            try
            {
                var fav = ColorSchemeStore.LoadOrDefault()?.Favorites;
                if (fav == null || fav.Count == 0) return null;
                var list = new List<int>(fav.Count);
                foreach (string s in fav)
                    list.Add(ColorCore.HexToOle(s));
                return list;
            }
            catch { return null; }
        }

        /// <summary>
        /// The initializer sets Minimum and Maximum before Value, because NumericUpDown checks
        /// Value against the current range; the value is also clamped first so it cannot throw.
        /// </summary>
        private static NumericUpDown CreateIntNud(int min, int max, int value) => new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            DecimalPlaces = 0,
            Increment = 1,
            Value = Math.Max(min, Math.Min(max, value)),
            Width = 110
        };

        /// <summary>
        /// A step below 1 shows one decimal place, and any other step shows none.
        /// </summary>
        private static NumericUpDown CreateDecNud(decimal min, decimal max, decimal inc, decimal value) => new NumericUpDown
        {
            Minimum = min,
            Maximum = max,
            DecimalPlaces = inc < 1m ? 1 : 0,
            Increment = inc,
            Value = Math.Max(min, Math.Min(max, value)),
            Width = 110
        };

        /// <summary>
        /// The label column is fixed at 120 px, and the editor column takes the rest.
        /// </summary>
        private static TableLayoutPanel CreateFormGrid() => new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Top,
            Padding = new Padding(0, 4, 0, 4),
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Absolute, 120f),
                new ColumnStyle(SizeType.Percent, 100f)
            }
        };

        private static void AddFormRow(TableLayoutPanel grid, string label, Control editor)
        {
            // The post-increment returns the old count as the new row's index, so the first row
            // added is row 0.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 4)
            }, 0, row);
            // The label's larger top margin (8 vs 4) keeps its text level with the editor.
            editor.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(editor, 1, row);
        }
    }
}
