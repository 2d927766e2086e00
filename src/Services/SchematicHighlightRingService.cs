/*
 * Draws an outline ring around each selected top-level shape and holds legend format options. Run
 * collects the selection and pads each shape's bounds into a centered box. It adds an oval or
 * rounded rectangle with the same parent as the shape, styles it as a dashed orange outline with
 * no fill, tags it, and brings it to the front. An exception on one shape skips only that shape.
 * The options class clamps sizes and makes shallow copies.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 「突出显示」外环。
    /// 在选中形状的 所属页对象之上 添加居中的橙色环（椭圆或圆角矩形），
    /// 而不是将环设置为目标形状的子形状。
    /// </summary>
    internal static class SchematicHighlightRingService
    {
        /// <summary>
        /// Each created ring carries this tag with the value "1", so rings can be found by tag
        /// rather than by position or name.
        /// </summary>
        internal const string TagRing = "EVNERIA_HIGHLIGHT_RING";
        private const int MsoShapeOval = 9;      // msoShapeOval
        private const int MsoShapeRoundedRectangle = 5;

        /// <summary>
        /// 在所选每个顶层形状周围添加橙色环（椭圆或圆角矩形）。
        /// 返回创建的环数量。
        /// </summary>
        public static int Run(Application app, bool roundedRect = false)
        {
            if (app == null) throw new InvalidOperationException("PowerPoint 未就绪。");

            var picked = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (picked == null || picked.Count == 0)
                throw new InvalidOperationException("请先选中至少一个对象。");

            int created = 0;
            foreach (Shape s in picked)
            {
                try
                {
                    object parent = s.Parent;
                    // Padding grows with the larger side plus a fixed 6 points; a 100×50 shape
                    // gets 100×0.08+6 = 14, giving a 128×78 ring at Left−14, Top−14, centered on
                    // the shape.
                    float pad = Math.Max(s.Width, s.Height) * 0.08f + 6f;
                    float left = s.Left - pad;
                    float top = s.Top - pad;
                    float w = s.Width + pad * 2f;
                    float h = s.Height + pad * 2f;

                    int type = roundedRect ? MsoShapeRoundedRectangle : MsoShapeOval;
                    // The ring is added through the parent's Shapes collection, so it is a sibling
                    // on the same slide or container rather than a child of the target.
                    Shape ring = ((dynamic)parent).Shapes.AddShape(type, left, top, w, h);

                    // 仅环线，无填充
                    ((dynamic)ring).Fill.Visible = 0;
                    ((dynamic)ring).Line.Visible = -1;
                    ((dynamic)ring).Line.ForeColor.RGB = 42495; // 橙色 (BGR)
                    ((dynamic)ring).Line.Weight = 2.25f;
                    // The dash style is optional; if the host rejects it, the ring keeps a solid
                    // outline.
                    try { ((dynamic)ring).Line.DashStyle = 4; } catch { } // msoLineDash，强化“突出显示”观感
                    if (roundedRect)
                    {
                        try
                        {
                            // 圆角比例大一点
                            if (ring.Adjustments.Count >= 1) ring.Adjustments[1] = 0.2f;
                        }
                        catch { }
                    }

                    // 标记
                    ring.Tags.Add(TagRing, "1");

                    // 置于顶层
                    try { ((dynamic)ring).ZOrder(0); } catch { }

                    // The count only rises after every earlier step succeeds, and a ring already
                    // added stays on the slide even if a later step throws.
                    created++;
                }
                catch { }
            }

            // This can be smaller than the number of selected shapes when some fail.
            return created;
        }
    }

    /// <summary>
    /// 图例组格式选项。
    /// </summary>
    public sealed class SchematicLegendOptions
    {
        public SchematicLegendOrientation Orientation { get; set; }      // 横排/竖排
        public float SwatchMm { get; set; } = 6f;                      // 色块边长（毫米）
        public float GapMm { get; set; } = 3f;                         // 竖排色块与文字间距（毫米）
        public bool ShowLabels { get; set; } = true;                    // 是否显示文字图例
        public string LabelPrefix { get; set; } = "类别";               // 默认文字前缀
        public string LabelsCsv { get; set; } = string.Empty;           // 各项文字（逗号分隔），优先于 LabelPrefix
        public bool GroupAll { get; set; } = true;                      // 是否打组

        public void Normalize()
        {
            // 将尺寸限制在合理范围内
            SwatchMm = Math.Max(3f, Math.Min(24f, SwatchMm));
            // This clamps the gap to 0–20 mm, and the line above clamps the swatch to 3–24 mm; for
            // example, a swatch of 30 becomes 24 and a gap of −2 becomes 0.
            GapMm = Math.Max(0f, Math.Min(20f, GapMm));
            if (string.IsNullOrWhiteSpace(LabelPrefix)) LabelPrefix = "类别";
        }
        /// <summary>
        /// This is a shallow member-wise copy, so changing a property on the clone does not change
        /// the original.
        /// </summary>
        public SchematicLegendOptions Clone() => (SchematicLegendOptions)MemberwiseClone();
    }
}
