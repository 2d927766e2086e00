/*
 * Provides a tone-curve dialog that keeps four editable curves, one for combined RGB and one each
 * for red, green and blue, and turns them into 256-entry byte lookup tables. The nested panel
 * stores each curve as a list of points in the unit square, handles mouse editing and drawing, and
 * raises CurveChanged after every edit. The form forwards those events and channel switches to the
 * live preview, whose callback rebuilds all four tables and applies them to the preview image.
 * Settings are saved as "x,y;x,y" point strings, written by CaptureParams and read back by
 * ApplySaved.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    /// <summary>示意图 · PS 风格曲线（拖点、删中间点）。</summary>
    internal sealed class SchematicCurvesForm : Form
    {
        private readonly ComboBox _channel;
        private readonly CurveGraphPanel _graph;

        /// <summary>
        /// Filled by CaptureLuts and null until it first runs. Channel is "RGB", "R", "G" or "B",
        /// and Lut refers to the same array as the table that Channel names.
        /// </summary>
        public string Channel { get; private set; }
        public byte[] Lut { get; private set; }
        public byte[] LutRgb { get; private set; }
        public byte[] LutR { get; private set; }
        public byte[] LutG { get; private set; }
        public byte[] LutB { get; private set; }

        public SchematicCurvesForm(IDictionary<string, string> saved = null, string previewPng = null)
        {
            Text = "FireLorvara · 曲线";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");
            SchematicModernDialog.ApplyShell(this, 480, 620);

            _channel = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 110,
                Margin = new Padding(0, 2, 12, 2)
            };
            // Item order must match IndexToChannel and ChannelToIndex: index 0 is RGB, 1 red, 2
            // green, 3 blue.
            _channel.Items.AddRange(new object[] { "RGB", "红", "绿", "蓝" });
            _channel.SelectedIndex = 0;
            UiTheme.StyleComboBox(_channel);

            _graph = new CurveGraphPanel { Dock = DockStyle.Fill, MinimumSize = new Size(280, 280) };
            // Switching only changes which stored curve the panel edits and draws on top. The
            // curves of the other channels are kept unchanged.
            _channel.SelectedIndexChanged += (_, __) =>
            {
                _graph.SetActiveChannel(IndexToChannel(_channel.SelectedIndex));
                SchematicLivePreview.RequestRefresh(this);
            };

            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK, Margin = new Padding(8, 0, 0, 0) };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // The click handler runs before the dialog closes with its OK result, so the caller
            // finds the final curves in the Lut properties.
            ok.Click += (_, __) => CaptureLuts();
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);

            var header = UiTheme.CreateTextDialogHeader("曲线", "对齐 PS：各通道分色显示。拖动加点；双击删中间点。切换通道可分别调节。");

            var btnLine = PresetBtn("线性");
            var btnContrast = PresetBtn("增强对比");
            var btnDark = PresetBtn("压暗中间");
            var btnBright = PresetBtn("提亮中间");
            var btnReset = PresetBtn("重置");
            // Linear and Reset both replace all four curves with the diagonal. The three shaped
            // presets replace only the channel that is active.
            btnLine.Click += (_, __) => _graph.ApplyPresetLinear();
            btnContrast.Click += (_, __) => _graph.ApplyPresetContrast();
            btnDark.Click += (_, __) => _graph.ApplyPresetDarkMid();
            btnBright.Click += (_, __) => _graph.ApplyPresetBrightMid();
            btnReset.Click += (_, __) => _graph.ResetAllChannels();

            var chLabel = new Label { Text = "通道", AutoSize = true, Margin = new Padding(0, 8, 6, 0) };
            var toolbar = SchematicModernDialog.CreateToolbar(chLabel, _channel, btnLine, btnContrast, btnDark, btnBright, btnReset);

            var graphPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 4) };
            var axisLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = UiTheme.TextSecondary,
                Text = "横轴 = 输入（黑→白）　纵轴 = 输出　白=RGB　红/绿/蓝=分通道"
            };
            graphPanel.Controls.Add(_graph);
            graphPanel.Controls.Add(axisLabel);

            var footer = SchematicModernDialog.CreateFooter(ok, cancel);
            var root = SchematicModernDialog.CreateRootLayout(header, toolbar, graphPanel, footer);
            Controls.Add(root);

            // This runs before the preview is attached and before CurveChanged is subscribed at
            // the end, so the imports here raise CurveChanged while the form has no handler on it.
            if (saved != null)
                ApplySaved(saved);
            // Each refresh recaptures all four tables from the current points, so the preview
            // shows unconfirmed edits. All four tables go to the multi-channel curve operation
            // together.
            SchematicLivePreview.Attach(this, previewPng, mat =>
            {
                CaptureLuts();
                SchematicProPictureOps.CurvesMultiChannelInPlace(mat, LutRgb, LutR, LutG, LutB);
            });
            _graph.CurveChanged += (_, __) => SchematicLivePreview.RequestRefresh(this);
        }

        /// <summary>
        /// Samples every channel's curve into its own table. Lut then points at the table of the
        /// channel selected in the combo, with RGB as the fallback.
        /// </summary>
        private void CaptureLuts()
        {
            Channel = IndexToChannel(_channel.SelectedIndex);
            LutRgb = _graph.BuildLut("RGB");
            LutR = _graph.BuildLut("R");
            LutG = _graph.BuildLut("G");
            LutB = _graph.BuildLut("B");
            Lut = Channel == "R" ? LutR : Channel == "G" ? LutG : Channel == "B" ? LutB : LutRgb;
        }

        /// <summary>
        /// "pts" repeats the RGB curve so that ApplySaved can still read it when "pts_rgb" is
        /// absent. Exporting also normalizes each stored list, because ExportPointsCsv sorts it and
        /// pins its ends. An untouched channel exports as "0,0;1,1".
        /// </summary>
        public Dictionary<string, string> CaptureParams()
        {
            CaptureLuts();
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["ch"] = Channel,
                ["pts"] = _graph.ExportPointsCsv("RGB"),
                ["pts_rgb"] = _graph.ExportPointsCsv("RGB"),
                ["pts_r"] = _graph.ExportPointsCsv("R"),
                ["pts_g"] = _graph.ExportPointsCsv("G"),
                ["pts_b"] = _graph.ExportPointsCsv("B")
            };
        }

        public void ApplySaved(IDictionary<string, string> saved)
        {
            if (saved == null)
                return;
            // "pts_rgb" takes priority. The single "pts" string is used only without it, and it is
            // loaded into the channel named by "ch". The round trip through ChannelToIndex turns
            // "r" into "R" and any unknown name into "RGB".
            if (saved.TryGetValue("pts_rgb", out var rgb) && !string.IsNullOrWhiteSpace(rgb))
                _graph.ImportPointsCsv("RGB", rgb);
            else if (saved.TryGetValue("pts", out var legacy) && !string.IsNullOrWhiteSpace(legacy))
                _graph.ImportPointsCsv(IndexToChannel(ChannelToIndex(saved.TryGetValue("ch", out var lch) ? lch : "RGB")), legacy);
            if (saved.TryGetValue("pts_r", out var r) && !string.IsNullOrWhiteSpace(r))
                _graph.ImportPointsCsv("R", r);
            if (saved.TryGetValue("pts_g", out var g) && !string.IsNullOrWhiteSpace(g))
                _graph.ImportPointsCsv("G", g);
            if (saved.TryGetValue("pts_b", out var b) && !string.IsNullOrWhiteSpace(b))
                _graph.ImportPointsCsv("B", b);
            // Setting SelectedIndex raises SelectedIndexChanged only when the index actually
            // changes. The explicit SetActiveChannel call therefore keeps the panel in step even
            // when "ch" maps to the index already selected.
            if (saved.TryGetValue("ch", out var ch))
            {
                _channel.SelectedIndex = ChannelToIndex(ch);
                _graph.SetActiveChannel(IndexToChannel(_channel.SelectedIndex));
            }
        }

        private static Button PresetBtn(string text)
        {
            var btn = new Button
            {
                Text = text,
                AutoSize = true,
                Height = 30,
                Margin = new Padding(0, 0, 6, 4),
                Padding = new Padding(10, 2, 10, 2)
            };
            UiTheme.StyleSecondaryButton(btn);
            return btn;
        }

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

        /// <summary>
        /// Matching ignores case. A null or unrecognized name maps to 0, which is RGB.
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
        /// Editable curve view. Points are kept in normalized coordinates, X as input and Y as
        /// output in [0,1], and are mapped to pixels inside a 12-pixel margin. The active channel's
        /// list is changed in place by the mouse handlers.
        /// </summary>
        private sealed class CurveGraphPanel : Panel
        {
            public event EventHandler CurveChanged;

            /// <summary>
            /// Holds one point list per channel, with keys that ignore case. The constructor seeds
            /// all four keys and NormalizeCh only ever yields those keys, so lookups never miss.
            /// Presets and imports replace whole lists, while mouse edits change the list they
            /// find.
            /// </summary>
            private readonly Dictionary<string, List<PointF>> _byCh = new Dictionary<string, List<PointF>>(StringComparer.OrdinalIgnoreCase);
            private string _active = "RGB";
            /// <summary>
            /// Index in the active list of the point being dragged, or -1 when no drag is in
            /// progress.
            /// </summary>
            private int _drag = -1;
            /// <summary>
            /// Pick radius in normalized units, 4.5% of an axis. In pixels it scales with width and
            /// height separately, so on a non-square panel it covers an ellipse.
            /// </summary>
            private const float Hit = 0.045f;

            public CurveGraphPanel()
            {
                // Double buffering avoids flicker, since every drag step repaints the whole panel.
                DoubleBuffered = true;
                BackColor = Color.FromArgb(28, 28, 32);
                Cursor = Cursors.Cross;
                foreach (var ch in new[] { "RGB", "R", "G", "B" })
                    _byCh[ch] = LinearPts();
                MouseDown += OnDown;
                MouseMove += OnMove;
                MouseUp += OnUp;
                MouseDoubleClick += OnDbl;
                Paint += OnPaint;
                Resize += (_, __) => Invalidate();
            }

            /// <summary>
            /// Returns the stored list itself, so changes made through it affect the curve
            /// directly.
            /// </summary>
            private List<PointF> ActivePts => _byCh[_active];

            private static List<PointF> LinearPts() => new List<PointF> { new PointF(0, 0), new PointF(1, 1) };

            private void RaiseCurveChanged()
            {
                CurveChanged?.Invoke(this, EventArgs.Empty);
            }

            /// <summary>
            /// The drag index refers to the previous channel's list, so it is cleared to keep a
            /// later move from editing the wrong curve.
            /// </summary>
            public void SetActiveChannel(string ch)
            {
                _active = NormalizeCh(ch);
                _drag = -1;
                Invalidate();
            }

            public void ResetAllChannels()
            {
                foreach (var key in _byCh.Keys.ToList())
                    _byCh[key] = LinearPts();
                Invalidate();
                RaiseCurveChanged();
            }

            public void ApplyPresetLinear()
            {
                foreach (var key in _byCh.Keys.ToList())
                    _byCh[key] = LinearPts();
                Invalidate();
                RaiseCurveChanged();
            }

            /// <summary>
            /// Pulls the quarter tones apart, 0.25 to 0.18 and 0.75 to 0.82, which steepens the
            /// middle of the curve.
            /// </summary>
            public void ApplyPresetContrast()
            {
                _byCh[_active] = new List<PointF>
                {
                    new PointF(0, 0), new PointF(0.25f, 0.18f), new PointF(0.75f, 0.82f), new PointF(1, 1)
                };
                Invalidate();
                RaiseCurveChanged();
            }

            public void ApplyPresetDarkMid()
            {
                _byCh[_active] = new List<PointF>
                {
                    new PointF(0, 0), new PointF(0.5f, 0.38f), new PointF(1, 1)
                };
                Invalidate();
                RaiseCurveChanged();
            }

            public void ApplyPresetBrightMid()
            {
                _byCh[_active] = new List<PointF>
                {
                    new PointF(0, 0), new PointF(0.5f, 0.62f), new PointF(1, 1)
                };
                Invalidate();
                RaiseCurveChanged();
            }

            /// <summary>
            /// Calls EnsureEnds, which sorts the stored list and pins its ends, so exporting also
            /// changes the curve. Values use invariant culture with at most three decimals, for
            /// example "0,0;0.25,0.18;0.75,0.82;1,1".
            /// </summary>
            public string ExportPointsCsv(string ch = null)
            {
                var pts = _byCh[NormalizeCh(ch ?? _active)];
                EnsureEnds(pts);
                return string.Join(";", pts.Select(p => $"{p.X.ToString("0.###", CultureInfo.InvariantCulture)},{p.Y.ToString("0.###", CultureInfo.InvariantCulture)}"));
            }

            /// <summary>
            /// Clamps coordinates into [0,1] and silently skips malformed pairs. If fewer than two
            /// valid points remain, the existing curve is left untouched. Otherwise the points are
            /// sorted and their ends completed; "0.2,0.3;0.8,0.9" becomes 0,0.3 / 0.2,0.3 / 0.8,0.9
            /// / 1,1.
            /// </summary>
            public void ImportPointsCsv(string ch, string csv)
            {
                if (string.IsNullOrWhiteSpace(csv))
                    return;
                var pts = new List<PointF>();
                foreach (var part in csv.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var bits = part.Split(',');
                    if (bits.Length >= 2 && float.TryParse(bits[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                        && float.TryParse(bits[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y))
                        pts.Add(new PointF(Math.Max(0f, Math.Min(1f, x)), Math.Max(0f, Math.Min(1f, y))));
                }
                if (pts.Count < 2)
                    return;
                var key = NormalizeCh(ch);
                _byCh[key] = pts.OrderBy(p => p.X).ToList();
                EnsureEnds(_byCh[key]);
                Invalidate();
                RaiseCurveChanged();
            }

            /// <summary>
            /// Evaluates a sorted copy at i/255 and rounds. For the darken-mid preset
            /// (0,0),(0.5,0.38),(1,1), i=128 gives x≈0.50196, y≈0.38243 and entry 98. The stored
            /// list is not reordered here.
            /// </summary>
            public byte[] BuildLut(string ch = null)
            {
                var pts = _byCh[NormalizeCh(ch ?? _active)].OrderBy(p => p.X).ToList();
                var lut = new byte[256];
                for (int i = 0; i < 256; i++)
                    lut[i] = (byte)Math.Round(Eval(pts, i / 255.0f) * 255.0);
                return lut;
            }

            /// <summary>
            /// Collapses null and unknown names to "RGB", so every result is a key seeded in _byCh.
            /// </summary>
            private static string NormalizeCh(string ch)
            {
                switch ((ch ?? "RGB").ToUpperInvariant())
                {
                    case "R": return "R";
                    case "G": return "G";
                    case "B": return "B";
                    default: return "RGB";
                }
            }

            private static Color ChannelColor(string ch, bool active)
            {
                Color baseColor;
                switch (NormalizeCh(ch))
                {
                    case "R": baseColor = Color.FromArgb(230, 64, 64); break;
                    case "G": baseColor = Color.FromArgb(64, 200, 96); break;
                    case "B": baseColor = Color.FromArgb(72, 140, 255); break;
                    default: baseColor = Color.FromArgb(235, 235, 240); break;
                }
                if (active)
                    return baseColor;
                // Inactive curves use the same hue at alpha 110, so they appear faded behind the
                // active one.
                return Color.FromArgb(110, baseColor.R, baseColor.G, baseColor.B);
            }

            /// <summary>
            /// Piecewise-linear interpolation. The curve is flat at the first Y before the first
            /// point and at the last Y after the last point. An empty list acts as identity. A
            /// segment narrower than 1e-6 returns its left Y instead of dividing by zero, and input
            /// that matches no segment falls through to identity.
            /// </summary>
            private static float Eval(List<PointF> pts, float x)
            {
                if (pts.Count == 0) return x;
                if (x <= pts[0].X) return pts[0].Y;
                if (x >= pts[pts.Count - 1].X) return pts[pts.Count - 1].Y;
                for (int i = 0; i < pts.Count - 1; i++)
                {
                    var a = pts[i];
                    var b = pts[i + 1];
                    if (x >= a.X && x <= b.X)
                    {
                        var t = b.X - a.X < 1e-6f ? 0 : (x - a.X) / (b.X - a.X);
                        return a.Y + (b.Y - a.Y) * t;
                    }
                }
                return x;
            }

            /// <summary>
            /// Subtracts the 12-pixel margin and flips Y, because screen Y grows downward. The
            /// result is clamped to [0,1], and the Math.Max(1, …) guard avoids division by zero on
            /// a tiny panel. Example: with Width 304 the usable width is 280, so client X 152 maps
            /// to 0.5.
            /// </summary>
            private PointF ClientToNorm(Point client)
            {
                float pad = 12f;
                float w = Math.Max(1, Width - pad * 2);
                float h = Math.Max(1, Height - pad * 2);
                float x = (client.X - pad) / w;
                float y = 1f - (client.Y - pad) / h;
                return new PointF(Math.Max(0, Math.Min(1, x)), Math.Max(0, Math.Min(1, y)));
            }

            /// <summary>
            /// Inverse of ClientToNorm, rounded to whole pixels. Drawing and hit testing share the
            /// same margin so that handles line up with the mouse.
            /// </summary>
            private Point NormToClient(PointF n)
            {
                float pad = 12f;
                float w = Math.Max(1, Width - pad * 2);
                float h = Math.Max(1, Height - pad * 2);
                return new Point(
                    (int)Math.Round(pad + n.X * w),
                    (int)Math.Round(pad + (1f - n.Y) * h));
            }

            /// <summary>
            /// Returns the lowest-index point within the Hit radius, or -1 if none is close enough.
            /// </summary>
            private int HitTest(PointF n)
            {
                var pts = ActivePts;
                for (int i = 0; i < pts.Count; i++)
                {
                    float dx = pts[i].X - n.X;
                    float dy = pts[i].Y - n.Y;
                    if (dx * dx + dy * dy <= Hit * Hit)
                        return i;
                }
                return -1;
            }

            /// <summary>
            /// Sorts first so that list indices follow X order, which the neighbour limits in
            /// OnMove rely on. Any button can pick up an existing point, but only a left press on
            /// empty space adds a new one.
            /// </summary>
            private void OnDown(object sender, MouseEventArgs e)
            {
                SortPts(ActivePts);
                var n = ClientToNorm(e.Location);
                _drag = HitTest(n);
                if (_drag < 0 && e.Button == MouseButtons.Left)
                {
                    var tmp = ActivePts;
                    // ins stays between 1 and Count-1, so a new point never replaces an endpoint.
                    // Example with (0,0),(1,1) and a click at X 0.4: the loop ends with ins = 1
                    // and the point goes between them. At X 1 it still lands at index 1, before
                    // the last point.
                    int ins = 1;
                    for (int i = 0; i < tmp.Count; i++)
                    {
                        if (n.X < tmp[i].X)
                        {
                            ins = Math.Max(1, i);
                            break;
                        }
                        ins = Math.Min(tmp.Count - 1, i + 1);
                    }
                    tmp.Insert(ins, n);
                    _drag = ins;
                    Invalidate();
                    RaiseCurveChanged();
                }
            }

            /// <summary>
            /// The first point is locked to X 0 and the last to X 1. Interior points stay at least
            /// 0.01 inside their neighbours, which preserves order and avoids zero-width segments.
            /// Example: neighbours at 0.25 and 0.75 limit X to [0.26, 0.74]. If the neighbours are
            /// closer than 0.02, min wins. Y moves freely.
            /// </summary>
            private void OnMove(object sender, MouseEventArgs e)
            {
                if (_drag < 0 || e.Button != MouseButtons.Left)
                    return;
                var pts = ActivePts;
                var n = ClientToNorm(e.Location);
                bool isFirst = _drag == 0;
                bool isLast = _drag == pts.Count - 1;
                if (isFirst)
                    n.X = 0f;
                else if (isLast)
                    n.X = 1f;
                else
                {
                    float min = pts[_drag - 1].X + 0.01f;
                    float max = pts[_drag + 1].X - 0.01f;
                    n.X = Math.Max(min, Math.Min(max, n.X));
                }
                pts[_drag] = n;
                Invalidate();
                RaiseCurveChanged();
            }

            /// <summary>
            /// Ending a drag re-sorts the list and pins its ends before clearing the index.
            /// </summary>
            private void OnUp(object sender, MouseEventArgs e)
            {
                if (_drag >= 0)
                {
                    EnsureEnds(ActivePts);
                    _drag = -1;
                    Invalidate();
                    RaiseCurveChanged();
                }
            }

            /// <summary>
            /// Only interior points can be removed. Because WinForms raises MouseDown for each
            /// press before MouseDoubleClick, a double-click on empty space first inserts a point
            /// there, which this handler then finds and removes.
            /// </summary>
            private void OnDbl(object sender, MouseEventArgs e)
            {
                var pts = ActivePts;
                var n = ClientToNorm(e.Location);
                int idx = HitTest(n);
                if (idx > 0 && idx < pts.Count - 1)
                {
                    pts.RemoveAt(idx);
                    Invalidate();
                    RaiseCurveChanged();
                }
            }

            /// <summary>
            /// Sorts, then guarantees a point at X 0 and a point at X 1. A missing start copies the
            /// first point's Y, while a missing end is added as (1,1). Points within 0.001 of
            /// either edge are snapped onto it. An empty list becomes (0,0),(1,1).
            /// </summary>
            private static void EnsureEnds(List<PointF> pts)
            {
                SortPts(pts);
                if (pts.Count == 0 || pts[0].X > 0.001f)
                    pts.Insert(0, new PointF(0, pts.Count > 0 ? pts[0].Y : 0));
                pts[0] = new PointF(0, pts[0].Y);
                if (pts[pts.Count - 1].X < 0.999f)
                    pts.Add(new PointF(1, 1));
                pts[pts.Count - 1] = new PointF(1, pts[pts.Count - 1].Y);
            }

            /// <summary>
            /// Rebuilds the same list object rather than assigning a new one, so the list held in
            /// _byCh stays the one that gets sorted. OrderBy is stable, so points with equal X keep
            /// their relative order.
            /// </summary>
            private static void SortPts(List<PointF> pts)
            {
                var sorted = pts.OrderBy(p => p.X).ToList();
                pts.Clear();
                pts.AddRange(sorted);
            }

            /// <summary>
            /// A curve counts as edited when any point lies more than 0.008 off the diagonal or
            /// when it has more than two points. For example, (0,0.01),(1,1) counts as edited, but
            /// (0,0),(1,1) does not.
            /// </summary>
            private static bool IsNonLinear(List<PointF> pts)
            {
                if (pts == null || pts.Count < 2) return false;
                if (pts.Any(p => Math.Abs(p.X - p.Y) > 0.008f))
                    return true;
                return pts.Count > 2;
            }

            /// <summary>
            /// Samples the curve at 81 evenly spaced inputs, steps of 1/80, and draws a polyline.
            /// The drawing therefore follows Eval, the same function BuildLut uses.
            /// </summary>
            private void DrawCurve(Graphics g, List<PointF> pts, Color color, float width)
            {
                var sorted = pts.OrderBy(p => p.X).ToList();
                if (sorted.Count < 2)
                    return;
                var pts2 = new List<Point>(81);
                for (int i = 0; i <= 80; i++)
                {
                    float x = i / 80f;
                    pts2.Add(NormToClient(new PointF(x, Eval(sorted, x))));
                }
                using (var pen = new Pen(color, width))
                    g.DrawLines(pen, pts2.ToArray());
            }

            /// <summary>
            /// Draws a 4×4 grid and a dotted identity diagonal, then the inactive curves, then the
            /// active curve, so the active curve ends up on top.
            /// </summary>
            private void OnPaint(object sender, PaintEventArgs e)
            {
                var g = e.Graphics;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.Clear(BackColor);
                float pad = 12;
                var r = new RectangleF(pad, pad, Math.Max(8, Width - pad * 2), Math.Max(8, Height - pad * 2));
                using (var grid = new Pen(Color.FromArgb(64, 64, 70), 1))
                using (var diag = new Pen(Color.FromArgb(100, 100, 108), 1) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dot })
                {
                    for (int i = 0; i <= 4; i++)
                    {
                        float t = i / 4f;
                        g.DrawLine(grid, r.Left + t * r.Width, r.Top, r.Left + t * r.Width, r.Bottom);
                        g.DrawLine(grid, r.Left, r.Top + t * r.Height, r.Right, r.Top + t * r.Height);
                    }
                    g.DrawLine(diag, r.Left, r.Bottom, r.Right, r.Top);

                    foreach (var ch in new[] { "RGB", "R", "G", "B" })
                    {
                        if (string.Equals(ch, _active, StringComparison.OrdinalIgnoreCase))
                            continue;
                        var chPts = _byCh[ch];
                        // The inactive RGB curve is always shown, while inactive red, green and
                        // blue curves appear only once edited.
                        if (!string.Equals(ch, "RGB", StringComparison.OrdinalIgnoreCase) && !IsNonLinear(chPts))
                            continue;
                        DrawCurve(g, chPts, ChannelColor(ch, false), 1.6f);
                    }

                    // Handles are drawn only for the active channel, as 12-pixel circles centred
                    // on each point.
                    var pts = ActivePts.OrderBy(p => p.X).ToList();
                    var activeColor = ChannelColor(_active, true);
                    DrawCurve(g, pts, activeColor, 2.6f);
                    using (var pen = new Pen(activeColor, 1.8f))
                    using (var fill = new SolidBrush(Color.FromArgb(245, 245, 248)))
                    {
                        foreach (var p in pts)
                        {
                            var cp = NormToClient(p);
                            g.FillEllipse(fill, cp.X - 6, cp.Y - 6, 12, 12);
                            g.DrawEllipse(pen, cp.X - 6, cp.Y - 6, 12, 12);
                        }
                    }
                    g.DrawRectangle(grid, Rectangle.Round(r));
                }
            }
        }
    }
}
