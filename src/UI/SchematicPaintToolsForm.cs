/*
 * A dialog for local retouching of a PNG. It loads the PNG into a 32bpp ARGB working bitmap and
 * lets the user paint tone, saturation, erase and clone adjustments with a round, soft-edged
 * brush. When the user applies, it saves the result to a temporary PNG. Mouse strokes are turned
 * into evenly spaced dabs; each dab maps view coordinates to image pixels and rewrites every pixel
 * inside the brush circle through a per-tool colour function. The view transform (_zoom, _panX,
 * _panY) is shared by drawing, hit-testing and every zoom command, so any change to one of them
 * must go through the same destination rectangle. The clone tool needs an Alt+click sample before
 * it will paint; its offset is fixed on the first dab of each stroke.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    /// <summary>
    /// 局部画笔：对齐 Photoshop 常用色调/污点工具（减淡、加深、饱和度、仿制图章等）；支持滚轮缩放与拖移。
    /// </summary>
    internal sealed class SchematicPaintToolsForm : Form
    {
        /// <summary>
        /// Pairs a tool kind with its display text; the combo box shows items through ToString, so
        /// the list displays that text instead of the enum name.
        /// </summary>
        private sealed class ToolComboItem
        {
            public SchematicPaintToolKind Kind { get; }
            private readonly string _display;

            public ToolComboItem(SchematicPaintToolKind kind, string display)
            {
                Kind = kind;
                _display = display;
            }

            public override string ToString() => _display;
        }

        private readonly string _sourcePng;
        /// <summary>
        /// Working copy that every tool edits in place. Reset replaces it and Dispose releases it;
        /// it is null only after disposal.
        /// </summary>
        private Bitmap _work;
        private readonly PictureBox _view;
        private readonly ComboBox _toolCombo;
        private readonly UiModernSlider _brushBar;
        private readonly UiModernSlider _hardnessBar;
        private readonly UiModernSlider _strengthBar;
        private readonly Label _valBrush;
        private readonly Label _valHardness;
        private readonly Label _valStrength;
        private readonly Label _status;
        private readonly Label _valZoom;
        /// <summary>
        /// True between a left-button press that starts a stroke and the matching mouse-up; mouse
        /// moves paint only while it is set.
        /// </summary>
        private bool _painting;
        /// <summary>
        /// View-space position of the previous dab, used to interpolate the next segment of the
        /// stroke.
        /// </summary>
        private Point _lastPt;

        /// <summary>仿制图章取样坐标与当前笔迹偏移（含左键按下后首次绘制锁定偏移）。</summary>
        private bool _cloneHasSample;
        /// <summary>
        /// Image-space pixel picked by Alt+click; it is valid only while _cloneHasSample is true.
        /// </summary>
        private int _cloneSampleX;
        private int _cloneSampleY;
        private bool _cloneOffsetSet;
        /// <summary>
        /// Offset from the sample to the first dab of the current stroke, stored as target minus
        /// sample; ApplyClone subtracts it to find each source pixel.
        /// </summary>
        private int _cloneDx;
        private int _cloneDy;

        /// <summary>
        /// Multiplier on top of the fit-to-view scale. 1 means the whole image fits the view; it is
        /// kept between 0.08 and 32 by ZoomAt.
        /// </summary>
        private float _zoom = 1f;
        /// <summary>
        /// Top-left corner of the drawn image in view pixels. It is kept as a float so repeated
        /// zoom steps do not accumulate rounding.
        /// </summary>
        private float _panX;
        private float _panY;
        private bool _panning;
        private Point _panLast;

        public string ResultPngPath { get; private set; }

        /// <summary>
        /// The initial tool only picks the combo entry. The image is loaded once here and again by
        /// Reset, always from the same source path.
        /// </summary>
        public SchematicPaintToolsForm(string sourcePng, SchematicPaintToolKind initialTool = SchematicPaintToolKind.Dodge)
        {
            _sourcePng = sourcePng;
            Text = "FireLorvara · 局部画笔";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_mask");
            SchematicModernDialog.ApplyShell(this, 1140, 800);
            MinimumSize = new Size(920, 660);

            using (var bmp = new Bitmap(sourcePng))
            {
                // Cloning into 32bpp ARGB gives every tool one pixel layout with an alpha channel,
                // which the eraser and clone blending depend on. The bitmap loaded from file is
                // disposed immediately afterwards.
                _work = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), PixelFormat.Format32bppArgb);
            }

            _toolCombo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 140,
                Margin = new Padding(0, 6, 16, 0)
            };
            foreach (SchematicPaintToolKind k in Enum.GetValues(typeof(SchematicPaintToolKind)))
            {
                _toolCombo.Items.Add(new ToolComboItem(k, ToolDisplayName(k)));
            }
            // The selected index is the enum's numeric value clamped into the item range, so an
            // out-of-range value still selects an existing entry.
            _toolCombo.SelectedIndex = Math.Max(0, Math.Min(_toolCombo.Items.Count - 1, (int)initialTool));
            _toolCombo.SelectedIndexChanged += (_, __) => UpdateStatusForTool();

            // The brush bar sets the diameter in image pixels (radius is half, at least 2).
            // Hardness and strength are percentages that PaintAt divides by 100.
            _brushBar = new UiModernSlider { Minimum = 4, Maximum = 240, Value = 48, Width = 180 };
            _hardnessBar = new UiModernSlider { Minimum = 0, Maximum = 100, Value = 70, Width = 180 };
            _strengthBar = new UiModernSlider { Minimum = 5, Maximum = 100, Value = 85, Width = 180 };
            _valBrush = ValLabel();
            _valHardness = ValLabel();
            _valStrength = ValLabel();
            SyncLabels();
            _brushBar.ValueChanged += (_, __) => SyncLabels();
            _hardnessBar.ValueChanged += (_, __) => SyncLabels();
            _strengthBar.ValueChanged += (_, __) => SyncLabels();

            _status = new Label
            {
                AutoSize = true,
                ForeColor = Color.FromArgb(100, 116, 139),
                Margin = new Padding(12, 10, 0, 0),
                Text = string.Empty
            };
            _valZoom = ValLabel();
            _valZoom.MinimumSize = new Size(56, 0);
            _valZoom.Text = "100%";

            _view = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Normal,
                BackColor = Color.FromArgb(32, 36, 44),
                Cursor = Cursors.Cross,
                TabStop = true
            };
            _view.Paint += OnViewPaint;
            _view.MouseDown += OnViewMouseDown;
            _view.MouseMove += OnViewMouseMove;
            _view.MouseUp += OnViewMouseUp;
            _view.MouseEnter += (_, __) => _view.Focus();
            _view.MouseWheel += OnViewMouseWheel;
            // Only the first resize that gives the view more than 10×10 pixels triggers a fit.
            // Later resizes leave zoom and pan untouched, so the user's framing survives window
            // resizing.
            _view.Resize += (_, __) =>
            {
                if (!_viewLayoutReady)
                {
                    if (_view.ClientSize.Width > 10 && _view.ClientSize.Height > 10)
                    {
                        _viewLayoutReady = true;
                        FitToView();
                    }
                    return;
                }
            };

            // DialogResult stays None so pressing the button does not close the form before the
            // save; the handler sets OK itself after writing the file.
            var ok = new Button { Text = "应用", Width = 110, Height = 34, DialogResult = DialogResult.None };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            var reset = new Button { Text = "重置", Width = 90, Height = 34 };
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleSecondaryButton(reset);
            ok.Click += (_, __) =>
            {
                // A GUID name avoids collisions in the temp folder. The form never deletes this
                // file; whoever reads ResultPngPath is left with it.
                var tmp = Path.Combine(Path.GetTempPath(), "evneria_paint_" + Guid.NewGuid().ToString("N") + ".png");
                _work.Save(tmp, ImageFormat.Png);
                ResultPngPath = tmp;
                DialogResult = DialogResult.OK;
                Close();
            };
            reset.Click += (_, __) =>
            {
                // The old bitmap is disposed before the reload. The clone sample is cleared
                // because its coordinates belonged to the discarded pixels.
                _work?.Dispose();
                using (var bmp = new Bitmap(_sourcePng))
                {
                    _work = bmp.Clone(new Rectangle(0, 0, bmp.Width, bmp.Height), PixelFormat.Format32bppArgb);
                }
                _cloneHasSample = false;
                _cloneOffsetSet = false;
                UpdateStatusForTool();
                FitToView();
                _view.Invalidate();
            };

            AcceptButton = ok;
            CancelButton = cancel;

            var header = UiTheme.CreateTextDialogHeader(
                "局部画笔",
                "对齐 PS：减淡/加深/饱和度/清晰度/高光/暗部/仿制图章；滚轮缩放，中键/右键拖移画布。");

            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                WrapContents = true,
                Padding = new Padding(12, 8, 12, 4)
            };
            toolbar.Controls.Add(MakeToolRow());
            toolbar.Controls.Add(MakeSliderRow("画笔大小", _brushBar, _valBrush));
            toolbar.Controls.Add(MakeSliderRow("硬度", _hardnessBar, _valHardness));
            toolbar.Controls.Add(MakeSliderRow("强度 / 不透明度", _strengthBar, _valStrength));
            toolbar.Controls.Add(MakeZoomRow());
            toolbar.Controls.Add(_status);

            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 52,
                Padding = new Padding(12, 8, 12, 8)
            };
            bottom.Controls.Add(ok);
            bottom.Controls.Add(cancel);
            bottom.Controls.Add(reset);

            var viewHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 0, 12, 0)
            };
            viewHost.Controls.Add(_view);

            Controls.Add(viewHost);
            Controls.Add(bottom);
            Controls.Add(toolbar);
            Controls.Add(header);

            // KeyPreview lets the form see the zoom shortcuts even while the combo box or a slider
            // has focus.
            KeyPreview = true;
            KeyDown += OnFormKeyDown;

            // Fitting again once the form is shown catches the final layout size, in case the
            // earlier resize fit ran at an intermediate size.
            Shown += (_, __) =>
            {
                FitToView();
                _view.Focus();
            };
            UpdateStatusForTool();
        }

        /// <summary>
        /// Set once by the first usable resize of the view, and never cleared.
        /// </summary>
        private bool _viewLayoutReady;

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _work?.Dispose();
                _work = null;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Falls back to Dodge when the combo has no selection, so painting always has a defined
        /// tool.
        /// </summary>
        private SchematicPaintToolKind CurrentTool
        {
            get
            {
                if (_toolCombo.SelectedItem is ToolComboItem item)
                    return item.Kind;
                return SchematicPaintToolKind.Dodge;
            }
        }

        private void SyncLabels()
        {
            _valBrush.Text = _brushBar.Value + " px";
            _valHardness.Text = _hardnessBar.Value + "%";
            _valStrength.Text = _strengthBar.Value + "%";
        }

        /// <summary>
        /// Only the clone tool has a status hint, and it reflects whether a sample exists. Every
        /// other tool clears the label.
        /// </summary>
        private void UpdateStatusForTool()
        {
            if (CurrentTool == SchematicPaintToolKind.Clone)
                _status.Text = _cloneHasSample
                    ? "Alt+单击可重新取样 · 当前已取样"
                    : "Alt+单击取样";
            else
                _status.Text = string.Empty;
        }

        private static string ToolDisplayName(SchematicPaintToolKind kind)
        {
            switch (kind)
            {
                case SchematicPaintToolKind.Eraser: return "橡皮擦";
                case SchematicPaintToolKind.Dodge: return "减淡";
                case SchematicPaintToolKind.Burn: return "加深";
                case SchematicPaintToolKind.Saturate: return "饱和度 +";
                case SchematicPaintToolKind.Desaturate: return "饱和度 −";
                case SchematicPaintToolKind.Clarity: return "清晰度";
                case SchematicPaintToolKind.Highlight: return "高光";
                case SchematicPaintToolKind.Shadow: return "暗部";
                case SchematicPaintToolKind.Clone: return "仿制图章";
                default: return kind.ToString();
            }
        }

        private static Label ValLabel() => new Label
        {
            AutoSize = true,
            MinimumSize = new Size(48, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.FromArgb(71, 85, 105),
            Margin = new Padding(6, 8, 16, 0)
        };

        /// <summary>
        /// Builds the label-plus-combo row; WrapContents false keeps the two on one line inside the
        /// wrapping toolbar.
        /// </summary>
        private Control MakeToolRow()
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 12, 4),
                Controls =
                {
                    new Label { Text = "工具", AutoSize = true, Margin = new Padding(0, 8, 8, 0), ForeColor = Color.FromArgb(51, 65, 85) },
                    _toolCombo
                }
            };
        }

        private static Control MakeSliderRow(string title, Control slider, Label value)
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 12, 4),
                Controls =
                {
                    new Label { Text = title, AutoSize = true, Margin = new Padding(0, 8, 8, 0), ForeColor = Color.FromArgb(51, 65, 85) },
                    slider,
                    value
                }
            };
        }

        private Control MakeZoomRow()
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 12, 4)
            };
            row.Controls.Add(new Label { Text = "缩放", AutoSize = true, Margin = new Padding(0, 8, 8, 0), ForeColor = Color.FromArgb(51, 65, 85) });
            row.Controls.Add(_valZoom);

            var fit = new Button { Text = "适应", Width = 56, Height = 28, Margin = new Padding(4, 4, 4, 0) };
            var act = new Button { Text = "100%", Width = 56, Height = 28, Margin = new Padding(0, 4, 4, 0) };
            UiTheme.StyleSecondaryButton(fit);
            UiTheme.StyleSecondaryButton(act);
            fit.Click += (_, __) => FitToView();
            act.Click += (_, __) => ZoomToActual();
            row.Controls.Add(fit);
            row.Controls.Add(act);
            return row;
        }

        /// <summary>
        /// Ctrl+0 fits, Ctrl+1 shows 1:1, and Ctrl with either plus or minus key zooms by 1.15
        /// about the view centre. Handled keys are marked so they do not reach other controls.
        /// </summary>
        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.D0)
            {
                FitToView();
                e.Handled = true;
                return;
            }

            if (e.Control && e.KeyCode == Keys.D1)
            {
                ZoomToActual();
                e.Handled = true;
                return;
            }

            if (e.Control && (e.KeyCode == Keys.Oemplus || e.KeyCode == Keys.Add))
            {
                ZoomAt(_view.ClientRectangle.Width / 2, _view.ClientRectangle.Height / 2, 1.15f);
                e.Handled = true;
                return;
            }

            if (e.Control && (e.KeyCode == Keys.OemMinus || e.KeyCode == Keys.Subtract))
            {
                ZoomAt(_view.ClientRectangle.Width / 2, _view.ClientRectangle.Height / 2, 1f / 1.15f);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Draws the checkerboard first so transparent areas of the image show it through. The
        /// image is then stretched into the rectangle given by the current zoom and pan.
        /// </summary>
        private void OnViewPaint(object sender, PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(Color.FromArgb(32, 36, 44));
            DrawChecker(g, _view.ClientRectangle);
            if (_work == null)
                return;

            var dest = GetImageDestRect();
            if (dest.Width < 1 || dest.Height < 1)
                return;

            // At 2.5× and above, nearest-neighbour keeps individual pixels sharp as blocks; below
            // that, bicubic smooths the downscaled or mildly enlarged image.
            g.InterpolationMode = _zoom >= 2.5f ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(_work, dest);
        }

        private void OnViewMouseWheel(object sender, MouseEventArgs e)
        {
            if (_work == null)
                return;
            // Each wheel event is one 1.15× step in or out, whatever the size of Delta.
            float factor = e.Delta > 0 ? 1.15f : 1f / 1.15f;
            ZoomAt(e.X, e.Y, factor);
        }

        /// <summary>
        /// Middle or right button starts panning; Alt+left samples for cloning; plain left starts a
        /// stroke. Alt+left never paints, even with a tool other than clone.
        /// </summary>
        private void OnViewMouseDown(object sender, MouseEventArgs e)
        {
            if (_work == null)
                return;

            if (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right)
            {
                _panning = true;
                _panLast = e.Location;
                _view.Cursor = Cursors.SizeAll;
                return;
            }

            if (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Alt) != 0)
            {
                if (CurrentTool == SchematicPaintToolKind.Clone && TryMapToImage(e.Location, out int ix0, out int iy0))
                {
                    _cloneSampleX = ix0;
                    _cloneSampleY = iy0;
                    _cloneHasSample = true;
                    _cloneOffsetSet = false;
                    UpdateStatusForTool();
                }
                return;
            }

            if (e.Button != MouseButtons.Left)
                return;

            // Without a sample the clone tool has no source, so the stroke is not started at all.
            if (CurrentTool == SchematicPaintToolKind.Clone && !_cloneHasSample)
                return;

            _painting = true;
            // Clearing the flag here makes the first dab of this stroke re-lock the clone offset.
            // Each stroke therefore starts its source at the sampled point.
            _cloneOffsetSet = false;
            _lastPt = e.Location;
            try
            {
                // Capturing the mouse keeps move and up events arriving when the cursor leaves the
                // view mid-stroke; any failure to capture is ignored.
                _view.Capture = true;
            }
            catch
            {
                // ignore
            }

            PaintAt(e.Location);
        }

        /// <summary>
        /// Pan deltas are applied in view pixels straight to the image's top-left. A stroke needs
        /// the left button still held, so a move without it paints nothing.
        /// </summary>
        private void OnViewMouseMove(object sender, MouseEventArgs e)
        {
            if (_panning && (e.Button == MouseButtons.Middle || e.Button == MouseButtons.Right))
            {
                _panX += e.X - _panLast.X;
                _panY += e.Y - _panLast.Y;
                _panLast = e.Location;
                _view.Invalidate();
                return;
            }

            if (!_painting || e.Button != MouseButtons.Left)
                return;

            // Dabs are spaced about one eighth of the brush size apart. Example: brush 48 gives
            // interval 6, and a 30 px move gives n = 5 dabs at t = 0.2 to 1.0. The previous point
            // is not repainted because t starts above 0.
            int step = Math.Max(1, (int)Distance(_lastPt, e.Location));
            int interval = Math.Max(1, _brushBar.Value / 8);
            int n = Math.Max(1, step / interval);
            for (int i = 1; i <= n; i++)
            {
                float t = i / (float)n;
                var pt = new Point(
                    (int)(_lastPt.X + (e.X - _lastPt.X) * t),
                    (int)(_lastPt.Y + (e.Y - _lastPt.Y) * t));
                PaintAt(pt);
            }

            _lastPt = e.Location;
        }

        /// <summary>
        /// Every button release ends both panning and painting and clears the clone offset, so the
        /// next stroke locks a fresh offset.
        /// </summary>
        private void OnViewMouseUp(object sender, MouseEventArgs e)
        {
            if (_panning)
            {
                _panning = false;
                _view.Cursor = Cursors.Cross;
            }

            _painting = false;
            _cloneOffsetSet = false;
            try
            {
                if (_view.Capture)
                    _view.Capture = false;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Applies one dab centred on the image pixel under viewPt; a point outside the drawn image
        /// does nothing. Pixels are read and written with GetPixel/SetPixel one at a time within
        /// the brush's bounding box.
        /// </summary>
        private void PaintAt(Point viewPt)
        {
            if (_work == null || !TryMapToImage(viewPt, out int cx, out int cy))
                return;

            if (CurrentTool == SchematicPaintToolKind.Clone)
            {
                if (!_cloneHasSample)
                    return;
                // The offset is taken from the first dab of the stroke and kept for the rest of
                // it, so the source moves in step with the brush.
                if (!_cloneOffsetSet)
                {
                    _cloneDx = cx - _cloneSampleX;
                    _cloneDy = cy - _cloneSampleY;
                    _cloneOffsetSet = true;
                }
            }

            float radius = Math.Max(2f, _brushBar.Value / 2f);
            float hardness = _hardnessBar.Value / 100f;
            float strength = _strengthBar.Value / 100f;
            // The two extra pixels pad the box around the circle. The box is clipped to the image,
            // with max bounds exclusive.
            int r = (int)Math.Ceiling(radius) + 2;
            int minX = Math.Max(0, cx - r);
            int minY = Math.Max(0, cy - r);
            int maxX = Math.Min(_work.Width, cx + r);
            int maxY = Math.Min(_work.Height, cy + r);

            float r2 = radius * radius;
            // Feather is the fraction of the radius over which the edge fades. It is at least
            // 0.05, so hardness 100% still divides by a non-zero width.
            float feather = Math.Max(0.05f, 1f - hardness);

            var kind = CurrentTool;
            for (int y = minY; y < maxY; y++)
            {
                for (int x = minX; x < maxX; x++)
                {
                    int dx = x - cx;
                    int dy = y - cy;
                    int d2 = dx * dx + dy * dy;
                    if (d2 > r2)
                        continue;

                    float d = (float)Math.Sqrt(d2) / radius;
                    // Full strength inside the hard core, then a linear falloff. Example: brush 48
                    // (radius 24), hardness 70%, pixel 21.6 px away: d = 0.9, edge = 1 − 0.2/0.3 ≈
                    // 0.33, and with strength 85% amt ≈ 0.28.
                    float edge = d <= hardness ? 1f : Math.Max(0f, 1f - (d - hardness) / feather);
                    float amt = strength * edge;
                    // Pixels whose effective amount is negligible are skipped, which saves the
                    // pixel read and write near the fade-out.
                    if (amt <= 0.0001f)
                        continue;

                    var px = _work.GetPixel(x, y);
                    Color dst;
                    switch (kind)
                    {
                        case SchematicPaintToolKind.Eraser:
                            dst = ApplyEraser(px, amt);
                            break;
                        case SchematicPaintToolKind.Dodge:
                            dst = ApplyDodge(px, amt);
                            break;
                        case SchematicPaintToolKind.Burn:
                            dst = ApplyBurn(px, amt);
                            break;
                        case SchematicPaintToolKind.Saturate:
                            dst = ApplySaturation(px, amt, increase: true);
                            break;
                        case SchematicPaintToolKind.Desaturate:
                            dst = ApplySaturation(px, amt, increase: false);
                            break;
                        case SchematicPaintToolKind.Clarity:
                            dst = ApplyClarity(px, amt);
                            break;
                        case SchematicPaintToolKind.Highlight:
                            dst = ApplyHighlight(px, amt);
                            break;
                        case SchematicPaintToolKind.Shadow:
                            dst = ApplyShadow(px, amt);
                            break;
                        case SchematicPaintToolKind.Clone:
                            // Clone reads its source from the same bitmap being painted, so pixels
                            // changed earlier in the stroke can become the source for later dabs.
                            dst = ApplyClone(px, x, y, amt);
                            break;
                        default:
                            continue;
                    }

                    _work.SetPixel(x, y, dst);
                }
            }

            _view.Invalidate();
        }

        /// <summary>
        /// Only alpha is scaled, and colour channels are left as they are. Example: alpha 255 with
        /// amt 0.5 gives 127.5, which rounds to 128.
        /// </summary>
        private static Color ApplyEraser(Color c, float amt)
        {
            float keep = 1f - amt;
            int a = (int)Math.Round(c.A * keep);
            return Color.FromArgb(Math.Max(0, Math.Min(255, a)), c.R, c.G, c.B);
        }

        /// <summary>
        /// Moves each colour channel toward 255 by at most 35% of the remaining headroom per dab.
        /// Example: channel 100 at amt 1 gives 100 + 155·0.35 ≈ 154.
        /// </summary>
        private static Color ApplyDodge(Color c, float amt)
        {
            float k = amt * 0.35f;
            return Color.FromArgb(c.A,
                DodgeChannel(c.R, k),
                DodgeChannel(c.G, k),
                DodgeChannel(c.B, k));
        }

        private static int DodgeChannel(int channel, float k)
        {
            return ClampByte(channel + (255 - channel) * k);
        }

        /// <summary>
        /// Scales each colour channel down by up to 35% per dab and keeps alpha. Example: 200 at
        /// amt 1 becomes 130.
        /// </summary>
        private static Color ApplyBurn(Color c, float amt)
        {
            float k = amt * 0.35f;
            float f = 1f - k;
            return Color.FromArgb(c.A,
                ClampByte(c.R * f),
                ClampByte(c.G * f),
                ClampByte(c.B * f));
        }

        /// <summary>
        /// Converts to HSL, moves saturation by up to 0.6 per dab clamped to [0, 1], and keeps hue,
        /// lightness and alpha.
        /// </summary>
        private static Color ApplySaturation(Color c, float amt, bool increase)
        {
            RgbToHsl(c.R, c.G, c.B, out float h, out float s, out float l);
            float delta = amt * 0.6f;
            s = increase ? Math.Min(1f, s + delta) : Math.Max(0f, s - delta);
            var rgb = HslToRgb(h, s, l);
            return Color.FromArgb(c.A, rgb.R, rgb.G, rgb.B);
        }

        /// <summary>
        /// Pushes each channel away from the pixel's own luminance by up to twice the difference.
        /// This raises colour contrast within the pixel; grey pixels, with all channels equal to
        /// the luminance, stay unchanged.
        /// </summary>
        private static Color ApplyClarity(Color c, float amt)
        {
            float lum = GetLuminance(c.R, c.G, c.B);
            float gain = amt * 2f;
            return Color.FromArgb(c.A,
                ClampByte(c.R + (c.R - lum) * gain),
                ClampByte(c.G + (c.G - lum) * gain),
                ClampByte(c.B + (c.B - lum) * gain));
        }

        /// <summary>
        /// Dodges only pixels brighter than luminance 140 on the 0–255 scale. Darker pixels pass
        /// through unchanged.
        /// </summary>
        private static Color ApplyHighlight(Color c, float amt)
        {
            float lum = GetLuminance(c.R, c.G, c.B);
            if (lum <= 140f)
                return c;
            return ApplyDodge(c, amt);
        }

        /// <summary>
        /// Burns only pixels darker than luminance 115. Together with the highlight tool this
        /// leaves the 115–140 band untouched by both.
        /// </summary>
        private static Color ApplyShadow(Color c, float amt)
        {
            float lum = GetLuminance(c.R, c.G, c.B);
            if (lum >= 115f)
                return c;
            return ApplyBurn(c, amt);
        }

        /// <summary>
        /// Reads the source at target minus offset and blends all four channels toward it by amt.
        /// When the source falls outside the image, the target pixel is kept.
        /// </summary>
        private Color ApplyClone(Color dst, int x, int y, float amt)
        {
            int sx = x - _cloneDx;
            int sy = y - _cloneDy;
            if (sx < 0 || sy < 0 || sx >= _work.Width || sy >= _work.Height)
                return dst;

            var src = _work.GetPixel(sx, sy);
            return Color.FromArgb(
                BlendChannel(dst.A, src.A, amt),
                BlendChannel(dst.R, src.R, amt),
                BlendChannel(dst.G, src.G, amt),
                BlendChannel(dst.B, src.B, amt));
        }

        /// <summary>
        /// Linear interpolation from dst toward src: amt 0 keeps dst and amt 1 gives src, rounded
        /// and clamped to 0–255.
        /// </summary>
        private static int BlendChannel(int dst, int src, float amt)
        {
            return ClampByte(dst + (src - dst) * amt);
        }

        /// <summary>
        /// Produces hue in degrees in [0, 360) and saturation and lightness in [0, 1]. A pixel
        /// whose channels are all equal gets hue 0 and saturation 0.
        /// </summary>
        private static void RgbToHsl(int r, int g, int b, out float h, out float s, out float l)
        {
            float rf = r / 255f, gf = g / 255f, bf = b / 255f;
            float max = Math.Max(rf, Math.Max(gf, bf));
            float min = Math.Min(rf, Math.Min(gf, bf));
            l = (max + min) / 2f;
            if (Math.Abs(max - min) < 1e-6f)
            {
                h = 0f;
                s = 0f;
                return;
            }

            float d = max - min;
            // The divisor depends on which half of the lightness range the pixel is in, so
            // saturation stays within [0, 1] for both light and dark colours.
            s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
            // The +6 when green is less than blue wraps negative hues from the red sector into the
            // top of the range.
            if (Math.Abs(max - rf) < 1e-6f)
                h = (gf - bf) / d + (gf < bf ? 6f : 0f);
            else if (Math.Abs(max - gf) < 1e-6f)
                h = (bf - rf) / d + 2f;
            else
                h = (rf - gf) / d + 4f;
            h *= 60f;
        }

        /// <summary>
        /// Inverse of RgbToHsl. Zero saturation short-circuits to grey, and alpha is left for the
        /// caller to set.
        /// </summary>
        private static Color HslToRgb(float h, float s, float l)
        {
            if (s <= 1e-6f)
            {
                int v = ClampByte(l * 255f);
                return Color.FromArgb(v, v, v);
            }

            // Normalises any hue, including negatives, into [0, 360) before choosing one of the
            // six 60° sectors.
            h = (h % 360f + 360f) % 360f;
            float c = (1f - Math.Abs(2f * l - 1f)) * s;
            float x = c * (1f - Math.Abs((h / 60f % 2f) - 1f));
            float m = l - c / 2f;
            float r1, g1, b1;
            if (h < 60f)
            {
                r1 = c; g1 = x; b1 = 0f;
            }
            else if (h < 120f)
            {
                r1 = x; g1 = c; b1 = 0f;
            }
            else if (h < 180f)
            {
                r1 = 0f; g1 = c; b1 = x;
            }
            else if (h < 240f)
            {
                r1 = 0f; g1 = x; b1 = c;
            }
            else if (h < 300f)
            {
                r1 = x; g1 = 0f; b1 = c;
            }
            else
            {
                r1 = c; g1 = 0f; b1 = x;
            }

            return Color.FromArgb(
                ClampByte((r1 + m) * 255f),
                ClampByte((g1 + m) * 255f),
                ClampByte((b1 + m) * 255f));
        }

        /// <summary>
        /// Weighted sum on the 0–255 scale with weights 0.299, 0.587 and 0.114, used as the
        /// brightness reference for clarity, highlight and shadow.
        /// </summary>
        private static float GetLuminance(int r, int g, int b)
        {
            return 0.299f * r + 0.587f * g + 0.114f * b;
        }

        /// <summary>
        /// Rounds, then clamps to 0–255, so every channel formula can overshoot freely before
        /// conversion.
        /// </summary>
        private static int ClampByte(float v)
        {
            return Math.Max(0, Math.Min(255, (int)Math.Round(v)));
        }

        /// <summary>
        /// Maps proportionally across the drawn rectangle. Example: destination at X 100 with width
        /// 400 for an 800 px wide image; view X 300 gives (200/400)·800 = 400.
        /// </summary>
        private bool TryMapToImage(Point viewPt, out int ix, out int iy)
        {
            ix = iy = 0;
            if (_work == null)
                return false;

            var dest = GetImageDestRect();
            if (dest.Width < 1 || dest.Height < 1 || !dest.Contains(viewPt))
                return false;

            ix = (int)((viewPt.X - dest.X) / (float)dest.Width * _work.Width);
            iy = (int)((viewPt.Y - dest.Y) / (float)dest.Height * _work.Height);
            return ix >= 0 && iy >= 0 && ix < _work.Width && iy < _work.Height;
        }

        /// <summary>
        /// Scale is the fit scale times _zoom, and pan is the top-left corner. Drawing, hit-testing
        /// and zooming all go through this one rectangle, so they stay consistent.
        /// </summary>
        private Rectangle GetImageDestRect()
        {
            if (_work == null || _view.ClientSize.Width < 1 || _view.ClientSize.Height < 1)
                return Rectangle.Empty;

            float baseScale = FitScale(_view.ClientSize, _work.Size);
            float scale = baseScale * _zoom;
            int dw = Math.Max(1, (int)Math.Round(_work.Width * scale));
            int dh = Math.Max(1, (int)Math.Round(_work.Height * scale));
            return new Rectangle((int)Math.Round(_panX), (int)Math.Round(_panY), dw, dh);
        }

        /// <summary>
        /// Resets _zoom to 1 (whole image visible) and centres the image in the view.
        /// </summary>
        private void FitToView()
        {
            if (_work == null || _view.ClientSize.Width < 1 || _view.ClientSize.Height < 1)
                return;

            _zoom = 1f;
            float baseScale = FitScale(_view.ClientSize, _work.Size);
            int dw = Math.Max(1, (int)Math.Round(_work.Width * baseScale));
            int dh = Math.Max(1, (int)Math.Round(_work.Height * baseScale));
            _panX = (_view.ClientSize.Width - dw) / 2f;
            _panY = (_view.ClientSize.Height - dh) / 2f;
            SyncZoomLabel();
            _view.Invalidate();
        }

        /// <summary>
        /// Chooses _zoom so the effective scale is exactly 1 and centres the image. Example: a fit
        /// scale of 0.5 gives _zoom 2.
        /// </summary>
        private void ZoomToActual()
        {
            if (_work == null || _view.ClientSize.Width < 1 || _view.ClientSize.Height < 1)
                return;

            float baseScale = FitScale(_view.ClientSize, _work.Size);
            if (baseScale < 1e-6f)
                return;

            float cx = _view.ClientSize.Width / 2f;
            float cy = _view.ClientSize.Height / 2f;
            _zoom = 1f / baseScale;
            _panX = cx - _work.Width * 0.5f * 1f;
            _panY = cy - _work.Height * 0.5f * 1f;
            SyncZoomLabel();
            _view.Invalidate();
        }

        /// <summary>
        /// Keeps the image point under (viewX, viewY) fixed while scaling. u and v are that point's
        /// fractions of the old rectangle, and the new top-left is placed so the same fractions
        /// land back on it.
        /// </summary>
        private void ZoomAt(int viewX, int viewY, float factor)
        {
            if (_work == null || factor <= 0f)
                return;

            var oldDest = GetImageDestRect();
            if (oldDest.Width < 1 || oldDest.Height < 1)
            {
                // When no usable rectangle exists yet, fitting first gives the fractions a
                // non-zero width and height to divide by.
                FitToView();
                oldDest = GetImageDestRect();
            }

            float u = (viewX - oldDest.X) / (float)oldDest.Width;
            float v = (viewY - oldDest.Y) / (float)oldDest.Height;

            _zoom = ClampZoom(_zoom * factor, 0.08f, 32f);
            float baseScale = FitScale(_view.ClientSize, _work.Size);
            float scale = baseScale * _zoom;
            float newW = Math.Max(1f, _work.Width * scale);
            float newH = Math.Max(1f, _work.Height * scale);

            _panX = viewX - u * newW;
            _panY = viewY - v * newH;
            SyncZoomLabel();
            _view.Invalidate();
        }

        /// <summary>
        /// Shows the effective on-screen scale, fit scale times _zoom, rather than _zoom itself.
        /// Fit therefore can read below 100%, and 1:1 always reads 100%.
        /// </summary>
        private void SyncZoomLabel()
        {
            if (_valZoom == null)
                return;
            if (_work == null || _view.ClientSize.Width < 1)
            {
                _valZoom.Text = "—";
                return;
            }

            float baseScale = FitScale(_view.ClientSize, _work.Size);
            var pct = (int)Math.Round(baseScale * _zoom * 100f);
            _valZoom.Text = pct + "%";
        }

        /// <summary>
        /// Largest uniform scale at which the whole image fits the view; it returns 1 when either
        /// size is empty.
        /// </summary>
        private static float FitScale(Size view, Size img)
        {
            if (img.Width < 1 || img.Height < 1 || view.Width < 1 || view.Height < 1)
                return 1f;
            return Math.Min(view.Width / (float)img.Width, view.Height / (float)img.Height);
        }

        private static float ClampZoom(float v, float lo, float hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        /// <summary>
        /// Fills 10 px tiles from the bounds' origin, alternating two dark shades by the parity of
        /// the tile row plus column.
        /// </summary>
        private static void DrawChecker(Graphics g, Rectangle bounds)
        {
            using (var dark = new SolidBrush(Color.FromArgb(40, 44, 52)))
            using (var light = new SolidBrush(Color.FromArgb(28, 31, 38)))
            {
                for (int y = bounds.Top; y < bounds.Bottom; y += 10)
                    for (int x = bounds.Left; x < bounds.Right; x += 10)
                    {
                        bool alt = ((x / 10) + (y / 10)) % 2 != 0;
                        g.FillRectangle(alt ? dark : light, x, y, 10, 10);
                    }
            }
        }

        /// <summary>
        /// Straight-line distance in view pixels, which sets how many dabs a mouse move produces.
        /// </summary>
        private static float Distance(Point a, Point b)
        {
            int dx = a.X - b.X;
            int dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
