/*
 * Lets the user paint a mask over a picture and choose an effect and its settings. On OK it passes
 * the source path, the mask bitmap and those settings to SchematicMaskComposer.TryCompose, which
 * writes a new PNG to the temp folder. The mask is a same-size bitmap that starts black and may be
 * covered by a stretched prefilled mask. Left strokes paint white, right strokes paint black, and
 * each stroke is joined from one mouse position to the next. The preview draws the picture and
 * then shows the mask as a red wash through a colour matrix. The form owns both bitmaps and
 * disposes them.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    /// <summary>万能蒙版：在图上涂抹蒙版（白 = 生效），选效果与强度，确定后按蒙版合成新 PNG。</summary>
    internal sealed class SchematicUniversalMaskForm : Form
    {
        /// <summary>
        /// The composer receives this path rather than _image.
        /// </summary>
        private readonly string _sourcePng;
        private readonly Bitmap _image;
        private readonly Bitmap _mask;
        private readonly PictureBox _view;
        private readonly ComboBox _kind;
        private readonly NumericUpDown _strength, _radius, _angle, _brush;
        private readonly CheckBox _invert;
        private readonly Button _tint;
        /// <summary>
        /// The tint colour as an OLE RGB value. It is only passed on to the composer, and the
        /// button does not display it.
        /// </summary>
        private int _tintOle = 0x4080C0;
        /// <summary>
        /// Image point of the previous stroke sample, or null between strokes.
        /// </summary>
        private Point? _last;

        public string ResultPngPath { get; private set; }

        public SchematicUniversalMaskForm(string sourcePng, string prefillMaskPng, SchematicMaskEffectKind? initialKind)
        {
            _sourcePng = sourcePng;
            Text = "FireLorvara · 万能蒙版";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_mask");
            ClientSize = new Size(960, 680);
            MinimumSize = new Size(760, 520);

            using (var bmp = new Bitmap(sourcePng))
                _image = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), PixelFormat.Format32bppArgb);
            _mask = new Bitmap(_image.Width, _image.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(_mask))
            {
                // Starting from black means unpainted areas are off, since white marks where the
                // effect applies.
                g.Clear(Color.Black);
                // A prefilled mask (built from the selected shapes) is stretched onto the picture.
                if (!string.IsNullOrEmpty(prefillMaskPng) && File.Exists(prefillMaskPng))
                    using (var pre = new Bitmap(prefillMaskPng))
                        g.DrawImage(pre, 0, 0, _mask.Width, _mask.Height);
            }

            _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
            _kind.Items.AddRange(SchematicMaskComposer.GetEffectDisplayNames());
            // The combo index and the enum value are used interchangeably here and in Confirm, so
            // the display names must follow the enum's order.
            _kind.SelectedIndex = (int)(initialKind ?? SchematicMaskEffectKind.Blur);
            _strength = Num(0, 100, 70);
            _radius = Num(1, 120, 8);
            _angle = Num(-180, 180, 0);
            // The default brush is a twelfth of the shorter side, at least 8, and then kept within
            // 2..400 by Num. For example, a 1200×900 picture gives 75.
            _brush = Num(2, 400, Math.Max(8, Math.Min(_image.Width, _image.Height) / 12));
            _invert = new CheckBox { Text = "反相蒙版", AutoSize = true, Margin = new Padding(8, 8, 0, 0) };
            _tint = new Button { Text = "着色…", Width = 70, Height = 28 };
            _tint.Click += (_, __) =>
            {
                using (var dlg = new ColorDialog { Color = SchematicAssetHueRecolorService.ColorFromOle(_tintOle) })
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                        _tintOle = SchematicAssetHueRecolorService.ColorToOle(dlg.Color);
            };
            var fillAll = new Button { Text = "全部", Width = 64, Height = 28 };
            var clear = new Button { Text = "清空", Width = 64, Height = 28 };
            fillAll.Click += (_, __) => FillMask(Color.White);
            clear.Click += (_, __) => FillMask(Color.Black);

            _view = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.FromArgb(32, 36, 44), Cursor = Cursors.Cross };
            _view.Paint += OnViewPaint;
            // Pressing the mouse paints a dab at once, so a single click leaves a mark.
            _view.MouseDown += (_, e) => { _last = ToImage(e.Location); PaintStroke(e.Button, _last.Value, _last.Value); };
            _view.MouseMove += (_, e) =>
            {
                // Moving with no button held does nothing. Otherwise a segment is drawn from the
                // last point and the stroke advances.
                if (_last == null || e.Button == MouseButtons.None) return;
                var p = ToImage(e.Location);
                PaintStroke(e.Button, _last.Value, p);
                _last = p;
            };
            _view.MouseUp += (_, __) => _last = null;
            _view.Resize += (_, __) => _view.Invalidate();

            var ok = new Button { Text = "确定", Width = 100, Height = 34 };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            ok.Click += (_, __) => Confirm();
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);

            var tools = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            tools.Controls.AddRange(new Control[]
            {
                Caption("效果"), _kind, Caption("强度"), _strength, Caption("半径"), _radius, Caption("角度"), _angle,
                _tint, _invert, Caption("笔刷"), _brush, fillAll, clear
            });
            // With right-to-left flow, cancel sits at the far right, OK to its left, and the hint
            // to the left of both.
            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            bar.Controls.Add(cancel);
            bar.Controls.Add(ok);
            bar.Controls.Add(new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 10, 12, 0), Text = "左键涂抹生效区，右键擦除；红色为蒙版。" });
            // Docking is laid out from the last-added control, so the bar takes the bottom, the
            // tools take the top, and the view fills the middle.
            Controls.Add(_view);
            Controls.Add(tools);
            Controls.Add(bar);
        }

        private static Label Caption(string text) => new Label { Text = text, AutoSize = true, Margin = new Padding(8, 8, 2, 0) };

        private static NumericUpDown Num(int min, int max, int value)
            => new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Width = 64 };

        private RectangleF ImageBox()
        {
            // Unlike the crop dialog, the scale is not capped at 1, so small pictures are enlarged
            // to fill the view.
            float s = Math.Min((float)_view.ClientSize.Width / _image.Width, (float)_view.ClientSize.Height / _image.Height);
            float w = _image.Width * s, h = _image.Height * s;
            return new RectangleF((_view.ClientSize.Width - w) / 2f, (_view.ClientSize.Height - h) / 2f, w, h);
        }

        private Point ToImage(Point p)
        {
            var box = ImageBox();
            // The point is truncated and not clamped, so clicks outside the picture map outside
            // the mask, where GDI+ clips the drawing.
            return new Point((int)((p.X - box.X) * _image.Width / Math.Max(1f, box.Width)),
                (int)((p.Y - box.Y) * _image.Height / Math.Max(1f, box.Height)));
        }

        private void PaintStroke(MouseButtons button, Point a, Point b)
        {
            // Only the right button erases. Every other button paints white.
            var color = button == MouseButtons.Right ? Color.Black : Color.White;
            // The size is in image pixels, so it looks larger on screen when the view enlarges the
            // picture.
            float size = (float)_brush.Value;
            using (var g = Graphics.FromImage(_mask))
            using (var pen = new Pen(color, size) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var br = new SolidBrush(color))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The filled circle gives a round dab even when a == b, where DrawLine is skipped.
                g.FillEllipse(br, a.X - size / 2f, a.Y - size / 2f, size, size);
                if (a != b) g.DrawLine(pen, a, b);
            }
            _view.Invalidate();
        }

        private void FillMask(Color c)
        {
            using (var g = Graphics.FromImage(_mask)) g.Clear(c);
            _view.Invalidate();
        }

        private void OnViewPaint(object sender, PaintEventArgs e)
        {
            var box = ImageBox();
            e.Graphics.DrawImage(_image, box);
            // The mask's brightness is shown as a half-transparent red wash over the picture.
            var cm = new ColorMatrix(new[]
            {
                new float[] { 0, 0, 0, 0.5f, 0 },
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 0, 0, 0, 0, 0 },
                new float[] { 1, 0.2f, 0.2f, 0, 1 },
            });
            using (var ia = new ImageAttributes())
            {
                ia.SetColorMatrix(cm);
                // This overload needs an integer destination, hence Rectangle.Round. The whole
                // mask is the source.
                e.Graphics.DrawImage(_mask, Rectangle.Round(box), 0, 0, _mask.Width, _mask.Height, GraphicsUnit.Pixel, ia);
            }
        }

        private void Confirm()
        {
            string outPath = Path.Combine(Path.GetTempPath(), "evneria_umask_out_" + Guid.NewGuid().ToString("N") + ".png");
            var options = new SchematicMaskComposeOptions
            {
                Kind = (SchematicMaskEffectKind)_kind.SelectedIndex,
                Strength = (float)_strength.Value,
                RadiusPx = (float)_radius.Value,
                MotionAngleDeg = (float)_angle.Value,
                TintOleRgb = _tintOle,
                InvertMask = _invert.Checked,
            };
            // On failure a warning is shown and the dialog stays open, with ResultPngPath left
            // unset.
            if (!SchematicMaskComposer.TryCompose(_sourcePng, _mask, options, outPath))
            {
                MessageBox.Show(this, "蒙版合成失败。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            ResultPngPath = outPath;
            DialogResult = DialogResult.OK;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _image.Dispose();
                _mask.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
