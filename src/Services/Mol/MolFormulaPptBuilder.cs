/*
 * Builds borderless, centered PowerPoint text boxes that describe a PubChem compound: a query
 * label with the molecular formula, then optionally the IUPAC name, each as its own paragraph.
 * Insert centers a 14-pt box on the slide and throws when there is nothing to show.
 * InsertCaptionBelow puts an 11-pt box under an existing shape and returns null instead. Both use
 * BuildQueryLabel for the label prefix, and Insert falls back to fixed coordinates when the slide
 * size can't be read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.PubChem;

namespace EVNERIA.Services.Mol
{
    internal static class MolFormulaPptBuilder
    {
        /// <summary>
        /// Office enum values, passed as plain ints through the late-bound calls below.
        /// </summary>
        private const int MsoTextOrientationHorizontal = 1;
        private const int MsoAnchorMiddle = 3;

        internal static Shape Insert(
            Slide slide,
            PubChemCompoundInfo info,
            bool includeQueryLine,
            bool includeIupac,
            float widthPt = 420f)
        {
            if (slide == null)
                throw new ArgumentNullException(nameof(slide));
            if (info == null)
                throw new ArgumentNullException(nameof(info));

            var parts = new List<string>();
            // The label is kept even without a formula, e.g. query "2244" with formula "C9H8O4"
            // gives "CID 2244 | C9H8O4", and with no formula just "CID 2244".
            if (includeQueryLine)
            {
                string head = BuildQueryLabel(info.Query);
                string form = info.MolecularFormula ?? string.Empty;
                parts.Add(string.IsNullOrEmpty(form)
                    ? head
                    : head + " | " + form);
            }
            else if (!string.IsNullOrWhiteSpace(info.MolecularFormula))
            {
                parts.Add(info.MolecularFormula);
            }

            if (includeIupac && !string.IsNullOrWhiteSpace(info.IupacName))
                parts.Add(info.IupacName);

            if (parts.Count == 0)
                throw new InvalidOperationException("没有可插入的化学式内容。");

            // "\r" is PowerPoint's paragraph break, so each part becomes its own centered
            // paragraph.
            string text = string.Join("\r", parts);
            // Each line adds 22 pt, with a 28-pt floor: one line gives 28 and two give 44.
            float heightPt = Math.Max(28f, parts.Count * 22f);
            // With the fallback center of 360 and the default width of 420, left is 150.
            float left = GetSlideCenterX(slide) - widthPt * 0.5f;
            float top = GetSlideCenterY(slide) - heightPt * 0.5f;

            // The slide is made dynamic for a late-bound AddTextbox call, and the result is cast
            // back to Shape.
            Shape shape = (Shape)((dynamic)slide).Shapes.AddTextbox(
                MsoTextOrientationHorizontal,
                left,
                top,
                widthPt,
                heightPt);

            dynamic box = shape;
            box.TextFrame.TextRange.Text = text;
            box.TextFrame.TextRange.ParagraphFormat.Alignment =
                PpParagraphAlignment.ppAlignCenter;
            box.TextFrame.VerticalAnchor = MsoAnchorMiddle;
            // Hiding the border and fill leaves only the text visible.
            box.Line.Visible = 0;
            box.Fill.Visible = 0;
            box.TextFrame.TextRange.Font.Size = 14;
            box.TextFrame.TextRange.Font.Name = "Arial";
            box.TextFrame.TextRange.Font.Color.RGB = 0x1E293B;

            return shape;
        }

        internal static Shape InsertCaptionBelow(
            Slide slide,
            PubChemCompoundInfo info,
            Shape anchor,
            float gapPt = 10f)
        {
            // Unlike Insert, missing input gives null rather than an exception.
            if (slide == null || info == null || anchor == null)
                return null;

            // The caption is at least 280 pt wide and centered on the anchor: an anchor 200 wide
            // at left 100 gives width 280 and left 60.
            float width = Math.Max(anchor.Width, 280f);
            float left = anchor.Left +
                         (anchor.Width - width) * 0.5f;
            float top = anchor.Top + anchor.Height + gapPt;

            var parts = new List<string>();
            string query = BuildQueryLabel(info.Query);
            // Unlike Insert, the query label appears only when a formula exists.
            if (!string.IsNullOrWhiteSpace(info.MolecularFormula))
                parts.Add(query + " | " + info.MolecularFormula);
            if (!string.IsNullOrWhiteSpace(info.IupacName))
                parts.Add(info.IupacName);
            if (parts.Count == 0)
                return null;

            // Each line adds 18 pt, with a 24-pt floor: two lines give 36.
            float height = Math.Max(24f, parts.Count * 18f);

            Shape shape = (Shape)((dynamic)slide).Shapes.AddTextbox(
                MsoTextOrientationHorizontal,
                left,
                top,
                width,
                height);

            dynamic box = shape;
            box.TextFrame.TextRange.Text = string.Join("\r", parts);
            box.TextFrame.TextRange.ParagraphFormat.Alignment =
                PpParagraphAlignment.ppAlignCenter;
            box.Line.Visible = 0;
            box.Fill.Visible = 0;
            box.TextFrame.TextRange.Font.Size = 11;
            box.TextFrame.TextRange.Font.Name = "Arial";
            box.TextFrame.TextRange.Font.Color.RGB = 0x475569;
            return shape;
        }

        /// <summary>
        /// After trimming, an integer becomes "CID 2244", text with a hyphen and a digit becomes
        /// "CAS 50-78-2", and anything else is returned as is. Null gives an empty string.
        /// </summary>
        static string BuildQueryLabel(string query)
        {
            query = (query ?? string.Empty).Trim();
            if (int.TryParse(query, out _))
                return "CID " + query;
            if (query.IndexOf('-') >= 0 && query.Any(char.IsDigit))
                return "CAS " + query;
            return query;
        }

        /// <summary>
        /// Half the master's width; any failure returns 360.
        /// </summary>
        static float GetSlideCenterX(Slide slide)
        {
            try
            {
                Master master = slide.Master;
                return master.Width / 2f;
            }
            catch
            {
                return 360f;
            }
        }

        /// <summary>
        /// Half the master's height; any failure returns 270.
        /// </summary>
        static float GetSlideCenterY(Slide slide)
        {
            try
            {
                Master master = slide.Master;
                return master.Height / 2f;
            }
            catch
            {
                return 270f;
            }
        }
    }
}
