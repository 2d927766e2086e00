/*
 * Classifies PowerPoint shapes for the layout features and gathers them from the current slide or
 * selection. The predicates build on each other: most first reject shapes tagged as a journal
 * frame or plugin caption, and IsArrangeTargetPicture combines the font-sync group, group, picture
 * and chart/OLE tests. The Collect methods apply these predicates while walking one-based
 * selection or slide collections, and the selection-based ones return an empty list when no shapes
 * are selected. Shapes selected inside a group can take precedence over the top-level selection,
 * and id lookup recurses through nested groups on every slide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static class ShapePictureHelper
    {
        /// <summary>
        /// GetTagValue matches these tag names case-insensitively, and a shape counts as tagged
        /// only when the tag's value is exactly "1".
        /// </summary>
        public const string TagTitleKind = "EVNERIA_TITLE";

        public const string TagJournalFrame = "EVNERIA_JOURNAL_FRAME";

        public const string TagLabelKind = "EVNERIA_LABEL";

        /// <summary>
        /// Type codes compared with the integer read from a shape's Type property through dynamic
        /// access.
        /// </summary>
        private const int MsoLine = 9;
        private const int MsoLinkedPicture = 11;
        private const int MsoPicture = 13;
        private const int MsoAutoShape = 1;
        private const int MsoFreeform = 5;
        private const int MsoGroup = 6;
        private const int MsoTextBox = 17;
        private const int MsoGraphic = 28;
        private const int MsoLinkedGraphic = 29;
        private const int MsoChart = 3;
        private const int MsoEmbeddedOleObject = 7;
        private const int MsoLinkedOleObject = 10;

        /// <summary>
        /// Each lookup has its own guard, so if ActiveWindow throws, the first window in the
        /// one-based Windows collection is still tried; null when neither gives a window.
        /// </summary>
        internal static DocumentWindow TryGetUiDocumentWindow(Application app)
        {
            if (app == null) return null;
            try
            {
                if (app.ActiveWindow != null) return app.ActiveWindow;
            }
            catch { }
            try
            {
                DocumentWindows windows = app.Windows;
                if (windows != null && windows.Count >= 1) return windows[1];
            }
            catch { }
            return null;
        }

        /// <summary>
        /// A missing tag reads as an empty string, so untagged shapes give false.
        /// </summary>
        public static bool IsJournalLayoutFrame(Shape shape)
        {
            if (shape == null) return false;
            return string.Equals(GetTagValue(shape, TagJournalFrame), "1", StringComparison.Ordinal);
        }

        /// <summary>
        /// Journal frames are rejected before the type is read, so a tagged frame never counts even
        /// if it holds an image.
        /// </summary>
        public static bool IsPictureShape(Shape shape)
        {
            if (shape == null) return false;
            if (IsJournalLayoutFrame(shape)) return false;
            try
            {
                dynamic sh = shape;
                int type = (int)sh.Type;
                // These type codes are rejected outright before any picture test runs.
                if (type == MsoTextBox || type == MsoLine || type == MsoAutoShape ||
                    type == MsoFreeform || type == MsoGroup || type == 2 ||
                    type == 15 || type == 19)
                    return false;
                if (type == MsoPicture || type == MsoLinkedPicture)
                {
                    try { _ = sh.PictureFormat; return true; }
                    catch { return true; }
                }
                if (type == MsoGraphic || type == MsoLinkedGraphic) return true;
                // This type code counts only when its placeholder check succeeds.
                if (type == 14)
                    return TryPlaceholderContainsPicture(shape);
                // Charts and OLE objects fall through to false here; IsEmbeddedFigureObject
                // handles them.
                return false;
            }
            catch (ArgumentException) { return false; }
            catch { return false; }
        }

        /// <summary>
        /// A null PlaceholderFormat or any exception while reading it gives false.
        /// </summary>
        private static bool TryPlaceholderContainsPicture(Shape shape)
        {
            try
            {
                dynamic sh = shape;
                dynamic phObj = sh.PlaceholderFormat;
                if (phObj == null) return false;

                int phType = (int)phObj.Type;
                // Only the picture placeholder type counts as holding a picture; any other type, or
                // a read failure, gives false.
                if (phType == 18)
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Scans the one-based Tags collection and returns the first value whose name matches
        /// case-insensitively. A null value, a missing tag or an exception all give an empty
        /// string, so callers comparing with "1" treat every one of these cases as untagged.
        /// </summary>
        private static string GetTagValue(Shape sh, string name)
        {
            try
            {
                for (int i = 1; i <= sh.Tags.Count; i++)
                {
                    if (string.Equals(sh.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return sh.Tags.Value(i) ?? string.Empty;
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// True when either the label tag or the title tag has the value "1".
        /// </summary>
        public static bool IsPluginTaggedCaption(Shape shape)
        {
            if (shape == null) return false;
            return string.Equals(GetTagValue(shape, TagLabelKind), "1", StringComparison.Ordinal) ||
                   string.Equals(GetTagValue(shape, TagTitleKind), "1", StringComparison.Ordinal);
        }

        /// <summary>【機能用】排列 対象の画像 として扱えるかを判定する。</summary>
        public static bool IsArrangeTargetPicture(Shape shape)
        {
            if (shape == null) return false;
            // The exclusions run first, so a tagged caption, a frame or an inset picture is
            // rejected even when it would pass a later test.
            if (IsPluginTaggedCaption(shape) ||
                IsJournalLayoutFrame(shape))
                return false;
            if (InsetFigureTags.IsInsetPicture(shape))
                return false;
            // Font-sync groups are accepted before IsArrangeTargetGroup runs, so they qualify even
            // when smaller than its 8-point minimum.
            if (IsBrokenEmfImportGroup(shape))
                return true;
            if (IsArrangeTargetGroup(shape))
                return true;
            if (IsPictureShape(shape))
                return true;
            return IsEmbeddedFigureObject(shape);
        }

        /// <summary>【機能用】是非 排列 対象の群組・容器 として扱えるかを判定する。</summary>
        public static bool IsArrangeTargetGroup(Shape shape)
        {
            if (shape == null) return false;
            if (IsPluginTaggedCaption(shape) ||
                IsJournalLayoutFrame(shape))
                return false;
            try
            {
                dynamic sh = shape;
                // Only group shapes can pass; every other type returns false here.
                if ((int)sh.Type != MsoGroup)
                    return false;
                // A group below 8 points in either dimension is rejected: 100×6 fails, while 8×8
                // passes.
                if (shape.Width < 8f || shape.Height < 8f)
                    return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>【機能用】图表 或 OLE 对象（含外部嵌入）是否应视为论文插图；排除 Word 类 OLE。</summary>
        public static bool IsEmbeddedFigureObject(Shape shape)
        {
            if (shape == null) return false;
            if (IsJournalLayoutFrame(shape) || IsPluginTaggedCaption(shape)) return false;
            try
            {
                dynamic sh = shape;
                int t = (int)sh.Type;
                switch (t)
                {
                    case MsoChart:
                        // Charts need at least 8 points in both width and height; no ProgID is
                        // checked for them.
                        if (shape.Width < 8f || shape.Height < 8f) return false;
                        // Charts always qualify (no ProgID inspection needed)
                        return true;
                    case MsoEmbeddedOleObject:
                    case MsoLinkedOleObject:
                        if (shape.Width < 8f || shape.Height < 8f) return false;
                        string progId;
                        // An object is rejected only when its ProgID can be read and appears in
                        // the non-figure list. For example, "Word.Document.12" is rejected, while
                        // an object whose ProgID cannot be read is still accepted.
                        if (TryGetOleProgId(shape, out progId) && IsNonFigureOleProgId(progId))
                            return false;
                        return true;
                    default:
                        return false;
                }
            }
            catch (ArgumentException) { return false; }
            catch { return false; }
        }

        /// <summary>
        /// Returns true only when the ProgID is non-blank. Any failure while reading OLEFormat
        /// gives false with progId left null.
        /// </summary>
        private static bool TryGetOleProgId(Shape shape, out string progId)
        {
            progId = null;
            try
            {
                dynamic sh = shape;
                object oleObj = sh.OLEFormat;
                if (oleObj == null) return false;
                progId = ((dynamic)oleObj).ProgID as string;
                return !string.IsNullOrWhiteSpace(progId);
            }
            catch { return false; }
        }

        /// <summary>【機能用】是否为非插图型 OLE（电子表格、Word、邮件等）。</summary>
        private static bool IsNonFigureOleProgId(string progId)
        {
            if (string.IsNullOrWhiteSpace(progId))
                return false;

            // Prefix tests run on the trimmed id, so leading spaces do not defeat a match.
            string id = progId.Trim();
            // The chart tests run before the exclusion list, so any id containing "Chart" counts
            // as a figure even if it also starts with an excluded prefix.
            if (id.StartsWith("Excel.Chart", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("MSGraph.", StringComparison.OrdinalIgnoreCase) ||
                id.IndexOf("Chart", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;

            // Prefixes match case-insensitively, so "word.document.12" is excluded as well.
            if (id.StartsWith("Word.Document", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("Excel.Sheet", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("PowerPoint.", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("Package", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("Equation.", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("EquationNative", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("Outlook.", StringComparison.OrdinalIgnoreCase))
                return true;

            // Ids not in either list default to being treated as figures.
            return false;
        }

        /// <summary>【機能用】壊れた EMF インポート グループ として扱えるかを判定する。</summary>
        internal static bool IsBrokenEmfImportGroup(Shape shape) =>
            GroupScaleFontSyncService.IsFontSyncGroup(shape);

        /// <summary>
        /// Succeeds only when the direct Parent is a Shapes collection. Any other parent type, or
        /// an exception, returns false with shapes left null.
        /// </summary>
        internal static bool TryGetDirectParentShapes(Shape shape, out Shapes shapes)
        {
            shapes = null;
            if (shape == null)
                return false;

            try
            {
                if (shape.Parent is Shapes parent)
                {
                    shapes = parent;
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Walks up the Parent chain until it reaches a Slide. Shape parents are followed through
        /// the typed property and other objects through dynamic access; the walk stops at a null
        /// parent or a failed read and then returns null.
        /// </summary>
        public static Slide TryGetSlideFromShape(Shape shape)
        {
            if (shape == null) return null;
            try
            {
                object parent = shape.Parent;
                while (parent != null)
                {
                    if (parent is Slide slide) return slide;
                    if (parent is Shape ps) { parent = ps.Parent; continue; }
                    try { parent = ((dynamic)parent).Parent; }
                    catch { break; }
                }
            }
            catch { }
            return null;
        }

        /// <summary>【機能用】ターゲット 画像 群を収集し、後続処理に渡す一覧を返す。</summary>
        public static List<Shape> CollectTargetPictures(Application app, bool excludeNonPictureShapes)
        {
            List<Shape> list = new List<Shape>();
            // An empty list is returned unless the active window's view shows a slide.
            if (app == null || app.ActiveWindow?.View?.Slide == null) return list;
            Slide slide = (Slide)app.ActiveWindow.View.Slide;
            Selection sel = app.ActiveWindow.Selection;

            // A non-empty shape selection wins over the whole slide. Without the filter, every
            // selected shape is returned as is.
            if (sel.Type == PpSelectionType.ppSelectionShapes && sel.ShapeRange.Count > 0)
            {
                for (int i = 1; i <= sel.ShapeRange.Count; i++)
                {
                    Shape sh = sel.ShapeRange[i];
                    if (excludeNonPictureShapes)
                    {
                        if (IsArrangeTargetPicture(sh)) list.Add(sh);
                    }
                    else list.Add(sh);
                }
            }
            else
            {
                // With no shape selection the whole slide is scanned. Without the filter, only the
                // picture and embedded-figure tests apply here, so groups are not collected.
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    Shape sh = slide.Shapes[i];
                    if (excludeNonPictureShapes)
                    {
                        if (IsArrangeTargetPicture(sh)) list.Add(sh);
                    }
                    else if (IsPictureShape(sh) || IsEmbeddedFigureObject(sh)) list.Add(sh);
                }
            }
            return list;
        }

        /// <summary>
        /// Two or more selected arrange targets are returned directly. Otherwise the slide scan is
        /// used only if it finds at least two shapes. For example, one selected picture on a slide
        /// with three pictures gives the three slide shapes, but a slide yielding one gives back
        /// the single selected shape.
        /// </summary>
        internal static List<Shape> CollectPicturesForLayoutPatternInference(Application app, bool excludeNonPictureShapes)
        {
            List<Shape> selected = CollectSelectedTargetPictures(app);
            if (selected.Count >= 2)
                return selected;

            if (app == null || app.ActiveWindow?.View?.Slide == null)
                return selected;

            Slide slide = (Slide)app.ActiveWindow.View.Slide;
            List<Shape> list = new List<Shape>();
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Shape sh = slide.Shapes[i];
                if (excludeNonPictureShapes)
                {
                    if (IsArrangeTargetPicture(sh))
                        list.Add(sh);
                }
                else if (IsPictureShape(sh) || IsEmbeddedFigureObject(sh))
                    list.Add(sh);
            }
            if (list.Count < 2)
                return selected;
            return list;
        }

        /// <summary>【機能用】選択中の 画像 群を収集し、後続処理に渡す一覧を返す。</summary>
        public static List<Shape> CollectSelectedTargetPictures(Application app)
        {
            List<Shape> list = new List<Shape>();
            if (app == null || app.ActiveWindow?.View?.Slide == null) return list;
            Selection sel = app.ActiveWindow.Selection;
            // A text selection, no selection or an empty range gives an empty list.
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count == 0)
                return list;
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                Shape sh = sel.ShapeRange[i];
                if (IsArrangeTargetPicture(sh)) list.Add(sh);
            }
            return list;
        }

        /// <summary>【機能用】見出し アンカー として扱えるかを判定する。</summary>
        public static bool IsLabelAnchorShape(Shape shape)
        {
            if (shape == null) return false;
            if (IsPluginTaggedCaption(shape) ||
                IsJournalLayoutFrame(shape))
                return false;
            // Inset pictures are excluded before IsArrangeTargetPicture is consulted.
            if (InsetFigureTags.IsInsetPicture(shape)) return false;
            // Beyond arrange targets, any group is accepted whatever its size, including groups
            // under the 8-point limit that IsArrangeTargetGroup applies.
            if (IsArrangeTargetPicture(shape)) return true;
            try
            {
                dynamic sh = shape;
                return (int)sh.Type == MsoGroup;
            }
            catch { return false; }
        }

        public static List<Shape> CollectSelectedLabelAnchors(Application app)
        {
            List<Shape> list = new List<Shape>();
            if (app == null || app.ActiveWindow?.View?.Slide == null) return list;
            Selection sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count == 0)
                return list;
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                Shape sh = sel.ShapeRange[i];
                if (IsLabelAnchorShape(sh)) list.Add(sh);
            }
            return list;
        }

        public static bool IsTitleAnchorShape(Shape shape)
        {
            if (shape == null) return false;
            if (IsPluginTaggedCaption(shape) || IsJournalLayoutFrame(shape)) return false;
            try
            {
                dynamic sh = shape;
                int t = (int)sh.Type;
                // Every shape type except lines can anchor a title.
                if (t == MsoLine) return false;
                // A shape is dropped only when both dimensions are under 0.5 points, so a 0.3×50
                // shape still passes.
                if (shape.Width < 0.5f && shape.Height < 0.5f) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>【機能用】見出し アンカー 群を収集し、後続処理に渡す一覧を返す。</summary>
        public static List<Shape> CollectSelectedTitleAnchors(Application app)
        {
            List<Shape> list = new List<Shape>();
            if (app == null || app.ActiveWindow?.View?.Slide == null) return list;
            Selection sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count == 0)
                return list;
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                Shape sh = sel.ShapeRange[i];
                if (IsTitleAnchorShape(sh)) list.Add(sh);
            }
            return list;
        }

        public static List<Shape> CollectSelectedShapes(Application app)
        {
            List<Shape> list = new List<Shape>();
            // The selection comes through the UI window fallback, and the result is unfiltered.
            Selection sel = TryGetShapeSelection(app);
            if (sel == null || sel.ShapeRange.Count == 0) return list;
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
                list.Add(sel.ShapeRange[i]);
            return list;
        }

        /// <summary>【機能用】最優先で 選択済みの図形 群を収集し、後続処理に渡す一覧を返す。</summary>
        internal static List<Shape> CollectPrimarySelectedShapes(Application app)
        {
            List<Shape> list = new List<Shape>();
            Selection sel = TryGetShapeSelection(app);
            if (sel == null) return list;

            // Shapes selected inside a group take precedence over the top-level range. If no child
            // range is collected, a fresh top-level list is built instead.
            if (TryCollectChildShapeRange(sel, list))
                return list;

            return CollectSelectedShapes(app);
        }

        /// <summary>【機能用】図形 Range 選択 が成立しているかを判定する。</summary>
        internal static bool HasChildShapeRangeSelection(Application app)
        {
            // The list only serves as a sink; the result is whether at least one child shape was
            // collected.
            List<Shape> list = new List<Shape>();
            Selection sel = TryGetShapeSelection(app);
            return sel != null && TryCollectChildShapeRange(sel, list) && list.Count > 0;
        }

        private static Selection TryGetShapeSelection(Application app)
        {
            // Reads the selection through TryGetUiDocumentWindow rather than ActiveWindow, and
            // returns it only when it is a shape selection.
            Selection sel = TryGetUiDocumentWindow(app)?.Selection;
            if (sel == null || sel.Type != PpSelectionType.ppSelectionShapes)
                return null;
            return sel;
        }

        /// <summary>
        /// Reads ChildShapeRange dynamically. A null or non-ShapeRange value, a count of zero or
        /// less, or an exception gives false, and the caller then falls back to the top-level
        /// selection.
        /// </summary>
        private static bool TryCollectChildShapeRange(Selection selection, List<Shape> sink)
        {
            if (selection == null || sink == null)
                return false;

            try
            {
                dynamic childShapeRange = selection;
                if (!(childShapeRange.ChildShapeRange is ShapeRange currentRange))
                    return false;
                int count = currentRange.Count;
                if (count <= 0)
                    return false;
                for (int i = 1; i <= count; i++)
                    sink.Add(currentRange[i]);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>【機能用】位置 順 に並べ替え、先頭基準の配置指示へ渡す。</summary>
        public static List<Shape> SortByPosition(IEnumerable<Shape> shapes)
        {
            // Sorts by Top ascending and breaks ties by Left. For example, (Top 10, Left 50) comes
            // before (Top 10, Left 200), and (Top 9, Left 300) comes before both. Tops are
            // compared exactly, so 10.0 and 10.1 are ordered by Top alone.
            return shapes
                .OrderBy(s => s.Top)
                .ThenBy(s => s.Left)
                .ToList();
        }

        /// <summary>【機能用】名前 順 に並べ替え、安定した処理順を作る。</summary>
        public static List<Shape> SortByName(IEnumerable<Shape> shapes)
        {
            // Names are compared case-insensitively under the current culture. OrderBy is stable,
            // so shapes with equal names keep their input order.
            return shapes
                .OrderBy(s => s.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Slides are searched in order, and the first shape with a matching id is returned.
        /// </summary>
        public static Shape FindShapeById(Presentation pres, int id)
        {
            if (pres == null) return null;
            for (int p = 1; p <= pres.Slides.Count; p++)
            {
                Shape sh = FindShapeById(pres.Slides[p], id);
                if (sh != null) return sh;
            }
            return null;
        }

        /// <summary>【機能用】Id に一致する項目を検索し、該当要素を返す。</summary>
        public static Shape FindShapeById(Slide slide, int id)
        {
            if (slide == null) return null;
            return FindShapeByIdInShapes(slide.Shapes, id);
        }

        /// <summary>【機能用】IdInShapes に一致する項目を検索し、該当要素を返す。</summary>
        private static Shape FindShapeByIdInShapes(Shapes shapes, int id)
        {
            // Each top-level shape is compared first, and then its group items. A failure while
            // reading GroupItems just moves the search on to the next shape.
            for (int i = 1; i <= shapes.Count; i++)
            {
                Shape sh = shapes[i];
                if (sh.Id == id) return sh;
                try
                {
                    Shape nested = FindShapeByIdInGroup(sh.GroupItems, id);
                    if (nested != null) return nested;
                }
                catch { }
            }
            return null;
        }

        /// <summary>【機能用】IdInGroup に一致する項目を検索し、該当要素を返す。</summary>
        private static Shape FindShapeByIdInGroup(GroupShapes group, int id)
        {
            // Recurses depth-first, so a match inside a nested group is returned before later
            // siblings are checked.
            for (int i = 1; i <= group.Count; i++)
            {
                Shape sh = group[i];
                if (sh.Id == id) return sh;
                try
                {
                    Shape nested = FindShapeByIdInGroup(sh.GroupItems, id);
                    if (nested != null) return nested;
                }
                catch { }
            }
            return null;
        }
    }
}
