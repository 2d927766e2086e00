/*
 * Data shapes for figure elements (panels, text runs, arrows and boxes) with no logic of their
 * own. Newtonsoft.Json attributes map short lowercase keys such as "x", "fontScale" and "x1" onto
 * the properties.
 */
using Newtonsoft.Json;

namespace EVNERIA.Services.Ai
{
    /// <summary>多联图的一个子图框；坐标相对整图 0~1（左上为原点）。</summary>
    internal sealed class LiteraturePanel
    {
        /// <summary>
        /// Missing JSON keys leave the property at its default, so an absent id is null and an
        /// absent x is 0.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        /// <summary>
        /// W and H use the same 0-1 scale as X and Y; for example, x 0.5 with w 0.25 spans from the
        /// middle to three quarters of the figure width.
        /// </summary>
        [JsonProperty("w")]
        public double W { get; set; }

        [JsonProperty("h")]
        public double H { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }
    }

    /// <summary>示意图中的一段文字；FontScale 为字号相对整图高度的比例。</summary>
    internal sealed class LiteratureText
    {
        [JsonProperty("text")]
        public string Text { get; set; }

        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("w")]
        public double W { get; set; }

        [JsonProperty("h")]
        public double H { get; set; }

        /// <summary>
        /// An absent fontScale deserializes to 0.
        /// </summary>
        [JsonProperty("fontScale")]
        public double FontScale { get; set; }

        [JsonProperty("bold")]
        public bool Bold { get; set; }
    }

    /// <summary>示意图中的箭头：起点 (X1, Y1) 指向终点 (X2, Y2)。</summary>
    internal sealed class LiteratureArrow
    {
        /// <summary>
        /// Direction comes only from the order of the two points; swapping them reverses the arrow.
        /// </summary>
        [JsonProperty("x1")]
        public double X1 { get; set; }

        [JsonProperty("y1")]
        public double Y1 { get; set; }

        [JsonProperty("x2")]
        public double X2 { get; set; }

        [JsonProperty("y2")]
        public double Y2 { get; set; }
    }

    /// <summary>示意图中的色块；Fill / Stroke 为 #RRGGBB。</summary>
    internal sealed class LiteratureBox
    {
        [JsonProperty("x")]
        public double X { get; set; }

        [JsonProperty("y")]
        public double Y { get; set; }

        [JsonProperty("w")]
        public double W { get; set; }

        [JsonProperty("h")]
        public double H { get; set; }

        /// <summary>
        /// Fill and Stroke are plain strings, and nothing here checks their #RRGGBB form.
        /// </summary>
        [JsonProperty("fill")]
        public string Fill { get; set; }

        [JsonProperty("stroke")]
        public string Stroke { get; set; }

        [JsonProperty("rounded")]
        public bool Rounded { get; set; }
    }
}
