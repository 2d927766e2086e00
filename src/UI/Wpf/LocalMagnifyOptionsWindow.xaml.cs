/*
 * Hosts a modal WPF dialog for editing local-magnify inset options. It uses sliders paired with
 * text boxes, shape and connector combo boxes, and two OLE colours held in fields. The constructor
 * loads a template (given, or read from the style store), sets the slider ranges and copies the
 * template values into the controls. It then wires change events so that every edit rebuilds an
 * options object and redraws a scaled, non-interactive preview on a canvas. The shared
 * _syncingValues flag stops slider and text-box handlers from echoing each other during
 * programmatic updates. Pressing generate turns the controls into an InsetFigureUserOptions, saves
 * its style snapshot and closes the dialog with a true result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EVNERIA.Services;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace EVNERIA.UI.Wpf
{
    internal partial class LocalMagnifyOptionsWindow : Window
    {
        /// <summary>预览主图坐标系宽度（pt）。</summary>
        private const float PreviewMainW = 360f;
        /// <summary>预览主图坐标系高度（pt）。</summary>
        private const float PreviewMainH = 240f;

        /// <summary>预设颜色（OLE 值 0x00BBGGRR）。</summary>
        private static readonly int[] PresetLineColors =
        {
            5999312, 255, 33023, 65535, 65280, 16776960, 16711680,
        };

        /// <summary>
        /// PowerPoint application handed to the colour picker dialog; it is required, and the
        /// constructor throws when it is null.
        /// </summary>
        private readonly Application _pptApp;
        /// <summary>
        /// Starting values. This is also the source for settings with no control here (anchor, edge
        /// margin, inset ratio) and the fallback dash style in ReadSelectedDashStyle.
        /// </summary>
        private readonly InsetFigureUserOptions _template;
        /// <summary>
        /// Re-entrancy guard: while it is true, slider ValueChanged handlers and SyncTextToSlider
        /// return at once. Writing a slider from code therefore does not rewrite its text box or
        /// trigger extra preview redraws.
        /// </summary>
        private bool _syncingValues;
        /// <summary>
        /// Current connector line colour and concave fill colour, in OLE 0x00BBGGRR form. Both are
        /// changed by the colour pickers and preset buttons and read by BuildOptions and the
        /// preview.
        /// </summary>
        private int _lineColorOleRgb;
        private int _concaveFillOleRgb;

        /// <summary>对话框确认后返回的参数快照。</summary>
        public InsetFigureUserOptions UserOptions { get; private set; }

        public LocalMagnifyOptionsWindow(Application app, InsetFigureUserOptions initial)
        {
            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            _pptApp = app ?? throw new ArgumentNullException(nameof(app));
            // With no initial options, the stored style (or its default) becomes the template.
            _template = initial ?? InsetFigureUserOptions.FromSnapshot(InsetFigureStyleStore.LoadOrDefault());
            // UserOptions starts from the template's snapshot and only BtnGenerate_OnClick
            // replaces it with the edited values, so a cancelled dialog still exposes
            // template-based options rather than null.
            UserOptions = InsetFigureUserOptions.FromSnapshot(_template.ToStyleSnapshot());
            _lineColorOleRgb = _template.DecorLineColorOleRgb;
            // A template line colour of exactly 0xFFFFFF is not used as is; the line colour starts
            // from the concave fill colour instead.
            if (_lineColorOleRgb == 0xFFFFFF)
            {
                _lineColorOleRgb = _template.LocalConcaveFillOleRgb;
            }

            _concaveFillOleRgb = _template.LocalConcaveFillOleRgb;

            // Ranges must be set before LoadValuesToUi assigns values, because a WPF Slider
            // coerces Value into [Minimum, Maximum]. With the default maximum of 10, a stored
            // value such as 250 would become 10. The same min and max are also used to clamp typed
            // text.
            BindInt(SlSampleX, TxtSampleX, 0, 100);
            BindInt(SlSampleY, TxtSampleY, 0, 100);
            BindInt(SlSampleRadius, TxtSampleRadius, 3, 45);
            BindInt(SlOuterScale, TxtOuterScale, 120, 800);
            BindInt(SlOuterW, TxtOuterW, 40, 160);
            BindInt(SlOuterH, TxtOuterH, 40, 160);
            BindInt(SlInnerScale, TxtInnerScale, 60, 100);
            BindInt(SlCornerR, TxtCornerR, 0, 50);
            // Distance may be negative, which places the magnified region on the opposite side of
            // the chosen direction in TryComputePreviewLayout.
            BindInt(SlDistance, TxtDistance, -240, 480);
            BindInt(SlDirection, TxtDirection, -180, 180);
            BindInt(SlSmallOpen, TxtSmallOpen, 20, 300);
            BindInt(SlLargeOpen, TxtLargeOpen, 20, 300);
            BindInt(SlConcaveIntensity, TxtConcaveIntensity, 0, 80);
            BindInt(SlConcaveOpacity, TxtConcaveOpacity, 0, 100);
            // Line weight is the only fractional pair: one decimal shown, tick step 0.5.
            BindFloat(SlLineWt, TxtLineWt, 0.5, 6, 1);

            BuildPresetColorButtons();
            // Runs before the combo-box handlers below are attached, so the initial selections do
            // not fire them; LoadValuesToUi updates the enabled states itself.
            LoadValuesToUi();

            // Connector changes toggle the concave-only rows. Sample-shape changes can alter the
            // resolved outer shape when it follows the sample. Outer-shape changes toggle the
            // corner-radius row.
            CbConnector.SelectionChanged += (_, _) =>
            {
                UpdateConcaveRowsEnabled();
                RefreshPreview();
            };
            CbSampleShape.SelectionChanged += (_, _) =>
            {
                UpdateOuterShapeFollowHint();
                RefreshPreview();
            };
            CbOuterShape.SelectionChanged += (_, _) =>
            {
                UpdateCornerRowsEnabled();
                RefreshPreview();
            };
            CbDash.SelectionChanged += (_, _) => RefreshPreview();
            ChkShowSample.Checked += (_, _) => RefreshPreview();
            ChkShowSample.Unchecked += (_, _) => RefreshPreview();

            // RefreshPreview ignores calls before the window is loaded, so the Loaded handler
            // draws the first preview after the window has been fitted to the screen. Later canvas
            // resizes redraw it at the new size.
            PreviewCanvas.SizeChanged += (_, _) => RefreshPreview();
            Loaded += (_, _) =>
            {
                FitWindowToWorkArea();
                RefreshPreview();
            };
        }

        /// <summary>
        /// 保证窗口不会比当前显示器工作区更大（否则底部操作栏会被截掉），
        /// 超出部分时压缩 Width/Height 并交给滚动条承接。
        /// </summary>
        private void FitWindowToWorkArea()
        {
            // Keeps a 24-unit margin inside the work area. Example: a 1080-high work area gives
            // MaxHeight 1056 unless MinHeight is larger, and a Height of 1200 is then reduced to
            // 1056.
            Rect work = SystemParameters.WorkArea;
            MaxWidth = Math.Max(MinWidth, work.Width - 24);
            MaxHeight = Math.Max(MinHeight, work.Height - 24);
            if (Width > MaxWidth)
            {
                Width = MaxWidth;
            }

            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }
        }

        /// <summary>依次初始化样本区/放大区形状、尺寸与连接线相关控件。</summary>
        private void LoadValuesToUi()
        {
            // Raising the guard makes the slider assignments below skip their ValueChanged
            // handlers, which is why each text box is filled explicitly afterwards.
            _syncingValues = true;
            CbSampleShape.SelectedIndex = _template.LocalSampleUseCircle ? 0 : 1;
            // Outer shape index 0 means follow the sample shape, 1 means ellipse and 2 means
            // rectangle, matching ResolveOuterUseCircle. When the stored shapes agree, index 0 is
            // chosen, so an explicit choice equal to the sample shape comes back as follow.
            if (_template.LocalMagnifyUseCircle == _template.LocalSampleUseCircle)
            {
                CbOuterShape.SelectedIndex = 0;
            }
            else
            {
                CbOuterShape.SelectedIndex = _template.LocalMagnifyUseCircle ? 1 : 2;
            }

            SlSampleX.Value = _template.LocalSampleCenterXPercent;
            SlSampleY.Value = _template.LocalSampleCenterYPercent;
            SlSampleRadius.Value = _template.LocalSampleRadiusPercent;
            SlOuterScale.Value = _template.LocalMagnifyOuterScalePercent;
            SlOuterW.Value = _template.LocalMagnifyRectWidthPercent;
            SlOuterH.Value = _template.LocalMagnifyRectHeightPercent;
            SlInnerScale.Value = _template.LocalMagnifyInnerImageScalePercent;
            SlCornerR.Value = _template.LocalMagnifyCornerRadiusPercent;
            SlDistance.Value = _template.LocalMagnifyDistancePt;
            SlDirection.Value = _template.LocalMagnifyDirectionDeg;
            SlLineWt.Value = _template.DecorLineWeightPt;
            SlSmallOpen.Value = _template.LocalConcaveSmallOpenDeg;
            SlLargeOpen.Value = _template.LocalConcaveLargeOpenDeg;
            SlConcaveIntensity.Value = _template.LocalConcaveIntensityPercent;
            SlConcaveOpacity.Value = _template.LocalConcaveFillOpacityPercent;

            TxtSampleX.Text = FormatInt(_template.LocalSampleCenterXPercent);
            TxtSampleY.Text = FormatInt(_template.LocalSampleCenterYPercent);
            TxtSampleRadius.Text = FormatInt(_template.LocalSampleRadiusPercent);
            TxtOuterScale.Text = FormatInt(_template.LocalMagnifyOuterScalePercent);
            TxtOuterW.Text = FormatInt(_template.LocalMagnifyRectWidthPercent);
            TxtOuterH.Text = FormatInt(_template.LocalMagnifyRectHeightPercent);
            TxtInnerScale.Text = FormatInt(_template.LocalMagnifyInnerImageScalePercent);
            TxtCornerR.Text = FormatInt(_template.LocalMagnifyCornerRadiusPercent);
            TxtDistance.Text = FormatInt(_template.LocalMagnifyDistancePt);
            TxtDirection.Text = FormatInt(_template.LocalMagnifyDirectionDeg);
            // Same one-decimal format as the BindFloat handler, e.g. 1.5 shows as "1.5" and 2 as
            // "2".
            TxtLineWt.Text =
                _template.DecorLineWeightPt.ToString("0.#", CultureInfo.InvariantCulture);
            TxtSmallOpen.Text = FormatInt(_template.LocalConcaveSmallOpenDeg);
            TxtLargeOpen.Text = FormatInt(_template.LocalConcaveLargeOpenDeg);
            TxtConcaveIntensity.Text = FormatInt(_template.LocalConcaveIntensityPercent);
            TxtConcaveOpacity.Text = FormatInt(_template.LocalConcaveFillOpacityPercent);

            ChkShowSample.IsChecked = _template.DrawDashedBox;
            CbConnector.SelectedIndex = ConnectorStyleToIndex(_template.LocalConnectorStyle);
            // Dash styles are matched by the numeric Tag of each combo item rather than by
            // position.
            SelectDashStyle(_template.DecorDashStyle);

            RefreshColorHints();
            UpdateConcaveRowsEnabled();
            UpdateCornerRowsEnabled();
            // The guard is lowered before RefreshPreview; during the constructor that call still
            // draws nothing because the window is not yet loaded.
            _syncingValues = false;
            RefreshPreview();
        }

        /// <summary>按 PowerPoint <c>MsoLineDashStyle</c> 数值在下拉栏中定位实线/虚线等预设。</summary>
        private void SelectDashStyle(int msoValue)
        {
            // Items that are not ComboBoxItem, or whose Tag is not an integer string, are skipped.
            for (int i = 0; i < CbDash.Items.Count; i++)
            {
                if (CbDash.Items[i] is not ComboBoxItem item)
                {
                    continue;
                }

                if (item.Tag is string tag &&
                    int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out int tagValue) &&
                    tagValue == msoValue)
                {
                    CbDash.SelectedIndex = i;
                    return;
                }
            }

            // No item matched the value, so the first item is selected.
            CbDash.SelectedIndex = 0;
        }

        /// <summary>根据 <see cref="PresetLineColors"/> 构建颜色预设方块按钮。</summary>
        private void BuildPresetColorButtons()
        {
            // Cleared first so the panel holds exactly one button per preset colour.
            PresetColors.Children.Clear();
            foreach (int oleRgb in PresetLineColors)
            {
                var fill = OleToMediaColor(oleRgb);
                var btn = new Button
                {
                    Style = (Style)FindResource("PresetColorBtn"),
                    Background = new SolidColorBrush(fill),
                    Tag = oleRgb,
                };
                // Each preset sets both the line colour and the concave fill colour, taking the
                // value from the button's Tag assigned just above.
                btn.Click += (_, _) =>
                {
                    if (btn.Tag is int v)
                    {
                        _lineColorOleRgb = v;
                        _concaveFillOleRgb = v;
                        RefreshColorHints();
                        RefreshPreview();
                    }
                };
                PresetColors.Children.Add(btn);
            }
        }

        /// <summary>刷新线条/凹形填充色按钮下的十六进制提示文字。</summary>
        private void RefreshColorHints()
        {
            TxtLineHex.Text = DescribeOleColor(_lineColorOleRgb);
            TxtConcaveHex.Text = DescribeOleColor(_concaveFillOleRgb);
        }

        /// <summary>仅当连线样式为「凹形多边形填充」时启用凹形相关参数行。</summary>
        private void UpdateConcaveRowsEnabled()
        {
            // Index 2 is the Concave entry, per ConnectorStyleToIndex.
            bool concave = CbConnector.SelectedIndex == 2;
            SlSmallOpen.IsEnabled = concave;
            TxtSmallOpen.IsEnabled = concave;
            SlLargeOpen.IsEnabled = concave;
            TxtLargeOpen.IsEnabled = concave;
            SlConcaveIntensity.IsEnabled = concave;
            TxtConcaveIntensity.IsEnabled = concave;
            SlConcaveOpacity.IsEnabled = concave;
            TxtConcaveOpacity.IsEnabled = concave;
            BtnConcaveFill.IsEnabled = concave;
            TxtConcaveHex.IsEnabled = concave;
        }

        /// <summary>仅当局部放大区不是椭圆/圆 时才允许调整圆角半径。</summary>
        private void UpdateCornerRowsEnabled()
        {
            bool circle = ResolveOuterUseCircle();
            SlCornerR.IsEnabled = !circle;
            TxtCornerR.IsEnabled = !circle;
        }

        /// <summary>
        /// 采样区形状变化后，放大区形状可能为 <c>跟随采样区</c>，因此同步刷新圆角参数行的可用状态。
        /// </summary>
        private void UpdateOuterShapeFollowHint()
        {
            UpdateCornerRowsEnabled();
        }

        /// <summary>综合采样/放大区形状选择框返回是否使用椭圆。</summary>
        private bool ResolveOuterUseCircle()
        {
            // Index 1 forces an ellipse and index 2 a rectangle. Any other index, including 0
            // (follow) or -1 (nothing selected), follows the sample shape, where sample index 0
            // means circle.
            if (CbOuterShape.SelectedIndex == 1)
            {
                return true;
            }

            if (CbOuterShape.SelectedIndex == 2)
            {
                return false;
            }

            return CbSampleShape.SelectedIndex == 0;
        }

        /// <summary>
        /// 预览：绘制主图、采样框、放大区与连线示意，不可交互。
        /// 主图与放大区整体按比例缩放并居中到预览画布。
        /// </summary>
        private void RefreshPreview()
        {
            // Guards calls made before the named canvas exists or before the window is loaded; the
            // Loaded handler triggers the first real draw.
            if (PreviewCanvas == null || !IsLoaded)
            {
                return;
            }

            // The whole canvas is rebuilt on every call; nothing from the previous preview is
            // kept.
            PreviewCanvas.Children.Clear();
            InsetFigureUserOptions opt = BuildOptions();
            // If the sample region is too small or is clipped away, the canvas stays empty.
            if (!TryComputePreviewLayout(opt, out PreviewRect main, out PreviewRect sample, out PreviewRect magnify))
            {
                return;
            }

            const double pad = 18;
            // Uses the laid-out size when it is larger than 10, otherwise the size set on the
            // canvas itself.
            double cw = PreviewCanvas.ActualWidth > 10
                ? PreviewCanvas.ActualWidth
                : PreviewCanvas.Width;
            double ch = PreviewCanvas.ActualHeight > 10
                ? PreviewCanvas.ActualHeight
                : PreviewCanvas.Height;
            if (cw < 10 || ch < 10)
            {
                return;
            }

            // The bounding box of both the main image and the magnified region is fitted, since
            // the magnified region can lie outside the main image or at negative coordinates.
            float minX = Math.Min(main.L, magnify.L);
            float minY = Math.Min(main.T, magnify.T);
            float maxX = Math.Max(main.L + main.W, magnify.L + magnify.W);
            float maxY = Math.Max(main.T + main.H, magnify.T + magnify.H);
            float stackW = Math.Max(1, maxX - minX);
            float stackH = Math.Max(1, maxY - minY);
            // A uniform scale fits the bounding box into the canvas minus 18 px of padding per
            // side, and ox/oy centre the leftover space. Example: a 400×300 canvas and a 500×240
            // box give scale min(364/500, 264/240) = 0.728, ox = 18, and oy = 18 + (264 −
            // 174.72)/2 = 62.64.
            double scale = Math.Min((cw - pad * 2) / stackW, (ch - pad * 2) / stackH);
            double ox = pad + (cw - pad * 2 - stackW * scale) * 0.5;
            double oy = pad + (ch - pad * 2 - stackH * scale) * 0.5;

            // Maps a preview-coordinate point to canvas pixels. The main image, sample, magnified
            // region and connector all go through it, so they stay aligned.
            Point map(float x, float y) =>
                new(ox + (x - minX) * scale, oy + (y - minY) * scale);

            // The background rectangle is added first so later shapes draw on top of it.
            PreviewCanvas.Children.Add(new Rectangle
            {
                Width = cw,
                Height = ch,
                Fill = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
            });

            Point tl = map(main.L, main.T);
            Point br = map(main.L + main.W, main.T + main.H);
            var mainRect = new Rectangle
            {
                Width = Math.Max(1, br.X - tl.X),
                Height = Math.Max(1, br.Y - tl.Y),
                Fill = new LinearGradientBrush(
                    Color.FromRgb(209, 213, 219),
                    Color.FromRgb(156, 163, 175),
                    45d),
                Stroke = new SolidColorBrush(Color.FromRgb(107, 114, 128)),
                StrokeThickness = 1.2,
            };
            Canvas.SetLeft(mainRect, tl.X);
            Canvas.SetTop(mainRect, tl.Y);
            PreviewCanvas.Children.Add(mainRect);

            Color lineMedia = OleToMediaColor(_lineColorOleRgb);
            Color fillMedia = OleToMediaColor(_concaveFillOleRgb);
            var strokeBrush = new SolidColorBrush(lineMedia);
            // Opacity percent is clamped to 0.05–1.0, so 0 % still gives alpha round(255 × 0.05) =
            // 13, and 100 % gives 255.
            double fillOpacity = Math.Max(0.05, Math.Min(1.0, opt.LocalConcaveFillOpacityPercent / 100.0));
            var fillBrush = new SolidColorBrush(Color.FromArgb(
                (byte)Math.Round(255 * fillOpacity),
                fillMedia.R,
                fillMedia.G,
                fillMedia.B));
            // Stroke is at least 1.2 px: a weight of 1 pt gives 1.2, and 3 pt gives 2.85.
            double strokeW = Math.Max(1.2, opt.DecorLineWeightPt * 0.95);

            bool sampleCircle = opt.LocalSampleUseCircle;
            bool magnifyCircle = opt.LocalMagnifyUseCircle;

            // The dashed sample outline is drawn only when the show-sample box is checked. The
            // magnified region is always drawn, and the connector is drawn last, on top.
            if (opt.DrawDashedBox)
            {
                DrawRegion(sample, sampleCircle, map, strokeBrush, strokeW, true,
                    new SolidColorBrush(Color.FromRgb(229, 231, 235)));
            }

            DrawRegion(magnify, magnifyCircle, map, strokeBrush, strokeW, false,
                new SolidColorBrush(Color.FromRgb(203, 213, 225)));

            DrawConnectorPreview(opt, sample, magnify, map, strokeBrush, fillBrush, strokeW);
        }

        /// <summary>
        /// 绘制局部放大区与采样区之间的连接关系：
        /// 凹形样式绘制填充多边形，其余样式绘制一条或两条直线。
        /// </summary>
        private void DrawConnectorPreview(
            InsetFigureUserOptions opt,
            PreviewRect sample,
            PreviewRect magnify,
            Func<float, float, Point> map,
            SolidColorBrush lineBrush,
            SolidColorBrush fillBrush,
            double strokeW)
        {
            // The None style draws no connector.
            if (opt.LocalConnectorStyle == LocalMagnifyConnectorStyle.None)
            {
                return;
            }

            // The concave polygon is used only when the builder succeeds and returns at least
            // three points. Otherwise, even for the Concave style, drawing falls through to the
            // straight-line segments below.
            if (opt.LocalConnectorStyle == LocalMagnifyConnectorStyle.Concave &&
                LocalMagnifyConnectorBuilder.TryBuildConcavePath(
                    sample.L,
                    sample.T,
                    sample.W,
                    sample.H,
                    magnify.L,
                    magnify.T,
                    magnify.W,
                    magnify.H,
                    opt,
                    out List<(float X, float Y)> path)
                && path != null && path.Count >= 3)
            {
                var geo = new StreamGeometry();
                using (StreamGeometryContext ctx = geo.Open())
                {
                    Point p0 = map(path[0].X, path[0].Y);
                    // The figure is filled and closed, so the last point joins back to the first
                    // without repeating it.
                    ctx.BeginFigure(p0, isFilled: true, isClosed: true);
                    for (int i = 1; i < path.Count; i++)
                    {
                        Point pi = map(path[i].X, path[i].Y);
                        ctx.LineTo(pi, isStroked: true, isSmoothJoin: true);
                    }
                }

                // Freezing makes the finished geometry read-only once it has been fully written.
                geo.Freeze();
                // The stroke uses the fill brush at a thinner width (at least 0.8 px), so the
                // polygon edges take the fill colour rather than the line colour.
                PreviewCanvas.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = geo,
                    Fill = fillBrush,
                    Stroke = fillBrush,
                    StrokeThickness = Math.Max(0.8, strokeW * 0.35),
                    StrokeLineJoin = PenLineJoin.Round,
                });
                return;
            }

            // If this builder also fails, no connector is drawn; the second segment is drawn only
            // when the builder reports one.
            if (LocalMagnifyConnectorBuilder.TryBuildLineSegments(
                    sample.L,
                    sample.T,
                    sample.W,
                    sample.H,
                    magnify.L,
                    magnify.T,
                    magnify.W,
                    magnify.H,
                    opt,
                    out InsetFigureService.InsetConnectorSegment a,
                    out InsetFigureService.InsetConnectorSegment b,
                    out bool hasSecond))
            {
                AddPreviewLine(a, map, lineBrush, strokeW);
                if (hasSecond)
                {
                    AddPreviewLine(b, map, lineBrush, strokeW);
                }
            }
        }

        /// <summary>在预览 Canvas 上绘制单条直线连接段。</summary>
        private void AddPreviewLine(
            InsetFigureService.InsetConnectorSegment seg,
            Func<float, float, Point> map,
            SolidColorBrush brush,
            double strokeW)
        {
            // Endpoints go through the same transform as the regions, so segment coordinates are
            // in preview units.
            Point p1 = map(seg.X1, seg.Y1);
            Point p2 = map(seg.X2, seg.Y2);
            var line = new System.Windows.Shapes.Line
            {
                X1 = p1.X,
                Y1 = p1.Y,
                X2 = p2.X,
                Y2 = p2.Y,
                Stroke = brush,
                StrokeThickness = strokeW,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            };
            PreviewCanvas.Children.Add(line);
        }

        /// <summary>在预览 Canvas 上绘制矩形或椭圆采样框/局部放大区。</summary>
        private void DrawRegion(
            PreviewRect r,
            bool circle,
            Func<float, float, Point> map,
            SolidColorBrush stroke,
            double strokeW,
            bool dashed,
            SolidColorBrush fill = null)
        {
            // Width and height come from mapping both corners, with a 1 px minimum so degenerate
            // regions stay visible.
            Point p0 = map(r.L, r.T);
            Point p1 = map(r.L + r.W, r.T + r.H);
            double w = Math.Max(1, p1.X - p0.X);
            double h = Math.Max(1, p1.Y - p0.Y);
            Shape shape;
            if (circle)
            {
                shape = new Ellipse { Width = w, Height = h };
            }
            else
            {
                shape = new Rectangle { Width = w, Height = h };
            }

            shape.Stroke = stroke;
            shape.StrokeThickness = strokeW;
            // A transparent fill is used when no brush is passed.
            shape.Fill = fill ?? Brushes.Transparent;
            if (dashed)
            {
                // The dash pattern is in multiples of stroke thickness: 3 on, 2 off.
                shape.StrokeDashArray = new DoubleCollection { 3, 2 };
            }

            Canvas.SetLeft(shape, p0.X);
            Canvas.SetTop(shape, p0.Y);
            PreviewCanvas.Children.Add(shape);
        }

        /// <summary>
        /// 预览坐标系下主图 / 采样区 / 局部放大区三个矩形的位置与尺寸
        /// （与 PowerPoint 中被放大区域与局部放大视图之间的示意关系一致）。
        /// </summary>
        private static bool TryComputePreviewLayout(
            InsetFigureUserOptions opt,
            out PreviewRect main,
            out PreviewRect sample,
            out PreviewRect magnify)
        {
            // 主图固定为 360 × 240 的预览坐标系，采样区按百分比定位并裁剪到主图内。
            // 放大区以采样区几何中心为基准，按「距离 / 方向」偏移。
            main = new PreviewRect(0f, 0f, PreviewMainW, PreviewMainH);
            // Outputs are defaulted so every false return leaves them zeroed.
            sample = default;
            magnify = default;
            if (opt == null)
            {
                return false;
            }

            float features = Math.Min(PreviewMainW, PreviewMainH);
            // The sample radius is a percentage of the main image's shorter side (240), at least 1
            // %. Example: 20 % gives r = 48, so a centre at 50 %/50 % (180, 120) yields a 96×96
            // box at (132, 72).
            float r = features * (Math.Max(1f, opt.LocalSampleRadiusPercent) / 100f);
            if (r < 2f)
            {
                return false;
            }

            // Centre percentages are clamped to 0–100 before scaling, so the centre always lies on
            // the main image.
            float cx = PreviewMainW * (Math.Max(0f, Math.Min(100f, opt.LocalSampleCenterXPercent)) / 100f);
            float cy = PreviewMainH * (Math.Max(0f, Math.Min(100f, opt.LocalSampleCenterYPercent)) / 100f);
            float l = cx - r;
            float t = cy - r;
            float w = r * 2;
            float h = r * 2;
            // Parts outside the main image are trimmed. Example: centre X at 0 % with r = 48 gives
            // l = −48, so the width shrinks to 48 and l becomes 0.
            if (l < 0)
            {
                w += l;
                l = 0;
            }

            if (t < 0)
            {
                h += t;
                t = 0;
            }

            if (l + w > PreviewMainW)
            {
                w = PreviewMainW - l;
            }

            if (t + h > PreviewMainH)
            {
                h = PreviewMainH - t;
            }

            // Fails when clipping leaves less than 2 units in either direction.
            if (w < 2f || h < 2f)
            {
                return false;
            }

            sample = new PreviewRect(l, t, w, h);

            float sampleCx = l + w * 0.5f;
            float sampleCy = t + h * 0.5f;
            // The outer scale is at least 1.2. A circular sample gives a square magnified region
            // sized from its larger side; a rectangular one scales width and height separately.
            // Example: a 96×96 sample at 250 % gives 240×240.
            float outerScale = Math.Max(1.2f, opt.LocalMagnifyOuterScalePercent / 100f);
            float outerW;
            float outerH;
            if (opt.LocalSampleUseCircle)
            {
                outerW = outerH = Math.Max(w, h) * outerScale;
            }
            else
            {
                outerW = w * outerScale;
                outerH = h * outerScale;
            }

            // Direction is in degrees, counter-clockwise from the positive X axis, and distance
            // runs from the sample centre to the magnified region's centre. Example: centre (180,
            // 120), distance 200, direction 0 and size 240 give a top-left of (260, 0); direction
            // 90 instead gives (60, −200).
            double rad = opt.LocalMagnifyDirectionDeg * Math.PI / 180.0;
            float dx = (float)(opt.LocalMagnifyDistancePt * Math.Cos(rad));
            // 方向角为正时向上偏移（屏幕坐标 Y 轴向下）。
            float dy = (float)(-opt.LocalMagnifyDistancePt * Math.Sin(rad));
            // PreviewRect 的 L/T 对应局部放大区的左上角。
            float mx = sampleCx + dx - outerW * 0.5f;
            float my = sampleCy + dy - outerH * 0.5f;
            magnify = new PreviewRect(mx, my, outerW, outerH);
            return true;
        }

        /// <summary>
        /// Snapshots the current control state into a new options object. Most values come straight
        /// from slider values. Line weight is parsed from its text box with the slider as fallback,
        /// so a typed but uncommitted value is included. Anchor, edge margin and inset ratio are
        /// copied from the template, and LocalMagnifySameSizeAsMainRight is always false.
        /// </summary>
        private InsetFigureUserOptions BuildOptions()
        {
            bool circleSample = CbSampleShape.SelectedIndex == 0;
            return new InsetFigureUserOptions
            {
                Anchor = _template.Anchor,
                EdgeMarginPt = _template.EdgeMarginPt,
                InsetToMainShortEdgeRatio = _template.InsetToMainShortEdgeRatio,

                DecorLineWeightPt = ParseFloat(TxtLineWt.Text, (float)SlLineWt.Value),
                DecorDashStyle = ReadSelectedDashStyle(),
                DecorLineColorOleRgb = _lineColorOleRgb,
                DrawDashedBox = ChkShowSample.IsChecked == true,

                LocalSampleCenterXPercent = (float)SlSampleX.Value,
                LocalSampleCenterYPercent = (float)SlSampleY.Value,
                LocalSampleRadiusPercent = (float)SlSampleRadius.Value,
                LocalSampleUseCircle = circleSample,

                LocalMagnifyOuterScalePercent = (float)SlOuterScale.Value,
                LocalMagnifyDirectionDeg = (float)SlDirection.Value,
                LocalMagnifyDistancePt = (float)SlDistance.Value,

                LocalConnectorStyle = IndexToConnectorStyle(CbConnector.SelectedIndex),
                LocalConcaveSmallOpenDeg = (float)SlSmallOpen.Value,
                LocalConcaveLargeOpenDeg = (float)SlLargeOpen.Value,
                LocalConcaveIntensityPercent = (float)SlConcaveIntensity.Value,
                LocalConcaveFillOleRgb = _concaveFillOleRgb,
                LocalConcaveFillOpacityPercent = (float)SlConcaveOpacity.Value,

                LocalMagnifyUseCircle = ResolveOuterUseCircle(),
                LocalMagnifyRectWidthPercent = (float)SlOuterW.Value,
                LocalMagnifyRectHeightPercent = (float)SlOuterH.Value,
                LocalMagnifyCornerRadiusPercent = (float)SlCornerR.Value,
                LocalMagnifyInnerImageScalePercent = (float)SlInnerScale.Value,
                LocalMagnifySameSizeAsMainRight = false,
            };
        }

        /// <summary>读取当前选中的虚线样式，无法解析时回退到最初载入的模板值。</summary>
        private int ReadSelectedDashStyle()
        {
            if (CbDash.SelectedItem is ComboBoxItem item && item.Tag is string tag &&
                int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
            {
                return v;
            }

            return _template.DecorDashStyle;
        }

        /// <summary>
        /// Builds the final options and persists their style snapshot, so a later dialog opened
        /// without initial options starts from them. It then closes with a true dialog result.
        /// </summary>
        private void BtnGenerate_OnClick(object sender, RoutedEventArgs e)
        {
            UserOptions = BuildOptions();
            InsetFigureStyleStore.Save(UserOptions.ToStyleSnapshot());
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// The field is updated in place through PickColor's ref parameter.
        /// </summary>
        private void BtnLineColor_OnClick(object sender, RoutedEventArgs e)
        {
            PickColor(ref _lineColorOleRgb, () =>
            {
                RefreshColorHints();
                RefreshPreview();
            });
        }

        private void BtnConcaveFill_OnClick(object sender, RoutedEventArgs e)
        {
            PickColor(ref _concaveFillOleRgb, () =>
            {
                RefreshColorHints();
                RefreshPreview();
            });
        }

        /// <summary>
        /// The ref parameter writes straight into the chosen colour field. On any result other than
        /// OK, the field and UI stay unchanged and afterPick is not run. The Windows Forms dialog
        /// is disposed by the using declaration.
        /// </summary>
        private void PickColor(ref int oleRgb, Action afterPick)
        {
            using var dlg = new OfficeLikeColorPickerForm(_pptApp, oleRgb);
            if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            oleRgb = dlg.SelectedOleRgb;
            afterPick();
        }

        /// <summary>
        /// Links a slider and a text box over an integer range. Slider moves write the rounded
        /// value into the text box under the guard and redraw. Typed text is committed only on
        /// losing focus or pressing Enter, through SyncTextToSlider.
        /// </summary>
        private void BindInt(Slider slider, System.Windows.Controls.TextBox textBox, int min, int max)
        {
            slider.Minimum = min;
            slider.Maximum = max;
            slider.TickFrequency = 1;
            slider.ValueChanged += (_, _) =>
            {
                if (_syncingValues)
                {
                    return;
                }

                _syncingValues = true;
                textBox.Text = FormatInt(slider.Value);
                _syncingValues = false;
                RefreshPreview();
            };

            textBox.LostFocus += (_, _) => SyncTextToSlider(textBox, slider, min, max, integer: true);
            textBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return)
                {
                    SyncTextToSlider(textBox, slider, min, max, integer: true);
                }
            };
        }

        /// <summary>
        /// Same wiring as BindInt for fractional values. The decimals argument only chooses the
        /// tick step (1 or 0.5) and whether the text shows one decimal.
        /// </summary>
        private void BindFloat(
            Slider slider,
            System.Windows.Controls.TextBox textBox,
            double min,
            double max,
            int decimals)
        {
            slider.Minimum = min;
            slider.Maximum = max;
            slider.TickFrequency = decimals == 0 ? 1 : 0.5;
            slider.ValueChanged += (_, _) =>
            {
                if (_syncingValues)
                {
                    return;
                }

                _syncingValues = true;
                textBox.Text = slider.Value.ToString(decimals > 0 ? "0.#" : "0", CultureInfo.InvariantCulture);
                _syncingValues = false;
                RefreshPreview();
            };

            textBox.LostFocus += (_, _) => SyncTextToSlider(textBox, slider, min, max, integer: false);
            textBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Return)
                {
                    SyncTextToSlider(textBox, slider, min, max, integer: false);
                }
            };
        }

        /// <summary>把文本框中的数字解析、钳位后回写到对应滑块与文本框（防止二者不一致）。</summary>
        private void SyncTextToSlider(
            System.Windows.Controls.TextBox textBox,
            Slider slider,
            double min,
            double max,
            bool integer)
        {
            // Ignored while another programmatic update holds the guard.
            if (_syncingValues)
            {
                return;
            }

            double v;
            if (integer)
            {
                // Unparseable text falls back to the current slider value, so bad input just
                // restores the previous number. Integer mode rejects text like "12.5", which also
                // falls back.
                if (!int.TryParse(textBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int ip))
                {
                    ip = (int)slider.Value;
                }

                v = ip;
            }
            else
            {
                if (!double.TryParse(textBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    v = slider.Value;
                }
            }

            // Clamped to the bound range. Example: typing 500 into the 0–100 X box sets both the
            // slider and the text to 100.
            v = Math.Max(min, Math.Min(max, v));
            // The guard stops the slider's ValueChanged handler from rewriting the text; the
            // preview is refreshed once, explicitly, instead.
            _syncingValues = true;
            slider.Value = v;
            textBox.Text = integer ? FormatInt(v) : v.ToString("0.#", CultureInfo.InvariantCulture);
            _syncingValues = false;
            RefreshPreview();
        }

        /// <summary>
        /// Rounds with Math.Round's default midpoint-to-even rule: 2.5 gives "2" and 3.5 gives "4".
        /// </summary>
        private static string FormatInt(double value) =>
            ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);

        /// <summary>按固定区域性解析文本框中的浮点数，失败时返回给定默认值。</summary>
        private static float ParseFloat(string text, float fallback)
        {
            // Text is trimmed and parsed culture-invariantly, so "1,5" fails and the fallback is
            // returned.
            if (!float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
            {
                return fallback;
            }

            return v;
        }

        /// <summary>将连线样式枚举映射为下拉栏索引（顺序需与 XAML 中的预设项一致）。</summary>
        private static int ConnectorStyleToIndex(LocalMagnifyConnectorStyle style) =>
            style switch
            {
                LocalMagnifyConnectorStyle.SingleLine => 0,
                LocalMagnifyConnectorStyle.DoubleLine => 1,
                LocalMagnifyConnectorStyle.Concave => 2,
                LocalMagnifyConnectorStyle.None => 3,
                _ => 2,
            };

        /// <inheritdoc cref="ConnectorStyleToIndex"/>
        private static LocalMagnifyConnectorStyle IndexToConnectorStyle(int index) =>
            index switch
            {
                0 => LocalMagnifyConnectorStyle.SingleLine,
                1 => LocalMagnifyConnectorStyle.DoubleLine,
                2 => LocalMagnifyConnectorStyle.Concave,
                3 => LocalMagnifyConnectorStyle.None,
                _ => LocalMagnifyConnectorStyle.Concave,
            };

        /// <summary>把 Office / GDI+ OLE 颜色值 (0x00BBGGRR) 转成 WPF 颜色。</summary>
        private static Color OleToMediaColor(int oleRgb)
        {
            // Only the RGB channels are copied; the resulting WPF colour is fully opaque.
            System.Drawing.Color c = System.Drawing.ColorTranslator.FromOle(oleRgb);
            return Color.FromRgb(c.R, c.G, c.B);
        }

        /// <summary>把 OLE 颜色值渲染为 <c>#RRGGBB</c> 文本，便于面板提示。</summary>
        private static string DescribeOleColor(int oleRgb)
        {
            // Each channel prints as two upper-case hex digits, red first, so the text order is
            // the reverse of the OLE byte order.
            System.Drawing.Color c = System.Drawing.ColorTranslator.FromOle(oleRgb);
            return
                $"#{c.R:X2}{c.G:X2}{c.B:X2}";
        }

        /// <summary>预览坐标系中的矩形（左、上、宽、高）。</summary>
        private readonly struct PreviewRect
        {
            /// <summary>
            /// For the magnified region, coordinates may be negative or extend past the 360×240
            /// main image; RefreshPreview handles this by fitting their combined bounds.
            /// </summary>
            public readonly float L;
            public readonly float T;
            public readonly float W;
            public readonly float H;

            public PreviewRect(float l, float t, float w, float h)
            {
                L = l;
                T = t;
                W = w;
                H = h;
            }
        }
    }
}
