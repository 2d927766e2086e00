/*
 * Holds the settings for placing a library asset on a slide: sizing mode, offsets, widths, scale,
 * line weight and optional colours. Normalize clamps the numeric limits into fixed ranges.
 */
namespace EVNERIA.Services
{
    /// <summary>
    /// 将库资产插入幻灯片时的选项。
    /// </summary>
    public sealed class SchematicAssetInsertOptions
    {
        /// <summary>按资产固有尺寸插入。</summary>
        public bool UseNativeSize { get; set; }

        public float OffsetXPt { get; set; }

        public float OffsetYPt { get; set; }

        /// <summary>目标宽度（磅，0～1600）。</summary>
        public float TargetWidthPt { get; set; }

        /// <summary>线宽（磅，0～24）。</summary>
        public float LineWeightPt { get; set; }

        public int? FillRgb { get; set; }

        public int? LineRgb { get; set; }

        public int? HueFamilyOleRgb { get; set; }

        /// <summary>最大宽度（磅）。</summary>
        public float MaxWidthPt { get; set; } = 320f;

        /// <summary>相对最大宽度的缩放百分比（10～400）。</summary>
        public float ScalePercent { get; set; } = 100f;

        /// <summary>
        /// Clamps four values independently: ScalePercent to 10–400, MaxWidthPt to 40–1200,
        /// TargetWidthPt to 0–1600 and LineWeightPt to 0–24. For example, ScalePercent 5 becomes
        /// 10. Offsets and colours are left unchanged.
        /// </summary>
        public void Normalize()
        {
            if (ScalePercent < 10f)
                ScalePercent = 10f;
            else if (ScalePercent > 400f)
                ScalePercent = 400f;
            if (MaxWidthPt < 40f)
                MaxWidthPt = 40f;
            else if (MaxWidthPt > 1200f)
                MaxWidthPt = 1200f;
            if (TargetWidthPt < 0f)
                TargetWidthPt = 0f;
            else if (TargetWidthPt > 1600f)
                TargetWidthPt = 1600f;
            if (LineWeightPt < 0f)
                LineWeightPt = 0f;
            else if (LineWeightPt > 24f)
                LineWeightPt = 24f;
        }

        /// <summary>
        /// A single instance created once, holding MaxWidthPt 320, ScalePercent 100 and zero or
        /// null elsewhere.
        /// </summary>
        public static SchematicAssetInsertOptions Default { get; } = new SchematicAssetInsertOptions();
    }
}
