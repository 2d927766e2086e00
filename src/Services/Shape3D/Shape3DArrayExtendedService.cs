/*
 * Arranges selected PowerPoint shapes into layouts: spaced along a chosen path, on a circular
 * orbit, on a sphere (handed to SphereDistributionService), or as a progressive chain of stepped,
 * scaled copies. The path, orbit and progressive entry points first check for an open slide and a
 * usable selection. They record the templates' bounding box before anything moves and start a new
 * undo entry. Then they place, and where needed duplicate, the shapes. Last, they pass the placed
 * shapes to ShapeFieldDomainApplyHelper for clamping and guides and can group them. The
 * progressive layout derives every later shape's pose from a base pose captured once from the
 * first shape in the sequence.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>沿路径分布、环绕、球面与递进分布。</summary>
    internal static class Shape3DArrayExtendedService
    {
        /// <summary>
        /// Chooses the plane of the orbit circle, as PlaceOnOrbit uses it. X moves shapes
        /// vertically and in depth, Y moves them horizontally and in depth, and Z keeps the circle
        /// in the slide plane with no depth offset.
        /// </summary>
        internal enum OrbitAxis
        {
            X,
            Y,
            Z
        }

        /// <summary>
        /// The longest open-path candidate in the selection is the path, and every other selected
        /// shape is a template, in selection order. Returns the number of shapes placed, which
        /// counts the original templates as well as the copies.
        /// </summary>
        internal static int CreateAlongLine(Application app, PathDistributionOptions options, bool groupAfter = true)
        {
            options = options ?? new PathDistributionOptions();
            RequireSlide(app);
            var (path, templates) = SplitPathFirstThenTemplates(app);
            if (path == null)
            {
                throw new InvalidOperationException("请先选中一条路径（线/曲线），再选中要分布的对象。");
            }
            if (templates.Count == 0)
            {
                throw new InvalidOperationException("请至少选中一个要沿路径分布的对象。");
            }
            float tplSize = ArrayDistributionEstimator.EstimateTemplateSize(templates);
            // The template size is estimated before the path is resolved to its leaf shape, and
            // that size is passed to the sampler that builds the distribution polyline.
            path = ShapeCurvePathSampler.EnsureOpenPathLeaf(path);
            if (!ShapeCurvePathSampler.TryBuildAlongLineDistributionPath(path, tplSize, out var poly))
            {
                throw new InvalidOperationException("无法读取路径，请确认曲线/线条至少有两个节点。");
            }
            // At least two slots are requested. Without CopyFill the count is capped to the number
            // of templates. For example, Count 5 with 3 templates gives 3 shapes. A single
            // template without CopyFill gives n = 1, which puts it at t = 0, the start of the
            // path.
            int n = Math.Max(2, options.Count);
            if (!options.CopyFill)
            {
                n = Math.Min(n, templates.Count);
            }
            // The bounding box is read before any shape moves, so the later clamp and guides
            // measure against the original extents.
            ShapeFieldDomainApplyHelper.TryGetAabb(templates, out float baseMinL, out float baseMinT, out float baseMaxR, out float baseMaxB, out float baseCx, out float baseCy);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var created = new List<Shape>();
            var placed = new List<Shape>();
            for (int i = 0; i < n; i++)
            {
                Shape item;
                if (i < templates.Count)
                {
                    item = templates[i];
                }
                else if (options.CopyFill)
                {
                    // Extra copies always come from the last template.
                    item = Shape3DArrayPlacement.DuplicateShape(templates[templates.Count - 1]);
                    if (item == null)
                    {
                        // A failed duplicate skips this index, so its slot on the path is left
                        // empty while the other t values stay unchanged.
                        continue;
                    }
                    created.Add(item);
                }
                else
                {
                    break;
                }
                // t is a fraction of the arc length, and both ends are included. With n = 4 the
                // values are 0, 1/3, 2/3 and 1.
                float t = n <= 1 ? 0f : (float)i / (n - 1);
                if (!ShapeCurvePathSampler.TryEvaluateAtArcLength(poly, t, out float cx, out float cy))
                {
                    continue;
                }
                // Originals take the 3D format from their own template, and copies take it from
                // the last template.
                Shape3DArrayPlacement.TryCopyThreeDFormat(i < templates.Count ? templates[i] : templates[templates.Count - 1], item);
                if (options.RotateAlongTangent && ShapeCurvePathSampler.TryEvaluateTangentDegrees(poly, t, out float deg))
                {
                    try { item.Rotation = deg; }
                    catch { }
                }
                // Places the shape by its visual center rather than by Left/Top, so rotated shapes
                // still sit on the sampled point.
                Shape3DVisualCenterHelper.LockSlideVisualCenter(item, cx, cy);
                placed.Add(item);
            }
            if (!options.KeepPath)
            {
                // The path is hidden, not deleted, so it stays on the slide.
                TryHideShape(path);
            }
            ShapeFieldDomainApplyHelper.ApplyClampAndGuides(app, options.Field, placed, baseMinL, baseMinT, baseMaxR, baseMaxB, baseCx, baseCy);
            // groupAfter defaults to true, so options.GroupAfter only makes a difference when the
            // caller passes false.
            if (groupAfter || options.GroupAfter)
            {
                if (placed.Count > 1)
                {
                    Shape3DArrayPlacement.TryGroupShapes(app, placed);
                }
            }
            return placed.Count;
        }

        /// <summary>
        /// Only the first non-path shape selected is used as the orbit template. The other selected
        /// shapes count toward the bounding box, but they are not moved.
        /// </summary>
        internal static int CreateOrbit(Application app, OrbitDistributionOptions options, bool groupAfter = true)
        {
            options = options ?? new OrbitDistributionOptions();
            RequireSlide(app);
            var templates = CollectOrbitTemplates(app);
            if (templates.Count == 0)
            {
                throw new InvalidOperationException("请先选中要环绕分布的对象。");
            }
            Shape template = templates[0];
            int n = Math.Max(2, options.Count);
            // The radius has a floor of 5 pt, and the sweep is clamped to between 1 and 360
            // degrees before it is converted to radians.
            float radius = Math.Max(5f, options.RadiusPt);
            double totalRad = Math.Max(1f, Math.Min(360f, options.TotalAngleDeg)) * Math.PI / 180.0;
            // The orbit center is the template's center before it moves. The template itself then
            // takes the angle-0 slot, so with the Z axis it shifts right by the radius.
            float cx = template.Left + template.Width * 0.5f;
            float cy = template.Top + template.Height * 0.5f;
            ShapeFieldDomainApplyHelper.TryGetAabb(templates, out float baseMinL, out float baseMinT, out float baseMaxR, out float baseMaxB, out float baseCx, out float baseCy);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var created = new List<Shape>();
            var placed = new List<Shape>();
            for (int i = 0; i < n; i++)
            {
                // The step is totalRad / n rather than totalRad / (n - 1), so a full circle does
                // not repeat its first slot. With 360 degrees and n = 4 the angles are 0, 90, 180
                // and 270. With 180 degrees and n = 4 they are 0, 45, 90 and 135, so the last slot
                // falls short of 180.
                double ang = n <= 1 ? 0.0 : totalRad * i / n;
                Shape item;
                if (i == 0)
                {
                    item = template;
                }
                else
                {
                    item = Shape3DArrayPlacement.DuplicateShape(template);
                    if (item == null)
                    {
                        continue;
                    }
                    created.Add(item);
                }
                PlaceOnOrbit(item, options.Axis, cx, cy, radius, ang, out float zOff);
                // The depth offset from the orbit is passed along with the 3D format, so X and Y
                // orbits get their sense of depth from Z rather than from slide position.
                Shape3DArrayPlacement.TryCopyThreeDFormat(template, item, zOff);
                placed.Add(item);
            }
            ShapeFieldDomainApplyHelper.ApplyClampAndGuides(app, options.Field, placed, baseMinL, baseMinT, baseMaxR, baseMaxB, baseCx, baseCy);
            if (groupAfter || options.GroupAfter)
            {
                if (placed.Count > 1)
                {
                    Shape3DArrayPlacement.TryGroupShapes(app, placed);
                }
            }
            return placed.Count;
        }

        /// <summary>
        /// Starts from the stored array options and overrides count, radius and grouping. It always
        /// forces Copy mode and auto-rotation.
        /// </summary>
        internal static int CreateSphereDistribution(Application app, int count, float radiusPt, bool groupAfter = true)
        {
            var options = SphereDistributionOptions.FromStored(Shape3DArrayOptionsStore.LoadOrDefault());
            options.Count = count;
            options.RadiusPt = radiusPt;
            options.GroupAfter = groupAfter;
            options.Mode = SphereDistributionMode.Copy;
            options.AutoRotate = true;
            return SphereDistributionService.CreateFromOptions(app, options);
        }

        /// <summary>
        /// The first shape in the sequence stays put as the base. Each later shape is posed by its
        /// index relative to that base. The count is clamped to 1..200.
        /// </summary>
        internal static int CreateProgressive(Application app, ProgressiveDistributionOptions options)
        {
            options = options ?? new ProgressiveDistributionOptions();
            RequireSlide(app);
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            if (selected.Count == 0)
            {
                throw new InvalidOperationException("请先选中对象。");
            }
            int count = Math.Max(1, Math.Min(200, options.Count));
            ShapeFieldDomainApplyHelper.TryGetAabb(selected, out float baseMinL, out float baseMinT, out float baseMaxR, out float baseMaxB, out float baseCx, out float baseCy);
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var sequence = BuildProgressiveSequence(selected, count, options.CopyFill, out var created);
            if (sequence.Count == 0)
            {
                return 0;
            }
            Shape origin = sequence[0];
            // The base pose is captured before any pose is applied, because later shapes are moved
            // and resized relative to the first shape's original state.
            CaptureProgressiveBase(origin, out float baseLeft, out float baseTop, out float baseZ, out float baseDepth, out float baseRx, out float baseRy, out float baseRz, out float baseW, out float baseH);
            float baseRotation = 0f;
            try
            {
                baseRotation = origin.Rotation;
            }
            catch
            {
            }
            for (int i = 1; i < sequence.Count; i++)
            {
                ApplyProgressivePose(sequence[i], i, baseLeft, baseTop, baseZ, baseDepth, baseRx, baseRy, baseRz, baseW, baseH, options);
            }
            var progField = options.Field ?? new ShapeFieldDomainOptions();
            // Orientation is pulled back toward the base only when a field kind is set and both
            // Clamp and ClampExtents are on.
            if (progField.Kind != RandomizeDomainKind.None && progField.Clamp && progField.ClampExtents)
            {
                var baseDom = ShapeFieldDomainApplyHelper.BuildFromAabb(progField, sequence, baseMinL, baseMinT, baseMaxR, baseMaxB, baseCx, baseCy);
                if (baseDom.IsActive)
                {
                    for (int i = 1; i < sequence.Count; i++)
                    {
                        ShapeFieldDomainApplyHelper.ConstrainOrientationTowardBase(sequence[i], baseDom, baseRotation, baseRx, baseRy, baseRz);
                    }
                }
            }
            ShapeFieldDomainApplyHelper.ApplyClampAndGuides(app, progField, sequence, baseMinL, baseMinT, baseMaxR, baseMaxB, baseCx, baseCy);
            if (options.GroupAfter && sequence.Count > 1)
            {
                // The origin is passed on its own and every later shape in the sequence is passed
                // with it to TryGroup.
                var p = new List<Shape> { origin };
                // The origin is grouped with every later shape in the sequence, both copies and
                // other selected shapes.
                var rest = sequence.GetRange(1, sequence.Count - 1);
                Shape3DArrayPlacement.TryGroup(app, p, rest);
            }
            // If copies were made, the result is the number of copies. Otherwise it is the number
            // of repositioned shapes, not counting the origin. For example, 3 selected shapes with
            // Count 3 return 2.
            return created.Count > 0 ? created.Count : Math.Max(0, sequence.Count - 1);
        }

        /// <summary>
        /// A scale-only shortcut: all three position steps are zero and CopyFill is on.
        /// </summary>
        internal static int CreateProgressive(Application app, int count, float stepScale, bool groupAfter = true)
        {
            var options = new ProgressiveDistributionOptions
            {
                Count = count,
                StepScale = stepScale,
                StepXPt = 0f,
                StepYPt = 0f,
                StepZPt = 0f,
                GroupAfter = groupAfter,
                CopyFill = true
            };
            return CreateProgressive(app, options);
        }

        /// <summary>
        /// With one selected shape, it makes count - 1 in-place duplicates and skips any that fail,
        /// even when copyFill is off. With several shapes, it takes the first min(count, selected)
        /// in order, then, if copyFill is set, duplicates the last selected shape until count is
        /// reached and stops at the first failure. For example, Count 5 with 2 selected gives sel0,
        /// sel1 and three copies of sel1.
        /// </summary>
        private static List<Shape> BuildProgressiveSequence(IList<Shape> selected, int count, bool copyFill, out List<Shape> created)
        {
            created = new List<Shape>();
            var sequence = new List<Shape>();
            if (selected == null || selected.Count == 0 || count < 1)
            {
                return sequence;
            }
            if (selected.Count == 1)
            {
                Shape origin = selected[0];
                sequence.Add(origin);
                for (int i = 1; i < count; i++)
                {
                    Shape item = Shape3DArrayPlacement.DuplicateShapeInPlace(origin);
                    if (item == null)
                    {
                        continue;
                    }
                    Shape3DArrayPlacement.TryCopyThreeDFormat(origin, item);
                    created.Add(item);
                    sequence.Add(item);
                }
                return sequence;
            }
            int existing = Math.Min(count, selected.Count);
            for (int i = 0; i < existing; i++)
            {
                sequence.Add(selected[i]);
            }
            while (sequence.Count < count && copyFill)
            {
                Shape source = selected[selected.Count - 1];
                Shape item = Shape3DArrayPlacement.DuplicateShapeInPlace(source);
                if (item == null)
                {
                    break;
                }
                Shape3DArrayPlacement.TryCopyThreeDFormat(source, item);
                created.Add(item);
                sequence.Add(item);
            }
            return sequence;
        }

        /// <summary>
        /// Width and height have a floor of 0.5 pt. Depth and rotations are read only when
        /// ThreeD.Visible equals -1, meaning true. Otherwise, or when a read throws, they stay
        /// zero.
        /// </summary>
        private static void CaptureProgressiveBase(Shape origin, out float baseLeft, out float baseTop, out float baseZ, out float baseDepth, out float baseRx, out float baseRy, out float baseRz, out float baseW, out float baseH)
        {
            baseLeft = origin.Left;
            baseTop = origin.Top;
            baseW = Math.Max(0.5f, origin.Width);
            baseH = Math.Max(0.5f, origin.Height);
            baseZ = Shape3DArrayPlacement.ReadZ(origin);
            baseDepth = 0f;
            baseRx = baseRy = baseRz = 0f;
            try
            {
                dynamic d = origin;
                if ((int)d.ThreeD.Visible == -1)
                {
                    baseDepth = Math.Max(0f, (float)d.ThreeD.Depth);
                    baseRx = (float)d.ThreeD.RotationX;
                    baseRy = (float)d.ThreeD.RotationY;
                    baseRz = (float)d.ThreeD.RotationZ;
                }
            }
            catch
            {
            }
        }

        private static void ApplyProgressivePose(Shape shape, int index, float baseLeft, float baseTop, float baseZ, float baseDepth, float baseRx, float baseRy, float baseRz, float baseW, float baseH, ProgressiveDistributionOptions options)
        {
            if (shape == null || options == null || index <= 0)
            {
                return;
            }
            float scaleStep = options.StepScale;
            // The scale grows linearly with the index and has a floor of 0.05. With StepScale 0.1
            // and index 3 the scale is 1.3, so a base width of 100 becomes 130.
            var scale = Math.Max(0.05f, 1f + index * scaleStep);
            float w = Math.Max(0.5f, baseW * scale);
            float h = Math.Max(0.5f, baseH * scale);
            float extZ = EstimateProgressiveZExtent(baseW, baseH, baseDepth);
            float deltaX = options.StepXEnabled ? CumulativeGapCenterDelta(index, options.StepXPt, baseW, scaleStep) : 0f;
            float deltaY = options.StepYEnabled ? CumulativeGapCenterDelta(index, options.StepYPt, baseH, scaleStep) : 0f;
            float deltaZ = options.StepZEnabled ? CumulativeGapCenterDelta(index, options.StepZPt, extZ, scaleStep) : 0f;
            // The new shape is centered on the base center plus the accumulated offsets, using the
            // computed w and h rather than whatever size the shape actually accepted.
            float cx = baseLeft + baseW * 0.5f;
            float cy = baseTop + baseH * 0.5f;
            try
            {
                shape.Width = w;
                shape.Height = h;
            }
            catch
            {
            }
            shape.Left = cx + deltaX - w * 0.5f;
            shape.Top = cy + deltaY - h * 0.5f;
            // 3D settings are touched only when a depth, rotation or Z step is set, or when the
            // base already has 3D. Flat shapes with no 3D steps stay flat.
            if (Math.Abs(options.StepZPt) > 0.0001f || Math.Abs(options.StepDepthPt) > 0.0001f
                || Math.Abs(options.StepRotationXDeg) > 0.0001f || Math.Abs(options.StepRotationYDeg) > 0.0001f || Math.Abs(options.StepRotationZDeg) > 0.0001f
                || Math.Abs(baseDepth) > 0.0001f || (Math.Abs(baseRx) + Math.Abs(baseRy) + Math.Abs(baseRz)) > 0.0001f
                || Math.Abs(deltaZ) > 0.0001f)
            {
                try
                {
                    Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                    dynamic d = shape.ThreeD;
                    d.Visible = -1;
                    // Depth and rotations grow by index × step from the base values, and depth is
                    // held at zero or above.
                    d.Depth = Math.Max(0f, baseDepth + index * options.StepDepthPt);
                    d.RotationX = baseRx + index * options.StepRotationXDeg;
                    d.RotationY = baseRy + index * options.StepRotationYDeg;
                    d.RotationZ = baseRz + index * options.StepRotationZDeg;
                }
                catch
                {
                }
                Shape3DArrayPlacement.TrySetAbsoluteZ(shape, baseZ + deltaZ);
            }
        }

        /// <summary>
        /// Adds, for each consecutive pair up to the index, half of each pair's scaled sizes plus
        /// the gap, so neighbouring edges end up exactly gapPt apart. With base 100, scaleStep 0.1,
        /// gap 10 and index 2, the pairs add 50+55+10 and 55+60+10, for 240 in total. A zero gap
        /// makes shapes touch edge to edge in the positive direction, and a negative gap reverses
        /// the direction.
        /// </summary>
        private static float CumulativeGapCenterDelta(int index, float gapPt, float baseSizePt, float scaleStep)
        {
            if (index <= 0)
            {
                return 0f;
            }
            int sign = Math.Abs(gapPt) < 0.0001f ? 1 : Math.Sign(gapPt);
            float gap = Math.Abs(gapPt);
            float delta = 0f;
            for (int k = 0; k < index; k++)
            {
                float size1 = Math.Max(0.5f, baseSizePt * Math.Max(0.05f, 1f + k * scaleStep));
                float size2 = Math.Max(0.5f, baseSizePt * Math.Max(0.05f, 1f + (k + 1) * scaleStep));
                delta += sign * (size1 * 0.5f + size2 * 0.5f + gap);
            }
            return delta;
        }

        /// <summary>
        /// Uses the extrusion depth as the Z size when it is over 0.5 pt. Otherwise it uses the
        /// larger of the width and height.
        /// </summary>
        private static float EstimateProgressiveZExtent(float widthPt, float heightPt, float depthPt)
        {
            if (depthPt > 0.5f)
            {
                return Math.Max(0.5f, depthPt);
            }
            return Math.Max(0.5f, Math.Max(widthPt, heightPt));
        }

        /// <summary>
        /// Converts the orbit offset into Left/Top using the item's current size, so the item's
        /// center lands on the circle.
        /// </summary>
        private static void PlaceOnOrbit(Shape item, OrbitAxis axis, float cx, float cy, float radiusPt, double ang, out float zOff)
        {
            float dx, dy;
            switch (axis)
            {
                case OrbitAxis.X:
                    dx = 0f;
                    dy = (float)(radiusPt * Math.Cos(ang));
                    zOff = (float)(radiusPt * Math.Sin(ang));
                    break;
                case OrbitAxis.Y:
                    dx = (float)(radiusPt * Math.Cos(ang));
                    dy = 0f;
                    zOff = (float)(radiusPt * Math.Sin(ang));
                    break;
                default:
                    dx = (float)(radiusPt * Math.Cos(ang));
                    dy = (float)(radiusPt * Math.Sin(ang));
                    zOff = 0f;
                    break;
            }
            item.Left = cx + dx - item.Width * 0.5f;
            item.Top = cy + dy - item.Height * 0.5f;
        }

        /// <summary>
        /// Selected shapes that are not open-path candidates become templates. Among the
        /// candidates, the one with the greatest polyline length becomes the path, measured from a
        /// sampled path or else from its control points. Candidates that are not picked are dropped
        /// from both results. Because the comparison is strictly greater than a starting value of
        /// zero, zero-length candidates are never picked.
        /// </summary>
        private static (Shape path, List<Shape> templates) SplitPathFirstThenTemplates(Application app)
        {
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            Shape path = null;
            float bestLen = 0f;
            var templates = new List<Shape>();
            foreach (Shape sh in selected)
            {
                if (!ShapeCurvePathSampler.IsOpenPathCandidate(sh))
                {
                    templates.Add(sh);
                    continue;
                }
                Shape cand = ShapeCurvePathSampler.EnsureOpenPathLeaf(sh) ?? sh;
                float len = 0f;
                if (ShapeCurvePathSampler.TryBuildAlongLineDistributionPath(cand, 12f, out var poly))
                {
                    len = ShapeCurvePathSampler.ComputePolylineLength(poly);
                }
                else if (ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(cand, out var cp))
                {
                    len = ShapeCurvePathSampler.ComputePolylineLength(cp);
                }
                if (len > bestLen)
                {
                    bestLen = len;
                    path = cand;
                }
            }
            return (path, templates);
        }

        /// <summary>
        /// Open-path candidates are left out, so a guide line in the selection does not become a
        /// template.
        /// </summary>
        private static List<Shape> CollectOrbitTemplates(Application app)
        {
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            var templates = new List<Shape>();
            foreach (Shape sh in selected)
            {
                if (!ShapeCurvePathSampler.IsOpenPathCandidate(sh))
                {
                    templates.Add(sh);
                }
            }
            return templates;
        }

        private static void TryHideShape(Shape shape)
        {
            if (shape == null)
            {
                return;
            }
            try
            {
                dynamic d = shape;
                // Visibility is set through dynamic, with 0 meaning hidden. Any failure is
                // ignored, so the path may stay visible.
                d.Visible = 0;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Throws when there is no application or the active window's view has no slide.
        /// </summary>
        private static Slide RequireSlide(Application app)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }
            return (Slide)app.ActiveWindow.View.Slide;
        }
    }
}
