/*
 * Keeps the font sizes inside marked PowerPoint groups and standalone charts in proportion to
 * their size when they are scaled. Marking a shape writes a flag tag and its baseline width and
 * height as shape tags. Later size changes are handed to the sync routines, either directly
 * through HandleAfterShapeSizeChange or by Poll, which scans the current selection. Both use the
 * application bound by BindHostApplication. Cross-call state lives in static collections that
 * unbinding clears, after it restores any suspended chart link auto-updates on the active slide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 组合按比例缩放时，将内部可编辑文本的字号与组内尺寸同比例调整。
    /// </summary>
    internal static partial class GroupScaleFontSyncService
    {
        /// <summary>
        /// Enum values are held as ints so that COM properties such as Type and HasChart can be
        /// compared after a plain int cast.
        /// </summary>
        private const int MsoGroupType = (int)MsoShapeType.msoGroup;
        private const int MsoTrue = (int)MsoTriState.msoTrue;
        private const int MsoFalse = (int)MsoTriState.msoFalse;
        private const int MsoAutoSizeNone = (int)PpAutoSize.ppAutoSizeNone;
        private const int XlAxisCategory = (int)global::Microsoft.Office.Interop.PowerPoint.XlAxisType.xlCategory;
        private const int XlAxisValue = (int)global::Microsoft.Office.Interop.PowerPoint.XlAxisType.xlValue;
        private const int XlAxisSeries = (int)global::Microsoft.Office.Interop.PowerPoint.XlAxisType.xlSeriesAxis;
        private const int XlAxisGroupPrimary = (int)global::Microsoft.Office.Interop.PowerPoint.XlAxisGroup.xlPrimary;
        private const int XlAxisGroupSecondary = (int)global::Microsoft.Office.Interop.PowerPoint.XlAxisGroup.xlSecondary;

        /// <summary>
        /// The group and chart tag sets are separate, so one shape can carry a group marking and
        /// its members a chart marking; MarkGroupForFontSync removes the latter.
        /// </summary>
        private const string TagFlag = "EVNERIA_GROUPSCALE_FONT";
        private const string TagBaseW = "EVNERIA_GROUPSCALE_BASE_W";
        private const string TagBaseH = "EVNERIA_GROUPSCALE_BASE_H";
        private const string TagChartFlag = "EVNERIA_CHARTSCALE_FONT";
        private const string TagChartBaseW = "EVNERIA_CHARTSCALE_BASE_W";
        private const string TagChartBaseH = "EVNERIA_CHARTSCALE_BASE_H";

        /// <summary>
        /// 插件所挂接的 PowerPoint Application 实例（由 <see cref="BindHostApplication"/> 绑定）。
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Application s_hostApplication;

        /// <summary>
        /// The loop runs from Count down to 1 because deleting a tag shifts the indexes of later
        /// tags, and a forward loop would skip entries. Names match case-insensitively, and a
        /// failure at one index only skips that tag.
        /// </summary>
        private static void DeleteTagSafe(Shape shape, string tagName)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(tagName)) return;
            for (int i = shape.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), tagName, StringComparison.OrdinalIgnoreCase))
                        shape.Tags.Delete(shape.Tags.Name(i));
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Groups are walked recursively through GroupItems via dynamic, and only non-group shapes
        /// lose their chart tags. An exception anywhere silently ends the rest of the walk.
        /// </summary>
        private static void StripChartScaleTagsFromSubtree(Shape shp)
        {
            if (shp == null) return;
            try
            {
                if ((int)shp.Type == MsoGroupType)
                {
                    dynamic gItems = shp.GroupItems;
                    int n = (int)gItems.Count;
                    for (int i = 1; i <= n; i++)
                        StripChartScaleTagsFromSubtree(gItems[i]);
                    return;
                }
                DeleteTagSafe(shp, TagChartFlag);
                DeleteTagSafe(shp, TagChartBaseW);
                DeleteTagSafe(shp, TagChartBaseH);
            }
            catch
            {
                // ignore
            }
        }

        private const int GestureStableTicksRequired = 3;
        private const float SizeEpsilonPt = 0.25f;
        private const float UndoShrinkDetectRatio = 0.998f;

        /// <summary>将 <paramref name="group"/> 登记为「同缩放时要同步文字」的对象（由工具盘“组_中”调用）。</summary>
        internal static void MarkGroupForFontSync(Shape group)
        {
            // A non-group shape is ignored without error, unlike chart marking, which throws.
            if (group == null) return;
            try
            {
                if ((int)group.Type != MsoGroupType) return;
                // Marking again overwrites the baseline with the current size, so later scaling is
                // measured from this moment.
                SetTagSafe(group, TagFlag, "1");
                float w = (float)group.Width;
                float h = (float)group.Height;
                // The "R" format with the invariant culture makes the stored size round-trip
                // exactly and parse the same under any locale decimal separator.
                SetTagSafe(group, TagBaseW, w.ToString("R", CultureInfo.InvariantCulture));
                SetTagSafe(group, TagBaseH, h.ToString("R", CultureInfo.InvariantCulture));
                // Chart tags are stripped after the group tags are set, so members of a marked
                // group are left only with the group marking.
                StripChartScaleTagsFromSubtree(group);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 将<b>独立图表</b>标记为「图文同缩」同步对象。
        /// 图表须在幻灯片上独立选中（不在组合中）。
        /// </summary>
        internal static void MarkSingleChartForFontSync(Shape chartShape)
        {
            if (chartShape == null)
                throw new ArgumentNullException("chartShape");
            // A chart that is inside a group is rejected before any tag is written.
            if (TryGetParentGroup(chartShape) != null)
                throw new InvalidOperationException("请先取消组合，在幻灯片上单独选中图表后再执行「图文同缩」。");
            try
            {
                // This check sits inside the try block, but its InvalidOperationException passes
                // through the first catch unchanged. Other COM failures, such as reading HasChart,
                // are wrapped with a message instead.
                if ((int)chartShape.HasChart != MsoTrue)
                    throw new InvalidOperationException("当前选中不是可编辑图表。");
                SetTagSafe(chartShape, TagChartFlag, "1");
                float w = (float)chartShape.Width;
                float h = (float)chartShape.Height;
                SetTagSafe(chartShape, TagChartBaseW, w.ToString("R", CultureInfo.InvariantCulture));
                SetTagSafe(chartShape, TagChartBaseH, h.ToString("R", CultureInfo.InvariantCulture));
            }
            catch (InvalidOperationException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法标记图表：" + ex.Message, ex);
            }
        }

        /// <summary>
        /// 绑定插件所挂接的 <see cref="Microsoft.Office.Interop.PowerPoint.Application"/> COM 实例。
        /// <b>传入 <c>null</c></b> 表示解除绑定：恢复当前幻灯片上已暂停的图表链接自动更新，并清空内存状态。
        /// </summary>
        internal static void BindHostApplication(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
            {
                try
                {
                    // This reads the slide from the application bound previously. If there is no
                    // active slide view, the restore is skipped but the state below is still
                    // cleared.
                    var slide = s_hostApplication?.ActiveWindow?.View?.Slide as Slide;
                    if (slide != null)
                        TryRestoreAllSuspendedChartLinkAutoUpdatesFromSlide(slide);
                }
                catch
                {
                    // ignore
                }

                s_chartLinkAutoUpdateRestoreByShapeId.Clear();
                s_fontSyncUndoSegmentByGroupId.Clear();
                s_gestureByShapeId.Clear();
                s_lastSyncTickByShapeId.Clear();
                s_hostApplication = null;
                return;
            }

            // Binding a new application leaves existing state untouched; only a null argument
            // clears it.
            s_hostApplication = app;
        }

        /// <summary>
        /// 在执行插件操作前开启新的撤销条目。
        /// </summary>
        internal static void TryStartNewUndoEntryBeforeRibbonOperation(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            TryStartNewUndoEntryCore(app);
        }

        /// <summary>形状尺寸变化后，立即对已标记的组合或独立图表执行字号同步。</summary>
        internal static void HandleAfterShapeSizeChange(Shape shp)
        {
            if (shp == null) return;
            try
            {
                // Group resolution wins: when a shape resolves to a tagged group, chart sync is
                // not tried for it.
                var grp = ResolveTaggedScaleGroup(shp);
                if (grp != null)
                {
                    TrySyncFontsForTaggedGroupBoundsChange(grp, s_hostApplication);
                    return;
                }
                var cht = ResolveTaggedStandaloneChart(shp);
                TrySyncSingleChartFontsForBoundsChange(cht, s_hostApplication);
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Intended to be called repeatedly. It leaves early, clearing gesture state and restoring
        /// suspended link updates, whenever the selection is missing or holds no shapes. Otherwise
        /// it syncs each tagged group and then each tagged standalone chart reachable from the
        /// selection.
        /// </summary>
        internal static void Poll(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var slide = app?.ActiveWindow?.View?.Slide as Slide;
            if (slide == null) return;
            Selection sel = null;
            // If reading the selection throws, the method returns without touching any state,
            // unlike the null or non-shape cases.
            try { sel = app.ActiveWindow.Selection; } catch { return; }
            if (sel == null) { TryRestoreAllSuspendedChartLinkAutoUpdatesFromSlide(slide); ClearAllFontSyncGestureState(); return; }

            if (sel.Type != PpSelectionType.ppSelectionShapes
                || sel.ShapeRange.Count < 1)
            {
                TryRestoreAllSuspendedChartLinkAutoUpdatesFromSlide(slide);
                ClearAllFontSyncGestureState();
                return;
            }

            try
            {
                int cnt = sel.ShapeRange.Count;
                // Collects the ids of tagged groups and charts behind the selected shapes. One
                // selected shape can contribute both a group id and a chart id.
                var taggedPresent = new HashSet<int>();
                for (int i = 1; i <= cnt; i++)
                {
                    var shQ = sel.ShapeRange[i];
                    var gP = ResolveTaggedScaleGroup(shQ);
                    if (gP != null) taggedPresent.Add(gP.Id);
                    var csP = ResolveTaggedStandaloneChart(shQ);
                    if (csP != null) taggedPresent.Add(csP.Id);
                }

                // Pruning runs before any sync, using only the ids still selected, so undo-segment
                // state for deselected targets is dropped first.
                PruneFontSyncUndoSegmentState(taggedPresent, slide);

                // Several selected members can resolve to the same tagged group; the id set makes
                // each group sync only once per poll.
                var doneGroups = new HashSet<int>();
                for (int i = 1; i <= cnt; i++)
                {
                    var target = sel.ShapeRange[i];
                    Shape grp = ResolveTaggedScaleGroup(target);
                    if (grp == null) continue;
                    int id = grp.Id;
                    if (!doneGroups.Add(id)) continue;
                    TrySyncFontsForTaggedGroupBoundsChange(grp, app);
                }

                // Charts get a separate pass after all groups, with their own de-duplication by
                // shape id.
                var doneCharts = new HashSet<int>();
                for (int i = 1; i <= cnt; i++)
                {
                    var shC = sel.ShapeRange[i];
                    var chST = ResolveTaggedStandaloneChart(shC);
                    if (chST == null) continue;
                    int idC = chST.Id;
                    if (!doneCharts.Add(idC)) continue;
                    TrySyncSingleChartFontsForBoundsChange(chST, app);
                }
            }
            catch
            {
                // ignore
            }
        }
    }
}
