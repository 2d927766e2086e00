/*
 * Data classes that Newtonsoft.Json fills from the model's JSON reply, using the camelCase names
 * from the analyzer's prompt; the ring template also builds them by hand. Property initialisers
 * supply defaults for fields a reply omits. The analyzer's Normalize then clamps values and
 * replaces null lists, so after it runs all six lists here are non-null.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// 文献参考图分析结果。
    /// </summary>
    internal sealed class LiteratureFigureAnalysis
    {
        [JsonProperty("figureType")]
        public string FigureType { get; set; } // multi_panel | schematic | photo_sem | other

        [JsonProperty("layout")]
        public string Layout { get; set; } // ring | flat | null
        /// <summary>
        /// Clamped to 0–1 by the analyzer's Normalize.
        /// </summary>
        [JsonProperty("confidence")]
        public double Confidence { get; set; }

        /// <summary>
        /// Coordinates are fractions of the whole figure; R is the radius of which every sector's
        /// RInner and ROuter are fractions.
        /// </summary>
        [JsonProperty("center")]
        public LiteratureRingCenter Center { get; set; }

        /// <summary>
        /// May be absent in a parsed reply, and Normalize then leaves it null.
        /// </summary>
        [JsonProperty("hub")]
        public LiteratureRingHub Hub { get; set; }

        [JsonProperty("sectors")]
        public List<LiteratureRingSector> Sectors { get; set; }

        [JsonProperty("swatches")]
        public List<LiteratureSwatch> Swatches { get; set; }

        [JsonProperty("panels")]
        public List<LiteraturePanel> Panels { get; set; }

        [JsonProperty("texts")]
        public List<LiteratureText> Texts { get; set; }

        [JsonProperty("arrows")]
        public List<LiteratureArrow> Arrows { get; set; }

        [JsonProperty("boxes")]
        public List<LiteratureBox> Boxes { get; set; }

        [JsonProperty("notes")]
        public string Notes { get; set; }

        /// <summary>
        /// Excluded from JSON; TryParse stores the untouched model reply here.
        /// </summary>
        [JsonIgnore]
        public string RawResponse { get; set; }
    }

    internal sealed class LiteratureRingCenter
    {
        [JsonProperty("cx")]
        public double Cx { get; set; } = 0.5;

        [JsonProperty("cy")]
        public double Cy { get; set; } = 0.5;

        [JsonProperty("r")]
        public double R { get; set; } = 0.48;
    }

    internal sealed class LiteratureRingHub
    {
        [JsonProperty("r")]
        public double R { get; set; } = 0.28;

        [JsonProperty("fill")]
        public string Fill { get; set; } = "#DDEBF2";

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("cropFromSource")]
        public bool CropFromSource { get; set; } = true;
    }

    internal sealed class LiteratureRingSector
    {
        /// <summary>
        /// Degrees clockwise from 12 o'clock, per the prompt. After normalisation StartDeg is in
        /// [0, 360), and EndDeg may run past 360 for a sector crossing 12 o'clock.
        /// </summary>
        [JsonProperty("startDeg")]
        public double StartDeg { get; set; }

        [JsonProperty("endDeg")]
        public double EndDeg { get; set; }

        [JsonProperty("rInner")]
        public double RInner { get; set; }

        [JsonProperty("rOuter")]
        public double ROuter { get; set; }

        [JsonProperty("fill")]
        public string Fill { get; set; }

        [JsonProperty("stroke")]
        public string Stroke { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("layer")]
        public string Layer { get; set; } // outer | category | cell

        [JsonProperty("endCap")]
        public string EndCap { get; set; } = "flat"; // flat | round — 扇区端头截面

        [JsonProperty("gapDeg")]
        public double GapDeg { get; set; } // 扇区两端留白（度）

        [JsonProperty("labelR")]
        public double LabelR { get; set; } // 标签半径 0-1

        [JsonProperty("hasIcon")]
        public bool HasIcon { get; set; }

        [JsonProperty("iconR")]
        public double IconR { get; set; }

        /// <summary>
        /// Defaults to true for parsed sectors; the ring template sets it to false on every sector
        /// it builds.
        /// </summary>
        [JsonProperty("cropFromSource")]
        public bool CropFromSource { get; set; } = true;
    }

    internal sealed class LiteratureSwatch
    {
        [JsonProperty("hex")]
        public string Hex { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        /// <summary>
        /// Defaults to 0.035 when a reply omits r; the analyzer then keeps it within 0.01–0.08.
        /// </summary>
        [JsonProperty("r")]
        public double R { get; set; } = 0.035;
    }
}
