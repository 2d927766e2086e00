/*
 * Captures a scale-bar template from one reference picture plus its selected decoration shapes,
 * then redraws those decorations on other pictures, scaled to each picture's size.
 * CaptureFromSelection stores the reference size, crop and one DecorationSnapshot per decoration
 * in the shared static _template, replacing any earlier capture. The Apply methods check that a
 * template exists, collect target pictures from the selection or the whole slide, and run
 * ApplyTemplateToPictures, which crops each target and then draws the decorations on it. The
 * TryGet helpers read the same template to give the quick-insert bar a matching text-to-line gap,
 * geometry and text style, and they return false until a capture holding a line and a text box
 * exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.UI;
using Microsoft.Office.Interop.PowerPoint;
using DashStyleEnum = Microsoft.Office.Core.MsoLineDashStyle;
using MsoTriState = Microsoft.Office.Core.MsoTriState;

namespace EVNERIA.Services
{
    internal static partial class SemScaleReplicationService
    {
        /// <summary>
        /// Numeric Office enum values, used as plain ints so they can be compared with the integer
        /// DecorationSnapshot.ShapeType; MsoTrue is the tri-state value -1 rather than 1.
        /// </summary>
        private const int MsoGroup = 6;
        private const int MsoLine = 9;
        private const int MsoTextBox = 17;
        private const int MsoAutoShape = 1;
        private const int MsoTrue = -1;
        private const int MsoBringToFront = 0;

        /// <summary>
        /// Shape tag names; only the layout tag is read in this file, where
        /// HasSemRelativeLayoutTags treats the value "1" as marking a shape with recorded layout.
        /// </summary>
        public const string TagSemDecor = "EVNERIA_SEM_DECOR";
        public const string TagSemPicId = "EVNERIA_PIC_ID";
        private const string TagSemLayout = "EVNERIA_SEM_LAYOUT";
        private const string TagSemRelL = "EVNERIA_SEM_RL";
        private const string TagSemRelT = "EVNERIA_SEM_RT";
        private const string TagSemRelW = "EVNERIA_SEM_RW";
        private const string TagSemRelH = "EVNERIA_SEM_RH";
        private const string TagSemRefFw = "EVNERIA_SEM_RFW";
        private const string TagSemRefFh = "EVNERIA_SEM_RFH";
        private const string TagSemShapeT = "EVNERIA_SEM_ST";
        private const string TagSemRot = "EVNERIA_SEM_ROT";
        private const string TagSemLw = "EVNERIA_SEM_LW";
        private const string TagSemLc = "EVNERIA_SEM_LC";
        private const string TagSemDash = "EVNERIA_SEM_DS";
        private const string TagSemFz = "EVNERIA_SEM_FZ";
        private const string TagSemPsb = "EVNERIA_SEM_PSB";
        private const string TagSemPsa = "EVNERIA_SEM_PSA";
        private const string TagSemLsr = "EVNERIA_SEM_LSR";
        private const string TagSemLsv = "EVNERIA_SEM_LSV";
        private const string TagSemAst = "EVNERIA_SEM_AST";
        private const string TagSemFill = "EVNERIA_SEM_FILL";
        private const string TagSemAlv = "EVNERIA_SEM_ALV";
        private const string TagSemAlc = "EVNERIA_SEM_ALC";
        private const string TagSemAlw = "EVNERIA_SEM_ALW";

        /// <summary>
        /// Single shared template: written only by CaptureFromSelection and read by every other
        /// member, so a new capture replaces what all later applies and quick-insert queries use.
        /// </summary>
        private static SemScaleTemplate _template;

        /// <summary>与 QuickInsertForm 底栏居中版一致的标尺线/文字内缩（pt）。</summary>
        private const float SemQuickInsertInsetMatchPt = 12f;

        /// <summary>
        /// Measures, in reference points, the vertical space between the bottom of the first
        /// captured text box and the top edge of the first captured line. Example: RefPicHeightPt
        /// 500, text RelTop 0.9 and RelHeight 0.04 give bottom 470; line RelTop 0.96 and RelHeight
        /// 0.004 give centre 481; weight 2 removes 1, so the gap is 10.
        /// </summary>
        private static bool TryComputeReferenceTextToLineGapPt(out float gapRefPt)
        {
            gapRefPt = 0f;
            // Without a capture there is nothing to measure, so callers fall back to their own
            // layout.
            if (_template?.Decorations == null || _template.Decorations.Count == 0)
            {
                return false;
            }

            SemScaleReplicationService.DecorationSnapshot lineRef = null;
            SemScaleReplicationService.DecorationSnapshot textRef = null;
            foreach (SemScaleReplicationService.DecorationSnapshot snap in _template.Decorations)
            {
                // Only the first line and the first text box in capture order are paired; any
                // later ones are ignored here and in TryGetCapturedDecorRelativeRects.
                if (lineRef == null && snap.ShapeType == MsoLine)
                {
                    lineRef = snap;
                }
                if (textRef == null && snap.ShapeType == MsoTextBox)
                {
                    textRef = snap;
                }
                if (lineRef != null && textRef != null)
                {
                    break;
                }
            }

            if (lineRef == null || textRef == null)
            {
                return false;
            }

            // Clamping to 1e-6 keeps a zero reference height from collapsing every position to 0.
            float refH = Math.Max(1e-6f, _template.RefPicHeightPt);
            float textBottomRef = (float)((textRef.RelTop + textRef.RelHeight) * refH);
            float lineCenterRef = (float)((lineRef.RelTop + lineRef.RelHeight * 0.5) * refH);
            // A line whose weight was not captured counts as 1 pt thick.
            float lwRef = lineRef.LineWeight ?? 1f;
            float gap = lineCenterRef - lwRef * 0.5f - textBottomRef;
            // Gaps under 0.25 pt (overlap or touching) or over 96 pt are rejected as not a usable
            // text-above-line layout.
            if (gap < 0.25f || gap > 96f)
            {
                return false;
            }

            gapRefPt = gap;
            return true;
        }

        /// <summary>
        /// 按所选图片相对参考图的尺寸缩放采集的文字–线间距，使快速插入底栏间距与当前图片一致。
        /// </summary>
        public static bool TryGetScaledTextToLineGapPt(Microsoft.Office.Interop.PowerPoint.Shape anchorPicture, out float gapPt)
        {
            // Uses the smaller of the width and height ratios so the gap shrinks with the tighter
            // dimension. Example: reference 400x300, anchor 200x300 gives min(0.5, 1) = 0.5, so a
            // 10 pt reference gap becomes 5 pt.
            gapPt = 0f;
            float refGap;
            if (!TryComputeReferenceTextToLineGapPt(out refGap))
            {
                return false;
            }

            float scale = 1f;
            // With no anchor the reference gap is returned unscaled.
            if (anchorPicture != null && _template != null)
            {
                float refW = Math.Max(1e-6f, _template.RefPicWidthPt);
                float refH = Math.Max(1e-6f, _template.RefPicHeightPt);
                scale = (float)Math.Min(anchorPicture.Width / refW, anchorPicture.Height / refH);
            }

            // Keeps the result at 0.25 pt or more even for very small anchors, the same lower
            // limit used for the reference gap.
            gapPt = Math.Max(0.25f, refGap * scale);
            return true;
        }

        /// <summary>当前模板中线段与文本框的归一化矩形（相对参考图宽高）。</summary>
        public static bool TryGetCapturedDecorRelativeRects(
            out double lineRl,
            out double lineRt,
            out double lineRw,
            out double lineRh,
            out double textRl,
            out double textRt,
            out double textRw,
            out double textRh)
        {
            // All outputs are zeroed first so they hold defined values when the method returns
            // false.
            lineRl = lineRt = lineRw = lineRh = 0;
            textRl = textRt = textRw = textRh = 0;
            if (_template?.Decorations == null || _template.Decorations.Count == 0)
            {
                return false;
            }

            DecorationSnapshot lineD = null;
            DecorationSnapshot textD = null;
            foreach (DecorationSnapshot d in _template.Decorations)
            {
                if (lineD == null && d.ShapeType == MsoLine)
                {
                    lineD = d;
                }

                if (textD == null && d.ShapeType == MsoTextBox)
                {
                    textD = d;
                }

                if (lineD != null && textD != null)
                {
                    break;
                }
            }

            if (lineD == null || textD == null)
            {
                return false;
            }

            // Values are fractions of the reference picture's width and height, as captured, and
            // are not scaled here; callers multiply by the target size.
            lineRl = lineD.RelLeft;
            lineRt = lineD.RelTop;
            lineRw = lineD.RelWidth;
            lineRh = lineD.RelHeight;
            textRl = textD.RelLeft;
            textRt = textD.RelTop;
            textRw = textD.RelWidth;
            textRh = textD.RelHeight;
            return true;
        }

        /// <summary>
        /// 若存在与当前图层版式一致的相对坐标（如旋转 90° 后宽高对调），用其代替底栏居中公式，与采集版式一致。
        /// </summary>
        public static bool TryGetQuickInsertGeometryFromCapture(
            Microsoft.Office.Interop.PowerPoint.Shape anchor,
            float lengthPtFromDialog,
            out float x1,
            out float lineY,
            out float lengthUse,
            out float textBottom,
            out float textLeft)
        {
            // Maps the captured line and text rectangles onto the anchor's current size and
            // ignores the captured line width, so the bar length comes from the dialog value
            // instead.
            x1 = lineY = lengthUse = textBottom = textLeft = 0f;
            double lineRl;
            double lineRt;
            double lineRw;
            double lineRh;
            double textRl;
            double textRt;
            double textRw;
            double textRh;
            if (anchor == null || !TryGetCapturedDecorRelativeRects(
                    out lineRl, out lineRt, out lineRw, out lineRh,
                    out textRl, out textRt, out textRw, out textRh))
            {
                return false;
            }

            // A near-zero anchor size would turn every fraction into the anchor's own corner, so
            // it is refused.
            float pw = anchor.Width;
            float ph = anchor.Height;
            if (pw < 0.0001f || ph < 0.0001f)
            {
                return false;
            }

            float x1m = anchor.Left + (float)(lineRl * pw);
            float yTop = anchor.Top + (float)(lineRt * ph);
            // The captured line's relative height is treated as its stroke thickness, so adding
            // half of it puts lineY on the stroke's centre.
            float lwCap = (float)(lineRh * ph);
            float ySnap = yTop + lwCap / 2f;

            lineY = ySnap;
            x1 = x1m;
            // x1 is kept inside a band 12 pt in from each side. When the anchor is narrower than
            // 24 pt the band is inverted and the second check wins, leaving x1 at innerR.
            float inset = SemQuickInsertInsetMatchPt;
            float innerL = anchor.Left + inset;
            float innerR = anchor.Left + pw - inset;
            if (x1 < innerL)
            {
                x1 = innerL;
            }

            if (x1 > innerR)
            {
                x1 = innerR;
            }

            // The length is at least 2 pt and is cut to the room left before the right inset.
            // Example: anchor Left 100 and width 400 with lineRl 0.8 gives x1 420 and innerR 488,
            // so a 100 pt request becomes 68 pt.
            lengthUse = Math.Max(2f, lengthPtFromDialog);
            lengthUse = Math.Min(lengthUse, Math.Max(2f, innerR - x1));

            // Text placement is the captured text box's bottom and left, scaled to the anchor; the
            // text is not moved with a clamped x1.
            textBottom = anchor.Top + (float)((textRt + textRh) * ph);
            textLeft = anchor.Left + (float)(textRl * pw);
            return true;
        }

        /// <summary>与采集模板中文本框一致，供快速插入标尺长度 TextBox 使用。</summary>
        public static bool TryGetCapturedTextBoxStyle(out SemScaleCapturedTextStyle style)
        {
            style = default(SemScaleCapturedTextStyle);
            if (_template?.Decorations == null || _template.Decorations.Count == 0)
            {
                return false;
            }

            // Only the first captured text box supplies the style; a capture with lines only
            // returns false.
            foreach (SemScaleReplicationService.DecorationSnapshot snap in _template.Decorations)
            {
                if (snap.ShapeType != MsoTextBox)
                {
                    continue;
                }

                style = new SemScaleCapturedTextStyle(
                    snap.FontName ?? "Arial",
                    snap.FontSize,
                    snap.FontBold,
                    snap.FontItalic,
                    snap.FontColorRgb,
                    snap.ParagraphAlign,
                    snap.ParaSpaceBeforePt,
                    snap.ParaSpaceAfterPt,
                    snap.LineSpacingRule,
                    snap.LineSpacing);
                return true;
            }

            return false;
        }

        public static void CaptureFromSelection(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Each failure is reported by exception with a user-facing message, and _template is
            // assigned only at the end, so a failed capture leaves the previous template in place.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            Selection sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count == 0)
            {
                throw new InvalidOperationException("请选中一张参考图以及标尺线段、标尺文字等形状（可多选）。");
            }

            // Groups in the selection are flattened so decorations inside a group are captured one
            // by one.
            List<Microsoft.Office.Interop.PowerPoint.Shape> flat = FlattenShapeRange(sel.ShapeRange);
            List<Microsoft.Office.Interop.PowerPoint.Shape> pictures = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            List<Microsoft.Office.Interop.PowerPoint.Shape> decorations = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            foreach (Microsoft.Office.Interop.PowerPoint.Shape sh in flat)
            {
                // Journal layout frames are dropped; tagged caption pictures are dropped too, so
                // they do not count toward the single-picture rule.
                if (ShapePictureHelper.IsJournalLayoutFrame(sh))
                {
                    continue;
                }

                if (ShapePictureHelper.IsPictureShape(sh))
                {
                    if (ShapePictureHelper.IsPluginTaggedCaption(sh))
                    {
                        continue;
                    }

                    pictures.Add(sh);
                }
                else
                {
                    // Any non-picture shape counts as a decoration here; shapes that BuildSnapshot
                    // cannot turn into a snapshot are dropped below.
                    decorations.Add(sh);
                }
            }

            if (pictures.Count != 1)
            {
                throw new InvalidOperationException("请只选中一张作为参考的电镜/原图；其余选区应为标尺线、文字框等（不要多选多张图）。");
            }

            if (decorations.Count == 0)
            {
                throw new InvalidOperationException("请同时选中标尺线段、标尺长度文字等装饰（至少一个形状）。");
            }

            Microsoft.Office.Interop.PowerPoint.Shape refPic = pictures[0];
            // Sizes are clamped so later divisions by the reference size cannot hit zero.
            float refW = Math.Max(1e-6f, refPic.Width);
            float refH = Math.Max(1e-6f, refPic.Height);
            double cl = 0;
            double cr = 0;
            double ct = 0;
            double cb = 0;
            try
            {
                // Crop values are read through dynamic; if the call fails they stay 0, which
                // ApplyCropScaled then applies as no crop.
                dynamic pf = refPic.PictureFormat;
                cl = (double)pf.CropLeft;
                cr = (double)pf.CropRight;
                ct = (double)pf.CropTop;
                cb = (double)pf.CropBottom;
            }
            catch
            {
                // 无裁剪信息时保持 0。
            }

            List<DecorationSnapshot> snaps = new List<DecorationSnapshot>();
            foreach (Microsoft.Office.Interop.PowerPoint.Shape d in decorations)
            {
                DecorationSnapshot snap = BuildSnapshot(d, refPic, refW, refH);
                if (snap != null)
                {
                    snaps.Add(snap);
                    // Writing layout tags onto the decoration is best effort; the snapshot is kept
                    // even if tagging throws.
                    try
                    {
                        PersistSemDecorationLayoutTags(d, snap, refPic.Id, refW, refH);
                    }
                    catch
                    {
                        // 内存模板仍可用
                    }
                }
            }

            // Selecting only unsupported shapes ends the capture here, before any template is
            // stored.
            if (snaps.Count == 0)
            {
                throw new InvalidOperationException("未能识别选中的装饰（当前支持线段、文本框、矩形条等）。");
            }

            double bottomFrac = 0;
            bool useBottomCrop = false;
            // A bottom bitmap crop is planned only when the reference has at most 0.5 pt bottom
            // crop. A saved fraction from the calibration store is preferred, then an estimate
            // taken from the reference picture; if neither exists, the scaled point crop is used.
            if (cb <= 0.5)
            {
                SemCalibrationCropFile calSaved = SemCalibrationCropStore.Load();
                if (calSaved.LastBottomCropFraction.HasValue && calSaved.LastBottomCropFraction.Value > 1e-6)
                {
                    bottomFrac = calSaved.LastBottomCropFraction.Value;
                    useBottomCrop = true;
                }
                else if (TryEstimateSemBottomCropFraction(refPic, out double est))
                {
                    bottomFrac = est;
                    useBottomCrop = true;
                }
            }

            _template = new SemScaleTemplate
            {
                RefPictureId = refPic.Id,
                RefSlideId = ((Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide).SlideID,
                RefPicWidthPt = refPic.Width,
                RefPicHeightPt = refPic.Height,
                CropLeft = cl,
                CropRight = cr,
                CropTop = ct,
                CropBottom = cb,
                BottomCropFraction = bottomFrac,
                UseBottomBitmapCrop = useBottomCrop,
                Decorations = snaps
            };
        }

        public static int ApplyToSelectedPictures(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // The template check runs before the slide check, so a missing capture is reported
            // even when no slide is open.
            EnsureTemplateLoaded();
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            Microsoft.Office.Interop.PowerPoint.Slide slide;
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets;
            // False means no shape selection. True with an empty list means shapes are selected
            // but none is a target picture, which gets its own message.
            if (!TryCollectSelectedTargetPictures(app, out slide, out targets))
            {
                throw new InvalidOperationException("请选中要套用的一张或多张图片。");
            }

            if (targets.Count == 0)
            {
                throw new InvalidOperationException("当前选区中没有可套用的图片（请只选中图片）。");
            }

            int applied = ApplyTemplateToPictures(slide, targets);
            if (applied == 0)
            {
                throw new InvalidOperationException("所选图片均与采集时的参考图为同一张。请只选中需要套用的其他图片（勿包含参考图）。");
            }

            return applied;
        }

        /// <summary>
        /// 有图片选区则只套用；否则回退到「整幅幻灯片」，并通过 <paramref name="appliedToWholeSlide"/> 说明。
        /// </summary>
        public static int ApplyToSelectionOrWholeSlide(Microsoft.Office.Interop.PowerPoint.Application app, out bool appliedToWholeSlide)
        {
            appliedToWholeSlide = false;
            EnsureTemplateLoaded();
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            Microsoft.Office.Interop.PowerPoint.Slide slide;
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets;
            // Falls back to the whole slide when nothing is selected or the selection holds no
            // eligible picture; appliedToWholeSlide tells the caller which path ran.
            if (TryCollectSelectedTargetPictures(app, out slide, out targets) && targets.Count > 0)
            {
                int applied = ApplyTemplateToPictures(slide, targets);
                if (applied == 0)
                {
                    throw new InvalidOperationException("所选图片均与采集时的参考图为同一张。请只选中需要套用的其他图片（勿包含参考图）。");
                }

                return applied;
            }

            appliedToWholeSlide = true;
            return ApplyToAllSlidePictures(app);
        }

        /// <summary>若有选区，返回所有可套用的「顶层」图片。</summary>
        private static bool TryCollectSelectedTargetPictures(
            Microsoft.Office.Interop.PowerPoint.Application app,
            out Microsoft.Office.Interop.PowerPoint.Slide slide,
            out List<Microsoft.Office.Interop.PowerPoint.Shape> targets)
        {
            slide = null;
            targets = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                return false;
            }

            // The slide is set before the selection check, so it can be non-null even when the
            // method returns false.
            slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            Selection sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count == 0)
            {
                return false;
            }

            // ShapeRange is indexed from 1, as in COM. Selected groups are not flattened here,
            // unlike capture, so only top-level selected pictures qualify.
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                var sh = sel.ShapeRange[i];
                if (ShapePictureHelper.IsArrangeTargetPicture(sh))
                {
                    targets.Add(sh);
                }
            }

            return true;
        }

        public static int ApplyToAllSlidePictures(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            EnsureTemplateLoaded();
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            Microsoft.Office.Interop.PowerPoint.Slide slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            List<Microsoft.Office.Interop.PowerPoint.Shape> targets = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            // Only top-level shapes on the active slide are considered; pictures inside groups are
            // not collected.
            for (int i = 1; i <= slide.Shapes.Count; i++)
            {
                var sh = slide.Shapes[i];
                if (ShapePictureHelper.IsArrangeTargetPicture(sh))
                {
                    targets.Add(sh);
                }
            }

            int applied = ApplyTemplateToPictures(slide, targets);
            if (applied == 0)
            {
                throw new InvalidOperationException(
                    "本页没有可套用的其他电镜图（除参考图外无顶层图片，或参考图不在本页且本页无其他图）。");
            }

            return applied;
        }

        /// <summary>带 EVNERIA_SEM_LAYOUT 标记（值为 "1"）时说明形状记录了相对参考图的版式坐标。</summary>
        public static bool HasSemRelativeLayoutTags(Microsoft.Office.Interop.PowerPoint.Shape sh)
        {
            // The tag value must equal "1" exactly (ordinal comparison).
            return sh != null && string.Equals(GetTag(sh, TagSemLayout), "1", StringComparison.Ordinal);
        }

        /// <summary>最近一次采集时参考图的形状 ID 及其幻灯片 ID。</summary>
        public static bool TryGetCaptureReferencePictureId(out int refPictureId, out int refSlideId)
        {
            refPictureId = 0;
            refSlideId = 0;
            // An ID of 0 is treated as no capture.
            if (_template == null || _template.RefPictureId == 0)
            {
                return false;
            }

            refPictureId = _template.RefPictureId;
            refSlideId = _template.RefSlideId;
            return true;
        }

        private static void EnsureTemplateLoaded()
        {
            // Guard used by all three apply entry points, so ApplyTemplateToPictures can read
            // _template without null checks.
            if (_template == null || _template.Decorations == null || _template.Decorations.Count == 0)
            {
                throw new InvalidOperationException("请先用「采集标尺」从一张参考图 + 标尺装饰保存模板。");
            }
        }

        private static int ApplyTemplateToPictures(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IEnumerable<Microsoft.Office.Interop.PowerPoint.Shape> targets)
        {
            // Reference sizes are clamped as at capture so the ratios below cannot divide by zero.
            float refW = Math.Max(1e-6f, _template.RefPicWidthPt);
            float refH = Math.Max(1e-6f, _template.RefPicHeightPt);
            int applied = 0;
            foreach (Microsoft.Office.Interop.PowerPoint.Shape pic in targets)
            {
                // The reference picture is skipped and not counted. A result of 0 therefore means
                // only the reference was among the targets. Shape Ids repeat across slides, so the
                // slide is compared too.
                if (pic.Id == _template.RefPictureId && slide.SlideID == _template.RefSlideId)
                {
                    continue;
                }

                Microsoft.Office.Interop.PowerPoint.Shape work = pic;
                // work is passed by ref, so the bitmap-crop helper may substitute another shape,
                // and all sizes and decorations below use whatever shape it leaves.
                if (_template.UseBottomBitmapCrop)
                {
                    TryApplySemBottomBarBitmapCrop(slide, ref work, _template.BottomCropFraction);
                }
                else
                {
                    ApplyCropScaled(work, refW, refH);
                }

                float pw = work.Width;
                float ph = work.Height;
                // One uniform factor, the smaller of the width and height ratios, is passed to
                // each decoration so stroke widths and similar values do not stretch unevenly on
                // pictures with a different aspect ratio.
                float scale = (float)Math.Min(pw / refW, ph / refH);

                foreach (DecorationSnapshot d in _template.Decorations)
                {
                    // Every decoration in the template is drawn for each target before the bar is
                    // snapped, so the two QuickScaleBarService calls see the full set for this
                    // picture.
                    CreateDecorationOnSlide(slide, work, d, pw, ph, scale, refW, refH);
                }

                QuickScaleBarService.SnapPictureScaleBarToBottomRightLikeAuto(slide, work);
                QuickScaleBarService.TryPromoteAppliedSemScaleBarPair(slide, work);

                // Counted only after all steps for this picture finish; an exception in any step
                // propagates and ends the loop.
                applied++;
            }

            return applied;
        }

        /// <summary>
        /// Scales the reference crop, in points, by the smaller size ratio. Example: reference
        /// 400x300, picture 800x600 gives a factor of 2, so a 20 pt bottom crop becomes 40 pt.
        /// </summary>
        private static void ApplyCropScaled(
            Microsoft.Office.Interop.PowerPoint.Shape pic,
            float refW,
            float refH)
        {
            try
            {
                // Crops are set through dynamic; an exception from any call is swallowed.
                dynamic pf = pic.PictureFormat;
                float scaleW = pic.Width / refW;
                float scaleH = pic.Height / refH;
                float cropScale = (float)Math.Min(scaleW, scaleH);
                pf.CropLeft = (float)(_template.CropLeft * cropScale);
                pf.CropRight = (float)(_template.CropRight * cropScale);
                pf.CropTop = (float)(_template.CropTop * cropScale);
                pf.CropBottom = (float)(_template.CropBottom * cropScale);
            }
            catch
            {
                // 失败时仅保留未裁剪的整图
            }
        }
    }
}
