/*
 * Holds the settings for one callout, an arrow plus a boxed caption, along with Normalize, which
 * forces the values into usable ranges, and Clone, which copies every property into a new
 * instance.
 */
#nullable disable

using System;

namespace EVNERIA.Services
{
    /// <summary>
    /// 专业绘图「注解」：箭头 + 白底框文字，成组。以当前选中对象为暗标参考生成。
    /// </summary>
    internal sealed class SchematicCalloutOptions
    {
        /// <summary>箭头尾端方向（尾部连接到被标注对象外侧）。</summary>
        public SchematicCalloutDirection Direction { get; set; }

        /// <summary>箭头长度（厘米，绘图页上的真实长度）。</summary>
        public float LengthCm { get; set; } = 1.8f;

        /// <summary>
        /// The same default is restored by Normalize when the caption is blank.
        /// </summary>
        public string Caption { get; set; } = "说明";

        public float LineWeightPt { get; set; } = 1.5f;

        /// <summary>OLE BGR 线条色。</summary>
        public int LineColorOleRgb { get; set; } = 0x333333;

        public int TextColorOleRgb { get; set; } = 0x222222;

        /// <summary>箭头朝向文字框（尾端为方向所指侧外缘）。</summary>
        public bool EndArrow { get; set; } = true;

        /// <summary>成组为一个形状；关闭时线与框各选中一个。</summary>
        public bool GroupLineAndBox { get; set; } = true;

        /// <summary>
        /// An undefined direction becomes TopRight. Length is clamped to 0.4–8 cm, so 10 becomes 8,
        /// and line weight is clamped to 0.5–6 pt. The caption is trimmed and cut to 80 characters,
        /// while colors and flags are left unchanged.
        /// </summary>
        public void Normalize()
        {
            if (!Enum.IsDefined(typeof(SchematicCalloutDirection), Direction))
                Direction = SchematicCalloutDirection.TopRight;
            LengthCm = Math.Max(0.4f, Math.Min(8f, LengthCm));
            LineWeightPt = Math.Max(0.5f, Math.Min(6f, LineWeightPt));
            if (string.IsNullOrWhiteSpace(Caption))
                Caption = "说明";
            else
            {
                Caption = Caption.Trim();
                if (Caption.Length > 80)
                    Caption = Caption.Substring(0, 80);
            }
        }

        /// <summary>
        /// A member-by-member copy; because strings are immutable, changing the copy never affects
        /// the original.
        /// </summary>
        public SchematicCalloutOptions Clone()
        {
            return new SchematicCalloutOptions
            {
                Direction = Direction,
                LengthCm = LengthCm,
                Caption = Caption,
                LineWeightPt = LineWeightPt,
                LineColorOleRgb = LineColorOleRgb,
                TextColorOleRgb = TextColorOleRgb,
                EndArrow = EndArrow,
                GroupLineAndBox = GroupLineAndBox
            };
        }
    }
}
