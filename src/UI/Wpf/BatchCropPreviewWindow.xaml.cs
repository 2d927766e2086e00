/*
 * Lets the user place a fixed-aspect crop on a picture shape by dragging a dashed rectangle over a
 * thumbnail or moving two sliders, and exposes the chosen centre as CropCenterXPercent and
 * CropCenterYPercent on a 0–100 scale. The constructor reads the source image's pixel size and
 * loads the thumbnail, each through a temporary PNG copy that is deleted afterwards. The crop size
 * comes from PictureBatchCropOps.CropRectForAspect in source pixels and is turned into 0–1
 * fractions, which are scaled to the canvas when drawing. Sliders and drags both write the centre,
 * and the _syncing flag stops slider events from echoing back while code sets slider values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.CSharp.RuntimeBinder;
using EVNERIA.Services;
using EVNERIA.Services.Schematic;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using PpShapeFormat = Microsoft.Office.Interop.PowerPoint.PpShapeFormat;

namespace EVNERIA.UI.Wpf {
    internal partial class BatchCropPreviewWindow : Window {
        private readonly Shape _previewPicture;
        private readonly double _aspectWOverH;
        /// <summary>
        /// Source pixel size, or an estimate from the shape size when it cannot be read. It is used
        /// to turn the pixel crop rectangle into 0–1 fractions of the image.
        /// </summary>
        private readonly int _sourcePixelW;
        private readonly int _sourcePixelH;
        /// <summary>
        /// True while code writes the slider values, so CenterSlider_OnValueChanged ignores those
        /// writes instead of treating them as user input.
        /// </summary>
        private bool _syncing;
        private bool _dragging;
        /// <summary>
        /// Mouse position and crop centre (0–1) taken at mouse-down. Each move is applied as an
        /// offset from these, not added step by step.
        /// </summary>
        private Point _dragStart;
        private Point _dragCenterNorm;

        public float CropCenterXPercent { get; private set; } = 50f;
        public float CropCenterYPercent { get; private set; } = 50f;

        public BatchCropPreviewWindow(Shape previewPicture, double aspectWOverH, int batchCount, string modeLabel) {
            WpfWindowHelper.EnsureDialogResources();
            // Slider values set in XAML can raise ValueChanged during InitializeComponent; the
            // guard keeps that from touching the crop state.
            _syncing = true;
            InitializeComponent();
            _syncing = false;
            _previewPicture = previewPicture ?? throw new ArgumentNullException("previewPicture");
            // A zero, negative or tiny ratio falls back to 1:1, so the crop math always gets a
            // positive aspect.
            _aspectWOverH = aspectWOverH <= 0.000001 ? 1.0 : aspectWOverH;
            LblHint.Text = batchCount > 1
                ? string.Format(CultureInfo.CurrentCulture, "将对 {0} 张图应用相同裁切位置与比例（{1}）。拖动虚线框选择保留区域。", batchCount, modeLabel)
                : string.Format(CultureInfo.CurrentCulture, "拖动虚线框选择保留区域（{0}）。", modeLabel);
            LblAspect.Text = string.Format(CultureInfo.InvariantCulture, "目标比例 宽:高 = {0:0.###}:1", _aspectWOverH);
            if (!TryLoadSourcePixels(out _sourcePixelW, out _sourcePixelH)) {
                // Falls back to four pixels per shape unit with a 64-pixel floor. For example, a
                // 120×90 shape gives 480×360.
                _sourcePixelW = Math.Max(64, (int)Math.Round(previewPicture.Width * 4f));
                _sourcePixelH = Math.Max(64, (int)Math.Round(previewPicture.Height * 4f));
            }
            LoadThumbnail();
            LoadValuesToUi();
            // ActualWidth is zero before layout and RedrawCropOverlay skips canvases under 10 px,
            // so the overlay is drawn on load and again on every resize.
            Loaded += (_, __) => RedrawCropOverlay();
            CropCanvas.SizeChanged += (_, __) => RedrawCropOverlay();
        }

        private bool TryLoadSourcePixels(out int w, out int h) {
            w = h = 0;
            // The resolved source is copied to this unique temp path, so the finally block only
            // ever deletes the copy and never the source file.
            string tmp = Path.Combine(Path.GetTempPath(), "evneria-bcrop-prev-" + Guid.NewGuid().ToString("N") + ".png");
            try {
                SchematicOriginStore.EnsureOrigin(_previewPicture);
                var src = SemImageIntrinsicsTags.TryGetNmPerPixel(_previewPicture, out _)
                    ? SchematicOriginStore.ResolveSourcePngForProcess(_previewPicture)
                    : SchematicOriginStore.ResolveSourcePngForProcess(_previewPicture);
                if (string.IsNullOrEmpty(src) || !File.Exists(src))
                    src = SchematicPictureIo.ExportPngHiRes(_previewPicture);
                if (string.IsNullOrEmpty(src) || !File.Exists(src)) return false;
                if (!string.Equals(src, tmp, StringComparison.OrdinalIgnoreCase))
                    File.Copy(src, tmp, true);
                // Unchanged reads the file as stored, with no channel or depth conversion, so the
                // reported width and height are the file's own.
                using (var mat = OpenCvSharp.Cv2.ImRead(tmp, OpenCvSharp.ImreadModes.Unchanged)) {
                    if (mat.Empty()) return false;
                    w = mat.Width;
                    h = mat.Height;
                    return w > 1 && h > 1;
                }
            } catch {
                // Any failure reports false, and the constructor then uses the estimated size.
                return false;
            } finally {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        private void LoadThumbnail() {
            string tmp = Path.Combine(Path.GetTempPath(), "evneria-bcrop-thumb-" + Guid.NewGuid().ToString("N") + ".png");
            try {
                SchematicOriginStore.EnsureOrigin(_previewPicture);
                var src = SchematicOriginStore.ResolveSourcePngForProcess(_previewPicture);
                if (string.IsNullOrEmpty(src) || !File.Exists(src))
                    src = SchematicPictureIo.ExportPngHiRes(_previewPicture);
                if (!string.IsNullOrEmpty(src) && File.Exists(src)) {
                    if (!string.Equals(src, tmp, StringComparison.OrdinalIgnoreCase))
                        File.Copy(src, tmp, true);
                } else {
                    ((dynamic)_previewPicture).Export(tmp, PpShapeFormat.ppShapeFormatPNG);
                }
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad decodes the whole file at EndInit, so the temp file can be deleted in the
                // finally block. Freeze makes the bitmap immutable.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(tmp);
                bi.EndInit();
                bi.Freeze();
                ImgMain.Source = bi;
            } catch {
                // A failed load leaves the image empty, but the crop overlay is still drawn.
                ImgMain.Source = null;
            } finally {
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        private void LoadValuesToUi() {
            _syncing = true;
            SlCenterX.Value = CropCenterXPercent;
            SlCenterY.Value = CropCenterYPercent;
            _syncing = false;
        }

        private void CenterSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            if (_syncing) return;
            CropCenterXPercent = (float)SlCenterX.Value;
            CropCenterYPercent = (float)SlCenterY.Value;
            RedrawCropOverlay();
        }

        private void CropCanvas_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            // A drag starts only when a valid crop rectangle exists.
            if (!TryGetCropNorm(out var rectNorm)) return;
            _dragging = true;
            _dragStart = e.GetPosition(CropCanvas);
            // The drag starts from the centre of the clamped rectangle as drawn, not from the raw
            // percentages, so the box does not jump on the first move.
            _dragCenterNorm = new Point(rectNorm.X + rectNorm.Width * 0.5, rectNorm.Y + rectNorm.Height * 0.5);
            CropCanvas.CaptureMouse();
        }

        private void CropCanvas_OnMouseMove(object sender, MouseEventArgs e) {
            if (!_dragging || CropCanvas.ActualWidth < 10 || CropCanvas.ActualHeight < 10) return;
            Point p = e.GetPosition(CropCanvas);
            // The mouse delta is a fraction of the canvas. On a 400 px wide canvas, a 40 px drag
            // gives dx 0.1, moving the centre from 0.5 to 0.6.
            double dx = (p.X - _dragStart.X) / CropCanvas.ActualWidth;
            double dy = (p.Y - _dragStart.Y) / CropCanvas.ActualHeight;
            if (!TryGetCropSizeNorm(out double wNorm, out double hNorm)) return;
            double cx = Clamp01(_dragCenterNorm.X + dx);
            double cy = Clamp01(_dragCenterNorm.Y + dy);
            double halfW = wNorm * 0.5;
            double halfH = hNorm * 0.5;
            // The centre is limited so the box stays inside the image. With wNorm 0.6, halfW is
            // 0.3 and cx is kept in [0.3, 0.7], so 0.9 becomes 0.7.
            cx = Clamp01(Math.Max(halfW, Math.Min(1.0 - halfW, cx)));
            cy = Clamp01(Math.Max(halfH, Math.Min(1.0 - halfH, cy)));
            CropCenterXPercent = (float)(cx * 100.0);
            CropCenterYPercent = (float)(cy * 100.0);
            // The sliders mirror the drag, and the guard stops them from rewriting the centre.
            _syncing = true;
            SlCenterX.Value = CropCenterXPercent;
            SlCenterY.Value = CropCenterYPercent;
            _syncing = false;
            RedrawCropOverlay();
        }

        private void CropCanvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            _dragging = false;
            CropCanvas.ReleaseMouseCapture();
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e) {
            DialogResult = true;
            Close();
        }

        private void RedrawCropOverlay() {
            // Every child is removed, and the crop rectangle is rebuilt from scratch on each call.
            CropCanvas.Children.Clear();
            if (CropCanvas.ActualWidth < 10 || CropCanvas.ActualHeight < 10) return;
            if (!TryGetCropNorm(out var rectNorm)) return;
            double x = rectNorm.X * CropCanvas.ActualWidth;
            double y = rectNorm.Y * CropCanvas.ActualHeight;
            double w = rectNorm.Width * CropCanvas.ActualWidth;
            double h = rectNorm.Height * CropCanvas.ActualHeight;
            // Width and height are at least 4 px, so a very thin crop stays visible and clickable.
            var border = new System.Windows.Shapes.Rectangle {
                Width = Math.Max(4, w),
                Height = Math.Max(4, h),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Color.FromArgb((byte)40, (byte)255, (byte)255, (byte)255)),
            };
            CropCanvas.Children.Add(border);
            Canvas.SetLeft(border, x);
            Canvas.SetTop(border, y);
        }

        private bool TryGetCropSizeNorm(out double wNorm, out double hNorm) {
            wNorm = hNorm = 0.0;
            if (_sourcePixelW < 2 || _sourcePixelH < 2) return false;
            // Only the width and height of the returned rectangle are used here. TryGetCropNorm
            // places the box again from the centre percentages.
            var cropPx = PictureBatchCropOps.CropRectForAspect(
                _sourcePixelW, _sourcePixelH, _aspectWOverH,
                CropCenterXPercent / 100.0, CropCenterYPercent / 100.0);
            wNorm = cropPx.Width / (double)_sourcePixelW;
            hNorm = cropPx.Height / (double)_sourcePixelH;
            // A crop that rounds to zero size counts as failure, which stops both drawing and
            // dragging.
            return wNorm > 0.000001 && hNorm > 0.000001;
        }

        private bool TryGetCropNorm(out Rect norm) {
            norm = default;
            if (!TryGetCropSizeNorm(out double wNorm, out double hNorm)) return false;
            double cxn = CropCenterXPercent / 100.0;
            double cyn = CropCenterYPercent / 100.0;
            // The left edge is the centre minus half the width, clamped to [0, 1 − wNorm]. For
            // example, wNorm 0.6 with cx 0.9 gives 0.6, which is clamped to 0.4.
            double x0 = Math.Max(0.0, Math.Min(1.0 - wNorm, cxn - wNorm * 0.5));
            double y0 = Math.Max(0.0, Math.Min(1.0 - hNorm, cyn - hNorm * 0.5));
            norm = new Rect(x0, y0, wNorm, hNorm);
            return true;
        }

        private static double Clamp01(double v) => Math.Max(0.0, Math.Min(1.0, v));
    }
}
