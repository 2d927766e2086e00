/*
 * Reorders the stacking of selected PowerPoint shapes through their ZOrder command. Each public
 * operation collects the selection, checks its size, opens a fresh undo entry and only then moves
 * shapes. Quick and smart reorders build a back-to-front list from body-center depth, current
 * layer order, position or area, and hand it to ApplyStackOrder; the depth modes also store the
 * invert flag on the hubs they touch. The single-step commands send one ZOrder call per shape. A
 * failure on one shape is swallowed so the rest of the selection still moves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static class LayerReorderService
    {
        /// <summary>
        /// The four values are the Office MsoZOrderCmd codes for bring to front, send to back,
        /// bring forward and send backward, passed as plain integers through TryZOrder.
        /// </summary>
        private const int ZOrderBringToFront = 0;
        private const int ZOrderSendToBack = 1;
        private const int ZOrderBringForward = 2;
        private const int ZOrderSendBackward = 3;

        internal static int ApplyQuickReorder(Application app, LayerReorderQuickMode mode)
        {
            // The selection is resolved into reorder units plus a shape that is handed to the
            // depth helper for orientation; with fewer than two units the operation fails before
            // any undo entry is opened.
            ResolveReorderSelection(app, out var shapes, out var sharedOrientationSource);
            if (shapes.Count < 2)
            {
                throw new InvalidOperationException("图层重排需选中至少两个对象（或含 ≥2 子件的组合）。");
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            switch (mode)
            {
                case LayerReorderQuickMode.DepthCoordinate:
                    // The false flag asks the depth helper for ascending order, and the same flag
                    // is then stored on the hubs reached from the selection.
                    var ascCount = LayerReorderBodyCenterHelper.ReorderStackByBodyCenterHeight(
                        shapes, sharedOrientationSource, false);
                    PersistHubLayerInvertFromSelection(shapes, false);
                    return ascCount;
                case LayerReorderQuickMode.DepthCoordinateInverted:
                    var descCount = LayerReorderBodyCenterHelper.ReorderStackByBodyCenterHeight(
                        shapes, sharedOrientationSource, true);
                    PersistHubLayerInvertFromSelection(shapes, true);
                    return descCount;
                default:
                    // Any other mode keeps the shapes' current relative stacking but regathers
                    // them as one block.
                    return ReorderByLayerOrder(shapes);
            }
        }

        /// <summary>
        /// Spike-tagged shapes have their hub looked up and flagged, sphere-like shapes are flagged
        /// directly as hubs, and all other shapes are ignored.
        /// </summary>
        private static void PersistHubLayerInvertFromSelection(
            IList<Shape> shapes,
            bool invert)
        {
            if (shapes == null)
            {
                return;
            }

            foreach (var shape in shapes)
            {
                if (shape == null)
                {
                    continue;
                }

                if (SpikeMeshOrbitSync.IsTaggedSpike(shape))
                {
                    try
                    {
                        // A spike's parent is either the slide or a group, so when the direct
                        // parent is not a slide, the group's parent is tried instead.
                        var slide = shape.Parent as Slide;
                        if (slide == null)
                        {
                            slide = (shape.Parent as Shape)?.Parent as Slide;
                        }

                        if (SpikeMeshOrbitSync.TryResolveHub(shape, slide, out var spikeHub)
                            && spikeHub != null)
                        {
                            SpikeMeshOrbitSync.SetHubLayerInvert(spikeHub, invert);
                        }
                    }
                    catch
                    {
                        // ignore
                    }

                    // Spikes skip the sphere test, so a spike is never flagged as a hub itself.
                    continue;
                }

                if (!ShapeThreeDFormatHelper.TryIsSphereLike(shape))
                {
                    continue;
                }

                SpikeMeshOrbitSync.SetHubLayerInvert(shape, invert);
            }
        }

        internal static int ApplySmartReorder(Application app, LayerReorderSmartMode mode)
        {
            ResolveReorderSelection(app, out var shapes, out _);
            if (shapes.Count < 2)
            {
                throw new InvalidOperationException("图层重排需选中至少两个对象（或含 ≥2 子件的组合）。");
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var ordered = SortForSmartMode(shapes, mode);
            ApplyStackOrder(ordered);
            return ordered.Count;
        }

        internal static int BringSelectionToFront(Application app)
        {
            var shapes = RequireAtLeastOneShape(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            // Iterating in selection order leaves the last shape topmost: for A, B, C, C ends on
            // top with B under it and A under B.
            foreach (var shape in shapes)
            {
                TryZOrder(shape, ZOrderBringToFront);
            }

            return shapes.Count;
        }

        internal static int SendSelectionToBack(Application app)
        {
            var shapes = RequireAtLeastOneShape(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            // Walking backwards sends the first shape to back last, so it ends bottommost, which
            // keeps A below B below C as in BringSelectionToFront.
            for (var i = shapes.Count - 1; i >= 0; i--)
            {
                TryZOrder(shapes[i], ZOrderSendToBack);
            }

            return shapes.Count;
        }

        internal static int BringSelectionForward(Application app)
        {
            var shapes = RequireAtLeastOneShape(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            foreach (var shape in shapes)
            {
                TryZOrder(shape, ZOrderBringForward);
            }

            return shapes.Count;
        }

        internal static int SendSelectionBackward(Application app)
        {
            var shapes = RequireAtLeastOneShape(app);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            foreach (var shape in shapes)
            {
                TryZOrder(shape, ZOrderSendBackward);
            }

            return shapes.Count;
        }

        internal static string DescribeQuickMode(LayerReorderQuickMode mode)
        {
            switch (mode)
            {
                case LayerReorderQuickMode.DepthCoordinate:
                    return "图层重排";
                case LayerReorderQuickMode.DepthCoordinateInverted:
                    return "图层反排";
                default:
                    return "图层重排·图层顺序";
            }
        }

        internal static string DescribeSmartMode(LayerReorderSmartMode mode)
        {
            switch (mode)
            {
                case LayerReorderSmartMode.PositionLeftToRight:
                    return "智能重排·从左到右";
                case LayerReorderSmartMode.PositionTopToBottom:
                    return "智能重排·从上到下";
                case LayerReorderSmartMode.SizeSmallToLarge:
                    return "智能重排·从小到大";
                case LayerReorderSmartMode.SizeLargeToSmall:
                    return "智能重排·从大到小";
                default:
                    return "智能重排";
            }
        }

        private static int ReorderByLayerOrder(IList<Shape> shapes)
        {
            var sorted = shapes.ToList();
            // Sorting by current z-order position gives a back-to-front list, so reapplying it
            // keeps the shapes' relative order.
            sorted.Sort((a, b) => ShapeThreeDFormatHelper.TryReadZOrderPosition(a)
                .CompareTo(ShapeThreeDFormatHelper.TryReadZOrderPosition(b)));
            ApplyStackOrder(sorted);
            return sorted.Count;
        }

        private static List<Shape> SortForSmartMode(IList<Shape> shapes, LayerReorderSmartMode mode)
        {
            switch (mode)
            {
                case LayerReorderSmartMode.PositionLeftToRight:
                    // Equal left edges fall back to top and then to current stacking, so shapes at
                    // the same position keep their existing order.
                    return shapes.OrderBy(s => ReadLeft(s))
                        .ThenBy(s => ReadTop(s))
                        .ThenBy(s => ShapeThreeDFormatHelper.TryReadZOrderPosition(s))
                        .ToList();
                case LayerReorderSmartMode.PositionTopToBottom:
                    return shapes.OrderBy(s => ReadTop(s))
                        .ThenBy(s => ReadLeft(s))
                        .ThenBy(s => ShapeThreeDFormatHelper.TryReadZOrderPosition(s))
                        .ToList();
                case LayerReorderSmartMode.SizeSmallToLarge:
                    // This sorts by descending area, and the list is applied back to front, so the
                    // largest shape goes to the bottom and the smallest ends on top;
                    // SizeLargeToSmall below is the mirror case.
                    return shapes.OrderByDescending(s => ReadArea(s))
                        .ThenBy(s => ShapeThreeDFormatHelper.TryReadZOrderPosition(s))
                        .ToList();
                case LayerReorderSmartMode.SizeLargeToSmall:
                    return shapes.OrderBy(s => ReadArea(s))
                        .ThenBy(s => ShapeThreeDFormatHelper.TryReadZOrderPosition(s))
                        .ToList();
                default:
                    // Unknown modes keep the order in which the selection was collected.
                    return shapes.ToList();
            }
        }

        /// <summary>
        /// The list is read back to front: for A, B, C, the second pass brings A, then B, then C to
        /// front, so C ends highest and the whole set sits above the slide's other shapes.
        /// </summary>
        private static void ApplyStackOrder(IList<Shape> backToFront)
        {
            foreach (var shape in backToFront)
            {
                TryZOrder(shape, ZOrderSendToBack);
            }

            foreach (var shape in backToFront)
            {
                TryZOrder(shape, ZOrderBringToFront);
            }
        }

        private static void TryZOrder(Shape shape, int cmd)
        {
            try
            {
                // ZOrder is called late-bound with the integer code, so the constants above need
                // no cast to the interop enum.
                dynamic d = shape;
                d.ZOrder(cmd);
            }
            catch
            {
                // 单形状移动失败时跳过；上层仍可继续处理选中组其余成员
            }
        }

        private static float ReadLeft(Shape shape)
        {
            // A property read on a shape that cannot be accessed may throw; such a shape sorts as
            // if it sat at 0.
            try
            {
                return shape.Left;
            }
            catch
            {
                return 0f;
            }
        }

        private static float ReadTop(Shape shape)
        {
            try
            {
                return shape.Top;
            }
            catch
            {
                return 0f;
            }
        }

        private static float ReadArea(Shape shape)
        {
            try
            {
                // Area is floored at 0.01, so zero-size shapes and shapes whose size cannot be
                // read tie at the smallest value and are then separated by z-order.
                return Math.Max(0.01f, shape.Width * shape.Height);
            }
            catch
            {
                return 0.01f;
            }
        }

        private static List<Shape> RequireAtLeastOneShape(Application app)
        {
            // These single-step commands use the plain selected shapes and accept just one.
            var shapes = ShapePictureHelper.CollectSelectedShapes(app);
            if (shapes.Count < 1)
            {
                throw new InvalidOperationException("请先选中至少一个对象。");
            }

            return shapes;
        }

        private static void ResolveReorderSelection(
            Application app,
            out List<Shape> shapes,
            out Shape sharedOrientationSource)
        {
            shapes = Shape3DSelectionHelper.CollectLayerReorderUnits(
                app,
                out sharedOrientationSource);
        }
    }
}
