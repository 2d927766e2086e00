/*
 * A Windows Forms dialog that edits trail options for the selected object and shows a live
 * preview. The constructor seeds every editor from a normalized clone of the incoming options and
 * wires each change to Refresh. Refresh enables or disables the ghost-only editors and then calls
 * DrawPreview. DrawPreview reads the current controls through ReadOptions and paints a fixed-size
 * bitmap into the preview box. ConfirmedOptions is assigned only in the OK button handler, so it
 * stays null when the dialog is cancelled or closed.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using EVNERIA.Models;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 选中对象「拖尾」对话框：样式 + 实时预览。
    /// </summary>
    internal sealed class ShapeTrailOptionsForm : Form
    {
        /// <summary>
        /// The selected index and ShapeTrailStyle are cast to each other in both directions, so the
        /// item order has to follow the enum's numeric values. Index 0 is the ghost style that
        /// enables the ghost-only editors.
        /// </summary>
        private readonly ComboBox _cbStyle;
        /// <summary>
        /// The items are listed in the same order as the eight-angle table in MotionToPresetIndex
        /// and PresetIndexToMotion, so the index alone selects the angle.
        /// </summary>
        private readonly ComboBox _cbDirection;
        private readonly NumericUpDown _numLength;
        private readonly NumericUpDown _numGhosts;
        /// <summary>
        /// Mirrors _numGhosts over the same 2–100 range. The two controls are kept in step by a
        /// pair of handlers that share a re-entry flag.
        /// </summary>
        private readonly UiModernSlider _sldGhosts;
        private readonly NumericUpDown _numScaleDown;
        private readonly NumericUpDown _numTransparency;
        private readonly NumericUpDown _numSoftEdge;
        private readonly CheckBox _chkGroup;
        private readonly PictureBox _preview;

        /// <summary>
        /// Stays null until the OK button is clicked. When it is set, it holds the raw control
        /// values and has not been passed through Normalize.
        /// </summary>
        public ShapeTrailOptions ConfirmedOptions { get; private set; }

        public ShapeTrailOptionsForm(ShapeTrailOptions initial)
        {
            // A null argument falls back to a default instance. Normalize runs before any value
            // seeds a control, and the numeric editors also clamp on their own.
            var work = (initial ?? new ShapeTrailOptions()).Clone();
            work.Normalize();

            Text = "FireLorvara · 对象拖尾";
            MinimumSize = new Size(780, 500);
            ClientSize = new Size(860, 560);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "shape_trail");

            UiTheme.ConfigureStandardDialog(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            _cbStyle = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 180
            };
            _cbStyle.Items.AddRange(new object[] { "残影拖尾", "几何彗尾" });
            _cbStyle.SelectedIndex = (int)work.Style;

            _cbDirection = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 180
            };
            _cbDirection.Items.AddRange(new object[]
            {
                "向右运动（尾在左）",
                "向上运动（尾在下）",
                "向左运动（尾在右）",
                "向下运动（尾在上）",
                "右上", "左上", "左下", "右下"
            });
            // Snaps any stored angle to the nearest preset. For example, 30° is 30 away from 0°
            // but 15 away from 45°, so it shows as index 4 (up-right).
            _cbDirection.SelectedIndex = MotionToPresetIndex(work.MotionDeg);

            // The value is clamped into 0.2–8 cm by CreateDecNud, so an out-of-range stored length
            // cannot throw here.
            _numLength = CreateDecNud(0.2m, 8m, 0.1m, (decimal)work.LengthCm);
            _numGhosts = CreateIntNud(2, 100, work.GhostCount);
            _numGhosts.Width = 72;
            // Starts from the editor's value, which has already been clamped, rather than from
            // work.GhostCount.
            _sldGhosts = new UiModernSlider
            {
                Minimum = 2,
                Maximum = 100,
                Value = (int)_numGhosts.Value,
                Height = 24,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(120, 24),
                Margin = new Padding(0, 6, 8, 4)
            };
            _numScaleDown = CreateDecNud(0m, 0.7m, 0.05m, (decimal)work.TailScaleDown);
            _numTransparency = CreateDecNud(0.4m, 0.95m, 0.05m, (decimal)work.TailTransparency);
            _numSoftEdge = CreateDecNud(0m, 30m, 1m, (decimal)work.SoftEdgePt);

            _chkGroup = new CheckBox
            {
                Text = "与原对象组合",
                AutoSize = true,
                Checked = work.GroupWithOriginal
            };

            _preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BackColor = Color.FromArgb(250, 250, 252),
                Margin = new Padding(0),
                SizeMode = PictureBoxSizeMode.Zoom
            };

            // This local is captured by both lambdas below. When one handler writes to the other
            // control, the flag stops the second handler from writing back, which would otherwise
            // recurse.
            bool syncingGhosts = false;
            _sldGhosts.ValueChanged += (_, __) =>
            {
                if (syncingGhosts) return;
                syncingGhosts = true;
                // Clamps before assigning, because a NumericUpDown throws
                // ArgumentOutOfRangeException when Value falls outside Minimum..Maximum.
                try { _numGhosts.Value = Math.Max(_numGhosts.Minimum, Math.Min(_numGhosts.Maximum, (decimal)_sldGhosts.Value)); }
                finally { syncingGhosts = false; }
            };
            _numGhosts.ValueChanged += (_, __) =>
            {
                if (syncingGhosts) return;
                syncingGhosts = true;
                try { _sldGhosts.Value = (int)_numGhosts.Value; }
                finally { syncingGhosts = false; }
            };

            // Binds to the private (object, EventArgs) overload, not Control.Refresh(). The slider
            // is not subscribed, because its changes reach the preview through
            // _numGhosts.ValueChanged. The checkbox is not subscribed because the preview ignores
            // it.
            _cbStyle.SelectedIndexChanged += Refresh;
            _cbDirection.SelectedIndexChanged += Refresh;
            _numLength.ValueChanged += Refresh;
            _numGhosts.ValueChanged += Refresh;
            _numScaleDown.ValueChanged += Refresh;
            _numTransparency.ValueChanged += Refresh;
            _numSoftEdge.ValueChanged += Refresh;

            // Sets the initial enabled state. After this, Refresh applies the same rule whenever a
            // value changes.
            _numGhosts.Enabled = _cbStyle.SelectedIndex == 0;
            _sldGhosts.Enabled = _cbStyle.SelectedIndex == 0;
            _numScaleDown.Enabled = _cbStyle.SelectedIndex == 0;

            // The slider sits in a stretching column and the number box in an auto-sized column,
            // so only the slider grows with the window.
            var ghostEditor = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                Margin = new Padding(0)
            };
            ghostEditor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            ghostEditor.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            ghostEditor.Controls.Add(_sldGhosts, 0, 0);
            ghostEditor.Controls.Add(_numGhosts, 1, 0);

            var grid = CreateFormGrid();
            AddFormRow(grid, "样式", _cbStyle);
            AddFormRow(grid, "运动方向", _cbDirection);
            AddFormRow(grid, "拖尾长度 cm", _numLength);
            AddFormRow(grid, "残影层数", ghostEditor);
            AddFormRow(grid, "尾端缩小", _numScaleDown);
            AddFormRow(grid, "尾端透明", _numTransparency);
            AddFormRow(grid, "柔边（磅）", _numSoftEdge);

            var paramCol = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                Padding = new Padding(4)
            };
            paramCol.Controls.Add(UiTheme.CreateSectionTitle("拖尾参数"));
            paramCol.Controls.Add(grid);
            paramCol.Controls.Add(_chkGroup);
            paramCol.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(340, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = "选中任意形状/图片后使用。残影=半透明副本（层数 2～100，层数越多越接近连续拖影）；彗尾=后方楔形。"
            });

            // AutoScroll lets the parameter column scroll when the window is shorter than its
            // content.
            var paramHost = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            paramHost.Controls.Add(paramCol);
            var cardLeft = UiTheme.CreateFillCard();
            cardLeft.Margin = new Padding(0, 0, 8, 0);
            cardLeft.Controls.Add(paramHost);

            var previewCol = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(4),
                AutoSize = false
            };
            previewCol.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewCol.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            previewCol.Controls.Add(UiTheme.CreateSectionTitle("预览"), 0, 0);
            previewCol.Controls.Add(_preview, 0, 1);

            var cardRight = UiTheme.CreateFillCard();
            cardRight.Margin = new Padding(8, 0, 0, 0);
            cardRight.Controls.Add(previewCol);

            var split = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            // The parameter card has a fixed width of 400 px, and the preview takes the rest of
            // the width.
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 400F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            split.Controls.Add(cardLeft, 0, 0);
            split.Controls.Add(cardRight, 1, 0);

            var btnOk = new Button { Text = "添加拖尾", Width = 110, Height = 36 };
            // Cancel closes the dialog through its DialogResult alone. OK has no DialogResult of
            // its own and closes only through the click handler below.
            var btnCancel = new Button { Text = "取消", Width = 96, Height = 36, DialogResult = DialogResult.Cancel };
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            btnOk.Click += (_, __) =>
            {
                // Options are captured before DialogResult is set, because setting it closes a
                // modal dialog and the caller reads ConfirmedOptions after ShowDialog returns.
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
            };

            var footer = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 8, 0, 0),
                WrapContents = false
            };
            // With RightToLeft flow the first control added sits rightmost, so Cancel ends up to
            // the right of OK.
            footer.Controls.Add(btnCancel);
            footer.Controls.Add(btnOk);

            var outer = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            outer.Controls.Add(UiTheme.CreateTextDialogHeader(
                "对象拖尾",
                "为当前选中对象添加运动拖尾，可用于机制图/示意图。"), 0, 0);
            outer.Controls.Add(split, 0, 1);
            outer.Controls.Add(footer, 0, 2);
            Controls.Add(outer);

            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            UiTheme.StyleComboBox(_cbStyle);
            UiTheme.StyleComboBox(_cbDirection);
            UiTheme.StyleNumericUpDown(_numLength);
            UiTheme.StyleNumericUpDown(_numGhosts);
            UiTheme.StyleNumericUpDown(_numScaleDown);
            UiTheme.StyleNumericUpDown(_numTransparency);
            UiTheme.StyleNumericUpDown(_numSoftEdge);
            UiTheme.StyleCheckBox(_chkGroup);

            // Places the dialog 24 px in from the right edge and 80 px below the top of the screen
            // under the cursor. If that lookup throws, it falls back to centering on the screen.
            StartPosition = FormStartPosition.Manual;
            try
            {
                var wa = Screen.FromPoint(Cursor.Position).WorkingArea;
                Location = new Point(wa.Right - Width - 24, wa.Top + 80);
            }
            catch
            {
                StartPosition = FormStartPosition.CenterScreen;
            }

            // BeginInvoke defers the first draw until the Shown event has finished, when the
            // handle exists and layout has run. Later redraws come from ResizeEnd and from preview
            // resizes at least 40 px wide.
            Shown += (_, __) => BeginInvoke(new Action(DrawPreview));
            ResizeEnd += (_, __) => DrawPreview();
            _preview.SizeChanged += (_, __) =>
            {
                if (_preview.IsHandleCreated && _preview.ClientSize.Width >= 40)
                    DrawPreview();
            };
        }

        /// <summary>
        /// Repeats the constructor's enable rule for the ghost editors, then redraws.
        /// </summary>
        private void Refresh(object s, EventArgs e)
        {
            bool ghost = _cbStyle.SelectedIndex == 0;
            _numGhosts.Enabled = ghost;
            _sldGhosts.Enabled = ghost;
            _numScaleDown.Enabled = ghost;
            DrawPreview();
        }

        /// <summary>
        /// Builds a new instance straight from the controls, casting the style index to the enum
        /// and the direction index to degrees, without normalizing.
        /// </summary>
        private ShapeTrailOptions ReadOptions()
        {
            return new ShapeTrailOptions
            {
                Style = (ShapeTrailStyle)_cbStyle.SelectedIndex,
                MotionDeg = PresetIndexToMotion(_cbDirection.SelectedIndex),
                LengthCm = (float)_numLength.Value,
                GhostCount = (int)_numGhosts.Value,
                TailScaleDown = (float)_numScaleDown.Value,
                TailTransparency = (float)_numTransparency.Value,
                SoftEdgePt = (float)_numSoftEdge.Value,
                GroupWithOriginal = _chkGroup.Checked
            };
        }

        private void DrawPreview()
        {
            // Skips drawing until the handle exists, since change events can fire before the form
            // is shown.
            if (_preview == null || !_preview.IsHandleCreated)
                return;

            var o = ReadOptions();
            // Normalizes a local copy only, so ConfirmedOptions is not affected.
            o.Normalize();

            // A fixed 360×360 image. Zoom mode scales it to the box, so resizing changes only the
            // displayed scale.
            int w = 360, h = 360;
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(250, 250, 252));
                g.SmoothingMode = SmoothingMode.AntiAlias;

                // The body sits slightly right of centre, which leaves more room for a tail drawn
                // to the left by default.
                float cx = w * 0.58f, cy = h * 0.5f;
                float bodyW = 36, bodyH = 28;
                double rad = o.MotionDeg * Math.PI / 180.0;
                // The unit vector points opposite to the motion, in screen coordinates where y
                // grows downward. At 0° it is (-1, 0), so the tail goes left. At 90° it is about
                // (0, 1), so the tail goes down, which matches the preset labels.
                float ux = (float)(-Math.Cos(rad));
                float uy = (float)Math.Sin(rad);
                // A length of 1.5 cm maps to 0.28 × 360 = 100.8 px. For 3 cm it gives 201.6 px,
                // and longer tails can run past the bitmap edge and are clipped.
                float len = Math.Min(w, h) * 0.28f * (o.LengthCm / 1.5f);

                if (o.Style == ShapeTrailStyle.CometBlob)
                {
                    // (px, py) is perpendicular to the tail direction. The wedge base spans 0.7 ×
                    // 36 = 25.2 px on each side of the body centre, and its tip lies len pixels
                    // behind.
                    float px = -uy, py = ux;
                    float tipX = cx + ux * len, tipY = cy + uy * len;
                    var tail = new[]
                    {
                        new PointF(cx + px * bodyW * 0.7f, cy + py * bodyW * 0.7f),
                        new PointF(cx - px * bodyW * 0.7f, cy - py * bodyW * 0.7f),
                        new PointF(tipX, tipY)
                    };
                    using (var brush = new SolidBrush(Color.FromArgb(90, 90, 140, 220)))
                    using (var pen = new Pen(Color.FromArgb(60, 30, 80, 160), 1.2f))
                    {
                        g.FillPolygon(brush, tail);
                        g.DrawPolygon(pen, tail);
                    }
                }
                else
                {
                    // Paints from the farthest ghost to the nearest so that nearer ghosts overlap
                    // farther ones. The solid body is drawn last, on top of everything.
                    for (int i = o.GhostCount; i >= 1; i--)
                    {
                        // frac is 1 for the farthest ghost and 1/GhostCount for the nearest, so
                        // positions are spread evenly along len.
                        float frac = (float)i / o.GhostCount;
                        // With TailScaleDown 0.5, the farthest ghost is drawn at half size and
                        // nearer ghosts scale linearly back toward full size.
                        float sc = 1f - o.TailScaleDown * frac;
                        // Transparency runs from 0.25 near the body to TailTransparency at the
                        // tail end. For example, with 0.85 and frac 0.5 the transparency is 0.55,
                        // so alpha is (int)(255 × 0.45) = 114. At frac 1 alpha is 38.
                        int alpha = (int)(255 * (1f - (0.25f + (o.TailTransparency - 0.25f) * frac)));
                        // Keeps every ghost between faintly visible and not fully opaque. With
                        // transparency 0.95 at the tail, the computed 12 is raised to 20.
                        alpha = Math.Max(20, Math.Min(200, alpha));
                        float gx = cx + ux * len * frac, gy = cy + uy * len * frac;
                        using (var brush = new SolidBrush(Color.FromArgb(alpha, 90, 140, 220)))
                            g.FillEllipse(brush, gx - bodyW * sc / 2, gy - bodyH * sc / 2, bodyW * sc, bodyH * sc);
                    }
                }

                using (var brush = new SolidBrush(Color.FromArgb(43, 108, 176)))
                    g.FillEllipse(brush, cx - bodyW / 2, cy - bodyH / 2, bodyW, bodyH);
            }

            // The new image is installed before the old one is disposed, so the box never holds a
            // disposed bitmap.
            var old = _preview.Image;
            _preview.Image = bmp;
            old?.Dispose();
        }

        private static int MotionToPresetIndex(float motionDeg)
        {
            // C# % keeps the sign of the dividend, so -90 becomes -90 and the next line lifts it
            // to 270, which is index 3.
            float m = motionDeg % 360f;
            if (m < 0) m += 360f;
            float[] motions = { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f };
            int best = 0;
            float bestDiff = 999f;
            for (int i = 0; i < motions.Length; i++)
            {
                float d = Math.Abs(m - motions[i]);
                // Uses the circular distance, so 350° is 10 away from 0° rather than 350.
                if (d > 180f) d = 360f - d;
                // The strict comparison keeps the earlier index on ties. For example, 22.5° is
                // equally close to 0° and 45° and resolves to index 0.
                if (d < bestDiff)
                {
                    bestDiff = d;
                    best = i;
                }
            }
            return best;
        }

        private static float PresetIndexToMotion(int index)
        {
            float[] motions = { 0f, 90f, 180f, 270f, 45f, 135f, 225f, 315f };
            // An out-of-range index, including -1 when nothing is selected, falls back to 0°, the
            // rightward motion.
            if (index < 0 || index >= motions.Length)
                return 0f;
            return motions[index];
        }

        private static NumericUpDown CreateIntNud(int min, int max, int value)
        {
            // Object initializers assign in the order written, so Minimum and Maximum are set
            // before the clamped Value and the assignment cannot throw.
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = 0,
                Increment = 1,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 110
            };
        }

        private static NumericUpDown CreateDecNud(decimal min, decimal max, decimal inc, decimal value)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = inc < 1m ? 2 : 0,
                Increment = inc,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 110
            };
        }

        private static TableLayoutPanel CreateFormGrid()
        {
            // The first column is a fixed 110 px for labels, and the editors take the remaining
            // width.
            return new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 4),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 110F),
                    new ColumnStyle(SizeType.Percent, 100F)
                }
            };
        }

        private static void AddFormRow(TableLayoutPanel grid, string label, Control editor)
        {
            // The post-increment returns the old count as the row index, so the first call fills
            // row 0 and grows RowCount to 1.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            var lab = new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 4)
            };
            // Overwrites any margin the editor already had, including the one set on the ghost
            // editor panel.
            editor.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(lab, 0, row);
            grid.Controls.Add(editor, 1, row);
        }
    }
}
