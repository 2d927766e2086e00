/*
 * Manages the calibrated scale bar attached to a slide picture. It reads the label, turns the
 * label's physical length into a line length in points, lays the line and label out at the
 * picture's bottom right, and applies saved line and text formatting. An edit locates the text box
 * and its line through shared picture-id tags, then TryComputeCalibratedLengthFromSelectionBox
 * parses the label and picks a length source, and ApplyCalibratedBarGeometryAfterParse writes
 * tags, resizes the line, places the label and refreshes layout anchors. State shared between
 * steps lives in shape tags such as the picture id, reference length and text gap.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using EVNERIA.UI;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 比例尺（FireLorvara）：标定比例尺的解析、重布局与格式套用。
    /// </summary>
    internal static partial class QuickScaleBarService
    {
        /// <summary>
        /// 查询当前幻灯片上标定比例尺文本形状的 Id，以及其文字经 <c>NormalizeScaleLabelText</c> 规范化后的指纹。
        /// </summary>
        internal static bool TryPeekCalibratedTextEditorFingerprint(
            Microsoft.Office.Interop.PowerPoint.Application app,
            out int textShapeId,
            out string normalizedFingerprint)
        {
            // The outputs are reset first, so every false return leaves Id 0 and an empty
            // fingerprint unless a later step has already filled them.
            textShapeId = 0;
            normalizedFingerprint = string.Empty;
            try
            {
                Microsoft.Office.Interop.PowerPoint.Shape lineOrNull;
                string currentTextFromPpt;
                Microsoft.Office.Interop.PowerPoint.Slide slide;
                Microsoft.Office.Interop.PowerPoint.Shape computedBox;
                // A failed resolve and a resolve that yields no text box both count as failure.
                // The slide and line outputs are not used here.
                if (!TryResolveCalibratedBarPair(
                        app, false, out slide, out lineOrNull, out computedBox)
                    || computedBox == null)
                {
                    return false;
                }

                // The Id is taken before the text is read. A box whose text cannot be read still
                // reports its Id, with the fingerprint of an empty string.
                textShapeId = computedBox.Id;
                try
                {
                    currentTextFromPpt = computedBox.TextFrame.TextRange.Text ?? string.Empty;
                }
                catch
                {
                    currentTextFromPpt = string.Empty;
                }
                // 统一走 NormalizeScaleLabelText，使不同写法的标度文字得到可比较的指纹。
                normalizedFingerprint = NormalizeScaleLabelText(currentTextFromPpt);
                return true;
            }
            catch
            {
                // If normalization throws after the Id was stored, textShapeId stays set while
                // false is returned, so callers should trust only the return value.
                return false;
            }
        }

        /// <summary>选区包含指定形状，或正在编辑该形状的文字时返回 true。</summary>
        internal static bool SelectionCoversWatchingCalibratedShape(Microsoft.Office.Interop.PowerPoint.Selection sel, int shapeId)
        {
            // Non-positive Ids cannot match a shape, so they are rejected before any COM access.
            if (sel == null || shapeId <= 0)
            {
                return false;
            }
            try
            {
                switch (sel.Type)
                {
                    case PpSelectionType.ppSelectionShapes:
                        // ShapeRange is a 1-based COM collection, so the loop runs from 1 to Count
                        // inclusive.
                        for (int i = 1; i <= sel.ShapeRange.Count; i++)
                        {
                            if (sel.ShapeRange[i].Id == shapeId)
                            {
                                return true;
                            }
                        }

                        return false;
                    // While the user types inside a box the selection type is text, not shapes, so
                    // the owning shape has to be recovered from the text range.
                    case PpSelectionType.ppSelectionText:
                        Shape host = TryGetEditingHostShapeFromTextSelection(sel);
                        return host != null && host.Id == shapeId;
                    default:
                        return false;
                }
            }
            catch
            {
                // Any COM failure while inspecting the selection is reported as not covering the
                // shape.
                return false;
            }
        }

        /// <summary>文本选区时，从 TextRange 的 Parent（文本框架）再取 Parent 得到 Shape（动态绑定）。</summary>
        private static Shape TryGetEditingHostShapeFromTextSelection(Microsoft.Office.Interop.PowerPoint.Selection sel)
        {
            if (sel == null || sel.Type != PpSelectionType.ppSelectionText)
            {
                return null;
            }
            try
            {
                TextRange tr = sel.TextRange;
                if (tr == null)
                {
                    return null;
                }
                // Parent is bound dynamically so its own Parent can be reached without a static
                // type. The final "as Shape" returns null when that object is not a Shape.
                dynamic p = tr.Parent;
                if (p == null)
                {
                    return null;
                }

                return p.Parent as Shape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>比例尺部件上的文本框，且为标定/待补标定时才返回 true。</summary>
        private static bool IsCalibratedKindTextShape(Microsoft.Office.Interop.PowerPoint.Shape s)
        {
            if (s == null)
            {
                return false;
            }
            // The first way to qualify is an explicit calibrated-bar flag together with the text
            // kind tag. Otherwise the shape must carry the decoration flag, a non-empty picture id
            // and be classified as text by TryClassifyScalePart.
            if (string.Equals(GetTag(s, TagQsbCalBar), "1", StringComparison.Ordinal)
                && string.Equals(GetTag(s, TagKind), KindText, StringComparison.Ordinal))
            {
                return true;
            }

            string bn = GetTag(s, "EVNERIA_SEM_DECOR");
            if (!string.Equals(bn, "1", StringComparison.Ordinal) || string.IsNullOrEmpty(GetTag(s, TagPicId)))
            {
                return false;
            }

            bool isBar;
            bool isText;
            // If classification fails the shape is rejected. The bar result is not used.
            if (!TryClassifyScalePart(s, out isBar, out isText))
            {
                return false;
            }

            return isText;
        }

        /// <summary>interactive 为 true 时弹出提示；始终返回 false。</summary>
        private static bool Fail(bool interactive, string msg)
        {
            // Non-interactive callers get a silent false, and an empty message also suppresses the
            // box.
            if (interactive && !string.IsNullOrEmpty(msg))
            {
                MessageBox.Show(msg, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // Because the result is always false, callers can write "return Fail(...)" in one
            // step.
            return false;
        }

        /// <summary>按文本框 Id 找到标定比例尺文本框及与同一图片关联的标定线段。</summary>
        private static bool TryGetCalibratedLineAndTextPairForBlur(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            int textShapeId,
            out Microsoft.Office.Interop.PowerPoint.Shape line,
            out Microsoft.Office.Interop.PowerPoint.Shape box)
        {
            line = null;
            box = null;
            if (slide == null)
            {
                return false;
            }

            // The box must carry both the calibrated flag and the text kind. Otherwise it is reset
            // to null so the caller does not receive a half-matched pair.
            box = ShapePictureHelper.FindShapeById(slide, textShapeId);
            if (box == null
                || !string.Equals(GetTag(box, TagQsbCalBar), "1", StringComparison.Ordinal)
                || !string.Equals(GetTag(box, TagKind), KindText, StringComparison.Ordinal))
            {
                box = null;
                return false;
            }

            string pid = GetTag(box, TagPicId);
            if (string.IsNullOrEmpty(pid))
            {
                // When the picture-id tag is empty, box stays assigned even though false is
                // returned.
                return false;
            }

            // The line is matched by the same picture-id string as the box. The search includes
            // shapes nested in groups.
            line = TryFindFlattenedCalibratedLineForPicId(slide, pid);
            return line != null;
        }

        /// <summary>在幻灯片全部形状（含组合内）中查找与图片 Id 关联的标定比例尺线段。</summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryFindFlattenedCalibratedLineForPicId(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            string picIdTag)
        {
            List<Microsoft.Office.Interop.PowerPoint.Shape> all = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            // The slide is flattened first so lines placed inside groups are also found.
            AppendShapesRecursive(slide.Shapes, all);
            foreach (Microsoft.Office.Interop.PowerPoint.Shape s in all)
            {
                // All three tags must match. The first qualifying shape in flattened order wins,
                // and any later duplicates are ignored.
                if (!string.Equals(GetTag(s, TagPicId), picIdTag, StringComparison.Ordinal))
                {
                    continue;
                }

                if (!string.Equals(GetTag(s, TagQsbCalBar), "1", StringComparison.Ordinal))
                {
                    continue;
                }

                if (string.Equals(GetTag(s, TagKind), KindLine, StringComparison.Ordinal))
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>编辑文本框后：解析物理长度、更新线/文本与标签。</summary>
        /// <param name="skipIfRoughlyMatchesTag">为 true 时：与 <c>EVNERIA_QSB_REF_NM</c> 一致且线段长度与本征标定相符时跳过。</param>
        /// <param name="abortIfWouldClamp">为 true 时若目标长度超过最大合法值则拒绝。</param>
        private static bool TryComputeCalibratedLengthFromSelectionBox(
            Microsoft.Office.Interop.PowerPoint.Shape box,
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape line,
            bool interactiveErrors,
            bool skipIfRoughlyMatchesTag,
            bool abortIfWouldClamp,
            out double parsedNm,
            out double? storedNmOrNull)
        {
            parsedNm = 0d;
            storedNmOrNull = null;
            string txt;
            try
            {
                // A missing box or an unreadable text frame both reduce to an empty string, so
                // parsing always receives non-null input.
                txt = box != null ? box.TextFrame.TextRange.Text : null;
                if (txt == null)
                {
                    txt = string.Empty;
                }
            }
            catch
            {
                txt = string.Empty;
            }

            double nm;
            // Parsing runs on the normalized text, so variant spellings of the units are accepted.
            // A parsed value of zero or less is treated as unparsable.
            if (!SemPhysicalLengthParser.TryParsePhysicalNanometers(NormalizeScaleLabelText(txt), out nm)
                || nm <= 0d)
            {
                return Fail(interactiveErrors, "无法从文字中解析标度。请用如 100μm、5 um、20 miu、200 nm、1 m 等形式。");
            }

            // This check uses the raw text rather than the normalized one. It fails silently, with
            // no message even in interactive mode.
            if (abortIfWouldClamp && SemPhysicalLengthParser.IsBareMeterUnitLabel(txt))
            {
                return false;
            }

            parsedNm = nm;
            // The previously stored reference length is read from the box, parsed with the
            // invariant culture to match how it is written below. Only positive values count, and
            // the value is exposed through storedNmOrNull even when a later step fails.
            string tagNmText = GetTag(box, TagQsbRefNm);
            double? stored = null;
            if (!string.IsNullOrEmpty(tagNmText))
            {
                double tagPhysNm;
                if (double.TryParse(tagNmText, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out tagPhysNm)
                    && tagPhysNm > 0d)
                {
                    stored = tagPhysNm;
                    storedNmOrNull = tagPhysNm;
                }
            }

            // The picture link is taken from the line's tag, not the box's, and must be an
            // invariant-culture integer.
            string picIdText = GetTag(line, TagPicId);
            int picId;
            if (string.IsNullOrEmpty(picIdText)
                || !int.TryParse(picIdText, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out picId))
            {
                Fail(interactiveErrors, "缺少图片关联。");
                return false;
            }

            Microsoft.Office.Interop.PowerPoint.Shape pic = ShapePictureHelper.FindShapeById(slide, picId);
            if (pic == null)
            {
                Fail(interactiveErrors, "找不到关联图片。");
                return false;
            }

            float wPt = pic.Width;
            // A picture narrower than 0.1 pt stops processing, because its width is later divided
            // into per-pixel lengths.
            if (wPt < 0.1f)
            {
                return false;
            }

            float maxCap = EstimateMaxScaleBarLengthPt(pic);
            // In skip mode, a label that still matches the stored length proceeds only when the
            // drawn line has drifted from the length the intrinsics predict. Any missing line
            // width or intrinsic data also ends in a silent false, meaning nothing is changed.
            if (skipIfRoughlyMatchesTag && stored.HasValue && ParsedNmRoughlyMatchesStored(nm, stored.Value))
            {
                // 标签与解析值一致时，仅当本征量完整且线段长度与应有长度明显不符才继续下发。
                float currentLenPt2;
                double nmpp;
                int sw;
                int sh;
                if (!TryGetCalibratedLineWidthPt(line, out currentLenPt2))
                {
                    return false;
                }

                if (!SemImageIntrinsicsTags.TryGetNmPerPixel(pic, out nmpp)
                    || !SemImageIntrinsicsTags.TryGetSourcePixelSize(pic, out sw, out sh)
                    || sw <= 0 || nmpp <= 0d)
                {
                    return false;
                }

                if (!IsLineLengthOffCalibration(currentLenPt2, nm, nmpp, sw, wPt))
                {
                    return false;
                }
            }

            // The intrinsic branch needs both a positive nm-per-pixel value and a positive source
            // pixel width stored on the picture. The source height is read but not used.
            double nmpp2 = 0d;
            int swI = 0;
            int shI;
            bool useIntrinsic = SemImageIntrinsicsTags.TryGetNmPerPixel(pic, out nmpp2)
                && SemImageIntrinsicsTags.TryGetSourcePixelSize(pic, out swI, out shI)
                && swI > 0
                && nmpp2 > 0d;

            if (useIntrinsic)
            {
                // Length in points is source pixels times points per source pixel. For example,
                // 1000 nm at 2 nm/px spans 500 px, and a 1000 px source shown 300 pt wide gives
                // 0.3 pt/px, so the bar is 150 pt.
                float previewLenPt = (float)(nm / nmpp2 * (wPt / swI));
                // A 2% margin over the largest bar that fits inside the picture is allowed before
                // the clamp guard rejects the length.
                if (abortIfWouldClamp && previewLenPt > maxCap * 1.02f)
                {
                    return false;
                }

                // No length override is passed, so the geometry routine recomputes the same length
                // from nm and the intrinsics.
                ApplyCalibratedBarGeometryAfterParse(
                    slide,
                    pic,
                    line,
                    box,
                    nm,
                    txt,
                    nmpp2,
                    swI,
                    wPt);
                return true;
            }

            // With neither intrinsics nor a stored reference, the parsed value is saved as the new
            // reference and both shapes are flagged as calibrated, but the line is not moved. A
            // later edit can then take the ratio branch below.
            if (!stored.HasValue || stored.Value <= 0d)
            {
                SetTagSafe(line, TagQsbRefNm, nm.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
                SetTagSafe(box, TagQsbRefNm, nm.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
                SetTagSafe(line, TagQsbCalBar, "1");
                SetTagSafe(box, TagQsbCalBar, "1");
                return Fail(
                    interactiveErrors,
                    "当前图缺少本征标定（EVNERIA_PIC_NMPP）。请先对参考图「标定图」后再「套用标尺」，或对本图执行「标定图」。");
            }

            float currentLenPt;
            try
            {
                // Without intrinsics, the new length is scaled from the current drawn width, which
                // is floored at 2 pt so a collapsed line can still grow.
                currentLenPt = Math.Max(2f, line.Width);
            }
            catch
            {
                return false;
            }

            // The length scales by the ratio of new to stored physical length. For example, a 100
            // pt line stored as 50000 nm and relabelled 20 µm (20000 nm) becomes 100 × 0.4 = 40
            // pt, with a floor of 2 pt.
            float new1 = (float)(currentLenPt * (nm / stored.Value));
            if (new1 < 2f)
            {
                new1 = 2f;
            }

            if (abortIfWouldClamp && new1 > maxCap * 1.02f)
            {
                return false;
            }

            // The nm-per-pixel value is derived for a notional 1000-pixel source width. For
            // example, 20000 × 300 / (40 × 1000) = 150. A non-positive, NaN or infinite result
            // aborts silently.
            double newNm = nm * wPt / (new1 * 1000f);
            if (newNm <= 0d || double.IsNaN(newNm) || double.IsInfinity(newNm))
            {
                return false;
            }

            // Here the computed length is passed as an override, so the line gets exactly new1
            // after the 2 pt floor.
            ApplyCalibratedBarGeometryAfterParse(
                slide,
                pic,
                line,
                box,
                nm,
                txt,
                newNm,
                1000,
                wPt,
                new1);
            return true;
        }

        /// <summary>线段当前长度与「解析物理长度 + nmpp」应有 pt 不一致（标度已改）。</summary>
        private static bool IsLineLengthOffCalibration(
            float currentLenPt,
            double nm,
            double nmpp,
            int srcW,
            float pictureWidthPt)
        {
            // Invalid inputs report "not off". In the skip path this means nothing is updated.
            if (nmpp <= 0d || srcW <= 0 || pictureWidthPt < 0.1f || nm <= 0d)
            {
                return false;
            }

            // The expected length uses the same formula as the geometry routine, including the 2
            // pt floor, so the two agree when nothing has changed.
            float expectedLenPt = (float)(nm / nmpp * (pictureWidthPt / srcW));
            if (expectedLenPt < 2f)
            {
                expectedLenPt = 2f;
            }

            // The tolerance is 8% of the expected length, but at least 2 pt. For an expected 150
            // pt the tolerance is 12 pt, so 160 pt passes as on-calibration and 170 pt counts as
            // off.
            float tolPt = Math.Max(2f, expectedLenPt * 0.08f);
            return Math.Abs(currentLenPt - expectedLenPt) > tolPt;
        }

        /// <summary>
        /// The maximum bar length is the picture's slide-bound width minus the edge inset on both
        /// sides, never below 8 pt. If bounds or inset lookup throws, it falls back to the shape
        /// width minus 24 pt, then to 8 pt.
        /// </summary>
        private static float EstimateMaxScaleBarLengthPt(Microsoft.Office.Interop.PowerPoint.Shape pic)
        {
            if (pic == null)
            {
                return 8f;
            }

            try
            {
                PictureSlideBounds b = GetPictureSlideBounds(pic);
                float inset = ResolvePictureScaleBarEdgeInsetPt(pic);
                return Math.Max(8f, b.Width - 2f * inset);
            }
            catch
            {
                try
                {
                    return Math.Max(8f, pic.Width - 24f);
                }
                catch
                {
                    return 8f;
                }
            }
        }

        /// <summary>
        /// The length is taken as the absolute width, and lengths under 2 pt count as failure. A
        /// degenerate line therefore stops the skip check instead of being compared.
        /// </summary>
        private static bool TryGetCalibratedLineWidthPt(Microsoft.Office.Interop.PowerPoint.Shape line, out float lengthPt)
        {
            lengthPt = 0f;
            if (line == null)
            {
                return false;
            }

            try
            {
                lengthPt = Math.Max(0f, (float)Math.Abs(line.Width));
                return lengthPt >= 2f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>两者均为正，且差值在容差内（至少 1 nm）时视为与标签一致。</summary>
        internal static bool ParsedNmRoughlyMatchesStored(double parsedNm, double storedTagNm)
        {
            // Two positive values match when they differ by no more than the larger of three
            // tolerances: a relative 1e-10, parsedNm × 1e-9, or 1 nm. In practice at least 1 nm
            // always applies, so 50000 versus 50000.5 matches and 50000 versus 50002 does not.
            if (storedTagNm <= 0d || parsedNm <= 0d)
            {
                return false;
            }

            double absDiff = Math.Abs(parsedNm - storedTagNm);
            double relTol = Math.Max(parsedNm, storedTagNm) * 1e-10d;
            double absTol = Math.Max(parsedNm * 1e-9d, 1.0d);
            return absDiff <= Math.Max(relTol, absTol);
        }

        /// <summary>
        /// 按解析出的物理长度更新比例尺几何：无本征/有本征两条分支共用。
        /// <paramref name="lengthPtOverride"/> 为 null 时按 nm 与 nmpp 算长度；非 null 时直接使用该长度。
        /// 只写入比例尺线段/文本框的标签，不写入图片 EVNERIA_PIC_NMPP。
        /// </summary>
        private static void ApplyCalibratedBarGeometryAfterParse(
            Microsoft.Office.Interop.PowerPoint.Slide slideIgnored,
            Microsoft.Office.Interop.PowerPoint.Shape pic,
            Microsoft.Office.Interop.PowerPoint.Shape line,
            Microsoft.Office.Interop.PowerPoint.Shape box,
            double nm,
            string text,
            double nmpp,
            int srcW,
            float wPt,
            float? lengthPtOverride = null)
        {
            float len;
            // An override is floored at 2 pt. Otherwise the length is derived from nm, nmpp,
            // source width and picture width, with the same floor.
            if (lengthPtOverride.HasValue)
            {
                len = Math.Max(2f, lengthPtOverride.Value);
            }
            else
            {
                len = (float)(nm / nmpp * (wPt / srcW));
                if (len < 2f)
                {
                    len = 2f;
                }
            }

            // The reference length is written to both shapes with G17, which round-trips the
            // double exactly, so later comparisons in ParsedNmRoughlyMatchesStored see the same
            // value.
            SetTagSafe(line, TagQsbRefNm, nm.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
            SetTagSafe(box, TagQsbRefNm, nm.ToString("G17", System.Globalization.CultureInfo.InvariantCulture));
            // Line weight is floored at 0.25 pt. It feeds the layout and stands in for the line
            // height when that height is near zero.
            float lineW = Math.Max(0.25f, (float)line.Line.Weight);
            // 文字与线段的间距写回文本框标签（<see cref="TagVGapPt"/>）。
            float vGap = ResolveScaleBarTextLineGapPt(box, pic);
            SetTagSafe(box, TagVGapPt, vGap.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            // 相对锚点模式下删除文本框上旧的容器/线段位置标签。
            if (string.Equals(GetTag(box, TagQsbRelV), "1", StringComparison.Ordinal))
            {
                try
                {
                    // Tags are walked from the last index down, because deleting a tag shifts the
                    // indexes of the tags after it.
                    for (int i = box.Tags.Count; i >= 1; i--)
                    {
                        string n = box.Tags.Name(i);
                        // The prefix test ignores case, while the fragment tests below are
                        // case-sensitive.
                        if (!n.StartsWith("EVNERIA_QSB_", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // These are ordinal substring tests on the whole name. Any EVNERIA_QSB_ tag
                        // containing one of these fragments anywhere is deleted.
                        if (n.IndexOf("BL", StringComparison.Ordinal) >= 0
                            || n.IndexOf("BT", StringComparison.Ordinal) >= 0
                            || n.IndexOf("BW", StringComparison.Ordinal) >= 0
                            || n.IndexOf("BH", StringComparison.Ordinal) >= 0
                            || n.IndexOf("LL", StringComparison.Ordinal) >= 0
                            || n.IndexOf("LT", StringComparison.Ordinal) >= 0
                            || n.IndexOf("LW", StringComparison.Ordinal) >= 0
                            || n.IndexOf("LH", StringComparison.Ordinal) >= 0
                            || n.IndexOf("ANCHOR", StringComparison.Ordinal) >= 0)
                        {
                            try
                            {
                                // A failed deletion is ignored and the loop moves on to the next
                                // tag.
                                box.Tags.Delete(n);
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // The layout's LengthPt replaces len, so any adjustment the layout makes flows into
            // both the line width and the label's centering.
            BottomRightLayout b = ComputeBottomRightForPicture(pic, len, lineW, vGap);
            len = b.LengthPt;
            try
            {
                line.Width = len;
                line.Left = b.X1;
                // A horizontal line can report almost no height. The weight is used instead so the
                // stroke stays centered on LineY.
                float lh = line.Height;
                if (lh < 0.01f)
                {
                    lh = lineW;
                }

                line.Top = b.LineY - lh / 2f;
            }
            catch
            {
            }

            // 先定文本框宽度与文字，再按最新框高落定位置。
            string norm = NormalizeScaleLabelText(text);
            // The width is measured on the normalized text, kept at least 8 pt and clamped to the
            // picture bounds, but the raw text is what gets written into the box.
            float labelW = ClampScaleLabelWidthToPictureBounds(
                pic,
                Math.Max(8f, MeasureScaleLabelWidth(norm)));
            ApplyPlainTextBoxForScaleLabel(box, text, labelW);
            // Top is set only after the text and width are applied, because those can change the
            // box height. This keeps the box's bottom edge on TextBottom.
            box.Top = b.TextBottom - box.Height;
            float labelWf = box.Width;
            // The label is centered on the bar's midpoint and then clamped inside the picture's
            // horizontal bounds. For example, X1 = 200, len = 40 and a label width of 60 give 190.
            // The right clamp runs last, so it wins when the label is wider than the picture.
            float xLab = b.X1 + len / 2f - labelWf / 2f;
            var bLabel = GetPictureSlideBounds(pic);
            if (xLab < bLabel.Left)
            {
                xLab = bLabel.Left;
            }

            float capL = bLabel.Left + bLabel.Width - labelWf;
            if (xLab > capL)
            {
                xLab = capL;
            }

            box.Left = xLab;

            // Layout tags and relative anchors are refreshed from the final geometry, so a later
            // snap can replay this layout. Failures here leave the geometry as set.
            try
            {
                // 按当前几何更新布局标签与相对锚点。
                SemScaleReplicationService.TryUpdateSemLayoutTagsFromCurrentGeometry(pic, line);
                SemScaleReplicationService.TryUpdateSemLayoutTagsFromCurrentGeometry(pic, box);
                PersistQuickScaleRelativeAnchorsFromPictureLayout(pic, line, box);
            }
            catch
            {
            }
        }

        // ================ 新建比例尺 ================
        /// <summary>
        /// 从 Ribbon「插入」调用：转交手动标定流程，为当前选中的图片建立标定比例尺。
        /// </summary>
        public static void InsertWithDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Insertion is handed over entirely to the manual calibration flow for the current
            // selection.
            SemImageCalibrationService.CalibrateManualScaleBarFromSelection(app);
        }

        /// <summary>返回当前选区里第一张可添加比例尺的图片；没有时返回 null。</summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryGetFirstSelectedTargetPicture(
            Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Two passes run over the selection. Pictures accepted by IsArrangeTargetPicture are
            // preferred, and only then any picture that is not a plugin-tagged caption.
            Microsoft.Office.Interop.PowerPoint.Selection sel =
                (Microsoft.Office.Interop.PowerPoint.Selection)app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count == 0)
            {
                return null;
            }

            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape s = sel.ShapeRange[i];
                if (ShapePictureHelper.IsArrangeTargetPicture(s))
                {
                    return s;
                }
            }

            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape s = sel.ShapeRange[i];
                if (ShapePictureHelper.IsPictureShape(s) && !ShapePictureHelper.IsPluginTaggedCaption(s))
                {
                    return s;
                }
            }

            return null;
        }

        /// <summary>
        /// 打开比例尺格式设置；保存为默认格式，并可选择同时套用到当前幻灯片的比例尺部件。
        /// </summary>
        public static void ShowFormatSettingsDialog(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Without an active window showing a slide, the user is told and nothing is loaded or
            // saved.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                MessageBox.Show("请先打开一张幻灯片。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Microsoft.Office.Interop.PowerPoint.Slide slide =
                (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            // The dialog starts from the stored format. Cancelling returns before anything is
            // saved.
            SemScaleBarFormatFile cur = SemScaleBarFormatStore.Load();
            using (ScaleBarFormatSettingsForm dlg = new ScaleBarFormatSettingsForm(cur))
            {
                if (OfficeModalHelper.ShowDialog(dlg, null) != DialogResult.OK)
                {
                    return;
                }

                SemScaleBarFormatFile toSave = dlg.BuildResult();
                // The format is saved as the default before it is applied, so the default is kept
                // even if applying to the slide updates nothing.
                SemScaleBarFormatStore.Save(toSave);
                int n = 0;
                if (dlg.ApplyToCurrentSlide)
                {
                    n = ApplyFormatToSlide(slide, toSave);
                }

                string summary = "比例尺默认格式已保存。";
                if (dlg.ApplyToCurrentSlide)
                {
                    summary += string.Format(
                        System.Globalization.CultureInfo.CurrentCulture,
                        "\n已更新当前幻灯片 {0} 个标尺部件。",
                        n);
                }

                MessageBox.Show(summary, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>把格式应用到当前幻灯片所有快捷比例尺部件（线段与文字）；返回成功更新的数量。</summary>
        public static int ApplyFormatToSlide(Microsoft.Office.Interop.PowerPoint.Slide slide, SemScaleBarFormatFile format)
        {
            // Only shapes tagged as quick-scale parts are touched, at any group depth. Each line
            // or text part that formats without error adds one to the count.
            if (slide == null || format == null)
            {
                return 0;
            }

            List<Microsoft.Office.Interop.PowerPoint.Shape> all = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            AppendShapesRecursive(slide.Shapes, all);
            int t = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape s in all)
            {
                if (!string.Equals(GetTag(s, TagQuickScale), "1", StringComparison.Ordinal))
                {
                    continue;
                }

                string k = GetTag(s, TagKind);
                if (string.Equals(k, KindLine, StringComparison.Ordinal))
                {
                    if (TryApplyLineFormat(s, format))
                    {
                        t++;
                    }
                }
                else if (string.Equals(k, KindText, StringComparison.Ordinal))
                {
                    if (TryApplyTextFormat(s, format))
                    {
                        t++;
                    }
                }
            }

            return t;
        }

        /// <summary>
        /// A text style captured by the last replication takes precedence over the saved default
        /// style. Null means neither is available.
        /// </summary>
        private static SemScaleCapturedTextStyle? ResolveInsertTextStyle()
        {
            SemScaleCapturedTextStyle fromLastReplication;
            if (SemScaleReplicationService.TryGetCapturedTextBoxStyle(out fromLastReplication))
            {
                return fromLastReplication;
            }

            SemScaleCapturedTextStyle defaultStyle;
            if (SemScaleBarFormatStore.TryCreateDefaultTextStyle(out defaultStyle))
            {
                return defaultStyle;
            }

            return null;
        }

        /// <summary>
        /// 比例尺文字与线段之间的间距（pt）。
        /// <para>实际生效值按以下优先级解析：</para>
        /// <list type="number">
        ///   <item>1) 文字框 <see cref="TagVGapPt"/>（0–96 pt）</item>
        ///   <item>2) <see cref="SemScaleBarFormatFile.TextLineGapPt"/>（保存的默认格式，0–96 pt）</item>
        ///   <item>3) 按锚定图片缩放得到的文字与线段间距（0.25–96 pt）</item>
        ///   <item>4) 兜底 2 pt</item>
        /// </list>
        /// </summary>
        internal static float ResolveScaleBarTextLineGapPt(
            Microsoft.Office.Interop.PowerPoint.Shape textBoxOrNull,
            Microsoft.Office.Interop.PowerPoint.Shape anchorPicture)
        {
            // An unparsable or out-of-range value at any level falls through to the next source.
            // The per-box tag is parsed with the invariant culture, matching how it is written.
            if (textBoxOrNull != null)
            {
                string raw = GetTag(textBoxOrNull, TagVGapPt);
                float p;
                if (!string.IsNullOrEmpty(raw)
                    && float.TryParse(
                        raw,
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out p)
                    && p >= 0f
                    && p <= 96f)
                {
                    return p;
                }
            }

            // The saved format is reloaded on every call, and NaN or infinite values fall through
            // as well.
            double fromFile = SemScaleBarFormatStore.Load().TextLineGapPt;
            float f = (float)fromFile;
            if (!float.IsNaN(f) && !float.IsInfinity(f) && f >= 0f && f <= 96f)
            {
                return f;
            }

            float g;
            if (SemScaleReplicationService.TryGetScaledTextToLineGapPt(anchorPicture, out g)
                && g >= 0.25f && g <= 96f)
            {
                return g;
            }

            return 2f;
        }

        /// <summary>
        /// Passing null skips the per-box tag, so an insert starts from the saved default, then the
        /// picture-scaled gap, then 2 pt.
        /// </summary>
        private static float ResolveInsertTextLineGapPt(Microsoft.Office.Interop.PowerPoint.Shape anchor)
        {
            return ResolveScaleBarTextLineGapPt(null, anchor);
        }

        /// <summary>把图片的比例尺重新落定到右下角（优先使用相对锚点）。</summary>
        public static void SnapPictureScaleBarToBottomRightLikeAuto(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape picture)
        {
            if (slide == null || picture == null)
            {
                return;
            }

            Microsoft.Office.Interop.PowerPoint.Shape line;
            Microsoft.Office.Interop.PowerPoint.Shape box;
            // A decoration-tagged pair on the picture is tried first. The quick-scale pair is
            // looked up only when that search fails.
            if (TryFindSemDecorScalePairOnPicture(slide, picture.Id, out line, out box) ||
                TryFindQuickScalePairOnPicture(slide, picture.Id, out line, out box))
            {
                SnapScaleBarPairToBottomRightLikeAuto(picture, line, box);
            }
        }

        /// <summary>
        /// 图片尺寸或位置改变后调用：重新落定比例尺文字间距与位置，见 <see cref="SnapPictureScaleBarToBottomRightLikeAuto"/>。
        /// </summary>
        public static void EnforceTextLineGapForPictureScaleBar(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Microsoft.Office.Interop.PowerPoint.Shape picture)
        {
            // Resizing or moving the picture triggers the same relayout as an explicit snap.
            SnapPictureScaleBarToBottomRightLikeAuto(slide, picture);
        }

        private static void SnapScaleBarPairToBottomRightLikeAuto(
            Microsoft.Office.Interop.PowerPoint.Shape pic,
            Microsoft.Office.Interop.PowerPoint.Shape line,
            Microsoft.Office.Interop.PowerPoint.Shape box)
        {
            if (pic == null || line == null || box == null)
            {
                return;
            }

            QuickScaleRelativeAnchor rel;
            // When a relative anchor can be read, it alone drives placement and is re-persisted.
            // The method then returns without refitting the text or recomputing the bottom-right
            // layout.
            if (TryReadQuickScaleRelativeAnchor(box, out rel))
            {
                ApplyQuickScaleRelativeLayout(pic, line, box, rel);
                try
                {
                    PersistQuickScaleRelativeAnchorsFromPictureLayout(pic, line, box);
                }
                catch
                {
                }

                return;
            }

            string normText;
            try
            {
                normText = box.TextFrame.TextRange.Text ?? string.Empty;
            }
            catch
            {
                normText = string.Empty;
            }

            // The text frame is tightened before measuring, so the fitted width reflects the text
            // without extra frame padding.
            ScaleLabelTextFormatHelper.ApplyShapeTextFrameTight(box, true);
            string normNorm = NormalizeScaleLabelText(normText);
            float newLabelW = ClampScaleLabelWidthToPictureBounds(
                pic,
                Math.Max(8f, MeasureScaleLabelWidth(normNorm)));
            ApplyPlainTextBoxForScaleLabel(box, normText, newLabelW);

            float lenPt;
            float calibLen;
            // Calibrated boxes get their length recomputed from calibration data. Other bars keep
            // their current absolute width, floored at 2 pt, or 40 pt if the width cannot be read.
            if (string.Equals(GetTag(box, TagQsbCalBar), "1", StringComparison.Ordinal)
                && TryComputeCalibratedLineLengthPt(pic, box, out calibLen))
            {
                lenPt = calibLen;
            }
            else
            {
                try
                {
                    lenPt = Math.Max(2f, (float)Math.Abs(line.Width));
                }
                catch
                {
                    lenPt = 40f;
                }
            }

            float lw;
            try
            {
                lw = Math.Max(0.25f, (float)line.Line.Weight);
            }
            catch
            {
                lw = 1f;
            }

            // The resolved gap is written back, as in the edit path, so later snaps reuse it
            // first.
            float vg = ResolveScaleBarTextLineGapPt(box, pic);
            SetTagSafe(box, TagVGapPt, vg.ToString(
                System.Globalization.CultureInfo.InvariantCulture));
            BottomRightLayout b = ComputeBottomRightForPicture(pic, lenPt, lw, vg);
            lenPt = b.LengthPt;
            try
            {
                line.Width = lenPt;
                line.Left = b.X1;
                float lh = line.Height;
                if (lh < 0.01f)
                {
                    lh = lw;
                }

                line.Top = b.LineY - lh / 2f;
            }
            catch
            {
            }

            try
            {
                // As in the edit path, the box bottom sits on TextBottom and the label is centered
                // on the bar, clamped left first and then right within the picture bounds.
                box.Top = b.TextBottom - box.Height;
                float xMid = b.X1 + lenPt / 2f - box.Width / 2f;
                var bc = GetPictureSlideBounds(pic);
                if (xMid < bc.Left)
                {
                    xMid = bc.Left;
                }

                float cap = bc.Left + bc.Width - box.Width;
                if (xMid > cap)
                {
                    xMid = cap;
                }

                box.Left = xMid;
            }
            catch
            {
            }

            // Anchors are refreshed from the final geometry, so the next snap can take the
            // relative-anchor path.
            try
            {
                // 按当前几何更新布局标签与相对锚点。
                SemScaleReplicationService.TryUpdateSemLayoutTagsFromCurrentGeometry(pic, line);
                SemScaleReplicationService.TryUpdateSemLayoutTagsFromCurrentGeometry(pic, box);
                PersistQuickScaleRelativeAnchorsFromPictureLayout(pic, line, box);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only top-level slide shapes are scanned. The first line part and the first text part
        /// tagged with this picture id are kept, and later duplicates are ignored.
        /// </summary>
        private static bool TryFindQuickScalePairOnPicture(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            int picId,
            out Microsoft.Office.Interop.PowerPoint.Shape line,
            out Microsoft.Office.Interop.PowerPoint.Shape box)
        {
            line = null;
            box = null;
            string picIdS = picId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                Microsoft.Office.Interop.PowerPoint.Shape s;
                try
                {
                    // A shape that cannot be fetched by index is skipped rather than aborting the
                    // scan.
                    s = slide.Shapes[i];
                }
                catch
                {
                    continue;
                }

                if (!string.Equals(GetTag(s, TagQuickScale), "1", StringComparison.Ordinal))
                {
                    continue;
                }

                if (!string.Equals(GetTag(s, TagPicId), picIdS, StringComparison.Ordinal))
                {
                    continue;
                }

                bool isLine;
                bool isText;
                if (!TryClassifyScalePart(s, out isLine, out isText))
                {
                    continue;
                }

                if (isLine && line == null)
                {
                    line = s;
                }

                if (isText && box == null)
                {
                    box = s;
                }
            }

            return line != null && box != null;
        }

        private static bool TryApplyLineFormat(
            Microsoft.Office.Interop.PowerPoint.Shape line,
            SemScaleBarFormatFile format)
        {
            if (line == null)
            {
                return false;
            }

            try
            {
                // If setting the weight throws after the color was applied, the color stays
                // changed but the shape is not counted. The weight is floored at 0.25 pt.
                line.Line.ForeColor.RGB = format.LineColorOleRgb;
                line.Line.Weight = (float)Math.Max(0.25, format.LineWeightPt);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
