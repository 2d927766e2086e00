/*
 * Styles an inserted arrow from its insert options, setting line weight, line colour and solid
 * fill only where each option is given. Each setting is a separate walk over the shape tree, which
 * descends into group members and applies the change to leaf shapes. COM failures are swallowed
 * per shape, so one bad member does not stop the rest. A short overload of TryInsertAssets
 * forwards with a null final argument.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        private static void ApplyPresetAppearance(Shape arrow, SchematicAssetInsertOptions options)
        {
            if (arrow == null || options == null) return;

            // A weight of zero or less leaves the existing line weight untouched.
            if (options.LineWeightPt > 0f)
            {
                TryApplyToShapeTree(arrow, sh =>
                {
                    dynamic d = sh;
                    // -1 is msoTrue; the line is made visible so the new weight shows.
                    d.Line.Visible = -1;
                    d.Line.Weight = options.LineWeightPt;
                });
            }

            if (options.LineRgb.HasValue)
            {
                TryApplyToShapeTree(arrow, sh =>
                {
                    dynamic d = sh;
                    d.Line.Visible = -1;
                    d.Line.ForeColor.RGB = options.LineRgb.Value;
                });
            }

            if (options.FillRgb.HasValue)
            {
                TryApplyToShapeTree(arrow, sh =>
                {
                    dynamic d = sh;
                    d.Fill.Visible = -1;
                    // Solid() sets a flat fill type before the RGB colour is applied.
                    d.Fill.Solid();
                    d.Fill.ForeColor.RGB = options.FillRgb.Value;
                });
            }
        }

        private static void TryApplyToShapeTree(Shape shape, Action<Shape> action)
        {
            if (shape == null || action == null) return;

            const int msoGroup = 6;

            bool isGroup = false;
            try
            {
                dynamic s = shape;
                // If Type cannot be read, the shape is treated as a leaf.
                isGroup = (int)s.Type == msoGroup;
            }
            catch
            {
            }

            if (isGroup)
            {
                try
                {
                    dynamic g = shape;
                    int count = (int)g.GroupItems.Count;
                    // GroupItems is 1-based, so a group of 3 is read at 1, 2 and 3.
                    for (int i = 1; i <= count; i++)
                    {
                        try
                        {
                            Shape child = (Shape)g.GroupItems[i];
                            TryApplyToShapeTree(child, action);
                        }
                        catch
                        {
                        }
                    }
                    // Only group members receive the action, not the group; if reading the members
                    // throws, control falls through and the action runs on the group shape itself.
                    return;
                }
                catch
                {
                }
            }

            try
            {
                action(shape);
            }
            catch
            {
            }
        }

        public static int TryInsertAssets(Microsoft.Office.Interop.PowerPoint.Application app, Slide targetSlide, string categoryId, IEnumerable<int> shapeIndices)
        {
            return TryInsertAssets(app, targetSlide, categoryId, shapeIndices, null);
        }
    }
}
