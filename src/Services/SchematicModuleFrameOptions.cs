/*
 * Settings for a row or column of module frame cards: count, card size in millimetres, gap, corner
 * fraction, title prefix and numbering, grouping, and base fill colour. Normalize clamps each
 * numeric setting and restores the default prefix when it is blank. Clone is a memberwise copy,
 * which is independent because every member is a value type or a string.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    public enum SchematicModuleFrameLayout
    {
        /// <summary>水平等距：整组横向展开，组间距均衡</summary>
        Row = 0,
        /// <summary>垂直等距：整组纵向展开，组间距均衡</summary>
        Column = 1,
    }

    public sealed class SchematicModuleFrameOptions
    {
        /// <summary>组合延展方式（水平 / 垂直）</summary>
        public SchematicModuleFrameLayout Layout { get; set; } = SchematicModuleFrameLayout.Row;
        public int Count { get; set; } = 3;
        /// <summary>兼容旧配置：与 Count 同义，仅用于向后兼容</summary>
        public int Columns { get; set; } = 3;
        public float CardWidthMm { get; set; } = 42f;
        /// <summary>单卡高度（垂直堆叠时为相邻卡圆角外框纵向间隙，非整组跨度）</summary>
        public float CardHeightMm { get; set; } = 28f;
        public float GapMm { get; set; } = 4f;
        public float Corner { get; set; } = 0.18f;
        public string TitlePrefix { get; set; } = "模块";
        public bool NumberedTitles { get; set; } = true;
        /// <summary>结束后是否将成组框合并为 PowerPoint 组</summary>
        public bool GroupAll { get; set; } = true;
        public int BaseFillOleRgb { get; set; } = 0xC07000;

        public void Normalize()
        {
            Count = Math.Max(1, Math.Min(24, Count));
            // Columns is clamped to 1..8 on its own and is not copied from Count, so Count 12 with
            // Columns 3 stays as it is.
            Columns = Math.Max(1, Math.Min(8, Columns));
            CardWidthMm = Math.Max(12f, Math.Min(120f, CardWidthMm));
            CardHeightMm = Math.Max(10f, Math.Min(90f, CardHeightMm));
            GapMm = Math.Max(0f, Math.Min(30f, GapMm));
            // Corner is a fraction, kept in 0..0.5.
            Corner = Math.Max(0f, Math.Min(0.5f, Corner));
            if (string.IsNullOrWhiteSpace(TitlePrefix))
                TitlePrefix = "模块";
        }

        public SchematicModuleFrameOptions Clone()
        {
            return (SchematicModuleFrameOptions)MemberwiseClone();
        }
    }
}
