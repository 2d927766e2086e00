/*
 * Builds a fixed ring-diagram analysis for an "Assembloid" figure, in the same shape the figure
 * analyzer produces from a model reply, so callers get it without calling a model. Three
 * concentric rings share one center: eight 45° outer arcs, four 90° category sectors and five 72°
 * cell-type sectors, each ring covering the full 360°. A hub and five colour swatches complete the
 * figure. Radii are fractions of Center.R and the rings touch: hub up to 0.28, cells 0.28–0.48,
 * categories 0.48–0.68, outer 0.68–1.00.
 */
using System.Collections.Generic;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// Assembloid 环形示意图模板（360°）：
    /// - 中心 Hub（r=0.28）；
    /// - 外环 8 条应用弧；
    /// - 中环 4 大类（rInner=0.48, rOuter=0.68）；
    /// - 内环 5 个细胞类型扇区；
    /// - 底部 5 个圆色样。
    /// </summary>
    internal static class AssembloidRingTemplate
    {
        internal static LiteratureFigureAnalysis Create()
        {
            // Each category sector shares its fill with the two outer arcs spanning the same 90°,
            // so colour ties each application to its category. Every entry here would pass the
            // analyzer's sector clamping unchanged. For 270–360 the end normalises to 0, and the
            // span −270 is lifted by 360 back to 90 with EndDeg 360. Ring thicknesses of 0.20–0.32
            // are far above the 0.04 minimum.
            var sectors = new List<LiteratureRingSector>
            {
                // Outer application ring — eight arcs, no gap
                Sec(  0,  45, 0.68, 1.00, "#D9EEEC", "Human neurodevelopment", "outer", "flat", 0, 0.92, true,  0.80),
                Sec( 45,  90, 0.68, 1.00, "#D9EEEC", "Embryonic development",   "outer", "flat", 0, 0.92, true,  0.80),
                Sec( 90, 135, 0.68, 1.00, "#EFCBE3", "Neural infection",        "outer", "flat", 0, 0.92, true,  0.80),
                Sec(135, 180, 0.68, 1.00, "#EFCBE3", "Tumor cell invasion",     "outer", "flat", 0, 0.92, true,  0.80),
                Sec(180, 225, 0.68, 1.00, "#FECCCB", "Drug toxicity testing",   "outer", "flat", 0, 0.92, true,  0.80),
                Sec(225, 270, 0.68, 1.00, "#FECCCB", "Personalized medicine",   "outer", "flat", 0, 0.92, true,  0.80),
                Sec(270, 315, 0.68, 1.00, "#FEF0AC", "Tissue repair",           "outer", "flat", 0, 0.92, true,  0.78),
                Sec(315, 360, 0.68, 1.00, "#FEF0AC", "Organoid transplantation","outer", "flat", 0, 0.92, true,  0.78),

                // Middle category ring — 4 x 90°, 8° gap
                Sec(270, 360, 0.48, 0.68, "#FEF0AC", "Regenerative Medicine",   "category", "round", 8, 0.58, false, 0),
                Sec(  0,  90, 0.48, 0.68, "#D9EEEC", "Developmental Biology",   "category", "round", 8, 0.58, false, 0),
                Sec( 90, 180, 0.48, 0.68, "#EFCBE3", "Disease Modeling",        "category", "round", 8, 0.58, false, 0),
                Sec(180, 270, 0.48, 0.68, "#FECCCB", "Drug Screening",          "category", "round", 8, 0.58, false, 0),

                // Inner cell-type ring — 5 x 72°, no gap
                Sec(  0,  72, 0.28, 0.48, "#DDEBF2", "Immune cell",             "cell", "flat", 0, 0.38, true,  0.38),
                Sec( 72, 144, 0.28, 0.48, "#DDEBF2", "Different organoids",    "cell", "flat", 0, 0.38, true,  0.38),
                Sec(144, 216, 0.28, 0.48, "#DDEBF2", "Others",                  "cell", "flat", 0, 0.38, true,  0.38),
                Sec(216, 288, 0.28, 0.48, "#DDEBF2", "Neuron",                  "cell", "flat", 0, 0.38, true,  0.38),
                Sec(288, 360, 0.28, 0.48, "#DDEBF2", "Vascular cell",           "cell", "flat", 0, 0.38, true,  0.38)
            };

            // Five swatches in one row at y 0.90, spaced 0.16 apart and centred on x 0.50, one for
            // each fill colour used in the rings.
            var swatches = new List<LiteratureSwatch>
            {
                new LiteratureSwatch { Hex = "#FEF0AC", X = 0.18, Y = 0.90, R = 0.032 },
                new LiteratureSwatch { Hex = "#D9EEEC", X = 0.34, Y = 0.90, R = 0.032 },
                new LiteratureSwatch { Hex = "#FECCCB", X = 0.50, Y = 0.90, R = 0.032 },
                new LiteratureSwatch { Hex = "#EFCBE3", X = 0.66, Y = 0.90, R = 0.032 },
                new LiteratureSwatch { Hex = "#DDEBF2", X = 0.82, Y = 0.90, R = 0.032 }
            };

            // Confidence is fixed at 1.0, and the unused element lists are empty rather than null.
            // Center.R 0.445 and hub R 0.28 both lie inside the ranges the analyzer's
            // normalisation keeps.
            return new LiteratureFigureAnalysis
            {
                FigureType = "schematic",
                Layout = "ring",
                Confidence = 1.0,
                Center = new LiteratureRingCenter { Cx = 0.5, Cy = 0.37, R = 0.445 },
                Hub = new LiteratureRingHub
                {
                    R = 0.28,
                    Fill = "#DDEBF2",
                    Label = "Assembloid",
                    CropFromSource = true
                },
                Sectors = sectors,
                Texts = new List<LiteratureText>(),
                Swatches = swatches,
                Arrows = new List<LiteratureArrow>(),
                Boxes = new List<LiteratureBox>(),
                Panels = new List<LiteraturePanel>(),
                Notes = "AssembloidRingTemplate round-arrow + materials"
            };
        }

        /// <summary>
        /// Gives every sector a white stroke and sets CropFromSource to false, overriding the
        /// model-class default of true; gap, label radius and icon radius pass through as given.
        /// </summary>
        private static LiteratureRingSector Sec(double start, double end, double rIn, double rOut,
            string fill, string label, string layer, string endCap,
            double gapDeg, double labelR, bool icon, double iconR)
        {
            return new LiteratureRingSector
            {
                StartDeg = start,
                EndDeg = end,
                RInner = rIn,
                ROuter = rOut,
                Fill = fill,
                Stroke = "#FFFFFF",
                Label = label,
                Layer = layer,
                EndCap = endCap,
                GapDeg = gapDeg,
                CropFromSource = false,
                LabelR = labelR,
                HasIcon = icon,
                IconR = iconR
            };
        }
    }
}
