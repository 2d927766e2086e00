/*
 * Creates, numbers, restyles and deletes caption textboxes that sit on pictures or groups on the
 * active PowerPoint slide. A shape counts as a caption only when its EVNERIA_LABEL tag is "1". It
 * is tied to its picture by the shape Id in its EVNERIA_PIC_ID tag, which FindPictureForLabel and
 * FindLabelForPicture resolve and may rebind. The public entry points gather target shapes, then
 * share one pipeline: style each caption, place it at a corner of its picture, renumber every
 * caption on the slide in reading order, and bring all captions to the front. Caption text is
 * built from each caption's own EVNERIA_TEMPLATE tag, so that tag must be written before a
 * renumber for a new format to show. Reading order groups pictures into rows or columns, using a
 * tolerance derived from the median picture size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EVNERIA.Services;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static class ImageLabelService
    {
        /// <summary>
        /// Office tri-state and enum values passed as plain ints through late-bound calls: MsoTrue
        /// is -1, not 1; MsoGroup is the shape Type value of a group; MsoBringToFront is the ZOrder
        /// command; the last value is the horizontal textbox orientation.
        /// </summary>
        private const int MsoTrue = -1;
        private const int MsoFalse = 0;
        private const int MsoGroup = 6;
        private const int MsoBringToFront = 0;
        private const int MsoTextOrientationHorizontal = 1;

        /// <summary>
        /// Targets the current selection first. Only an empty selection falls back to
        /// CollectTargetPictures with true, and the method throws when both yield nothing.
        /// </summary>
        public static void AddLabels(PowerPoint.Application app, LabelOptions options)
        {
            // This guard recurs in the slide-level entry points: the null-conditional chain turns
            // any missing window, view or slide into one clear error instead of a COM null
            // dereference.
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var pictures = ShapePictureHelper.CollectSelectedLabelAnchors(app);
            if (pictures.Count == 0)
                pictures = ShapePictureHelper.CollectTargetPictures(app, true);
            if (pictures.Count == 0)
                throw new InvalidOperationException("请先选中图片或组合。");

            AddLabelsCore(slide, pictures, options);
        }

        /// <summary>仅处理当前选区中的图片/组合（不含退化为整屏收集），供「仅补全选中角标」使用。</summary>
        public static void AddLabelsForSelectedPicturesOnly(PowerPoint.Application app, LabelOptions options)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var pictures = ShapePictureHelper.CollectSelectedLabelAnchors(app);
            if (pictures.Count == 0)
                throw new InvalidOperationException("请先选中需要补充或更新角标的图片或组合。");

            AddLabelsCore(slide, pictures, options);
        }

        /// <summary>
        /// 图片进入新容器（如智能排列）后，原选区里的 Shape COM 可能失效；用稳定的 Id 在<strong>当前幻灯片</strong>上重新查找。
        /// </summary>
        public static void AddLabelsForPictureIds(PowerPoint.Application app, IReadOnlyList<int> pictureIds, LabelOptions options)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            if (pictureIds == null || pictureIds.Count == 0)
                throw new InvalidOperationException("没有可补角标的对象（内部：Id 列表为空）。");

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var pictures = new List<PowerPoint.Shape>();
            foreach (var id in pictureIds)
            {
                var s = ShapePictureHelper.FindShapeById(slide, id);
                if (s != null && ShapePictureHelper.IsLabelAnchorShape(s))
                    pictures.Add(s);
            }

            if (pictures.Count == 0)
                throw new InvalidOperationException("排列后未能在当前幻灯片上找到先前选中的图片或组合，请重新选中后再应用模板。");

            AddLabelsCore(slide, pictures, options);
        }

        /// <summary>
        /// Walks the pictures in the given order. A picture that already has a caption keeps it;
        /// extra duplicates are deleted inside FindLabelForPicture, and the kept caption is only
        /// restyled and retagged. A picture without a caption gets a new one numbered from
        /// nextNumber, which advances only on creation. Example: with StartNumber 0 and pictures A
        /// (captioned), B and C, Math.Max lifts the start to 1, so B gets 1 and C gets 2.
        /// </summary>
        private static void AddLabelsCore(PowerPoint.Slide slide, List<PowerPoint.Shape> pictures, LabelOptions options)
        {
            var nextNumber = Math.Max(1, options.StartNumber);
            foreach (var pic in pictures)
            {
                var existing = FindLabelForPicture(slide, pic.Id);
                if (existing != null)
                {
                    // With renumbering on, geometry is applied here as well; the final pass below
                    // repositions the caption again after its text changes.
                    if (options.AutoRenumber)
                        ApplyLabelGeometryAndStyle(existing, pic, options);
                    else
                    {
                        // The result is discarded. The call is made for its side effect of
                        // rebinding the caption to the outermost group around its picture, when
                        // that group is itself a label anchor.
                        FindPictureForLabel(slide, existing);
                        ApplyLabelVisualStyleOnly(existing, options);
                    }

                    // Stored so that a later RenumberAllLabelsOnSlide formats this caption with
                    // the current options.
                    SetTagValue(existing, "EVNERIA_TEMPLATE", LabelTextFormatting.EncodeTemplateTag(options));
                    continue;
                }

                var baseText = LabelTextFormatting.FormatFromOptions(options, nextNumber);
                CreateLabelShape(slide, pic, baseText, options);
                nextNumber++;
            }

            // Renumbering covers every caption on the slide, not only those touched above.
            // Geometry is reapplied after it because right and bottom anchors depend on the new
            // text's width and height.
            if (options.AutoRenumber)
            {
                RenumberAllLabelsOnSlide(slide, options);
                foreach (var lbl in CollectPluginLabels(slide))
                {
                    var p = FindPictureForLabel(slide, lbl);
                    // A caption whose picture no longer resolves keeps its position and is only
                    // restyled.
                    if (p != null)
                        ApplyLabelGeometryAndStyle(lbl, p, options);
                    else
                        ApplyLabelVisualStyleOnly(lbl, options);
                }
            }
            // Runs on every path through this method, so captions end above the pictures they mark
            // in z-order.
            BringAllPluginLabelsToFront(slide);
        }

        /// <summary>
        /// 将当前幻灯片上全部插件角标按<strong>阅读顺序</strong>编号并套用<strong>格式面板</strong>（字体/大小/颜色/粗斜体/填充等），
        /// 并把当前格式写入角标标签便于后续再应用。不依赖选中图片，供「应用格式」使用。
        /// </summary>
        public static void RefreshAllLabels(PowerPoint.Application app, LabelOptions options)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var labels = CollectPluginLabels(slide);
            if (labels.Count == 0)
                throw new InvalidOperationException("当前幻灯片没有本插件创建的标签，请先「添加标签」。");

            // The tag is written to every caption before renumbering, because
            // RenumberAllLabelsOnSlide reads each caption's own EVNERIA_TEMPLATE to build its
            // text; in the reverse order, the old format would be used.
            var tag = LabelTextFormatting.EncodeTemplateTag(options);
            foreach (var lbl in labels)
                SetTagValue(lbl, "EVNERIA_TEMPLATE", tag);

            if (options.AutoRenumber)
            {
                RenumberAllLabelsOnSlide(slide, options);
                // Collected again after renumbering. Each caption is then moved onto its resolved
                // picture, or only restyled when no picture is found.
                foreach (var lbl in CollectPluginLabels(slide))
                {
                    var p = FindPictureForLabel(slide, lbl);
                    if (p != null)
                        ApplyLabelGeometryAndStyle(lbl, p, options);
                    else
                        ApplyLabelVisualStyleOnly(lbl, options);
                }
            }
            else
            {
                // Without renumbering, numbers and positions stay as they are; FindPictureForLabel
                // is called only for its rebinding side effect.
                foreach (var lbl in labels)
                {
                    FindPictureForLabel(slide, lbl);
                    ApplyLabelVisualStyleOnly(lbl, options);
                }
            }

            BringAllPluginLabelsToFront(slide);
        }

        /// <summary>排列后若当前页存在插件角标，则按当前格式与阅读顺序刷新（用于智能排列在有角标时的自动对齐与再编号）。无角标则返回 false。</summary>
        public static bool TryRefreshAllLabelsIfAny(PowerPoint.Application app, LabelOptions options)
        {
            // Returns false instead of throwing, so callers can run it after any arrangement. The
            // count check keeps RefreshAllLabels from throwing on a slide without captions.
            if (app?.ActiveWindow?.View?.Slide == null)
                return false;

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var labels = CollectPluginLabels(slide);
            if (labels.Count == 0)
                return false;

            RefreshAllLabels(app, options);
            return true;
        }

        /// <summary>
        /// Rewrites only caption texts, using a new LabelOptions with just the template set. Every
        /// other option is whatever a fresh LabelOptions holds, and fonts and positions are left
        /// alone.
        /// </summary>
        public static void UpdateAllLabels(PowerPoint.Application app, LabelTemplateKind template)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            RenumberAllLabelsOnSlide(slide, new LabelOptions { Template = template });
        }

        /// <summary>
        /// The returned count is of captions found; a Delete that throws is swallowed and still
        /// counted.
        /// </summary>
        public static int ClearLabelsOnCurrentSlide(PowerPoint.Application app)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var labels = CollectPluginLabels(slide);
            foreach (var lbl in labels)
            {
                try { lbl.Delete(); } catch { }
            }

            return labels.Count;
        }

        /// <summary>删除选区中的角标，以及所选图片/组合对应的角标。</summary>
        public static int ClearLabelsInSelection(PowerPoint.Application app)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            // Requires a shape selection; text or slide selections are rejected before any lookup.
            var selection = app.ActiveWindow.Selection;
            if (selection == null ||
                selection.Type != PowerPoint.PpSelectionType.ppSelectionShapes ||
                selection.ShapeRange == null ||
                selection.ShapeRange.Count < 1)
                throw new InvalidOperationException("请先框选或点选图片/角标。");

            var slide = (PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var toDelete = new List<PowerPoint.Shape>();
            // seenIds keeps one caption from being deleted twice when both it and its picture are
            // selected.
            var seenIds = new HashSet<int>();

            void AddUnique(PowerPoint.Shape sh)
            {
                if (sh == null || !seenIds.Add(sh.Id))
                    return;
                toDelete.Add(sh);
            }

            for (var i = 1; i <= selection.ShapeRange.Count; i++)
            {
                var sh = (PowerPoint.Shape)selection.ShapeRange[i];
                // A selected caption is deleted directly. A selected anchor adds every caption
                // whose EVNERIA_PIC_ID equals its exact Id.
                if (GetTagValue(sh, "EVNERIA_LABEL") == "1")
                {
                    AddUnique(sh);
                    continue;
                }

                if (ShapePictureHelper.IsLabelAnchorShape(sh))
                {
                    // The comparison is ordinal on the invariant-culture text of the Id, so
                    // captions bound to shapes nested inside a selected group are not matched
                    // here.
                    var picId = sh.Id.ToString(CultureInfo.InvariantCulture);
                    for (var j = 1; j <= slide.Shapes.Count; j++)
                    {
                        var cand = slide.Shapes[j];
                        if (GetTagValue(cand, "EVNERIA_LABEL") != "1")
                            continue;
                        if (!string.Equals(GetTagValue(cand, "EVNERIA_PIC_ID"), picId, StringComparison.Ordinal))
                            continue;
                        AddUnique(cand);
                    }
                }
            }

            if (toDelete.Count == 0)
                throw new InvalidOperationException("所选区域未找到插件角标。");

            // Deletion waits until collection ends, so the slide's shape indexes stay stable
            // during the scans above.
            foreach (var lbl in toDelete)
            {
                try { lbl.Delete(); } catch { }
            }

            return toDelete.Count;
        }

        /// <summary>
        /// Scans by 1-based index, as PowerPoint collections are indexed, so the result follows the
        /// slide's z-order.
        /// </summary>
        private static List<PowerPoint.Shape> CollectPluginLabels(PowerPoint.Slide slide)
        {
            var list = new List<PowerPoint.Shape>();
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var sh = slide.Shapes[i];
                if (GetTagValue(sh, "EVNERIA_LABEL") == "1")
                    list.Add(sh);
            }

            return list;
        }

        private static void CreateLabelShape(PowerPoint.Slide slide, PowerPoint.Shape pic, string text, LabelOptions options)
        {
            // Starts as a small box at the picture's top-left plus the offsets; the real position
            // is set by PositionLabelOnPicture after styling.
            PowerPoint.Shape box = (PowerPoint.Shape)((dynamic)slide).Shapes.AddTextbox(
                MsoTextOrientationHorizontal,
                pic.Left + options.OffsetXpt, pic.Top + options.OffsetYpt, 4f, 12f);
            // The tags go on before the text, so the shape is already a recognised caption bound
            // to pic.
            box.Tags.Add("EVNERIA_LABEL", "1");
            SemPictureBindIdService.BindCompanion(box, pic);
            box.Tags.Add("EVNERIA_TEMPLATE", LabelTextFormatting.EncodeTemplateTag(options));
            box.TextFrame.TextRange.Text = text;
            // Styling comes before positioning because PositionLabelOnPicture reads the box's
            // Width and Height, which must reflect the styled size for right and bottom anchors.
            ApplyLabelVisualStyleOnly(box, options);
            PositionLabelOnPicture(box, pic, options);
            BringLabelToFront(box);
        }

        /// <summary>
        /// Order matters: style first so the size used for anchoring is final, then position, then
        /// z-order.
        /// </summary>
        private static void ApplyLabelGeometryAndStyle(PowerPoint.Shape label, PowerPoint.Shape pic, LabelOptions options)
        {
            ApplyLabelVisualStyleOnly(label, options);
            PositionLabelOnPicture(label, pic, options);
            BringLabelToFront(label);
        }

        /// <summary>
        /// Places the caption inside one corner of the picture's box, then shifts it by the
        /// offsets. Right and bottom anchors subtract the caption size so the caption stays inside.
        /// Example: a picture at 100,50 sized 200x150, a 20x14 caption and offsets 4,4 give left
        /// 284 and top 54 for PictureTopRight, and top 190 for PictureBottomRight.
        /// </summary>
        private static void PositionLabelOnPicture(PowerPoint.Shape label, PowerPoint.Shape pic, LabelOptions options)
        {
            var ox = options.OffsetXpt;
            var oy = options.OffsetYpt;
            var picW = pic.Width;
            var picH = pic.Height;
            var labW = label.Width;
            var labH = label.Height;

            float left;
            float top;

            switch (options.Anchor)
            {
                case LabelAnchor.PictureTopRight:
                    left = pic.Left + picW - labW + ox;
                    top = pic.Top + oy;
                    break;
                case LabelAnchor.PictureBottomLeft:
                    left = pic.Left + ox;
                    top = pic.Top + picH - labH + oy;
                    break;
                case LabelAnchor.PictureBottomRight:
                    left = pic.Left + picW - labW + ox;
                    top = pic.Top + picH - labH + oy;
                    break;
                // Any other anchor value is treated as top-left.
                default:
                    left = pic.Left + ox;
                    top = pic.Top + oy;
                    break;
            }

            label.Left = left;
            label.Top = top;
        }

        /// <summary>
        /// Failures from ZOrder are ignored, so a caption that cannot be reordered stays where it
        /// is.
        /// </summary>
        private static void BringLabelToFront(PowerPoint.Shape label)
        {
            if (label == null)
                return;
            try
            {
                ((dynamic)label).ZOrder(MsoBringToFront);
            }
            catch
            {
            }
        }

        private static void BringAllPluginLabelsToFront(PowerPoint.Slide slide)
        {
            if (slide == null)
                return;
            foreach (var lbl in CollectPluginLabels(slide))
                BringLabelToFront(lbl);
        }

        /// <summary>
        /// Resolves the caption's EVNERIA_PIC_ID tag to a shape. A missing or non-integer tag, an
        /// unknown Id, or a shape that is not a label anchor all give null. When the picture sits
        /// inside a group that is itself an anchor, the caption is rebound to that outermost group
        /// and the group is returned.
        /// </summary>
        private static PowerPoint.Shape FindPictureForLabel(PowerPoint.Slide slide, PowerPoint.Shape label)
        {
            var idTag = GetTagValue(label, "EVNERIA_PIC_ID");
            if (string.IsNullOrEmpty(idTag) || !int.TryParse(idTag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var picId))
                return null;

            var picShape = ShapePictureHelper.FindShapeById(slide, picId);
            if (picShape == null || !ShapePictureHelper.IsLabelAnchorShape(picShape))
                return null;

            var anchor = PreferTopLevelLabelAnchor(slide, picShape);
            // Rebinding only when the anchor differs avoids rewriting the binding on every lookup.
            if (anchor != null && anchor.Id != picShape.Id)
                SemPictureBindIdService.BindCompanion(label, anchor);
            return anchor;
        }

        /// <summary>
        /// Climbs ParentGroup links to the outermost enclosing group. An exception or a null ends
        /// the climb, and 32 steps cap it. Falls back to the given shape when there is no parent or
        /// when the top group is not a label anchor.
        /// </summary>
        private static PowerPoint.Shape PreferTopLevelLabelAnchor(PowerPoint.Slide slide, PowerPoint.Shape anchor)
        {
            if (slide == null || anchor == null)
                return anchor;

            try
            {
                PowerPoint.Shape best = null;
                dynamic current = anchor;
                for (var safety = 0; safety < 32; safety++)
                {
                    PowerPoint.Shape parent = null;
                    try
                    {
                        parent = current.ParentGroup as PowerPoint.Shape;
                    }
                    catch
                    {
                        break;
                    }

                    if (parent == null)
                        break;
                    best = parent;
                    current = parent;
                }

                if (best != null && ShapePictureHelper.IsLabelAnchorShape(best))
                    return best;
            }
            catch
            {
            }

            return anchor;
        }

        /// <summary>
        /// Accepts captions bound to the picture itself or, for a group, to any shape nested in it,
        /// so a caption bound to a picture before grouping is still found. The first match in slide
        /// order is kept, and every later match is deleted. Example: for group 30 holding pictures
        /// 31 and 32, with captions tagged 31 and then 30, the caption for 31 is kept, the other is
        /// deleted, and the kept one is rebound to 30 when the group is a label anchor.
        /// </summary>
        private static PowerPoint.Shape FindLabelForPicture(PowerPoint.Slide slide, int pictureId)
        {
            var validPictureIds = new HashSet<int> { pictureId };
            var pictureShape = ShapePictureHelper.FindShapeById(slide, pictureId);
            if (pictureShape != null)
            {
                try
                {
                    if ((int)((dynamic)pictureShape).Type == MsoGroup)
                        CollectDescendantShapeIds(pictureShape, validPictureIds);
                }
                catch
                {
                }
            }

            PowerPoint.Shape first = null;
            var duplicates = new List<PowerPoint.Shape>();
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var sh = slide.Shapes[i];
                if (GetTagValue(sh, "EVNERIA_LABEL") != "1")
                    continue;
                var idTag = GetTagValue(sh, "EVNERIA_PIC_ID");
                if (string.IsNullOrEmpty(idTag) ||
                    !int.TryParse(idTag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var labelPicId))
                    continue;
                if (!validPictureIds.Contains(labelPicId))
                    continue;

                if (first == null)
                    first = sh;
                else
                    duplicates.Add(sh);
            }

            // Deletion happens after the scan, so the indexes used in the loop stay valid.
            foreach (var d in duplicates)
                d.Delete();

            // Rebinds the surviving caption to pictureId when its tag names a nested shape or
            // otherwise differs.
            if (first != null && pictureShape != null && ShapePictureHelper.IsLabelAnchorShape(pictureShape) &&
                !string.Equals(GetTagValue(first, "EVNERIA_PIC_ID"), pictureId.ToString(CultureInfo.InvariantCulture), StringComparison.Ordinal))
            {
                SemPictureBindIdService.BindCompanion(first, pictureShape);
            }

            return first;
        }

        /// <summary>
        /// Adds the Id of every nested shape, at any depth, into sink. A child that cannot be read
        /// is skipped, and any other failure ends the walk quietly with what was collected so far.
        /// </summary>
        private static void CollectDescendantShapeIds(PowerPoint.Shape group, ISet<int> sink)
        {
            if (group == null || sink == null)
                return;
            try
            {
                var items = group.GroupItems;
                for (var i = 1; i <= items.Count; i++)
                {
                    PowerPoint.Shape child;
                    try
                    {
                        child = items[i];
                    }
                    catch
                    {
                        continue;
                    }

                    sink.Add(child.Id);
                    try
                    {
                        if ((int)((dynamic)child).Type == MsoGroup)
                            CollectDescendantShapeIds(child, sink);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets font, paragraph spacing, alignment, outline and fill. Font name and size fall back
        /// to Arial and 12 pt when unset or not positive. Italic, color, paragraphs and fill each
        /// sit in their own try block, so one failed property does not stop the rest.
        /// </summary>
        private static void ApplyLabelVisualStyleOnly(PowerPoint.Shape box, LabelOptions options)
        {
            dynamic range = box.TextFrame.TextRange;
            range.Font.Name = string.IsNullOrEmpty(options.FontName) ? "Arial" : options.FontName;
            range.Font.Size = options.FontSizePt > 0 ? options.FontSizePt : 12f;
            range.Font.Bold = options.Bold ? MsoTrue : MsoFalse;
            try
            {
                range.Font.Italic = options.Italic ? MsoTrue : MsoFalse;
            }
            catch
            {
            }
            try
            {
                var font = range.Font;
                font.Color.RGB = options.FontColorOleRgb;
            }
            catch
            {
            }

            try
            {
                // Spacing is zeroed and text left-aligned in every paragraph, so these settings
                // are in place before TightenCaptionLabelToText runs on the box.
                int count = (int)range.Paragraphs().Count;
                for (var i = 1; i <= count; i++)
                {
                    try
                    {
                        var pf = range.Paragraphs(i).ParagraphFormat;
                        pf.SpaceBefore = 0f;
                        pf.SpaceAfter = 0f;
                        pf.Alignment = PowerPoint.PpParagraphAlignment.ppAlignLeft;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            ScaleLabelTextFormatHelper.TightenCaptionLabelToText(box);

            try
            {
                // The outline is always hidden; the fill shows only when HasFill is set.
                dynamic line = box.Line;
                line.Visible = MsoFalse;
                dynamic fill = box.Fill;
                if (options != null && options.HasFill)
                {
                    fill.Visible = MsoTrue;
                    try { fill.Solid(); } catch { }
                    try
                    {
                        fill.ForeColor.RGB = options.FillColorOleRgb;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Transparency is clamped to 0..0.95, so the fill never becomes fully
                        // clear. Example: -0.2 becomes 0, and 1.0 becomes 0.95.
                        var t = options.FillTransparency;
                        if (t < 0)
                            t = 0;
                        if (t > 0.95f)
                            t = 0.95f;
                        fill.Transparency = t;
                    }
                    catch
                    {
                    }
                }
                else
                {
                    fill.Visible = MsoFalse;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the median of the values, or 72 when there are none. Example: 3, 1, 2 gives 2;
        /// 4, 1, 3, 2 sorts to 1, 2, 3, 4 and gives (2 + 3) / 2 = 2.5.
        /// </summary>
        private static double MedianDouble(IReadOnlyList<double> values)
        {
            if (values == null || values.Count == 0)
                return 72d;
            var sorted = values.OrderBy(v => v).ToList();
            var mid = sorted.Count / 2;
            if (sorted.Count % 2 == 1)
                return sorted[mid];
            return (sorted[mid - 1] + sorted[mid]) * 0.5;
        }

        /// <summary>
        /// ColumnMajor bands by Left first; any other value takes the row-major path.
        /// </summary>
        private static List<PowerPoint.Shape> OrderPicturesInReadingOrder(IReadOnlyList<PowerPoint.Shape> pictures, LabelReadingOrder order)
        {
            if (order == LabelReadingOrder.ColumnMajor)
                return OrderPicturesColumnMajorReadingOrder(pictures);
            return OrderPicturesRowMajorReadingOrder(pictures);
        }

        private static List<PowerPoint.Shape> OrderPicturesRowMajorReadingOrder(IReadOnlyList<PowerPoint.Shape> pictures)
        {
            return OrderPicturesBandMajorReadingOrder(pictures, primaryIsTop: true);
        }

        private static List<PowerPoint.Shape> OrderPicturesColumnMajorReadingOrder(IReadOnlyList<PowerPoint.Shape> pictures)
        {
            return OrderPicturesBandMajorReadingOrder(pictures, primaryIsTop: false);
        }

        /// <summary>
        /// 按「阅读顺序」优先级给图片排队：行优先——先从上到下分带（左到右读完再下一行）；列优先——先从左到右分列（上到下读完再下一列）。
        /// 只根据 Top/Left 的相对位置，不要求组织得整齐。
        /// </summary>
        private static List<PowerPoint.Shape> OrderPicturesBandMajorReadingOrder(IReadOnlyList<PowerPoint.Shape> pictures, bool primaryIsTop)
        {
            if (pictures == null || pictures.Count == 0)
                return new List<PowerPoint.Shape>();
            if (pictures.Count == 1)
                return new List<PowerPoint.Shape> { pictures[0] };

            // Pri is the picture's size along the banding axis (height for rows, width for
            // columns), or 36 when it cannot be read. Ord is the banding coordinate, and TieKey
            // orders pictures within a band.
            double Pri(PowerPoint.Shape s)
            {
                try { return primaryIsTop ? s.Height : s.Width; } catch { return 36d; }
            }

            double Ord(PowerPoint.Shape s)
            {
                return primaryIsTop ? Top(s) : Left(s);
            }

            double TieKey(PowerPoint.Shape s)
            {
                return primaryIsTop ? Left(s) : Top(s);
            }

            // The band tolerance is 22% of the median size, with a floor of 12 pt, and sizes near
            // zero are ignored. Example: heights 100, 120 and 80 give a median of 100 and a
            // tolerance of 22. With tops 10, 25 and 40, the first two share a row (25 <= 10 + 22),
            // and 40 opens a new row.
            var priList = pictures.Select(Pri).Where(h => h > 0.001).ToList();
            var rep = MedianDouble(priList.Count > 0 ? priList : new List<double> { 72d });
            var bandScapegoat = Math.Max(12d, rep * 0.22);

            // Sorting by Ord first means each picture is compared only with the newest band, so it
            // either joins that band or starts the next one.
            var sorted = pictures.OrderBy(Ord).ThenBy(TieKey).ToList();
            var bands = new List<List<PowerPoint.Shape>>();
            var bandMinPrimary = new List<double>();
            foreach (var s in sorted)
            {
                var po = Ord(s);
                if (bands.Count == 0)
                {
                    bands.Add(new List<PowerPoint.Shape> { s });
                    bandMinPrimary.Add(po);
                    continue;
                }

                var bi = bands.Count - 1;
                // Distance is measured from the band's smallest coordinate, not from its last
                // member, so a gradual slope cannot chain a whole slide into one band.
                if (po <= bandMinPrimary[bi] + bandScapegoat)
                {
                    bands[bi].Add(s);
                    if (po < bandMinPrimary[bi])
                        bandMinPrimary[bi] = po;
                }
                else
                {
                    bands.Add(new List<PowerPoint.Shape> { s });
                    bandMinPrimary.Add(po);
                }
            }

            // Bands are read in order of their starting coordinate, and pictures within a band by
            // TieKey.
            var bandOrder = Enumerable.Range(0, bands.Count).OrderBy(i => bandMinPrimary[i]).ToList();
            var flat = new List<PowerPoint.Shape>();
            foreach (var bi in bandOrder)
            {
                foreach (var s in bands[bi].OrderBy(TieKey))
                    flat.Add(s);
            }

            return flat;
        }

        private static List<PowerPoint.Shape> SortLabelsByAssociatedPictureReadingOrder(PowerPoint.Slide slide, IEnumerable<PowerPoint.Shape> labels, LabelReadingOrder readingOrder)
            => SortLabelsByAssociatedPictureReadingOrder(slide, labels, null, readingOrder);

        /// <summary>
        /// Orders captions by the rank of their picture. Ids from preferredPictureIdOrder that are
        /// present come first, in that order, and the remaining pictures follow in reading order.
        /// Captions sharing a picture are ordered by their own Id. Captions with no resolvable
        /// picture go last, by Top and then Left.
        /// </summary>
        private static List<PowerPoint.Shape> SortLabelsByAssociatedPictureReadingOrder(PowerPoint.Slide slide, IEnumerable<PowerPoint.Shape> labels, IReadOnlyList<int> preferredPictureIdOrder, LabelReadingOrder readingOrder = LabelReadingOrder.RowMajor)
        {
            // FindPictureForLabel may also rebind captions to outer groups here, as a side effect.
            var pairs = labels.Select(l => (Label: l, Pic: FindPictureForLabel(slide, l))).ToList();
            var orphans = pairs.Where(x => x.Pic == null).OrderBy(x => x.Label.Top).ThenBy(x => x.Label.Left).Select(x => x.Label).ToList();
            var matched = pairs.Where(x => x.Pic != null).ToList();

            if (matched.Count == 0)
                return orphans;

            // Several captions may resolve to one picture, so pictures are deduplicated by Id
            // before ranking.
            var distinctPics = matched.Select(x => x.Pic).GroupBy(p => p.Id).Select(g => g.First()).ToList();
            var picRank = new Dictionary<int, int>();
            var nextRank = 0;
            if (preferredPictureIdOrder != null)
            {
                foreach (var id in preferredPictureIdOrder)
                {
                    // Ids repeated in the list, or with no caption on this slide, take no rank.
                    if (!picRank.ContainsKey(id) && distinctPics.Any(p => p.Id == id))
                        picRank[id] = nextRank++;
                }
            }

            var unranked = distinctPics.Where(p => !picRank.ContainsKey(p.Id)).ToList();
            foreach (var shapePic in OrderPicturesInReadingOrder(unranked, readingOrder))
                picRank[shapePic.Id] = nextRank++;

            var matchedSorted = matched
                .OrderBy(x => picRank.TryGetValue(x.Pic.Id, out var r) ? r : int.MaxValue)
                .ThenBy(x => x.Label.Id)
                .Select(x => x.Label)
                .ToList();

            return matchedSorted.Concat(orphans).ToList();
        }

        /// <summary>供阅读顺序编号使用：将智能排布得到的元素列表摊平为图片形状 ID 序列（不依赖幻灯片扫描）。</summary>
        public static IReadOnlyList<int> FlattenPictureIdsFromStructurePlan(ArrangeStructurePlan plan)
        {
            var ordered = new List<int>();
            if (plan == null)
                return ordered;
            var seen = new HashSet<int>();
            // Keeps the first occurrence of each ShapeId in reading order and skips null figures
            // and Id 0. Example: 5, 0, 7, 5 gives 5, 7.
            foreach (var f in plan.EnumerateFiguresInReadingOrder())
            {
                if (f == null || f.ShapeId == 0)
                    continue;
                if (seen.Add(f.ShapeId))
                    ordered.Add(f.ShapeId);
            }

            return ordered;
        }

        /// <summary>
        /// 在智能排布等结束后调用：优先按<strong>传入的</strong>图片 ID 序列为角标编号（与排布结果一致），其余图片按阅读顺序排在其后。
        /// </summary>
        public static void RenumberAllLabelsByPictureIdOrder(PowerPoint.Application app, LabelOptions fallbackOptions, IReadOnlyList<int> preferredPictureIdOrder)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            // Null options fall back to a new LabelOptions.
            RenumberAllLabelsOnSlide((PowerPoint.Slide)app.ActiveWindow.View.Slide, fallbackOptions ?? new LabelOptions(), preferredPictureIdOrder);
        }

        private static void RenumberAllLabelsOnSlide(PowerPoint.Slide slide, LabelOptions fallbackOptions)
            => RenumberAllLabelsOnSlide(slide, fallbackOptions, null);

        /// <summary>
        /// Only text changes here. Each caption's own EVNERIA_TEMPLATE tag, together with
        /// fallbackOptions, is passed to FormatFromTag. Numbering starts at StartNumber, at least
        /// 1, and rises by one per caption in sorted order, orphaned captions included.
        /// </summary>
        private static void RenumberAllLabelsOnSlide(PowerPoint.Slide slide, LabelOptions fallbackOptions, IReadOnlyList<int> preferredPictureIdOrder)
        {
            var labels = CollectPluginLabels(slide);
            var ordered = SortLabelsByAssociatedPictureReadingOrder(slide, labels, preferredPictureIdOrder,
                fallbackOptions?.ReadingOrder ?? LabelReadingOrder.RowMajor);
            var number = Math.Max(1, fallbackOptions?.StartNumber ?? 1);

            foreach (var lbl in ordered)
            {
                var tag = GetTagValue(lbl, "EVNERIA_TEMPLATE");
                lbl.TextFrame.TextRange.Text = LabelTextFormatting.FormatFromTag(tag, number, fallbackOptions);
                // The text length changes with the number, so the box is tightened after every
                // rewrite; positions are not updated here.
                ScaleLabelTextFormatHelper.TightenCaptionLabelToText(lbl);
                number++;
            }
        }

        /// <summary>
        /// Replaces a tag: scanning from the end, the first name that matches case-insensitively is
        /// deleted, and then the value is added anew. Errors while reading a tag name are skipped.
        /// </summary>
        private static void SetTagValue(PowerPoint.Shape shape, string name, string value)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
                return;
            for (var i = shape.Tags.Count; i >= 1; i--)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                    {
                        shape.Tags.Delete(shape.Tags.Name(i));
                        break;
                    }
                }
                catch
                {
                }
            }
            shape.Tags.Add(name, value);
        }

        /// <summary>
        /// Returns the value of the first tag whose name matches case-insensitively. Returns null
        /// when the tag is absent or when the shape, its Tags or the name is missing, so callers
        /// can compare with "1" or call TryParse without extra checks.
        /// </summary>
        private static string GetTagValue(PowerPoint.Shape shape, string name)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
                return null;
            for (var i = 1; i <= shape.Tags.Count; i++)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return shape.Tags.Value(i);
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Both wrap AccumulateLeftTop, and the flag passed picks the axis: true for Left.
        /// </summary>
        internal static double Top(PowerPoint.Shape s)
        {
            return FigureRegionExportHelper.AccumulateLeftTop(s, false);
        }

        internal static double Left(PowerPoint.Shape s)
        {
            return FigureRegionExportHelper.AccumulateLeftTop(s, true);
        }

        /// <summary>计算图片选区外接盒时，把本页同属本插件、且角标 EVNERIA_PIC_ID 落在选中的图片形状上的角标矩形并入。</summary>
        internal static void UnionTopLeftWithPluginLabels(
            PowerPoint.Slide slide,
            IReadOnlyList<PowerPoint.Shape> selectedPictures,
            ref float minLeft,
            ref float minTop)
        {
            // Only lowers minLeft and minTop, so the refs must already hold the pictures' bounds.
            // Only captions whose EVNERIA_PIC_ID parses to the exact Id of a selected shape count;
            // captions bound to shapes nested in a selected group are not included.
            if (slide == null || selectedPictures == null || selectedPictures.Count == 0)
                return;

            var picIds = new HashSet<int>();
            foreach (var p in selectedPictures)
            {
                if (p != null)
                    picIds.Add(p.Id);
            }

            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var sh = slide.Shapes[i];
                if (GetTagValue(sh, "EVNERIA_LABEL") != "1")
                    continue;
                if (!int.TryParse(GetTagValue(sh, "EVNERIA_PIC_ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                    continue;
                if (!picIds.Contains(pid))
                    continue;

                var l = (float)sh.Left;
                var t = (float)sh.Top;
                if (l < minLeft)
                    minLeft = l;
                if (t < minTop)
                    minTop = t;
            }
        }

        /// <summary>并上所选图片角标矩形（Left、Top、Right、Bottom），与 ShapePictureHelper 的外接盒策略一致。</summary>
        internal static void UnionBoundsWithPluginLabels(
            PowerPoint.Slide slide,
            IReadOnlyList<PowerPoint.Shape> selectedPictures,
            ref float minLeft,
            ref float minTop,
            ref float maxRight,
            ref float maxBottom)
        {
            // Uses the same matching rule as UnionTopLeftWithPluginLabels but extends all four
            // edges. Example: bounds from 100,50 to 300,200 and a 20x14 caption at 290,190 push
            // maxRight to 310 and maxBottom to 204.
            if (slide == null || selectedPictures == null || selectedPictures.Count == 0)
                return;

            var picIds = new HashSet<int>();
            foreach (var p in selectedPictures)
            {
                if (p != null)
                    picIds.Add(p.Id);
            }

            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var sh = slide.Shapes[i];
                if (GetTagValue(sh, "EVNERIA_LABEL") != "1")
                    continue;
                if (!int.TryParse(GetTagValue(sh, "EVNERIA_PIC_ID"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pid))
                    continue;
                if (!picIds.Contains(pid))
                    continue;

                var l = (float)sh.Left;
                var t = (float)sh.Top;
                var r = (float)(sh.Left + sh.Width);
                var b = (float)(sh.Top + sh.Height);
                if (l < minLeft)
                    minLeft = l;
                if (t < minTop)
                    minTop = t;
                if (r > maxRight)
                    maxRight = r;
                if (b > maxBottom)
                    maxBottom = b;
            }
        }
    }
}
