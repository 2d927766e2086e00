/*
 * Converts selected PowerPoint shapes in both directions between stroked lines and filled bar or
 * ribbon shapes. Each entry method collects the selection, starts a new undo entry, tries every
 * shape and throws if none converted. Line-to-shape turns a straight stroke into a rotated rounded
 * bar, and turns a curved stroke-only path into either a bar (if nearly straight) or a filled
 * ribbon. Shape-to-line tries four detectors in a fixed order and then rebuilds a straight line or
 * a polyline freeform, or restyles ink-like paths in place. Every replacement goes through
 * TryReplaceWithNewShape, which ungroups a parent group, keeps z-order, deletes the source and
 * regroups with the new shape in its place.
 */
using System;
using System.Collections.Generic;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    /// <summary>
    /// 线条与形状互转。
    /// 线条转形状：直线或近似直线生成细长圆角矩形，弯曲路径生成填充条带。
    /// 形状转线条：尽量取厚度/颜色/中心线，重建为直线或开放曲线。
    /// </summary>
    internal static class SuperConvertService
    {
        /// <summary>
        /// Passed as the shape type to the dynamic AddShape call in CreateRoundRectBar.
        /// </summary>
        private const int MsoAutoShapeRoundRect = 5;
        /// <summary>
        /// Tri-state values written to Line/Fill Visible and compared against fill.Visible when
        /// reading colours.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        private const int MsoTriStateFalse = 0;
        /// <summary>
        /// Segments or chords shorter than this (0.5 pt) produce no bar and are never treated as
        /// straight.
        /// </summary>
        private const float MinLineLengthPt = 0.5f;
        /// <summary>
        /// Floor for both bar thickness and output line weight, so a 0.25 pt hairline becomes a
        /// 0.75 pt bar.
        /// </summary>
        private const float MinBarThicknessPt = 0.75f;
        /// <summary>
        /// A path counts as straight when its polyline length is at most 4% over its chord; a 100
        /// pt chord allows up to 104 pt of path.
        /// </summary>
        private const float StraightPathToleranceRatio = 1.04f;

        internal static int ConvertLinesToShapes(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var shapes = ShapePictureHelper.CollectSelectedShapes(app);
            if (shapes.Count == 0)
                throw new InvalidOperationException("请先选中要转换的线条或连接符。");

            // Called only after the selection is known to be non-empty, so an empty selection
            // throws before any shape is modified.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var converted = 0;
            foreach (var shape in shapes)
            {
                // Shapes that cannot be converted are skipped silently; only the successes are
                // counted.
                if (TryConvertLineToShape(shape))
                    converted++;
            }

            // Throws only when nothing converted; a partial success returns the count.
            if (converted == 0)
                throw new InvalidOperationException(
                    "选区中没有可转换的线条（直线、连接符或仅描边的开放曲线）。" +
                    "若选中的是已有填充的弧线/圆角条，请改用「形状→线条」。");

            return converted;
        }

        internal static int ConvertShapesToLines(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var shapes = ShapePictureHelper.CollectSelectedShapes(app);
            if (shapes.Count == 0)
                throw new InvalidOperationException("请先选中要转换的形状。");

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var converted = 0;
            foreach (var shape in shapes)
            {
                if (TryConvertShapeToLine(shape))
                    converted++;
            }

            if (converted == 0)
                throw new InvalidOperationException("选区中没有可转换的细长形状（圆角条、矩形条、曲线条或线条类对象）。");

            return converted;
        }

        #region 线条 → 形状

        private static bool TryConvertLineToShape(Microsoft.Office.Interop.PowerPoint.Shape lineShape)
        {
            if (lineShape == null || !ShapeCurvePathSampler.IsStrokeOnlyLineLike(lineShape))
                return false;

            // Weight falls back to 1.5 pt when unreadable, then is floored at 0.75 pt.
            var thickness = Math.Max(MinBarThicknessPt, TryReadLineWeight(lineShape));
            var fillRgb = TryReadLineColorRgb(lineShape);

            // A line with readable endpoints and a length of at least 0.5 pt becomes a single bar.
            // Shorter ones fall through to the path route below.
            if (ShapeCurvePathSampler.TryGetLineSlideEndpoints(lineShape, out var x1, out var y1, out var x2, out var y2))
            {
                var len = (float)Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                if (len >= MinLineLengthPt)
                {
                    return TryReplaceWithNewShape(lineShape, slide =>
                        CreateRoundRectBar(slide, x1, y1, x2, y2, thickness, fillRgb));
                }
            }

            // Sampling size is the larger of width and height, never below 4; for example, a 2×30
            // shape gives 30.
            var side = Math.Max(4f, Math.Max(lineShape.Width, lineShape.Height));
            if (!ShapeCurvePathSampler.TryBuildCenterPathForLineConvert(
                    lineShape, side, thickness, out var path, out _))
            {
                return false;
            }

            if (path == null || path.Count < 2)
                return false;

            // A nearly straight path keeps only its first and last points, so its intermediate
            // samples are dropped.
            if (IsPathNearlyStraight(path))
            {
                var p0 = path[0];
                var p1 = path[path.Count - 1];
                return TryReplaceWithNewShape(lineShape, slide =>
                    CreateRoundRectBar(slide, p0.X, p0.Y, p1.X, p1.Y, thickness, fillRgb));
            }

            // Curved paths become one filled ribbon, with the same thickness passed for both
            // thickness arguments.
            return TryReplaceWithNewShape(lineShape, slide =>
                LineRibbonBuilder.TryCreateFilledRibbon(slide, path, thickness, thickness, fillRgb));
        }

        #endregion

        #region 形状 → 线条

        private static bool TryConvertShapeToLine(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
                return false;

            float weight;
            int lineRgb;

            // The first matching detector wins. A rod whose endpoints cannot be read falls through
            // to the ink-like check.
            if (Shape3DRodRotationHelper.IsLineFormatRod(shape)
                && ShapeCurvePathSampler.TryGetLineSlideEndpoints(shape, out var sx1, out var sy1, out var sx2, out var sy2))
            {
                weight = TryReadLineWeight(shape);
                lineRgb = TryReadLineColorRgb(shape);
            }
            else if (ShapeCurvePathSampler.IsInkLikeOpenPath(shape))
            {
                // Ink-like paths are restyled in place, not replaced, so this branch returns
                // before the slide check and the replacement tail.
                return TryConvertInkLikePathToStrokeInPlace(shape);
            }
            else if (LineRibbonBuilder.TryExtractCenterPathFromFilledRibbon(
                         shape, out var ribbonPath, out weight))
            {
                // Colour comes from a visible fill of the accepted type, otherwise from the line
                // colour.
                lineRgb = TryReadFillOrLineRgb(shape);
                weight = Math.Max(MinBarThicknessPt, weight);
                return TryReplaceWithNewShape(shape, slide =>
                {
                    var polyline = ShapeCurvePathSampler.TryCreateOpenPolylineFreeform(slide, ribbonPath);
                    if (polyline == null)
                        return null;
                    ApplyLineStyle(polyline, weight, lineRgb);
                    return polyline;
                });
            }
            else if (ShapeThreeDFormatHelper.TryGetAutoShapeCenterline(
                         shape, out var asx1, out var asy1, out var asx2, out var asy2, out weight))
            {
                // The centerline endpoints are copied into the shared sx/sy variables so that the
                // rod and autoshape cases both reach the single AddLine tail below.
                lineRgb = TryReadFillOrLineRgb(shape);
                sx1 = asx1;
                sy1 = asy1;
                sx2 = asx2;
                sy2 = asy2;
            }
            else
                return false;

            // Returns false when no slide can be reached through the parent or the group chain.
            if (TryGetSlide(shape) == null)
                return false;

            // Rod weights are floored here too, so a 0.25 pt rod line comes out at 0.75 pt.
            weight = Math.Max(MinBarThicknessPt, weight);
            return TryReplaceWithNewShape(shape, s =>
            {
                var line = s.Shapes.AddLine(sx1, sy1, sx2, sy2);
                ApplyLineStyle(line, weight, lineRgb);
                return line;
            });
        }

        #endregion

        /// <summary>
        /// Builds one rounded bar per consecutive pair of points. Segments under 0.5 pt yield no
        /// piece. A single piece is returned as is; several pieces are grouped, and if regrouping
        /// returns null the first piece is returned while the others stay loose on the slide.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape CreateCurvedRoundRectBars(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<(float X, float Y)> path,
            float thickness,
            int fillRgb)
        {
            if (slide == null || path == null || path.Count < 2)
                return null;

            var parts = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            for (var i = 1; i < path.Count; i++)
            {
                var a = path[i - 1];
                var b = path[i];
                var piece = CreateRoundRectBar(slide, a.X, a.Y, b.X, b.Y, thickness, fillRgb);
                if (piece != null)
                    parts.Add(piece);
            }

            if (parts.Count == 0)
                return null;
            if (parts.Count == 1)
                return parts[0];

            return Shape3DGroupRotationHelper.TryRegroup(slide, parts) ?? parts[0];
        }

        /// <summary>
        /// Lays out an unrotated len×thickness bar centred on the segment midpoint, then rotates it
        /// to the segment angle. For (0,0)→(30,40): len 50, centre (15,20), left −10, top
        /// 20−thickness/2, angle ≈53.13°.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape CreateRoundRectBar(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            float x1,
            float y1,
            float x2,
            float y2,
            float thickness,
            int fillRgb)
        {
            if (slide == null)
                return null;

            var dx = x2 - x1;
            var dy = y2 - y1;
            var len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len < MinLineLengthPt)
                return null;

            var cx = (x1 + x2) / 2f;
            var cy = (y1 + y2) / 2f;
            var angle = (float)(Math.Atan2(dy, dx) * 180.0 / Math.PI);

            // The call goes through dynamic so the int constant can be passed where the interop
            // signature expects an enum.
            var shape = (Microsoft.Office.Interop.PowerPoint.Shape)((dynamic)slide.Shapes).AddShape(MsoAutoShapeRoundRect, cx - len / 2f, cy - thickness / 2f, len, thickness);
            shape.Rotation = angle;
            ApplyFillFromRgb(shape, fillRgb);
            // The outline is hidden so only the fill shows the bar.
            TryHideLine(shape);
            return shape;
        }

        private static bool IsPathNearlyStraight(IReadOnlyList<(float X, float Y)> path)
        {
            if (path == null || path.Count < 2)
                return false;
            var chord = (path[0].X - path[path.Count - 1].X, path[0].Y - path[path.Count - 1].Y);
            var chordLen = (float)Math.Sqrt(chord.Item1 * chord.Item1 + chord.Item2 * chord.Item2);
            // A path whose ends nearly meet, such as a closed loop, is never called straight, so
            // it is not collapsed into a bar.
            if (chordLen < MinLineLengthPt)
                return false;
            var arcLen = ShapeCurvePathSampler.ComputePolylineLength(path);
            return arcLen <= chordLen * StraightPathToleranceRatio;
        }

        #region 替换 / 读写属性

        /// <summary>
        /// Creates the new shape through the callback and puts it where the source was. Grouping,
        /// z-order and group membership are kept when possible. Returns false, leaving the source
        /// untouched, if there is no slide or creation fails or throws.
        /// </summary>
        private static bool TryReplaceWithNewShape(
            Microsoft.Office.Interop.PowerPoint.Shape source,
            Func<Microsoft.Office.Interop.PowerPoint.Slide, Microsoft.Office.Interop.PowerPoint.Shape> createOnSlide)
        {
            if (source == null || createOnSlide == null)
                return false;

            var slide = TryGetSlide(source);
            if (slide == null)
                return false;

            Microsoft.Office.Interop.PowerPoint.Shape parentGroup = null;
            List<Microsoft.Office.Interop.PowerPoint.Shape> groupChildren = null;
            // The Id is read before ungrouping. It is used afterwards to find the same shape among
            // the collected children and to swap the new shape into that slot.
            var sourceId = source.Id;

            try { parentGroup = source.ParentGroup; }
            catch { /* 非组合内对象 */ }

            if (parentGroup != null)
            {
                // Children are collected before Ungroup. If Ungroup throws, the shape is handled
                // as if it were not grouped.
                groupChildren = CollectDirectGroupChildren(parentGroup);
                try { parentGroup.Ungroup(); }
                catch
                {
                    parentGroup = null;
                    groupChildren = null;
                }
            }

            var referenceShape = source;
            if (groupChildren != null)
                referenceShape = FindShapeById(groupChildren, sourceId) ?? source;

            // Z-order is read from the post-ungroup reference and applied only when positive.
            var zPos = ShapeThreeDFormatHelper.TryReadZOrderPosition(referenceShape);
            Microsoft.Office.Interop.PowerPoint.Shape created;
            try
            {
                created = createOnSlide(slide);
            }
            catch
            {
                created = null;
            }

            if (created == null)
            {
                // On failure, the original children are regrouped so the selection's grouping is
                // restored.
                if (groupChildren != null)
                    Shape3DGroupRotationHelper.TryRegroup(slide, groupChildren);
                return false;
            }

            if (zPos > 0)
                ShapeThreeDFormatHelper.TryMatchZOrder(created, zPos);

            // The source is deleted only after creation has succeeded.
            ShapeThreeDFormatHelper.TryDeleteShape(referenceShape);

            if (groupChildren != null)
            {
                // Only the first child with the source's Id is swapped, so the regrouped set has
                // the same membership with the new shape in place of the old one.
                for (var i = 0; i < groupChildren.Count; i++)
                {
                    if (groupChildren[i].Id == sourceId)
                    {
                        groupChildren[i] = created;
                        break;
                    }
                }

                Shape3DGroupRotationHelper.TryRegroup(slide, groupChildren);
            }

            return true;
        }

        /// <summary>
        /// Returns only the direct GroupItems. If enumeration throws, the children gathered so far
        /// are returned; a null group gives an empty list.
        /// </summary>
        private static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectDirectGroupChildren(
            Microsoft.Office.Interop.PowerPoint.Shape group)
        {
            var list = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            if (group == null)
                return list;
            try
            {
                foreach (Microsoft.Office.Interop.PowerPoint.Shape child in group.GroupItems)
                    list.Add(child);
            }
            catch { }

            return list;
        }

        /// <summary>
        /// Shapes whose Id cannot be read are skipped; returns null when no shape matches.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape FindShapeById(
            IEnumerable<Microsoft.Office.Interop.PowerPoint.Shape> shapes,
            int id)
        {
            foreach (var s in shapes)
            {
                try
                {
                    if (s.Id == id)
                        return s;
                }
                catch { }
            }

            return null;
        }

        /// <summary>
        /// Uses the shape's own Parent first, then walks up ParentGroup at most 12 levels looking
        /// for a slide parent. Any exception ends the walk with null.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Slide TryGetSlide(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
                return null;

            try
            {
                if (shape.Parent is Microsoft.Office.Interop.PowerPoint.Slide slide)
                    return slide;
            }
            catch { }

            var current = shape;
            for (var depth = 0; depth < 12; depth++)
            {
                try
                {
                    current = current.ParentGroup;
                    if (current == null)
                        break;
                    if (current.Parent is Microsoft.Office.Interop.PowerPoint.Slide groupSlide)
                        return groupSlide;
                }
                catch
                {
                    break;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns 1.5 pt when the line weight cannot be read.
        /// </summary>
        private static float TryReadLineWeight(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                return (float)shape.Line.Weight;
            }
            catch
            {
                return 1.5f;
            }
        }

        /// <summary>
        /// Returns 0 when the line colour cannot be read.
        /// </summary>
        private static int TryReadLineColorRgb(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                return (int)shape.Line.ForeColor.RGB;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Uses the fill colour only when the fill is visible and its Type is 1; in any other case,
        /// or on error, it uses the line colour.
        /// </summary>
        private static int TryReadFillOrLineRgb(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                dynamic fill = shape.Fill;
                if ((int)fill.Visible == MsoTriStateTrue && (int)fill.Type == 1)
                    return (int)fill.ForeColor.RGB;
            }
            catch { }

            return TryReadLineColorRgb(shape);
        }

        /// <summary>
        /// Makes the fill visible and fully opaque in the given colour. Errors are swallowed, so
        /// the bar may keep its default fill.
        /// </summary>
        private static void ApplyFillFromRgb(Microsoft.Office.Interop.PowerPoint.Shape shape, int rgb)
        {
            try
            {
                dynamic fill = shape.Fill;
                fill.Visible = MsoTriStateTrue;
                fill.ForeColor.RGB = rgb;
                fill.Transparency = 0f;
            }
            catch { }
        }

        /// <summary>
        /// Weight is 35% of the smaller side, each side floored at 0.5, then floored at 0.75. A
        /// 10×40 shape gives 3.5 pt; a 1×20 shape gives 0.35, raised to 0.75.
        /// </summary>
        private static bool TryConvertInkLikePathToStrokeInPlace(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                var weight = Math.Max(
                    MinBarThicknessPt,
                    Math.Min(Math.Max(shape.Width, 0.5f), Math.Max(shape.Height, 0.5f)) * 0.35f);
                var rgb = TryReadFillOrLineRgb(shape);
                ApplyLineStyle(shape, weight, rgb);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Errors are ignored, so a shape without a settable outline keeps it.
        /// </summary>
        private static void TryHideLine(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                ((dynamic)shape).Line.Visible = MsoTriStateFalse;
            }
            catch { }
        }

        /// <summary>
        /// Two separate try blocks let the fill be cleared even if styling the line fails, leaving
        /// a stroke-only shape when both succeed.
        /// </summary>
        private static void ApplyLineStyle(Microsoft.Office.Interop.PowerPoint.Shape line, float weight, int rgb)
        {
            try
            {
                dynamic l = line.Line;
                l.Visible = MsoTriStateTrue;
                l.Weight = weight;
                l.ForeColor.RGB = rgb;
            }
            catch { }

            try
            {
                ((dynamic)line).Fill.Visible = MsoTriStateFalse;
            }
            catch { }
        }

        #endregion
    }
}
