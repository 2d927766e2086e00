/*
 * Animates a spike group so that it appears to grow out from a hub shape, then puts it back as it
 * was. The caller first calls Capture to take a snapshot of every leaf shape. It then calls
 * ApplyReveal repeatedly with a progress value, and finally calls Restore. Snapshots are matched
 * to leaves by index, in the order CollectLeaves returns them, so the set of leaves and their
 * order must stay the same across these calls. ThreeD, Fill and Line properties are read and
 * written late-bound through InvokeMember. Failures are swallowed, so a leaf keeps whatever was
 * last written to it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 棒状分析 Spike 专用的「由球向外伸长」渐显：
    /// 先用 <see cref="Capture"/> 抓取每个叶子形状的几何、三维与透明度，再由 <see cref="ApplyReveal"/> 按进度逐步伸出，
    /// 最后用 <see cref="Restore"/> 还原。
    /// <list type="bullet">
    ///   <item>Line 棒：不动几何，仅把线条透明度随进度从 1 → 0 渐显。</item>
    ///   <item>无三维深度的平面形体：以 Hub 中心为中心缩放 Width/Height。</item>
    ///   <item>其他 AutoShape 棒体：按进度缩放 Depth，BevelTop / BevelBottom 写回原值，随后用
    ///         <see cref="ShapeThreeDFormatHelper.TryClampThreeDBevelAndZ"/> 钳制斜角与 Z。</item>
    ///   <item>最外层端球：达到 <see cref="TipAppearStart"/> 前隐藏，之后显示并恢复原透明度。</item>
    /// </list>
    /// </summary>
    internal static class SpikeRadialRevealHelper
    {
        /// <summary>
        /// 端球开始显示的比例：0～此值隐藏端球；达到此值后端球出现。
        /// </summary>
        private const float TipAppearStart = 0.72f;

        /// <summary>
        /// Holds one snapshot per leaf, in CollectLeaves order; ApplyReveal and Restore pair
        /// entries with leaves by index.
        /// </summary>
        internal struct SpikePoseSnap
        {
            internal LeafPoseSnap[] Leaves;
        }

        internal struct LeafPoseSnap
        {
            internal string Name;
            /// <summary>
            /// CaptureLeaf always sets this to true, even after failed reads, so it is false only
            /// in a default-initialised entry, which ApplyReveal and RestoreLeaf then skip.
            /// </summary>
            internal bool Captured;
            internal bool IsTipSphere;
            internal bool IsLineRod;
            internal bool PreferPlanar;     // 无三维深度的平面形体 → 直接缩放 Width/Height/Left/Top
            /// <summary>
            /// Depth and both bevels are clamped to zero or more on capture. They stay 0 if the
            /// ThreeD read fails, and such a leaf then counts as planar when its width and height
            /// exceed 0.5.
            /// </summary>
            internal float Depth;
            internal float BevelTop;
            internal float BevelBottom;
            internal float Z;
            internal float Width;
            internal float Height;
            internal float Left;
            internal float Top;
            /// <summary>
            /// If reading the line throws, LineVisible stays false and TrySetLineTransparency later
            /// leaves the line alone.
            /// </summary>
            internal float FillTransparency;
            internal float LineTransparency;
            internal bool LineVisible;
        }

        /// <summary>
        /// Measures distances from the hub centre, or from the spike's own centre when hub is null.
        /// If that centre cannot be read, it stays at (0,0).
        /// </summary>
        internal static SpikePoseSnap Capture(Shape spike, Shape hub)
        {
            List<Shape> leaves = CollectLeaves(spike);
            float hubCx, hubCy;
            TryGetCenter(hub ?? spike, out hubCx, out hubCy);

            // 先扫一遍：找出距 Hub 最远的球叶子的距离，作为端球判定基准。
            float tipDist2 = -1f;
            foreach (Shape leaf in leaves)
            {
                if (ShapeThreeDFormatHelper.TryIsBallStickSphereLeaf(leaf))
                {
                    float d2 = Dist2ToPoint(leaf, hubCx, hubCy);
                    // Squared distances are compared throughout, so no square root is needed;
                    // tipDist2 stays -1 when there is no sphere leaf, and then no leaf becomes a
                    // tip.
                    if (d2 > tipDist2) tipDist2 = d2;
                }
            }

            // Snapshots are stored in the same order as the leaves.
            LeafPoseSnap[] snaps = new LeafPoseSnap[leaves.Count];
            for (int i = 0; i < leaves.Count; i++)
                snaps[i] = CaptureLeaf(leaves[i], hubCx, hubCy, tipDist2);

            return new SpikePoseSnap { Leaves = snaps };
        }

        /// <summary>
        /// Only the first min(leaf count, snapshot count) leaves are restored; any extra leaves are
        /// left as they are. The group is made visible at the end because ApplyReveal hides it at
        /// zero progress.
        /// </summary>
        internal static void Restore(Shape spike, SpikePoseSnap snap)
        {
            if (spike == null || snap.Leaves == null) return;
            List<Shape> leaves = CollectLeaves(spike);
            int n = Math.Min(leaves.Count, snap.Leaves.Length);
            for (int i = 0; i < n; i++) RestoreLeaf(leaves[i], snap.Leaves[i]);
            ShapeVisibilityService.TryApplyVisible(spike, true);
        }

        /// <summary>
        /// 伸长动画主体。
        /// <para>
        ///   进度 ≤ 0.001 时隐藏整个 Spike；否则显示 Spike，并对每个已抓取的叶子：
        ///   端球在进度达到 <see cref="TipAppearStart"/> 后显示并恢复原透明度；
        ///   Line 棒按进度调整线条透明度；平面形体缩放尺寸；其余棒体缩放 Depth。
        /// </para>
        /// </summary>
        internal static void ApplyReveal(Shape spike, Shape hub, float reveal01, SpikePoseSnap poseSnap)
        {
            if (spike == null) return;
            // Progress is clamped to [0,1], so 1.3 becomes 1 and -0.2 becomes 0.
            float factor = Math.Max(0f, Math.Min(1f, reveal01));
            // At 0.001 or below, only the group is hidden; the leaves keep whatever state the last
            // call gave them.
            if (factor <= 0.001f)
            {
                ShapeVisibilityService.TryApplyVisible(spike, false);
                return;
            }
            ShapeVisibilityService.TryApplyVisible(spike, true);

            List<Shape> leaves = CollectLeaves(spike);
            if (leaves.Count == 0 || poseSnap.Leaves == null) return;

            for (int i = 0; i < leaves.Count; i++)
            {
                Shape leaf = leaves[i];
                // A leaf beyond the end of the snapshot is captured on the spot with tipDist2 -1,
                // so it is never a tip. Its current, possibly already scaled, size becomes its
                // base.
                LeafPoseSnap pose = i < poseSnap.Leaves.Length ? poseSnap.Leaves[i] : CaptureLeaf(leaf, 0f, 0f, -1f);
                if (!pose.Captured) continue;

                if (pose.IsTipSphere)
                {
                    // With TipAppearStart 0.72, progress 0.7 keeps the tip hidden and 0.72 shows
                    // it.
                    bool appear = factor >= TipAppearStart;
                    ShapeVisibilityService.TryApplyVisible(leaf, appear);
                    if (appear)
                    {
                        TrySetFillTransparency(leaf, pose.FillTransparency);
                        TrySetLineTransparency(leaf, pose.LineVisible, pose.LineTransparency);
                    }
                    continue;
                }

                // 其余叶子按进度生长。
                ShapeVisibilityService.TryApplyVisible(leaf, true);

                if (pose.IsLineRod)
                {
                    // Line 棒：不动位置 / 高度，仅把 Line 透明度随进度从 1 → 0 做渐显。
                    TrySetLineTransparency(leaf, true, 1f - factor);
                }
                else if (pose.PreferPlanar)
                {
                    ApplyPlanarLength(leaf, pose, factor, hub);
                }
                else
                {
                    // 其他 AutoShape 棒体：按进度缩放 Depth，并钳制斜角与 Z。
                    ApplyDepthLength(leaf, pose, factor);
                }
            }
        }

        // ────────────────────────────────────────────────────────────────
        // 抓取
        // ────────────────────────────────────────────────────────────────
        private static LeafPoseSnap CaptureLeaf(Shape leaf, float hubCx, float hubCy, float tipDist2)
        {
            // Each try block below is independent. A throw partway through leaves that block's
            // later fields at 0; for example, if BevelTopDepth fails, BevelBottom and Z stay 0.
            LeafPoseSnap s = new LeafPoseSnap { Name = SafeName(leaf), Captured = false };

            // Width/Height/Left/Top 通用兜底。若 ThreeD 读取失败仍能按几何放缩。
            try
            {
                s.Width = leaf.Width;
                s.Height = leaf.Height;
                s.Left = leaf.Left;
                s.Top = leaf.Top;
            }
            catch { }

            // ThreeD 深度 / 斜角
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(leaf);
                object tdObj = leaf.ThreeD;
                s.Depth = Math.Max(0f, (float)tdObj.GetType().InvokeMember(
                    "Depth", BindingFlags.GetProperty, null, tdObj, null));
                s.BevelTop = Math.Max(0f, (float)tdObj.GetType().InvokeMember(
                    "BevelTopDepth", BindingFlags.GetProperty, null, tdObj, null));
                s.BevelBottom = Math.Max(0f, (float)tdObj.GetType().InvokeMember(
                    "BevelBottomDepth", BindingFlags.GetProperty, null, tdObj, null));
                s.Z = (float)tdObj.GetType().InvokeMember(
                    "Z", BindingFlags.GetProperty, null, tdObj, null);
            }
            catch { }

            // 是否为 Line 棒
            s.IsLineRod = Shape3DRodRotationHelper.IsLineFormatRod(leaf);

            // 无三维深度且宽、高均 > 0.5 → PreferPlanar，直接缩放 Width/Height。
            s.PreferPlanar = !s.IsLineRod && s.Depth < 0.5f && s.Width > 0.5f && s.Height > 0.5f;

            // 判定最外层端球
            bool isBallStickTip = ShapeThreeDFormatHelper.TryIsBallStickSphereLeaf(leaf);
            // The threshold is 0.92 of the largest squared distance, about 96% of the linear
            // distance. With the farthest sphere 100 pt away, tipDist2 is 10000 and the threshold
            // is 9200, so a sphere 96 pt away (9216) is a tip and one 95 pt away (9025) is not.
            s.IsTipSphere = isBallStickTip && tipDist2 > 0f
                ? Dist2ToPoint(leaf, hubCx, hubCy) >= tipDist2 * 0.92f
                : false;

            // 色彩—— Capture 时一次性收齐
            try
            {
                s.FillTransparency = (float)leaf.Fill.GetType().InvokeMember(
                    "Transparency", BindingFlags.GetProperty, null, leaf.Fill, null);
            }
            catch { }
            try
            {
                object line = leaf.Line;
                // Visible is compared with msoTrue (-1); any other value, including msoFalse,
                // counts as not visible.
                int lineVisible = (int)line.GetType().InvokeMember(
                    "Visible", BindingFlags.GetProperty, null, line, null);
                s.LineVisible = lineVisible == (int)Microsoft.Office.Core.MsoTriState.msoTrue;
                s.LineTransparency = (float)line.GetType().InvokeMember(
                    "Transparency", BindingFlags.GetProperty, null, line, null);
            }
            catch { }

            // Set even when the reads above failed, so fields may hold defaults.
            s.Captured = true;
            return s;
        }

        // ────────────────────────────────────────────────────────────────
        // 还原
        // ────────────────────────────────────────────────────────────────
        private static void RestoreLeaf(Shape leaf, LeafPoseSnap pose)
        {
            if (leaf == null || !pose.Captured) return;
            try { ShapeVisibilityService.TryApplyVisible(leaf, true); } catch { }

            // Tip spheres and line rods get their captured transparencies back, which undoes the 1
            // - factor fade on line rods. Only a tip sphere with depth of at least 0.5 also has
            // its depth and bevels rewritten.
            if (pose.IsTipSphere || pose.IsLineRod)
            {
                TrySetFillTransparency(leaf, pose.FillTransparency);
                TrySetLineTransparency(leaf, pose.LineVisible, pose.LineTransparency);
                if (!pose.IsLineRod && !pose.PreferPlanar && pose.Depth >= 0.5f)
                    ApplyDepthLength(leaf, pose, 1f);
                return;
            }

            if (pose.PreferPlanar)
            {
                try
                {
                    // The 0.5 floor matches the one ApplyPlanarLength uses while scaling.
                    leaf.Width = Math.Max(0.5f, pose.Width);
                    leaf.Height = Math.Max(0.5f, pose.Height);
                    leaf.Left = pose.Left;
                    leaf.Top = pose.Top;
                }
                catch { }
                TrySetFillTransparency(leaf, pose.FillTransparency);
                TrySetLineTransparency(leaf, pose.LineVisible, pose.LineTransparency);
                return;
            }

            // Writing at factor 1 puts back the captured depth and bevels, then the clamp helper
            // runs again.
            ApplyDepthLength(leaf, pose, 1f);
            TrySetFillTransparency(leaf, pose.FillTransparency);
            TrySetLineTransparency(leaf, pose.LineVisible, pose.LineTransparency);
        }

        // ────────────────────────────────────────────────────────────────
        // 施加伸长量（AutoShape 棒体）
        //
        // Depth 按 factor 缩放（下限 0.02 倍），BevelTop / BevelBottom 写回抓取时的原值，
        // 随后调用 TryClampThreeDBevelAndZ 钳制斜角与 Z。
        // ────────────────────────────────────────────────────────────────
        private static void ApplyDepthLength(Shape leaf, LeafPoseSnap pose, float factor)
        {
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(leaf);
                object tdObj = leaf.ThreeD;
                float f = Math.Max(0.02f, factor);

                // The factor is floored at 0.02 and the result at 0.01. With depth 40, factor 0.25
                // gives 10 and factor 0.01 gives 0.8; a captured depth of 0 gives 0.01.
                tdObj.GetType().InvokeMember("Depth", BindingFlags.SetProperty, null, tdObj, new object[] { Math.Max(0.01f, pose.Depth * f) });
                // Bevel write failures are caught on their own, so the clamp below still runs.
                try
                {
                    tdObj.GetType().InvokeMember("BevelTopDepth", BindingFlags.SetProperty, null, tdObj, new object[] { pose.BevelTop });
                    tdObj.GetType().InvokeMember("BevelBottomDepth", BindingFlags.SetProperty, null, tdObj, new object[] { pose.BevelBottom });
                }
                catch { }

                ShapeThreeDFormatHelper.TryClampThreeDBevelAndZ(leaf);
            }
            catch { }
        }

        /// <summary>
        /// The hub centre is read live on each call, so moving the hub during the animation moves
        /// the growth origin.
        /// </summary>
        private static void ApplyPlanarLength(Shape leaf, LeafPoseSnap pose, float factor, Shape hub)
        {
            try
            {
                float f = Math.Max(0.02f, factor);
                // With width 80 and factor 0.5, the new width is 40; very small factors bottom out
                // at 0.5 pt.
                float w = Math.Max(0.5f, pose.Width * f);
                float h = Math.Max(0.5f, pose.Height * f);

                // 以 Hub 中心（无 Hub 时为原中心）为中心放置缩放后的形体
                float hubCx, hubCy;
                if (hub != null)
                {
                    hubCx = hub.Left + hub.Width * 0.5f;
                    hubCy = hub.Top + hub.Height * 0.5f;
                }
                else
                {
                    hubCx = pose.Left + pose.Width * 0.5f;
                    hubCy = pose.Top + pose.Height * 0.5f;
                }

                leaf.Width = w;
                leaf.Height = h;
                // The leaf's centre moves from the hub centre towards its captured centre by the
                // same factor, so at full progress it sits at its original position. RestoreLeaf
                // puts Left and Top back afterwards.
                leaf.Left = hubCx + (pose.Left + pose.Width * 0.5f - hubCx) * f - w * 0.5f;
                // Example: hub centre x is 100, and the captured left is 180 with width 40, giving
                // a centre of 200. At f 0.5 the centre moves to 150, w is 20, so Left is 140.
                leaf.Top = hubCy + (pose.Top + pose.Height * 0.5f - hubCy) * f - h * 0.5f;
            }
            catch { }
        }

        /// <summary>
        /// Values are clamped to [0,1] before being written.
        /// </summary>
        private static void TrySetFillTransparency(Shape leaf, float transparency)
        {
            try
            {
                object fill = leaf.Fill;
                fill.GetType().InvokeMember(
                    "Transparency", BindingFlags.SetProperty, null, fill,
                    new object[] { Math.Max(0f, Math.Min(1f, transparency)) });
            }
            catch { }
        }

        private static void TrySetLineTransparency(Shape leaf, bool lineVisible, float transparency)
        {
            // A line that was not visible at capture is never written to.
            if (!lineVisible) return;
            try
            {
                object line = leaf.Line;
                line.GetType().InvokeMember(
                    "Transparency", BindingFlags.SetProperty, null, line,
                    new object[] { Math.Max(0f, Math.Min(1f, transparency)) });
            }
            catch { }
        }

        // ────────────────────────────────────────────────────────────────
        // 通用辅助
        // ────────────────────────────────────────────────────────────────
        private static List<Shape> CollectLeaves(Shape spike)
        {
            // If the collection helper throws, any leaves it had already added are kept.
            List<Shape> list = new List<Shape>();
            if (spike == null) return list;
            try { Shape3DSelectionHelper.CollectLeafShapesFromRoot(spike, list); }
            catch { }
            // When nothing is found, the spike itself is treated as the only leaf, so every call
            // has at least one shape to work on.
            if (list.Count == 0) list.Add(spike);
            return list;
        }

        private static bool TryGetCenter(Shape shape, out float cx, out float cy)
        {
            cx = 0f; cy = 0f;
            if (shape == null) return false;
            // The centre is the midpoint of the bounding box Left/Top/Width/Height.
            try { cx = shape.Left + shape.Width * 0.5f; cy = shape.Top + shape.Height * 0.5f; return true; }
            catch { return false; }
        }

        private static float Dist2ToPoint(Shape shape, float x, float y)
        {
            float cx, cy;
            // A shape whose centre cannot be read counts as sitting at the reference point,
            // distance 0.
            if (!TryGetCenter(shape, out cx, out cy)) return 0f;
            float dx = cx - x, dy = cy - y;
            return dx * dx + dy * dy;
        }

        private static string SafeName(Shape shape)
        {
            // Returns an empty string for a null shape or a failed read.
            try { return shape?.Name ?? string.Empty; } catch { return string.Empty; }
        }
    }
}
