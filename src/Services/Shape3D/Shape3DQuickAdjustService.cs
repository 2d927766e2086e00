/*
 * Applies one quick 3D-effect action to each shape in the current PowerPoint selection and returns
 * how many shapes took it. Apply collects the targets, rejects an empty selection, opens a new
 * undo entry, then runs TryApplyOne on each shape. A failure on one shape is swallowed, so the
 * other shapes are still processed. TryApplyOne makes the 3D format visible first, then either
 * hands off to the format helper or copies or swaps the bevel values through late-bound access.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 3D 功能区（图片/图形/文本）共用的立体效果写入；在现有透视/倒角能力上收拢操作语义。
    /// </summary>
    internal static class Shape3DQuickAdjustService
    {
        /// <summary>「开启透视」写入的透视角度。</summary>
        private const float ActivatePerspectiveDeg = 45f;

        internal enum Action
        {
            /// <summary>透视：写入 45°</summary>
            ActivatePerspective,
            /// <summary>将 Perspective 写为 0（关闭透视）</summary>
            ClearPerspective,
            /// <summary>清除顶部倒角</summary>
            ClearBevelTop,
            /// <summary>清除底部倒角</summary>
            ClearBevelBottom,
            /// <summary>顶部倒角 → 底部</summary>
            BevelTopToBottom,
            /// <summary>底部倒角 → 顶部</summary>
            BevelBottomToTop,
            /// <summary>顶部 / 底部倒角参数互换</summary>
            SwapBevelTopBottom,
            /// <summary>
            /// These three clearing actions each map to their own ShapeThreeDFormatHelper call in
            /// TryApplyOne.
            /// </summary>
            ClearAllThreeD,
            ClearThreeDFormat,
            ClearThreeDRotation
        }

        /// <summary>
        /// Written as the bottom bevel type in SwapBevel when the top type reads as 0.
        /// </summary>
        private const int MsoBevelNone = 1;

        /// <summary>
        /// Throws InvalidOperationException with the select-first message when nothing is
        /// collected, before the undo call, and otherwise returns the success count.
        /// </summary>
        internal static int Apply(Application app, Action action)
        {
            var targets = Shape3DSelectionHelper.CollectTargets(app);
            if (targets.Count == 0) throw new InvalidOperationException("请先选中对象。");
            // Runs once per call, before any shape is modified.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            int count = 0;
            foreach (Shape sh in targets)
            {
                // Null entries are skipped and not counted.
                if (sh == null) continue;
                // For example, with three targets where one throws, the result is 2.
                if (TryApplyOne(sh, action)) count++;
            }
            return count;
        }

        /// <summary>
        /// Returns true whenever the chosen write finishes without an exception; the Try helpers'
        /// results are ignored, so true does not mean the helper itself succeeded.
        /// </summary>
        private static bool TryApplyOne(Shape shape, Action action)
        {
            try
            {
                // Runs for every action, including the ones that only clear effects.
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // Kept dynamic so the bevel properties are resolved at run time; only the copy and
                // swap cases read it.
                dynamic td = shape.ThreeD;

                switch (action)
                {
                    case Action.ActivatePerspective:
                        ShapeThreeDFormatHelper.TryWriteThreeDPerspective(shape, ActivatePerspectiveDeg);
                        return true;
                    case Action.ClearPerspective:
                        ShapeThreeDFormatHelper.TryWriteThreeDPerspective(shape, 0f);
                        return true;
                    case Action.ClearBevelTop:
                        ShapeThreeDFormatHelper.ClearBevelOnShape(shape, top: true);
                        return true;
                    case Action.ClearBevelBottom:
                        ShapeThreeDFormatHelper.ClearBevelOnShape(shape, top: false);
                        return true;
                    case Action.BevelTopToBottom:
                        CopyBevel(td, fromTop: true);
                        return true;
                    case Action.BevelBottomToTop:
                        CopyBevel(td, fromTop: false);
                        return true;
                    case Action.SwapBevelTopBottom:
                        SwapBevel(td);
                        return true;
                    case Action.ClearAllThreeD:
                        ShapeThreeDFormatHelper.TryClearAllThreeD(shape);
                        return true;
                    case Action.ClearThreeDFormat:
                        ShapeThreeDFormatHelper.TryClearThreeDFormatKeepRotation(shape);
                        return true;
                    case Action.ClearThreeDRotation:
                        ShapeThreeDFormatHelper.TryClearThreeDRotation(shape);
                        return true;
                    // An enum value not listed here is reported as not applied.
                    default:
                        return false;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies type, depth and inset from one face onto the other; the source face keeps its
        /// values.
        /// </summary>
        private static void CopyBevel(dynamic threeD, bool fromTop)
        {
            if (fromTop)
            {
                threeD.BevelBottomType = threeD.BevelTopType;
                threeD.BevelBottomDepth = threeD.BevelTopDepth;
                threeD.BevelBottomInset = threeD.BevelTopInset;
            }
            else
            {
                threeD.BevelTopType = threeD.BevelBottomType;
                threeD.BevelTopDepth = threeD.BevelBottomDepth;
                threeD.BevelTopInset = threeD.BevelBottomInset;
            }
        }

        /// <summary>
        /// The top values are cached first because the top face is overwritten before the bottom
        /// one is written.
        /// </summary>
        private static void SwapBevel(dynamic threeD)
        {
            int tt = (int)threeD.BevelTopType;
            float td = (float)threeD.BevelTopDepth;
            float ti = (float)threeD.BevelTopInset;

            threeD.BevelTopType = threeD.BevelBottomType;
            threeD.BevelTopDepth = threeD.BevelBottomDepth;
            threeD.BevelTopInset = threeD.BevelBottomInset;

            // If the top type reads as 0, the bottom gets MsoBevelNone (1) instead; for example,
            // top 0 and bottom 3 end up as top 3 and bottom 1.
            threeD.BevelBottomType = tt == 0 ? MsoBevelNone : tt;
            threeD.BevelBottomDepth = td;
            threeD.BevelBottomInset = ti;
        }
    }
}
