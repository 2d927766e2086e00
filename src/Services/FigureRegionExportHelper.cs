/*
 * Gathers the shapes that make up one exported figure on a PowerPoint slide and measures the
 * rectangle they cover together. Work starts from the current selection. Each selected picture
 * pulls in its tagged title, label and scale or inset decorations by matching the EVNERIA_PIC_ID
 * tag to the picture's Shape.Id. Side-panel insets then bring in their main picture, shapes that
 * share the same inset GID, and the decorations of those shapes. Every step deduplicates through a
 * dictionary keyed by Shape.Id, so a shape reached by several routes appears once.
 * GetUnionBoundsPoints takes the resulting list and returns its outer left, top, right and bottom
 * edges in points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 与「局部放大」保存范围一致的形状收集与边界计算（主图、标题、ScaleBar、局部放大等）。
    /// </summary>
    internal static class FigureRegionExportHelper
    {
        /// <summary>
        /// Tag names read through GetTagValue. TagPicId holds the linked picture's Shape.Id, and
        /// the other two mark decoration shapes with the value "1".
        /// </summary>
        private const string TagSemDecor = "EVNERIA_SEM_DECOR";
        private const string TagQuickScale = "EVNERIA_QUICK_SCALE";
        private const string TagPicId = "EVNERIA_PIC_ID";

        /// <summary>导出 PNG 四周留白（约 4 磅）。</summary>
        public const float MarginPoints = 4f;

        /// <summary>
        /// 当前选区内图片及其关联的标题/标注/比例尺/局部放大。
        /// 当选区不含图片时，回退为选区内除插件标题/标注外的全部形状。
        /// </summary>
        public static List<Shape> CollectExportShapes(Application app, Slide slide)
        {
            // An empty selection returns an empty list, so callers must check for it before
            // calling GetUnionBoundsPoints, which throws on an empty list.
            List<Shape> selected = ShapePictureHelper.CollectSelectedShapes(app);
            if (selected.Count == 0)
                return new List<Shape>();

            var pictures = new List<Shape>();
            foreach (Shape shape in selected)
            {
                if (ShapePictureHelper.IsPictureShape(shape))
                    pictures.Add(shape);
            }

            // Keyed by Shape.Id so that pictures, their companions and the raw selection can be
            // merged without duplicates.
            var byId = new Dictionary<int, Shape>();
            if (pictures.Count > 0)
            {
                foreach (Shape f in CollectFigureShapes(slide, pictures))
                    AddUnique(byId, f);
                // Other selected shapes are kept as chosen, but plugin captions are skipped here.
                // A caption only enters through its linked picture, so one that belongs to an
                // unselected picture stays out.
                foreach (Shape shape in selected)
                {
                    if (ShapePictureHelper.IsPictureShape(shape) || ShapePictureHelper.IsPluginTaggedCaption(shape))
                        continue;
                    AddUnique(byId, shape);
                }
                return byId.Values.ToList();
            }

            // When the selection holds no picture, the selection itself is exported, again without
            // plugin captions.
            foreach (Shape shape in selected)
            {
                if (ShapePictureHelper.IsPluginTaggedCaption(shape))
                    continue;
                AddUnique(byId, shape);
            }
            return byId.Values.ToList();
        }

        /// <summary>当前选区中的图片形状。</summary>
        public static List<Shape> CollectSelectedPicturesOnly(Application app)
        {
            var list = new List<Shape>();
            // A missing window, view or slide gives an empty list rather than an exception.
            if (app?.ActiveWindow?.View?.Slide == null)
                return list;
            Selection sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count == 0)
                return list;
            // ShapeRange is 1-based, as is every COM collection indexed in this class.
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                Shape sh = sel.ShapeRange[i];
                if (ShapePictureHelper.IsPictureShape(sh))
                    list.Add(sh);
            }
            return list;
        }

        public static List<Shape> CollectFigureShapes(Slide slide, List<Shape> pictures)
        {
            var byId = new Dictionary<int, Shape>();
            foreach (Shape pic in pictures)
            {
                AddUnique(byId, pic);
                // Companion shapes store the picture id as an invariant-culture string, so it is
                // formatted the same way here for an exact ordinal comparison.
                string pidStr = pic.Id.ToString(CultureInfo.InvariantCulture);
                Shape title = FindPluginTitleForPicture(slide, pidStr);
                if (title != null)
                    AddUnique(byId, title);
                Shape callout = FindPluginLabelForPicture(slide, pidStr);
                if (callout != null)
                    AddUnique(byId, callout);
                AddScaleDecorationsForPicture(slide, pidStr, byId);
            }

            // Runs once, after every picture and its direct companions are in, so side-panel
            // matching sees the whole set.
            AppendSidePanelCompanionsForExport(slide, byId);
            return byId.Values.ToList();
        }

        /// <summary>
        /// 把外置装配（主图 + 侧面板）及其 GID 关联的形状，以及主图/侧面板关联的 ScaleBar、局部放大、标题、标注框
        /// 一并纳入形状集合，否则 <see cref="GetUnionBoundsPoints"/> 仅覆盖选中形状范围。
        /// <para>
        /// 在幻灯片上列出全部形状，按标签匹配主图 ↔ 侧面板；再按主图 / 侧面板 / GID 汇集导出对象集。
        /// </para>
        /// </summary>
        private static void AppendSidePanelCompanionsForExport(Slide slide, Dictionary<int, Shape> byId)
        {
            if (slide == null || byId == null || byId.Count == 0)
                return;

            // Takes a copy of the keys before anything is added, so only the shapes collected so
            // far seed the side-panel lookup, and the dictionary can be written to while these
            // keys are walked.
            List<int> selectedKeysBefore = byId.Keys.ToList();

            var all = new List<Shape>();
            InsetFigureService.AppendAllShapesPublic(slide.Shapes, all);

            // sideRoots maps a main id to its side panel, and a later panel with the same main id
            // replaces an earlier one. sidePanelToMain maps a panel id to its main shape and holds
            // null until that shape is resolved below. gidFromPanel gives both ids the panel's
            // GID.
            var sideRoots = new Dictionary<int, Shape>();
            var sidePanelToMain = new Dictionary<int, Shape>();
            var gidFromPanel = new Dictionary<int, string>();
            foreach (Shape p in all)
            {
                if (!InsetFigureTags.IsSidePanelInset(p))
                    continue;
                // A panel whose main-id tag is missing or is not an integer is ignored entirely.
                if (!int.TryParse(
                        InsetFigureTags.Get(p, "EVNERIA_INSET_MAIN_ID"),
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out int mainId))
                    continue;
                sideRoots[mainId] = p;
                sidePanelToMain[p.Id] = null;
                string gid = InsetFigureTags.Get(p, "EVNERIA_INSET_GID");
                if (!string.IsNullOrEmpty(gid))
                {
                    gidFromPanel[p.Id] = gid;
                    gidFromPanel[mainId] = gid;
                }
            }

            // Resolves each main id to the actual shape. If no shape has that id, the null
            // placeholder stays and the lookup below skips it. Errors while reading Id are
            // swallowed, so one unreadable shape does not stop the scan.
            foreach (KeyValuePair<int, Shape> kv in sideRoots.ToList())
                foreach (Shape s in all)
                {
                    try
                    {
                        if (s.Id == kv.Key)
                        {
                            sidePanelToMain[kv.Value.Id] = s;
                            break;
                        }
                    }
                    catch { }
                }

            var gidSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var mainPictureIds = new HashSet<int>();
            // Example: if key 12 is a main picture whose panel is 40, panel 40 is added and 40 is
            // recorded. If key 40 is itself a collected panel, main 12 is added and 12 is
            // recorded. In both cases the shared GID joins gidSet.
            foreach (int k in selectedKeysBefore)
            {
                if (sideRoots.TryGetValue(k, out Shape panelSel))
                {
                    AddUnique(byId, panelSel);
                    mainPictureIds.Add(panelSel.Id);
                    string gs;
                    if (gidFromPanel.TryGetValue(k, out gs) && !string.IsNullOrEmpty(gs))
                        gidSet.Add(gs);
                }

                if (sidePanelToMain.TryGetValue(k, out Shape mainRoot) && mainRoot != null)
                {
                    AddUnique(byId, mainRoot);
                    mainPictureIds.Add(mainRoot.Id);
                    string gm;
                    if (gidFromPanel.TryGetValue(k, out gm) && !string.IsNullOrEmpty(gm))
                        gidSet.Add(gm);
                }
            }

            // Adds every shape in the list whose inset GID matches one gathered above, compared
            // case-insensitively.
            foreach (Shape t in all)
            {
                string gidT = InsetFigureTags.Get(t, "EVNERIA_INSET_GID");
                if (!string.IsNullOrEmpty(gidT) && gidSet.Contains(gidT))
                    AddUnique(byId, t);
            }

            // 按主图 PicId 补 ScaleBar / 局部放大 / 标题 / 标注
            foreach (int mid in mainPictureIds)
            {
                // The recorded ids get the same title, label and decoration lookup that
                // CollectFigureShapes gives selected pictures. Shapes added only through the GID
                // match are not expanded this way.
                string midStr = mid.ToString(CultureInfo.InvariantCulture);
                AddScaleDecorationsForPicture(slide, midStr, byId);
                Shape tit = FindPluginTitleForPicture(slide, midStr);
                if (tit != null)
                    AddUnique(byId, tit);
                Shape lab = FindPluginLabelForPicture(slide, midStr);
                if (lab != null)
                    AddUnique(byId, lab);
            }
        }

        /// <summary>
        /// 枚举当前页全部形状（含组内形状），凡带与某张图片一致的 <c>EVNERIA_PIC_ID</c> 且为比例尺/局部放大装饰的，均加入 <paramref name="byId" />。
        /// </summary>
        private static void AddScaleDecorationsForPicture(Slide slide, string pictureIdStr, Dictionary<int, Shape> byId)
        {
            for (int i = 1; i <= slide.Shapes.Count; i++)
                TryAddScaleDecorationRecursive(slide.Shapes[i], pictureIdStr, byId);
        }

        private static void TryAddScaleDecorationRecursive(Shape sh, string pictureIdStr, Dictionary<int, Shape> byId)
        {
            if (sh == null)
                return;
            // A matching shape is added whole, and the children of a matching group are not
            // searched further.
            if (MatchesScaleDecorationForPicture(sh, pictureIdStr))
            {
                AddUnique(byId, sh);
                return;
            }
            // GroupItems is read late-bound, and the empty catch treats any failure as a shape
            // with no children.
            try
            {
                object target = sh;
                dynamic items = ((dynamic)target).GroupItems;
                if (items != null)
                {
                    for (int j = 1; j <= items.Count; j++)
                        TryAddScaleDecorationRecursive(items[j], pictureIdStr, byId);
                }
            }
            catch { }
        }

        private static bool MatchesScaleDecorationForPicture(Shape sh, string pictureIdStr)
        {
            // Two conditions must both hold: EVNERIA_PIC_ID must equal the picture id exactly, and
            // either the SEM decoration flag or the quick-scale flag must be "1". A missing tag
            // reads as empty and never matches.
            if (!string.Equals(GetTagValue(sh, TagPicId), pictureIdStr, StringComparison.Ordinal))
                return false;
            if (string.Equals(GetTagValue(sh, TagSemDecor), "1", StringComparison.Ordinal))
                return true;
            if (string.Equals(GetTagValue(sh, TagQuickScale), "1", StringComparison.Ordinal))
                return true;
            return false;
        }

        public static (float Left, float Top, float Right, float Bottom) GetUnionBoundsPoints(IList<Shape> shapes)
        {
            // Throws instead of returning a zero rectangle, so an empty list cannot yield a
            // degenerate export area.
            if (shapes == null || shapes.Count == 0)
                throw new InvalidOperationException("没有可计算边界的形状。");

            // The first shape sets all four edges, so no sentinel values are needed.
            bool first = true;
            float minX = 0f, minY = 0f, maxX = 0f, maxY = 0f;
            foreach (Shape shape in shapes)
            {
                float left = AccumulateLeftTop(shape, true);
                float top = AccumulateLeftTop(shape, false);
                float right = left + shape.Width;
                float bottom = top + shape.Height;
                if (first)
                {
                    minX = left;
                    minY = top;
                    maxX = right;
                    maxY = bottom;
                    first = false;
                    continue;
                }

                // Example: shapes at left 10, top 20, size 30×40 and at left 50, top 5, size 10×10
                // give edges 10, 5, 60, 60. Edges are returned, not width and height, and
                // MarginPoints is not added here.
                if (left < minX)
                    minX = left;
                if (top < minY)
                    minY = top;
                if (right > maxX)
                    maxX = right;
                if (bottom > maxY)
                    maxY = bottom;
            }

            return (minX, minY, maxX, maxY);
        }

        public static float AccumulateLeftTop(Shape shape, bool isX)
        {
            // Adds the offset of each enclosing Shape reached through Parent and stops at the
            // first Parent that is not a Shape, such as the slide. Example: Left 5 inside a parent
            // at Left 100 gives 105.
            float a = isX ? shape.Left : shape.Top;
            Shape current = shape;
            while (true)
            {
                if (!(current.Parent is Shape p))
                    break;
                current = p;
                a += isX ? current.Left : current.Top;
            }

            return a;
        }

        private static void AddUnique(Dictionary<int, Shape> byId, Shape sh)
        {
            // The first shape stored under an id is kept, and null is ignored.
            if (sh == null || byId.ContainsKey(sh.Id))
                return;
            byId[sh.Id] = sh;
        }

        private static Shape FindPluginTitleForPicture(Slide slide, string pictureIdStr)
        {
            // Scans only top-level slide shapes, not group members, and returns the first title
            // whose EVNERIA_PIC_ID matches. A second title for the same picture is never found.
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Shape sh = slide.Shapes[i];
                if (GetTagValue(sh, "EVNERIA_TITLE") != "1")
                    continue;
                if (!string.Equals(GetTagValue(sh, TagPicId), pictureIdStr, StringComparison.Ordinal))
                    continue;
                return sh;
            }

            return null;
        }

        private static Shape FindPluginLabelForPicture(Slide slide, string pictureIdStr)
        {
            // The same search as the title lookup, but for shapes flagged with EVNERIA_LABEL.
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Shape sh = slide.Shapes[i];
                if (GetTagValue(sh, "EVNERIA_LABEL") != "1")
                    continue;
                if (!string.Equals(GetTagValue(sh, TagPicId), pictureIdStr, StringComparison.Ordinal))
                    continue;
                return sh;
            }

            return null;
        }

        private static string GetTagValue(Shape sh, string name)
        {
            try
            {
                // Tag names are matched case-insensitively by a linear 1-based scan. An absent
                // tag, a null value or a COM error each give an empty string, which callers treat
                // as untagged.
                int n = sh.Tags.Count;
                for (int i = 1; i <= n; i++)
                {
                    string k = sh.Tags.Name(i);
                    if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase))
                        return sh.Tags.Value(i) ?? string.Empty;
                }
            }
            catch { }

            return string.Empty;
        }
    }
}
