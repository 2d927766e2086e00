/*
 * Holds the settings for a concentric-ring sector diagram and turns a sector and ring position
 * into a fill colour. SummaryDiagramOptions is serialized with DataContract, so NormalizeLayers
 * clamps every numeric field, resizes the per-ring list and repairs out-of-range enum values
 * before use. Clone calls it first and then deep-copies the result. SummaryDiagramPalette takes an
 * options object plus a sector index and a ring index. A non-empty custom hex list wins and is
 * shaded by ring lightness. Otherwise one of the eight-entry built-in tables supplies a low/high
 * colour pair, chosen by ring parity.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.Serialization;
using EVNERIA.Services.ColorTools;

namespace EVNERIA.Services
{
    /// <summary>
    /// 总结图生成选项：同心环扇形（rose diagram 变体），带可调环数、角度切分、配色方案、起止端头形状。
    /// </summary>
    [DataContract]
    internal sealed class SummaryDiagramOptions
    {
        /// <summary>环数（默认 2 环）。</summary>
        [DataMember]
        public int LayerCount { get; set; } = 2;

        /// <summary>中心挖空比例（百分比，0–90）。</summary>
        [DataMember]
        public int CenterHolePct { get; set; } = 40;

        /// <summary>每环配置；长度应等于 <see cref="LayerCount"/>。</summary>
        [DataMember]
        public List<SummaryDiagramLayerOptions> Layers { get; set; } = new List<SummaryDiagramLayerOptions>();

        /// <summary>
        /// 扇块之间的间隙（磅；0–20）。
        /// </summary>
        [DataMember]
        public float SectorGapPt { get; set; } = 1.0f;

        /// <summary>整图直径（厘米；4–30）。默认 12 cm。</summary>
        [DataMember]
        public float DiameterCm { get; set; } = 12f;

        /// <summary>整图绕圆心旋转的角度（0–360）。</summary>
        [DataMember]
        public int OverallRotationDeg { get; set; }

        /// <summary>生成后是否组合。</summary>
        [DataMember]
        public bool GroupAfterGenerate { get; set; } = true;

        /// <summary>配色方案（内置方案 + 自定义）。</summary>
        [DataMember]
        public SummaryDiagramColorScheme ColorScheme { get; set; }

        /// <summary>
        /// 自定义配色 HEX（带 #）；非空时覆盖 <see cref="ColorScheme"/>。
        /// 循环分配扇块：`hex[sectorIndex % hex.Count]`，再按环做亮度梯度。
        /// </summary>
        [DataMember]
        public List<string> CustomPaletteHex { get; set; }

        /// <summary>
        /// GetSectorColor uses n = CustomPaletteHex.Count as a modulus, so this check being false
        /// for both a null and an empty list is what keeps it from dividing by zero.
        /// </summary>
        internal bool HasCustomPalette =>
            CustomPaletteHex != null && CustomPaletteHex.Count > 0;

        /// <summary>
        /// Cleans the custom list in place and keeps first-seen order. For example, ["#AABBCC", "
        /// ", "#aabbcc"] becomes a single entry, because blanks are skipped and the set compares
        /// ignoring case.
        /// </summary>
        internal void NormalizeCustomPalette()
        {
            if (CustomPaletteHex == null || CustomPaletteHex.Count == 0)
            {
                // An empty list is collapsed to null, so a cleared palette and a missing one look
                // the same to HasCustomPalette and Clone.
                CustomPaletteHex = null;
                return;
            }

            var list = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var hex in CustomPaletteHex)
            {
                if (string.IsNullOrWhiteSpace(hex)) continue;
                // Duplicates are judged on the string NormalizeHex returns, not on the raw input.
                var n = ColorCore.NormalizeHex(hex, "#808080");
                if (seen.Add(n)) list.Add(n);
            }
            // If every entry was blank, the result is null rather than an empty list, so the
            // built-in scheme applies again.
            CustomPaletteHex = list.Count > 0 ? list : null;
        }

        /// <summary>端头形状。</summary>
        [DataMember]
        public SummaryDiagramEndCapStyle EndCapStyle { get; set; }

        /// <summary>
        /// Mutates this instance into a consistent state that the generator and Clone depend on.
        /// Because DataContractSerializer skips field initializers, a deserialized object can reach
        /// here with Layers null and enum fields holding any integer.
        /// </summary>
        internal void NormalizeLayers()
        {
            // The layer count is clamped to 1–6 before the list is resized, so the while loops
            // below always end at a valid size.
            LayerCount = Math.Max(1, Math.Min(6, LayerCount));
            if (Layers == null)
                Layers = new List<SummaryDiagramLayerOptions>();
            // 保持用户中途选择的层数，不丢弃已配置的层
            while (Layers.Count < LayerCount)
            {
                // New rings copy ring 0's divisions and thickness, or 6 and 50 when the list is
                // empty. The copied values are clamped later in the loop.
                Layers.Add(new SummaryDiagramLayerOptions
                {
                    Divisions = Layers.Count > 0 ? Layers[0].Divisions : 6,
                    ThicknessPct = Layers.Count > 0 ? Layers[0].ThicknessPct : 50
                });
            }
            while (Layers.Count > LayerCount) Layers.RemoveAt(Layers.Count - 1);
            // Extra entries were already dropped from the end. This loop replaces null slots with
            // a fresh object and clamps divisions to 2–36 and thickness to 10–100.
            for (var i = 0; i < Layers.Count; i++)
            {
                var L = Layers[i] ?? new SummaryDiagramLayerOptions();
                L.Divisions = Math.Max(2, Math.Min(36, L.Divisions));
                L.ThicknessPct = Math.Max(10, Math.Min(100, L.ThicknessPct));
                // Wraps any offset into 0–359, including negative ones. For example, -30 gives
                // (-30 + 360) % 360 = 330, and 725 gives 5.
                L.AngleOffsetDeg = ((L.AngleOffsetDeg % 360) + 360) % 360;
                Layers[i] = L;
            }
            // Every ring is forced to ring 0's division count, so any different value stored on an
            // outer ring is overwritten here.
            if (Layers.Count > 1)
            {
                var divSync = Layers[0].Divisions;
                for (var i = 1; i < Layers.Count; i++)
                    Layers[i].Divisions = divSync;
            }
            CenterHolePct = Math.Max(0, Math.Min(90, CenterHolePct));
            SectorGapPt = Math.Max(0f, Math.Min(20f, SectorGapPt));
            // Uses the same wrap as the layer offsets, so -90 becomes 270.
            OverallRotationDeg = ((OverallRotationDeg % 360) + 360) % 360;
            DiameterCm = Math.Max(4f, Math.Min(30f, DiameterCm));
            // The enum field can hold any int after deserialization. Only raw values 0–2 are kept,
            // and anything else falls back to Flat.
            var capRaw = (int)EndCapStyle;
            if (capRaw < 0 || capRaw > 2)
                EndCapStyle = SummaryDiagramEndCapStyle.Flat;
            var schemeRaw = (int)ColorScheme;
            // The scheme is valid only while it indexes into SummaryDiagramColorSchemeNames.All.
            // Outside that range it resets to MorandiPairs.
            if (schemeRaw < 0 || schemeRaw >= SummaryDiagramColorSchemeNames.All.Length)
                ColorScheme = SummaryDiagramColorScheme.MorandiPairs;
            NormalizeCustomPalette();
        }

        /// <summary>
        /// Normalizes the source object itself before copying, so calling Clone also changes the
        /// original.
        /// </summary>
        internal SummaryDiagramOptions Clone()
        {
            NormalizeLayers();
            var o = new SummaryDiagramOptions
            {
                LayerCount = LayerCount,
                CenterHolePct = CenterHolePct,
                SectorGapPt = SectorGapPt,
                OverallRotationDeg = OverallRotationDeg,
                DiameterCm = DiameterCm,
                ColorScheme = ColorScheme,
                EndCapStyle = EndCapStyle,
                GroupAfterGenerate = GroupAfterGenerate,
                CustomPaletteHex = CustomPaletteHex != null
                    ? new List<string>(CustomPaletteHex)
                    : null,
                Layers = new List<SummaryDiagramLayerOptions>()
            };
            // Copies each layer into a new object after normalization has replaced any null slots,
            // so the clone and the source share no layer or list instances.
            foreach (var L in Layers)
                o.Layers.Add(new SummaryDiagramLayerOptions
                {
                    Divisions = L.Divisions,
                    ThicknessPct = L.ThicknessPct,
                    AngleOffsetDeg = L.AngleOffsetDeg
                });
            return o;
        }
    }

    /// <summary>
    /// 内置配色方案（每种 8 色）+ 用户自定义 HEX 列表。
    /// </summary>
    internal static class SummaryDiagramPalette
    {
        // ── Morandi 双档（首推） ──
        private static readonly (Color lowSat, Color highSat)[] MorandiPairs =
        {
            (Color.FromArgb(214, 228, 226), Color.FromArgb(82,  116, 112)),   // 冷绿
            (Color.FromArgb(220, 230, 214), Color.FromArgb(98,  118, 88)),    // 灰绿
            (Color.FromArgb(214, 228, 226), Color.FromArgb(82,  116, 112)),
            (Color.FromArgb(220, 230, 214), Color.FromArgb(98,  118, 88)),
            (Color.FromArgb(238, 220, 206), Color.FromArgb(168, 112, 88)),    // 暖橙
            (Color.FromArgb(220, 224, 234), Color.FromArgb(108, 114, 138)),   // 灰紫蓝
            (Color.FromArgb(238, 230, 208), Color.FromArgb(172, 148, 96)),    // 沙黄
            (Color.FromArgb(232, 214, 218), Color.FromArgb(138, 104, 118)),   // 灰玫
        };

        // ── 蓝绿提亮（在莫兰迪基础上整体提亮一档） ──
        private static readonly (Color lowSat, Color highSat)[] BlueGreenPairs =
        {
            (Color.FromArgb(208, 226, 228), Color.FromArgb(62, 96, 104)),   // 青蓝
            (Color.FromArgb(218, 230, 222), Color.FromArgb(72, 108, 94)),   // 薄荷绿
            (Color.FromArgb(202, 220, 230), Color.FromArgb(58, 88, 102)),   // 海蓝
            (Color.FromArgb(224, 234, 228), Color.FromArgb(78, 110, 98)),   // 浅青绿
            (Color.FromArgb(200, 218, 228), Color.FromArgb(54, 86, 98)),    // 深海
            (Color.FromArgb(216, 230, 224), Color.FromArgb(68, 102, 92)),   // 苔绿
            (Color.FromArgb(206, 222, 232), Color.FromArgb(60, 92, 108)),   // 蓝调
            (Color.FromArgb(222, 232, 226), Color.FromArgb(74, 108, 96)),   // 暖绿
        };

        // ── Morandi 自然色系（各高饱和一色 + 约 40% 向白提亮的 low） ──
        private static readonly Color[] MorandiNaturalHigh =
        {
            Color.FromArgb(118, 142, 102),  // 冷绿灰
            Color.FromArgb(158, 132, 102),  // 灰驼
            Color.FromArgb(108, 132, 112),  // 青灰绿
            Color.FromArgb(148, 122, 98),   // 可可棕
            Color.FromArgb(102, 128, 112),  // 黛绿
            Color.FromArgb(138, 118, 98),   // 泥灰棕
            Color.FromArgb(112, 132, 118),  // 冷松绿
            Color.FromArgb(148, 128, 108),  // 暖灰
        };

        // ── Morandi 冷色系 ──
        private static readonly Color[] MorandiCoolHigh =
        {
            Color.FromArgb(118, 142, 158),  // 烟蓝
            Color.FromArgb(108, 132, 152),  // 雾灰蓝
            Color.FromArgb(128, 152, 168),  // 雾蓝灰
            Color.FromArgb(98, 122, 142),   // 灰靛
            Color.FromArgb(112, 138, 152),  // 冷雾灰
            Color.FromArgb(118, 138, 158),  // 蓝灰
            Color.FromArgb(108, 128, 148),  // 青灰蓝
            Color.FromArgb(122, 142, 158),  // 淡蓝灰
        };

        // ── Morandi 暖色系 ──
        private static readonly Color[] MorandiWarmHigh =
        {
            Color.FromArgb(188, 142, 118),  // 灰橙
            Color.FromArgb(178, 128, 108),  // 暖灰橙
            Color.FromArgb(198, 152, 128),  // 淡赭
            Color.FromArgb(168, 118, 98),   // 暖棕灰
            Color.FromArgb(182, 138, 112),  // 灰姜橙
            Color.FromArgb(172, 132, 108),  // 可可灰橙
            Color.FromArgb(192, 148, 122),  // 浅沙橙
            Color.FromArgb(178, 132, 108),  // 烟橙
        };

        // ── 橙色 + 紫色（受控饱和度） ──
        private static readonly Color[] OrangePurpleHigh =
        {
            Color.FromArgb(196, 118, 96),   // muted 橙
            Color.FromArgb(58, 128, 132),   // muted 青绿
            Color.FromArgb(176, 142, 88),   // 柔橙黄
            Color.FromArgb(88, 112, 156),   // 灰蓝紫
            Color.FromArgb(186, 108, 98),   // 灰橙
            Color.FromArgb(72, 138, 124),   // 青绿
            Color.FromArgb(168, 128, 92),   // 浅橙色
            Color.FromArgb(102, 118, 148),  // 重灰蓝紫
        };

        // ── 灰粉青混配 ──
        private static readonly Color[] GrayPinkCyanHigh =
        {
            Color.FromArgb(156, 124, 132),  // 灰玫瑰
            Color.FromArgb(88, 140, 146),   // 灰青
            Color.FromArgb(132, 136, 148),  // 雾灰紫
            Color.FromArgb(118, 148, 132),  // 灰青瓷绿
            Color.FromArgb(148, 118, 128),  // 灰莓
            Color.FromArgb(96, 132, 148),   // 灰海蓝
            Color.FromArgb(138, 128, 118),  // 灰沙
            Color.FromArgb(108, 142, 138),  // 灰玉绿
        };

        // ── 柔和混配 ──
        private static readonly Color[] SoftMixedHigh =
        {
            Color.FromArgb(86, 140, 128),   // 蓝绿灰
            Color.FromArgb(132, 118, 158),  // 灰紫
            Color.FromArgb(176, 138, 96),   // 灰橙黄
            Color.FromArgb(88, 128, 158),   // 青蓝灰
            Color.FromArgb(118, 148, 118),  // 灰绿
            Color.FromArgb(148, 112, 132),  // 玫瑰灰
            Color.FromArgb(158, 132, 98),   // 灰橙
            Color.FromArgb(98, 138, 148),   // 青灰
        };

        // ── 浅深对比 ──
        private static readonly (Color lowSat, Color highSat)[] LightDarkPairs =
        {
            (Color.FromArgb(228, 240, 236), Color.FromArgb(62,  108, 96)),    // 青绿
            (Color.FromArgb(236, 242, 224), Color.FromArgb(88,  122, 72)),    // 草绿
            (Color.FromArgb(244, 232, 212), Color.FromArgb(148, 108, 72)),    // 金棕
            (Color.FromArgb(244, 220, 226), Color.FromArgb(148, 82,  102)),   // 玫红
            (Color.FromArgb(232, 226, 244), Color.FromArgb(108, 88,  152)),   // 靛紫
            (Color.FromArgb(218, 234, 246), Color.FromArgb(72,  108, 142)),   // 海蓝
            (Color.FromArgb(244, 230, 216), Color.FromArgb(138, 102, 72)),    // 深橙金
            (Color.FromArgb(234, 226, 218), Color.FromArgb(108, 92,  82)),    // 暖棕
        };

        // ── 科研扁平（High 用于 8 种 cycle，偶数环为 high、奇数环为 low/high 混合） ──
        private static readonly Color[] ScientificSoftHigh =
        {
            Color.FromArgb(72, 120, 158),
            Color.FromArgb(72, 140, 118),
            Color.FromArgb(176, 112, 88),
            Color.FromArgb(118, 108, 158),
            Color.FromArgb(88, 138, 148),
            Color.FromArgb(148, 128, 88),
            Color.FromArgb(108, 118, 168),
            Color.FromArgb(98, 148, 112),
        };

        /// <summary>返回扇块颜色：自定义配色优先，否则按内置方案取色。</summary>
        internal static Color GetSectorColor(SummaryDiagramOptions opt, int sectorIndex, int layerIndex)
        {
            // The custom palette cycles by sector and does not use ColorScheme. The wrapped index
            // handles negative sectors. With 3 hexes, sector 7 maps to 7 % 3 = 1 and sector -1
            // maps to ((-1 % 3) + 3) % 3 = 2.
            if (opt != null && opt.HasCustomPalette)
            {
                var hexes = opt.CustomPaletteHex;
                var n = hexes.Count;
                var bi = ((sectorIndex % n) + n) % n;
                // ParseHex returns a WPF colour, which is rebuilt as an opaque System.Drawing
                // colour before shading.
                var baseCol = ColorCore.ParseHex(hexes[bi], System.Windows.Media.Color.FromRgb(0x80, 0x80, 0x80));
                return ShadeByLayerLightness(
                    Color.FromArgb(255, baseCol.R, baseCol.G, baseCol.B),
                    layerIndex, Math.Max(1, opt.LayerCount));
            }

            // A null options object falls back to MorandiPairs with a single ring.
            var schemeOpt = opt?.ColorScheme ?? SummaryDiagramColorScheme.MorandiPairs;
            int layerCount = opt?.LayerCount ?? 1;
            return GetSectorColor(schemeOpt, sectorIndex, layerIndex, layerCount);
        }

        /// <summary>自定义单色按环的亮度梯度（最内层相对深，最外层相对浅）。</summary>
        private static Color ShadeByLayerLightness(Color baseColor, int layerIndex, int layerCount)
        {
            // Lightness runs linearly from lMin on ring 0 to lMax on the last ring, while hue and
            // saturation stay fixed. For example, with l = 0.5 and 3 rings, lMin = 0.41 and lMax =
            // 0.74, so ring 1 gets 0.575.
            var (h, s, l) = ColorCore.RgbToHsl(baseColor);
            // This return must come before the division by layerCount - 1, which would be zero for
            // a single ring.
            if (layerCount <= 1) return baseColor;
            // Ring indexes outside 0..layerCount-1 are clamped to the inner or outer end.
            var stepT = (double)Math.Max(0, Math.Min(layerCount - 1, layerIndex))
                        / (layerCount - 1);
            // The 0.12 floor keeps a very dark base from going black on the inner ring, and the
            // 0.92 cap keeps a very light base from going white on the outer ring.
            var lMin = Math.Max(0.12, l * 0.82);              // 最内环更深
            var lMax = Math.Min(0.92, l + (1d - l) * 0.48);   // 最外环更亮
            var L = lMin + (lMax - lMin) * stepT;
            var rgb = ColorCore.HslToRgb(h, s, L);
            return Color.FromArgb(255, rgb.R, rgb.G, rgb.B);
        }

        /// <summary>内置方案：按环交替使用两档色。</summary>
        internal static Color GetSectorColor(SummaryDiagramColorScheme scheme, int sectorIndex, int layerIndex, int layerCount)
        {
            // Every built-in table has exactly 8 entries, so this wrap, which also maps negative
            // sectors into 0–7, keeps ResolvePair's indexing in range. Sector 9 uses entry 1.
            var idx = ((sectorIndex % 8) + 8) % 8;
            var (lowSat, highSat) = ResolvePair(scheme, idx);

            // 同一扇块在不同环上取不同分量
            return PickAlternating(lowSat, highSat, layerIndex);
        }

        /// <summary>偶数环取 highSat，奇数环取 lowSat 与 highSat 的混合色。</summary>
        private static Color PickAlternating(Color lowSat, Color highSat, int layerIndex)
        {
            // Rings 0, 2 and 4 get the pure high colour, and odd rings get the blend. For example,
            // MorandiPairs entry 0 on ring 1 comes out as (154, 177, 174).
            return (layerIndex % 2 == 0)
                ? highSat
                : BlendColors(lowSat, highSat, 0.45f);
        }

        /// <summary>两色混合。towardB∈[0,1]，0=全 Low，1=全 High。</summary>
        private static Color BlendColors(Color a, Color b, float towardB)
        {
            // Channels are interpolated linearly and truncated by the int cast. With t in [0, 1]
            // each result stays between the two inputs, so it is within 0–255.
            towardB = Math.Max(0f, Math.Min(1f, towardB));
            return Color.FromArgb(
                255,
                (int)(a.R + (b.R - a.R) * towardB),
                (int)(a.G + (b.G - a.G) * towardB),
                (int)(a.B + (b.B - a.B) * towardB));
        }

        /// <summary>各样式所属的 lowSat/highSat 对。除莫兰迪双档、蓝绿提亮和浅深对比外，其余样式 low = high 与白的 60/40 混合。</summary>
        private static (Color lowSat, Color highSat) ResolvePair(SummaryDiagramColorScheme scheme, int idx)
        {
            // The default branch covers MorandiPairs as well as any value not listed here. The
            // single-colour tables get their low tone from Pair.
            switch (scheme)
            {
                case SummaryDiagramColorScheme.BlueGreenMuted:
                    return BlueGreenPairs[idx];
                case SummaryDiagramColorScheme.LightDarkContrast:
                    return LightDarkPairs[idx];
                case SummaryDiagramColorScheme.MorandiNatural:
                    return Pair(MorandiNaturalHigh[idx]);
                case SummaryDiagramColorScheme.MorandiCool:
                    return Pair(MorandiCoolHigh[idx]);
                case SummaryDiagramColorScheme.MorandiWarm:
                    return Pair(MorandiWarmHigh[idx]);
                case SummaryDiagramColorScheme.OrangePurpleMuted:
                    return Pair(OrangePurpleHigh[idx]);
                case SummaryDiagramColorScheme.GrayPinkCyan:
                    return Pair(GrayPinkCyanHigh[idx]);
                case SummaryDiagramColorScheme.SoftMixed:
                    return Pair(SoftMixedHigh[idx]);
                case SummaryDiagramColorScheme.ScientificSoft:
                    return Pair(ScientificSoftHigh[idx]);
                default:
                    return MorandiPairs[idx];
            }
        }

        /// <summary>高饱和一色；low 为 0.4 白 + 0.6 high。</summary>
        private static (Color lowSat, Color highSat) Pair(Color high)
        {
            // For example, MorandiNaturalHigh entry 0, (118, 142, 102), gets the low tone (172,
            // 187, 163), which is 0.6 of each channel plus 0.4 × 255, truncated.
            return (BlendTowardWhite(high, 0.4f), high);
        }

        private static Color BlendTowardWhite(Color c, float whiteRatio)
        {
            // The ratio is clamped, so every channel stays a weighted mix of the input and 255 and
            // never leaves 0–255.
            whiteRatio = Math.Max(0f, Math.Min(1f, whiteRatio));
            var k = 1f - whiteRatio;
            return Color.FromArgb(
                255,
                (int)(c.R * k + 255 * whiteRatio),
                (int)(c.G * k + 255 * whiteRatio),
                (int)(c.B * k + 255 * whiteRatio));
        }
    }
}
