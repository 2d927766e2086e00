/*
 * Rounds the corners of selected PowerPoint shapes by a radius given in centimetres. Apply turns
 * the radius into points, collects targets by scope, opens an undo entry, then tries three
 * strategies in order on each shape. The strategies are the rectangle corner adjustment, a circle
 * bevel on visible 3-D shapes, and rebuilding a filled closed outline as a new freeform with
 * quadratic-Bézier corners. The freeform path copies fill, line and some 3-D settings, matches
 * z-order, puts the new shape in the parent group or at its points' bounds, and deletes the
 * original. Apply throws only for a non-positive radius, an empty selection, or when no shape
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    /// <summary>
    /// 对选中对象倒圆角：矩形 / 圆角矩形 / 三维对象 / 区域轮廓为闭合自由曲线（含图形元素）。
    /// </summary>
    internal static class ShapeFilletService
    {
        /// <summary>
        /// Numeric Office enumeration values, passed to or compared against late-bound dynamic
        /// calls.
        /// </summary>
        private const int MsoAutoShape = 1;
        private const int MsoAutoShapeRectangle = 1;
        private const int MsoAutoShapeRoundRect = 5;
        private const int MsoBevelCircle = 3;
        private const int MsoTriStateTrue = -1;
        private const int MsoEditingCorner = 1;
        private const int MsoSegmentLine = 0;
        /// <summary>
        /// 72 points per inch divided by 2.54 cm per inch; for example 0.5 cm becomes about 14.17
        /// pt.
        /// </summary>
        private const float PointsPerCm = 28.346457f;

        internal static int Apply(Application app, float radiusCm, ShapeFilletScope scope)
        {
            if (radiusCm <= 0f)
            {
                throw new InvalidOperationException("圆角大小必须大于 0。");
            }

            float radiusPt = radiusCm * PointsPerCm;
            List<Shape> targets = CollectTargets(app, scope);
            if (targets.Count == 0)
            {
                throw new InvalidOperationException("请先选中要倒圆角的对象。");
            }

            // Called only after the radius and selection checks pass, and before any shape is
            // modified.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            int count = 0;
            // A shape that no strategy handles is skipped without error; count only includes
            // shapes that were changed.
            foreach (Shape shape in targets)
            {
                if (TryFilletShape(shape, radiusPt))
                {
                    count++;
                }
            }

            if (count == 0)
            {
                throw new InvalidOperationException("未能对选中对象应用圆角（支持矩形、圆角矩形、三维对象与闭合自由曲线）。");
            }

            return count;
        }

        private static List<Shape> CollectTargets(Application app, ShapeFilletScope scope)
        {
            if (scope == ShapeFilletScope.PrimarySelectionOnly)
            {
                return ShapePictureHelper.CollectPrimarySelectedShapes(app);
            }

            return Shape3DSelectionHelper.CollectTargets(app);
        }

        private static bool TryFilletShape(Shape shape, float radiusPt)
        {
            if (shape == null)
            {
                return false;
            }

            // The first success wins, so a rectangle AutoShape with visible 3-D gets the corner
            // adjustment and never a bevel.
            if (TryFilletAutoShapeCorners(shape, radiusPt))
            {
                return true;
            }

            if (TryFilletThreeDBevel(shape, radiusPt))
            {
                return true;
            }

            return TryFilletFreeformOutline(shape, radiusPt);
        }

        private static bool TryFilletThreeDBevel(Shape shape, float radiusPt)
        {
            try
            {
                dynamic raw = shape;
                // Only an exact msoTrue passes; false and other tri-state values leave the shape
                // to the next strategy.
                if ((int)raw.ThreeD.Visible != MsoTriStateTrue)
                {
                    return false;
                }

                // The shorter side is floored at 1 pt. For a 100×40 shape the cap is 40 × 0.48 =
                // 19.2, so a 14.17 pt radius stays 14.17 and a 50 pt radius becomes 19.2; the
                // depth never drops below 0.5.
                float minSide = Math.Max(1f, Math.Min(shape.Width, shape.Height));
                float bevelDepth = Math.Max(0.5f, Math.Min(radiusPt, minSide * 0.48f));
                // Both faces get the same circle bevel, with depth and inset set to one value.
                raw.ThreeD.BevelTopType = MsoBevelCircle;
                raw.ThreeD.BevelBottomType = MsoBevelCircle;
                raw.ThreeD.BevelTopDepth = bevelDepth;
                raw.ThreeD.BevelBottomDepth = bevelDepth;
                raw.ThreeD.BevelTopInset = bevelDepth;
                raw.ThreeD.BevelBottomInset = bevelDepth;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryFilletAutoShapeCorners(Shape shape, float radiusPt)
        {
            try
            {
                dynamic raw = shape;
                if ((int)raw.Type != MsoAutoShape)
                {
                    return false;
                }

                // A plain rectangle is switched to a rounded rectangle in place and then handled
                // the same way.
                int autoType = (int)raw.AutoShapeType;
                if (autoType == MsoAutoShapeRectangle)
                {
                    raw.AutoShapeType = MsoAutoShapeRoundRect;
                    autoType = MsoAutoShapeRoundRect;
                }

                if (autoType != MsoAutoShapeRoundRect)
                {
                    return false;
                }

                float minSide = Math.Max(1f, Math.Min(shape.Width, shape.Height));
                // The radius becomes a fraction of the shorter side, clamped to 0–0.5: 14.17 / 40
                // ≈ 0.354, while a 30 pt radius on that side gives 0.75 and is clamped to 0.5.
                raw.Adjustments[1] = Math.Max(0f, Math.Min(0.5f, radiusPt / minSide));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TryFilletFreeformOutline(Shape shape, float radiusPt)
        {
            if (!ShapeCurvePathSampler.TryExtractFilledFreeformOutline(shape, out List<(float X, float Y)> vertices))
            {
                return false;
            }

            // At least three vertices are needed to form a closed area.
            if (vertices == null || vertices.Count < 3)
            {
                return false;
            }

            List<(float X, float Y)> rounded = RoundClosedPolygon(vertices, radiusPt);
            if (rounded == null || rounded.Count < 3)
            {
                return false;
            }

            return TryReplaceWithFreeform(shape, rounded);
        }

        /// <summary>
        /// 在闭合多边形顶点处插入圆弧（二次贝塞尔近似），其余边保持原有长度方向。
        /// </summary>
        private static List<(float X, float Y)> RoundClosedPolygon(IReadOnlyList<(float X, float Y)> vertices, float radiusPt)
        {
            if (vertices == null || vertices.Count < 3)
            {
                return null;
            }

            int n = vertices.Count;
            // A last vertex within 1.5 pt of the first is treated as a repeated closing point and
            // ignored.
            if (n >= 2 && Distance(vertices[0], vertices[n - 1]) <= 1.5f)
            {
                n--;
            }

            if (n < 3)
            {
                return null;
            }

            var result = new List<(float X, float Y)>();
            for (int i = 0; i < n; i++)
            {
                (float X, float Y) prev = vertices[(i - 1 + n) % n];
                (float X, float Y) curr = vertices[i];
                (float X, float Y) next = vertices[(i + 1) % n];
                // A corner that cannot be rounded stays sharp. It is skipped when within 0.05 pt
                // of the last emitted point.
                if (!TryComputeCornerFillet(prev, curr, next, radiusPt, out (float X, float Y) p1, out (float X, float Y) p2))
                {
                    if (result.Count == 0 || Distance(result[result.Count - 1], ToPoint(curr)) > 0.05f)
                    {
                        result.Add(ToPoint(curr));
                    }

                    continue;
                }

                // p1 is dropped when it nearly coincides with the previous corner's p2, so no
                // zero-length segment is emitted.
                if (result.Count == 0)
                {
                    result.Add(p1);
                }
                else if (Distance(result[result.Count - 1], p1) > 0.05f)
                {
                    result.Add(p1);
                }

                // 二次贝塞尔曲线上的点：P(t) = (1-t)²P1 + 2(1-t)t·顶点 + t²P2
                const int segments = 5;
                // With five segments, t runs 0.2, 0.4, 0.6, 0.8, giving four interior points, so
                // each rounded corner yields six points with p1 and p2. At t = 0.2 the weights are
                // 0.64, 0.32 and 0.04.
                for (int s = 1; s < segments; s++)
                {
                    float t = s / (float)segments;
                    float u = 1f - t;
                    float x = u * u * p1.X + 2f * u * t * curr.X + t * t * p2.X;
                    float y = u * u * p1.Y + 2f * u * t * curr.Y + t * t * p2.Y;
                    result.Add((x, y));
                }

                result.Add(p2);
            }

            // Returns null when fewer than three points survive, so the caller keeps the original
            // shape.
            if (result.Count < 3)
            {
                return null;
            }

            return result;
        }

        private static bool TryComputeCornerFillet(
            (float X, float Y) prev,
            (float X, float Y) curr,
            (float X, float Y) next,
            float radiusPt,
            out (float X, float Y) p1,
            out (float X, float Y) p2)
        {
            p1 = default;
            p2 = default;
            // Vectors from the corner toward each neighbour; the rest of the method works in these
            // directions.
            float ax = prev.X - curr.X;
            float ay = prev.Y - curr.Y;
            float bx = next.X - curr.X;
            float by = next.Y - curr.Y;
            float lenA = (float)Math.Sqrt(ax * ax + ay * ay);
            float lenB = (float)Math.Sqrt(bx * bx + by * by);
            // Edges shorter than 0.5 pt are too short to trim, so the corner is kept as is.
            if (lenA < 0.5f || lenB < 0.5f)
            {
                return false;
            }

            ax /= lenA;
            ay /= lenA;
            bx /= lenB;
            by /= lenB;

            float dot = ax * bx + ay * by;
            // A dot product above 0.98 means both edges leave the corner in nearly the same
            // direction, a spike narrower than about 11.5°. Straight-through points have a dot
            // near −1 and are still processed.
            if (dot > 0.98f)
            {
                return false;
            }

            // Each edge gives at most 49% of its length to one corner, so fillets from the two
            // ends never overlap. With a 20 pt edge and a 14.17 pt radius the offset is 9.8.
            float off = Math.Min(radiusPt, Math.Min(lenA * 0.49f, lenB * 0.49f));
            if (off < 0.2f)
            {
                return false;
            }

            // Tangent points lie the same distance along each edge from the corner, and the corner
            // itself is the Bézier control point.
            p1 = (curr.X + ax * off, curr.Y + ay * off);
            p2 = (curr.X + bx * off, curr.Y + by * off);
            return true;
        }

        private static bool TryReplaceWithFreeform(Shape source, List<(float X, float Y)> points)
        {
            Slide slide = TryGetOwnerSlide(source);
            if (slide == null)
            {
                return false;
            }

            Shape created;
            try
            {
                dynamic dynSlide = slide;
                // The first point starts the path; every other point is added as a straight
                // segment with a corner node.
                dynamic freeform = dynSlide.Shapes.BuildFreeform(MsoEditingCorner, points[0].X, points[0].Y);
                for (int i = 1; i < points.Count; i++)
                {
                    freeform.AddNodes(MsoSegmentLine, MsoEditingCorner, points[i].X, points[i].Y);
                }

                created = (Shape)freeform.ConvertToShape();
            }
            catch
            {
                return false;
            }

            // Formatting and z-order are applied before the group swap. Ungrouping and regrouping
            // happen only after the new shape carries its final look.
            CopyVisualFormat(source, created);
            int zOrder = ShapeThreeDFormatHelper.TryReadZOrderPosition(source);
            if (zOrder > 0)
            {
                ShapeThreeDFormatHelper.TryMatchZOrder(created, zOrder);
            }
            // Outside a group the new outline is placed at the bounds of its own points; inside a
            // group regrouping keeps the layout.
            if (!TrySwapInParentGroup(source, created))
            {
                created.Left = points.Min(p => p.X);
                created.Top = points.Min(p => p.Y);
            }

            // The original is removed only after the replacement exists. The method reports true
            // whether or not the delete succeeds.
            ShapeThreeDFormatHelper.TryDeleteShape(source);
            return true;
        }

        private static void CopyVisualFormat(Shape source, Shape target)
        {
            try
            {
                dynamic dst = target;
                dynamic src = source;
                // Fill, line and 3-D each have their own try, so a failure in one group still lets
                // the others be copied. Assignments made before a failure inside a group stay
                // applied.
                dst.Fill.ForeColor.RGB = src.Fill.ForeColor.RGB;
                dst.Fill.Visible = src.Fill.Visible;
                dst.Fill.Transparency = src.Fill.Transparency;
            }
            catch
            {
                // 填充复制失败时保留默认填充
            }

            try
            {
                dynamic dst = target;
                dynamic src = source;
                dst.Line.ForeColor.RGB = src.Line.ForeColor.RGB;
                dst.Line.Visible = src.Line.Visible;
                dst.Line.Weight = src.Line.Weight;
            }
            catch
            {
            }

            try
            {
                dynamic raw3d = source.ThreeD;
                dynamic dst3d = target.ThreeD;
                dst3d.Visible = raw3d.Visible;
                dst3d.RotationX = raw3d.RotationX;
                dst3d.RotationY = raw3d.RotationY;
                dst3d.RotationZ = raw3d.RotationZ;
                dst3d.Z = raw3d.Z;
                dst3d.Depth = raw3d.Depth;
            }
            catch
            {
            }
        }

        /// <summary>
        /// 用倒圆角后的新形状替换原形状在编组（含组合体）内的位置，保留编组与其它子项。
        /// </summary>
        private static bool TrySwapInParentGroup(Shape source, Shape created)
        {
            Shape group;
            try
            {
                group = source.ParentGroup;
            }
            catch
            {
                return false;
            }

            if (group == null)
            {
                return false;
            }

            var items = new List<Shape>();
            try
            {
                // Children are captured before Ungroup, because the group object no longer holds
                // them afterwards and the list is needed to regroup.
                foreach (Shape item in group.GroupItems)
                {
                    items.Add(item);
                }
            }
            catch
            {
                return false;
            }

            // The Id is read first so the source can be found among the captured children after
            // ungrouping.
            int sourceId = source.Id;
            try
            {
                group.Ungroup();
            }
            catch
            {
                return false;
            }

            // Looked up after ungrouping, when the source sits directly on the slide.
            Slide slide = TryGetOwnerSlide(source);
            if (slide == null)
            {
                return false;
            }

            // The source's entry is replaced by the new shape. Items whose Id cannot be read are
            // passed over.
            for (int i = 0; i < items.Count; i++)
            {
                try
                {
                    if (items[i].Id == sourceId)
                    {
                        items[i] = created;
                        break;
                    }
                }
                catch
                {
                }
            }

            // Reports true once ungrouping succeeded, whatever the regroup call does.
            Shape3DGroupRotationHelper.TryRegroup(slide, items);
            return true;
        }

        private static Slide TryGetOwnerSlide(Shape shape)
        {
            if (shape == null)
            {
                return null;
            }

            try
            {
                // The common case is a shape placed directly on a slide.
                if (shape.Parent is Slide slide)
                {
                    return slide;
                }
            }
            catch
            {
            }

            Shape current = shape;
            // For grouped shapes, walks up at most 12 ParentGroup levels and stops on a null
            // parent or any exception.
            for (int depth = 0; depth < 12; depth++)
            {
                try
                {
                    current = current.ParentGroup;
                    if (current == null)
                    {
                        break;
                    }

                    if (current.Parent is Slide slide)
                    {
                        return slide;
                    }
                }
                catch
                {
                    break;
                }
            }

            return null;
        }

        private static (float X, float Y) ToPoint((float X, float Y) p)
        {
            return (p.X, p.Y);
        }

        /// <summary>
        /// Euclidean distance in points, used for the 1.5 pt closing test and the 0.05 pt duplicate
        /// tests.
        /// </summary>
        private static float Distance((float X, float Y) a, (float X, float Y) b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
