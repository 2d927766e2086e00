/*
 * Works out how a 2D profile shape is mirrored and rotated, and turns that into 3D extrusion
 * rotation angles for a curve sweep. TryPrepareSliceForTangentExtrusion first calls
 * ResolveSweepExtrusionMirror, which ORs the flip flags of the plan's profile shape and the slice,
 * falls back to the option flags and then to a rotation hint. Block-arc slices get that mirror
 * baked into their Adjustments and their layer flips cleared, so the caller receives no flip;
 * other slices are only cleared and keep the flags. The angle resolvers then pick lower-side or
 * upper-side angles from Adjustments or from the flags. Every COM access goes through dynamic, and
 * a thrown exception is read as "no flip" or "not a match".
 */
using System;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 读取 2D 标定界圆片图层朝向，带入 3D 模板拉伸。
    /// </summary>
    internal static class CurveSweepProfileOrientation
    {
        /// <summary>
        /// Only the flip reader uses this value, and IsTriStateTrue also accepts 1 as true.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        private const int MsoAutoShape = 1;
        private const int MsoShapeGroup = 6;
        private const int MsoAutoShapeBlockArc = 20;
        private const int MsoAutoShapeDonut = 18;
        private const int MsoAutoShapePie = 142;
        /// <summary>
        /// The tolerance is checked on each adjustment separately, in adjustment units where 0 to 1
        /// covers 0 to 360°, so 0.06 is about 21.6°.
        /// </summary>
        private const float AdjMatchTolerance = 0.06f;

        internal static void TryReadProfileFlip(PptShape shape, out bool verticalFlip, out bool horizontalFlip)
        {
            // The outputs are reset here because the recursive helper only ever sets them to true,
            // so the flips of several leaves in a group combine as an OR.
            verticalFlip = false;
            horizontalFlip = false;
            if (shape == null)
                return;
            TryReadProfileFlipRecursive(shape, ref verticalFlip, ref horizontalFlip);
        }

        /// <summary>识别 PPT「标定界圆片」界圆片区域（MsoAutoShapeBlockArc）。</summary>
        internal static bool TryIsBlockArcProfile(PptShape shape)
        {
            if (shape == null)
                return false;
            try
            {
                // If reading Type throws, the shape is tested as a leaf below. A group is searched
                // depth-first and counts as a block arc as soon as any child is one.
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (PptShape item in shape.GroupItems)
                    {
                        if (TryIsBlockArcProfile(item))
                            return true;
                    }
                    return false;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                dynamic d = shape;
                // Only a block-arc autoshape matches here; donut and pie leaves are accepted by
                // TryIsSweepArcProfile but not by this check.
                return (int)d.Type == MsoAutoShape &&
                       (int)d.AutoShapeType == MsoAutoShapeBlockArc;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryIsSweepArcProfile(PptShape shape)
        {
            if (shape == null)
                return false;
            try
            {
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (PptShape item in shape.GroupItems)
                    {
                        if (TryIsSweepArcProfile(item))
                            return true;
                    }
                    return false;
                }
            }
            catch
            {
                // ignore
            }

            // At leaf level, TryIsSweepArcLeaf accepts block arc, donut or pie.
            return TryIsSweepArcLeaf(shape);
        }

        /// <summary>
        /// 界圆片切片：把翻转烘焙进 Adjustments 并清除图层翻转；其他切片仅清除图层翻转。
        /// </summary>
        internal static void TryPrepareSliceForTangentExtrusion(
            CurveSweepPlan plan,
            PptShape slice,
            out bool verticalFlip,
            out bool horizontalFlip)
        {
            // The flips must be resolved before anything is cleared, because clearing the layer
            // flips erases the values this step reads.
            ResolveSweepExtrusionMirror(plan, slice, out verticalFlip, out horizontalFlip);

            if (slice != null && TryIsBlockArcProfile(slice))
            {
                // The mirror goes into the arc's start and end angles first, and the layer flips
                // are reset afterwards, so the arc keeps its mirrored look. The outputs are then
                // set to false so the caller does not mirror it a second time through the
                // extrusion angles.
                TryBakeBlockArcFlipIntoAdjustmentsRecursive(slice, verticalFlip, horizontalFlip);
                TryClearShapeFlipRecursive(slice);
                verticalFlip = false;
                horizontalFlip = false;
                return;
            }

            // Other slices also lose their layer flips, but the resolved flags stay in the outputs
            // so the caller can express them through the extrusion angles.
            TryClearShapeFlipRecursive(slice);
        }

        /// <summary>合并参考层与当前切片的翻转；均无翻转时取选项中的参考翻转，再按旋转角补充。</summary>
        internal static void ResolveSweepExtrusionMirror(
            CurveSweepPlan plan,
            PptShape slice,
            out bool verticalFlip,
            out bool horizontalFlip)
        {
            verticalFlip = false;
            horizontalFlip = false;

            if (plan?.ProfileShape != null)
                TryReadProfileFlip(plan.ProfileShape, out verticalFlip, out horizontalFlip);

            if (slice != null)
            {
                TryReadProfileFlip(slice, out var slV, out var slH);
                // The slice's flips are ORed onto the profile's flips, so a flip on either shape
                // counts.
                verticalFlip |= slV;
                horizontalFlip |= slH;
            }

            // The option flags act only as a fallback; they are ignored whenever either shape
            // reports a flip of its own.
            if (!verticalFlip && !horizontalFlip)
            {
                verticalFlip = plan?.Options?.ProfileReferenceVerticalFlip == true;
                horizontalFlip = plan?.Options?.ProfileReferenceHorizontalFlip == true;
            }

            // The option rotation is the default. A readable live rotation on the profile shape
            // replaces it, and if reading that rotation throws, the option value is kept.
            var rotation = plan?.Options?.ProfileReferenceRotationDeg ?? 0f;
            if (plan?.ProfileShape != null)
            {
                try
                {
                    rotation = plan.ProfileShape.Rotation;
                }
                catch
                {
                    // ignore
                }
            }

            // This hint can only add a vertical flip, and only when every earlier source gave no
            // flip.
            TryApplyRotationAsFlipHint(rotation, ref verticalFlip, ref horizontalFlip);
        }

        internal static void TryClearShapeFlipRecursive(PptShape shape)
        {
            if (shape == null)
                return;
            try
            {
                // Only leaf shapes are reset; the group's own flip properties are left as they
                // are.
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (PptShape item in shape.GroupItems)
                        TryClearShapeFlipRecursive(item);
                    return;
                }
            }
            catch
            {
                // ignore
            }

            TryClearShapeFlip(shape);
        }

        /// <summary>
        /// 按切片 Adjustments 判定底侧/顶侧，求拉伸旋转角。
        /// </summary>
        internal static void ResolveBlockArcExtrusionAnglesFromSlice(
            PptShape slice,
            float tangentDeg,
            out float rotationX,
            out float rotationY,
            out float rotationZ)
        {
            // If no block arc can be read, both adjustments stay 0 and are still classified as a
            // pair.
            TryReadBlockArcAdjustments(slice, out var adj1, out var adj2);
            ResolveBlockArcExtrusionAnglesFromAdjustments(
                adj1,
                adj2,
                tangentDeg,
                out rotationX,
                out rotationY,
                out rotationZ);
        }

        /// <summary>
        /// 底侧：rotX=0、rotZ=切向；顶侧：rotX=180、rotZ=切向+180。rotY 恒为 90。
        /// </summary>
        internal static void ResolveBlockArcExtrusionAnglesFromAdjustments(
            float adj1,
            float adj2,
            float tangentDeg,
            out float rotationX,
            out float rotationY,
            out float rotationZ)
        {
            // Example with tangent 30: the lower side gives (0, 90, 30) and the other side gives
            // (180, 90, 210). rotZ is not wrapped, so it can exceed 360.
            rotationY = 90f;
            if (IsLowerBlockArcAdjustmentPair(adj1, adj2))
            {
                rotationX = 0f;
                rotationZ = tangentDeg;
            }
            else
            {
                rotationX = 180f;
                rotationZ = tangentDeg + 180f;
            }
        }

        /// <summary>
        /// Returns the result of the adjustment test unchanged; its special-pair and midpoint rules
        /// are below.
        /// </summary>
        internal static bool IsLowerBlockArcAdjustmentPair(float adj1, float adj2)
            => TryDetectLowerBlockArcGeometryFromAdj(adj1, adj2);

        /// <summary>按翻转标志求拉伸旋转角：垂直翻转按底侧处理，水平翻转再加 180°。</summary>
        internal static void ResolveBlockArcExtrusionAngles(
            float tangentDeg,
            bool verticalFlip,
            bool horizontalFlip,
            out float rotationX,
            out float rotationY,
            out float rotationZ)
        {
            rotationY = 90f;
            // Traced with tangent 30: vertical only gives rotX 0 and rotZ 30; no flips gives 180
            // and 210; both flips gives 0 and 210; horizontal only gives 180 and 390.
            rotationX = verticalFlip ? 0f : 180f;
            rotationZ = tangentDeg + (verticalFlip ? 0f : 180f);
            if (horizontalFlip)
                rotationZ += 180f;
        }

        internal static void ResolveDefaultExtrusionAngles(float tangentDeg, out float rotationX, out float rotationY, out float rotationZ)
        {
            // These are the same angles the lower-side case produces from Adjustments.
            rotationX = 0f;
            rotationY = 90f;
            rotationZ = tangentDeg;
        }

        private static void TryBakeBlockArcFlipIntoAdjustmentsRecursive(PptShape shape, bool verticalFlip, bool horizontalFlip)
        {
            // With no flip to bake, the Adjustments are never read or written.
            if (shape == null || (!verticalFlip && !horizontalFlip))
                return;
            try
            {
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (PptShape item in shape.GroupItems)
                        TryBakeBlockArcFlipIntoAdjustmentsRecursive(item, verticalFlip, horizontalFlip);
                    return;
                }
            }
            catch
            {
                // ignore
            }

            // Each leaf is baked on its own; TryReadBlockArcAdjustments makes the bake skip any
            // leaf that is not a block arc.
            TryBakeBlockArcFlipIntoAdjustments(shape, verticalFlip, horizontalFlip);
        }

        private static void TryBakeBlockArcFlipIntoAdjustments(PptShape shape, bool verticalFlip, bool horizontalFlip)
        {
            if (!TryReadBlockArcAdjustments(shape, out var adj1, out var adj2))
                return;

            // The vertical mirror runs before the horizontal one. Both mirrors swap the two ends,
            // so the order affects the result.
            if (verticalFlip)
                MirrorBlockArcAdjustmentsVertical(ref adj1, ref adj2);
            if (horizontalFlip)
                MirrorBlockArcAdjustmentsHorizontal(ref adj1, ref adj2);

            try
            {
                dynamic d = shape;
                // COM Adjustments are 1-based, matching the read in TryReadBlockArcAdjustments.
                d.Adjustments[1] = adj1;
                d.Adjustments[2] = adj2;
            }
            catch
            {
                // ignore
            }
        }

        private static void MirrorBlockArcAdjustmentsVertical(ref float adj1, ref float adj2)
        {
            SummaryDiagramGeometry.ToBlockArcAdjustments(180f, 0f, out var lowerA, out var lowerB);
            SummaryDiagramGeometry.ToBlockArcAdjustments(0f, 180f, out var upperA, out var upperB);
            // Pairs near a half-turn reference, either the one from SummaryDiagramGeometry or the
            // literal pair, snap exactly to the opposite half-turn pair and skip the general
            // formula.
            if (NearAdjPair(adj1, adj2, lowerA, lowerB) || NearAdjPair(adj1, adj2, 0f, 0.5f))
            {
                adj1 = 0.5f;
                adj2 = 0f;
                return;
            }

            if (NearAdjPair(adj1, adj2, upperA, upperB) || NearAdjPair(adj1, adj2, 0.5f, 0f))
            {
                adj1 = 0f;
                adj2 = 0.5f;
                return;
            }

            // 垂直镜像：圆心角 θ → 360°−θ，起止互换
            var mirroredAdj1 = 1f - adj2;
            // Example: (0.1, 0.3) becomes (0.7, 0.9). Inputs in the range 0 to 1 stay in that
            // range, so this case needs no wrap.
            var mirroredAdj2 = 1f - adj1;
            adj1 = mirroredAdj1;
            adj2 = mirroredAdj2;
        }

        private static void MirrorBlockArcAdjustmentsHorizontal(ref float adj1, ref float adj2)
        {
            // Horizontal mirror reflects each end about 0.25 (90°) and swaps them. Example:
            // (0.1, 0.3) becomes (0.2, 0.4), that is 0.5 − value, wrapped into the range 0 to 1.
            var mirroredAdj1 = 0.5f - adj2;
            var mirroredAdj2 = 0.5f - adj1;
            // The wrap handles an end that passes below 0. Example: (0.3, 0.6) gives −0.1 wrapped
            // to 0.9, and 0.2, so the result is (0.9, 0.2).
            if (mirroredAdj1 < 0f)
                mirroredAdj1 += 1f;
            if (mirroredAdj2 < 0f)
                mirroredAdj2 += 1f;
            adj1 = mirroredAdj1;
            adj2 = mirroredAdj2;
        }

        /// <summary>
        /// 按界圆片 Adjustments 判定是否为底侧形状（未匹配特例时按弧段中点 ≥ 0.5）。
        /// </summary>
        private static bool TryDetectLowerBlockArcGeometry(PptShape shape)
        {
            // A shape whose block-arc adjustments cannot be read is reported as not lower.
            if (!TryReadBlockArcAdjustments(shape, out var adj1, out var adj2))
                return false;

            return TryDetectLowerBlockArcGeometryFromAdj(adj1, adj2);
        }

        private static bool TryDetectLowerBlockArcGeometryFromAdj(float adj1, float adj2)
        {
            SummaryDiagramGeometry.ToBlockArcAdjustments(180f, 0f, out var lowerAdj1, out var lowerAdj2);
            SummaryDiagramGeometry.ToBlockArcAdjustments(0f, 180f, out var upperAdj1, out var upperAdj2);

            // The special pairs are tested before the midpoint rule, and each component is
            // compared within AdjMatchTolerance.
            if (NearAdjPair(adj1, adj2, 0f, 0.5f) ||
                NearAdjPair(adj1, adj2, lowerAdj1, lowerAdj2))
            {
                return false;
            }

            if (NearAdjPair(adj1, adj2, 0.5f, 0f) ||
                NearAdjPair(adj1, adj2, upperAdj1, upperAdj2))
            {
                return true;
            }

            // The ends are only reordered, not unwrapped. Example: (0.8, 0.6) becomes (0.6, 0.8),
            // midpoint 0.7, so the result is true; (0.9, 0.1) becomes (0.1, 0.9), midpoint 0.5,
            // also true.
            var span = NormalizeAdjSpan(adj1, adj2);
            return (span.Start + span.End) * 0.5f >= 0.5f;
        }

        private static void TryReadProfileFlipRecursive(
            PptShape shape,
            ref bool verticalFlip,
            ref bool horizontalFlip)
        {
            if (shape == null)
                return;
            try
            {
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (PptShape item in shape.GroupItems)
                        TryReadProfileFlipRecursive(item, ref verticalFlip, ref horizontalFlip);
                    return;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                dynamic d = shape;
                // These flags are only ever set, never cleared, so one flipped leaf is enough to
                // mark the whole profile as flipped.
                if (IsTriStateTrue(d.VerticalFlip))
                    verticalFlip = true;
                if (IsTriStateTrue(d.HorizontalFlip))
                    horizontalFlip = true;
            }
            catch
            {
                // ignore
            }
        }

        private static bool TryIsSweepArcLeaf(PptShape shape)
        {
            try
            {
                dynamic d = shape;
                if ((int)d.Type != MsoAutoShape)
                    return false;
                var at = (int)d.AutoShapeType;
                return at == MsoAutoShapeBlockArc || at == MsoAutoShapeDonut || at == MsoAutoShapePie;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>无翻转时，2D 旋转约 180° 视为垂直翻转。</summary>
        private static void TryApplyRotationAsFlipHint(
            float rotationDeg,
            ref bool verticalFlip,
            ref bool horizontalFlip)
        {
            if (verticalFlip || horizontalFlip)
                return;

            // Example: −178 normalizes to 182, and |182 − 180| = 2 is within 5, so a vertical flip
            // is assumed. A rotation of 540 normalizes to 180 and also matches.
            if (Math.Abs(NormalizeDeg(rotationDeg) - 180f) <= 5f)
                verticalFlip = true;
        }

        /// <summary>弧段圆心角：Adjustments(1) 起点、(2) 终点，0～1 表示 0～360°。</summary>
        private static bool TryReadBlockArcAdjustments(PptShape shape, out float adj1, out float adj2)
        {
            // The outputs are zeroed first so any failure returns zeros. For a group, the
            // adjustments of the first child that reads successfully win.
            adj1 = adj2 = 0f;
            if (shape == null)
                return false;
            try
            {
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (PptShape item in shape.GroupItems)
                    {
                        if (TryReadBlockArcAdjustments(item, out adj1, out adj2))
                            return true;
                    }
                    return false;
                }
            }
            catch
            {
                // ignore
            }

            try
            {
                dynamic d = shape;
                if ((int)d.Type != MsoAutoShape)
                    return false;
                if ((int)d.AutoShapeType != MsoAutoShapeBlockArc)
                    return false;
                dynamic adj = d.Adjustments;
                // A block arc with fewer than two adjustments cannot describe both ends, so it is
                // rejected.
                if ((int)adj.Count < 2)
                    return false;
                adj1 = (float)adj[1];
                adj2 = (float)adj[2];
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool NearAdjPair(float a1, float a2, float b1, float b2)
            => Math.Abs(a1 - b1) <= AdjMatchTolerance && Math.Abs(a2 - b2) <= AdjMatchTolerance;

        /// <summary>
        /// Only swaps the ends into ascending order; an arc that wraps past 0 is not unwrapped.
        /// </summary>
        private static (float Start, float End) NormalizeAdjSpan(float adj1, float adj2)
        {
            var start = adj1;
            var end = adj2;
            if (end < start)
            {
                var t = start;
                start = end;
                end = t;
            }

            return (start, end);
        }

        private static void TryClearShapeFlip(PptShape shape)
        {
            try
            {
                dynamic d = shape;
                // Zero writes the off state to both flips. Shapes that reject the write are left
                // as they are.
                d.VerticalFlip = 0;
                d.HorizontalFlip = 0;
            }
            catch
            {
                // ignore
            }
        }

        private static bool IsTriStateTrue(object value)
        {
            try
            {
                var n = Convert.ToInt32(value);
                // Integer tri-state values count as true only for −1 or 1. Values that cannot
                // become an integer fall back to boolean conversion, and anything else is false.
                return n == MsoTriStateTrue || n == 1;
            }
            catch
            {
                try
                {
                    return Convert.ToBoolean(value);
                }
                catch
                {
                    return false;
                }
            }
        }

        private static float NormalizeDeg(float deg)
        {
            // C# % keeps the sign of the dividend, so −30 stays −30 here and the next step lifts
            // it to 330.
            deg %= 360f;
            if (deg < 0f)
                deg += 360f;
            return deg;
        }
    }
}
