/*
 * Edits an asset's connector data with a live preview: a forward angle, start and end anchor
 * points as 0–1 ratios of its bounding box, and two flags. Each spinner's ValueChanged invalidates
 * the preview, and its Paint handler redraws the centred thumbnail, the two anchor dots and a
 * forward arrow from the current values. The dialog ends one of three ways. Save fills Result and
 * returns OK. Clear sets ClearRequested and also returns OK, with Result still null. Cancel leaves
 * both unset. Callers therefore check ClearRequested before reading Result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 标注图元「连接器」：绑定朝向与接头点。
    /// </summary>
    internal sealed class SchematicConnectMetaForm : Form
    {
        private readonly PictureBox _preview;
        private readonly NumericUpDown _forward, _sx, _sy, _ex, _ey;
        private readonly CheckBox _friendly, _stretch;
        /// <summary>
        /// May be null. When present, it is drawn in a scaled, centred rectangle that DrawAnchor
        /// recomputes for the anchor ratios; when null, the anchors use the whole preview area.
        /// </summary>
        private readonly Image? _thumb;

        public SchematicConnectMeta? Result { get; private set; }

        /// <summary>true = 用户点了「清除标注」。</summary>
        public bool ClearRequested { get; private set; }

        public SchematicConnectMetaForm(SchematicConnectMeta? meta, Image? thumbnail, string? assetName)
        {
            // A null meta seeds every control from a default-constructed instance.
            meta ??= new SchematicConnectMeta();
            _thumb = thumbnail;

            Text = "FireLorvara · 连接设置";
            Font = UiTheme.DefaultUiFont;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(468, 520);
            BackColor = Color.White;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_connector");

            Controls.Add(new Label
            {
                Text = string.IsNullOrWhiteSpace(assetName) ? "连接设置" : $"「{assetName}」连接设置",
                AutoSize = true,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 11f, FontStyle.Bold),
                ForeColor = Color.FromArgb(15, 23, 42),
                Location = new Point(20, 16)
            });
            Controls.Add(new Label
            {
                Text = "标注后，智能连接会直接按此朝向与接头点摆放，少一次手工微调。",
                AutoSize = true,
                MaximumSize = new Size(424, 0),
                ForeColor = Color.FromArgb(100, 116, 139),
                Location = new Point(21, 42)
            });

            // Created before any spinner, because the ValueChanged handlers wired below, including
            // those set up in MakeRatio, call Invalidate on _preview.
            _preview = new PictureBox
            {
                Location = new Point(20, 72),
                Size = new Size(424, 176),
                BackColor = Color.FromArgb(250, 250, 253),
                BorderStyle = BorderStyle.FixedSingle
            };
            _preview.Paint += PreviewPaint;
            Controls.Add(_preview);

            int y = 262;
            Controls.Add(MakeLabel("默认朝向 °", 20, y + 4));
            // NumericUpDown throws if Value is outside Minimum–Maximum, so the stored angle is
            // clamped rather than wrapped: 270 becomes 180, not −90.
            _forward = new NumericUpDown
            {
                Location = new Point(120, y),
                Width = 90,
                Minimum = -180,
                Maximum = 180,
                Value = Clamp((decimal)meta.ForwardDegrees, -180, 180)
            };
            _forward.ValueChanged += (_, _) => _preview.Invalidate();
            Controls.Add(_forward);
            Controls.Add(new Label
            {
                Text = "0 = 向右",
                AutoSize = true,
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(218, y + 4)
            });
            y += 40;

            Controls.Add(MakeLabel("起点接头", 20, y + 4));
            _sx = MakeRatio(new Point(120, y), meta.StartX);
            _sy = MakeRatio(new Point(196, y), meta.StartY);
            Controls.Add(_sx); Controls.Add(_sy);
            Controls.Add(new Label
            {
                Text = "X / Y（0~1 相对包围盒）",
                AutoSize = true,
                ForeColor = Color.FromArgb(148, 163, 184),
                Location = new Point(276, y + 4)
            });
            y += 40;

            Controls.Add(MakeLabel("终点接头", 20, y + 4));
            _ex = MakeRatio(new Point(120, y), meta.EndX);
            _ey = MakeRatio(new Point(196, y), meta.EndY);
            Controls.Add(_ex); Controls.Add(_ey);
            y += 44;

            _friendly = new CheckBox
            {
                Text = "适合作为智能连接的连线素材",
                AutoSize = true,
                Location = new Point(20, y),
                Checked = meta.ConnectFriendly
            };
            _friendly.StyleCheckBox();
            Controls.Add(_friendly);
            y += 30;

            _stretch = new CheckBox
            {
                Text = "允许沿连线方向拉伸（关闭则等比缩放）",
                AutoSize = true,
                Location = new Point(20, y),
                Checked = meta.AllowStretch
            };
            _stretch.StyleCheckBox();
            Controls.Add(_stretch);

            // The buttons sit 46 px above the bottom of the 520 px tall client area, at y = 474.
            // From left to right they are clear (x 138), save (238) and cancel (336).
            var save = new Button
            {
                Text = "保存",
                Width = 90,
                Height = 32,
                Location = new Point(238, ClientSize.Height - 46),
                DialogResult = DialogResult.OK
            };
            var clear = new Button
            {
                Text = "清除标注",
                Width = 92,
                Height = 32,
                Location = new Point(138, ClientSize.Height - 46)
            };
            var cancel = new Button
            {
                Text = "取消",
                Width = 80,
                Height = 32,
                Location = new Point(336, ClientSize.Height - 46),
                DialogResult = DialogResult.Cancel
            };
            save.StylePrimaryButton();
            clear.StyleSecondaryButton();
            cancel.StyleSecondaryButton();
            Controls.Add(save);
            Controls.Add(clear);
            Controls.Add(cancel);
            AcceptButton = save;
            CancelButton = cancel;

            // Clear also returns OK, so the caller can tell it apart only by ClearRequested;
            // Result stays null on this path.
            clear.Click += (_, _) =>
            {
                ClearRequested = true;
                DialogResult = DialogResult.OK;
                Close();
            };

            // Save's DialogResult closes the form. This handler runs before ShowDialog returns and
            // snapshots every control into a new meta, converting decimals to float.
            save.Click += (_, _) =>
            {
                Result = new SchematicConnectMeta
                {
                    ForwardDegrees = (float)_forward.Value,
                    StartX = (float)_sx.Value,
                    StartY = (float)_sy.Value,
                    EndX = (float)_ex.Value,
                    EndY = (float)_ey.Value,
                    ConnectFriendly = _friendly.Checked,
                    AllowStretch = _stretch.Checked
                };
            };
        }

        /// <summary>
        /// Repaints from the live control values on each invalidate. The thumbnail is fitted by the
        /// smaller of the width and height ratios and shrunk to 90% to leave a margin. A 200×100
        /// image in the 424×176 box gets scale min(2.12, 1.76) × 0.9 = 1.584, so it is drawn at
        /// 316.8×158.4 from (53.6, 8.8). Anchors are drawn after the image so they stay visible,
        /// and the arrow is drawn last.
        /// </summary>
        private void PreviewPaint(object? sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            var canvas = new Rectangle(0, 0, _preview.Width, _preview.Height);

            // 素材缩略图（等比缩放居中）
            if (_thumb != null)
            {
                float scale = Math.Min(
                    (float)canvas.Width / _thumb.Width,
                    (float)canvas.Height / _thumb.Height) * 0.9f;
                float w = _thumb.Width * scale;
                float h = _thumb.Height * scale;
                g.DrawImage(_thumb, (canvas.Width - w) / 2f, (canvas.Height - h) / 2f, w, h);
            }

            DrawAnchor(g, (float)_sx.Value, (float)_sy.Value, Color.FromArgb(34, 197, 94), "起");
            DrawAnchor(g, (float)_ex.Value, (float)_ey.Value, Color.FromArgb(239, 68, 68), "终");

            // 朝向箭头
            float cx = canvas.Width / 2f, cy = canvas.Height / 2f;
            float rad = (float)((double)_forward.Value * Math.PI / 180.0);
            const float len = 44;
            float ax = cx + (float)Math.Cos(rad) * len;
            float ay = cy + (float)Math.Sin(rad) * len;
            using var pen = new Pen(Color.FromArgb(99, 102, 241), 2.4f)
            {
                EndCap = System.Drawing.Drawing2D.LineCap.ArrowAnchor
            };
            g.DrawLine(pen, cx, cy, ax, ay);
        }

        /// <summary>
        /// Each marker is a 12 px filled circle centred on the point with a white rim, and its tag
        /// is drawn 8 px to the right and 8 px above. The scale arithmetic repeats PreviewPaint's
        /// thumbnail fit, so the two must change together or the dots drift off the image.
        /// </summary>
        private void DrawAnchor(Graphics g, float rx, float ry, Color color, string tag)
        {
            // Ratios map onto the scaled, centred thumbnail, or onto the whole preview area when
            // there is none. On a 424×176 box, (0.5, 0.5) lands at (212, 88).
            float bx = 0f, by = 0f, bw = _preview.Width, bh = _preview.Height;
            if (_thumb != null)
            {
                float scale = Math.Min(bw / _thumb.Width, bh / _thumb.Height) * 0.9f;
                float tw = _thumb.Width * scale;
                float th = _thumb.Height * scale;
                bx = (bw - tw) / 2f;
                by = (bh - th) / 2f;
                bw = tw;
                bh = th;
            }
            float px = bx + rx * bw;
            float py = by + ry * bh;
            var rect = new RectangleF(px - 6, py - 6, 12, 12);
            using var brush = new SolidBrush(color);
            using var pen = new Pen(Color.White, 2f);
            // The brush, pen and font are created and disposed on every call, twice per repaint.
            using var font = new Font(UiTheme.DefaultUiFont.FontFamily, 8f, FontStyle.Bold);
            g.FillEllipse(brush, rect);
            g.DrawEllipse(pen, rect);
            g.DrawString(tag, font, brush, px + 8, py - 8);
        }

        /// <summary>
        /// Builds a 0–1 ratio spinner that steps by 0.05 with two decimals. The incoming value is
        /// clamped first, so 1.3 starts at 1 and −0.2 at 0. The refresh handler is attached after
        /// Value is set, so building the spinner triggers no repaint.
        /// </summary>
        private NumericUpDown MakeRatio(Point location, float value)
        {
            var n = new NumericUpDown
            {
                Location = location,
                Width = 70,
                Minimum = 0,
                Maximum = 1,
                DecimalPlaces = 2,
                Increment = 0.05m,
                Value = Clamp((decimal)value, 0, 1)
            };
            n.ValueChanged += (_, _) => _preview.Invalidate();
            return n;
        }

        private static Label MakeLabel(string text, int x, int y)
            => new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = Color.FromArgb(51, 65, 85),
                Location = new Point(x, y)
            };

        /// <summary>
        /// Returns min when v is below it, max when v is above it, else v unchanged.
        /// </summary>
        private static decimal Clamp(decimal v, decimal min, decimal max)
            => v < min ? min : (v > max ? max : v);
    }
}
