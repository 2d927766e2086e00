/*
 * Colors the shapes selected in PowerPoint by stepping through a list of hex colors, one shape per
 * position in an ordered sequence. In the normal modes it flattens the selection into leaf shapes
 * by descending into groups, sorts them by position, height or depth, and fills each one. In
 * summary-heatmap mode it collects only shapes that carry both summary layer and sector tags, and
 * orders them by layer and then by sector. In both paths,
 * ColorSchemeColormapGenerator.ColorAtIndex picks each color from the index and total count, and
 * HexToOle turns it into the integer that the fill's RGB property takes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.ColorScheme
{
    internal static class ColorSchemeColormapApplier
    {
        /// <summary>
        /// Compared against the dynamic Type property in TryIsGroup; 6 is the Office shape-type
        /// value for a group.
        /// </summary>
        private const int MsoShapeGroup = 6;

        /// <summary>
        /// Returns the number of shapes a color was aimed at, so shapes whose fill failed quietly
        /// are still counted.
        /// </summary>
        internal static int ApplyToSelection(Application app, IList<string> map, ColorSchemeColormapApplyMode mode)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            if (map == null || map.Count == 0)
            {
                throw new InvalidOperationException("Colormap 为空。");
            }

            // Heatmap mode skips leaf collection and sorting entirely and uses tag order instead.
            if (mode == ColorSchemeColormapApplyMode.SummaryHeatmap)
            {
                return ApplySummaryHeatmap(app, map);
            }

            var fillable = CollectFillableLeaves(app);
            if (fillable.Count == 0)
            {
                throw new InvalidOperationException("请先选中至少一个可填充的形状。");
            }

            var ordered = SortShapes(fillable, mode);
            // Called only after every check has passed and before the first fill, so a thrown
            // error never reaches it.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            for (int i = 0; i < ordered.Count; i++)
            {
                // Each color depends on the shape's position in the sorted list and on the total
                // count.
                string hex = ColorSchemeColormapGenerator.ColorAtIndex(map, i, ordered.Count);
                TryApplyFill(ordered[i], HexToOle(hex));
            }

            return ordered.Count;
        }

        /// <summary>
        /// Throws when no tagged sector is found; otherwise fills every sector and returns how many
        /// there were.
        /// </summary>
        internal static int ApplySummaryHeatmap(Application app, IList<string> map)
        {
            var sectors = CollectSummarySectors(app);
            if (sectors.Count == 0)
            {
                throw new InvalidOperationException("未找到综述图扇区。请选中综述图组合或扇区形状。");
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            for (int i = 0; i < sectors.Count; i++)
            {
                string hex = ColorSchemeColormapGenerator.ColorAtIndex(map, i, sectors.Count);
                TryApplyFill(sectors[i].Shape, HexToOle(hex));
            }

            return sectors.Count;
        }

        /// <summary>
        /// OrderBy is stable, so shapes that tie on both keys keep their selection order, and an
        /// unknown mode returns the list unsorted.
        /// </summary>
        private static List<Shape> SortShapes(List<Shape> shapes, ColorSchemeColormapApplyMode mode)
        {
            switch (mode)
            {
                case ColorSchemeColormapApplyMode.ByLeft:
                    return shapes.OrderBy(TryReadLeft).ThenBy(TryReadTop).ToList();
                case ColorSchemeColormapApplyMode.ByTop:
                    return shapes.OrderBy(TryReadTop).ThenBy(TryReadLeft).ToList();
                case ColorSchemeColormapApplyMode.ByHeight:
                    return shapes.OrderBy(TryReadHeight).ThenBy(TryReadLeft).ToList();
                // TryReadBottomZ gives the 3-D Z value when 3-D is visible and Top otherwise, so
                // one sort can mix both kinds of value.
                case ColorSchemeColormapApplyMode.ByBottomZ:
                    return shapes.OrderBy(TryReadBottomZ).ThenBy(TryReadLeft).ToList();
                default:
                    return shapes;
            }
        }

        /// <summary>
        /// Holds a tagged sector shape together with its parsed layer and sector numbers, which are
        /// used only for sorting.
        /// </summary>
        private sealed class SummarySectorRef
        {
            internal SummarySectorRef(Shape shape, int layerIndex, int sectorIndex)
            {
                Shape = shape;
                LayerIndex = layerIndex;
                SectorIndex = sectorIndex;
            }

            internal Shape Shape { get; }
            internal int LayerIndex { get; }
            internal int SectorIndex { get; }
        }

        private static List<SummarySectorRef> CollectSummarySectors(Application app)
        {
            var list = new List<SummarySectorRef>();
            // Shape Ids already taken, so a sector reached through more than one selected item is
            // listed once.
            var seen = new HashSet<int>();
            foreach (var shape in ShapePictureHelper.CollectSelectedShapes(app))
            {
                CollectSummarySectorsRecursive(shape, list, seen);
            }

            return list
                .OrderBy(s => s.LayerIndex)
                .ThenBy(s => s.SectorIndex)
                .ToList();
        }

        private static void CollectSummarySectorsRecursive(
            Shape shape,
            List<SummarySectorRef> list,
            HashSet<int> seen)
        {
            if (shape == null)
            {
                return;
            }

            // A tagged shape counts as a sector and is not searched further, even if it is a
            // group.
            if (TryReadSummarySector(shape, out int layer, out int sector))
            {
                try
                {
                    if (seen.Add(shape.Id))
                    {
                        list.Add(new SummarySectorRef(shape, layer, sector));
                    }
                }
                catch
                {
                    // When the Id cannot be read, the sector is still added without the duplicate
                    // check, so it may appear twice.
                    list.Add(new SummarySectorRef(shape, layer, sector));
                }

                return;
            }

            if (!TryIsGroup(shape))
            {
                return;
            }

            try
            {
                // GroupItems is reached through dynamic and is 1-based; an error partway through
                // keeps the children already found.
                dynamic grp = shape;
                for (int i = 1; i <= grp.GroupItems.Count; i++)
                {
                    CollectSummarySectorsRecursive((Shape)grp.GroupItems[i], list, seen);
                }
            }
            catch
            {
            }
        }

        private static bool TryReadSummarySector(Shape shape, out int layer, out int sector)
        {
            layer = sector = 0;
            if (shape?.Tags == null)
            {
                return false;
            }

            bool hasLayer = false;
            bool hasSector = false;
            try
            {
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    // Tag names match without regard to case, and if a tag repeats, the last one
                    // read wins.
                    string name = shape.Tags.Name(i);
                    string value = shape.Tags.Value(i);
                    if (string.Equals(name, "EVNERIA_SUMMARY_LAYER", StringComparison.OrdinalIgnoreCase))
                    {
                        // A value that does not parse leaves the number at 0, but the tag still
                        // counts as present.
                        int.TryParse(value, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out layer);
                        hasLayer = true;
                    }
                    else if (string.Equals(name, "EVNERIA_SUMMARY_SECTOR", StringComparison.OrdinalIgnoreCase))
                    {
                        int.TryParse(value, System.Globalization.NumberStyles.Integer,
                            System.Globalization.CultureInfo.InvariantCulture, out sector);
                        hasSector = true;
                    }
                }
            }
            catch
            {
            }

            // Both tags must be present, so a shape with only a layer tag is treated as an
            // ordinary shape.
            return hasLayer && hasSector;
        }

        private static List<Shape> CollectFillableLeaves(Application app)
        {
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            var list = new List<Shape>();
            var seen = new HashSet<int>();
            foreach (var shape in selected)
            {
                CollectFillableLeaves(shape, list, seen);
            }

            return list;
        }

        private static void CollectFillableLeaves(Shape shape, List<Shape> list, HashSet<int> seen)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                // Skips a shape already visited; if its Id cannot be read, the shape is handled
                // anyway with no duplicate check.
                if (!seen.Add(shape.Id))
                {
                    return;
                }
            }
            catch
            {
            }

            // Groups are replaced by their children and are never added themselves, so only leaf
            // shapes get colored.
            if (TryIsGroup(shape))
            {
                try
                {
                    dynamic grp = shape;
                    for (int i = 1; i <= grp.GroupItems.Count; i++)
                    {
                        CollectFillableLeaves((Shape)grp.GroupItems[i], list, seen);
                    }
                }
                catch
                {
                }

                return;
            }

            list.Add(shape);
        }

        private static void TryApplyFill(Shape shape, int oleRgb)
        {
            try
            {
                dynamic s = shape;
                // -1 is the Office true value; the fill is made visible first so the new color
                // shows on shapes that had no fill.
                s.Fill.Visible = -1;
                s.Fill.ForeColor.RGB = oleRgb;
            }
            catch
            {
            }
        }

        private static float TryReadLeft(Shape s)
        {
            // Properties that cannot be read sort as 0, which puts those shapes first.
            try { return s.Left; } catch { return 0f; }
        }

        private static float TryReadTop(Shape s)
        {
            try { return s.Top; } catch { return 0f; }
        }

        private static float TryReadHeight(Shape s)
        {
            try { return s.Height; } catch { return 0f; }
        }

        private static float TryReadBottomZ(Shape s)
        {
            try
            {
                dynamic d = s;
                // The 3-D Visible flag uses -1 for true, the same convention as the fill code
                // above.
                if ((int)d.ThreeD.Visible == -1)
                {
                    return (float)d.ThreeD.Z;
                }
            }
            catch
            {
            }

            return TryReadTop(s);
        }

        private static bool TryIsGroup(Shape shape)
        {
            try
            {
                return (int)((dynamic)shape).Type == MsoShapeGroup;
            }
            catch
            {
                return false;
            }
        }

        private static int HexToOle(string hex)
        {
            var color = ElementPalette.ParseHex(hex, System.Windows.Media.Color.FromRgb(128, 128, 128));
            // Packs the color in reverse byte order, red lowest: for example R=0x12, G=0x34,
            // B=0x56 gives 0x563412. Mid-gray is passed to ParseHex as the fallback color.
            return color.R | (color.G << 8) | (color.B << 16);
        }
    }
}
