/*
 * Shows a resizable dialog for editing loop-arrow options, with a live bitmap preview beside the
 * inputs. The constructor copies and normalizes the incoming options, fills the controls from them
 * and wires change events to SchedulePreview. DrawPreview reads the controls back through
 * ReadOptions and renders through SchematicLoopArrowGeometry. The fill colour is kept in _fillOle
 * rather than in a control. Clicking the generate button stores a fresh normalized options object
 * in ConfirmedOptions and closes with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>跑道形环绕箭头参数与预览。</summary>
    internal sealed class SchematicLoopArrowForm : Form
    {
        /// <summary>
        /// Stays null until the generate button is clicked, and is set just before DialogResult
        /// becomes OK, so callers should read it only after an OK result.
        /// </summary>
        public SchematicLoopArrowOptions ConfirmedOptions { get; private set; }

        private readonly NumericUpDown _numW;
        private readonly NumericUpDown _numH;
        private readonly NumericUpDown _numThick;
        private readonly NumericUpDown _numTip;
        private readonly CheckBox _chkGroup;
        private readonly CheckBox _chkFlow;
        private readonly Button _btnColor;
        private readonly PictureBox _preview;
        /// <summary>
        /// Fill colour as an OLE RGB integer. It is the one option not held by a control, so the
        /// colour dialog writes it and ReadOptions copies it into every options object.
        /// </summary>
        private int _fillOle;

        public SchematicLoopArrowForm(SchematicLoopArrowOptions initial)
        {
            // Cloning leaves the caller's object untouched. Normalize then brings values into
            // range before they seed the spin boxes, and CreateDecNud clamps them once more to
            // each control's own limits.
            var cur = initial ?? new SchematicLoopArrowOptions();
            cur = cur.Clone();
            cur.Normalize();
            _fillOle = cur.FillOleRgb;

            Text = "FireLorvara · 环绕箭头";
            MinimumSize = new Size(780, 500);
            ClientSize = new Size(880, 560);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "ring_arrow");
            UiTheme.ConfigureStandardDialog(this, false);
            // These are assigned after ConfigureStandardDialog, so the sizable, maximizable frame
            // is what takes effect whatever that helper set before.
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // Each call passes min, max, step and start value. For the tip ratio, a step of 0.05
            // gives two decimal places and a range of 0.7 to 1.6.
            _numW = CreateDecNud(2.5m, 24m, 0.5m, (decimal)cur.WidthCm);
            _numH = CreateDecNud(2m, 20m, 0.5m, (decimal)cur.HeightCm);
            _numThick = CreateDecNud(6m, 32m, 1m, (decimal)cur.ThicknessPct);
            _numTip = CreateDecNud(0.7m, 1.6m, 0.05m, (decimal)cur.TipRatio);
            _chkGroup = new CheckBox { Text = "生成后组合", AutoSize = true, Checked = cur.GroupResult };
            _chkFlow = new CheckBox { Text = "流转三停渐变", AutoSize = true, Checked = cur.FlowGradient };
            _btnColor = new Button { Text = "填充色…", Width = 110, Height = 30 };
            RefreshColorBtn();
            // The dialog opens on the current colour. Only on OK is the new colour stored, the
            // button repainted and the preview redrawn; cancelling changes nothing.
            _btnColor.Click += (_, _) =>
            {
                using var dlg = new ColorDialog { Color = SchematicAssetHueRecolorService.ColorFromOle(_fillOle) };
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _fillOle = SchematicAssetHueRecolorService.ColorToOle(dlg.Color);
                    RefreshColorBtn();
                    SchedulePreview();
                }
            };

            // A local handler shared by the spin boxes and the gradient box. The grouping box is
            // not hooked because nothing DrawPreview draws depends on it.
            void Refresh(object _, EventArgs __) => SchedulePreview();

            _preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = Color.FromArgb(250, 250, 252),
                Margin = new Padding(0),
                SizeMode = PictureBoxSizeMode.Zoom,
            };

            // The handlers are attached after the initial values were set in the initializers, so
            // building the controls triggers no redraw.
            _numW.ValueChanged += Refresh;
            _numH.ValueChanged += Refresh;
            _numThick.ValueChanged += Refresh;
            _numTip.ValueChanged += Refresh;
            _chkFlow.CheckedChanged += Refresh;

            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "外框宽 cm", _numW);
            UiTheme.AddFormGridRow(grid, "外框高 cm", _numH);
            UiTheme.AddFormGridRow(grid, "环带厚度 %", _numThick);
            UiTheme.AddFormGridRow(grid, "箭头尖比例", _numTip);
            UiTheme.AddFormGridRow(grid, "颜色", _btnColor);

            var leftStack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top,
                Padding = new Padding(4),
            };
            leftStack.Controls.Add(UiTheme.CreateSectionTitle("几何参数"));
            leftStack.Controls.Add(grid);
            leftStack.Controls.Add(_chkFlow);
            leftStack.Controls.Add(_chkGroup);
            leftStack.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = "跑道形细环带两段弯箭头，顶/底头尾相嵌。默认偏细；需要更粗可调「环带厚度 %」。",
            });

            // Lets the parameter stack scroll when the window is shorter than the stack.
            var leftScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            leftScroll.Controls.Add(leftStack);

            var leftCard = UiTheme.CreateFillCard();
            leftCard.Margin = new Padding(0, 0, 8, 0);
            leftCard.Controls.Add(leftScroll);

            var previewStack = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(4),
                AutoSize = false,
            };
            // The title row takes its natural height and the preview fills all remaining height.
            previewStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            previewStack.Controls.Add(UiTheme.CreateSectionTitle("预览"), 0, 0);
            previewStack.Controls.Add(_preview, 0, 1);

            var rightCard = UiTheme.CreateFillCard();
            rightCard.Margin = new Padding(8, 0, 0, 0);
            rightCard.Controls.Add(previewStack);

            var splitLower = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
            };
            // The parameter card keeps a fixed 380-pixel column, and the preview card takes all
            // remaining width.
            splitLower.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 380f));
            splitLower.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            splitLower.Controls.Add(leftCard, 0, 0);
            splitLower.Controls.Add(rightCard, 1, 0);

            var ok = new Button { Text = "生成", Width = 110, Height = 36 };
            // A button whose DialogResult is Cancel closes a modal form on its own, so it needs no
            // click handler.
            var cancel = new Button { Text = "取消", Width = 96, Height = 36, DialogResult = DialogResult.Cancel };

            // Options are read and normalized once more here, so ConfirmedOptions always matches
            // the values shown in the controls.
            ok.Click += (_, _) =>
            {
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
                Close();
            };

            var root = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
            };
            // The header and the button bar size to their content, and the middle row takes the
            // rest.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(UiTheme.CreateTextDialogHeader("环绕箭头", "教程风跑道循环：两段弯箭头顺时针相接。"), 0, 0);
            root.Controls.Add(splitLower, 0, 1);
            root.Controls.Add(UiTheme.CreateDialogButtonBar(ok, cancel), 0, 2);

            Controls.Add(root);

            AcceptButton = ok;
            CancelButton = cancel;

            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            UiTheme.StyleNumericUpDown(_numW);
            UiTheme.StyleNumericUpDown(_numH);
            UiTheme.StyleNumericUpDown(_numThick);
            UiTheme.StyleNumericUpDown(_numTip);
            UiTheme.StyleCheckBox(_chkGroup);
            UiTheme.StyleCheckBox(_chkFlow);

            // Places the window near the right edge of its screen's working area, vertically
            // centred, but never left of x=20 or above y=40. With a 1920×1040 area at the origin
            // and a 900×600 window: Left = 1920−900−36 = 984 and Top = (1040−600)/2 = 220.
            Shown += (_, _) =>
            {
                try
                {
                    var wa = Screen.FromControl(this).WorkingArea;
                    Left = Math.Max(20, wa.Right - Width - 36);
                    Top = Math.Max(40, wa.Top + Math.Max(0, (wa.Height - Height) / 2));
                }
                catch
                {
                    /* ignore */
                }
                // Deferred with BeginInvoke so the first render runs after the Shown handling and
                // layout finish, when the PictureBox has a handle and its final size.
                BeginInvoke(new Action(DrawPreview));
            };
            // ResizeEnd redraws once after a drag. SizeChanged also redraws through
            // SchedulePreview whenever the preview area is wide enough.
            ResizeEnd += (_, _) => DrawPreview();
            _preview.SizeChanged += (_, _) => SchedulePreview();
        }

        /// <summary>
        /// Skips drawing before the control's handle exists, or while it is under 40 pixels wide.
        /// Otherwise it draws right away, not later.
        /// </summary>
        private void SchedulePreview()
        {
            if (!_preview.IsHandleCreated || _preview.ClientSize.Width < 40)
            {
                return;
            }

            DrawPreview();
        }

        /// <summary>
        /// Builds a new options object from the controls plus _fillOle and normalizes it. The
        /// preview and the confirmed result therefore go through the same normalization.
        /// </summary>
        private SchematicLoopArrowOptions ReadOptions()
        {
            var o = new SchematicLoopArrowOptions
            {
                WidthCm = (float)_numW.Value,
                HeightCm = (float)_numH.Value,
                ThicknessPct = (float)_numThick.Value,
                TipRatio = (float)_numTip.Value,
                FillOleRgb = _fillOle,
                FlowGradient = _chkFlow.Checked,
                GroupResult = _chkGroup.Checked,
            };
            o.Normalize();
            return o;
        }

        private void DrawPreview()
        {
            if (_preview == null || !_preview.IsHandleCreated)
            {
                return;
            }

            // The bitmap is always 420×315 whatever the control's size, and the Zoom size mode
            // scales it to fit.
            var opt = ReadOptions();
            const int w = 420;
            var h = Math.Max(280, 315);
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(250, 250, 252));
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                const float pad = 18f;
                var outer = new RectangleF(pad, pad, w - pad * 2f, h - pad * 2f);
                // The width/height ratio is floored at 0.35, and the height is floored at 0.5
                // before dividing. For 2.5 cm × 20 cm the raw 0.125 becomes 0.35.
                var aspect = Math.Max(0.35f, opt.WidthCm / Math.Max(0.5f, opt.HeightCm));
                var cellW = outer.Width;
                var cellH = outer.Height;
                // Fits a cell of that ratio inside the 384×279 area. For 6×4 cm the aspect is 1.5,
                // which exceeds 384/279≈1.38, so the else branch gives cellH = 384/1.5 = 256,
                // centred at y = 18+(279−256)/2 = 29.5.
                if (cellW / cellH > aspect)
                {
                    cellW = cellH * aspect;
                }
                else
                {
                    cellH = cellW / aspect;
                }

                var cell = new RectangleF(outer.X + (outer.Width - cellW) * 0.5f, outer.Y + (outer.Height - cellH) * 0.5f, cellW, cellH);
                var col = SchematicAssetHueRecolorService.ColorFromOle(opt.FillOleRgb);
                SchematicLoopArrowGeometry.DrawPreview(g, cell, col, opt.ThicknessPct / 100f, opt.TipRatio);
            }

            // The new image is assigned before the old one is disposed, so the PictureBox never
            // holds a disposed bitmap.
            var old = _preview.Image;
            _preview.Image = bmp;
            old?.Dispose();
        }

        private void RefreshColorBtn()
        {
            var c = SchematicAssetHueRecolorService.ColorFromOle(_fillOle);
            _btnColor.BackColor = c;
            // Weighted luma using 0.299/0.587/0.114 in integer form. Red (255,0,0) gives 76, so
            // the text is white; yellow (255,255,0) gives 225, so the text is black.
            var lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
            _btnColor.ForeColor = lum < 140 ? Color.White : Color.Black;
        }

        /// <summary>
        /// Minimum and Maximum come before Value in the initializer, so the clamped Value is
        /// checked against the final range.
        /// </summary>
        private static NumericUpDown CreateDecNud(decimal min, decimal max, decimal inc, decimal val)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = inc,
                DecimalPlaces = inc < 1 ? 2 : (inc < 1.1m ? 1 : 0),
                Value = Math.Max(min, Math.Min(max, val)),
                Width = 110,
            };
        }

    }
}
