/*
 * Finds axis-title text pieces in Origin charts placed on PowerPoint slides, counts them for
 * previews, merges them, and re-centres the vertical title. Each public entry point first flattens
 * groups through OriginVectorToolsService.CollectFlattenedShapes. It falls back to the given
 * shapes when flattening yields nothing, then turns the shapes into text fragments. Candidate
 * tests compare each fragment against the median font size of all fragments. Shapes are found
 * again by Id, then Name, through a map filled by walking group items recursively. The
 * vertical-title repair runs once, then once more only if the title's centre is still more than 14
 * pt from the tick column's centre.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// Origin 导入后的坐标轴标题合并与排版。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        private const int MsoTriStateTrue = -1;
        private const int MsoTextOrientationHorizontal = 1;
        private const double MarginFraction = 0.18;
        private const double RotationHorizontalTol = 22.0;
        private const double RotationVerticalTol = 22.0;

        /// <summary>
        /// Indexes every root and all nested group items by Id and Name. A null root sequence
        /// yields an empty map instead of throwing.
        /// </summary>
        private static ShapeLookupMap BuildShapeLookupMap(IEnumerable<Shape> roots)
        {
            var map = new ShapeLookupMap();
            foreach (Shape root in roots ?? Array.Empty<Shape>())
                IndexShapeForLookup(root, map);
            return map;
        }

        private static void IndexShapeForLookup(Shape shape, ShapeLookupMap map)
        {
            if (shape == null || map == null) return;
            // Each property read has its own try block, so a shape whose Id throws can still be
            // indexed by name. A duplicate Id or Name overwrites the earlier entry, so the shape
            // indexed last wins.
            try { map.ById[shape.Id] = shape; } catch { }
            try
            {
                string name = shape.Name;
                if (!string.IsNullOrEmpty(name)) map.ByName[name] = shape;
            }
            catch { }
            if (!IsGroupShape(shape)) return;
            try
            {
                // GroupItems is reached through dynamic and is 1-based, so the loop runs from 1
                // through count inclusive. If any child fails, indexing of that group's remaining
                // children stops without an error.
                dynamic grp = shape;
                int count = (int)grp.GroupItems.Count;
                for (int i = 1; i <= count; i++)
                    IndexShapeForLookup((Shape)grp.GroupItems[i], map);
            }
            catch { }
        }

        private static Shape ResolveShapeForFragment(
            Slide slide,
            IReadOnlyList<Shape> searchRoots,
            ShapeLookupMap shapeMap,
            TextFragment fragment)
        {
            if (fragment == null) return null;
            if (shapeMap != null)
            {
                // An Id of 0 is treated as unset and skips the Id lookup.
                if (fragment.ShapeId != 0 && shapeMap.ById.TryGetValue(fragment.ShapeId, out Shape byId))
                    return byId;
                if (!string.IsNullOrEmpty(fragment.ShapeName)
                    && shapeMap.ByName.TryGetValue(fragment.ShapeName, out Shape byName))
                    return byName;
            }
            // Name search over the slide and roots is the last resort. It also runs when no map
            // was passed.
            return TryFindShapeByName(slide, searchRoots, fragment.ShapeName);
        }

        /// <summary>
        /// Tells whether two short word pieces belong to one word. Both trimmed texts must be 1–4
        /// characters of letters, ASCII hyphen or U+2212 minus, and they must sit close together.
        /// Example: prev Left 100, Width 20, next Left 125, heights 10 and 12 give gap 5, within
        /// max(12×2.5, 24)=30. Their centre Y values may then differ by up to max(12×1.5, 16)=18.
        /// </summary>
        private static bool ShouldJoinFragmentsWithoutSpace(TextFragment prev, TextFragment next)
        {
            if (prev == null || next == null) return false;
            string pt = (prev.Text ?? string.Empty).Trim();
            string nt = (next.Text ?? string.Empty).Trim();
            if (pt.Length == 0 || nt.Length == 0 || pt.Length > 4 || nt.Length > 4) return false;
            if (!pt.All(c => char.IsLetter(c) || c == '-' || c == '\u2212') ||
                !nt.All(c => char.IsLetter(c) || c == '-' || c == '\u2212'))
                return false;

            // The gap is taken as an absolute value, so a piece that overlaps the previous one
            // counts as adjacent too.
            double gap = Math.Abs(prev.Left + prev.Width - next.Left);
            double cyDelta = Math.Abs(prev.CenterY - next.CenterY);
            double maxH = Math.Max(prev.Height, next.Height);
            return gap <= Math.Max(maxH * 2.5, 24.0) && cyDelta <= Math.Max(maxH * 1.5, 16.0);
        }

        /// <summary>
        /// If resolving or deleting throws, deletion is retried by name. If resolving simply
        /// returns null, nothing is deleted and no retry happens.
        /// </summary>
        private static void TryDeleteShape(Slide slide, TextFragment fragment, IReadOnlyList<Shape> searchRoots, ShapeLookupMap shapeMap)
        {
            if (fragment == null) return;
            try
            {
                var sh = ResolveShapeForFragment(slide, searchRoots, shapeMap, fragment);
                sh?.Delete();
            }
            catch
            {
                TryDeleteShapeByName(slide, fragment.ShapeName, searchRoots);
            }
        }

        /// <summary>在当前选区（含组合内形状）中寻找坐标轴标题并合并。</summary>
        public static int MergeAxisTitlesInSelection(Application app)
        {
            // The pattern match needs an open slide view. Without one, the command stops before
            // anything is collected.
            if (!(app?.ActiveWindow?.View?.Slide is Slide slide))
                throw new InvalidOperationException("请先打开幻灯片并选中 Origin 图或组合。");

            var selection = OriginVectorToolsService.CollectShapesInSelectionScope(app);
            if (selection.Count == 0)
                throw new InvalidOperationException("请先选中打散后的 Origin 图或组合。");

            // Runs only after both checks pass, so a rejected command leaves the undo history
            // untouched.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            return MergeAxisTitlesOnSlide(slide, selection);
        }

        /// <summary>预览标题合并会处理的碎片数。</summary>
        public static int CountAxisTitleFragmentsInScope(IReadOnlyList<Shape> scope)
        {
            if (scope == null || scope.Count == 0) return 0;

            var flat = OriginVectorToolsService.CollectFlattenedShapes(scope);
            // Unflattened scope is the fallback when flattening returns nothing. A single shape
            // gets one more try passed in directly.
            var fragments = CollectTextFragmentsFromRoots(flat.Count > 0 ? ToShapeList(flat) : ToShapeList(scope));
            if (fragments.Count == 0 && scope.Count == 1)
                fragments = CollectTextFragmentsFromRoots(scope);

            if (fragments.Count == 0) return 0;
            double medianFont = Median(fragments.Select(f => f.FontSize).ToList());
            // A fragment that passes either test counts once. The median taken from all fragments
            // is the font reference for both tests.
            return fragments.Count(f => IsAxisTitleMergeCandidate(f, medianFont) || IsBottomAxisTitleRowCandidate(f, medianFont));
        }

        /// <summary>预览横轴标题（图组上）会触发合并的碎片数。</summary>
        public static int PeekHorizontalAxisTitleFragmentCount(IReadOnlyList<Shape> shapes)
        {
            return CountAxisTitleFragmentsForScope(shapes, AxisTitleMergeScope.Horizontal);
        }

        /// <summary>预览纵轴标题（图组上）会触发合并的碎片数。</summary>
        public static int PeekVerticalAxisTitleFragmentCount(IReadOnlyList<Shape> shapes)
        {
            return CountAxisTitleFragmentsForScope(shapes, AxisTitleMergeScope.Vertical);
        }

        /// <summary>
        /// 导入时判断是否尝试合并：底行横轴标题簇或左列纵轴标题簇通过导入门槛即可。
        /// </summary>
        public static bool ShouldAttemptImportAxisTitleMerge(IReadOnlyList<Shape> scope)
        {
            if (scope == null || scope.Count == 0) return false;

            var collectRoots = scope.Count == 1 && IsGroupShape(scope[0])
                ? new List<Shape> { scope[0] }
                : scope.ToList();
            var flat = OriginVectorToolsService.CollectFlattenedShapes(collectRoots);
            var fragments = CollectTextFragmentsFromRoots(flat.Count > 0 ? ToShapeList(flat) : ToShapeList(collectRoots));
            if (fragments.Count == 0) return false;

            double medianFont = Median(fragments.Select(f => f.FontSize).ToList());
            // The bottom row is tried first. A cluster needs at least two fragments and must pass
            // the import gate, and the left column is examined only when the row fails.
            var row = SelectBottomAxisTitleRow(fragments, medianFont);
            if (row.Count >= 2 && ClusterPassesImportAxisTitleGate(row, horizontal: true))
                return true;

            var col = SelectLeftAxisTitleColumn(fragments, medianFont);
            return col.Count >= 2 && ClusterPassesImportAxisTitleGate(col, horizontal: false);
        }

        /// <summary>预览横轴与纵轴标题会触发合并的碎片数。</summary>
        public static int PeekAxisTitleFragmentCount(IReadOnlyList<Shape> shapes)
        {
            return CountAxisTitleFragmentsForScope(shapes, AxisTitleMergeScope.Both);
        }

        /// <summary>
        /// Horizontal and Vertical return the size of the selected row or column cluster. Both
        /// instead counts fragments by the per-fragment candidate tests.
        /// </summary>
        private static int CountAxisTitleFragmentsForScope(
            IReadOnlyList<Shape> shapes,
            AxisTitleMergeScope scope)
        {
            if (shapes == null || shapes.Count == 0) return 0;

            // When a single containing group is returned, collection starts from that group rather
            // than from the given shapes.
            var group = TryGetSingleContainingGroup(shapes);
            var collectRoots = group != null ? new List<Shape> { group } : shapes.ToList();

            var flat = OriginVectorToolsService.CollectFlattenedShapes(collectRoots);
            var fragments = CollectTextFragmentsFromRoots(flat.Count > 0 ? ToShapeList(flat) : ToShapeList(collectRoots));
            if (fragments.Count == 0) return 0;

            double medianFont = Median(fragments.Select(f => f.FontSize).ToList());
            if (scope == AxisTitleMergeScope.Horizontal)
                return SelectBottomAxisTitleRow(fragments, medianFont).Count;
            if (scope == AxisTitleMergeScope.Vertical)
                return SelectLeftAxisTitleColumn(fragments, medianFont).Count;
            return fragments.Count(f =>
                IsAxisTitleMergeCandidate(f, medianFont) || IsBottomAxisTitleRowCandidate(f, medianFont));
        }

        /// <summary>仅处理横轴标题。</summary>
        public static int MergeHorizontalAxisTitleOnSlide(Slide slide, IReadOnlyList<Shape> shapes)
        {
            return MergeAxisTitlesOnSlide(slide, shapes, AxisTitleMergeScope.Horizontal);
        }

        /// <summary>
        /// 纵轴标题位置纠偏（与导入后标题排版收口相同）。
        /// </summary>
        public static void RepairVerticalAxisTitlePositionOnShapes(Slide slide, IReadOnlyList<Shape> shapes)
        {
            FinalizeImportedAxisTitleLayoutOnShapes(slide, shapes);
        }

        public static void FinalizeImportedAxisTitleLayoutOnShapes(Slide slide, IReadOnlyList<Shape> shapes)
        {
            if (slide == null || shapes == null || shapes.Count == 0) return;

            var flat = OriginVectorToolsService.CollectFlattenedShapes(shapes);
            var roots = flat.Count > 0 ? ToShapeList(flat) : ToShapeList(shapes);

            // The horizontal title is sized against the vertical one before the vertical position
            // is repaired.
            TryAlignImportedHorizontalAxisTitleSizeToVertical(slide, roots);
            // matchMetafileLayout: true makes the repair run even when the title already looks placed.
            TryRepairVerticalAxisTitlePosition(slide, roots, matchMetafileLayout: true);

            // The second repair runs only when the title centre is still more than 14 pt off the
            // tick midpoint.
            if (!IsVerticalAxisTitleCenteredOnTicks(slide, roots, out double cyErr, out _, maxCyErrorPt: 14.0))
                TryRepairVerticalAxisTitlePosition(slide, roots, matchMetafileLayout: true);
        }

        /// <summary>纵轴标题纠偏：强制纠偏并度量前后误差。</summary>
        public static (bool Success, string Detail) ForceRepairVerticalAxisTitleOnShapes(
            Slide slide,
            IReadOnlyList<Shape> shapes)
        {
            if (slide == null || shapes == null || shapes.Count == 0)
                return (false, "无形状。");

            var flat = OriginVectorToolsService.CollectFlattenedShapes(shapes);
            var roots = flat.Count > 0 ? ToShapeList(flat) : ToShapeList(shapes);
            // The pass/fail result here is ignored; only the error value and detail text are kept
            // for the report.
            IsVerticalAxisTitleCenteredOnTicks(slide, roots, out double cyBefore, out string beforeDetail, maxCyErrorPt: 14.0);
            TryRepairVerticalAxisTitlePosition(slide, roots, matchMetafileLayout: true);
            bool ok = IsVerticalAxisTitleCenteredOnTicks(slide, roots, out double cyAfter, out string afterDetail, maxCyErrorPt: 14.0);
            // As in the layout finish, a second repair is attempted only if the first leaves the
            // title off centre.
            if (!ok)
            {
                TryRepairVerticalAxisTitlePosition(slide, roots, matchMetafileLayout: true);
                ok = IsVerticalAxisTitleCenteredOnTicks(slide, roots, out cyAfter, out afterDetail, maxCyErrorPt: 14.0);
            }

            // If no title or tick column was found, the before or after error stays NaN and the
            // detail keeps the default not-found text.
            string detail = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "纠偏前 {0}；纠偏后 {1}（垂直误差 {2:0.#}→{3:0.#} pt）",
                beforeDetail, afterDetail, cyBefore, cyAfter);
            return (ok, detail);
        }

        /// <summary>
        /// The target is the midpoint of the tick column's extremes. Example: tick centres at 100
        /// and 300 give 200; a title with Top 150 and Height 80 has centre 190, error 10, within 14
        /// so it passes. Every early exit returns false with cyErrorPt left NaN.
        /// </summary>
        private static bool IsVerticalAxisTitleCenteredOnTicks(
            Slide slide,
            IReadOnlyList<Shape> searchRoots,
            out double cyErrorPt,
            out string detail,
            double maxCyErrorPt)
        {
            cyErrorPt = double.NaN;
            detail = "未找到纵轴标题或刻度";
            if (slide == null || searchRoots == null) return false;

            // Tick labels are gathered with tick and plot labels included. The title search below reads the pieces
            // without them, so the two lists can differ.
            var col = TryGetLeftVerticalTickColumn(
                CollectTextFragmentsFromRoots(searchRoots, includeTickOrPlotLabels: true),
                out var tickCys,
                out double medianFont);
            if (!col)
                return false;

            // The midpoint between the highest and lowest tick is used rather than the mean, so
            // uneven tick spacing does not move the target.
            double targetCy = (tickCys.Min() + tickCys.Max()) * 0.5;
            var fragments = CollectTextFragmentsFromRoots(searchRoots);
            TextFragment axisFrag = null;
            foreach (var f in fragments)
            {
                if (f == null) continue;
                string t = (f.Text ?? string.Empty).Trim();
                // The first vertically rotated match wins. It is either a title that already looks
                // fully merged, or a piece that matches a keyword and also holds a '(' or "vs".
                if (IsVerticalRotation(f.Rotation) && (LooksLikeFullyMergedVerticalAxisTitle(t)
                    || VerticalAxisTitleKeywordRegex.IsMatch(t) && (t.IndexOf('(') >= 0 || t.IndexOf("vs", StringComparison.OrdinalIgnoreCase) >= 0)))
                {
                    axisFrag = f;
                    break;
                }
            }

            if (axisFrag == null) return false;

            try
            {
                // The shape is found by name first, then by its text, and last by tag.
                var sh = TryFindShapeByName(slide, searchRoots, axisFrag.ShapeName)
                    ?? TryFindShapeByTextHint(slide, searchRoots, axisFrag.Text, true)
                    ?? TryFindVerticalAxisTitleShapeByTag(slide, searchRoots);
                if (sh == null) return false;
                // Top and Height are read as float and widened, so the centre is measured in
                // points.
                double cy = (float)sh.Top + (float)sh.Height * 0.5;
                cyErrorPt = Math.Abs(targetCy - cy);
                detail = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    "Cy={0:0.#}/目标{1:0.#}", cy, targetCy);
                return cyErrorPt <= maxCyErrorPt;
            }
            catch
            {
                // Any failure while reading the shape counts as not centred.
                return false;
            }
        }
        /// <summary>
        /// Handles both axes with one call.
        /// </summary>
        public static int MergeAxisTitlesOnSlide(Slide slide, IReadOnlyList<Shape> shapes)
        {
            return MergeAxisTitlesOnSlide(slide, shapes, AxisTitleMergeScope.Both);
        }

    }
}
