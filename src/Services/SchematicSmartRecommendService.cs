/*
 * Plain data types for recommending library entries: a summary of the current selection and a
 * scored library entry with a readable reason.
 */
using System.Drawing;

namespace EVNERIA.Services
{
    /// <summary>
    /// 选中图形集合的轻量画像：统计数量、图形类型、主色、长宽比与布局方向。
    /// </summary>
    public sealed class SchematicSelectionProfile
    {
        /// <summary>
        /// Starts at 0, for which LikelyNeedsConnector is false.
        /// </summary>
        public int Count { get; set; }
        public int ShapeType { get; set; }            // msoShapeType
        /// <summary>
        /// Defaults to 1, a square bounding box.
        /// </summary>
        public float Aspect { get; set; } = 1f;       // 包围盒 宽/高
        public Color? MainColor { get; set; }
        public bool HorizontalLayout { get; set; }    // 选中横向布局（更适合横向箭头）

        /// <summary>选中两个及以上图形时，可能需要连接线。</summary>
        public bool LikelyNeedsConnector { get { return Count >= 2; } }
    }

    public sealed class SchematicRecommendation
    {
        public SchematicArrowLibraryEntry Entry { get; set; }
        public double Score { get; set; }             // 越大越像
        public string Reason { get; set; }            // 人读的推荐理由
    }
}
