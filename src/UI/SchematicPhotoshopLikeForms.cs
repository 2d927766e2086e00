/*
 * Modal dialogs for schematic image edits (a cover canvas preset with bleed and safe-zone option,
 * emphasis scale with optional blur, and blend opacity), plus the layout and painting helpers they
 * use. Each form builds its controls, copies their values into get-only properties only in the OK
 * button's Click handler, then passes everything to PsFormUtil.MountModern, which applies the
 * dialog shell and stacks the controls top-down in a scrolling host. PsFormUtil also builds
 * label/value rows and slider rows whose slider and NumericUpDown are kept in step by
 * BindSliderNumeric. HueSpectrumComparePanel calls its hue, channel and colorize callbacks at
 * every paint, so callers must invalidate it after changing those values.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI;

/// <summary>
/// Dialog for choosing a cover preset, a bleed figure and the safe-zone option; if OK is never
/// pressed, SelectedPreset stays null, AddSafeZone false and BleedMm 0.
/// </summary>
internal sealed class SchematicCoverCanvasForm : Form
{
    private readonly ListBox _list;
    private readonly CheckBox _safe;
    private readonly NumericUpDown _bleed;

    /// <summary>
    /// Null when OK was not pressed or when the selected item is not a SchematicCoverPreset.
    /// </summary>
    public SchematicCoverPreset? SelectedPreset { get; private set; }
    public bool AddSafeZone { get; private set; }
    public float BleedMm { get; private set; }

    public SchematicCoverCanvasForm()
    {
        Text = "FireLorvara · 封面画布";

        Font = UiTheme.DefaultUiFont;
        DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");

        _list = new ListBox { Width = 400, Height = 200 };
        // The list holds the preset objects themselves, so the text shown for each row comes from
        // the preset's ToString.
        foreach (var p in SchematicCoverPreset.BuiltIn)
            _list.Items.Add(p);
        // Requires at least one built-in preset, because setting SelectedIndex to 0 on an empty
        // ListBox throws.
        _list.SelectedIndex = 0;

        _safe = new CheckBox
        {
            Text = "添加顶部刊名安全区提示框",
            AutoSize = true,
            Checked = true
        };

        // Bleed runs from 0 to 10 mm in 0.5 mm steps with one decimal, starting at 3.
        _bleed = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 10,
            DecimalPlaces = 1,
            Increment = 0.5m,
            Value = 3,
            Width = 100
        };

        var ok = new Button { Text = "应用", Width = 100, Height = 34, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
        // Values are copied only here, so they match the controls only on OK, whether clicked or
        // triggered with Enter through AcceptButton; Escape or Cancel leaves the defaults.
        ok.Click += (_, _) =>
        {
            SelectedPreset = _list.SelectedItem as SchematicCoverPreset;
            AddSafeZone = _safe.Checked;
            BleedMm = (float)_bleed.Value;
        };
        AcceptButton = ok;
        CancelButton = cancel;
        UiTheme.StylePrimaryButton(ok);
        UiTheme.StyleSecondaryButton(cancel);
        UiTheme.StyleCheckBox(_safe);
        UiTheme.StyleNumericUpDown(_bleed);

        // Controls appear top to bottom in argument order: header, preset list, bleed row,
        // safe-zone checkbox, buttons.
        PsFormUtil.MountModern(
            this,
            clientWidth: 500,
            clientHeight: 360,
            UiTheme.CreateTextDialogHeader("封面画布", "对齐 PS 画板思路：预设尺寸 + 出血提示（正式印刷以征稿为准）。"),
            _list,
            PsFormUtil.LabelValue("出血提示 (mm)", _bleed),
            _safe,
            PsFormUtil.OkCancel(ok, cancel));
    }
}

/// <summary>
/// Dialog for the emphasis scale factor and an optional blur of the other images, pre-filled from
/// the caller's current values.
/// </summary>
internal sealed class SchematicEmphasisForm : Form
{
    private readonly NumericUpDown _scale;
    private readonly CheckBox _blur;
    private readonly NumericUpDown _radius;

    public float Scale { get; private set; }
    public bool BlurOthers { get; private set; }
    public float BlurSigma { get; private set; }

    public SchematicEmphasisForm(float scale, bool blurOthers, float sigma)
    {
        Text = "FireLorvara · 放大强调";

        Font = UiTheme.DefaultUiFont;
        DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");

        // The incoming scale is not clamped, and NumericUpDown throws when Value is outside
        // Minimum..Maximum, so callers must pass 1.05 to 2.5.
        _scale = new NumericUpDown
        {
            Minimum = 1.05m,
            Maximum = 2.5m,
            DecimalPlaces = 2,
            Increment = 0.05m,
            Value = (decimal)scale,
            Width = 100
        };
        _blur = new CheckBox
        {
            Text = "同时模糊同页其它图片（半径同高斯模糊）",
            AutoSize = true,
            Checked = blurOthers
        };
        // Sigma is clamped before conversion, so 0 shows as 0.5 and 300 shows as 250, keeping the
        // assignment inside the control's range.
        _radius = new NumericUpDown
        {
            Minimum = 0.5m,
            Maximum = 250m,
            DecimalPlaces = 1,
            Increment = 0.5m,
            Value = (decimal)Math.Max(0.5f, Math.Min(250f, sigma)),
            Width = 120
        };

        var ok = new Button { Text = "应用", Width = 100, Height = 34, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
        // As in the cover form, the properties keep their defaults (0, false, 0) unless OK is
        // pressed.
        ok.Click += (_, _) =>
        {
            Scale = (float)_scale.Value;
            BlurOthers = _blur.Checked;
            BlurSigma = (float)_radius.Value;
        };
        AcceptButton = ok;
        CancelButton = cancel;
        UiTheme.StylePrimaryButton(ok);
        UiTheme.StyleSecondaryButton(cancel);
        UiTheme.StyleCheckBox(_blur);
        UiTheme.StyleNumericUpDown(_scale);
        UiTheme.StyleNumericUpDown(_radius);

        PsFormUtil.MountModern(
            this,
            clientWidth: 480,
            clientHeight: 380,
            UiTheme.CreateTextDialogHeader("放大强调", "主体放大 + 可选背景模糊（对标 PS 变换 + 高斯模糊组合）。"),
            PsFormUtil.LabelValue("放大倍数", _scale),
            _blur,
            PsFormUtil.LabelValue("背景模糊半径 (像素)", _radius),
            PsFormUtil.OkCancel(ok, cancel));
    }
}

/// <summary>
/// Static vignette illustration: translucent dark circles stacked toward the centre with a gold dot
/// in the middle.
/// </summary>
internal sealed class VignettePreviewPanel : Panel
{
    public VignettePreviewPanel()
    {
        // Double buffering keeps the stacked fills from flickering during repaint.
        DoubleBuffered = true;
        BackColor = Color.FromArgb(40, 40, 44);
        Paint += (_, e) =>
        {
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            var cx = Width / 2f;
            var cy = Height / 2f;
            // Drawing from i = 8 down to 1 paints the largest circle first, so each smaller one
            // overlays it; translucent layers add up, making the centre darkest. For a 200×100
            // panel, i = 8 gives radius 96 and alpha 174, and i = 1 gives radius 12 and alpha 48.
            for (var i = 8; i >= 1; i--)
            {
                using var b = new SolidBrush(Color.FromArgb(30 + i * 18, 20, 20, 24));
                var r = Math.Min(Width, Height) * 0.12f * i;
                g.FillEllipse(b, cx - r, cy - r, r * 2, r * 2);
            }
            using var gold = new SolidBrush(Color.FromArgb(220, 237, 125, 49));
            // A fixed 28-pixel gold dot, radius 14 around the centre, is drawn last so it sits on
            // top of every ring.
            g.FillEllipse(gold, cx - 14, cy - 14, 28, 28);
        };
    }
}

/// <summary>
/// Layout helpers shared by the dialogs: vertical stacks, labelled rows, sliders bound to numeric
/// boxes, and the button row.
/// </summary>
internal static class PsFormUtil
{
    /// <summary>
    /// Null entries are skipped, so callers can pass an optional row as null; the panel auto-sizes
    /// and never wraps, so controls stay in one column.
    /// </summary>
    public static FlowLayoutPanel Stack(params Control[] controls)
    {
        var p = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(4),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false
        };
        foreach (var c in controls)
        {
            if (c == null)
                continue;
            p.Controls.Add(c);
        }

        return p;
    }

    /// <summary>在现代圆角原生壳内挂载对话框内容（替代截图风的固定标题栏）。</summary>
    public static void MountModern(Form form, int clientWidth, int clientHeight, params Control[] controls)
    {
        // The shell is applied before the content host is added to the form.
        SchematicModernDialog.ApplyShell(form, clientWidth, clientHeight);
        var host = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(12, 8, 12, 8)
        };
        // The stack sits docked at the top of a host that fills the form and scrolls.
        var stack = Stack(controls);
        stack.Dock = DockStyle.Top;
        host.Controls.Add(stack);
        form.Controls.Add(host);
    }

    /// <summary>
    /// Two-column row: a fixed 110-pixel label column and a value column that takes the remaining
    /// width.
    /// </summary>
    public static TableLayoutPanel LabelValue(string label, Control value)
    {
        return new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(0, 4, 0, 4),
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Absolute, 110f),
                new ColumnStyle(SizeType.Percent, 100f)
            },
            Controls =
            {
                { new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0 },
                { value, 1, 0 }
            }
        };
    }

    /// <summary>滑块 + 方框输入联动（滑块本体固定尺寸，便于与方框对齐）。</summary>
    public static TableLayoutPanel SliderValue(string label, NumericUpDown value)
    {
        // The slider only holds integers, so the decimal range is scaled by 10^DecimalPlaces; with
        // one decimal place, a 0.5 to 250 box maps to slider 5 to 2500, and 3.5 maps to 35.
        var scale = 1;
        for (var i = 0; i < value.DecimalPlaces; i++)
            scale *= 10;
        // The passed NumericUpDown is changed in place; its width is forced to 76.
        value.Width = 76;
        var slider = new UiModernSlider
        {
            Minimum = (int)Math.Round(value.Minimum * scale),
            Maximum = (int)Math.Round(value.Maximum * scale),
            Value = (int)Math.Round(value.Value * scale),
            Height = 24,
            Dock = DockStyle.Fill,
            MinimumSize = new Size(130, 24),
            Margin = new Padding(4, 6, 8, 4)
        };
        BindSliderNumeric(slider, value, scale);

        // Three columns: a 92-pixel label, a slider that stretches, and the numeric box sized to
        // its content.
        return new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 3,
            Padding = new Padding(0, 2, 0, 2),
            ColumnStyles =
            {
                new ColumnStyle(SizeType.Absolute, 92f),
                new ColumnStyle(SizeType.Percent, 100f),
                new ColumnStyle(SizeType.AutoSize)
            },
            Controls =
            {
                { new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0 },
                { slider, 1, 0 },
                { value, 2, 0 }
            }
        };
    }

    /// <summary>色彩参数行：两端中文标签 + 滑块 + 右侧数值。</summary>
    public static Control ColorAxisSlider(string leftCaption, string rightCaption, Color leftColor, Color rightColor, NumericUpDown value)
    {
        // Min, Max and Value are cast straight to int with binding scale 1, so fractional parts
        // are dropped (2.7 becomes 2); this row suits whole-number boxes.
        value.Width = 64;
        var slider = new UiModernSlider
        {
            Minimum = (int)value.Minimum,
            Maximum = (int)value.Maximum,
            Value = (int)value.Value,
            Height = 32,
            Dock = DockStyle.Fill,
            MinimumSize = new Size(160, 32),
            Margin = new Padding(0, 6, 8, 0),
            GradientStart = leftColor,
            GradientEnd = rightColor,
            TriangleThumb = true
        };
        BindSliderNumeric(slider, value, 1);
        // Two equal columns put the left caption at the slider's left end and the right caption,
        // anchored right, at its right end.
        var captionRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            Dock = DockStyle.Top,
            Margin = new Padding(2, 0, 8, 4),
            Padding = new Padding(0, 0, 0, 2)
        };
        captionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        captionRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        captionRow.Controls.Add(new Label
        {
            Text = leftCaption,
            AutoSize = true,
            ForeColor = UiTheme.TextSecondary,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 0, 0, 2)
        }, 0, 0);
        captionRow.Controls.Add(new Label
        {
            Text = rightCaption,
            AutoSize = true,
            ForeColor = UiTheme.TextSecondary,
            Anchor = AnchorStyles.Right,
            TextAlign = ContentAlignment.MiddleRight,
            Margin = new Padding(0, 0, 0, 2)
        }, 1, 0);

        // 2×2 grid: captions in an auto-height row above the slider's fixed 36-pixel row, with the
        // numeric box to the right of the slider in the second column.
        var stack = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 2,
            Padding = new Padding(0, 6, 0, 8),
            MinimumSize = new Size(320, 0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
        stack.Controls.Add(captionRow, 0, 0);
        stack.Controls.Add(slider, 0, 1);
        stack.Controls.Add(value, 1, 1);
        // Right anchoring and a 6-pixel top margin line the box up vertically with the slider in
        // the same row.
        value.Anchor = AnchorStyles.Right;
        value.Margin = new Padding(0, 6, 0, 0);
        return stack;
    }

    /// <summary>
    /// The created slider is handed back through the out parameter as well as being placed in the
    /// returned layout.
    /// </summary>
    public static Control HueSatParamSlider(
        string label,
        NumericUpDown value,
        UiSliderSpectrum spectrum,
        out UiModernSlider slider)
    {
        value.Width = 64;
        slider = new UiModernSlider
        {
            Minimum = (int)value.Minimum,
            Maximum = (int)value.Maximum,
            Value = (int)value.Value,
            Height = 34,
            Dock = DockStyle.Fill,
            MinimumSize = new Size(200, 34),
            Margin = new Padding(0, 2, 0, 0),
            Spectrum = spectrum,
            TriangleThumb = true
        };
        BindSliderNumeric(slider, value, 1);

        // 标题与杆同一容器对齐（左列标题、右列数值）
        var headerRow = new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 2,
            Dock = DockStyle.Top,
            Margin = new Padding(0, 0, 0, 2),
            Padding = new Padding(0)
        };
        headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        headerRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));

        headerRow.Controls.Add(new Label
        {
            Text = label,
            AutoSize = true,
            ForeColor = UiTheme.TextPrimary,
            Anchor = AnchorStyles.Left,
            Margin = new Padding(0, 4, 8, 4)
        }, 0, 0);
        // Unlike ColorAxisSlider, the numeric box sits in the header next to the label, so the
        // slider below gets the full width.
        headerRow.Controls.Add(value, 1, 0);
        value.Margin = new Padding(0, 0, 0, 0);

        return new TableLayoutPanel
        {
            AutoSize = true,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(0, 8, 0, 12),
            MinimumSize = new Size(300, 0),
            ColumnStyles = { new ColumnStyle(SizeType.Percent, 100f) },
            RowStyles =
            {
                new RowStyle(SizeType.AutoSize),
                new RowStyle(SizeType.Absolute, 42f)
            },
            Controls =
            {
                { headerRow, 0, 0 },
                { slider, 0, 1 }
            }
        };
    }

    /// <summary>双彩虹条：上条固定 360° 基准光谱，下条为按当前色相偏移的光谱。</summary>
    public static HueSpectrumComparePanel HueSpectrumCompareBars(Func<float> getHueDeg, Func<string> getChannelKey, Func<bool>? getColorize = null)
    {
        // With a 56-pixel height, OnPaint's padding 4 and gap 6 give each bar (56 − 8 − 6) / 2 =
        // 21 pixels.
        return new HueSpectrumComparePanel(getHueDeg, getChannelKey, getColorize)
        {
            Height = 56,
            MinimumSize = new Size(280, 56),
            Dock = DockStyle.Top,
            Margin = new Padding(0, 10, 0, 4)
        };
    }

    /// <summary>
    /// One syncing flag is captured by both handlers. Setting the box from the slider raises the
    /// box's ValueChanged, which would write back to the slider; the flag makes that nested call
    /// return at once, and finally clears it even if an assignment throws.
    /// </summary>
    private static void BindSliderNumeric(UiModernSlider slider, NumericUpDown value, int scale)
    {
        var syncing = false;
        slider.ValueChanged += (_, _) =>
        {
            if (syncing)
                return;
            syncing = true;
            try
            {
                var next = (decimal)slider.Value / scale;
                // Slider to box divides by scale and clamps to the box's range, since an
                // out-of-range Value would throw; with scale 100, slider 130 gives 1.30.
                value.Value = Math.Max(value.Minimum, Math.Min(value.Maximum, next));
            }
            finally
            {
                syncing = false;
            }
        };
        value.ValueChanged += (_, _) =>
        {
            if (syncing)
                return;
            syncing = true;
            try
            {
                // Box to slider multiplies by scale and rounds; with scale 100, 1.25 gives 125.
                slider.Value = (int)Math.Round(value.Value * scale);
            }
            finally
            {
                syncing = false;
            }
        };
    }

    /// <summary>
    /// With right-to-left flow, the first control added (cancel) lands at the right edge and ok
    /// sits to its left.
    /// </summary>
    public static FlowLayoutPanel OkCancel(Button ok, Button cancel)
    {
        return new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(0, 12, 0, 0),
            Controls = { cancel, ok }
        };
    }

}

/// <summary>当前色相光谱条 + 基准 360° 光谱条（自底向上叠放）。</summary>
internal sealed class HueSpectrumComparePanel : Panel
{
    /// <summary>
    /// These callbacks are read at each paint, not cached, so the bars always show current values
    /// once repainted.
    /// </summary>
    private readonly Func<float> _getHueDeg;
    private readonly Func<string> _getChannelKey;
    private readonly Func<bool> _getColorize;

    public HueSpectrumComparePanel(Func<float> getHueDeg, Func<string> getChannelKey, Func<bool>? getColorize = null)
    {
        // Null callbacks fall back to hue 0, channel "Master" (no marker drawn) and colorize off.
        _getHueDeg = getHueDeg ?? (() => 0f);
        _getChannelKey = getChannelKey ?? (() => "Master");
        _getColorize = getColorize ?? (() => false);
        DoubleBuffered = true;
        BackColor = Color.FromArgb(245, 246, 248);
        // Resizing repaints because the bar bitmaps are built at the current width.
        Resize += (_, _) => Invalidate();
    }

    /// <summary>滑块变化时立即刷新双条画布。</summary>
    public void RefreshBars()
    {
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        const int pad = 4;
        const int gap = 6;
        // Each bar gets half the height left after padding and gap, at least 10 pixels; widths are
        // at least 8.
        var barH = Math.Max(10, (Height - pad * 2 - gap) / 2);
        var topRect = new Rectangle(pad, pad, Math.Max(8, Width - pad * 2), barH);
        var bottomRect = new Rectangle(pad, pad + barH + gap, Math.Max(8, Width - pad * 2), barH);
        var hueDeg = _getHueDeg();
        var colorize = _getColorize();

        // The top bar is always the unshifted 0–360° reference spectrum.
        DrawRainbow(g, topRect, 0f);

        if (colorize)
        {
            // In colorize mode the bottom bar is one flat colour at the normalised hue, so −30
            // becomes 330, and no channel marker is drawn.
            using var frozen = new SolidBrush(ColorFromHsv(((hueDeg % 360f) + 360f) % 360f, 1f, 1f));
            g.FillRectangle(frozen, bottomRect);
        }
        else
        {
            // Otherwise the bottom bar is shifted by the hue, so with 60 its left edge is yellow
            // instead of red and each column shows the colour the reference column above maps to.
            DrawRainbow(g, bottomRect, hueDeg);
            DrawChannelMarkers(g, topRect);
        }

        using var borderPen = new Pen(Color.FromArgb(160, 160, 168), 1f);
        g.DrawRectangle(borderPen, topRect);
        g.DrawRectangle(borderPen, bottomRect);
    }

    private void DrawChannelMarkers(Graphics g, Rectangle rect)
    {
        // The key is trimmed, and "Master" or "全图" draws no marker; letter keys pass through
        // ToUpperInvariant, so "r" matches "R", and any unknown key also draws nothing.
        var raw = (_getChannelKey() ?? "Master").Trim();
        if (string.Equals(raw, "Master", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "全图", StringComparison.OrdinalIgnoreCase))
            return;

        float center;
        switch (raw.ToUpperInvariant())
        {
            case "红色":
            case "R":
                center = 0f;
                break;
            case "黄色":
            case "Y":
                center = 60f / 360f;
                break;
            case "绿色":
            case "G":
                center = 120f / 360f;
                break;
            case "青色":
            case "C":
                center = 180f / 360f;
                break;
            case "蓝色":
            case "B":
                center = 240f / 360f;
                break;
            case "洋红":
            case "M":
                center = 300f / 360f;
                break;
            default:
                return;
        }

        // The hue centre becomes a fraction of the width; green (120/360) on a 300-pixel bar lands
        // 100 pixels from the left. The 1-pixel black line over the 2-pixel white one leaves a
        // dark line with a light edge.
        var x = rect.Left + (int)(center * rect.Width);
        using var pen = new Pen(Color.White, 2f);
        g.DrawLine(pen, x, rect.Top, x, rect.Bottom);
        using var shadow = new Pen(Color.Black, 1f);
        g.DrawLine(shadow, x, rect.Top, x, rect.Bottom);
    }

    /// <summary>
    /// The spectrum is rebuilt pixel by pixel on every paint; bars narrower than 2 pixels are
    /// skipped.
    /// </summary>
    private static void DrawRainbow(Graphics g, Rectangle rect, float hueShiftDeg)
    {
        if (rect.Width < 2)
            return;
        using var bmp = new Bitmap(rect.Width, Math.Max(1, rect.Height));
        for (var x = 0; x < bmp.Width; x++)
        {
            // The first column maps to 0° and the last to 360°, which ColorFromHsv wraps back to
            // red, so both ends match.
            var baseHue = (float)x / Math.Max(1, bmp.Width - 1) * 360f;
            // The shift wraps both ways: 300 + 100 gives 40, and a shift of −90 on column 0 gives
            // −90, corrected to 270 below.
            var hue = (baseHue + hueShiftDeg) % 360f;
            if (hue < 0)
                hue += 360f;
            var c = ColorFromHsv(hue, 1f, 1f);
            for (var y = 0; y < bmp.Height; y++)
                bmp.SetPixel(x, y, c);
        }

        // The bitmap is drawn at its own pixel size, which already equals the bar rectangle.
        g.DrawImageUnscaled(bmp, rect.Left, rect.Top);
    }

    /// <summary>
    /// HSV-to-RGB conversion: chroma c = v·s, x is the second-largest component, m lifts all three
    /// to the value level, and the 60° sector picks the order. For h = 90 (s = v = 1), c = 1 and x
    /// = 1 − |1.5 − 1| = 0.5, giving (128, 255, 0).
    /// </summary>
    private static Color ColorFromHsv(float h, float s, float v)
    {
        // Negative or oversized hues are folded into 0–360 first so the sector tests work.
        h = (h % 360f + 360f) % 360f;
        var c = v * s;
        var x = c * (1f - Math.Abs((h / 60f) % 2f - 1f));
        var m = v - c;
        float r;
        float g;
        float b;
        if (h < 60f)
        {
            r = c;
            g = x;
            b = 0f;
        }
        else if (h < 120f)
        {
            r = x;
            g = c;
            b = 0f;
        }
        else if (h < 180f)
        {
            r = 0f;
            g = c;
            b = x;
        }
        else if (h < 240f)
        {
            r = 0f;
            g = x;
            b = c;
        }
        else if (h < 300f)
        {
            r = x;
            g = 0f;
            b = c;
        }
        else
        {
            r = c;
            g = 0f;
            b = x;
        }

        return Color.FromArgb(
            (int)Math.Round((r + m) * 255f),
            (int)Math.Round((g + m) * 255f),
            (int)Math.Round((b + m) * 255f));
    }
}

/// <summary>
/// Dialog for the opacity percentage later used when blending images.
/// </summary>
internal sealed class SchematicBlendOpacityForm : Form
{
    private readonly NumericUpDown _op;

    public int OpacityPercent { get; private set; }

    public SchematicBlendOpacityForm(int initialPercent)
    {
        Text = "FireLorvara · 混合不透明度";

        Font = UiTheme.DefaultUiFont;
        DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");

        // The initial value is clamped to 1–100 (0 shows as 1, 150 as 100); with no decimal places
        // set, only whole percents can be entered.
        _op = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 100,
            Value = Math.Max(1, Math.Min(100, initialPercent)),
            Width = 100
        };

        var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
        // OpacityPercent stays 0 unless OK is pressed, which is outside the 1–100 range the box
        // allows.
        ok.Click += (_, _) => OpacityPercent = (int)_op.Value;
        AcceptButton = ok;
        CancelButton = cancel;
        UiTheme.StylePrimaryButton(ok);
        UiTheme.StyleSecondaryButton(cancel);
        UiTheme.StyleNumericUpDown(_op);

        PsFormUtil.MountModern(
            this,
            clientWidth: 440,
            clientHeight: 240,
            UiTheme.CreateTextDialogHeader("混合不透明度", "后续「图片混合」菜单项将使用此不透明度（默认 100%）。"),
            PsFormUtil.LabelValue("不透明度 (%)", _op),
            PsFormUtil.OkCancel(ok, cancel));
    }
}
