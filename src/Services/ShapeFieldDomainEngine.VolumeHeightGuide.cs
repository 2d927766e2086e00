/*
 * Draws a height guide beside a volume layer on a PowerPoint slide: a hollow dashed vertical bar
 * to the right of the layer, centred on its Y centre, two thin solid ticks at the bar's ends, and
 * a text label giving the Z range. Null slides, non-volume layers and cylinders get nothing.
 * Shapes are added through late-bound dynamic calls on the slide and named with the given prefix
 * plus a suffix. Any exception is swallowed, so shapes added before a failure stay on the slide.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using PPShape = Microsoft.Office.Interop.PowerPoint.Shape;
using EVNERIA.Models;

namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        /// <summary>
        /// 参照系：球心/中心条。在包围体右侧绘制以中心为准的「竖向轴」表示高度范围；Z 标签顶/底为轴线两端。
        /// </summary>
        private static void DrawVolumeHeightGuide(Slide slide, RuntimeLayer layer, string namePrefix, int rgb)
        {
            if (slide == null || !layer.IsVolume) return;
            if (layer.Kind == RandomizeDomainKind.Cylinder) { /* 柱体不画 Z 轴刻度 */ return; }
            try
            {
                // 竖向辅助轴在包围体右侧，长度取 Z 跨度（限制在 36～200 pt）
                float z0 = layer.MinZ, z1 = layer.MaxZ;
                // The span is floored at 1 so an empty or inverted Z range still yields a positive
                // length; e.g. MinZ 10, MaxZ 250 gives 240, which is then clamped to 200, while a
                // span of 20 becomes 36.
                float zSpan = Math.Max(1f, z1 - z0);
                // The smaller radius, floored at 8, sets the horizontal offset; e.g. CenterX 300
                // with radii 50 and 80 gives axX = 300 + 50 + 14 = 364.
                float rRef = Math.Min(layer.RadiusX, layer.RadiusY);
                rRef = Math.Max(8f, rRef);
                float lenAx = Math.Max(36f, Math.Min(200f, zSpan));
                float tw = 7f;   // 竖向轴本体宽
                float gA = 14f;  // 与包围球右缘的水平间隙
                float axX = layer.CenterX + rRef + gA;
                // 竖直轴：以中心 Y 为中点上下对称
                float axY0 = layer.CenterY - lenAx * 0.5f;
                // 柱高辅助（晚绑定调用，兼容不同 Office 库）：竖向虚线框 + 端头短横线
                dynamic sd = slide;
                PPShape axS = (PPShape)sd.Shapes.AddShape(1, axX, axY0, tw, lenAx);
                axS.Name = namePrefix + "_柱高条";
                dynamic ax = axS;
                ax.Fill.Visible = 0;
                ax.Line.ForeColor.RGB = rgb;
                ax.Line.Weight = 1.75f;
                // Kept in its own try so a rejected dash setting does not abort the ticks and
                // label.
                try { ax.Line.DashStyle = 4; } catch { }

                float ticW = 16f;
                // Declared outside the label block so the z-order step below can still reach the
                // label.
                dynamic lbDyn;
                foreach (var t in new[]
                    {
                        new { Y = axY0, Tag = "_Z顶" },
                        new { Y = axY0 + lenAx - 1.5f, Tag = "_Z底" },
                    })
                {
                    // Each tick is centred on the bar: (7 − 16) / 2 = −4.5, so it overhangs 4.5 pt
                    // on each side; the bottom tick sits 1.5 pt up so its height ends at the bar's
                    // lower edge.
                    PPShape tk = (PPShape)sd.Shapes.AddShape(1,
                        axX + (tw - ticW) * 0.5f, t.Y, ticW, 1.5f);
                    tk.Name = namePrefix + t.Tag;
                    dynamic tkDyn = tk;
                    tkDyn.Fill.ForeColor.RGB = rgb;
                    tkDyn.Fill.Solid();
                    tkDyn.Line.Visible = 0;
                }

                { // Z 与高度「正常」值域说明
                    string hLab = layer.Kind == RandomizeDomainKind.Sphere ? "球Z" : "盒高";
                    // Invariant culture keeps a dot as the decimal separator, and "0.#" shows at
                    // most one decimal, e.g. 12.34 becomes 12.3.
                    string txt2 = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}（底边高度）\n{1:0.#} ～ {2:0.#} pt\n轴↑底边升高", hLab, z0, z1);
                    PPShape lb = (PPShape)sd.Shapes.AddTextbox(1,
                        axX + tw + 6f, axY0, 150f, 56f);
                    lb.Name = namePrefix + "_柱高注";
                    lbDyn = lb;
                    lbDyn.Fill.Visible = 0;
                    lbDyn.Line.Visible = 0;
                    lbDyn.TextFrame.WordWrap = -1;
                    lbDyn.TextFrame.TextRange.Text = txt2;
                    lbDyn.TextFrame.TextRange.Font.Size = 10f;
                    lbDyn.TextFrame.TextRange.Font.Color.RGB = rgb;
                    try { lbDyn.TextFrame.TextRange.Font.Bold = -1; } catch { }
                }
                // Failures while reordering are ignored, so the shapes simply keep the stacking
                // order in which they were added.
                try
                {
                    ax.ZOrder(1);
                    lbDyn.ZOrder(1);
                }
                catch { }
            }
            catch { }
        }
    }
}
