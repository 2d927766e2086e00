/*
 * Builds an editable copy of a ring-shaped figure on a PowerPoint slide, beside the source
 * picture, from an analysis that supplies sectors, a hub, free texts and swatches. Build converts
 * the analysis's fractional center and radii into slide points. It then draws layers in a fixed
 * order (sector shapes with optional image fills, category arrows, hub, labels, texts, icons,
 * swatches), so later layers stack above earlier ones. The helpers share one list of temporary PNG
 * paths, which the finally block deletes after disposing the source bitmap.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        /// <summary>
        /// Returns the total of the counts reported by each drawing helper, or 0 without touching
        /// the slide when the slide, picture or analysis is null.
        /// </summary>
        internal static int Build(
            Slide slide,
            Shape sourcePic,
            string sourceImagePath,
            LiteratureFigureAnalysis analysis)
        {
            if (slide == null || sourcePic == null || analysis == null)
            {
                return 0;
            }

            // The copy uses a box the same size as the source picture, starting 18 points to its
            // right; for example, Left 100 and Width 300 give left 418.
            float gap = 18f;
            float left = sourcePic.Left + sourcePic.Width + gap;
            float top = sourcePic.Top;
            float width = sourcePic.Width;
            float height = sourcePic.Height;

            var center = analysis.Center ?? new LiteratureRingCenter();
            // Center fractions are relative to the copy's box, so Cx 0.5 on a 300-wide box
            // starting at 418 puts cx at 568.
            float cx = left + (float)(center.Cx * width);
            float cy = top + (float)(center.Cy * height);
            // The radius fraction scales by the box's shorter side; a result under 12 points falls
            // back to 45% of that side, e.g. a 300 by 200 box gives 90.
            float outerR = (float)(center.R * Math.Min(width, height));
            if (outerR < 12)
            {
                outerR = Math.Min(width, height) * 0.45f;
            }

            int added = 0;
            var temps = new List<string>();
            // Helpers that draw through late binding receive this dynamic view, while the category
            // arrow helper takes the typed slide.
            dynamic slideRef = slide;

            // Declared outside the try so the finally block can dispose it.
            Bitmap sourceBmp = null;

            try
            {
                // With no readable path the bitmap stays null, which skips every image-based step:
                // sector fills, hub material and icons.
                if (!string.IsNullOrWhiteSpace(sourceImagePath) && File.Exists(sourceImagePath))
                {
                    sourceBmp = new Bitmap(sourceImagePath);
                }

                var outerRing = new List<LiteratureRingSector>();
                if (analysis.Sectors != null)
                {
                    // Sorting inner radius first, then start angle, means outer rings are drawn
                    // after, and so above, inner ones.
                    foreach (var sector in analysis.Sectors
                                 .Where(s => s != null)
                                 .OrderBy(s => s.RInner)
                                 .ThenBy(s => s.StartDeg))
                    {
                        // Category sectors with round-like end caps are not drawn as freeforms
                        // here; they are held back for the arrow ring.
                        if (string.Equals(sector.Layer, "category", StringComparison.OrdinalIgnoreCase)
                            && IsRoundLike(sector.EndCap))
                        {
                            outerRing.Add(sector);
                            continue;
                        }

                        // Sector radii are fractions of outerR, so 0.6 to 1.0 with outerR 90 gives
                        // 54 to 90 points.
                        float rIn = outerR * (float)sector.RInner;
                        float rOut = outerR * (float)sector.ROuter;
                        var native = AddSolidFreeformSector(slideRef, cx, cy, rIn, rOut, sector);
                        if (native != null)
                        {
                            added++;
                        }

                        // Optional picture fill from source image onto outer and cell sectors.
                        if (sourceBmp != null
                            && (string.Equals(sector.Layer, "outer", StringComparison.OrdinalIgnoreCase)
                                || string.Equals(sector.Layer, "cell", StringComparison.OrdinalIgnoreCase)))
                        {
                            // The crop helper records any PNG it writes in temps so the finally
                            // block can remove it.
                            var matPng = ExtractAnnularSectorPng(
                                sourceBmp,
                                center,
                                sector,
                                temps);
                            if (matPng != null)
                            {
                                added += PlaceAlignedPicture(
                                    slideRef,
                                    matPng,
                                    left,
                                    top,
                                    width,
                                    height,
                                    sector.Label);
                            }
                        }
                    }
                }

                // The arrow ring is drawn only from three or more collected sectors; with fewer,
                // those sectors produce no shape.
                if (outerRing.Count >= 3)
                {
                    added += AddCategoryRingArrows(slide, cx, cy, outerR, outerRing);
                }

                // Draw hub last among filled regions so text stays visible.
                string hubFill = analysis.Hub?.Fill ?? "#DDEBF2";
                // A hub radius at or below 0.05 counts as unset and 0.28 is used, so outerR 90
                // gives a hub radius of 25.2.
                double hubScale = analysis.Hub != null && analysis.Hub.R > 0.05
                    ? analysis.Hub.R
                    : 0.28;
                float hubR = outerR * (float)hubScale;
                added += AddHubOval(slideRef, cx, cy, hubR, hubFill);

                // Optional: hub material cropped from the source image.
                if (sourceBmp != null
                    && (analysis.Hub == null || analysis.Hub.CropFromSource))
                {
                    // Hub material is cropped at 78% of the hub scale, smaller than the oval. When
                    // no hub is described, cropping is on.
                    added += PlaceHubMaterial(
                        slideRef,
                        sourceBmp,
                        center,
                        hubScale * 0.78,
                        cx,
                        cy,
                        outerR,
                        hubFill,
                        temps);
                }

                // The title sits below center by 55% of the hub radius, with font size at least
                // 10, otherwise 7.5% of outerR (outerR 200 gives 15).
                string title = string.IsNullOrWhiteSpace(analysis.Hub?.Label)
                    ? "Assembloid"
                    : analysis.Hub.Label.Trim();
                added += PlaceCenteredLabel(
                    slideRef,
                    cx,
                    cy + hubR * 0.55f,
                    title,
                    Math.Max(10f, outerR * 0.075f),
                    bold: true);

                if (analysis.Sectors != null)
                {
                foreach (var sector in analysis.Sectors)
                {
                    if (sector == null || string.IsNullOrWhiteSpace(sector.Label))
                    {
                        continue;
                    }

                    // Outer and cell sectors get image fills instead of text labels.
                    if (string.Equals(sector.Layer, "outer", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(sector.Layer, "cell", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // Labels go at LabelR when it exceeds 0.05, else mid-band, and at the mid
                    // angle. For example, radii 0.6 and 1.0 with angles 30 and 90 give 0.8 and 60.
                    double lr = sector.LabelR > 0.05
                        ? sector.LabelR
                        : (sector.RInner + sector.ROuter) / 2.0;
                    float labelFont = ResolveLabelFont(sector, outerR);
                    added += PlaceSectorLabel(
                        slideRef,
                        cx,
                        cy,
                        outerR * (float)lr,
                        (float)((sector.StartDeg + sector.EndDeg) / 2.0),
                        sector.Label.Trim(),
                        labelFont,
                        bold: true);
                }
                }

                if (analysis.Texts != null)
                {
                foreach (var text in analysis.Texts)
                {
                    // Free texts are positioned within the copy's box, the same box used for
                    // aligned pictures and swatches.
                    added += PlaceTextBox(slideRef, left, top, width, height, text);
                }
                }

                // Icons sampled from the source image for the remaining sectors.
                if (sourceBmp != null && analysis.Sectors != null)
                {
                    foreach (var sector in analysis.Sectors)
                    {
                        if (sector == null || !sector.HasIcon)
                        {
                            continue;
                        }

                        if (string.Equals(sector.Layer, "outer", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(sector.Layer, "cell", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Icons are cropped from the source only for sectors flagged HasIcon
                        // outside the outer and cell layers.
                        added += PlaceSectorIcon(
                            slideRef,
                            sourceBmp,
                            center,
                            sector,
                            left,
                            top,
                            width,
                            height,
                            cx,
                            cy,
                            outerR,
                            temps);
                    }
                }

                // Optional color swatches.
                if (analysis.Swatches != null)
                {
                    foreach (var swatch in analysis.Swatches)
                    {
                        added += PlaceSwatch(slideRef, left, top, width, height, swatch);
                    }
                }
            }
            finally
            {
                // This runs even when a helper throws, so the bitmap is released and each
                // temporary file is passed to TryDelete.
                sourceBmp?.Dispose();
                foreach (var path in temps)
                {
                    TryDelete(path);
                }
            }

            return added;
        }
    }
}
