/*
 * A WPF dialog for choosing the sampling region on a PowerPoint picture and the placement and gap
 * of a same-size side panel, kept in an InsetFigureUserOptions object. The constructor builds the
 * options, forces rectangular same-size magnify mode, exports the shape to a temporary PNG for the
 * preview and loads the values into the controls. The sliders and mouse drags both write the
 * sample centre and radius into UserOptions and redraw a dashed overlay. The _syncing flag makes
 * control handlers return early while code itself sets control values. OK stores the remaining
 * control state, syncs the gap to an edge margin and closes with DialogResult true.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    internal partial class SidePanelMagnifyOptionsWindow : Window
    {
        private readonly Microsoft.Office.Interop.PowerPoint.Shape _mainPicture;
        private readonly bool _resampleMode;
        /// <summary>
        /// True while code assigns control values, so change handlers skip writing partly updated
        /// control state into UserOptions.
        /// </summary>
        private bool _syncing;
        private bool _dragging;
        /// <summary>
        /// The pointer position and the normalized sample rectangle at drag start; each move is
        /// measured from these, so offsets never accumulate rounding.
        /// </summary>
        private Point _dragStart;
        private Rect _dragSampleNorm;

        public InsetFigureUserOptions UserOptions { get; private set; }

        public SidePanelMagnifyOptionsWindow(
            Microsoft.Office.Interop.PowerPoint.Shape mainPicture,
            InsetFigureUserOptions initial,
            int batchCount,
            bool resampleMode)
        {
            WpfWindowHelper.EnsureDialogResources();
            // XAML can raise change events while it sets initial control values, and UserOptions
            // is still null then; the flag makes those handlers return early.
            _syncing = true;
            InitializeComponent();
            _syncing = false;

            _mainPicture = mainPicture ?? throw new ArgumentNullException(nameof(mainPicture));
            _resampleMode = resampleMode;
            // A null initial falls back to default options before the snapshot is taken.
            UserOptions = InsetFigureUserOptions.FromSnapshot((initial ?? new InsetFigureUserOptions()).ToStyleSnapshot());
            // This dialog only produces rectangular, same-size side panels, and OK applies these
            // three settings again.
            UserOptions.LocalMagnifySameSizeAsMainRight = true;
            UserOptions.LocalSampleUseCircle = false;
            UserOptions.LocalMagnifyUseCircle = false;

            Title = resampleMode ? "旁置同尺寸 · 再取样" : "旁置同尺寸 · 取样";
            LblHint.Text = batchCount > 1
                ? string.Format(CultureInfo.CurrentCulture, "将对 {0} 张主图应用相同取样与旁置参数。取样框宽高比与主图一致。", batchCount)
                : "拖动虚线框调整取样区（宽高比锁定与主图相同）；确认后生成同尺寸旁置放大图。";

            // Guards against a near-zero height; a 400 by 300 picture gives 1.333.
            var ar = _mainPicture.Height > 0.001f ? _mainPicture.Width / _mainPicture.Height : 1f;
            LblAspectHint.Text = string.Format(CultureInfo.InvariantCulture, "主图宽高比 ≈ {0:0.###}:1，取样框保持相同比例。", ar);

            LoadThumbnail();
            LoadValuesToUi();

            Loaded += (_, __) => RedrawSampleOverlay();
            SampleCanvas.SizeChanged += (_, __) => RedrawSampleOverlay();
        }

        private void LoadThumbnail()
        {
            // A new GUID per call gives each export its own temporary file.
            var tmp = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evneria-sidepanel-prev-" + Guid.NewGuid().ToString("N") + ".png");
            try
            {
                ((dynamic)_mainPicture).Export(tmp, Microsoft.Office.Interop.PowerPoint.PpShapeFormat.ppShapeFormatPNG);
                var bi = new BitmapImage();
                bi.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open and the
                // finally block can delete it.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.UriSource = new Uri(tmp);
                bi.EndInit();
                bi.Freeze();
                ImgMain.Source = bi;
            }
            catch
            {
                // If the export fails the preview stays empty, and TryGetImageContentRect falls
                // back to the shape's own size.
                ImgMain.Source = null;
            }
            finally
            {
                // Delete errors are ignored so cleanup never hides the preview result.
                try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
            }
        }

        private void LoadValuesToUi()
        {
            _syncing = true;
            SlSampleX.Value = UserOptions.LocalSampleCenterXPercent;
            SlSampleY.Value = UserOptions.LocalSampleCenterYPercent;
            SlSampleRadius.Value = UserOptions.LocalSampleRadiusPercent;
            ApplyPlacementToRadios(UserOptions.SidePanelPlacement);
            ChkJournalGap.IsChecked = UserOptions.SidePanelGapUseJournal;
            TxtGapMm.Text = UserOptions.SidePanelGapMm.ToString("0.##", CultureInfo.InvariantCulture);
            ChkFitColumn.IsChecked = UserOptions.SidePanelFitToJournalColumn;
            UpdateGapEnabled();
            _syncing = false;
        }

        private void SampleSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncing)
                return;
            // One handler serves all three sliders, so it reads each of them.
            UserOptions.LocalSampleCenterXPercent = (float)SlSampleX.Value;
            UserOptions.LocalSampleCenterYPercent = (float)SlSampleY.Value;
            UserOptions.LocalSampleRadiusPercent = (float)SlSampleRadius.Value;
            RedrawSampleOverlay();
        }

        private void Placement_OnChanged(object sender, RoutedEventArgs e)
        {
            if (_syncing)
                return;
            UserOptions.SidePanelPlacement = ReadPlacementFromRadios();
        }

        private void GapOption_OnChanged(object sender, RoutedEventArgs e)
        {
            if (_syncing)
                return;
            UserOptions.SidePanelGapUseJournal = ChkJournalGap.IsChecked == true;
            // Text that does not parse, or a negative value, keeps the previous gap without any
            // message, while the journal checkbox is still applied.
            if (float.TryParse(TxtGapMm.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var g)
                && g >= 0f)
            {
                UserOptions.SidePanelGapMm = g;
            }
            UpdateGapEnabled();
        }

        private void UpdateGapEnabled()
        {
            // The manual millimetre gap is editable only when the journal gap is not used.
            TxtGapMm.IsEnabled = ChkJournalGap.IsChecked != true;
        }

        private void SampleCanvas_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // TryGetSampleNorm always succeeds, so in practice only a missing or too-small content
            // rectangle stops a drag.
            if (!TryGetSampleNorm(out var norm))
                return;
            if (!TryGetImageContentRect(out _))
                return;
            _dragging = true;
            _dragStart = e.GetPosition(SampleCanvas);
            _dragSampleNorm = norm;
            SampleCanvas.CaptureMouse();
        }

        private void SampleCanvas_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging || !TryGetImageContentRect(out var content) || content.Width < 10 || content.Height < 10)
                return;
            var p = e.GetPosition(SampleCanvas);
            // The offset is scaled by the displayed image size; a 50 px move over 200 px of
            // content gives dx 0.25, which moves the centre by 25 percentage points.
            var dx = (p.X - _dragStart.X) / content.Width;
            var dy = (p.Y - _dragStart.Y) / content.Height;
            // The centre comes from the clamped start rectangle, so a box pushed in from an edge
            // starts the drag at its visible centre, not at the stored percentage.
            var cx = Clamp01(_dragSampleNorm.X + _dragSampleNorm.Width * 0.5 + dx);
            var cy = Clamp01(_dragSampleNorm.Y + _dragSampleNorm.Height * 0.5 + dy);
            UserOptions.LocalSampleCenterXPercent = (float)(cx * 100.0);
            UserOptions.LocalSampleCenterYPercent = (float)(cy * 100.0);
            // Without the guard, setting the sliders would re-enter SampleSlider_OnValueChanged
            // and redraw an extra time.
            _syncing = true;
            SlSampleX.Value = UserOptions.LocalSampleCenterXPercent;
            SlSampleY.Value = UserOptions.LocalSampleCenterYPercent;
            _syncing = false;
            RedrawSampleOverlay();
        }

        private void SampleCanvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            _dragging = false;
            SampleCanvas.ReleaseMouseCapture();
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            UserOptions.LocalSampleUseCircle = false;
            UserOptions.LocalMagnifyUseCircle = false;
            UserOptions.LocalMagnifySameSizeAsMainRight = true;
            UserOptions.SidePanelGapUseJournal = ChkJournalGap.IsChecked == true;
            UserOptions.SidePanelFitToJournalColumn = ChkFitColumn.IsChecked == true;
            if (float.TryParse(TxtGapMm.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var g) && g >= 0f)
                UserOptions.SidePanelGapMm = g;
            UserOptions.SidePanelPlacement = ReadPlacementFromRadios();
            // Runs after the gap fields are set so that it sees the final gap values.
            InsetSidePanelService.SyncGapToEdgeMarginPt(UserOptions);
            DialogResult = true;
            Close();
        }

        private void RedrawSampleOverlay()
        {
            // The canvas holds only the overlay, so clearing it removes the previous rectangle.
            SampleCanvas.Children.Clear();
            if (!TryGetImageContentRect(out var content) || !TryGetSampleNorm(out var norm))
                return;

            var left = content.X + norm.X * content.Width;
            var top = content.Y + norm.Y * content.Height;
            var w = norm.Width * content.Width;
            var h = norm.Height * content.Height;

            var rect = new Rectangle
            {
                Width = Math.Max(4, w),
                Height = Math.Max(4, h),
                Stroke = Brushes.White,
                StrokeThickness = 1.5,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Color.FromArgb(40, 255, 255, 255))
            };
            SampleCanvas.Children.Add(rect);
            Canvas.SetLeft(rect, left);
            Canvas.SetTop(rect, top);
        }

        /// <summary>图片按 Uniform 适应 Canvas 内边，预览坐标须与运行时一致。</summary>
        private bool TryGetImageContentRect(out Rect content)
        {
            // Mirrors Uniform stretch centred in the canvas. For a 300 by 200 canvas and a 400 by
            // 300 image the scale is min(0.75, 0.667) = 0.667, giving 266.7 by 200 at left 16.7,
            // top 0.
            content = default;
            var cw = SampleCanvas.ActualWidth;
            var ch = SampleCanvas.ActualHeight;
            if (cw < 10 || ch < 10)
                return false;

            double iw;
            double ih;
            if (ImgMain.Source != null && ImgMain.Source.Width > 1 && ImgMain.Source.Height > 1)
            {
                iw = ImgMain.Source.Width;
                ih = ImgMain.Source.Height;
            }
            else
            {
                // Without a usable bitmap the shape size in points gives the aspect ratio, with
                // each side at least 1.
                iw = Math.Max(1.0, _mainPicture.Width);
                ih = Math.Max(1.0, _mainPicture.Height);
            }

            var scale = Math.Min(cw / iw, ch / ih);
            var dw = iw * scale;
            var dh = ih * scale;
            var left = (cw - dw) * 0.5;
            var top = (ch - dh) * 0.5;
            content = new Rect(left, top, dw, dh);
            return content.Width >= 4 && content.Height >= 4;
        }

        private bool TryGetSampleNorm(out Rect norm)
        {
            norm = default;
            // The centre is clamped to 0–100 percent. The side length is twice the radius
            // fraction, kept within 0.06–0.9, and radii below 1 count as 1. Width and height are
            // equal fractions, so on screen the box has the picture's aspect ratio.
            var cx = (float)Math.Max(0, Math.Min(100, UserOptions.LocalSampleCenterXPercent)) / 100f;
            var cy = (float)Math.Max(0, Math.Min(100, UserOptions.LocalSampleCenterYPercent)) / 100f;
            var sw = Math.Max(0.06f, Math.Min(0.9f, 2f * (Math.Max(1, UserOptions.LocalSampleRadiusPercent) / 100f)));
            var sh = sw;
            // Shifts the box inward to stay inside the picture: centre 90 and radius 20 give side
            // 0.4 and left min(0.6, 0.7) = 0.6.
            var left = Math.Max(0, Math.Min(1 - sw, cx - sw * 0.5));
            var top = Math.Max(0, Math.Min(1 - sh, cy - sh * 0.5));
            norm = new Rect(left, top, sw, sh);
            return true;
        }

        private static double Clamp01(double v) => Math.Max(0, Math.Min(1, v));

        private void ApplyPlacementToRadios(InsetSidePanelPlacement p)
        {
            RbPlaceRight.IsChecked = p == InsetSidePanelPlacement.Right;
            RbPlaceLeft.IsChecked = p == InsetSidePanelPlacement.Left;
            RbPlaceAbove.IsChecked = p == InsetSidePanelPlacement.Above;
            RbPlaceBelow.IsChecked = p == InsetSidePanelPlacement.Below;
            // An unknown placement value leaves no radio checked, so Right is selected.
            if (RbPlaceRight.IsChecked != true && RbPlaceLeft.IsChecked != true && RbPlaceAbove.IsChecked != true && RbPlaceBelow.IsChecked != true)
                RbPlaceRight.IsChecked = true;
        }

        /// <summary>
        /// Reads the radios in a fixed order and returns Right when none of the others is checked.
        /// </summary>
        private InsetSidePanelPlacement ReadPlacementFromRadios()
        {
            if (RbPlaceLeft.IsChecked == true) return InsetSidePanelPlacement.Left;
            if (RbPlaceAbove.IsChecked == true) return InsetSidePanelPlacement.Above;
            if (RbPlaceBelow.IsChecked == true) return InsetSidePanelPlacement.Below;
            return InsetSidePanelPlacement.Right;
        }
    }
}
