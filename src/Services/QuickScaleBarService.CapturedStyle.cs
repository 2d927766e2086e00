/*
 * Reads the font and alignment of a PowerPoint text box into a captured text style, and copies a
 * fixed set of relative-anchor tags from one shape to another. The style reader scales and clamps
 * the font size and returns false, leaving the default style, when the box is null or any property
 * read fails. Tag copying reads each tag with GetTag and writes it with SetTagSafe, skipping tags
 * the source lacks.
 */
using System;
using System.Drawing;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;
using OpenCvSharp;
using DrawingColor = System.Drawing.Color;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;

namespace EVNERIA.Services
{
    internal static partial class QuickScaleBarService
    {
        private static bool TryReadCapturedTextStyleFromTextBox(Microsoft.Office.Interop.PowerPoint.Shape box, float fontScale, out SemScaleCapturedTextStyle style)
        {
            style = default(SemScaleCapturedTextStyle);
            if (box == null)
            {
                return false;
            }

            // Out-of-range scale factors fall back to 1, so a scale of 0 or 500 leaves the box's
            // font size unscaled.
            if (fontScale < 0.1f || fontScale > 100f)
            {
                fontScale = 1f;
            }

            try
            {
                dynamic tr = box.TextFrame.TextRange;
                string fam = (string)tr.Font.Name;
                if (string.IsNullOrEmpty(fam))
                {
                    fam = LabelFontName;
                }

                // For example, a 12 pt font with scale 0.25 gives 3 pt, which is raised to 4; the
                // result always lies between 4 and 400.
                float baseSz = (float)tr.Font.Size * fontScale;
                if (baseSz < 4f)
                {
                    baseSz = 4f;
                }

                if (baseSz > 400f)
                {
                    baseSz = 400f;
                }

                // Any nonzero Bold or Italic value counts as set, including msoTrue's -1.
                bool bold = Convert.ToInt32(tr.Font.Bold, CultureInfo.InvariantCulture) != 0;
                bool italic = Convert.ToInt32(tr.Font.Italic, CultureInfo.InvariantCulture) != 0;
                int fontColor = (int)tr.Font.Color.RGB;
                int align;
                // Alignment has its own try, so a failed read falls back to centered instead of
                // discarding the whole style.
                try
                {
                    align = (int)tr.ParagraphFormat.Alignment;
                }
                catch
                {
                    align = (int)PpParagraphAlignment.ppAlignCenter;
                }

                style = new SemScaleCapturedTextStyle(fam, baseSz, bold, italic, fontColor, align, 0f, 0f, 0, 0f);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void CopyRelativeAnchorBlockTags(Microsoft.Office.Interop.PowerPoint.Shape fromBox, Microsoft.Office.Interop.PowerPoint.Shape toBox)
        {
            if (fromBox == null || toBox == null)
            {
                return;
            }

            string[] tags = new string[]
            {
                TagQsbRelV, TagQsbBoxRl, TagQsbBoxRt, TagQsbBoxRw, TagQsbBoxRh, TagQsbLineRl,
                TagQsbLineRt, TagQsbLineRw, TagQsbLineRh
            };
            // Each tag is copied separately, so a tag the source lacks leaves the target's
            // existing value untouched.
            for (int i = 0; i < tags.Length; i++)
            {
                CopyTagIfPresent(fromBox, toBox, tags[i]);
            }
        }

        private static void CopyTagIfPresent(Microsoft.Office.Interop.PowerPoint.Shape from, Microsoft.Office.Interop.PowerPoint.Shape to, string tagName)
        {
            if (from == null || to == null || string.IsNullOrEmpty(tagName))
            {
                return;
            }

            string v = GetTag(from, tagName);
            // An empty value counts as absent, so copying never clears a tag on the target.
            if (string.IsNullOrEmpty(v))
            {
                return;
            }

            SetTagSafe(to, tagName, v);
        }
    }
}
