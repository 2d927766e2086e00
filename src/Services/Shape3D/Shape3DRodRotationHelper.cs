/*
 * Classifies PowerPoint shapes as rods (lines, connectors, unfilled freeforms or narrow auto
 * shapes), measures their length and cross-section, and picks the local axis a rod spins about for
 * the rotation-track algorithm. Measurement and detection share GetIntrinsicExtents and
 * TryGetLineEndpointDelta, which prefer a line's endpoint span over Width/Height.
 * ResolveSpinLocalAxisDetailed weighs those extents against the orientation matrix's local axes as
 * projected onto the slide plane. It falls back to the tilt test and the shape's 2D Rotation when
 * the projections tie. The layout methods clear Rotation and re-centre the rod horizontally on an
 * anchor.
 */
using System;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;
using LocalAxis = EVNERIA.Services.Shape3D.Shape3DLocalAxisMath.LocalAxis;
using Matrix3 = EVNERIA.Services.Shape3D.Shape3DLocalAxisMath.Matrix3;
using Axis3 = EVNERIA.Services.Shape3D.Shape3DLocalAxisMath.Axis3;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>枢体判定、尺寸读取、绕枢法向的自旋轴判定，提供给造型分解的「旋转轨迹」算法调用。</summary>
    internal static class Shape3DRodRotationHelper
    {
        private const int MsoAutoShape = 1;
        private const int MsoLineType = 9;
        private const int MsoFreeformType = 5;
        private const int MsoTriStateTrue = -1;

        /// <summary>窄长比阈值：宽高比小于此值判定为枢体。</summary>
        private const float RodAspectThreshold = 0.45f;
        /// <summary>Rx/Ry 绝对值大于此值判定为倾斜 3D。</summary>
        private const float TiltThresholdDeg = 3f;

        #region Detection

        /// <summary>
        /// True for lines, connectors and freeforms whose fill is not on; every other type, a
        /// filled freeform, or any exception while reading Type or Fill gives false.
        /// </summary>
        internal static bool IsLineFormatRod(PowerPointShape shape)
        {
            if (shape == null) return false;
            try
            {
                dynamic s = shape;
                int t = (int)s.Type;
                if (t == MsoLineType || IsConnector(shape)) return true;
                if (t == MsoFreeformType)
                {
                    // Only tri-state true counts as filled, so false and mixed fills both make an
                    // outline-only freeform a rod.
                    return (int)s.Fill.Visible != MsoTriStateTrue;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Extends IsLineFormatRod with any auto shape whose short-to-long side ratio is below
        /// RodAspectThreshold: 100 by 30 gives 0.3 and is a rod, while 100 by 50 gives 0.5 and is
        /// not.
        /// </summary>
        internal static bool IsRodLike(PowerPointShape shape)
        {
            if (shape == null) return false;
            try
            {
                dynamic s = shape;
                int t = (int)s.Type;
                if (t == MsoLineType || IsConnector(shape)) return true;
                if (t == MsoFreeformType)
                {
                    // A filled freeform falls through to the auto-shape check below and so ends as
                    // false.
                    if ((int)s.Fill.Visible != MsoTriStateTrue)
                        return true;
                }
                if (t != MsoAutoShape) return false;
                // Keeps the ratio below from dividing by a zero or near-zero side.
                if (shape.Width <= 0.01f || shape.Height <= 0.01f) return false;
                float aspect = Math.Min(shape.Width, shape.Height) / Math.Max(shape.Width, shape.Height);
                return aspect < RodAspectThreshold;
            }
            catch { return false; }
        }

        /// <summary>
        /// 枢体自旋轨迹须用枢体<b>局部轴</b>（长轴/短轴），不可用固定世界 X/Z：
        /// 横置枢体长轴在 X、纯 3D 倾斜横枢长轴在长投影轴、竖直枢沿 Z 且自旋法向水平。
        /// </summary>
        internal static LocalAxis ResolveSpinLocalAxis(PowerPointShape shape, Matrix3 orientation)
        {
            LocalAxis axis;
            Axis3 worldAxis;
            ResolveSpinLocalAxisDetailed(shape, orientation, out axis, out worldAxis);
            return axis;
        }

        /// <summary>
        /// Scales each local axis's slide-plane length by its matching intrinsic extent, and the
        /// longer projection is the rod's long axis. For example, extents 100 by 10 with both axes
        /// lying flat give projX 100 and projY 10, so X is chosen.
        /// </summary>
        internal static void ResolveSpinLocalAxisDetailed(PowerPointShape shape,
            Matrix3 orientation,
            out LocalAxis localAxis,
            out Axis3 worldAxis)
        {
            float extentX, extentY;
            GetIntrinsicExtents(shape, out extentX, out extentY);

            Axis3 axisX, axisY, axisZ;
            Shape3DLocalAxisMath.ExtractLocalAxes(orientation, out axisX, out axisY, out axisZ);

            float projX = extentX * SlidePlaneLength(axisX);
            float projY = extentY * SlidePlaneLength(axisY);
            bool alongY = projY > projX;

            // A difference under 0.01 pt means the projections cannot decide, so the raw extents
            // decide instead. For an untilted shape, the 2D Rotation may then swap that choice.
            if (Math.Abs(projX - projY) < 0.01f)
            {
                // 等长枢：伸长方向跟随局部轴（灯笼绳/玉佩）
                alongY = extentY > extentX;
                if (!Is3DTilted(orientation))
                    alongY = ApplyFlatRotationFlip(shape, alongY);
            }

            localAxis = alongY ? LocalAxis.Y : LocalAxis.X;
            // worldAxis is the same extracted axis that the chosen local axis names, so both
            // outputs stay consistent.
            worldAxis = alongY ? axisY : axisX;
        }

        /// <summary>枢体量角尺度：线端点跨度优先（Connector/Line），过滤几何椭圆/圆环的 Width/Height。</summary>
        internal static void GetIntrinsicExtents(PowerPointShape shape, out float extentX, out float extentY)
        {
            // Width and Height are the fallback, floored at 0.01 so later ratios never divide by
            // zero; a null shape yields 0.01 by 0.01.
            extentX = Math.Max(0.01f, shape != null ? shape.Width : 0.01f);
            extentY = Math.Max(0.01f, shape != null ? shape.Height : 0.01f);
            float dx, dy;
            if (shape == null || !TryGetLineEndpointDelta(shape, out dx, out dy))
                return;
            // For line-like shapes the endpoint span replaces the bounding box, with absolute
            // deltas so the line's direction does not matter.
            extentX = Math.Max(0.01f, Math.Abs(dx));
            extentY = Math.Max(0.01f, Math.Abs(dy));
        }

        /// <summary>细高 AutoShape（GlowRod/PuckCore 等）：宽高比不匹配也须用局部轴，不可用世界 Z。</summary>
        internal static bool IsThinBarAutoShapeRod(PowerPointShape shape)
        {
            if (shape == null) return false;
            try
            {
                dynamic s = shape;
                if ((int)s.Type != MsoAutoShape) return false;
                // Only rectangles and rounded rectangles qualify; every other auto shape is false
                // even when narrow.
                switch ((int)s.AutoShapeType)
                {
                    case 1:  // msoShapeRectangle
                    case 5:  // msoShapeRoundedRectangle
                        if (shape.Width <= 0.01f || shape.Height <= 0.01f) return false;
                        float aspect = Math.Min(shape.Width, shape.Height)
                                       / Math.Max(shape.Width, shape.Height);
                        return aspect < RodAspectThreshold;
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>PowerPoint Excel 式保存后的线段有时形如 Freeform 或细长 AutoShape；一律改为 Line + 2D Rotation。</summary>
        internal static bool ShouldRebuildAsOrientedLineRod(PowerPointShape shape)
        {
            return IsLineFormatRod(shape) || IsThinBarAutoShapeRod(shape);
        }

        /// <summary>约定长轴沿 Line 长度、<see cref="PowerPointShape.Line.Weight"/> 为短轴截面（与矩形 Width/Height 同语义）。</summary>
        internal static void GetRodLengthAndDiameter(PowerPointShape shape, out float lengthPt, out float diameterPt)
        {
            // This overload always enforces the 8 pt minimum diameter.
            GetRodLengthAndDiameter(shape, out lengthPt, out diameterPt, true);
        }

        internal static void GetRodLengthAndDiameter(PowerPointShape shape, out float lengthPt, out float diameterPt,
            bool enforceOneClickMinDiameter)
        {
            // A null shape returns these defaults unchanged.
            lengthPt = 12f;
            diameterPt = 8f;
            if (shape == null) return;

            float extentX, extentY;
            GetIntrinsicExtents(shape, out extentX, out extentY);
            float intrinsicLength = Math.Max(extentX, extentY);

            float dx, dy;
            // Line-like shapes use the endpoint distance, floored at 0.35; other shapes use the
            // larger intrinsic extent.
            lengthPt = TryGetLineEndpointDelta(shape, out dx, out dy)
                ? Math.Max(0.35f, (float)Math.Sqrt(dx * dx + dy * dy))
                : intrinsicLength;

            // 短轴截面：线条取 Line.Weight；矩形取较小边（枢心矩形须「细长」，不可高度取 Height 主导）
            diameterPt = Math.Min(extentX, extentY);
            if (IsLineFormatRod(shape))
            {
                try
                {
                    float lw = diameterPt;
                    // Line.Weight can only widen the diameter beyond the smaller extent, and a
                    // failed read keeps the extent value.
                    diameterPt = Math.Max(lw, (float)(dynamic)shape.Line.Weight);
                }
                catch { /* ignore */ }
            }

            // diameterPt 是完整核心直径，表格报「外径」时必须与核心同一定义，不可偷偷用内径数值当直径。
            // 一键呼吸枢等可保持极细（如 1.2pt）；中心占位另用 enforceOneClickMinDiameter=true。
            diameterPt = enforceOneClickMinDiameter
                ? Math.Max(diameterPt, 8f)
                : Math.Max(diameterPt, 1.2f);
            // Keeps length at least 1.25 times the diameter. For a line from (0,0) to (3,4) with
            // weight 2, the length is 5 and the diameter is max(3,2)=3. With enforcement the
            // diameter becomes 8 and the length 10; without it they stay 3 and 5.
            lengthPt = Math.Max(lengthPt, diameterPt * 1.25f);
        }

        /// <summary>以 (anchorX, anchorY) 为中心水平放置枢体；Line 枢体归一化为 BeginX=0, EndX=长, BeginY=EndY=直径/2。</summary>
        internal static bool TryPrepareHorizontalRodAtCenter(PowerPointShape shape, float anchorX, float anchorY,
            float lengthPt, float diameterPt)
        {
            if (shape == null) return false;
            // Reapplies the measurement floors so raw caller values still yield a rod longer than
            // it is thick.
            lengthPt = Math.Max(lengthPt, Math.Max(diameterPt * 1.25f, 0.35f));
            diameterPt = Math.Max(diameterPt, 1.2f);

            // Line rods ignore the passed length and diameter and are re-measured inside
            // TryNormalizeLineRodLayout.
            if (IsLineFormatRod(shape))
                return TryNormalizeLineRodLayout(shape, anchorX, anchorY);

            // 矩形 / 椭圆 / 圆形：先置 Rotation=0 再设宽高（set 前仍带斜角时 Width 会按当前轴向算）
            try
            {
                shape.Rotation = 0f;
                shape.Width = lengthPt;
                shape.Height = diameterPt;
                // Rotation=0 时图形边界即世界包围盒中心为 (anchorX, anchorY)，不可用 TL=anchor-L/2 否则会偏移长度的一半。
                shape.Left = anchorX - lengthPt * 0.5f;
                // For example, anchor (200, 100), length 80 and diameter 10 give Left 160 and Top
                // 95.
                shape.Top = anchorY - diameterPt * 0.5f;
                return true;
            }
            catch { return false; }
        }

        internal static bool TryNormalizeLineRodLayout(PowerPointShape shape, float anchorX, float anchorY)
        {
            if (!IsLineFormatRod(shape)) return false;
            try
            {
                float lengthPt, diameterPt;
                // Re-measures with the 8 pt minimum, then writes a box centred on the anchor,
                // clears Rotation, and lays the endpoints horizontally at half the diameter.
                GetRodLengthAndDiameter(shape, out lengthPt, out diameterPt);

                shape.Left = anchorX - lengthPt * 0.5f;
                shape.Top = anchorY - diameterPt * 0.5f;
                shape.Width = lengthPt;
                shape.Height = diameterPt;
                shape.Rotation = 0f;

                dynamic s = shape;
                s.Line.BeginX = 0f;
                s.Line.BeginY = diameterPt * 0.5f;
                s.Line.EndX = lengthPt;
                s.Line.EndY = diameterPt * 0.5f;
                return true;
            }
            catch { return false; }
        }

        #endregion

        #region Spin policy

        /// <summary>
        /// Only the first two angles from ToPptAngles are tested, so a pure in-plane spin is never
        /// tilt; either must exceed 3 degrees strictly.
        /// </summary>
        internal static bool Is3DTilted(Matrix3 orientation)
        {
            float sx, sy, sz;
            Shape3DLocalAxisMath.ToPptAngles(orientation, out sx, out sy, out sz);
            return Math.Abs(sx) > TiltThresholdDeg || Math.Abs(sy) > TiltThresholdDeg;
        }

        /// <summary>
        /// Length of the axis's X/Y components, which is how much of it lies in the slide plane; an
        /// axis along Z gives 0.
        /// </summary>
        private static float SlidePlaneLength(Axis3 axis)
        {
            return (float)Math.Sqrt(axis.X * axis.X + axis.Y * axis.Y);
        }

        /// <summary>接近 0° / 90° 时依 PPT Rotation 修正 Y↔X（等长枢几何差异过小时兜底）。</summary>
        private static bool ApplyFlatRotationFlip(PowerPointShape shape, bool alongY)
        {
            dynamic s = shape;
            if (s == null) return alongY;
            float rot = s.Rotation;
            // A zero rotation keeps the existing choice.
            if (Math.Abs(rot) < 0.01f) return alongY;
            // Folds the angle into [0,180) so opposite directions match. For example, -90 becomes
            // 90 and flips the axis, while 200 becomes 20 and keeps it.
            float norm = rot % 180f;
            if (norm < 0f) norm += 180f;
            if (norm > 45f && norm < 135f) return !alongY;
            return alongY;
        }

        internal static bool ShouldUseIncrementRotationZForRodSpin(PowerPointShape shape, Matrix3 orientation)
        {
            // True only for untilted shapes whose extents are too narrow to count as axis-aligned.
            return !Is3DTilted(orientation) && !IsSlideAxisAligned(shape);
        }

        internal static bool IsSlideAxisAligned(PowerPointShape shape)
        {
            float extentX, extentY;
            GetIntrinsicExtents(shape, out extentX, out extentY);
            float shortEdge = Math.Min(extentX, extentY);
            float longEdge = Math.Max(extentX, extentY);
            if (longEdge < 0.01f) return true;
            // Extents 100 by 60 give 0.6, which meets 0.58, so the shape counts as aligned; 100 by
            // 30 gives 0.3 and does not.
            return shortEdge / longEdge >= 0.58f;
        }
        #endregion

        #region Internal

        private static bool IsConnector(PowerPointShape shape)
        {
            try
            {
                dynamic s = shape;
                // Any exception while reading Connector is reported as not a connector.
                return (int)s.Connector == MsoTriStateTrue;
            }
            catch { return false; }
        }

        private static bool TryGetLineEndpointDelta(PowerPointShape shape, out float dx, out float dy)
        {
            dx = dy = 0f;
            try
            {
                dynamic s = shape;
                int type = (int)s.Type;
                // Connectors are measured as lines whatever their Type value.
                if (IsConnector(shape)) type = MsoLineType;
                switch (type)
                {
                    case MsoLineType:
                        break;
                    case MsoFreeformType:
                        // A filled freeform is treated as an area, so it reports no endpoint span.
                        if ((int)s.Fill.Visible == MsoTriStateTrue)
                            return false;
                        break;
                    default:
                        return false;
                }

                dynamic l = s.Line;
                dx = (float)l.EndX - (float)l.BeginX;
                dy = (float)l.EndY - (float)l.BeginY;
                // Spans whose summed absolute deltas are 0.35 pt or less return false, so callers
                // fall back to Width/Height even though dx and dy were set.
                return Math.Abs(dx) + Math.Abs(dy) > 0.35f;
            }
            catch { return false; }
        }

        #endregion
    }
}
