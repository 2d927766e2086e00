/*
 * Keeps quick scale bars placed on their pictures after a picture moves, resizes or is replaced.
 * Both sync entry points first try to rebind stale picture links on the slide. They then gather
 * the slide's shapes recursively, keep those whose quick-scale tag is exactly "1", match them to a
 * picture, and pass each set to a core routine. That routine either repositions a tagged group or
 * lays out a line and a text box in the picture's bottom-right corner. Inset copies carry a tagged
 * margin fraction, which the inset resolver turns back into points for both the layout and the
 * label-width clamp.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class QuickScaleBarService
    {
        /// <summary>
        /// Returns false for a null box or if any late-bound setting throws, so a partly applied
        /// format also reports false; true means every font setting and the gap tag were written.
        /// </summary>
        private static bool TryApplyTextFormat(Shape box, SemScaleBarFormatFile format)
        {
            if (box == null)
            {
                return false;
            }

            try
            {
                dynamic tr = box.TextFrame.TextRange;
                // A blank or whitespace font name falls back to LabelFontName.
                tr.Font.Name = string.IsNullOrWhiteSpace(format.FontName) ? LabelFontName : format.FontName;
                // Sizes below 4 pt are raised, so 2.5 becomes 4.
                tr.Font.Size = (float)Math.Max(4.0, format.FontSizePt);
                // Office tri-state values use -1 for true and 0 for false.
                tr.Font.Bold = format.FontBold ? -1 : 0;
                tr.Font.Italic = format.FontItalic ? -1 : 0;
                tr.Font.Color.RGB = format.FontColorOleRgb;
                tr.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
                // The gap is written with the invariant culture so it reads back the same under
                // any locale.
                SetTagSafe(box, TagVGapPt, format.TextLineGapPt.ToString(System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void SyncQuickScaleBarsToPictures(Slide slide)
        {
            if (slide == null)
            {
                return;
            }

            // A failed rebind is swallowed so syncing still runs with the current bindings.
            try
            {
                SemPictureBindIdService.RebindStaleOnSlide(slide);
            }
            catch
            {
                // ignore
            }

            List<Shape> all = new List<Shape>();
            AppendShapesRecursive(slide.Shapes, all);
            // Scale-bar shapes are bucketed by the Id of the picture they resolve to, so several
            // parts of one bar are synced together.
            Dictionary<int, List<Shape>> byPic = new Dictionary<int, List<Shape>>();
            foreach (Shape s in all)
            {
                if (!string.Equals(GetTag(s, TagQuickScale), "1", StringComparison.Ordinal))
                {
                    continue;
                }

                Shape pic = SemPictureBindIdService.ResolveBoundPicture(slide, s);
                if (pic == null)
                {
                    continue;
                }

                if (!byPic.TryGetValue(pic.Id, out List<Shape> list))
                {
                    list = new List<Shape>();
                    byPic[pic.Id] = list;
                }

                list.Add(s);
            }

            foreach (KeyValuePair<int, List<Shape>> kv in byPic)
            {
                // The picture is looked up again by Id and skipped unless it is still a picture
                // shape.
                Shape pic = ShapePictureHelper.FindShapeById(slide, kv.Key);
                if (pic == null || !ShapePictureHelper.IsPictureShape(pic))
                {
                    continue;
                }

                SyncScaleBarsForPictureCore(slide, pic, kv.Value);
            }

            // Replicated decorations are synced after the quick bars.
            SemScaleReplicationService.SyncAppliedDecorationsToPictures(slide);
        }

        /// <summary>
        /// 在幻灯片已写入底行比例尺的情况下，若图片刚被换新（Id 变化）仍刷新位置。
        /// </summary>
        public static void SyncScaleBarsForPicture(Slide slide, Shape picture)
        {
            if (slide == null || picture == null)
            {
                return;
            }

            try
            {
                SemPictureBindIdService.RebindStaleOnSlide(slide);
            }
            catch
            {
                // ignore
            }

            // A shape belongs to this picture if its binding resolves to it, its UID tag matches
            // case-insensitively, or its stored picture-Id tag equals this Id; the continues add
            // each shape at most once.
            string pidStr = picture.Id.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string uid = GetTag(picture, "EVNERIA_PIC_UID");
            List<Shape> all = new List<Shape>();
            AppendShapesRecursive(slide.Shapes, all);
            List<Shape> mine = new List<Shape>();
            foreach (Shape s in all)
            {
                if (!string.Equals(GetTag(s, TagQuickScale), "1", StringComparison.Ordinal))
                {
                    continue;
                }

                Shape bp = SemPictureBindIdService.ResolveBoundPicture(slide, s);
                if (bp != null && bp.Id == picture.Id)
                {
                    mine.Add(s);
                    continue;
                }

                if (!string.IsNullOrEmpty(uid)
                    && string.Equals(GetTag(s, "EVNERIA_PIC_UID"), uid,
                        StringComparison.OrdinalIgnoreCase))
                {
                    mine.Add(s);
                    continue;
                }

                if (string.Equals(GetTag(s, TagPicId), pidStr, StringComparison.Ordinal))
                {
                    mine.Add(s);
                }
            }

            SyncScaleBarsForPictureCore(slide, picture, mine);
            SemScaleReplicationService.SyncAppliedDecorationsForPicture(slide, picture);
        }

        private static void SyncScaleBarsForPictureCore(Slide slide, Shape pic, List<Shape> shapes)
        {
            if (pic == null || shapes == null || shapes.Count == 0)
            {
                return;
            }

            // If any shape is tagged as a group, only that first one is handled and the method
            // returns, even when it is not actually a group shape.
            Shape g = shapes.FirstOrDefault(s => string.Equals(GetTag(s, TagKind), KindGroup, StringComparison.Ordinal));
            if (g != null)
            {
                try
                {
                    if ((int)((dynamic)g).Type == MsoGroupType)
                    {
                        PositionScaleBarGroupOnPicture(pic, g);
                    }
                }
                catch
                {
                    // ignore
                }

                return;
            }

            // The line-plus-text layout needs at least two shapes.
            if (shapes.Count < 2)
            {
                return;
            }

            Shape line = shapes.FirstOrDefault(s => string.Equals(GetTag(s, TagKind), KindLine, StringComparison.Ordinal));
            Shape text = shapes.FirstOrDefault(s => string.Equals(GetTag(s, TagKind), KindText, StringComparison.Ordinal));
            // Untagged parts are found by shape type: the first line and the first text box not
            // already found.
            if (line == null || text == null)
            {
                foreach (Shape s in shapes)
                {
                    try
                    {
                        int type = (int)((dynamic)s).Type;
                        if (line == null && type == MsoLineType)
                        {
                            line = s;
                        }
                        else if (text == null && type == MsoTextBoxType)
                        {
                            text = s;
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }

            if (line == null || text == null)
            {
                return;
            }

            // Bars with a complete relative layout on either part are left untouched here.
            if (SemScaleReplicationService.HasCompleteSemRelativeLayout(line) ||
                SemScaleReplicationService.HasCompleteSemRelativeLayout(text))
            {
                return;
            }

            ApplyBottomRightScaleLayout(pic, line, text);
        }

        /// <summary>
        /// Left and top are accumulated through the helper (true selects left, false selects top),
        /// while width and height come from the shape itself.
        /// </summary>
        private static PictureSlideBounds GetPictureSlideBounds(Shape pic)
        {
            return new PictureSlideBounds
            {
                Left = FigureRegionExportHelper.AccumulateLeftTop(pic, true),
                Top = FigureRegionExportHelper.AccumulateLeftTop(pic, false),
                Width = pic.Width,
                Height = pic.Height
            };
        }

        /// <summary>
        /// Inset 副本上的快捷比例尺专用：边距比例 = <see cref="PictureScaleBarInsetPt"/> / 主图高度，
        /// 写入目标图片标签；<see cref="ResolvePictureScaleBarEdgeInsetPt"/> 优先读取该标签。
        /// </summary>
        internal static void ApplyInsetPictureQuickScaleMarginFractionFromMain(Shape mainPicture, Shape targetPicture)
        {
            if (mainPicture == null || targetPicture == null)
            {
                return;
            }

            try
            {
                // The 0.001 floor keeps the division finite for a zero-height main picture.
                float pw = Math.Max(mainPicture.Height, 0.001f);
                float frac = PictureScaleBarInsetPt / pw;
                // A NaN, infinite or tiny (including negative) fraction writes no tag, so the
                // target keeps any earlier value.
                if (float.IsNaN(frac) || float.IsInfinity(frac) || frac < 1e-8f)
                {
                    return;
                }

                if (frac > 0.5f)
                {
                    frac = 0.5f;
                }

                // G17 formatting lets the float round-trip exactly when parsed back.
                SetTagSafe(
                    targetPicture,
                    TagInsetPicMarginFrac,
                    frac.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
            }
            catch
            {
                // ignore
            }
        }

        private static float ResolvePictureScaleBarEdgeInsetPt(Shape picture)
        {
            // The upper bound of 0.501 is slightly looser than the 0.5 cap used when the tag is
            // written.
            if (picture != null
                && TryGetInsetPictureMarginFrac(picture, out float per)
                && per > 1e-8f
                && per <= 0.501f)
            {
                float containerH = 0f;
                try
                {
                    // If the bounds cannot be read, the height becomes 0 and is then floored to 2.
                    containerH = GetPictureSlideBounds(picture).Height;
                }
                catch
                {
                    containerH = 0f;
                }

                containerH = Math.Max(containerH, 2f);
                float inset = per * containerH;
                // The inset is at least 2.5 pt but at most 45% of the height (never under 2). For
                // example, a fraction of 0.03 on a 100 pt picture gives 3 pt. On a 4 pt picture,
                // 0.12 rises to 2.5 and is then cut to the cap of 2.
                inset = Math.Max(inset, 2.5f);
                float maxInset = Math.Max(2f, containerH * 0.45f);
                if (inset > maxInset)
                {
                    inset = maxInset;
                }

                return inset;
            }

            // Pictures without a valid fraction tag use the fixed default inset.
            return PictureScaleBarInsetPt;
        }

        private static bool TryGetInsetPictureMarginFrac(Shape picture, out float frac)
        {
            frac = 0f;
            // This fails on a missing tag, an unparsable value, or a non-positive, NaN or infinite
            // value; the caller checks the upper bound.
            if (picture == null || picture.Tags == null || picture.Tags.Count < 1)
            {
                return false;
            }

            string raw = GetTag(picture, TagInsetPicMarginFrac);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            if (!float.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out frac))
            {
                return false;
            }

            if (frac <= 1e-8f || float.IsNaN(frac) || float.IsInfinity(frac))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The result is at least 8 pt and at most the picture width minus both insets. With width
        /// 100 and inset 5, a request of 120 gives 90 and a request of 3 gives 8. With a 10 pt-wide
        /// picture the limit is still 8.
        /// </summary>
        private static float ClampScaleLabelWidthToPictureBounds(Shape picture, float requestedWidthPt)
        {
            if (picture == null)
            {
                return Math.Max(8f, requestedWidthPt);
            }

            PictureSlideBounds bounds = GetPictureSlideBounds(picture);
            float inset = ResolvePictureScaleBarEdgeInsetPt(picture);
            float maxAllowed = Math.Max(8f, bounds.Width - 2f * inset);
            return Math.Min(Math.Max(8f, requestedWidthPt), maxAllowed);
        }

        /// <summary>
        /// 线段右端距图片右缘、线段中心距图片底缘均为边距 inset；文字底边位于线段上方 gap 处。
        /// </summary>
        private static BottomRightLayout ComputeBottomRightForPicture(
            Shape pic,
            float lengthPt,
            float weight,
            float gapTextBottomToLineTopPt)
        {
            // The gap between text and line is floored at 0.25 pt.
            float gap = Math.Max(0.25f, gapTextBottomToLineTopPt);
            PictureSlideBounds b = GetPictureSlideBounds(pic);
            float inset = ResolvePictureScaleBarEdgeInsetPt(pic);
            // The bar is shortened to fit between the two insets, but never below 8 pt.
            if (lengthPt > (b.Width - 2f * inset))
            {
                lengthPt = Math.Max(8f, b.Width - 2f * inset);
            }

            float rw = lengthPt;
            // The right end sits one inset from the right edge; if that would put the start left
            // of the left inset, the start is pinned there instead.
            float x1 = (b.Left + b.Width) - rw - inset;
            if (x1 < (b.Left + inset))
            {
                x1 = b.Left + inset;
            }

            // The stroke's lower edge sits one inset above the bottom. For example, with left 0,
            // width 100, top 0, height 80, inset 5, length 40, weight 2 and gap 3: x1 = 55, lineY
            // = 74 and textBottom = 70.
            float lineY = (b.Top + b.Height) - inset - weight / 2f;
            float textBottom = lineY - weight / 2f - gap;

            return new BottomRightLayout
            {
                X1 = x1,
                LineY = lineY,
                TextBottom = textBottom,
                LengthPt = lengthPt
            };
        }

        /// <summary>
        /// Measures with the default label font, at the default size, upright and not bold.
        /// </summary>
        private static float MeasureScaleLabelWidth(string text)
        {
            return MeasureScaleLabelWidth(text, LabelFontName, LabelFontSizePt, false, false);
        }

        private static float MeasureScaleLabelWidth(string text, SemScaleCapturedTextStyle cap)
        {
            // An empty captured font name or a non-positive size falls back to the label defaults,
            // while the captured bold and italic settings are kept.
            string fontName = string.IsNullOrEmpty(cap.FontName) ? LabelFontName : cap.FontName;
            float pt = cap.FontSizePt > 0 ? cap.FontSizePt : LabelFontSizePt;
            return MeasureScaleLabelWidth(text, fontName, pt, cap.Bold, cap.Italic);
        }
    }
}
