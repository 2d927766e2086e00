/*
 * Finds PowerPoint groups that carry the font-sync scale tag and scales them. A group is found by
 * shape Id through GroupScaleFontSyncService, and its member shapes are copied into a
 * ShapeRangeAdapter. TryResolveGroupForFontMutation then works out from the tagged base width how
 * far the group has shrunk. ApplyFontScale and ScaleGroup apply a factor to the fonts and to the
 * group's size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>已打「组合统一字体」标记的组合；groupId 为组合形状的 Id。</summary>
    internal sealed class KnownGroup
    {
        public string groupId;
        public Shape Shape;
    }

    /// <summary>组合内成员形状（按顺序）。</summary>
    internal sealed class ShapeRangeAdapter : List<Shape>
    {
        public ShapeRangeAdapter(IEnumerable<Shape> shapes) : base(shapes) { }
    }

    internal static class PowerPointHelper
    {
        public static Application GetPowerPointApplication() => OfficeHostRuntime.Application;
    }

    internal static class KnownGroupRegistry
    {
        /// <summary>Finds the font-sync group holding the shape with this Id in the active presentation.</summary>
        public static bool TryGetGroup(int shapeId, out KnownGroup group)
        {
            group = null;
            Shape shape = null;
            // Any COM error during the lookup, or the lack of an active presentation, ends as
            // false with group null.
            try { shape = GroupScaleFontSyncService.FindTaggedScaleGroupById(OfficeHostRuntime.Application?.ActivePresentation, shapeId); } catch { }
            if (shape == null) return false;
            // groupId is the shape Id written with the invariant culture, which is the form
            // TryCollectPictureIdsFromGroupIdSid parses back.
            group = new KnownGroup { Shape = shape, groupId = shape.Id.ToString(CultureInfo.InvariantCulture) };
            return true;
        }
    }

    internal static class PictureShapeService
    {
        public static List<int> TryCollectPictureIdsInGroup(IEnumerable<Shape> items, bool recursive)
        {
            var ids = new List<int>();
            // A null sequence yields an empty list. A shape that throws on access is skipped, and
            // the rest are still read.
            foreach (var sh in items ?? Array.Empty<Shape>())
            {
                try
                {
                    // 13 and 6 are the Office shape type codes for a picture and a group. Nested
                    // groups are entered only when recursive is true.
                    if ((int)sh.Type == 13) ids.Add(sh.Id);
                    else if (recursive && (int)sh.Type == 6)
                    {
                        var children = new List<Shape>();
                        foreach (Shape c in sh.GroupItems) children.Add(c);
                        ids.AddRange(TryCollectPictureIdsInGroup(children, true));
                    }
                }
                catch
                {
                }
            }
            return ids;
        }

        public static List<int> TryCollectPictureIdsFromGroupIdSid(Presentation presentation, string groupId, bool recursive)
        {
            // A group id that is not an integer, or that matches no tagged group, gives an empty
            // list.
            if (!int.TryParse(groupId, NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                return new List<int>();
            var group = GroupScaleFontSyncService.FindTaggedScaleGroupById(presentation, id);
            return group == null ? new List<int>() : TryCollectPictureIdsInGroup(new[] { group }, recursive);
        }
    }

    /// <summary>按比例联动缩放已登记组合内的字体与组合尺寸。</summary>
    internal static class GroupFontScalingService
    {
        public static bool TryGetGroupItems(KnownGroup group, out Slide slide, out ShapeRangeAdapter groupItems)
        {
            slide = null;
            groupItems = null;
            try
            {
                slide = group.Shape.Parent as Slide;
                var items = new List<Shape>();
                foreach (Shape s in group.Shape.GroupItems) items.Add(s);
                groupItems = new ShapeRangeAdapter(items);
                // Returns true only when the parent is a Slide and the group has at least one
                // member; any COM failure gives false.
                return slide != null && groupItems.Count > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The group is usable when it is still tagged (or manual edits are allowed). wasScaledDown
        /// tells whether it is now smaller than its tagged base width; upScaleFactor brings it back to that width.
        /// </summary>
        public static bool TryResolveGroupForFontMutation(Presentation presentation, KnownGroup group, Slide slide, ShapeRangeAdapter groupItems,
            bool allowManualGroupEdits, out Slide workingSlide, out ShapeRangeAdapter workingGroupItems, out bool wasScaledDown, out float upScaleFactor)
        {
            workingSlide = slide;
            workingGroupItems = groupItems;
            wasScaledDown = false;
            upScaleFactor = 1f;
            float baseW = GroupScaleFontSyncService.ReadScaleBaseWidth(group.Shape);
            // A base width under 0.01 counts as no tag. The group is then usable only when manual
            // edits are allowed, and the outputs stay at no change.
            if (baseW < 0.01f)
                return allowManualGroupEdits;
            float w = group.Shape.Width;
            wasScaledDown = w < baseW;
            // Example: a base width of 300 and a current width of 200 give wasScaledDown true and
            // a factor of 1.5. A width of 0.01 or less keeps the factor at 1, which avoids
            // dividing by zero.
            upScaleFactor = w > 0.01f ? baseW / w : 1f;
            return true;
        }

        public static bool ApplyFontScale(KnownGroup group, ShapeRangeAdapter items, float factor)
        {
            // A null or empty member list, or a factor that is not positive, does nothing and
            // returns false.
            if (items == null || items.Count == 0 || factor <= 0f) return false;
            foreach (var sh in items)
                GroupScaleFontSyncService.ApplyFontScaleRecursive(sh, factor);
            return true;
        }

        public static void ScaleGroup(KnownGroup group, ShapeRangeAdapter items, Slide slide, float factor)
        {
            var s = group.Shape;
            // Width and height take the same factor, so the aspect ratio is kept: a factor of 1.5
            // turns 200×100 into 300×150.
            s.Width *= factor;
            s.Height *= factor;
        }
    }
}
