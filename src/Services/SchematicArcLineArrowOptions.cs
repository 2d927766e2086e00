using System;

namespace EVNERIA.Services
{
    /// <summary>
    /// 圆弧线框流程图：高度基于占位向下三角「尖端—底边中点」连线（fitBottom.tipY），
    /// 大圆半径按占位框宽高比例估计，由 RadiusCm（AC 专用小半径）经 width/height 折算为 D，
    /// 椭圆在 scaleBottom.cy 内适配框高、cx 与小圆 C 同号，再以框内 CenterX 相对垂线缩放得 pCenter。
    /// </summary>
    public sealed class SchematicArcLineArrowOptions
    {
        /// <summary>连线 A→AC→B 上 AC 段「小圆半径」（cm），对应论文中 A→半圆A→AC→半圆B→B 的 AC；实际绘制的大圆直径随占位宽高比由此折算。</summary>
        public float RadiusCm { get; set; } = 4f;

        public float SweepDeg { get; set; } = 120f;

        public float WeightPt { get; set; } = 2.5f;

        public int LineOleRgb { get; set; } = 0x2B6CB0;

        public void Normalize()
        {
            // Clamps each value into its drawable range, for example a RadiusCm of 0.5 becomes 1
            // and 25 becomes 20; the line colour is left unclamped.
            RadiusCm = Math.Max(1f, Math.Min(20f, RadiusCm));
            SweepDeg = Math.Max(30f, Math.Min(270f, SweepDeg));
            WeightPt = Math.Max(0.75f, Math.Min(12f, WeightPt));
        }

        public SchematicArcLineArrowOptions Clone()
        {
            // A shallow copy is enough because every field is a value type, so edits to the copy
            // never reach the original.
            return (SchematicArcLineArrowOptions)MemberwiseClone();
        }
    }
}
