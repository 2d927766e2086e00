/*
 * Finds one anchor point for a PowerPoint shape and a rotation pivot for a set of shapes.
 * GetVisualCenter tries three things in order: a line, connector or unfilled-freeform midpoint,
 * then a narrow-AutoShape check, then the plain box centre. The pivot methods take the
 * axis-aligned bounds of those centres and return their midpoint. LockSlideVisualCenter re-reads a
 * shape's centre and shifts Left/Top so the centre lands on an anchor given in the same
 * coordinates. Several interop reads sit in try/catch, so a failing property yields "not
 * applicable" rather than an exception.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 计算形状的「视觉中心」：
    /// 对线/连接符（及无填充的自由曲线）使用起点与终点几何中点；
    /// 其余形状使用 Left+Width/2、Top+Height/2。
    /// </summary>
    internal static class Shape3DVisualCenterHelper
    {
        /// <summary>
        /// These numeric codes are compared against the int-cast Type, AutoShapeType and
        /// Fill.Visible values read from the shape.
        /// </summary>
        private const int MsoLineType = 9;
        private const int MsoConnector = 24;
        private const int MsoFreeformType = 5;
        private const int MsoAutoShape = 1;
        private const int MsoTriStateTrue = -1;

        /// <summary>以「视觉可见外框」几何中心为锚点。</summary>
        internal static void GetVisualCenter(Shape shape, out float centerX, out float centerY)
        {
            // A null shape yields (0, 0).
            centerX = centerY = 0f;
            if (shape == null)
                return;

            // Order matters here, because line-like shapes must not reach the bounding-box
            // fallback. A diagonal line's endpoint midpoint can differ from its box centre.
            if (TryGetLineMidpoint(shape, out centerX, out centerY))
                return;

            if (TryGetCapsuleCenterlineMidpoint(shape, out centerX, out centerY))
                return;

            centerX = shape.Left + shape.Width * 0.5f;
            centerY = shape.Top + shape.Height * 0.5f;
        }

        /// <summary>多形状旋转枢轴：各形状视觉中心的轴对齐外接框中心。</summary>
        internal static void ComputeVisualBoundingPivot(IList<Shape> shapes, out float pivotX, out float pivotY)
        {
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;

            foreach (var shape in shapes)
            {
                if (shape == null) continue;
                float vx, vy;
                GetVisualCenter(shape, out vx, out vy);
                minX = Math.Min(minX, vx);
                minY = Math.Min(minY, vy);
                maxX = Math.Max(maxX, vx);
                maxY = Math.Max(maxY, vy);
            }

            // An empty list, or one with only null entries, leaves min at MaxValue and max at
            // MinValue. This test catches that case and returns (0, 0).
            if (minX > maxX || minY > maxY)
            {
                pivotX = pivotY = 0f;
                return;
            }

            // For centres at (0, 0) and (100, 40), the pivot is (50, 20).
            pivotX = (minX + maxX) * 0.5f;
            pivotY = (minY + maxY) * 0.5f;
        }

        /// <summary>
        /// 返回该 shape 在 Slide 画布中的绝对视觉中心。
        /// 组内子形状的 Left/Top 本身即为 Slide 坐标，无需再累加组容器的 Left/Top。
        /// </summary>
        internal static void GetSlideVisualCenter(Shape shape, out float slideX, out float slideY)
        {
            // Kept as a separate entry point for slide-space callers and gives the same result as
            // GetVisualCenter.
            GetVisualCenter(shape, out slideX, out slideY);
        }

        /// <summary>
        /// 将 shape 的 Slide-Space 视觉中心对齐到给定锚点：
        /// 若残留偏差，只对该 shape.Left/Top 做等量补偿。
        /// </summary>
        internal static void LockSlideVisualCenter(Shape shape, float slideAnchorX, float slideAnchorY)
        {
            if (shape == null) return;
            GetSlideVisualCenter(shape, out var cx, out var cy);
            // The shape moves by the full remaining offset. A centre at 105 with an anchor at 100
            // shifts Left by -5. A grouped shape's Left/Top are slide positions too, so only this
            // shape moves.
            shape.Left += slideAnchorX - cx;
            shape.Top += slideAnchorY - cy;
        }

        /// <summary>
        /// 多选场景下旋转枢轴：在 Slide 绝对坐标系中求解所有选中形状视觉中心的轴对齐外接框中心。
        /// </summary>
        internal static void ComputeSlideVisualPivot(IList<Shape> shapes, out float pivotX, out float pivotY)
        {
            var minX = float.MaxValue;
            var minY = float.MaxValue;
            var maxX = float.MinValue;
            var maxY = float.MinValue;

            foreach (var shape in shapes)
            {
                if (shape == null) continue;
                float vx, vy;
                GetSlideVisualCenter(shape, out vx, out vy);
                minX = Math.Min(minX, vx);
                minY = Math.Min(minY, vy);
                maxX = Math.Max(maxX, vx);
                maxY = Math.Max(maxY, vy);
            }

            // Same empty-input guard as ComputeVisualBoundingPivot, which this method mirrors step
            // for step.
            if (minX > maxX || minY > maxY)
            {
                pivotX = pivotY = 0f;
                return;
            }

            pivotX = (minX + maxX) * 0.5f;
            pivotY = (minY + maxY) * 0.5f;
        }

        /// <summary>若全部选中形状隶属同一父组，返回该父组；否则返回 null。</summary>
        internal static Shape TryGetCommonParentGroup(IList<Shape> shapes)
        {
            Shape parent = null;
            foreach (var shape in shapes)
            {
                // Any null entry, or any shape without a readable parent group, rules out a common
                // parent.
                if (shape == null) return null;
                var p = TryGetParentGroup(shape);
                if (p == null) return null;
                if (parent == null)
                {
                    parent = p;
                    continue;
                }
                // Groups are matched by Id rather than by reference. Two interop wrappers for the
                // same group can differ as objects.
                if (parent.Id != p.Id) return null;
            }
            // An empty list returns null because parent is never set.
            return parent;
        }

        private static Shape TryGetParentGroup(Shape shape)
        {
            if (shape == null) return null;
            // Any exception from reading ParentGroup is treated as "no group".
            try { return shape.ParentGroup; }
            catch { return null; }
        }

        /// <summary>
        /// 选区的「包围参考形状」：
        /// 近圆形状优先，其次以面积最大者为参考。
        /// </summary>
        internal static Shape PickReferenceShape(IList<Shape> shapes)
        {
            Shape bestRef = null;
            float bestScore = float.MinValue;
            foreach (var shape in shapes)
            {
                if (shape == null) continue;
                // The floor of 1 lets zero-sized shapes still beat the initial float.MinValue
                // score.
                var area = Math.Max(1f, shape.Width * shape.Height);
                if (IsSphereLike(shape))
                    area += 1_000_000f;
                if (area > bestScore) { bestScore = area; bestRef = shape; }
            }
            // If no non-null shape was scored, the first list entry is returned. An empty list
            // falls through to shapes[0].
            return bestRef ?? shapes[0];
        }

        private static bool IsSphereLike(Shape shape)
        {
            try
            {
                if ((int)shape.Type != MsoAutoShape)
                    return false;
                // An AutoShape whose AutoShapeType equals MsoLineType counts as sphere-like
                // regardless of its proportions.
                if ((int)shape.AutoShapeType == MsoLineType)
                    return true;
                // This guard keeps the ratio below from dividing by zero.
                if (shape.Width <= 0.01f || shape.Height <= 0.01f)
                    return false;
                // For a 90×100 shape the ratio is 0.9, which passes. A 50×100 shape gives 0.5 and
                // fails.
                return Math.Min(shape.Width, shape.Height) / Math.Max(shape.Width, shape.Height) > 0.82f;
            }
            catch { return false; }
        }

        /// <summary>取线、连接符或无填充自由曲线（Line.BeginX/EndX/BeginY/EndY）起止点的几何中点（页坐标）。</summary>
        private static bool TryGetLineMidpoint(Shape shape, out float x, out float y)
        {
            x = y = 0f;
            try
            {
                var typ = (int)shape.Type;
                if (typ != MsoLineType && typ != MsoConnector)
                {
                    // A freeform only counts as line-like when its fill is not visible.
                    if (typ != MsoFreeformType || (int)shape.Fill.Visible == MsoTriStateTrue)
                        return false;
                }

                // The Line endpoint properties are read through late binding.
                dynamic dyn = shape;
                var x1 = (float)dyn.Line.BeginX;
                var x2 = (float)dyn.Line.EndX;
                var y1 = (float)dyn.Line.BeginY;
                var y2 = (float)dyn.Line.EndY;

                // Endpoints closer than 0.35 in summed X and Y distance count as degenerate. Begin
                // (10, 10) to end (10.1, 10.2) sums to 0.3, so the caller falls back to the next
                // test.
                if (Math.Abs(x2 - x1) + Math.Abs(y2 - y1) < 0.35f)
                    return false;

                // Begin/End are added to Left/Top, so they are treated as offsets. Left 50 with
                // BeginX 0 and EndX 100 gives x = 100.
                x = shape.Left + (x1 + x2) * 0.5f;
                y = shape.Top + (y1 + y2) * 0.5f;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 对窄长（短边/长边 &lt; 0.45）的 AutoShape，
        /// 直接取外框 (Left+W/2, Top+H/2)，即中线中点。
        /// </summary>
        private static bool TryGetCapsuleCenterlineMidpoint(Shape shape, out float x, out float y)
        {
            x = y = 0f;
            try
            {
                if ((int)shape.Type != MsoAutoShape)
                    return false;
                if (shape.Width <= 0.01f || shape.Height <= 0.01f)
                    return false;
                // A 20×100 AutoShape has a ratio of 0.2 and is treated as a narrow bar.
                var minDim = Math.Min(shape.Width, shape.Height);
                var maxDim = Math.Max(shape.Width, shape.Height);
                // 短边/长边小于 0.45 即视为纤长条形。
                if (minDim / maxDim >= 0.45f)
                    return false;
                // The returned point equals the box centre that GetVisualCenter would otherwise
                // compute. Returning true simply ends the lookup here.
                var inferredX = shape.Left + shape.Width * 0.5f;
                var inferredY = shape.Top + shape.Height * 0.5f;
                x = inferredX;
                y = inferredY;
                return true;
            }
            catch { return false; }
        }
    }
}
