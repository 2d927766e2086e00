/*
 * Shows a dialog that previews a blend of an upper image over a lower image and returns the chosen
 * blend mode, opacity, fill and a point offset for the upper image. The constructor reads both
 * PNGs, shrinks them to one shared preview scale and keeps them with alpha masks for the form's
 * lifetime. Control changes and drags restart a short debounce timer, and RefreshPreview then
 * rebakes the upper layer through SchematicBlendService. It lays both layers out in one scene
 * bitmap, and Preview_Paint fits that bitmap into the panel. The mode, opacity and fill properties
 * are written only by the OK button, while the offsets are readable at any time.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenCvSharp;
using EVNERIA.Services.Schematic;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace EVNERIA.UI;

/// <summary>浮动面板：参数与混合预览分离，预览即所得。</summary>
internal sealed class SchematicBlendPanelForm : Form
{
    /// <summary>
    /// Longest side in pixels for the downscaled source images, and also for the scene bitmap built
    /// from both layers.
    /// </summary>
    private const int PreviewMaxSide = 1200;

    /// <summary>
    /// Preview-sized copies that this form owns and disposes in FormClosed; every render reads them
    /// and none of them changes after construction.
    /// </summary>
    private readonly Mat _baseBgr;
    private readonly Mat _blendBgr;
    private readonly Mat _baseAlpha;
    private readonly Mat _blendAlpha;
    /// <summary>
    /// Lower-layer placement in points (left, top, width, height); BuildSceneBitmap lays out the
    /// scene from these values.
    /// </summary>
    private readonly float _baseL;
    private readonly float _baseT;
    private readonly float _baseW;
    private readonly float _baseH;
    /// <summary>
    /// Upper-layer placement in points before the drag offset is added.
    /// </summary>
    private readonly float _blendL;
    private readonly float _blendT;
    private readonly float _blendW;
    private readonly float _blendH;

    private readonly ComboBox _mode;
    private readonly NumericUpDown _opacity;
    private readonly NumericUpDown _fill;
    private readonly Panel _previewHost;
    private readonly Label _status;
    private readonly Timer _debounce;
    /// <summary>
    /// Current scene bitmap; it is swapped and the old one disposed only inside RefreshPreview.
    /// </summary>
    private Bitmap _previewBmp;
    private Rectangle _previewDest;
    /// <summary>
    /// Guard pair: a refresh requested while one is running sets _needsRefresh, so one more refresh
    /// is queued when the current one ends.
    /// </summary>
    private bool _rendering;
    private bool _needsRefresh;
    private bool _dragging;
    private Point _dragStart;
    /// <summary>
    /// Accumulated drag offset of the upper layer in points, reset to zero by the reset button.
    /// </summary>
    private float _offsetXPt;
    private float _offsetYPt;
    /// <summary>
    /// Offset value at mouse-down; each move sets the offset from this origin plus the total drag
    /// delta, so rounding does not accumulate.
    /// </summary>
    private float _dragOriginX;
    private float _dragOriginY;
    /// <summary>场景预览中 1 预览像素对应的磅数（用于把屏幕拖拽换算成 PPT 窗口坐标偏移）。</summary>
    private float _ptPerPreviewPx = 1f;

    public SchematicBlendMode SelectedMode { get; private set; }
    public int OpacityPercent { get; private set; }
    public int FillOpacityPercent { get; private set; }
    public float OffsetXPt => _offsetXPt;
    public float OffsetYPt => _offsetYPt;

    public SchematicBlendPanelForm(
        string basePng,
        string blendPng,
        float baseL,
        float baseT,
        float baseW,
        float baseH,
        float blendL,
        float blendT,
        float blendW,
        float blendH,
        SchematicBlendMode initialMode,
        int opacityPercent,
        int fillPercent)
    {
        Text = "FireLorvara · 图片混合";
        Font = UiTheme.DefaultUiFont;
        DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");
        MinimumSize = new Size(980, 620);

        _baseL = baseL;
        _baseT = baseT;
        _baseW = baseW;
        _baseH = baseH;
        _blendL = blendL;
        _blendT = blendT;
        _blendW = blendW;
        _blendH = blendH;

        Mat baseRaw = null;
        Mat blendRaw = null;
        // Each read also hands back a second Mat through its out parameter, and that Mat is passed
        // on as the alpha input. Both out Mats are disposed by hand, on the failure path and after
        // scaling.
        using (var bBgr = SchematicPictureIo.ReadForProcess(basePng, out baseRaw))
        using (var uBgr = SchematicPictureIo.ReadForProcess(blendPng, out blendRaw))
        {
            // If either image is missing or empty, construction throws, so the form cannot exist
            // without both layers.
            if (bBgr == null || bBgr.Empty() || uBgr == null || uBgr.Empty())
            {
                baseRaw?.Dispose();
                blendRaw?.Dispose();
                throw new InvalidOperationException("无法读取选中图片用于混合预览。");
            }

            // 预览用降采样副本
            ScalePairForPreview(bBgr, baseRaw, uBgr, blendRaw,
                out _baseBgr, out _baseAlpha, out _blendBgr, out _blendAlpha);
        }

        baseRaw?.Dispose();
        blendRaw?.Dispose();

        _mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        foreach (SchematicBlendMode m in Enum.GetValues(typeof(SchematicBlendMode)))
            _mode.Items.Add(new ModeItem(m));
        // Selects the mode before the change handlers are attached further down, so this and the
        // initial numeric values queue no refresh.
        SelectMode(initialMode);

        // ClampPct keeps the values within 0–100, because NumericUpDown throws when Value is
        // outside Minimum and Maximum.
        _opacity = new NumericUpDown { Minimum = 0, Maximum = 100, Value = ClampPct(opacityPercent), Width = 72 };
        _fill = new NumericUpDown { Minimum = 0, Maximum = 100, Value = ClampPct(fillPercent), Width = 72 };

        _previewHost = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(32, 34, 40),
            Cursor = Cursors.SizeAll
        };
        _previewHost.Paint += Preview_Paint;
        _previewHost.Resize += (_, _) => _previewHost.Invalidate();
        _previewHost.MouseDown += Preview_MouseDown;
        _previewHost.MouseMove += Preview_MouseMove;
        _previewHost.MouseUp += Preview_MouseUp;
        _status = new Label { AutoSize = true, Text = "预览含下层+上层；拖拽可平移上层对齐。", ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 6, 0, 0) };

        // Debounce: a burst of changes within 60 ms collapses into one render, and the timer stops
        // itself before rendering.
        _debounce = new Timer { Interval = 60 };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            RefreshPreview();
        };

        var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
        var reset = new Button { Text = "复位位置", Width = 90, Height = 34 };
        reset.Click += (_, _) =>
        {
            _offsetXPt = 0;
            _offsetYPt = 0;
            QueueRefresh();
        };
        ok.Click += (_, _) =>
        {
            // Enter 走 AcceptButton 时 Click 会在 DialogResult=OK 时 Close；此处先取值保证一定写入。
            SelectedMode = GetSelectedMode();
            OpacityPercent = (int)_opacity.Value;
            FillOpacityPercent = (int)_fill.Value;
        };
        AcceptButton = ok;
        CancelButton = cancel;
        UiTheme.StylePrimaryButton(ok);
        UiTheme.StyleSecondaryButton(cancel);
        UiTheme.StyleSecondaryButton(reset);
        UiTheme.StyleNumericUpDown(_opacity);
        UiTheme.StyleNumericUpDown(_fill);
        UiTheme.StyleComboBox(_mode);

        var tip = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(400, 0),
            ForeColor = UiTheme.TextSecondary,
            Text = "预览含下层作对照。透明不烙印底图。「颜色/色相」按 PS 取底明度，重叠处会带底明暗结构；定稿可藏下层。下层优先读带透明源图，避免 Export 垫黑。"
        };

        var host = PsFormUtil.Stack(new Control[]
        {
            UiTheme.CreateTextDialogHeader("图片混合", "下层=底（不动），上层=混合层（只改上层）。透明保持透明；可拖预览对齐。"),
            PsFormUtil.LabelValue("混合模式", _mode),
            PsFormUtil.SliderValue("不透明度", _opacity),
            PsFormUtil.SliderValue("填充", _fill),
            tip,
            reset,
            PsFormUtil.OkCancel(ok, cancel)
        });

        var left = new Panel
        {
            Dock = DockStyle.Left,
            Width = 440,
            Padding = new Padding(12, 8, 8, 8),
            AutoScroll = true
        };
        host.Dock = DockStyle.Top;
        left.Controls.Add(host);

        var previewCard = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(12)
        };
        previewCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        previewCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        previewCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        previewCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        previewCard.Controls.Add(UiTheme.CreateSectionTitle("实时预览（下层+上层，可拖）"), 0, 0);
        previewCard.Controls.Add(_previewHost, 0, 1);
        previewCard.Controls.Add(_status, 0, 2);

        var right = UiTheme.CreateModernCard(true);
        right.AutoSize = false;
        right.Dock = DockStyle.Fill;
        right.Margin = new Padding(0, 0, 12, 12);
        right.Controls.Add(previewCard);

        // The Fill panel is added before the Left panel so that, under WinForms docking order, the
        // left column takes its 440 px and the preview fills the rest.
        var splitHost = new Panel { Dock = DockStyle.Fill };
        splitHost.Controls.Add(right);
        splitHost.Controls.Add(left);
        Controls.Add(splitHost);

        SchematicModernDialog.ApplyShell(this, 1080, 700);

        _mode.SelectedIndexChanged += (_, _) => QueueRefresh();
        _opacity.ValueChanged += (_, _) => QueueRefresh();
        _fill.ValueChanged += (_, _) => QueueRefresh();
        // The first preview is rendered once the form is shown; after that, only the debounce, the
        // end of a drag or a queued follow-up triggers a render.
        Shown += (_, _) => RefreshPreview();
        FormClosed += (_, _) =>
        {
            _debounce.Stop();
            _debounce.Dispose();
            _previewBmp?.Dispose();
            _previewBmp = null;
            _baseBgr?.Dispose();
            _blendBgr?.Dispose();
            _baseAlpha?.Dispose();
            _blendAlpha?.Dispose();
        };
    }

    /// <summary>
    /// Restarting the timer pushes the render 60 ms past the latest change.
    /// </summary>
    private void QueueRefresh()
    {
        _debounce.Stop();
        _debounce.Start();
    }

    private void Preview_MouseDown(object sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left)
            return;
        _dragging = true;
        _dragStart = e.Location;
        _dragOriginX = _offsetXPt;
        _dragOriginY = _offsetYPt;
        // Mouse capture keeps move and up events coming to the panel even when the cursor leaves
        // it during a drag.
        _previewHost.Capture = true;
    }

    private void Preview_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging)
            return;
        var dx = e.X - _dragStart.X;
        var dy = e.Y - _dragStart.Y;
        // Screen pixels are converted to points with the factor from the last render, or 1 if none
        // is usable. Example: a 20 px drag at 0.5 pt/px moves the upper layer 10 pt.
        var s = _ptPerPreviewPx > 1e-6f ? _ptPerPreviewPx : 1f;
        _offsetXPt = _dragOriginX + dx * s;
        _offsetYPt = _dragOriginY + dy * s;
        QueueRefresh();
    }

    private void Preview_MouseUp(object sender, MouseEventArgs e)
    {
        if (!_dragging)
            return;
        _dragging = false;
        _previewHost.Capture = false;
        // Renders at once on release, without waiting for the debounce, so the final position
        // shows right away.
        RefreshPreview();
    }

    private void Preview_Paint(object sender, PaintEventArgs e)
    {
        DrawChecker(e.Graphics, _previewHost.ClientRectangle);
        if (_previewBmp == null)
            return;
        _previewDest = FitRect(_previewHost.ClientRectangle, _previewBmp.Width, _previewBmp.Height);
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(_previewBmp, _previewDest);
    }

    /// <summary>
    /// Bakes the upper layer with the current mode, opacity, fill and offset, builds the scene and
    /// updates the point-per-pixel drag factor. Any exception only changes the status text, and the
    /// finally block always clears the guard and runs a pending refresh.
    /// </summary>
    private void RefreshPreview()
    {
        if (IsDisposed)
            return;
        if (_rendering)
        {
            _needsRefresh = true;
            return;
        }

        _rendering = true;
        Mat baked = null;
        Mat baseBgra = null;
        try
        {
            var mode = GetSelectedMode();
            var opacity = (float)_opacity.Value / 100f;
            var fill = (float)_fill.Value / 100f;
            baked = SchematicBlendService.ComposeBakeUpperToBgra(
                _baseBgr, _baseAlpha,
                _baseL, _baseT, _baseW, _baseH,
                _blendBgr, _blendAlpha,
                _blendL, _blendT, _blendW, _blendH,
                mode, opacity, fill,
                _offsetXPt, _offsetYPt);

            // The lower layer gets no blending; only its alpha is attached so transparent areas
            // show the checkerboard in the scene.
            baseBgra = MergeBgrAlpha(_baseBgr, _baseAlpha);

            using var upperBmp = MatBgraToBitmap(baked);
            using var baseBmpPm = MatBgraToBitmap(baseBgra);
            var scene = BuildSceneBitmap(baseBmpPm, upperBmp, out var ppt);
            if (scene != null)
            {
                // The new bitmap is assigned before the old one is disposed, so Paint never sees a
                // disposed bitmap. If the scene is null, the previous preview and drag factor
                // stay.
                var old = _previewBmp;
                _previewBmp = scene;
                old?.Dispose();
                var dr = FitRect(_previewHost.ClientRectangle, scene.Width, scene.Height);
                // The scale from points to scene pixels is combined with how far the scene is
                // shrunk on screen. Example: ppt 0.5 and a 1200 px scene shown 600 px wide give 1
                // pt per screen pixel.
                _ptPerPreviewPx = dr.Width > 0 ? ppt * ((float)scene.Width / dr.Width) : ppt;
                _previewHost.Invalidate();
            }

            _status.Text = $"下层+上层同框 · 偏移 ({_offsetXPt:0.#}, {_offsetYPt:0.#}) 磅 · 拖上层对齐 · 确定后移动并实装";
        }
        catch
        {
            _status.Text = "预览失败；参数仍可正常应用";
        }
        finally
        {
            baked?.Dispose();
            baseBgra?.Dispose();
            _rendering = false;
            if (_needsRefresh)
            {
                _needsRefresh = false;
                QueueRefresh();
            }
        }
    }

    /// <summary>下层原位 + 上层偏移后，合成同一屏预览（透明预览用棋盘格）。</summary>
    private Bitmap BuildSceneBitmap(Bitmap baseBmp, Bitmap upperBmp, out float ptPerPx)
    {
        ptPerPx = 1f;
        if (baseBmp == null || upperBmp == null)
            return null;

        // The scene covers the union of the lower rectangle and the offset upper rectangle in
        // points, so dragging the upper layer outward grows the scene and changes its scale.
        var uL = _blendL + _offsetXPt;
        var uT = _blendT + _offsetYPt;
        var minL = Math.Min(_baseL, uL);
        var minT = Math.Min(_baseT, uT);
        var maxR = Math.Max(_baseL + _baseW, uL + _blendW);
        var maxB = Math.Max(_baseT + _baseH, uT + _blendH);
        var worldW = Math.Max(1f, maxR - minL);
        var worldH = Math.Max(1f, maxB - minT);
        // Example: base (0,0,400,300) and upper (100,50,200,200) with offset (300,0) give uL=400
        // and a 600×300 world. The scale is 2, the scene is 1200×600, ptPerPx is 0.5, and the
        // upper layer is drawn at x=800 with width 400.
        var scale = PreviewMaxSide / Math.Max(worldW, worldH);
        var sw = Math.Max(1, (int)Math.Round(worldW * scale));
        var sh = Math.Max(1, (int)Math.Round(worldH * scale));
        ptPerPx = 1f / scale;

        var scene = new Bitmap(sw, sh, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(scene))
        {
            g.Clear(Color.Transparent);
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;
            DrawChecker(g, new Rectangle(0, 0, sw, sh));

            var baseDest = new RectangleF(
                (_baseL - minL) * scale,
                (_baseT - minT) * scale,
                _baseW * scale,
                _baseH * scale);
            var upperDest = new RectangleF(
                (uL - minL) * scale,
                (uT - minT) * scale,
                _blendW * scale,
                _blendH * scale);

            g.DrawImage(baseBmp, baseDest);
            // The upper layer is drawn after the lower one, so it sits on top with source-over
            // compositing.
            g.DrawImage(upperBmp, upperDest);
        }

        return scene;
    }

    /// <summary>
    /// Returns a new 4-channel Mat that the caller must dispose. The colour conversion appends a
    /// channel without reordering, and that channel is then replaced by the alpha mask, or by full
    /// opacity when the mask is missing or the wrong size.
    /// </summary>
    private static Mat MergeBgrAlpha(Mat bgr, Mat alpha)
    {
        using var au = EnsureAlphaMat(alpha, bgr.Size());
        var bgra = new Mat();
        Cv2.CvtColor(bgr, bgra, ColorConversionCodes.RGB2RGBA);
        Mat[] split = Cv2.Split(bgra);
        try
        {
            au.CopyTo(split[3]);
            Cv2.Merge(split, bgra);
        }
        finally
        {
            // Split creates a separate Mat for each channel, so all four are released here whether
            // or not the merge succeeds.
            foreach (var m in split)
                m?.Dispose();
        }

        return bgra;
    }

    /// <summary>
    /// Falls back to Normal when nothing is selected.
    /// </summary>
    private SchematicBlendMode GetSelectedMode()
    {
        if (_mode.SelectedItem is ModeItem mi)
            return mi.Mode;
        return SchematicBlendMode.Normal;
    }

    private void SelectMode(SchematicBlendMode mode)
    {
        for (var i = 0; i < _mode.Items.Count; i++)
        {
            if (_mode.Items[i] is ModeItem mi && mi.Mode == mode)
            {
                _mode.SelectedIndex = i;
                return;
            }
        }

        // An unknown initial mode selects the first list entry instead.
        if (_mode.Items.Count > 0)
            _mode.SelectedIndex = 0;
    }

    /// <summary>
    /// One scale factor from the largest side of either image is used for both layers, which keeps
    /// their pixel sizes in proportion. Example: base 2400×1200 and blend 1000×800 scale by 0.5 to
    /// 1200×600 and 500×400. Every out Mat is a new Mat owned by the caller.
    /// </summary>
    private static void ScalePairForPreview(
        Mat baseBgr,
        Mat baseAlpha,
        Mat blendBgr,
        Mat blendAlpha,
        out Mat outBase,
        out Mat outBaseA,
        out Mat outBlend,
        out Mat outBlendA)
    {
        var m = Math.Max(Math.Max(baseBgr.Width, baseBgr.Height), Math.Max(blendBgr.Width, blendBgr.Height));
        if (m <= PreviewMaxSide)
        {
            outBase = baseBgr.Clone();
            outBlend = blendBgr.Clone();
            outBaseA = EnsureAlphaMat(baseAlpha, baseBgr.Size());
            outBlendA = EnsureAlphaMat(blendAlpha, blendBgr.Size());
            return;
        }

        var scale = PreviewMaxSide / (double)m;
        outBase = ResizeByScale(baseBgr, scale);
        outBlend = ResizeByScale(blendBgr, scale);
        // Missing or mismatched masks become opaque before resizing, so each alpha output matches
        // the size of its colour output.
        using var bA = EnsureAlphaMat(baseAlpha, baseBgr.Size());
        using var uA = EnsureAlphaMat(blendAlpha, blendBgr.Size());
        outBaseA = ResizeByScale(bA, scale);
        outBlendA = ResizeByScale(uA, scale);
    }

    private static Mat ResizeByScale(Mat src, double scale)
    {
        var w = Math.Max(1, (int)Math.Round(src.Width * scale));
        var h = Math.Max(1, (int)Math.Round(src.Height * scale));
        var o = new Mat();
        // Area interpolation is used for the shrink; each side is rounded and kept at 1 pixel or
        // more.
        Cv2.Resize(src, o, new OpenCvSharp.Size(w, h), 0, 0, InterpolationFlags.Area);
        return o;
    }

    /// <summary>
    /// Always returns a new Mat: a clone of a usable mask, or an opaque 255 mask of the given size.
    /// </summary>
    private static Mat EnsureAlphaMat(Mat alpha, OpenCvSharp.Size size)
    {
        if (alpha != null && !alpha.Empty() && alpha.Size() == size)
            return alpha.Clone();
        return new Mat(size, MatType.CV_8UC1, Scalar.All(255));
    }

    /// <summary>BGRA Mat → WinForms 预览（保留透明）。</summary>
    private static Bitmap MatBgraToBitmap(Mat bgra)
    {
        // Returns null for anything other than a 4-channel Mat, and BuildSceneBitmap then yields
        // null as well.
        if (bgra == null || bgra.Empty() || bgra.Channels() != 4)
            return null;

        var w = bgra.Width;
        var h = bgra.Height;
        // Format32bppArgb stores bytes as B, G, R, A on little-endian systems, which matches the
        // BGRA Mat, so rows are copied without swapping channels.
        var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        var rect = new Rectangle(0, 0, w, h);
        var data = bmp.LockBits(rect, System.Drawing.Imaging.ImageLockMode.WriteOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        try
        {
            var srcStride = (int)bgra.Step();
            var dstStride = data.Stride;
            // Copies row by row because the Mat step and the bitmap stride can differ; at most w*4
            // bytes per row are moved.
            var rowBytes = Math.Min(srcStride, Math.Min(dstStride, w * 4));
            var row = new byte[rowBytes];
            for (var y = 0; y < h; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(IntPtr.Add(bgra.Data, y * srcStride), row, 0, rowBytes);
                System.Runtime.InteropServices.Marshal.Copy(row, 0, IntPtr.Add(data.Scan0, y * dstStride), rowBytes);
            }
        }
        finally
        {
            bmp.UnlockBits(data);
        }

        return bmp;
    }

    /// <summary>
    /// Centres the largest aspect-preserving fit. Example: a 1200×600 image in an 800×600 view
    /// scales by 0.667 to 800×400 at y offset 100. Any zero or negative size returns the view
    /// unchanged.
    /// </summary>
    private static Rectangle FitRect(Rectangle view, int imgW, int imgH)
    {
        if (imgW <= 0 || imgH <= 0 || view.Width <= 0 || view.Height <= 0)
            return view;
        var scale = Math.Min((float)view.Width / imgW, (float)view.Height / imgH);
        var w = Math.Max(1, (int)Math.Round(imgW * scale));
        var h = Math.Max(1, (int)Math.Round(imgH * scale));
        var x = view.Left + (view.Width - w) / 2;
        var y = view.Top + (view.Height - h) / 2;
        return new Rectangle(x, y, w, h);
    }

    /// <summary>
    /// Draws 10 px tiles whose colour alternates by grid parity.
    /// </summary>
    private static void DrawChecker(Graphics g, Rectangle bounds)
    {
        using var c1 = new SolidBrush(Color.FromArgb(56, 60, 68));
        using var c2 = new SolidBrush(Color.FromArgb(42, 46, 54));
        const int s = 10;
        for (var y = bounds.Top; y < bounds.Bottom; y += s)
        for (var x = bounds.Left; x < bounds.Right; x += s)
        {
            var odd = ((x / s) + (y / s)) % 2 != 0;
            g.FillRectangle(odd ? c1 : c2, x, y, s, s);
        }
    }

    private static int ClampPct(int v)
    {
        if (v < 0)
            return 0;
        if (v > 100)
            return 100;
        return v;
    }

    /// <summary>
    /// The ComboBox shows each entry by its ToString, so the list displays the localized label
    /// while the value stays the enum.
    /// </summary>
    private sealed class ModeItem
    {
        public SchematicBlendMode Mode { get; }

        public ModeItem(SchematicBlendMode mode)
        {
            Mode = mode;
        }

        public override string ToString()
        {
            return SchematicBlendMath.ModeLabelZh(Mode);
        }
    }
}
