/*
 * A levels dialog that lets the user set a black point, white point and gamma for all of RGB or
 * for one of R, G or B, while the source image's histogram and a live preview follow the edits.
 * The drag bar and the three number boxes are two views of the same values: each pushes its
 * changes to the other, and the _syncing flag stops a change from echoing back. A saved parameter
 * dictionary can seed the dialog through ApplySaved, and CaptureParams writes the current state
 * back in the same keys. The public properties are filled only when OK is clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using OpenCvSharp;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    /// <summary>色阶：PS 风格滑块 + 按通道着色直方图 + 实时预览</summary>
    internal sealed class SchematicLevelsForm : Form
    {
        /// <summary>
        /// Index 0 to 3 maps to "RGB", "R", "G" and "B" through IndexToChannel and back through
        /// ChannelToIndex.
        /// </summary>
        private readonly ComboBox _channel;
        private readonly HistogramPanel _hist;
        private readonly LevelsSliderBar _bar;
        private readonly NumericUpDown _black;
        private readonly NumericUpDown _gamma;
        private readonly NumericUpDown _white;
        /// <summary>
        /// Read once by RebuildHistogram and also handed to the live preview, so both show the same
        /// image.
        /// </summary>
        private readonly string _sourcePng;
        /// <summary>
        /// Set while one view writes into the other, so the ValueChanged handlers that fire during
        /// that write do not sync back and loop.
        /// </summary>
        private bool _syncing;

        /// <summary>
        /// Filled only by the OK click handler; after Cancel they keep their defaults (0, 0, 0 and
        /// null).
        /// </summary>
        public float Black { get; private set; }
        public float White { get; private set; }
        public float Gamma { get; private set; }
        public string Channel { get; private set; }

        public SchematicLevelsForm(
            string sourcePng = null,
            IDictionary<string, string> saved = null)
        {
            _sourcePng = sourcePng;
            Text = "FireLorvara · 色阶";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");
            SchematicModernDialog.ApplyShell(this, 500, 640);

            _channel = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 120,
                Margin = new Padding(0, 2, 12, 2)
            };
            // The item order must match IndexToChannel and ChannelToIndex, because the channel is
            // stored and restored by position.
            _channel.Items.AddRange(new object[] { "RGB", "红", "绿", "蓝" });
            _channel.SelectedIndex = 0;
            UiTheme.StyleComboBox(_channel);
            // A channel change recolours the histogram and asks the preview to rerun with the new
            // channel code.
            _channel.SelectedIndexChanged += (_, __) =>
            {
                ApplyChannelColor();
                SchematicLivePreview.RequestRefresh(this);
            };

            _hist = new HistogramPanel { Dock = DockStyle.Fill, MinimumSize = new System.Drawing.Size(280, 160) };
            _bar = new LevelsSliderBar { Dock = DockStyle.Bottom, Height = 44, MinimumSize = new System.Drawing.Size(200, 44) };
            // Dragging on the bar copies the bar's values into the number boxes through
            // OnBarChanged.
            _bar.ValuesChanged += OnBarChanged;

            // Black stops at 254 and white starts at 1, so a white point one level above black is
            // always reachable. SyncBarFromNumerics enforces that gap.
            _black = Num(0, 254, 0);
            // These bounds match the 0.1 to 9.99 clamp in LevelsSliderBar and ApplySaved, so a
            // value moved between them never goes out of range.
            _gamma = new NumericUpDown
            {
                Minimum = 0.10m,
                Maximum = 9.99m,
                DecimalPlaces = 2,
                Increment = 0.05m,
                Value = 1.00m,
                Width = 80
            };
            _white = Num(1, 255, 255);
            foreach (var n in new[] { _black, _gamma, _white })
                UiTheme.StyleNumericUpDown(n);
            // Typing in any box redraws the bar unless the change came from the bar itself.
            _black.ValueChanged += (_, __) => FromNumerics();
            _gamma.ValueChanged += (_, __) => FromNumerics();
            _white.ValueChanged += (_, __) => FromNumerics();

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // Runs before the OK DialogResult closes the form, so callers read the final values
            // from the properties after ShowDialog.
            ok.Click += (_, __) =>
            {
                Black = (float)_black.Value;
                White = (float)_white.Value;
                Gamma = (float)_gamma.Value;
                Channel = IndexToChannel(_channel.SelectedIndex);
            };
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);

            var header = UiTheme.CreateTextDialogHeader("色阶", "对齐 PS：直方图按通道分色（白=RGB，红/绿/蓝=分通道）。");
            var chLabel = new Label { Text = "通道", AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
            var toolbar = SchematicModernDialog.CreateToolbar(chLabel, _channel);

            var numBar = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                ColumnCount = 6,
                Padding = new Padding(0, 8, 0, 4),
                Margin = new Padding(0)
            };
            numBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            numBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            numBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            numBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            numBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            numBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            numBar.Controls.Add(new Label { Text = "黑场", AutoSize = true, Margin = new Padding(0, 6, 6, 0) }, 0, 0);
            numBar.Controls.Add(_black, 1, 0);
            numBar.Controls.Add(new Label { Text = "灰度系数", AutoSize = true, Margin = new Padding(16, 6, 6, 0) }, 2, 0);
            numBar.Controls.Add(_gamma, 3, 0);
            numBar.Controls.Add(new Label { Text = "白场", AutoSize = true, Margin = new Padding(16, 6, 6, 0) }, 4, 0);
            numBar.Controls.Add(_white, 5, 0);

            var hint = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.TextSecondary,
                Text = "输入色阶：拖动 ▲ 黑场 / ◆ 灰场 / ▲ 白场\u3000直方图随通道变色"
            };
            // Docked controls are laid out from the last one added. The hint sits at the very
            // bottom, the number row above it, the slider bar above that, and the histogram fills
            // the rest.
            var editorPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
            editorPanel.Controls.Add(_hist);
            editorPanel.Controls.Add(_bar);
            editorPanel.Controls.Add(numBar);
            editorPanel.Controls.Add(hint);

            var footer = SchematicModernDialog.CreateFooter(ok, cancel);
            var root = SchematicModernDialog.CreateRootLayout(header, toolbar, editorPanel, footer);
            Controls.Add(root);

            // ApplySaved writes the boxes under _syncing, so the bar is not updated there. The
            // explicit SyncBarFromNumerics below brings it in line once.
            if (saved != null)
                ApplySaved(saved);

            RebuildHistogram();
            ApplyChannelColor();
            SyncBarFromNumerics();

            // The delegate reads the controls on every run rather than the public properties,
            // because those properties are only set on OK.
            SchematicLivePreview.Attach(this, sourcePng, mat =>
                SchematicProPictureOps.LevelsInPlace(
                    mat,
                    (float)_black.Value,
                    (float)_white.Value,
                    (float)_gamma.Value,
                    IndexToChannel(_channel.SelectedIndex)));

            // These are attached after the initial load, so seeding the boxes and the bar does not
            // request preview refreshes.
            _bar.ValuesChanged += () => SchematicLivePreview.RequestRefresh(this);
            _black.ValueChanged += (_, __) => SchematicLivePreview.RequestRefresh(this);
            _gamma.ValueChanged += (_, __) => SchematicLivePreview.RequestRefresh(this);
            _white.ValueChanged += (_, __) => SchematicLivePreview.RequestRefresh(this);
        }

        private void ApplyChannelColor()
        {
            _hist.SetActiveChannel(IndexToChannel(_channel.SelectedIndex));
        }

        /// <summary>
        /// Numbers are written with the invariant culture so that ApplySaved can parse them back
        /// regardless of locale. The dictionary ignores key case.
        /// </summary>
        public Dictionary<string, string> CaptureParams()
        {
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ch"] = IndexToChannel(_channel.SelectedIndex),
                ["black"] = ((float)_black.Value).ToString(CultureInfo.InvariantCulture),
                ["white"] = ((float)_white.Value).ToString(CultureInfo.InvariantCulture),
                ["gamma"] = ((float)_gamma.Value).ToString(CultureInfo.InvariantCulture)
            };
        }

        /// <summary>
        /// Each missing or unparsable key leaves its control unchanged. Values are clamped to the
        /// boxes' ranges first, so assigning Value does not throw. For example, a saved "black" of
        /// 300 becomes 254.
        /// </summary>
        public void ApplySaved(IDictionary<string, string> saved)
        {
            if (saved == null) return;
            _syncing = true;
            try
            {
                if (saved.TryGetValue("ch", out string ch))
                    _channel.SelectedIndex = ChannelToIndex(ch);
                if (saved.TryGetValue("black", out string b) && float.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var bv))
                    _black.Value = (decimal)Math.Max(0f, Math.Min(254f, bv));
                if (saved.TryGetValue("white", out string w) && float.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var wv))
                    _white.Value = (decimal)Math.Max(1f, Math.Min(255f, wv));
                if (saved.TryGetValue("gamma", out string g) && float.TryParse(g, NumberStyles.Float, CultureInfo.InvariantCulture, out var gv))
                    _gamma.Value = (decimal)Math.Max(0.1, Math.Min(9.99, gv));
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Any unknown or null code falls back to index 0, the RGB entry.
        /// </summary>
        private static int ChannelToIndex(string ch)
        {
            switch ((ch ?? "RGB").ToUpperInvariant())
            {
                case "R": return 1;
                case "G": return 2;
                case "B": return 3;
                default: return 0;
            }
        }

        /// <summary>
        /// Builds four 256-bin histograms: luminance, red, green and blue. If the file is missing
        /// or unreadable, or fewer than three channels are read, all bins stay zero.
        /// </summary>
        private void RebuildHistogram()
        {
            var histRgb = new int[256];
            var histR = new int[256];
            var histG = new int[256];
            var histB = new int[256];
            if (!string.IsNullOrEmpty(_sourcePng) && File.Exists(_sourcePng))
            {
                try
                {
                    Mat alpha = null;
                    using (var mat = SchematicPictureIo.ReadForProcess(_sourcePng, out alpha))
                    using (alpha)
                    {
                        // The grey conversion and the per-plane reads below assume an 8-bit colour
                        // image with at least three channels.
                        if (mat != null && !mat.Empty() && mat.Channels() >= 3)
                        {
                            using (var gray = new Mat())
                            {
                                OpenCvSharp.Cv2.CvtColor(mat, gray, ColorConversionCodes.BGR2GRAY);
                                // Split returns planes in BGR order, so index 2 is red and index 0
                                // is blue.
                                var bgr = OpenCvSharp.Cv2.Split(mat);
                                try
                                {
                                    AccumulateHist(gray, histRgb, alpha);
                                    AccumulateHist(bgr[2], histR, alpha);
                                    AccumulateHist(bgr[1], histG, alpha);
                                    AccumulateHist(bgr[0], histB, alpha);
                                }
                                finally
                                {
                                    foreach (var p in bgr)
                                        p?.Dispose();
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            // Any exception during loading was swallowed above. In that case the panel gets the
            // empty arrays and draws only its grid.
            _hist.SetHistograms(histRgb, histR, histG, histB);
        }

        /// <summary>
        /// Samples every second row and column, a quarter of the pixels. A 1000×800 plane adds
        /// 500×400 = 200,000 counts. Pixel values index the bins directly, which relies on 8-bit
        /// data.
        /// </summary>
        private static void AccumulateHist(Mat plane, int[] hist, Mat alpha = null)
        {
            if (plane == null || plane.Empty() || hist == null || hist.Length != 256)
                return;
            // The alpha plane is used as a mask only when its size matches the plane. Otherwise
            // every sampled pixel is counted.
            bool maskOk = alpha != null && !alpha.Empty() && alpha.Size() == plane.Size();
            for (int y = 0; y < plane.Rows; y += 2)
            {
                for (int x = 0; x < plane.Cols; x += 2)
                {
                    // Nearly transparent pixels (alpha below 8) are left out, so empty background
                    // does not swamp the low bins.
                    if (maskOk && alpha.At<byte>(y, x) < 8) continue;
                    int v = plane.At<byte>(y, x);
                    hist[v]++;
                }
            }
        }

        /// <summary>
        /// Copies the bar into the boxes. With _syncing set, the ValueChanged events these writes
        /// raise reach FromNumerics and return at once.
        /// </summary>
        private void OnBarChanged()
        {
            if (_syncing) return;
            _syncing = true;
            try
            {
                _black.Value = _bar.Black;
                _white.Value = _bar.White;
                // The bar's float gamma is clamped again before conversion to decimal, so it stays
                // within the box's range.
                _gamma.Value = (decimal)Math.Max(0.1, Math.Min(9.99, _bar.Gamma));
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Ignores changes made while a sync is already under way.
        /// </summary>
        private void FromNumerics()
        {
            if (_syncing) return;
            SyncBarFromNumerics();
        }

        /// <summary>
        /// Before the bar is updated, it enforces white above black in the boxes. For example,
        /// black 200 and white 150 becomes white 201, and the white box is rewritten under
        /// _syncing.
        /// </summary>
        private void SyncBarFromNumerics()
        {
            _syncing = true;
            try
            {
                int black = (int)_black.Value;
                int white = (int)_white.Value;
                if (white <= black)
                {
                    white = black + 1;
                    _white.Value = white;
                }
                _bar.SetValues(black, (float)_gamma.Value, white);
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Builds an integer box. The range is set before the value, so the initial value is
        /// accepted.
        /// </summary>
        private static NumericUpDown Num(decimal min, decimal max, decimal v)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Value = v, Width = 70 };
        }

        /// <summary>
        /// Any index other than 1 to 3, including -1 for no selection, is reported as "RGB".
        /// </summary>
        private static string IndexToChannel(int i)
        {
            switch (i)
            {
                case 1: return "R";
                case 2: return "G";
                case 3: return "B";
                default: return "RGB";
            }
        }

        /// <summary>互动直方图：按通道独立着色 + 当前通道高亮</summary>
        private sealed class HistogramPanel : Panel
        {
            /// <summary>
            /// Each array is 256 bins. Replacements come only through SetHistograms.
            /// </summary>
            private int[] _histRgb = new int[256];
            private int[] _histR = new int[256];
            private int[] _histG = new int[256];
            private int[] _histB = new int[256];
            /// <summary>
            /// Always one of "RGB", "R", "G" or "B", normalised by SetActiveChannel. OnPaint
            /// compares against these exact strings.
            /// </summary>
            private string _active = "RGB";

            public HistogramPanel()
            {
                DoubleBuffered = true;
                BackColor = Color.FromArgb(32, 32, 36);
                Paint += OnPaint;
                Resize += (_, __) => Invalidate();
            }

            /// <summary>
            /// A null argument becomes an empty 256-bin array, so painting never meets a null.
            /// </summary>
            public void SetHistograms(int[] rgb, int[] r, int[] g, int[] b)
            {
                _histRgb = rgb ?? new int[256];
                _histR = r ?? new int[256];
                _histG = g ?? new int[256];
                _histB = b ?? new int[256];
                Invalidate();
            }

            public void SetActiveChannel(string ch)
            {
                switch ((ch ?? "RGB").ToUpperInvariant())
                {
                    case "R": _active = "R"; break;
                    case "G": _active = "G"; break;
                    case "B": _active = "B"; break;
                    default: _active = "RGB"; break;
                }
                Invalidate();
            }

            /// <summary>
            /// Inactive channels get alpha 70, so they show as faint overlays behind the active
            /// curve.
            /// </summary>
            private static Color ChannelColor(string ch, bool active)
            {
                Color baseColor;
                switch ((ch ?? "RGB").ToUpperInvariant())
                {
                    case "R": baseColor = Color.FromArgb(230, 64, 64); break;
                    case "G": baseColor = Color.FromArgb(64, 200, 96); break;
                    case "B": baseColor = Color.FromArgb(72, 140, 255); break;
                    default: baseColor = Color.FromArgb(210, 210, 220); break;
                }
                if (!active)
                    return Color.FromArgb(70, baseColor.R, baseColor.G, baseColor.B);
                return baseColor;
            }

            /// <summary>
            /// Starts at 1, so the later division never divides by zero when every bin is empty.
            /// The maximum is shared by all four histograms, so their heights are directly
            /// comparable.
            /// </summary>
            private static int HistMax(params int[][] lists)
            {
                int m = 1;
                foreach (var list in lists)
                {
                    if (list == null) continue;
                    for (int i = 0; i < list.Length; i++)
                        if (list[i] > m) m = list[i];
                }
                return m;
            }

            /// <summary>
            /// Draws one vertical line per bin from the bottom edge. Bins that scale to zero height
            /// are skipped.
            /// </summary>
            private void DrawHist(Graphics g, Rectangle rect, int[] hist, int max, Color color)
            {
                if (hist == null || hist.Length != 256 || max < 1) return;
                using (var pen = new Pen(color, 1f))
                {
                    for (int i = 0; i < 256; i++)
                    {
                        // Heights scale against the shared max. With max 5000, rect height 150 and
                        // 2500 counts, the line is (2500/5000)×148 = 74 pixels.
                        int h = (int)((hist[i] / (double)max) * (rect.Height - 2));
                        if (h <= 0) continue;
                        // Bin 0 lands on the left edge and bin 255 on the right. With width 268,
                        // bin 128 sits at 128×268/255 = 134 pixels in.
                        int x = rect.Left + (i * rect.Width / 255);
                        g.DrawLine(pen, x, rect.Bottom, x, rect.Bottom - h);
                    }
                }
            }

            /// <summary>
            /// Paints a 6-pixel inset frame, then four quarter grid lines, then the inactive
            /// channel curves, and finally the active curve so it is drawn on top.
            /// </summary>
            private void OnPaint(object sender, PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(BackColor);
                int margin = 6;
                var rect = new Rectangle(margin, margin, Math.Max(8, Width - margin * 2), Math.Max(8, Height - margin * 2));
                int max = HistMax(_histRgb, _histR, _histG, _histB);

                using (var grid = new Pen(Color.FromArgb(55, 55, 60), 1f))
                {
                    for (int i = 0; i <= 4; i++)
                    {
                        int x = rect.Left + (rect.Width * i / 4);
                        g.DrawLine(grid, x, rect.Top, x, rect.Bottom);
                    }
                    // In RGB mode all three colour channels are drawn faint and the luminance
                    // histogram is drawn bright. In a single-channel mode the luminance curve is
                    // not drawn.
                    if (_active == "RGB")
                    {
                        DrawHist(g, rect, _histR, max, ChannelColor("R", false));
                        DrawHist(g, rect, _histG, max, ChannelColor("G", false));
                        DrawHist(g, rect, _histB, max, ChannelColor("B", false));
                        DrawHist(g, rect, _histRgb, max, ChannelColor("RGB", true));
                    }
                    else
                    {
                        if (_active != "R") DrawHist(g, rect, _histR, max, ChannelColor("R", false));
                        if (_active != "G") DrawHist(g, rect, _histG, max, ChannelColor("G", false));
                        if (_active != "B") DrawHist(g, rect, _histB, max, ChannelColor("B", false));

                        var activeHist = _active == "R" ? _histR : _active == "G" ? _histG : _histB;
                        DrawHist(g, rect, activeHist, max, ChannelColor(_active, true));
                    }
                    g.DrawRectangle(grid, rect);
                }
            }
        }

        /// <summary>黑 / 灰 / 白 三滑块（PS 输入色阶条）</summary>
        private sealed class LevelsSliderBar : Panel
        {
            /// <summary>
            /// 0 means no drag, 1 the black knob, 2 the gray knob and 3 the white knob. It is set
            /// on mouse down and cleared on mouse up.
            /// </summary>
            private int _drag;

            public int Black { get; private set; }
            public int White { get; private set; } = 255;
            public float Gamma { get; private set; } = 1f;

            public event Action ValuesChanged;

            public LevelsSliderBar()
            {
                DoubleBuffered = true;
                BackColor = Color.FromArgb(45, 45, 50);
                Cursor = Cursors.Hand;
                MouseDown += OnDown;
                MouseMove += OnMove;
                MouseUp += (_, __) => _drag = 0;
                Paint += OnPaint;
                Resize += (_, __) => Invalidate();
            }

            /// <summary>
            /// Clamps black to 0 to 254, then white to at least Black+1, then gamma to 0.1 to 9.99.
            /// This method does not raise ValuesChanged.
            /// </summary>
            public void SetValues(int black, float gamma, int white)
            {
                Black = Math.Max(0, Math.Min(254, black));
                White = Math.Max(Black + 1, Math.Min(255, white));
                Gamma = Math.Max(0.1f, Math.Min(9.99f, gamma));
                Invalidate();
            }

            /// <summary>
            /// The gray knob sits where a 50% output falls under the gamma curve. With Black 0,
            /// White 255 and Gamma 2 that is 255×0.5^(1/2) ≈ 180; at gamma 1 it is the midpoint
            /// 127.5.
            /// </summary>
            private float GrayPos()
            {
                double t = Math.Pow(0.5, 1.0 / Gamma);
                return (float)(Black + (White - Black) * t);
            }

            /// <summary>
            /// Inverts GrayPos. Dropping the knob at 180 on 0 to 255 gives t ≈ 0.706 and Gamma =
            /// ln0.5/ln0.706 ≈ 1.99. Clamping t to 0.05 to 0.95 limits gamma to about 0.23 up to
            /// the 9.99 cap. Spans under 2 leave gamma unchanged.
            /// </summary>
            private void SetGammaFromGrayPos(float gray)
            {
                int span = White - Black;
                if (span < 2) return;
                float t = (gray - Black) / span;
                t = Math.Max(0.05f, Math.Min(0.95f, t));
                Gamma = (float)(Math.Log(0.5) / Math.Log(t));
                Gamma = Math.Max(0.1f, Math.Min(9.99f, Gamma));
            }

            /// <summary>
            /// Maps a pixel to a level across the 10-pixel-inset track. With Width 420 the track is
            /// 400 wide, and x = 210 gives 127.5, which rounds to even and yields 128.
            /// </summary>
            private int XToLevel(int x)
            {
                int margin = 10;
                int w = Math.Max(1, Width - margin * 2);
                return (int)Math.Round(Math.Max(0, Math.Min(255, (x - margin) * 255.0 / w)));
            }

            /// <summary>
            /// The inverse of XToLevel. Level 128 on a 420-wide bar maps back to 10 + round(200.78)
            /// = 211.
            /// </summary>
            private int LevelToX(float level)
            {
                int margin = 10;
                int w = Math.Max(1, Width - margin * 2);
                return margin + (int)Math.Round((level / 255.0) * w);
            }

            /// <summary>
            /// Picks the knob nearest the click. On a tie the earlier one wins (black, then gray,
            /// then white). The drag starts only if that knob is within 14 pixels.
            /// </summary>
            private void OnDown(object sender, MouseEventArgs e)
            {
                int kb = LevelToX(Black);
                int kg = LevelToX(GrayPos());
                int kw = LevelToX(White);
                int[] diffs = { Math.Abs(e.X - kb), Math.Abs(e.X - kg), Math.Abs(e.X - kw) };
                int idx = 0;
                for (int i = 1; i < 3; i++)
                    if (diffs[i] < diffs[idx]) idx = i;
                if (diffs[idx] < 14)
                    _drag = idx + 1;
            }

            /// <summary>
            /// Black stays at least two levels below white and white at least two above black.
            /// Gamma is not changed by these moves, so the gray knob follows them proportionally. A
            /// gray drag is kept strictly between them.
            /// </summary>
            private void OnMove(object sender, MouseEventArgs e)
            {
                if (_drag == 0 || e.Button != MouseButtons.Left) return;
                int level = XToLevel(e.X);
                if (_drag == 1)
                    Black = Math.Max(0, Math.Min(White - 2, level));
                else if (_drag == 3)
                    White = Math.Max(Black + 2, Math.Min(255, level));
                else
                    SetGammaFromGrayPos(Math.Max(Black + 1, Math.Min(White - 1, level)));
                Invalidate();
                // Raised on every mouse move during a drag, so the boxes and the preview update
                // continuously.
                ValuesChanged?.Invoke();
            }

            /// <summary>
            /// Draws the track at mid-height and places the three knobs with LevelToX, using the
            /// same mapping the mouse handlers use.
            /// </summary>
            private void OnPaint(object sender, PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(BackColor);
                int margin = 10;
                int y = Height / 2;
                using (var line = new Pen(Color.FromArgb(160, 160, 170), 2f))
                    g.DrawLine(line, margin, y, Width - margin, y);

                int kbX = LevelToX(Black);
                int kgX = LevelToX(GrayPos());
                int kwX = LevelToX(White);

                DrawMark(g, kbX, y, Color.Black, triangle: true);
                DrawMark(g, kgX, y, Color.Gray, triangle: false);
                DrawMark(g, kwX, y, Color.White, triangle: true);
            }

            /// <summary>
            /// Triangles mark the black and white points and a diamond marks the gray point, each
            /// filled with its own colour and given the same outline.
            /// </summary>
            private static void DrawMark(Graphics g, int x, int y, Color c, bool triangle)
            {
                using (var br = new SolidBrush(c))
                using (var pen = new Pen(Color.FromArgb(237, 125, 49), 1.5f))
                {
                    if (triangle)
                    {
                        var pts = new[]
                        {
                            new System.Drawing.Point(x, y - 2),
                            new System.Drawing.Point(x - 7, y + 12),
                            new System.Drawing.Point(x + 7, y + 12)
                        };
                        g.FillPolygon(br, pts);
                        g.DrawPolygon(pen, pts);
                    }
                    else
                    {
                        var pts = new[]
                        {
                            new System.Drawing.Point(x, y - 4),
                            new System.Drawing.Point(x + 6, y + 4),
                            new System.Drawing.Point(x, y + 12),
                            new System.Drawing.Point(x - 6, y + 4)
                        };
                        g.FillPolygon(br, pts);
                        g.DrawPolygon(pen, pts);
                    }
                }
            }
        }
    }
}
