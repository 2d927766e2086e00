/*
 * Selects shapes on the active PowerPoint slide, either those whose attributes match one or more
 * reference shapes or a random subset, and returns how many shapes the window selection then
 * holds. Matching resolves references from explicit ids or the current selection and reads each
 * into a ShapeAttributeSnapshot. It then scans the slide's top-level shapes, filtered by
 * ShouldConsiderCandidate, and keeps those where every checked criterion is met by at least one
 * reference. ApplySelection turns the result into a window selection through a cascade of
 * strategies: a single Select, GroupItems.Range by index or name, slide Shapes.Range by index or
 * name, or adding shapes one by one. Grouped children and top-level shapes need different COM
 * calls, which is why the cascade exists. The count is read back from the window selection, not
 * from the list that was passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EVNERIA.Services.Shape3D;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PowerPointSlide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services
{
    /// <summary>当前页智能选择（按属性匹配）。</summary>
    internal static class SmartSelectionService
    {
        /// <summary>
        /// Office tri-state values as returned by properties such as Fill.Visible and HasTextFrame;
        /// true is -1, not 1, so visibility tests compare against this constant.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        /// <summary>
        /// Passed as the Replace argument of Shape.Select so that the shape is added to the
        /// existing selection instead of replacing it.
        /// </summary>
        private const int MsoTriStateFalse = 0;
        /// <summary>
        /// Shape.Type value for an AutoShape; only shapes of this type have their AutoShapeType
        /// read, and all others store 0.
        /// </summary>
        private const int MsoAutoShape = 1;

        // 与 Shape 属性接口中的 MsoFillType 常量值一致。
        private const int MsoFillSolid = 1;
        /// <summary>
        /// Gradient fill type; ReadSnapshot reads gradient endpoint colours only when a visible
        /// fill has this type.
        /// </summary>
        private const int MsoFillGradient = 3;

        /// <summary>
        /// Point tolerance for width, height, line weight and bottom height. For example, 100.0 and
        /// 100.5 differ by 0.5, which is within 0.51 and matches, while 100.0 and 100.6 do not
        /// match.
        /// </summary>
        private const double SizeTolerancePt = 0.51;
        /// <summary>
        /// Tolerance for fill and line transparency, which are fractions from 0 to 1; 0.50 and 0.51
        /// match, while 0.50 and 0.55 do not.
        /// </summary>
        private const double TransparencyTolerance = 0.02;
        /// <summary>
        /// Tolerance in points for 3D extrusion depth, used only when both shapes have visible 3D.
        /// </summary>
        private const double DepthTolerancePt = 0.51;

        /// <summary>
        /// 在当前页按属性选中；参考来自 referenceShapeIds，若为空则使用当前选区。
        /// 选区可含多个参考，候选与任一参考一致即可。
        /// </summary>
        public static int SelectMatchingOnCurrentSlide(PowerPointApp app, SmartSelectionCriterion criteria,
            IReadOnlyList<int> referenceShapeIds = null)
        {
            // Needs an active window whose view exposes a slide; each link of the null-conditional
            // chain may be null, and any of them leads to this error.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并进入幻灯片编辑视图。");
            }

            // With no flag set, MatchesAllCriteria would accept every considered candidate, so an
            // empty criterion set is rejected up front.
            if (criteria == SmartSelectionCriterion.None)
            {
                throw new InvalidOperationException("请至少勾选一个属性。");
            }

            var slide = (PowerPointSlide)app.ActiveWindow.View.Slide;
            // Explicit ids take priority. Ids that are not found on the slide are dropped
            // silently, and if none resolve, the current selection is used instead.
            var referenceShapes = ResolveReferenceShapes(slide, referenceShapeIds);
            if (referenceShapes.Count == 0)
            {
                referenceShapes = ShapePictureHelper.CollectSelectedShapes(app);
            }

            // The selection helper's result is checked for null as well as empty before it is
            // used.
            if (referenceShapes == null || referenceShapes.Count == 0)
            {
                throw new InvalidOperationException("请先在幻灯片上选中一个或多个形状作为参考。");
            }

            // A reference whose Type cannot be read yields a null snapshot and is dropped; the
            // call fails only when every reference is dropped.
            var referenceSnapshots = referenceShapes
                .Select(ReadSnapshot)
                .Where(s => s != null)
                .ToList();
            if (referenceSnapshots.Count == 0)
            {
                throw new InvalidOperationException("无法读取当前选区形状的属性。");
            }

            var matches = new List<PowerPointShape>();
            // slide.Shapes holds only top-level shapes in 1-based order, so members of groups are
            // never candidates on this path.
            for (var index = 1; index <= slide.Shapes.Count; index++)
            {
                PowerPointShape candidate;
                try
                {
                    // A shape whose COM access throws is skipped, so one bad shape does not abort
                    // the scan.
                    candidate = slide.Shapes[index];
                }
                catch
                {
                    continue;
                }

                // This cheap kind filter runs before the full snapshot read, so shapes of an
                // unrelated kind are never read in full.
                if (!ShouldConsiderCandidate(candidate, referenceShapes))
                {
                    continue;
                }

                var snapshot = ReadSnapshot(candidate);
                // Each criterion may be satisfied by a different reference. With reference A (red
                // fill, 2 pt line) and reference B (blue fill, 1 pt line), a red candidate with a
                // 1 pt line passes SolidFill through A and LineWeight through B.
                if (snapshot != null && MatchesAllCriteria(criteria, referenceSnapshots, snapshot))
                {
                    matches.Add(candidate);
                }
            }

            if (matches.Count == 0)
            {
                // With no matches, the selection is left untouched and 0 is returned.
                return 0;
            }

            ApplySelection(app, slide, matches);
            // The count comes from the window, so it can be lower than matches.Count when a
            // selection strategy fails quietly or covers only part of the list.
            return CountSelectionShapeRange(app);
        }

        /// <summary>在当前页随机选中指定数量的形状。</summary>
        public static int SelectRandomOnCurrentSlide(PowerPointApp app, int count)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并进入幻灯片编辑视图。");
            }

            var slide = (PowerPointSlide)app.ActiveWindow.View.Slide;
            // When shapes are already selected, the random pick is drawn from that selection.
            // Otherwise it is drawn from every selectable shape on the slide.
            var references = ShapePictureHelper.CollectSelectedShapes(app);
            List<PowerPointShape> candidates;
            if (references == null || references.Count == 0)
            {
                candidates = new List<PowerPointShape>();
                for (var index = 1; index <= slide.Shapes.Count; index++)
                {
                    PowerPointShape shape;
                    try
                    {
                        shape = slide.Shapes[index];
                    }
                    catch
                    {
                        continue;
                    }

                    // Captions and layout frames are excluded only in the whole-slide case;
                    // selected shapes are used as they are.
                    if (shape != null && IsSelectableSlideShape(shape))
                    {
                        candidates.Add(shape);
                    }
                }
            }
            else
            {
                candidates = references;
            }

            if (candidates.Count == 0)
            {
                return 0;
            }

            // Clamps the request to between 1 and the candidate count. With 5 candidates, a count
            // of 8 becomes 5, and a count of 0 or a negative count becomes 1.
            count = Math.Max(1, Math.Min(count, candidates.Count));
            var rng = new Random();
            // Shuffles by sorting on a random key for each element and then takes the first count
            // items.
            var chosen = candidates.OrderBy(_ => rng.Next()).Take(count).ToList();
            ApplySelection(app, slide, chosen);
            return CountSelectionShapeRange(app);
        }

        /// <summary>可参与智能 / 随机选择的幻灯片形状：排除插件字幕与子图排版框等辅助对象。</summary>
        private static bool IsSelectableSlideShape(PowerPointShape candidate)
        {
            if (candidate == null)
            {
                return false;
            }

            // A shape is selectable unless either helper flags it as a plugin caption or a journal
            // layout frame.
            return !ShapePictureHelper.IsPluginTaggedCaption(candidate)
                && !ShapePictureHelper.IsJournalLayoutFrame(candidate);
        }

        /// <summary>
        /// Maps ids to shapes in id order through FindShapeById, dropping ids that are not found.
        /// It returns an empty list, never null, when the slide or the ids are missing.
        /// </summary>
        private static List<PowerPointShape> ResolveReferenceShapes(PowerPointSlide slide,
            IReadOnlyList<int> referenceShapeIds)
        {
            var refs = new List<PowerPointShape>();
            if (slide == null || referenceShapeIds == null || referenceShapeIds.Count == 0)
            {
                return refs;
            }

            foreach (var shapeId in referenceShapeIds)
            {
                var shape = ShapePictureHelper.FindShapeById(slide, shapeId);
                if (shape != null)
                {
                    refs.Add(shape);
                }
            }

            return refs;
        }

        /// <summary>将候选形状设为窗口选区（取消组合后的形状一般为混选）；activateHost 为 false 时不抢回 PowerPoint 前台。</summary>
        internal static void ApplySelectionToShapes(PowerPointApp app, IReadOnlyList<PowerPointShape> shapes,
            bool activateHost = true)
        {
            // Unlike the public select methods, this entry point throws no error and simply
            // returns when there is no slide or no shape.
            var slide = app?.ActiveWindow?.View?.Slide as PowerPointSlide;
            if (slide == null || shapes == null || shapes.Count == 0)
            {
                return;
            }

            ApplySelection(app, slide, shapes, activateHost);
        }

        /// <summary>
        /// Exposes the window-selection count to callers outside this class.
        /// </summary>
        internal static int CountCurrentSelectionShapes(PowerPointApp app)
        {
            return CountSelectionShapeRange(app);
        }

        /// <summary>
        /// Shared selection cascade. One shape gets a plain Select. Several shapes first try the
        /// group-based paths, then a top-level Range, then adding shapes one by one up to 40, then
        /// the group path once more; it throws only when more than 40 shapes could not be selected.
        /// </summary>
        private static void ApplySelection(PowerPointApp app, PowerPointSlide slide, IReadOnlyList<PowerPointShape> shapes,
            bool activateHost = true)
        {
            if (shapes == null || shapes.Count == 0)
            {
                return;
            }

            // When activateHost is true, the PowerPoint window is activated before selecting and
            // again after each path that finishes.
            if (activateHost)
            {
                ActivatePowerPointWindow(app);
            }

            if (shapes.Count == 1)
            {
                try
                {
                    // A plain Select replaces the current selection; a failure is swallowed,
                    // leaving whatever selection existed before.
                    shapes[0].Select();
                }
                catch
                {
                }

                if (activateHost)
                {
                    ActivatePowerPointWindow(app);
                }

                return;
            }

            if (shapes.Count >= 2)
            {
                // Group members are absent from slide.Shapes, so the group-based paths are tried
                // before any top-level Range.
                if (TrySelectGroupedChildrenViaGroupItemsRange(app, shapes))
                {
                    if (activateHost)
                    {
                        ActivatePowerPointWindow(app);
                    }

                    return;
                }

                // Reached when the bucketed group path fails; it requires every shape to share the
                // first shape's parent group.
                if (TrySelectShapesSharingParentGroup(shapes))
                {
                    if (activateHost)
                    {
                        ActivatePowerPointWindow(app);
                    }

                    return;
                }
            }

            var topLevelRangeOk = false;
            // A top-level Range is attempted only when every shape is found among slide.Shapes by
            // Id.
            if (CanSelectByTopLevelRange(slide, shapes))
            {
                topLevelRangeOk = TrySelectShapesByRange(slide, shapes);
            }

            // 混选（如取消组合后的子形状）优先增量选择，避免 Range 丢掉部分对象。
            if (!topLevelRangeOk && shapes.Count <= 40)
            {
                // Adding shapes one at a time costs a COM call per shape, so it is capped at 40.
                topLevelRangeOk = TrySelectShapesIncremental(shapes);
            }

            if (!topLevelRangeOk && shapes.Count >= 2)
            {
                // A last attempt through group items after the top-level and incremental paths
                // have failed.
                topLevelRangeOk = TrySelectGroupedChildrenViaGroupItemsRange(app, shapes);
            }

            if (!topLevelRangeOk && shapes.Count > 40)
            {
                // For 40 shapes or fewer, a failure passes silently and the caller sees the
                // shortfall in the returned count; only larger sets raise this error.
                throw new InvalidOperationException(
                    "无法批量选中当前结果（数量过大）。请确认对象在同一组合内，或先取消组合后再试。");
            }

            if (activateHost)
            {
                ActivatePowerPointWindow(app);
            }
        }

        /// <summary>
        /// 组合内子形状：先按 GroupItems 索引一次性 Range 多选；失败再按名称；仍失败再逐个叠加。
        /// </summary>
        private static bool TrySelectGroupedChildrenViaGroupItemsRange(PowerPointApp app,
            IReadOnlyList<PowerPointShape> shapes)
        {
            if (shapes == null || shapes.Count == 0)
            {
                return false;
            }

            // Buckets shapes by parent group Id. A shape with no parent group, or one whose
            // ParentGroup read throws, goes into no bucket.
            var byParentGroup = new Dictionary<int, List<PowerPointShape>>();
            foreach (var shape in shapes)
            {
                PowerPointShape parentGroup = null;
                try
                {
                    parentGroup = shape.ParentGroup;
                }
                catch
                {
                }

                if (parentGroup == null)
                {
                    continue;
                }

                var groupId = parentGroup.Id;
                if (!byParentGroup.TryGetValue(groupId, out var bucket))
                {
                    bucket = new List<PowerPointShape>();
                    byParentGroup[groupId] = bucket;
                }

                bucket.Add(shape);
            }

            if (byParentGroup.Count == 0)
            {
                return false;
            }

            // covered counts only the shapes that have a parent group, so any shortfall means at
            // least one shape sits at the top level.
            var covered = 0;
            foreach (var bucket in byParentGroup.Values)
            {
                covered += bucket.Count;
            }

            if (covered < shapes.Count)
            {
                // 部分对象不在任何组合内：无法单靠组合内 Range 覆盖，交由上层其它分支。
                return false;
            }

            // Each group selection replaces the previous one, so shapes spread over several
            // parent groups are left to the caller's other paths.
            if (byParentGroup.Count > 1)
            {
                return false;
            }

            // At most one bucket remains here, so the result reflects that group alone: an index
            // or name Range, or else an incremental selection of up to 40 shapes.
            var anyGroupSuccess = false;
            foreach (var bucket in byParentGroup.Values)
            {
                if (bucket.Count == 0)
                {
                    continue;
                }

                PowerPointShape parentGroup;
                try
                {
                    // The parent group is read again from the first member because the dictionary
                    // keeps only its Id.
                    parentGroup = bucket[0].ParentGroup;
                }
                catch
                {
                    continue;
                }

                if (parentGroup == null)
                {
                    continue;
                }

                if (TrySelectGroupItemsByIndex(parentGroup, bucket) ||
                    TrySelectGroupItemsByName(parentGroup, bucket))
                {
                    anyGroupSuccess = true;
                    continue;
                }

                // Incremental selection within the group is the fallback when neither Range form
                // works.
                if (bucket.Count <= 40 && TrySelectShapesIncremental(bucket))
                {
                    anyGroupSuccess = true;
                }
            }

            if (!anyGroupSuccess)
            {
                return false;
            }

            return true;
        }

        /// <summary>按组合成员在 GroupItems 中的 1-based 下标批量选择（不取消组合）。</summary>
        private static bool TrySelectGroupItemsByIndex(PowerPointShape parentGroup,
            IReadOnlyList<PowerPointShape> children)
        {
            // Builds a map from member Id to 1-based GroupItems index, then selects the children
            // through one Range call. For example, members with Ids 7, 9 and 12 sit at indices 1,
            // 2 and 3, so children with Ids 12 and 7 give Range([3, 1]).
            if (parentGroup == null || children == null || children.Count == 0)
            {
                return false;
            }

            try
            {
                // Late binding through dynamic lets the indices be passed as an object array,
                // which the COM Range call accepts as a variant array.
                dynamic groupDyn = parentGroup;
                dynamic items = groupDyn.GroupItems;
                int itemCount = items.Count;
                var indexByShapeId = new Dictionary<int, int>(itemCount);

                for (var i = 1; i <= itemCount; i++)
                {
                    try
                    {
                        dynamic member = items[i];
                        var memberShape = (PowerPointShape)member;
                        if (memberShape != null)
                        {
                            // Members whose access throws are left out of the map, so a child
                            // among them fails the lookup below.
                            indexByShapeId[memberShape.Id] = i;
                        }
                    }
                    catch
                    {
                    }
                }

                var indices = new object[children.Count];
                for (var i = 0; i < children.Count; i++)
                {
                    // Any child that is not a member of this group returns false before Select is
                    // called, leaving the selection unchanged.
                    if (!indexByShapeId.TryGetValue(children[i].Id, out var groupIndex))
                    {
                        return false;
                    }

                    indices[i] = groupIndex;
                }

                // Range(...).Select() replaces the current selection with the whole set in one
                // call.
                items.Range(indices).Select();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>按成员名称做 GroupItems.Range(names)；名称重复时会失败。</summary>
        private static bool TrySelectGroupItemsByName(PowerPointShape parentGroup,
            IReadOnlyList<PowerPointShape> children)
        {
            if (parentGroup == null || children == null || children.Count == 0)
            {
                return false;
            }

            try
            {
                // Names are passed as an object array for the same variant-array reason as the
                // index path; any COM failure returns false.
                var names = new object[children.Count];
                for (var i = 0; i < children.Count; i++)
                {
                    names[i] = children[i].Name;
                }

                dynamic groupDyn = parentGroup;
                groupDyn.GroupItems.Range(names).Select();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Requires at least two shapes that all share the first shape's parent group, compared by
        /// Id. A failed ParentGroup read on any shape returns false.
        /// </summary>
        private static bool TrySelectShapesSharingParentGroup(IReadOnlyList<PowerPointShape> shapes)
        {
            if (shapes == null || shapes.Count < 2)
            {
                return false;
            }

            PowerPointShape parentGroup = null;
            try
            {
                parentGroup = shapes[0].ParentGroup;
            }
            catch
            {
                return false;
            }

            if (parentGroup == null)
            {
                return false;
            }

            var groupId = parentGroup.Id;
            for (var i = 1; i < shapes.Count; i++)
            {
                try
                {
                    if (shapes[i].ParentGroup == null || shapes[i].ParentGroup.Id != groupId)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            // Tries the same order as the bucketed path: index Range, then name Range, then
            // incremental selection of up to 40 shapes.
            if (TrySelectGroupItemsByIndex(parentGroup, shapes) ||
                TrySelectGroupItemsByName(parentGroup, shapes))
            {
                return true;
            }

            if (shapes.Count <= 40)
            {
                return TrySelectShapesIncremental(shapes);
            }

            return false;
        }

        /// <summary>所有形状均为页面顶层 Shape 时，才可按页面索引选中。</summary>
        private static bool CanSelectByTopLevelRange(PowerPointSlide slide, IReadOnlyList<PowerPointShape> shapes)
        {
            // Every shape must be found at the top level. An empty list passes the loop and yields
            // true, but ApplySelection returns before this point when the list is empty.
            if (slide == null || shapes == null)
            {
                return false;
            }

            foreach (var shape in shapes)
            {
                if (!IsTopLevelOnSlide(slide, shape))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Scans slide.Shapes by Id, so checking n shapes costs n times the slide's shape count in
        /// COM reads. An exception during the scan counts as not top level.
        /// </summary>
        private static bool IsTopLevelOnSlide(PowerPointSlide slide, PowerPointShape shape)
        {
            if (slide == null || shape == null)
            {
                return false;
            }

            try
            {
                for (var index = 1; index <= slide.Shapes.Count; index++)
                {
                    if (slide.Shapes[index].Id == shape.Id)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Decides which kinds of candidate are compared at all. Picture references admit only
        /// pictures that are neither captions nor layout frames. References that share a single
        /// Type admit only that Type. Mixed or unreadable types admit everything.
        /// </summary>
        private static bool ShouldConsiderCandidate(PowerPointShape candidate, IReadOnlyList<PowerPointShape> references)
        {
            if (candidate == null || references == null || references.Count == 0)
            {
                return false;
            }

            var allPictures = references.All(r => ShapePictureHelper.IsPictureShape(r)
                && !ShapePictureHelper.IsPluginTaggedCaption(r));
            if (allPictures)
            {
                return ShapePictureHelper.IsPictureShape(candidate)
                    && !ShapePictureHelper.IsPluginTaggedCaption(candidate)
                    && !ShapePictureHelper.IsJournalLayoutFrame(candidate);
            }

            var refTypes = new List<int>();
            foreach (var reference in references)
            {
                try
                {
                    dynamic referenceDyn = reference;
                    // References whose Type cannot be read are left out of the type list without
                    // failing the check.
                    refTypes.Add((int)referenceDyn.Type);
                }
                catch
                {
                }
            }

            // For example, two rectangles and one text box give two distinct Type values, so no
            // type filter applies and every candidate goes on to the snapshot comparison.
            refTypes = refTypes.Distinct().ToList();
            if (refTypes.Count == 1)
            {
                try
                {
                    dynamic candidateDyn = candidate;
                    return (int)candidateDyn.Type == refTypes[0];
                }
                catch
                {
                    // A candidate whose Type cannot be read is still considered, and its snapshot
                    // read then decides whether it is used.
                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// The first shape replaces the selection and each later one is added with Replace set to
        /// false. On an exception it returns false, and the shapes added so far stay selected.
        /// </summary>
        private static bool TrySelectShapesIncremental(IReadOnlyList<PowerPointShape> shapes)
        {
            try
            {
                shapes[0].Select();
                for (var i = 1; i < shapes.Count; i++)
                {
                    dynamic shapeDyn = shapes[i];
                    shapeDyn.Select(MsoTriStateFalse);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Top-level selection tries the Id-to-index Range first and falls back to a Range by
        /// names.
        /// </summary>
        private static bool TrySelectShapesByRange(PowerPointSlide slide, IReadOnlyList<PowerPointShape> shapes)
        {
            if (slide == null || shapes == null || shapes.Count == 0)
            {
                return false;
            }

            if (TrySelectTopLevelByIndex(slide, shapes))
            {
                return true;
            }

            try
            {
                var names = new object[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                {
                    names[i] = shapes[i].Name;
                }

                dynamic slideDyn = slide;
                // Selects through slide Shapes.Range with an object array of names; any COM
                // failure, including one caused by duplicate names, returns false.
                slideDyn.Shapes.Range(names).Select();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Same technique as the group index path, but applied to slide.Shapes: it maps each Id to
        /// its 1-based position and selects the positions with one Range call.
        /// </summary>
        private static bool TrySelectTopLevelByIndex(PowerPointSlide slide, IReadOnlyList<PowerPointShape> shapes)
        {
            if (slide == null || shapes == null || shapes.Count == 0)
            {
                return false;
            }

            try
            {
                dynamic shapesDyn = slide.Shapes;
                int count = shapesDyn.Count;
                var indexById = new Dictionary<int, int>(count);
                for (var i = 1; i <= count; i++)
                {
                    try
                    {
                        dynamic sh = shapesDyn[i];
                        var shape = (PowerPointShape)sh;
                        if (shape != null)
                        {
                            indexById[shape.Id] = i;
                        }
                    }
                    catch
                    {
                    }
                }

                var indices = new object[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                {
                    // A shape that is not found at the top level aborts with false before anything
                    // is selected.
                    if (!indexById.TryGetValue(shapes[i].Id, out var slideIndex))
                    {
                        return false;
                    }

                    indices[i] = slideIndex;
                }

                shapesDyn.Range(indices).Select();
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 0 unless the window selection holds shapes. When group members are selected,
        /// ChildShapeRange holds them, so its count is used instead of ShapeRange.
        /// </summary>
        private static int CountSelectionShapeRange(PowerPointApp app)
        {
            try
            {
                var selection = app.ActiveWindow?.Selection;
                if (selection == null || selection.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes)
                {
                    return 0;
                }

                return selection.HasChildShapeRange ? selection.ChildShapeRange.Count : selection.ShapeRange.Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Brings PowerPoint forward in two independent steps, each with its own swallowed failure:
        /// a COM Activate of the document window, then a Win32 SetForegroundWindow on the main
        /// window handle.
        /// </summary>
        private static void ActivatePowerPointWindow(PowerPointApp app)
        {
            try
            {
                dynamic appDyn = app;
                dynamic activeWindow = appDyn.ActiveWindow;
                if (activeWindow != null)
                {
                    activeWindow.Activate();
                }
            }
            catch
            {
            }

            try
            {
                if (TryGetPowerPointMainWindowHandle(app, out var hwnd) && hwnd != IntPtr.Zero)
                {
                    // The bool result of SetForegroundWindow is not checked.
                    SetForegroundWindow(hwnd);
                }
            }
            catch
            {
            }
        }

        private static bool TryGetPowerPointMainWindowHandle(PowerPointApp app, out IntPtr hwnd)
        {
            // The main window handle is resolved by OfficeHostRuntime.
            return OfficeHostRuntime.TryGetMainWindowHandle(app, out hwnd);
        }

        /// <summary>
        /// Win32 user32 import used only by ActivatePowerPointWindow.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Checks each set flag in a fixed order and stops at the first one that fails; unset flags
        /// are not evaluated.
        /// </summary>
        private static bool MatchesAllCriteria(SmartSelectionCriterion criteria, IReadOnlyList<ShapeAttributeSnapshot> references,
            ShapeAttributeSnapshot candidate)
        {
            if (HasFlag(criteria, SmartSelectionCriterion.ShapeType)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesShapeType))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.LineWeight)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesLineWeight))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.Size)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesSize))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.SolidFill)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesSolidFill))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.LineColor)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesLineColor))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.TextColor)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesTextColor))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.FillType)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesFillType))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.Transparency)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesTransparency))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.Width)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesWidth))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.Height)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesHeight))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.Gradient)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesGradient))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.LineTransparency)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesLineTransparency))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.BottomHeight)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesBottomHeight))
            {
                return false;
            }

            if (HasFlag(criteria, SmartSelectionCriterion.ThreeDDepth)
                && !AnyReferenceMatches(references, candidate, ReferenceMatchesThreeDDepth))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true as soon as one reference satisfies the predicate; an empty reference list
        /// yields false.
        /// </summary>
        private static bool AnyReferenceMatches(IReadOnlyList<ShapeAttributeSnapshot> references,
            ShapeAttributeSnapshot candidate, Func<ShapeAttributeSnapshot, ShapeAttributeSnapshot, bool> match)
        {
            foreach (var reference in references)
            {
                if (match(reference, candidate))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Both the general Type and the AutoShapeType must agree. For shapes that are not
        /// AutoShapes, AutoShapeType is 0, so the Type alone decides.
        /// </summary>
        private static bool ReferenceMatchesShapeType(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c) =>
            r.ShapeType == c.ShapeType && r.AutoShapeType == c.AutoShapeType;

        /// <summary>
        /// Shapes that both lack a visible line match whatever their weights. A visible line
        /// against an invisible one never matches. Two visible lines match within tolerance, so 1.0
        /// against 1.5 passes and 1.0 against 2.25 fails.
        /// </summary>
        private static bool ReferenceMatchesLineWeight(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c)
        {
            if (!r.LineVisible && !c.LineVisible)
            {
                return true;
            }

            if (r.LineVisible != c.LineVisible)
            {
                return false;
            }

            return NearlyEqual(r.LineWeightPt, c.LineWeightPt, SizeTolerancePt);
        }

        /// <summary>
        /// Both dimensions must be within tolerance. For example, 100×50 against 100.4×51 fails on
        /// height because the difference is 1.
        /// </summary>
        private static bool ReferenceMatchesSize(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c) =>
            NearlyEqual(r.WidthPt, c.WidthPt, SizeTolerancePt) && NearlyEqual(r.HeightPt, c.HeightPt, SizeTolerancePt);

        /// <summary>
        /// HasSolidFill is true only for a visible solid fill, so a gradient fill and a hidden fill
        /// both count as having no solid fill and match each other.
        /// </summary>
        private static bool ReferenceMatchesSolidFill(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c)
        {
            if (!r.HasSolidFill && !c.HasSolidFill)
            {
                return true;
            }

            if (r.HasSolidFill != c.HasSolidFill)
            {
                return false;
            }

            return r.SolidFillRgb == c.SolidFillRgb;
        }

        /// <summary>
        /// When both lines are visible, their colours must be exactly equal as RGB integers.
        /// </summary>
        private static bool ReferenceMatchesLineColor(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c)
        {
            if (!r.LineVisible && !c.LineVisible)
            {
                return true;
            }

            if (r.LineVisible != c.LineVisible)
            {
                return false;
            }

            return r.LineColorRgb == c.LineColorRgb;
        }

        /// <summary>
        /// HasTextColor is set only for non-empty text, so two shapes without text match, and an
        /// empty shape never matches one with text.
        /// </summary>
        private static bool ReferenceMatchesTextColor(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c)
        {
            if (!r.HasTextColor && !c.HasTextColor)
            {
                return true;
            }

            if (r.HasTextColor != c.HasTextColor)
            {
                return false;
            }

            return r.TextColorRgb == c.TextColorRgb;
        }

        /// <summary>
        /// FillType is compared even when the fill is hidden, and it stays 0 when the fill could
        /// not be read.
        /// </summary>
        private static bool ReferenceMatchesFillType(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c) => r.FillType == c.FillType;

        /// <summary>
        /// Transparency is compared only when both fills are visible; the tolerance is 0.02.
        /// </summary>
        private static bool ReferenceMatchesTransparency(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c)
        {
            if (!r.FillVisible && !c.FillVisible)
            {
                return true;
            }

            if (r.FillVisible != c.FillVisible)
            {
                return false;
            }

            return NearlyEqual(r.FillTransparency, c.FillTransparency, TransparencyTolerance);
        }

        /// <summary>
        /// Width alone, with the same tolerance as Size.
        /// </summary>
        private static bool ReferenceMatchesWidth(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c) =>
            NearlyEqual(r.WidthPt, c.WidthPt, SizeTolerancePt);

        /// <summary>
        /// Height alone, with the same tolerance as Size.
        /// </summary>
        private static bool ReferenceMatchesHeight(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c) =>
            NearlyEqual(r.HeightPt, c.HeightPt, SizeTolerancePt);

        /// <summary>
        /// Gradients match only when their start and end colours are both exactly equal; the stops
        /// in between are not compared.
        /// </summary>
        private static bool ReferenceMatchesGradient(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c)
        {
            if (!r.HasGradient && !c.HasGradient)
            {
                return true;
            }

            if (r.HasGradient != c.HasGradient)
            {
                return false;
            }

            return r.GradientStartRgb == c.GradientStartRgb && r.GradientEndRgb == c.GradientEndRgb;
        }

        /// <summary>
        /// Follows the same visibility rule as line weight, with the transparency tolerance.
        /// </summary>
        private static bool ReferenceMatchesLineTransparency(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c)
        {
            if (!r.LineVisible && !c.LineVisible)
            {
                return true;
            }

            if (r.LineVisible != c.LineVisible)
            {
                return false;
            }

            return NearlyEqual(r.LineTransparency, c.LineTransparency, TransparencyTolerance);
        }

        /// <summary>
        /// Has no visibility gate; a value that could not be read is stored as 0 and compares like
        /// any other.
        /// </summary>
        private static bool ReferenceMatchesBottomHeight(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c) =>
            NearlyEqual(r.BottomHeightPt, c.BottomHeightPt, SizeTolerancePt);

        /// <summary>
        /// Depth is compared only when 3D is visible on both shapes.
        /// </summary>
        private static bool ReferenceMatchesThreeDDepth(ShapeAttributeSnapshot r, ShapeAttributeSnapshot c)
        {
            if (!r.HasThreeD && !c.HasThreeD)
            {
                return true;
            }

            if (r.HasThreeD != c.HasThreeD)
            {
                return false;
            }

            return NearlyEqual(r.ThreeDDepthPt, c.ThreeDDepthPt, DepthTolerancePt);
        }

        /// <summary>
        /// Requires every bit of flag to be set in value.
        /// </summary>
        private static bool HasFlag(SmartSelectionCriterion value, SmartSelectionCriterion flag) => (value & flag) == flag;

        /// <summary>
        /// Inclusive bound, so a difference exactly equal to the tolerance still matches.
        /// </summary>
        private static bool NearlyEqual(double a, double b, double tolerance) => Math.Abs(a - b) <= tolerance;

        /// <summary>
        /// Only a failure to read Type returns null. Each later attribute group is read in its own
        /// try, and a failed group leaves its default of 0 or false, which then takes part in
        /// comparisons.
        /// </summary>
        private static ShapeAttributeSnapshot ReadSnapshot(PowerPointShape shape)
        {
            if (shape == null)
            {
                return null;
            }

            var snapshot = new ShapeAttributeSnapshot();
            dynamic shapeDyn = shape;
            try
            {
                snapshot.ShapeType = (int)shapeDyn.Type;
            }
            catch
            {
                return null;
            }

            try
            {
                // AutoShapeType is read only for AutoShapes, and a failed read stores 0.
                snapshot.AutoShapeType = snapshot.ShapeType == MsoAutoShape ? (int)shapeDyn.AutoShapeType : 0;
            }
            catch
            {
                snapshot.AutoShapeType = 0;
            }

            try
            {
            // Width and height share one try, so if Width throws, Height is not read and both stay
            // 0.
            snapshot.WidthPt = (float)shape.Width;
            snapshot.HeightPt = (float)shape.Height;
            }
            catch
            {
            }

            try
            {
                dynamic fill = shape.Fill;
                // Only tri-state true counts as visible, so a mixed value is treated as not
                // visible.
                snapshot.FillVisible = (int)fill.Visible == MsoTriStateTrue;
                snapshot.FillType = (int)fill.Type;
                if (snapshot.FillVisible && snapshot.FillType == MsoFillSolid)
                {
                    snapshot.HasSolidFill = true;
                    snapshot.SolidFillRgb = (int)fill.ForeColor.RGB;
                }

                // Transparency is read only for a visible fill and otherwise stays 0.
                if (snapshot.FillVisible)
                {
                    snapshot.FillTransparency = (float)fill.Transparency;
                }

                if (snapshot.FillVisible && snapshot.FillType == MsoFillGradient)
                {
                    snapshot.HasGradient = true;
                    int startRgb;
                    int endRgb;
                    // Endpoints come from the helper, which never throws and falls back to the
                    // fill's ForeColor or 0.
                    TryReadGradientEndpoints(fill, out startRgb, out endRgb);
                    snapshot.GradientStartRgb = startRgb;
                    snapshot.GradientEndRgb = endRgb;
                }
            }
            catch
            {
            }

            try
            {
                dynamic line = shape.Line;
                // Weight, colour and transparency are read only for a visible line. A failed
                // transparency read resets only that value to 0 and keeps the weight and colour
                // already read.
                snapshot.LineVisible = (int)line.Visible == MsoTriStateTrue;
                if (snapshot.LineVisible)
                {
                    snapshot.LineWeightPt = (float)line.Weight;
                    snapshot.LineColorRgb = (int)line.ForeColor.RGB;
                    try
                    {
                        snapshot.LineTransparency = (float)line.Transparency;
                    }
                    catch
                    {
                        snapshot.LineTransparency = 0f;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Text colour is read only when the shape reports a text frame and holds non-empty
                // text.
                if ((int)shapeDyn.HasTextFrame == MsoTriStateTrue)
                {
                    dynamic textRange = shape.TextFrame.TextRange;
                    // A null Text becomes an empty string, which counts as having no text.
                    if ((textRange.Text as string ?? string.Empty).Length > 0)
                    {
                        snapshot.HasTextColor = true;
                        snapshot.TextColorRgb = (int)textRange.Font.Color.RGB;
                    }
                }
            }
            catch
            {
            }

            try
            {
                // The effective bottom Z comes from Shape3DArrayPlacement, and any failure stores
                // 0.
                snapshot.BottomHeightPt = Shape3DArrayPlacement.ReadEffectiveBottomZ(shape);
            }
            catch
            {
                snapshot.BottomHeightPt = 0f;
            }

            try
            {
                dynamic threeD = shape.ThreeD;
                // Depth is read only when 3D is visible. A failure resets both 3D fields so that a
                // half-read state is never kept.
                snapshot.HasThreeD = (int)threeD.Visible == MsoTriStateTrue;
                if (snapshot.HasThreeD)
                {
                    snapshot.ThreeDDepthPt = (float)threeD.Depth;
                }
            }
            catch
            {
                snapshot.HasThreeD = false;
                snapshot.ThreeDDepthPt = 0f;
            }

            return snapshot;
        }

        /// <summary>
        /// Starts both endpoints at the fill's ForeColor, then replaces them with the first and
        /// last gradient stops (1-based). With three stops, the start comes from stop 1 and the end
        /// from stop 3. With one stop, only the start is replaced and the end keeps ForeColor.
        /// </summary>
        private static void TryReadGradientEndpoints(object fill, out int startRgb, out int endRgb)
        {
            startRgb = 0;
            endRgb = 0;
            try
            {
                dynamic gradient = fill;
                startRgb = (int)gradient.ForeColor.RGB;
                endRgb = startRgb;
            }
            catch
            {
            }

            try
            {
                dynamic gradient = fill;
                var stops = gradient.GradientStops;
                int count = stops.Count;
                if (count >= 1)
                {
                    startRgb = (int)stops[1].Color.RGB;
                }

                if (count >= 2)
                {
                    endRgb = (int)stops[count].Color.RGB;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Plain bag of values read once per shape. Sizes and depths are in points, transparencies
        /// are fractions from 0 to 1, and colours are RGB integers from Office. A default of 0 or
        /// false means the value was not applicable or could not be read.
        /// </summary>
        private sealed class ShapeAttributeSnapshot
        {
            internal int ShapeType { get; set; }
            internal int AutoShapeType { get; set; }
            internal float WidthPt { get; set; }
            internal float HeightPt { get; set; }
            internal bool LineVisible { get; set; }
            internal float LineWeightPt { get; set; }
            internal int LineColorRgb { get; set; }
            internal float LineTransparency { get; set; }
            internal bool HasSolidFill { get; set; }
            internal int SolidFillRgb { get; set; }
            internal int FillType { get; set; }
            internal bool FillVisible { get; set; }
            internal float FillTransparency { get; set; }
            internal bool HasGradient { get; set; }
            internal int GradientStartRgb { get; set; }
            internal int GradientEndRgb { get; set; }
            internal bool HasTextColor { get; set; }
            internal int TextColorRgb { get; set; }
            internal float BottomHeightPt { get; set; }
            internal bool HasThreeD { get; set; }
            internal float ThreeDDepthPt { get; set; }
        }
    }
}
