/*
 * Scales the fonts inside tagged PowerPoint groups and standalone charts while a resize is in
 * progress, using state kept per shape Id across repeated sync calls. Each call compares the
 * current size with the last reference size and applies only the change since then to the fonts.
 * The first scaling step of a gesture opens one undo entry. After three unchanged calls in a row,
 * the base-size tags are rewritten, chart link auto-update is restored and the state is dropped.
 * Two healing paths rescale fonts when an undo shrinks the shape back. Pruning clears state for
 * shapes that are no longer tracked.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class GroupScaleFontSyncService
    {
        /// <summary>
        /// Group sync flow: skip calls that come too soon, read the base-size tags, try the two
        /// undo-healing paths in order, then scale fonts for the current gesture step and settle
        /// once the size holds steady.
        /// </summary>
        private static void TrySyncFontsForTaggedGroupBoundsChange(Shape group, PowerPointApp hostAppForUndo)
        {
            if (group == null) return;
            try
            {
                int gid = group.Id;
                // Calls for the same Id within 80 ms of the last accepted call return here and do
                // not count toward UnchangedTicks.
                if (ShouldSkipDuplicateSync(gid)) return;

                float bw = ParseFloatTag(GetTagValue(group, TagBaseW));
                float bh = ParseFloatTag(GetTagValue(group, TagBaseH));
                // A stored base or current size below 0.01 pt gives nothing to scale from, and it
                // would make the ratios below degenerate.
                if (bw < 0.01f || bh < 0.01f) return;

                float nw = (float)group.Width;
                float nh = (float)group.Height;
                if (nw < 0.01f || nh < 0.01f) return;

                var hostApp = ResolveHostAppForUndo(hostAppForUndo);

                // The active-gesture heal needs existing gesture state, while the shrink heal
                // needs none, so at most one of the two can apply.
                if (TryHealFontsAfterUndoDuringActiveGesture(group, gid, bw, bh, nw, nh, false))
                    return;

                if (TryHealFontsAfterUndoShrink(group, gid, bw, bh, nw, nh))
                    return;

                if (!s_gestureByShapeId.TryGetValue(gid, out var state))
                {
                    // A new gesture starts here, so any leftover undo-segment marker is dropped
                    // and the first scaling step opens a fresh undo entry.
                    s_fontSyncUndoSegmentByGroupId.Remove(gid);
                    state = new FontSyncGestureState { LastScaleRefW = bw, LastScaleRefH = bh };
                    s_gestureByShapeId[gid] = state;
                }

                // The steadiness counter compares against the last reference size, which is moved
                // forward whenever fonts are scaled, so it resets on any change larger than
                // SizeEpsilonPt.
                if (Math.Abs(nw - state.LastScaleRefW) < SizeEpsilonPt
                    && Math.Abs(nh - state.LastScaleRefH) < SizeEpsilonPt)
                    state.UnchangedTicks++;
                else
                    state.UnchangedTicks = 0;

                // The ratios are relative to the last reference, not the tag base, so fonts scale
                // step by step. Example: reference 200x100 and current 300x100 give rw 1.5, rh 1.0
                // and avg 1.25. The reference then becomes 300x100.
                float rw = nw / Math.Max(0.01f, state.LastScaleRefW);
                float rh = nh / Math.Max(0.01f, state.LastScaleRefH);
                float avg = (rw + rh) * 0.5f;

                // A change within 0.08% of 1 is ignored, so tiny size jitter does not nudge font
                // sizes or open an undo entry.
                if (!float.IsNaN(avg) && !float.IsInfinity(avg) && avg > 0f
                    && Math.Abs(avg - 1f) > 0.0008f)
                {
                    // The marker keeps every scaling step of one gesture inside a single undo
                    // entry, started before the first font change.
                    if (!s_fontSyncUndoSegmentByGroupId.ContainsKey(gid))
                    {
                        TryStartNewUndoEntryCore(hostApp);
                        s_fontSyncUndoSegmentByGroupId[gid] = 1;
                    }

                    ApplyFontScaleRecursive(group, avg);
                    state.LastScaleRefW = nw;
                    state.LastScaleRefH = nh;
                }

                // Three consecutive unchanged calls end the gesture. The current size becomes the
                // new base, so the next resize measures from it.
                if (state.UnchangedTicks >= 3)
                {
                    SetTagSafe(group, TagBaseW, nw.ToString("R", CultureInfo.InvariantCulture));
                    SetTagSafe(group, TagBaseH, nh.ToString("R", CultureInfo.InvariantCulture));
                    RestoreLinkAutoUpdateForChartsInSubtree(group);
                    ClearFontSyncGestureState(gid);
                }
            }
            catch { }
        }

        /// <summary>
        /// Chart counterpart of the group sync. It uses the chart base tags, scales fonts through
        /// TryScaleChartFontsOnShape, and restores link auto-update for this shape only.
        /// </summary>
        private static void TrySyncSingleChartFontsForBoundsChange(Shape chartShape, PowerPointApp hostAppForUndo)
        {
            if (chartShape == null) return;
            try
            {
                int gid = chartShape.Id;
                if (ShouldSkipDuplicateSync(gid)) return;

                float bw = ParseFloatTag(GetTagValue(chartShape, TagChartBaseW));
                float bh = ParseFloatTag(GetTagValue(chartShape, TagChartBaseH));
                if (bw < 0.01f || bh < 0.01f) return;

                float nw = (float)chartShape.Width;
                float nh = (float)chartShape.Height;
                if (nw < 0.01f || nh < 0.01f) return;

                var hostApp = ResolveHostAppForUndo(hostAppForUndo);

                if (TryHealFontsAfterUndoDuringActiveGesture(chartShape, gid, bw, bh, nw, nh, true))
                    return;

                if (TryHealChartFontsAfterUndoShrink(chartShape, gid, bw, bh, nw, nh))
                    return;

                if (!s_gestureByShapeId.TryGetValue(gid, out var state))
                {
                    s_fontSyncUndoSegmentByGroupId.Remove(gid);
                    state = new FontSyncGestureState { LastScaleRefW = bw, LastScaleRefH = bh };
                    s_gestureByShapeId[gid] = state;
                }

                if (Math.Abs(nw - state.LastScaleRefW) < SizeEpsilonPt
                    && Math.Abs(nh - state.LastScaleRefH) < SizeEpsilonPt)
                    state.UnchangedTicks++;
                else
                    state.UnchangedTicks = 0;

                float rw = nw / Math.Max(0.01f, state.LastScaleRefW);
                float rh = nh / Math.Max(0.01f, state.LastScaleRefH);
                float avg = (rw + rh) * 0.5f;

                if (!float.IsNaN(avg) && !float.IsInfinity(avg) && avg > 0f
                    && Math.Abs(avg - 1f) > 0.0008f)
                {
                    if (!s_fontSyncUndoSegmentByGroupId.ContainsKey(gid))
                    {
                        TryStartNewUndoEntryCore(hostApp);
                        s_fontSyncUndoSegmentByGroupId[gid] = 1;
                    }

                    TryScaleChartFontsOnShape(chartShape, avg);
                    state.LastScaleRefW = nw;
                    state.LastScaleRefH = nh;
                }

                if (state.UnchangedTicks >= 3)
                {
                    SetTagSafe(chartShape, TagChartBaseW, nw.ToString("R", CultureInfo.InvariantCulture));
                    SetTagSafe(chartShape, TagChartBaseH, nh.ToString("R", CultureInfo.InvariantCulture));
                    RestoreLinkAutoUpdateIfTracked(chartShape);
                    ClearFontSyncGestureState(gid);
                }
            }
            catch { }
        }

        private static PowerPointApp ResolveHostAppForUndo(PowerPointApp preferredHost)
        {
            return preferredHost ?? s_hostApplication;
        }

        /// <summary>
        /// Environment.TickCount is in milliseconds. A skipped call does not update the stored
        /// tick, so the 80 ms window is measured from the last accepted call.
        /// </summary>
        private static bool ShouldSkipDuplicateSync(int shapeId)
        {
            int tick = Environment.TickCount;
            if (s_lastSyncTickByShapeId.TryGetValue(shapeId, out int prev) && tick - prev < 80)
                return true;
            s_lastSyncTickByShapeId[shapeId] = tick;
            return false;
        }

        /// <summary>
        /// Removes the shape from all three shared dictionaries, so the next sync call starts a new
        /// gesture from the tag base size.
        /// </summary>
        private static void ClearFontSyncGestureState(int shapeId)
        {
            s_gestureByShapeId.Remove(shapeId);
            s_fontSyncUndoSegmentByGroupId.Remove(shapeId);
            s_lastSyncTickByShapeId.Remove(shapeId);
        }

        private static void ClearAllFontSyncGestureState()
        {
            s_fontSyncUndoSegmentByGroupId.Clear();
            s_gestureByShapeId.Clear();
            s_lastSyncTickByShapeId.Clear();
        }

        /// <summary>
        /// Fires when a gesture is active and the size has jumped back to the tagged base, but the
        /// last reference differs from it. Example: base 200x100, reference 300x150 and current
        /// 200x100 give avg about 0.667. Fonts are scaled down by that factor and the gesture ends.
        /// </summary>
        private static bool TryHealFontsAfterUndoDuringActiveGesture(Shape rootShape, int shapeId, float tagBaseW, float tagBaseH, float curW, float curH, bool isChart)
        {
            if (rootShape == null || !s_gestureByShapeId.TryGetValue(shapeId, out var state))
                return false;
            if (Math.Abs(curW - tagBaseW) > SizeEpsilonPt || Math.Abs(curH - tagBaseH) > SizeEpsilonPt)
                return false;
            if (Math.Abs(state.LastScaleRefW - curW) <= SizeEpsilonPt && Math.Abs(state.LastScaleRefH - curH) <= SizeEpsilonPt)
                return false;

            float avg = (curW / Math.Max(0.01f, state.LastScaleRefW) + curH / Math.Max(0.01f, state.LastScaleRefH)) * 0.5f;
            // Only shrinking factors between 0.01 and 0.999 are healed. A jump that grows the
            // shape falls through to the normal gesture path.
            if (float.IsNaN(avg) || float.IsInfinity(avg) || avg <= 0.01f || avg >= 0.999f)
                return false;

            if (isChart)
            {
                TryScaleChartFontsOnShape(rootShape, avg);
                SetTagSafe(rootShape, TagChartBaseW, curW.ToString("R", CultureInfo.InvariantCulture));
                SetTagSafe(rootShape, TagChartBaseH, curH.ToString("R", CultureInfo.InvariantCulture));
                RestoreLinkAutoUpdateIfTracked(rootShape);
            }
            else
            {
                ApplyFontScaleRecursive(rootShape, avg);
                SetTagSafe(rootShape, TagBaseW, curW.ToString("R", CultureInfo.InvariantCulture));
                SetTagSafe(rootShape, TagBaseH, curH.ToString("R", CultureInfo.InvariantCulture));
                RestoreLinkAutoUpdateForChartsInSubtree(rootShape);
            }
            ClearFontSyncGestureState(shapeId);
            return true;
        }

        /// <summary>
        /// With no gesture recorded, both dimensions must lie below the base times
        /// UndoShrinkDetectRatio. The factor is then measured against the tag base. For example,
        /// base 300x150 and current 200x100 give 0.667 when both are under that threshold.
        /// </summary>
        private static bool TryHealFontsAfterUndoShrink(Shape group, int shapeId, float tagBaseW, float tagBaseH, float curW, float curH)
        {
            if (s_gestureByShapeId.ContainsKey(shapeId) || curW >= tagBaseW * UndoShrinkDetectRatio || curH >= tagBaseH * UndoShrinkDetectRatio)
                return false;

            float avg = (curW / tagBaseW + curH / tagBaseH) * 0.5f;
            if (float.IsNaN(avg) || float.IsInfinity(avg) || avg <= 0.01f || avg >= 0.999f)
                return false;

            ApplyFontScaleRecursive(group, avg);
            SetTagSafe(group, TagBaseW, curW.ToString("R", CultureInfo.InvariantCulture));
            SetTagSafe(group, TagBaseH, curH.ToString("R", CultureInfo.InvariantCulture));
            RestoreLinkAutoUpdateForChartsInSubtree(group);
            ClearFontSyncGestureState(shapeId);
            return true;
        }

        /// <summary>
        /// Chart version of the shrink heal. It uses the chart tags and restores link auto-update
        /// on this one shape.
        /// </summary>
        private static bool TryHealChartFontsAfterUndoShrink(Shape chartShape, int shapeId, float tagBaseW, float tagBaseH, float curW, float curH)
        {
            if (s_gestureByShapeId.ContainsKey(shapeId) || curW >= tagBaseW * UndoShrinkDetectRatio || curH >= tagBaseH * UndoShrinkDetectRatio)
                return false;

            float avg = (curW / tagBaseW + curH / tagBaseH) * 0.5f;
            if (float.IsNaN(avg) || float.IsInfinity(avg) || avg <= 0.01f || avg >= 0.999f)
                return false;

            TryScaleChartFontsOnShape(chartShape, avg);
            SetTagSafe(chartShape, TagChartBaseW, curW.ToString("R", CultureInfo.InvariantCulture));
            SetTagSafe(chartShape, TagChartBaseH, curH.ToString("R", CultureInfo.InvariantCulture));
            RestoreLinkAutoUpdateIfTracked(chartShape);
            ClearFontSyncGestureState(shapeId);
            return true;
        }

        /// <summary>
        /// With no tracked Ids left, every suspended chart link auto-update on the slide is
        /// restored and all state is wiped. Otherwise only stale Ids are cleared.
        /// </summary>
        private static void PruneFontSyncUndoSegmentState(HashSet<int> activeTrackedShapeIds, Slide slide)
        {
            if (activeTrackedShapeIds == null || activeTrackedShapeIds.Count == 0)
            {
                TryRestoreAllSuspendedChartLinkAutoUpdatesFromSlide(slide);
                ClearAllFontSyncGestureState();
                return;
            }

            // Stale Ids are collected first because ClearFontSyncGestureState removes entries from
            // the dictionaries being enumerated, and changing a Dictionary during enumeration
            // throws.
            var stale = new List<int>();
            foreach (int k in s_fontSyncUndoSegmentByGroupId.Keys)
            {
                if (!activeTrackedShapeIds.Contains(k))
                    stale.Add(k);
            }

            foreach (int k in s_gestureByShapeId.Keys)
            {
                if (!activeTrackedShapeIds.Contains(k))
                    stale.Add(k);
            }

            // Distinct is needed because an Id can be stale in both dictionaries.
            foreach (var k in stale.Distinct())
            {
                ClearFontSyncGestureState(k);
                if (slide == null) continue;
                Shape shp = ShapePictureHelper.FindShapeById(slide, k);
                if (shp != null)
                {
                    try
                    {
                        if (shp.Type == MsoShapeType.msoGroup)
                            RestoreLinkAutoUpdateForChartsInSubtree(shp);
                        else
                            RestoreLinkAutoUpdateIfTracked(shp);
                    }
                    catch { }
                    continue;
                }

                // When the shape is not on this slide but a link restore record still exists, the
                // restore is tried across the parent presentation.
                if (s_chartLinkAutoUpdateRestoreByShapeId.ContainsKey(k))
                {
                    try
                    {
                        var pres = slide.Parent as Presentation;
                        if (pres != null)
                            TryRestoreLinkAutoUpdateForShapeIdOnPresentation(pres, k);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Tries the early-bound StartNewUndoEntry first, then a reflection call, then a dynamic
        /// call. Every failure is swallowed, so font scaling goes on even without an undo boundary.
        /// </summary>
        private static void TryStartNewUndoEntryCore(PowerPointApp preferredHost)
        {
            PowerPointApp hostApp = preferredHost ?? s_hostApplication;
            if (hostApp == null)
                return;

            try
            {
                hostApp.StartNewUndoEntry();
                return;
            }
            catch (System.Runtime.InteropServices.COMException) { }
            catch (System.Reflection.TargetInvocationException) { }
            catch (System.MemberAccessException) { }

            try
            {
                ((object)hostApp).GetType().InvokeMember(
                    name: "StartNewUndoEntry",
                    invokeAttr: BindingFlags.InvokeMethod,
                    binder: null,
                    target: hostApp,
                    args: null);
            }
            catch
            {
                try
                {
                    dynamic hd = hostApp;
                    hd.StartNewUndoEntry();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns the shape itself if it is a tagged group, otherwise the nearest tagged ancestor
        /// group found by walking ParentGroup upward, or null if there is none.
        /// </summary>
        private static Shape ResolveTaggedScaleGroup(Shape shp)
        {
            if (shp == null) return null;
            if (IsTaggedFontSyncGroup(shp)) return shp;
            var g = TryGetParentGroup(shp);
            while (g != null)
            {
                if (IsTaggedFontSyncGroup(g)) return g;
                g = TryGetParentGroup(g);
            }
            return null;
        }

        /// <summary>
        /// A standalone chart must have no parent group, carry the chart flag "1" and report
        /// HasChart as msoTrue. Any exception while reading HasChart counts as false.
        /// </summary>
        private static bool IsTaggedStandaloneChartFontSync(Shape shp)
        {
            if (shp == null) return false;
            if (TryGetParentGroup(shp) != null) return false;
            if (!string.Equals(GetTagValue(shp, TagChartFlag), "1", StringComparison.Ordinal))
                return false;
            try
            {
                return shp.HasChart == Microsoft.Office.Core.MsoTriState.msoTrue;
            }
            catch { return false; }
        }

        private static Shape ResolveTaggedStandaloneChart(Shape shp)
        {
            if (!IsTaggedStandaloneChartFontSync(shp)) return null;
            return shp;
        }

        internal static bool IsFontSyncGroup(Shape shp)
        {
            return IsTaggedFontSyncGroup(shp);
        }

        /// <summary>
        /// The catch also covers a null shape, because the Type access throws and the method
        /// returns false.
        /// </summary>
        private static bool IsTaggedFontSyncGroup(Shape shp)
        {
            try
            {
                if (shp.Type != MsoShapeType.msoGroup) return false;
                return string.Equals(GetTagValue(shp, TagFlag), "1", StringComparison.Ordinal);
            }
            catch { return false; }
        }

        /// <summary>
        /// Any failure reading ParentGroup yields null, which ends the upward walk in
        /// ResolveTaggedScaleGroup.
        /// </summary>
        private static Shape TryGetParentGroup(Shape shp)
        {
            if (shp == null) return null;
            try
            {
                return shp.ParentGroup as Shape;
            }
            catch { return null; }
        }
    }
}
