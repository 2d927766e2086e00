/*
 * Lets the user choose a rectangle of a PNG, either by dragging on a scaled preview or by typing
 * pixel values, and writes that region out as a new 32-bit ARGB PNG in the temp folder. The four
 * spinners hold the only copy of the rectangle. Dragging writes into them through SetRect, each
 * value change repaints the view, and both painting and confirming read it back through CropRect,
 * which clips it to the image. ImageBox and ToImage use the same fit-to-view scale, so screen and
 * image coordinates stay in step. After OK, the caller reads ResultPngPath and CropFraction.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>图片裁剪：在预览上拖框或输入像素范围，确定后写出裁剪后的 PNG（保留透明度）。</summary>
    internal sealed class SchematicCropForm : Form
    {
        /// <summary>
        /// A 32bpp ARGB copy owned by the form and disposed in Dispose. It is cloned inside the
        /// using block so the bitmap opened from the file can be released at once.
        /// </summary>
        private readonly Bitmap _src;
        private readonly PictureBox _view;
        private readonly NumericUpDown _x, _y, _w, _h;
        /// <summary>
        /// Image-space point where the current drag began. It is null when no drag is active, and
        /// MouseMove only changes the rectangle while it is set.
        /// </summary>
        private Point? _dragStart;

        public string ResultPngPath { get; private set; }

        /// <summary>The crop rectangle as fractions of the image's width and height.</summary>
        public RectangleF CropFraction { get; private set; }

        public SchematicCropForm(string sourcePng)
        {
            Text = "FireLorvara · 裁剪";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_mask");
            ClientSize = new Size(820, 620);
            MinimumSize = new Size(600, 480);
            using (var bmp = new Bitmap(sourcePng))
                _src = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), PixelFormat.Format32bppArgb);

            // X and Y run from 0 to size-1, so the origin always lies inside the image. Width and
            // height start at full size, so the first rectangle covers the whole image.
            _x = Num(_src.Width - 1, 0);
            _y = Num(_src.Height - 1, 0);
            _w = Num(_src.Width, _src.Width);
            _h = Num(_src.Height, _src.Height);
            // Num sets the minimum to 0, so width and height are raised to 1 here and a crop can
            // never have zero size.
            _w.Minimum = _h.Minimum = 1;
            // The null-conditional covers any change raised before _view is assigned a few lines
            // below.
            foreach (var n in new[] { _x, _y, _w, _h }) n.ValueChanged += (_, __) => _view?.Invalidate();

            _view = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(32, 36, 44), Cursor = Cursors.Cross };
            _view.Paint += OnViewPaint;
            _view.MouseDown += (_, e) => _dragStart = ToImage(e.Location);
            _view.MouseMove += (_, e) => { if (_dragStart != null) SetRect(_dragStart.Value, ToImage(e.Location)); };
            _view.MouseUp += (_, __) => _dragStart = null;
            _view.Resize += (_, __) => _view.Invalidate();

            var ok = new Button { Text = "裁剪", Width = 100, Height = 34 };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // The OK button has no DialogResult of its own. Confirm sets OK only after the PNG has
            // been saved.
            ok.Click += (_, __) => Confirm();
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
            bar.Controls.AddRange(new Control[]
            {
                new Label { Text = "X", AutoSize = true, Margin = new Padding(0, 8, 2, 0) }, _x,
                new Label { Text = "Y", AutoSize = true, Margin = new Padding(8, 8, 2, 0) }, _y,
                new Label { Text = "宽", AutoSize = true, Margin = new Padding(8, 8, 2, 0) }, _w,
                new Label { Text = "高", AutoSize = true, Margin = new Padding(8, 8, 2, 0) }, _h,
                ok, cancel
            });
            // Docking is laid out from the last-added control, so the bottom bar takes its strip
            // first and the view fills what remains.
            Controls.Add(_view);
            Controls.Add(bar);
        }

        /// <summary>
        /// Maximum is kept at least 1 because a 1-pixel image gives a max of Width-1 = 0.
        /// </summary>
        private static NumericUpDown Num(int max, int value)
            => new NumericUpDown { Minimum = 0, Maximum = Math.Max(1, max), Value = value, Width = 80 };

        /// <summary>The image is fitted into the view, centred, never enlarged past 1:1.</summary>
        private RectangleF ImageBox()
        {
            // The scale is the smaller of the two fit ratios, capped at 1. For example, a
            // 1600×1200 image in an 800×600 view gives s = 0.5 and a box at (0,0), while a 400×300
            // image stays at s = 1 and is centred at (200,150).
            float s = Math.Min(1f, Math.Min((float)_view.ClientSize.Width / _src.Width, (float)_view.ClientSize.Height / _src.Height));
            float w = _src.Width * s, h = _src.Height * s;
            return new RectangleF((_view.ClientSize.Width - w) / 2f, (_view.ClientSize.Height - h) / 2f, w, h);
        }

        private Point ToImage(Point p)
        {
            var box = ImageBox();
            // This is the inverse of ImageBox. With s = 0.5 and box X = 0, a click at x = 250 maps
            // to 500. Max(1f, …) avoids dividing by zero when the view has collapsed.
            int x = (int)Math.Round((p.X - box.X) * _src.Width / Math.Max(1f, box.Width));
            int y = (int)Math.Round((p.Y - box.Y) * _src.Height / Math.Max(1f, box.Height));
            // The result is clamped to 0..Width inclusive, not Width-1, so a drag can reach the
            // far edge and produce a full-width crop.
            return new Point(Math.Max(0, Math.Min(_src.Width, x)), Math.Max(0, Math.Min(_src.Height, y)));
        }

        /// <summary>
        /// Taking the minimum corner and the absolute size lets a drag run in any direction. X and
        /// Y are capped at their Maximum because ToImage can return Width, and assigning a
        /// NumericUpDown a value above Maximum throws.
        /// </summary>
        private void SetRect(Point a, Point b)
        {
            int x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
            _x.Value = Math.Min(x, (int)_x.Maximum);
            _y.Value = Math.Min(y, (int)_y.Maximum);
            _w.Value = Math.Max(1, Math.Abs(a.X - b.X));
            _h.Value = Math.Max(1, Math.Abs(a.Y - b.Y));
        }

        /// <summary>The crop rectangle in image pixels, clipped to the image.</summary>
        private Rectangle CropRect()
        {
            // Typed values can run past the edge. For example, X=900 with W=200 on a
            // 1000-pixel-wide image is cut to width 100.
            var r = new Rectangle((int)_x.Value, (int)_y.Value, (int)_w.Value, (int)_h.Value);
            r.Intersect(new Rectangle(0, 0, _src.Width, _src.Height));
            return r;
        }

        private void OnViewPaint(object sender, PaintEventArgs e)
        {
            var box = ImageBox();
            e.Graphics.DrawImage(_src, box);
            var r = CropRect();
            // One factor serves both axes because ImageBox scales uniformly.
            float s = box.Width / _src.Width;
            var rv = new RectangleF(box.X + r.X * s, box.Y + r.Y * s, r.Width * s, r.Height * s);
            using (var shade = new SolidBrush(Color.FromArgb(120, 0, 0, 0)))
            using (var region = new Region(box))
            {
                // Excluding the crop from the image box leaves a shaded frame around it, with the
                // crop itself left unshaded.
                region.Exclude(rv);
                e.Graphics.FillRegion(shade, region);
            }
            using (var pen = new Pen(Color.White, 1.5f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash })
                e.Graphics.DrawRectangle(pen, rv.X, rv.Y, rv.Width, rv.Height);
        }

        private void Confirm()
        {
            var r = CropRect();
            if (r.Width < 1 || r.Height < 1) return;
            // The "N" format gives 32 hex digits with no hyphens. The file is left in the temp
            // folder for the caller.
            string outPath = Path.Combine(Path.GetTempPath(), "evneria_crop_" + Guid.NewGuid().ToString("N") + ".png");
            using (var cut = _src.Clone(r, PixelFormat.Format32bppArgb))
                cut.Save(outPath, ImageFormat.Png);
            ResultPngPath = outPath;
            // For example, r = (100,50,400,300) on a 1000×500 image gives (0.1, 0.1, 0.4, 0.6).
            CropFraction = new RectangleF((float)r.X / _src.Width, (float)r.Y / _src.Height, (float)r.Width / _src.Width, (float)r.Height / _src.Height);
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _src.Dispose();
            base.Dispose(disposing);
        }
    }
}
