/*
 * Turns the current PowerPoint selection into 3D-formatted spheres, rods, cubes or octahedra on
 * the active slide, without adding a slide. ApplyPreset and Apply both require an open slide and
 * start an undo entry. They collect the selection and flatten any groups into leaf shapes, then
 * pass the leaves to converters that either reformat a shape in place or insert a replacement and
 * delete the original. Results are counted in a Result object. When two or more outputs exist they
 * are grouped, and the group or single output is selected at the end. Line geometry comes from the
 * line-format begin/end offsets, or from the bounding box corrected for flips and rotation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EVNERIA.Services.Cif;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Polyhedron;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 三维工具组：快速小球/细棒/正方体/八面体（转换形状 + 不新建页面）。
    /// </summary>
    internal static class ShapeOneClick3DService
    {
        /// <summary>
        /// Integer values of the Office shape-type, autoshape-type and tri-state enums. Properties
        /// read through dynamic are cast to int and compared against these.
        /// </summary>
        private const int MsoAutoShape = 1;
        private const int MsoLineType = 9;
        private const int MsoFreeformType = 5;
        private const int MsoShapeGroup = 6;
        private const int MsoAutoShapeOval = 9;
        private const int MsoAutoShapeRoundRect = 5;
        private const int MsoAutoShapeRectangle = 1;
        private const int MsoTriStateTrue = -1;

        /// <summary>
        /// Sizes in points. The primitive size is used for default spheres, cubes and octahedra.
        /// The rod length is used only by TryConvertToRod, when a shape's longer side is under 0.5
        /// pt. The rod diameter is used only for the default rod.
        /// </summary>
        private const float DefaultPrimitiveSizePt = 72f;
        private const float DefaultRodLengthPt = 120f;
        private const float DefaultRodDiameterPt = 18f;
        /// <summary>
        /// Fill colour for default primitives, and for converted shapes whose fill colour reads as
        /// 0 in ResolveFillRgb.
        /// </summary>
        private const int DefaultFillRgb = 0x4472C4;

        /// <summary>
        /// Outcome of one operation. Each target is counted under at most one kind or as skipped.
        /// GroupShape is the shape to select afterwards: the new group when grouping worked,
        /// otherwise the first produced shape.
        /// </summary>
        internal sealed class Result
        {
            internal int SphereCount { get; set; }
            internal int RodCount { get; set; }
            internal int CubeCount { get; set; }
            internal int CrystalCount { get; set; }
            internal int SkippedCount { get; set; }
            internal PowerPoint.Shape GroupShape { get; set; }

            /// <summary>
            /// Skipped shapes are excluded, so ApplyPreset treats a zero here as "nothing in the
            /// selection could be converted".
            /// </summary>
            internal int ConvertedCount => SphereCount + RodCount + CubeCount + CrystalCount;
        }

        /// <summary>
        /// Chooses the converter in ConvertTargets and CreateDefaultPrimitive. Crystal maps to the
        /// octahedron polyhedron kind.
        /// </summary>
        internal enum PresetKind
        {
            Sphere,
            Rod,
            Cube,
            Crystal
        }

        /// <summary>
        /// Preset entry point. With no selection, or a selection that flattens to nothing, it
        /// inserts one default primitive at the slide centre instead of failing. Otherwise every
        /// leaf is converted to the requested kind, and it throws if none converted.
        /// </summary>
        internal static Result ApplyPreset(PowerPoint.Application app, PresetKind kind)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            // Runs before the selection is read and before any shape changes, so every edit below
            // follows it.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var slide = app.ActiveWindow.View.Slide;
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            if (selected.Count == 0)
            {
                return CreateDefaultPrimitive(slide, kind);
            }

            // The Id set is shared across all selected shapes, so a shape reached twice through
            // the selection is flattened and converted only once.
            var leaves = new List<PowerPoint.Shape>();
            var seen = new HashSet<int>();
            foreach (var shape in selected)
            {
                FlattenToSlideLeaves(shape, leaves, seen);
            }

            // Flattening can yield nothing, for example when every selected entry was a duplicate
            // Id. The empty-selection fallback is reused in that case.
            if (leaves.Count == 0)
            {
                return CreateDefaultPrimitive(slide, kind);
            }

            var result = ConvertTargets(slide, leaves, kind);
            if (result.ConvertedCount == 0)
            {
                throw new InvalidOperationException("选区中没有可转换为该造型的对象。");
            }

            // Selecting the result lets the user act on the converted shapes as one unit right
            // away.
            if (result.GroupShape != null)
            {
                ShapeThreeDFormatHelper.TrySelectShape(result.GroupShape);
            }

            return result;
        }

        /// <summary>
        /// Ball-and-stick entry point. Unlike ApplyPreset, an empty selection is an error. The
        /// selection check also comes before the undo entry is started, so that failure opens no
        /// undo entry.
        /// </summary>
        internal static Result Apply(PowerPoint.Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            if (selected.Count == 0)
            {
                throw new InvalidOperationException("请先选中圆/椭圆、线条或开放曲线。");
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var slide = app.ActiveWindow.View.Slide;
            var leaves = new List<PowerPoint.Shape>();
            var seen = new HashSet<int>();
            foreach (var shape in selected)
            {
                FlattenToSlideLeaves(shape, leaves, seen);
            }

            if (leaves.Count == 0)
            {
                throw new InvalidOperationException("选区中没有可处理的对象。");
            }

            // Circles and round-ish rounded rectangles become spheres. Lines, open curves and thin
            // bars become rods. Anything else is only counted as skipped.
            var result = ApplyBallStickThreeD(slide, leaves);
            // Skipped shapes alone still count as failure, so at least one sphere or rod is
            // required.
            if (result.SphereCount == 0 && result.RodCount == 0)
            {
                throw new InvalidOperationException("未找到可转换的圆/椭圆、线条或开放曲线。");
            }

            if (result.GroupShape != null)
            {
                ShapeThreeDFormatHelper.TrySelectShape(result.GroupShape);
            }

            return result;
        }

        /// <summary>仅应用圆球/细棒三维格式，不合并组、不改图层、不加普通阴影（供 CIF 造型入口复用）。</summary>
        internal static Result PrepareBallStickThreeDLeaves(PowerPoint.Slide slide, IList<PowerPoint.Shape> targets)
        {
            var result = new Result { GroupShape = null };
            if (slide == null || targets == null || targets.Count == 0)
            {
                return result;
            }

            foreach (var shape in targets)
            {
                if (TryApplySphere(shape))
                {
                    result.SphereCount++;
                    continue;
                }

                if (TryApplyRod(slide, shape, out _))
                {
                    result.RodCount++;
                    continue;
                }

                result.SkippedCount++;
            }

            return result;
        }

        /// <summary>
        /// 圆球/细棒一键转为三维，并尽量组合成一个键盘可选的整体（CIF 造型用）。
        /// </summary>
        internal static Result ApplyBallStickThreeD(PowerPoint.Slide slide, IList<PowerPoint.Shape> targets)
        {
            // Delegates unchanged to the legacy path, which does the grouping and tagging.
            return ApplyBallStickThreeDLegacy(slide, targets);
        }

        /// <summary>
        /// processedLeaves holds the shapes that exist after conversion. For a replaced line this
        /// is the newly inserted rod, because TryReplaceLineWithRod deletes the original. "rod ??
        /// shape" covers a success that left the out value null.
        /// </summary>
        private static Result ApplyBallStickThreeDLegacy(PowerPoint.Slide slide, IList<PowerPoint.Shape> targets)
        {
            var result = new Result { GroupShape = null };
            if (slide == null || targets == null || targets.Count == 0)
            {
                return result;
            }

            var processedLeaves = new List<PowerPoint.Shape>();
            foreach (var shape in targets)
            {
                if (TryApplySphere(shape))
                {
                    result.SphereCount++;
                    processedLeaves.Add(shape);
                    continue;
                }

                if (TryApplyRod(slide, shape, out var rod))
                {
                    result.RodCount++;
                    processedLeaves.Add(rod ?? shape);
                    continue;
                }

                result.SkippedCount++;
            }

            if (processedLeaves.Count == 0)
            {
                return result;
            }

            // Grouping needs at least two shapes. If it fails, control falls through, and the
            // first processed leaf is returned as the selectable result.
            if (processedLeaves.Count >= 2)
            {
                result.GroupShape = TryGroupProcessedShapes(slide, processedLeaves);
                if (result.GroupShape != null)
                {
                    // The assembly is prepared as a whole first. Tagging happens only when the
                    // group mixes spheres and rods; a group of spheres only or rods only is left
                    // untagged.
                    Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(result.GroupShape);
                    if (result.SphereCount > 0 && result.RodCount > 0)
                    {
                        TryTagBallStickAssembly(result.GroupShape);
                    }

                    return result;
                }
            }

            // Reached with a single converted shape, or when grouping returned null.
            result.GroupShape = processedLeaves[0];
            return result;
        }

        /// <summary>
        /// Marks the group as a ball-stick assembly and gives each child a role. Children that pass
        /// the sphere-leaf test are tagged atom, and every other child is tagged bond. Exceptions
        /// are swallowed, so the conversion stands even if only some tags were written.
        /// </summary>
        private static void TryTagBallStickAssembly(PowerPoint.Shape group)
        {
            if (group == null)
            {
                return;
            }

            try
            {
                BallStickPptTags.SetTag(group, "EVNERIA_BALLSTICK", "1");
                foreach (PowerPoint.Shape item in group.GroupItems)
                {
                    if (ShapeThreeDFormatHelper.TryIsBallStickSphereLeaf(item))
                    {
                        BallStickPptTags.SetTag(item, "EVNERIA_BS_ROLE", "atom");
                        continue;
                    }

                    BallStickPptTags.SetTag(item, "EVNERIA_BS_ROLE", "bond");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recursively replaces group shapes by their leaves, appending non-groups to sink.
        /// seen.Add returning false for an already visited Id stops both duplicates and repeat
        /// visits. The main path ungroups on the slide, so after this call the original group no
        /// longer exists and its children become top-level shapes.
        /// </summary>
        private static void FlattenToSlideLeaves(
            PowerPoint.Shape shape,
            List<PowerPoint.Shape> sink,
            HashSet<int> seen)
        {
            if (shape == null || !seen.Add(shape.Id))
            {
                return;
            }

            try
            {
                dynamic lf = shape;
                if ((int)lf.Type == MsoShapeGroup)
                {
                    // Ungroup returns the former children as a range. Range indexing is 1-based,
                    // hence the loop from 1 to Count inclusive.
                    var range = shape.Ungroup();
                    for (var i = 1; i <= range.Count; i++)
                    {
                        FlattenToSlideLeaves(range[i], sink, seen);
                    }

                    return;
                }
            }
            catch
            {
                // Used when the dynamic read or Ungroup threw. The children are walked through
                // GroupItems without ungrouping, so they stay inside their group.
                try
                {
                    if ((int)shape.Type == MsoShapeGroup)
                    {
                        foreach (PowerPoint.Shape child in shape.GroupItems)
                        {
                            FlattenToSlideLeaves(child, sink, seen);
                        }

                        return;
                    }
                }
                catch
                {
                }
            }

            // Reached for non-group shapes. A group whose type read or walk failed on both paths
            // is also reached here, and is kept as one leaf.
            sink.Add(shape);
        }

        /// <summary>
        /// Every sphere call in this file passes the same four arguments to ApplySphere, so spheres
        /// made by any path look the same.
        /// </summary>
        private static bool TryApplySphere(PowerPoint.Shape shape)
        {
            if (!IsSphereCandidate(shape))
            {
                return false;
            }

            ShapeThreeDFormatHelper.ApplySphere(shape, 0d, 45d, 0.45, false);
            return true;
        }

        /// <summary>
        /// Tries rod conversions in a fixed order. A line-like shape is first formatted in place;
        /// if that fails, it is replaced by an inserted rod. A line-like shape that fails both is
        /// not tried as a curve or bar. Other shapes are tried as an unfilled open freeform, then
        /// as a thin rectangle or rounded rectangle. rod stays null on failure.
        /// </summary>
        private static bool TryApplyRod(PowerPoint.Slide slide, PowerPoint.Shape shape, out PowerPoint.Shape rod)
        {
            rod = null;
            if (IsLineLike(shape))
            {
                if (TryApplyLineRod(shape, out rod))
                {
                    return true;
                }

                if (TryReplaceLineWithRod(slide, shape, out rod))
                {
                    return true;
                }

                return false;
            }

            if (TryApplyOpenCurveRod(shape, out rod))
            {
                return true;
            }

            if (IsThinBarAutoShape(shape))
            {
                ShapeThreeDFormatHelper.ApplyRodCapsuleInPlace(shape, 0d, 45d, 0.45, true);
                rod = shape;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Formats a line in place as a rod. length is the straight endpoint distance. If the
        /// sampled path is more than 5% longer, it is treated as curved, and the path length plus a
        /// true last flag are passed. Example: endpoints 100 pt apart with a sampled length of 110
        /// gives pathLength 110 and curved true, while a sample of 104 keeps 100 and false.
        /// </summary>
        private static bool TryApplyLineRod(
            PowerPoint.Shape lineShape,
            out PowerPoint.Shape rod)
        {
            rod = null;
            if (!TryGetLineSegment(lineShape, out var x1, out var y1, out var x2, out var y2, out var weight))
            {
                return false;
            }

            var length = ComputeLineLength(lineShape);
            var pathLength = length;
            if (TryMeasureOpenPathLength(lineShape, out var sampledLength) && sampledLength > length * 1.05f)
            {
                pathLength = sampledLength;
            }

            // The rod is at least 8 pt thick. A 1.5 pt line gives 8, and a 12 pt line keeps 12.
            var thickness = Math.Max(weight, 8f);

            if (!ShapeThreeDFormatHelper.ApplyLineRod(
                    lineShape,
                    thickness,
                    pathLength,
                    0d,
                    45d,
                    0.45,
                    true,
                    pathLength > length * 1.05f))
            {
                // A false return lets TryApplyRod fall back to replacing the line.
                return false;
            }

            rod = lineShape;
            return true;
        }

        /// <summary>
        /// EnsureOpenPathLeaf may return a different shape object, which is then used for every
        /// later step. The original is kept when it returns null.
        /// </summary>
        private static bool TryApplyOpenCurveRod(
            PowerPoint.Shape shape,
            out PowerPoint.Shape rod)
        {
            rod = null;
            shape = ShapeCurvePathSampler.EnsureOpenPathLeaf(shape) ?? shape;
            if (!IsFreeformOpenCurve(shape))
            {
                return false;
            }

            // A curve that already shows 3D is accepted as a rod unchanged, so repeated runs do
            // not reformat it.
            if (Shape3DSelectionHelper.TryIsThreeDVisible(shape))
            {
                rod = shape;
                return true;
            }

            if (!TryMeasureOpenPathLength(shape, out var pathLength))
            {
                return false;
            }

            // A missing weight falls back to 1.5, which the 8 pt minimum then raises to 8.
            if (!TryReadLineWeight(shape, out var weight))
            {
                weight = 1.5f;
            }

            var thickness = Math.Max(weight, 8f);
            if (!ShapeThreeDFormatHelper.ApplyLineRod(
                    shape,
                    thickness,
                    pathLength,
                    0d,
                    45d,
                    0.45,
                    true,
                    true))
            {
                return false;
            }

            rod = shape;
            return true;
        }

        /// <summary>
        /// Accepts only freeform shapes with no visible fill that the sampler also accepts as open
        /// paths. Any exception from the dynamic reads yields false.
        /// </summary>
        private static bool IsFreeformOpenCurve(PowerPoint.Shape shape)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                dynamic lf = shape;
                if ((int)lf.Type != MsoFreeformType)
                {
                    return false;
                }

                if ((int)lf.Fill.Visible == MsoTriStateTrue)
                {
                    return false;
                }

                return ShapeCurvePathSampler.IsOpenPathCandidate(shape);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Measures a path in slide points. Segments built from the freeform vertices are tried
        /// first, then sampling at a 1.2 step, which needs at least two nodes. If the vertex build
        /// succeeds but gives less than 0.35 pt, false is returned without trying sampling.
        /// </summary>
        private static bool TryMeasureOpenPathLength(PowerPoint.Shape shape, out float lengthPt)
        {
            lengthPt = 0f;
            shape = ShapeCurvePathSampler.EnsureOpenPathLeaf(shape) ?? shape;
            if (shape == null)
            {
                return false;
            }

            if (ShapeCurvePathSampler.TryBuildSlideFreeformSegmentsFromVertices(
                    shape,
                    out var segments))
            {
                lengthPt = ShapeCurvePathSampler.ComputeSlideSegmentsLength(segments);
                return lengthPt >= 0.35f;
            }

            if (ShapeCurvePathSampler.TrySampleOpenPath(
                    shape,
                    1.2f,
                    out var nodes) &&
                nodes != null &&
                nodes.Count >= 2)
            {
                lengthPt = ShapeCurvePathSampler.ComputePolylineLength(nodes);
                return lengthPt >= 0.35f;
            }

            return false;
        }

        /// <summary>
        /// Weight is floored at 1. The 1.5 default stays when the shape is null or the read throws,
        /// and then the method returns false.
        /// </summary>
        private static bool TryReadLineWeight(PowerPoint.Shape shape, out float weight)
        {
            weight = 1.5f;
            if (shape == null)
            {
                return false;
            }

            try
            {
                dynamic lf = shape;
                weight = Math.Max(1f, (float)lf.Line.Weight);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Straight distance between the endpoints, for example a 3 by 4 offset gives 5.
        /// Line-format endpoints are tried first, then the bounds diagonal. Since both helpers
        /// reject segments under 0.35 pt, a very short line can fall through to the bounds, or give
        /// 0.
        /// </summary>
        private static float ComputeLineLength(PowerPoint.Shape shape)
        {
            if (TryGetLineFormatEndpoints(shape, out var x1, out var y1, out var x2, out var y2))
            {
                return (float)Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            }

            if (TryGetLineSegmentFromBounds(shape, out x1, out y1, out x2, out y2))
            {
                return (float)Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            }

            return 0f;
        }

        /// <summary>
        /// An oval autoshape qualifies at any aspect ratio. A rounded rectangle qualifies only when
        /// its short side divided by its long side is above 0.82: 90x100 gives 0.9 and qualifies,
        /// 80x100 gives 0.8 and does not. The zero-size check comes before the division, and the
        /// oval case returns before it.
        /// </summary>
        private static bool IsSphereCandidate(PowerPoint.Shape shape)
        {
            try
            {
                dynamic lf = shape;
                if ((int)lf.Type != MsoAutoShape)
                {
                    return false;
                }

                var type = (int)lf.AutoShapeType;
                if (type == MsoAutoShapeOval)
                {
                    return true;
                }

                if (shape.Width <= 0.01f || shape.Height <= 0.01f)
                {
                    return false;
                }

                var ratio = Math.Min(shape.Width, shape.Height) / Math.Max(shape.Width, shape.Height);
                return type == MsoAutoShapeRoundRect && ratio > 0.82;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Line-like means a line shape, a non-freeform connector, or an unfilled freeform whose
        /// line-format endpoints are at least 0.35 pt apart. A filled freeform is rejected, and any
        /// exception from the dynamic reads yields false.
        /// </summary>
        private static bool IsLineLike(PowerPoint.Shape shape)
        {
            try
            {
                dynamic lf = shape;
                var type = (int)lf.Type;
                if (type == MsoLineType || (type != MsoFreeformType && (int)lf.Connector == MsoTriStateTrue))
                {
                    return true;
                }

                if (type != MsoFreeformType)
                {
                    return false;
                }

                // 自由曲线：有填充时不视为线条
                if ((int)lf.Fill.Visible == MsoTriStateTrue)
                {
                    return false;
                }

                return TryGetLineFormatEndpoints(shape, out _, out _, out _, out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts a rectangle or rounded rectangle whose short-to-long side ratio is below 0.45:
        /// 20x100 gives 0.2 and is accepted, 50x100 gives 0.5 and is not. A rounded rectangle
        /// between 0.45 and 0.82 is neither a sphere nor a bar.
        /// </summary>
        private static bool IsThinBarAutoShape(PowerPoint.Shape shape)
        {
            try
            {
                dynamic lf = shape;
                if ((int)lf.Type != MsoAutoShape)
                {
                    return false;
                }

                var auto = (int)lf.AutoShapeType;
                if (auto != MsoAutoShapeRectangle && auto != MsoAutoShapeRoundRect)
                {
                    return false;
                }

                if (shape.Width <= 0.01f || shape.Height <= 0.01f)
                {
                    return false;
                }

                var ratio = Math.Min(shape.Width, shape.Height) / Math.Max(shape.Width, shape.Height);
                return ratio < 0.45f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Colour and z-order are read from the line before anything changes. The new rod is
        /// inserted on the same endpoints and moved to that z position. The line is deleted only
        /// after the insert succeeded, so a failed insert leaves the original untouched.
        /// </summary>
        private static bool TryReplaceLineWithRod(
            PowerPoint.Slide slide,
            PowerPoint.Shape lineShape,
            out PowerPoint.Shape rod)
        {
            rod = null;
            if (!TryGetLineSegment(lineShape, out var x1, out var y1, out var x2, out var y2, out var weight))
            {
                return false;
            }

            var rgb = ShapeThreeDFormatHelper.TryReadLineRgb(lineShape);
            var zOrder = ShapeThreeDFormatHelper.TryReadZOrderPosition(lineShape);
            // Same 8 pt minimum thickness as the in-place line rod.
            var thickness = Math.Max(weight, 8f);

            rod = ShapeThreeDFormatHelper.InsertRod(slide, x1, y1, x2, y2, thickness, rgb, 0d, 45d, 0.45, true);
            if (rod == null)
            {
                return false;
            }

            ShapeThreeDFormatHelper.TryMatchZOrder(rod, zOrder);
            ShapeThreeDFormatHelper.TryDeleteShape(lineShape);
            return true;
        }

        /// <summary>
        /// Endpoints in slide coordinates plus line weight, for line-like shapes only. A failed
        /// weight read keeps 1.5, floored at 1 when it succeeds. Line-format endpoints are
        /// preferred, and the bounds diagonal is the fallback.
        /// </summary>
        private static bool TryGetLineSegment(
            PowerPoint.Shape shape,
            out float x1,
            out float y1,
            out float x2,
            out float y2,
            out float weight)
        {
            x1 = y1 = x2 = y2 = 0f;
            weight = 1.5f;
            if (!IsLineLike(shape))
            {
                return false;
            }

            try
            {
                dynamic lf = shape;
                try
                {
                    weight = Math.Max(1f, (float)lf.Line.Weight);
                }
                catch
                {
                }

                if (TryGetLineFormatEndpoints(shape, out x1, out y1, out x2, out y2))
                {
                    return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) >= 0.35f;
                }

                return TryGetLineSegmentFromBounds(shape, out x1, out y1, out x2, out y2);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// BeginX/BeginY and EndX/EndY are treated as offsets from the shape's Left and Top. For
        /// example, Left 100 with BeginX 10 gives x1 = 110. Returns false for segments under 0.35
        /// pt or when a read throws.
        /// </summary>
        private static bool TryGetLineFormatEndpoints(
            PowerPoint.Shape shape,
            out float x1,
            out float y1,
            out float x2,
            out float y2)
        {
            x1 = y1 = x2 = y2 = 0f;
            try
            {
                dynamic lf = shape;
                x1 = shape.Left + (float)lf.Line.BeginX;
                y1 = shape.Top + (float)lf.Line.BeginY;
                x2 = shape.Left + (float)lf.Line.EndX;
                y2 = shape.Top + (float)lf.Line.EndY;
                return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) >= 0.35f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts from the top-left to bottom-right diagonal of the bounds. A horizontal flip swaps
        /// the x ends so the segment runs top-right to bottom-left; a vertical flip swaps the y
        /// ends. A failed flip read keeps the unflipped diagonal.
        /// </summary>
        private static bool TryGetLineSegmentFromBounds(
            PowerPoint.Shape shape,
            out float x1,
            out float y1,
            out float x2,
            out float y2)
        {
            x1 = y1 = x2 = y2 = 0f;
            try
            {
                dynamic lf = shape;
                x1 = shape.Left;
                y1 = shape.Top;
                x2 = shape.Left + shape.Width;
                y2 = shape.Top + shape.Height;

                try
                {
                    if ((int)lf.HorizontalFlip == MsoTriStateTrue)
                    {
                        var tx = x1;
                        x1 = x2;
                        x2 = tx;
                    }

                    if ((int)lf.VerticalFlip == MsoTriStateTrue)
                    {
                        var ty = y1;
                        y1 = y2;
                        y2 = ty;
                    }
                }
                catch
                {
                }

                // Rotations of 0.01 degrees or less are ignored, and the bounds diagonal is used
                // as is.
                if (Math.Abs(shape.Rotation) > 0.01f)
                {
                    RotateSegmentAroundCenter(shape, ref x1, ref y1, ref x2, ref y2);
                }

                return Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) >= 0.35f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Rebuilds the endpoints from the shape's centre, half its diagonal and the diagonal angle
        /// plus Rotation in radians. The incoming endpoint values are not read. Example: Left 0,
        /// Top 0, 30x40, rotation 0 gives centre (15, 20), half 25, cos 0.6 and sin 0.8, so the
        /// endpoints are (0, 0) and (30, 40).
        /// </summary>
        private static void RotateSegmentAroundCenter(
            PowerPoint.Shape shape,
            ref float x1,
            ref float y1,
            ref float x2,
            ref float y2)
        {
            var w = shape.Width;
            var h = shape.Height;
            var cx = shape.Left + (float)w * 0.5f;
            var cy = shape.Top + (float)h * 0.5f;
            var half = Math.Sqrt(w * w + h * h) * 0.5;
            var baseAngle = Math.Atan2(h, w) + shape.Rotation * Math.PI / 180.0;
            x1 = (float)(cx - half * Math.Cos(baseAngle));
            y1 = (float)(cy - half * Math.Sin(baseAngle));
            x2 = (float)(cx + half * Math.Cos(baseAngle));
            y2 = (float)(cy + half * Math.Sin(baseAngle));
        }

        /// <summary>
        /// Groups the shapes by name first. If that throws, it retries with slide positions found
        /// by matching each shape's Id. Returns null with fewer than two shapes or when both
        /// attempts throw.
        /// </summary>
        private static PowerPoint.Shape TryGroupProcessedShapes(
            PowerPoint.Slide slide,
            IList<PowerPoint.Shape> shapes)
        {
            if (slide == null || shapes == null || shapes.Count < 2)
            {
                return null;
            }

            try
            {
                var refs = new object[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                {
                    refs[i] = shapes[i].Name;
                }

                return slide.Shapes.Range(refs).Group();
            }
            catch
            {
                // 按名称组合失败时用形状 ID 查找其位置
                try
                {
                    // The numeric overload of Range takes slide positions, so each shape's unique
                    // id is mapped to its current position first.
                    var ids = new int[shapes.Count];
                    for (var i = 0; i < shapes.Count; i++)
                    {
                        var id = shapes[i].Id;
                        for (var j = 1; j <= slide.Shapes.Count; j++)
                        {
                            if (slide.Shapes[j].Id == id)
                            {
                                ids[i] = j;
                                break;
                            }
                        }
                    }

                    return slide.Shapes.Range(ids).Group();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Inserts one default shape centred on the slide. A sphere is a 72 pt oval. A rod is
        /// horizontal, from 60 pt left of centre to 60 pt right, with the default diameter. A cube
        /// or octahedron comes from the polyhedron builder at 72 pt. Throws when nothing was
        /// created, otherwise selects the shape and returns it.
        /// </summary>
        private static Result CreateDefaultPrimitive(PowerPoint.Slide slide, PresetKind kind)
        {
            var result = new Result();
            GetSlideCenter(slide, out var cx, out var cy);

            PowerPoint.Shape shape = null;
            switch (kind)
            {
                case PresetKind.Sphere:
                    shape = AddOval(slide, cx, cy, DefaultPrimitiveSizePt, DefaultFillRgb);
                    if (shape != null)
                    {
                        ShapeThreeDFormatHelper.ApplySphere(shape, 0d, 45d, 0.45, false);
                        result.SphereCount = 1;
                    }

                    break;

                case PresetKind.Rod:
                    shape = ShapeThreeDFormatHelper.InsertRod(
                        slide,
                        cx - 60f,
                        cy,
                        cx + 60f,
                        cy,
                        DefaultRodDiameterPt,
                        DefaultFillRgb,
                        0d,
                        45d,
                        0.45,
                        true);
                    if (shape != null)
                    {
                        result.RodCount = 1;
                    }

                    break;

                case PresetKind.Cube:
                    shape = PolyhedronSolidBevelBuilder.Build(
                        slide,
                        Shape3DGeneratorService.PolyhedronKind.Cube,
                        cx,
                        cy,
                        DefaultPrimitiveSizePt);
                    if (shape != null)
                    {
                        result.CubeCount = 1;
                    }

                    break;

                case PresetKind.Crystal:
                    shape = PolyhedronSolidBevelBuilder.Build(
                        slide,
                        Shape3DGeneratorService.PolyhedronKind.Octahedron,
                        cx,
                        cy,
                        DefaultPrimitiveSizePt);
                    if (shape != null)
                    {
                        result.CrystalCount = 1;
                    }

                    break;
            }

            if (shape == null)
            {
                throw new InvalidOperationException("无法在幻灯片上生成该三维造型。");
            }

            result.GroupShape = shape;
            ShapeThreeDFormatHelper.TrySelectShape(shape);
            return result;
        }

        /// <summary>
        /// Converts each target to the requested kind. Successful outputs are collected, and
        /// anything without an output is counted as skipped. Two or more outputs are grouped,
        /// falling back to the first output if grouping fails. Unlike the ball-stick path, there is
        /// no assembly preparation or tagging here.
        /// </summary>
        private static Result ConvertTargets(
            PowerPoint.Slide slide,
            IList<PowerPoint.Shape> targets,
            PresetKind kind)
        {
            var result = new Result();
            var outputs = new List<PowerPoint.Shape>();

            foreach (var shape in targets)
            {
                PowerPoint.Shape output = null;
                var ok = false;
                switch (kind)
                {
                    case PresetKind.Sphere:
                        ok = TryConvertToSphere(slide, shape, out output);
                        if (ok)
                        {
                            result.SphereCount++;
                        }

                        break;

                    case PresetKind.Rod:
                        ok = TryConvertToRod(slide, shape, out output);
                        if (ok)
                        {
                            result.RodCount++;
                        }

                        break;

                    case PresetKind.Cube:
                        ok = TryConvertToSolidPolyhedron(
                            slide,
                            shape,
                            Shape3DGeneratorService.PolyhedronKind.Cube,
                            out output);
                        if (ok)
                        {
                            result.CubeCount++;
                        }

                        break;

                    case PresetKind.Crystal:
                        ok = TryConvertToSolidPolyhedron(
                            slide,
                            shape,
                            Shape3DGeneratorService.PolyhedronKind.Octahedron,
                            out output);
                        if (ok)
                        {
                            result.CrystalCount++;
                        }

                        break;
                }

                if (ok && output != null)
                {
                    outputs.Add(output);
                }
                else
                {
                    result.SkippedCount++;
                }
            }

            if (outputs.Count == 0)
            {
                return result;
            }

            if (outputs.Count >= 2)
            {
                result.GroupShape = TryGroupProcessedShapes(slide, outputs) ?? outputs[0];
            }
            else
            {
                result.GroupShape = outputs[0];
            }

            return result;
        }

        /// <summary>
        /// Works in three tiers. A shape that already qualifies as a sphere is formatted in place.
        /// Any other autoshape is reshaped into a centred oval. Anything else gets a new oval at
        /// its centre, and the original is deleted after the new one exists.
        /// </summary>
        private static bool TryConvertToSphere(
            PowerPoint.Slide slide,
            PowerPoint.Shape shape,
            out PowerPoint.Shape output)
        {
            output = null;
            if (shape == null)
            {
                return false;
            }

            if (IsSphereCandidate(shape))
            {
                ShapeThreeDFormatHelper.ApplySphere(shape, 0d, 45d, 0.45, false);
                output = shape;
                return true;
            }

            // Centre, size and colour are read before reshaping, because reshaping changes the
            // shape's bounds.
            GetShapeCenterSize(shape, out var cx, out var cy, out var size);
            var rgb = ResolveFillRgb(shape);

            if (TryReshapeToOval(shape, cx, cy, size, rgb))
            {
                ShapeThreeDFormatHelper.ApplySphere(shape, 0d, 45d, 0.45, false);
                output = shape;
                return true;
            }

            var replacement = AddOval(slide, cx, cy, size, rgb);
            if (replacement == null)
            {
                return false;
            }

            ShapeThreeDFormatHelper.ApplySphere(replacement, 0d, 45d, 0.45, false);
            ShapeThreeDFormatHelper.TryDeleteShape(shape);
            output = replacement;
            return true;
        }

        /// <summary>
        /// First tries the normal rod conversions. Otherwise it inserts a horizontal rod centred on
        /// the shape, spanning its longer side, and deletes the original. The original's rotation
        /// is not carried over.
        /// </summary>
        private static bool TryConvertToRod(
            PowerPoint.Slide slide,
            PowerPoint.Shape shape,
            out PowerPoint.Shape output)
        {
            output = null;
            if (shape == null)
            {
                return false;
            }

            if (TryApplyRod(slide, shape, out var rod))
            {
                output = rod ?? shape;
                return true;
            }

            GetShapeCenterSize(shape, out var cx, out var cy, out var length);
            var width = Math.Max(shape.Width, shape.Height);
            var diameter = Math.Max(8f, Math.Min(shape.Width, shape.Height));
            if (width < 0.5f)
            {
                width = DefaultRodLengthPt;
            }

            // Near-square shapes would give a stubby rod, so the diameter becomes a quarter of the
            // size instead. Example 100x30: size 30, width 100, diameter 30, kept since 30 < 90.
            // Example 60x60: diameter 60 is at least 54, so it becomes 15, and width stays 60.
            if (diameter >= width * 0.9f)
            {
                diameter = Math.Max(8f, (length) * 0.25f);
                width = Math.Max(width, length);
            }

            var rgb = ResolveFillRgb(shape);
            var x1 = cx - width * 0.5f;
            var x2 = cx + width * 0.5f;
            output = ShapeThreeDFormatHelper.InsertRod(slide, x1, cy, x2, cy, diameter, rgb, 0d, 45d, 0.45, true);
            if (output == null)
            {
                return false;
            }

            ShapeThreeDFormatHelper.TryDeleteShape(shape);
            return true;
        }

        /// <summary>
        /// An autoshape is reshaped into an unrotated square. It then gets the octahedron slant
        /// bevel or the cube extrusion, followed by the shared polyhedron bevel formatting. Other
        /// shapes are replaced by a built polyhedron with the original's colour, and the original
        /// is deleted afterwards.
        /// </summary>
        private static bool TryConvertToSolidPolyhedron(
            PowerPoint.Slide slide,
            PowerPoint.Shape shape,
            Shape3DGeneratorService.PolyhedronKind kind,
            out PowerPoint.Shape output)
        {
            output = null;
            if (shape == null)
            {
                return false;
            }

            GetShapeCenterSize(shape, out var cx, out var cy, out var size);
            var rgb = ResolveFillRgb(shape);

            if (TryReshapeToSquare(shape, cx, cy, size, rgb))
            {
                if (kind == Shape3DGeneratorService.PolyhedronKind.Octahedron)
                {
                    ShapeThreeDFormatHelper.ApplyOctahedronSlantBevel(shape, size);
                }
                else
                {
                    ShapeThreeDFormatHelper.ApplyCubeSolidExtrusion(shape, size);
                }

                ShapeThreeDFormatHelper.ApplyPolyhedronBevelSolidThreeD(shape);
                output = shape;
                return true;
            }

            output = PolyhedronSolidBevelBuilder.Build(slide, kind, cx, cy, size);
            if (output == null)
            {
                return false;
            }

            TryApplySolidFill(output, rgb);
            ShapeThreeDFormatHelper.TryDeleteShape(shape);
            return true;
        }

        /// <summary>
        /// The centre is half the master's width and height. If reading the master throws, the
        /// fixed point (360, 270) is used.
        /// </summary>
        private static void GetSlideCenter(PowerPoint.Slide slide, out float cx, out float cy)
        {
            try
            {
                cx = slide.Master.Width / 2f;
                cy = slide.Master.Height / 2f;
            }
            catch
            {
                cx = 360f;
                cy = 270f;
            }
        }

        /// <summary>
        /// Centre of the bounds, and a size equal to the average of the sides, at least 12. For
        /// shapes whose short-to-long ratio is below 0.45, the short side is used instead, or 35%
        /// of the long side when the short side is 1 pt or less. Example 100x100 gives 100, 100x30
        /// gives 30, and 200x1 gives 70.
        /// </summary>
        private static void GetShapeCenterSize(PowerPoint.Shape shape, out float cx, out float cy, out float size)
        {
            cx = shape.Left + shape.Width * 0.5f;
            cy = shape.Top + shape.Height * 0.5f;
            size = Math.Max(12f, (shape.Width + shape.Height) * 0.5f);

            if (shape.Width > 0.01f && shape.Height > 0.01f)
            {
                var minLen = Math.Min(shape.Width, shape.Height);
                var maxLen = Math.Max(shape.Width, shape.Height);
                if (minLen / maxLen < 0.45f)
                {
                    size = Math.Max(12f, minLen > 1f ? minLen : maxLen * 0.35f);
                }
            }
        }

        /// <summary>
        /// Any fill read that returns 0 is replaced by the default colour.
        /// </summary>
        private static int ResolveFillRgb(PowerPoint.Shape shape)
        {
            var rgb = ShapeThreeDFormatHelper.TryReadFillRgb(shape);
            return rgb != 0 ? rgb : DefaultFillRgb;
        }

        /// <summary>
        /// Diameter is floored at 12 and the oval is centred on (cx, cy). Returns null if the
        /// insert throws.
        /// </summary>
        private static PowerPoint.Shape AddOval(
            PowerPoint.Slide slide,
            float cx,
            float cy,
            float diameterPt,
            int rgb)
        {
            try
            {
                diameterPt = Math.Max(12f, diameterPt);
                dynamic lf = slide;
                var shape = (PowerPoint.Shape)lf.Shapes.AddShape(
                    MsoAutoShapeOval,
                    cx - diameterPt * 0.5f,
                    cy - diameterPt * 0.5f,
                    diameterPt,
                    diameterPt);
                TryApplySolidFill(shape, rgb);
                return shape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only autoshapes qualify. Changing AutoShapeType keeps the same shape object, which is
        /// then resized to a size-by-size square centred on (cx, cy) and refilled.
        /// </summary>
        private static bool TryReshapeToOval(
            PowerPoint.Shape shape,
            float cx,
            float cy,
            float size,
            int rgb)
        {
            try
            {
                dynamic lf = shape;
                if ((int)lf.Type != MsoAutoShape)
                {
                    return false;
                }

                lf.AutoShapeType = MsoAutoShapeOval;
                shape.Width = size;
                shape.Height = size;
                shape.Left = cx - size * 0.5f;
                shape.Top = cy - size * 0.5f;
                TryApplySolidFill(shape, rgb);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same as TryReshapeToOval but makes a rectangle, and also resets Rotation to 0 so the
        /// later polyhedron formatting starts upright.
        /// </summary>
        private static bool TryReshapeToSquare(
            PowerPoint.Shape shape,
            float cx,
            float cy,
            float size,
            int rgb)
        {
            try
            {
                dynamic lf = shape;
                if ((int)lf.Type != MsoAutoShape)
                {
                    return false;
                }

                lf.AutoShapeType = MsoAutoShapeRectangle;
                shape.Width = size;
                shape.Height = size;
                shape.Left = cx - size * 0.5f;
                shape.Top = cy - size * 0.5f;
                shape.Rotation = 0f;
                TryApplySolidFill(shape, rgb);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Makes the fill visible and solid in the given colour, and hides the outline. Exceptions
        /// are swallowed, so some of these properties may already be set when a later one fails.
        /// </summary>
        private static void TryApplySolidFill(PowerPoint.Shape shape, int rgb)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                dynamic lf = shape;
                lf.Fill.Visible = MsoTriStateTrue;
                lf.Fill.Solid();
                lf.Fill.ForeColor.RGB = rgb;
                lf.Line.Visible = 0;
            }
            catch
            {
            }
        }
    }
}
