/*
 * Scales font sizes across PowerPoint shapes and finds tagged groups by shape Id.
 * ApplyFontScaleRecursive walks into group members. For each leaf shape it scales chart text, then
 * text-frame text, by the same ratio. FindTaggedScaleGroupById searches every slide depth-first
 * and passes the first shape with a matching Id to ResolveTaggedScaleGroup.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        /// <summary>
        /// Scales every font under the shape by the ratio: group members recursively, chart text
        /// through the chart, and text frames through TextFrame2 with the classic TextFrame as fallback.
        /// </summary>
        internal static void ApplyFontScaleRecursive(Shape shape, float ratio)
        {
            if (shape == null || ratio <= 0f) return;
            try
            {
                if ((int)shape.Type == 6)
                {
                    var items = shape.GroupItems;
                    for (int i = 1; i <= items.Count; i++)
                        ApplyFontScaleRecursive(items[i], ratio);
                    return;
                }
            }
            catch
            {
                // If Type or GroupItems cannot be read, the shape is skipped entirely rather than
                // scaled as a leaf.
                return;
            }

            TryScaleChartFontsOnShape(shape, ratio);
            // The classic TextFrame is tried only when TextFrame2 reports no change, which also
            // happens when clamping leaves the size as it was.
            if (!TryScaleTextFontViaTextFrame(shape, ratio, true))
                TryScaleTextFontViaTextFrame(shape, ratio, false);
        }

        /// <summary>The outermost font-sync group that holds the shape with this Id, or null.</summary>
        internal static Shape FindTaggedScaleGroupById(Presentation presentation, int shapeId)
        {
            if (presentation == null) return null;
            try
            {
                foreach (Slide slide in presentation.Slides)
                {
                    foreach (Shape top in slide.Shapes)
                    {
                        var hit = FindShapeById(top, shapeId);
                        // Slides and shapes are searched in order, and the first match wins.
                        if (hit != null) return ResolveTaggedScaleGroup(hit);
                    }
                }
            }
            catch
            {
            }
            return null;
        }

        private static Shape FindShapeById(Shape shape, int shapeId)
        {
            if (shape.Id == shapeId) return shape;
            // Only groups are searched further; a group's own Id is checked before its children.
            if ((int)shape.Type != 6) return null;
            foreach (Shape child in shape.GroupItems)
            {
                var hit = FindShapeById(child, shapeId);
                if (hit != null) return hit;
            }
            return null;
        }

        internal static float ReadScaleBaseWidth(Shape group)
        {
            // Gives 0 when the tag is missing or not a number.
            return ParseFloatTag(GetTagValue(group, TagBaseW));
        }
    }
}
