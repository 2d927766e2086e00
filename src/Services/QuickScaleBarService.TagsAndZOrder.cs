using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using Point = System.Drawing.Point;
using Screen = System.Windows.Forms.Screen;
using Size = System.Drawing.Size;

namespace EVNERIA.Services
{
    /// <summary>
    /// PPT 图片附加的比例棒（条形 + 文本框）。
    /// </summary>
    internal static partial class QuickScaleBarService
    {
        /// <summary>
        /// Value passed to ZOrder, which in PowerPoint's MsoZOrderCmd is msoBringToFront, so the
        /// shape moves above everything else on its slide.
        /// </summary>
        private const int QsbZOrderBringToFront = 0;

        /// <summary>
        /// Replaces a tag by deleting any existing tag with the same name, ignoring case, and then
        /// adding the new value; errors are swallowed, so a failed write leaves the shape unchanged
        /// or without the tag.
        /// </summary>
        private static void SetTagSafe(Shape shape, string name, string value)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
                return;
            // The loop walks from the highest index down, so a deletion cannot shift the index of
            // a tag not yet checked; it stops after the first match.
            for (int k = shape.Tags.Count; k >= 1; k--)
            {
                try
                {
                    if (string.Equals(shape.Tags.Name(k), name, StringComparison.OrdinalIgnoreCase))
                    {
                        shape.Tags.Delete(shape.Tags.Name(k));
                        break;
                    }
                }
                catch { }
            }
            try { shape.Tags.Add(name, value); } catch { }
        }

        /// <summary>
        /// Flattens a slide's shapes into dest in pre-order, adding each group itself before its
        /// members, so callers see both the group and everything nested inside it.
        /// </summary>
        private static void AppendShapesRecursive(Shapes shapes, List<Shape> dest)
        {
            if (shapes == null)
                return;
            // COM collections are 1-based, so indices run from 1 to Count inclusive.
            for (int i = 1; i <= shapes.Count; i++)
            {
                Shape sh = shapes[i];
                dest.Add(sh);
                try
                {
                    // Type is read through dynamic; if reading it fails, the shape stays in dest
                    // but its children are not visited.
                    if ((int)((dynamic)sh).Type == MsoGroupType)
                        AppendGroupShapesRecursive(sh.GroupItems, dest);
                }
                catch { }
            }
        }

        /// <summary>
        /// Same pre-order walk for a group's members, recursing into nested groups at any depth.
        /// </summary>
        private static void AppendGroupShapesRecursive(GroupShapes group, List<Shape> dest)
        {
            if (group == null)
                return;
            for (int i = 1; i <= group.Count; i++)
            {
                Shape sh = group[i];
                dest.Add(sh);
                try
                {
                    if ((int)((dynamic)sh).Type == MsoGroupType)
                        AppendGroupShapesRecursive(sh.GroupItems, dest);
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns the value of the first tag whose name matches, ignoring case; a missing tag, a
        /// null value and a COM error all give an empty string, so they cannot be told apart.
        /// </summary>
        private static string GetTag(Shape sh, string name)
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
        /// 讲解插层图片：按原图标尺从放大镜图中裁出的 Shape，对「锚定原图的比例棒」等束整条镜像到插层图。
        /// </summary>
        internal static bool TryReplicateQuickScaleForInsetPicture(Slide slide, Shape sourcePicture, Shape insetPicture)
        {
            if (slide == null || sourcePicture == null || insetPicture == null)
                return false;
            int sourceId;
            try { sourceId = sourcePicture.Id; }
            catch { return false; }

            // Only scale decorations attached to the source picture's Id are copied, and a
            // separate line shape and text shape must both be resolvable from them.
            List<Shape> decs = GetTopLevelQuickScaleDecorationsForPictureId(slide, sourceId);
            if (decs == null || decs.Count == 0)
                return false;
            if (!TryResolveQsbLineAndText(decs, out Shape lineSh, out Shape txtSh))
                return false;

            PictureSlideBounds oldB = GetPictureSlideBounds(sourcePicture);
            PictureSlideBounds newB = GetPictureSlideBounds(insetPicture);
            if (oldB.Width < 0.001f || oldB.Height < 0.001f)
                return false;

            // Uses one uniform factor, the smaller of the width and height ratios, so the bar
            // keeps its proportions: a 400×300 source and a 200×100 inset give min(0.5, 0.333) =
            // 0.333.
            float sx = Math.Min(newB.Width / oldB.Width, newB.Height / oldB.Height);
            if (sx < 0.0001f || sx > 1000f)
                return false;

            string labelRaw;
            try { labelRaw = txtSh.TextFrame.TextRange.Text ?? string.Empty; }
            catch { labelRaw = string.Empty; }
            string label = NormalizeScaleLabelText(labelRaw);
            float lineTextGapPt = ResolveScaleBarTextLineGapPt(txtSh, sourcePicture);
            // The gap and line sizes are scaled but floored (0.25 pt gap, 2 pt length, 0.25 pt
            // weight) so a strong shrink cannot make them vanish.
            float scaledTextGapPt = Math.Max(0.25f, lineTextGapPt * sx);

            float origLengthPt = Math.Max(2f, (float)Math.Abs(lineSh.Width));
            float lengthPt = Math.Max(2f, origLengthPt * sx);
            float weightPt;
            try { weightPt = Math.Max(0.25f, (float)lineSh.Line.Weight); }
            catch { weightPt = Math.Max(0.25f, 1f); }

            int colorRgb;
            try { colorRgb = lineSh.Line.ForeColor.RGB; }
            catch { colorRgb = unchecked((int)0xFF000000); }

            SemScaleCapturedTextStyle? capTxtSrc = null;
            if (TryReadCapturedTextStyleFromTextBox(txtSh, 1f, out SemScaleCapturedTextStyle capFromBox))
                capTxtSrc = capFromBox;

            // The label width comes from the captured text style when one could be read, otherwise
            // from the default measurement, and is never under 8 pt.
            float txtWForLayout = capTxtSrc.HasValue ? MeasureScaleLabelWidth(label, capTxtSrc.Value) : MeasureScaleLabelWidth(label);
            txtWForLayout = Math.Max(8f, txtWForLayout);

            BottomRightLayout layC = ComputeBottomRightForPicture(insetPicture, lengthPt, weightPt, scaledTextGapPt);
            // The layout may change the bar length, so the text is centred over the returned
            // length: length 100 and label 40 put the text 30 pt right of the line start.
            lengthPt = layC.LengthPt;
            float segLineX0 = layC.X1;
            float segLineY = layC.LineY;
            float segTextBottom = layC.TextBottom;
            float txtLeft = segLineX0 + (lengthPt - txtWForLayout) * 0.5f;

            var pair = InsertScaleBarShapes(
                slide,
                insetPicture,
                txtLeft,
                segTextBottom,
                segLineX0,
                segLineY,
                lengthPt,
                weightPt,
                colorRgb,
                label,
                txtWForLayout,
                capTxtSrc,
                scaledTextGapPt,
                true,
                false);
            Shape newLine = pair.Item1;
            Shape newText = pair.Item2;
            // Tags are copied only when the source shapes carry them.
            CopyTagIfPresent(lineSh, newLine, TagQsbCalBar);
            CopyTagIfPresent(lineSh, newLine, TagQsbRefNm);
            CopyTagIfPresent(txtSh, newText, TagQsbCalBar);
            CopyTagIfPresent(txtSh, newText, TagQsbRefNm);
            ApplyBottomRightScaleLayout(insetPicture, newLine, newText);
            PersistQuickScaleRelativeAnchorsFromPictureLayout(insetPicture, newLine, newText);
            return true;
        }

        /// <summary>
        /// Raises a picture's scale decorations above other shapes without changing how they stack
        /// among themselves.
        /// </summary>
        internal static void BringQuickScaleForPictureIdToFront(Slide slide, int pictureId)
        {
            if (slide == null)
                return;
            List<Shape> decs = GetTopLevelQuickScaleDecorationsForPictureId(slide, pictureId);
            if (decs == null || decs.Count == 0)
                return;
            // A single grouped decoration is moved in one call; anything else goes through the
            // per-shape path below.
            if (decs.Count == 1)
            {
                Shape single = decs[0];
                if (single == null)
                    return;
                try
                {
                    if ((int)((dynamic)single).Type == MsoGroupType)
                    {
                        ((dynamic)single).ZOrder(QsbZOrderBringToFront);
                        return;
                    }
                }
                catch { }
            }

            List<Shape> tops = new List<Shape>(decs);
            try
            {
                // Sorting by ascending z-position and then bringing each shape to front in turn
                // puts the lowest first, so later shapes land above it and the original relative
                // order survives. If sorting throws, the original list order is used.
                tops.Sort(delegate (Shape a, Shape b)
                {
                    return GetZOrderPositionSafe(a).CompareTo(GetZOrderPositionSafe(b));
                });
            }
            catch { }

            foreach (Shape sh in tops)
            {
                if (sh == null)
                    continue;
                try
                {
                    ((dynamic)sh).ZOrder(QsbZOrderBringToFront);
                }
                catch { }
            }
        }

        /// <summary>
        /// Gives 0 when the position cannot be read, which sorts such shapes before every readable
        /// one.
        /// </summary>
        private static int GetZOrderPositionSafe(Shape shape)
        {
            try { return shape.ZOrderPosition; }
            catch { return 0; }
        }
    }
}
