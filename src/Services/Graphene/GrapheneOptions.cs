/*
 * Serializable settings for the graphene tool: display mode, tilt, grid size, sizes in points and
 * two hex colors. Normalize clamps every numeric field except Mode into a fixed range and rewrites
 * the colors. Clone copies all nine serialized properties, so a copy can be normalized or saved on
 * its own. The Ole properties turn the colors into packed integers.
 */
using System;
using System.Runtime.Serialization;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.Graphene
{
    /// <summary>
    /// 石墨烯碳球碳棒工具选项。<br/>
    /// 网格：columns=5, rows=3, edgeLength=50pt, atomRadius=12pt, bondWidth=4pt。
    /// </summary>
    [DataContract]
    internal sealed class GrapheneOptions
    {
        /// <summary>
        /// 展示模式：默认 NotShown；整选项与 graphene-style.json 一并持久化。
        /// </summary>
        [DataMember]
        public GrapheneDisplayMode Mode { get; set; }

        [DataMember]
        public float TiltAngleDeg { get; set; }

        [DataMember]
        public int HexColumns { get; set; } = 5;

        [DataMember]
        public int HexRows { get; set; } = 3;

        [DataMember]
        public float HexEdgeLengthPt { get; set; } = 50f;

        [DataMember]
        public float AtomRadiusPt { get; set; } = 12f;

        [DataMember]
        public float BondWidthPt { get; set; } = 4f;

        [DataMember]
        public string SphereColorHex { get; set; } = "#6D8FC9";

        [DataMember]
        public string RodColorHex { get; set; } = "#7C848D";

        /// <summary>
        /// DataContract deserialization does not run the property initializers, so missing members
        /// arrive as 0 or null. The clamps lift them to the minimums and the colors to their
        /// defaults; for example, HexColumns 0 becomes 1 and 55 becomes 40.
        /// </summary>
        internal void Normalize()
        {
            HexColumns       = Math.Max(1, Math.Min(40, HexColumns));
            HexRows          = Math.Max(1, Math.Min(40, HexRows));
            HexEdgeLengthPt  = Math.Max(8f, Math.Min(300f, HexEdgeLengthPt));
            AtomRadiusPt     = Math.Max(2f, Math.Min(80f, AtomRadiusPt));
            BondWidthPt      = Math.Max(1f, Math.Min(30f, BondWidthPt));
            TiltAngleDeg     = Math.Max(0f, Math.Min(89f, TiltAngleDeg));
            SphereColorHex   = NormalizeHex(SphereColorHex, "#6D8FC9");
            RodColorHex      = NormalizeHex(RodColorHex, "#7C848D");
        }

        internal GrapheneOptions Clone() => new GrapheneOptions
        {
            Mode             = Mode,
            HexColumns       = HexColumns,
            HexRows          = HexRows,
            HexEdgeLengthPt  = HexEdgeLengthPt,
            AtomRadiusPt     = AtomRadiusPt,
            BondWidthPt      = BondWidthPt,
            TiltAngleDeg     = TiltAngleDeg,
            SphereColorHex   = SphereColorHex,
            RodColorHex      = RodColorHex
        };

        /// <summary>OLE/BGR：0xBBGGRR。</summary>
        internal int SphereOleRgb => HexToOle(SphereColorHex, 0xC98F6D);

        /// <summary>OLE/BGR：0xBBGGRR。</summary>
        internal int RodOleRgb => HexToOle(RodColorHex, 0x8D847C);

        /// <summary>
        /// Parses the fallback first, using Gray if that fails, then parses the input with that
        /// result as its fallback, and rewrites the color through ColorToHex.
        /// </summary>
        private static string NormalizeHex(string hex, string fallback)
            => ElementPalette.ColorToHex(ElementPalette.ParseHex(hex,
                   ElementPalette.ParseHex(fallback, System.Windows.Media.Colors.Gray)));

        private static int HexToOle(string hex, int fallbackOle)
        {
            try
            {
                var c = ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
                // Red goes to the low byte and blue to the high byte: R 0x12, G 0x34, B 0x56 give
                // 0x563412.
                return c.R | (c.G << 8) | (c.B << 16);
            }
            catch { return fallbackOle; }
        }
    }
}
