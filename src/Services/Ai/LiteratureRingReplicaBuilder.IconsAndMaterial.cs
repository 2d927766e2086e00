/*
 * Places circular image cut-outs ("material") taken from a source bitmap of a ring diagram onto a
 * PowerPoint slide, one per sector plus one for the hub. PlaceSectorIcon and PlaceHubMaterial each
 * work out where a patch lies in the source image and call ExtractMaterialPng. That method crops a
 * square, masks it to a circle and, for sectors, turns near-white and fill-coloured pixels
 * transparent using BuildChromaKeys and IsChroma. It writes the result to a temporary PNG and adds
 * the path to the shared tempFiles list. The PNG is then inserted at the matching slide position
 * and tagged.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureRingReplicaBuilder
    {
        /// <summary>
        /// Returns the number of pictures added, 1 or 0; any exception along the way yields 0.
        /// </summary>
        private static int PlaceSectorIcon(
            dynamic slideDyn,
            Bitmap srcBmp,
            LiteratureRingCenter center,
            LiteratureRingSector sector,
            float left, float top, float w, float h,
            float cx, float cy, float maxR,
            List<string> tempFiles)
        {
            try
            {
                float midDeg = (float)((sector.StartDeg + sector.EndDeg) * 0.5);
                // An IconR of 0.05 or less counts as unset and falls back to 55% of the way along
                // the band, e.g. RInner 0.4 and ROuter 0.8 give 0.66.
                double rN = sector.IconR > 0.05 ? sector.IconR : (sector.RInner + sector.ROuter) * 0.55;
                float rPt = maxR * (float)rN;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rPt, midDeg, out float x, out float y);
                bool outerTier = string.Equals(sector.Layer, "outer", StringComparison.OrdinalIgnoreCase);
                // Outer sectors get larger icons, e.g. maxR 200 gives 60 pt outer and 40 pt inner;
                // the 42 and 28 pt floors apply on small rings.
                float iconSz = outerTier
                    ? Math.Max(42f, maxR * 0.30f)
                    : Math.Max(28f, maxR * 0.20f);

                string? matPath = ExtractMaterialPng(
                    srcBmp, center, midDeg, (float)rN,
                    outerTier ? 0.100f : 0.070f,
                    sector.Fill,
                    tempFiles);
                // A patch that is too small or mostly transparent yields no picture.
                if (matPath == null) return 0;

                // The image is embedded rather than linked, so the slide does not depend on the
                // temporary file, and it is centred on the polar point.
                Shape pic = slideDyn.Shapes.AddPicture(
                    matPath, MsoFalse, MsoTrue,
                    x - iconSz * 0.5f, y - iconSz * 0.5f, iconSz, iconSz);
                // Naming and tagging failures are swallowed so that an already inserted picture
                // still counts as placed.
                try
                {
                    pic.Name = SanitizeName("EVNERIA_Mat_" + (sector.Label ?? "icon"));
                    pic.Tags.Add("EVNERIA_RING_ICON", sector.Label ?? string.Empty);
                    pic.Tags.Add("EVNERIA_RING_MATERIAL", "1");
                }
                catch { }

                return 1;
            }
            catch
            {
                return 0;
            }
        }
        private static int PlaceHubMaterial(
            dynamic slideDyn,
            Bitmap srcBmp,
            LiteratureRingCenter center,
            double iconRNorm,
            float cx, float cy, float maxR,
            string hubFill,
            List<string> tempFiles)
        {
            try
            {
                // The crop half-size is never below 0.08 of the ring radius, and hub pixels are
                // kept opaque apart from the circle mask.
                string? matPath = ExtractMaterialPng(
                    srcBmp, center, 0f, 0f,
                    (float)Math.Max(0.08, iconRNorm), hubFill,
                    tempFiles, hubCenter: true);
                if (matPath == null) return 0;

                // The picture spans 92% of the hub diameter. The 0.58 offset lifts it slightly
                // above centre, e.g. maxR 200 and iconRNorm 0.2 give a 73.6 pt picture whose top
                // sits 42.7 pt above cy.
                float pic = maxR * (float)iconRNorm * 2f * 0.92f;
                Shape pic2 = slideDyn.Shapes.AddPicture(
                    matPath, MsoFalse, MsoTrue,
                    cx - pic * 0.5f, cy - pic * 0.58f, pic, pic);
                try
                {
                    pic2.Name = "EVNERIA_Mat_Hub";
                    pic2.Tags.Add("EVNERIA_RING_MATERIAL", "hub");
                }
                catch { }

                return 1;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Center coordinates are fractions of width and height, while the radius is a fraction of
        /// the shorter side. For example, at 1000×800 an outer sector with halfNorm 0.1 crops up to
        /// 160 px square.
        /// </summary>
        private static string? ExtractMaterialPng(
            Bitmap src,
            LiteratureRingCenter center,
            float midDeg,
            float rNorm,
            float halfNorm,
            string fillHtml,
            List<string> tempFiles,
            bool hubCenter = false)
        {
            int W = src.Width, H = src.Height;
            int side = Math.Min(W, H);
            float cx = (float)(center.Cx * W);
            float cy = (float)(center.Cy * H);
            float RPx = (float)(center.R * side);

            float mx, my;
            int half;
            if (hubCenter)
            {
                mx = cx;
                my = cy;
                // The hub half-size scales with the ring radius, whereas sector crops scale with
                // the image's shorter side.
                half = Math.Max(24, (int)(RPx * halfNorm));
            }
            else
            {
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, RPx * rNorm, midDeg, out mx, out my);
                half = Math.Max(20, (int)(side * halfNorm));
            }

            int x0 = Math.Max(0, (int)mx - half);
            int y0 = Math.Max(0, (int)my - half);
            int x1 = Math.Min(W, (int)mx + half);
            int y1 = Math.Min(H, (int)my + half);
            // The crop is clipped to the image and made square from the shorter edge, so a patch
            // near a border shrinks instead of shifting.
            int sz = Math.Min(x1 - x0, y1 - y0);
            if (sz < 12) return null;

            var chromaKeys = BuildChromaKeys(fillHtml);

            using var outBmp = new Bitmap(sz, sz, PixelFormat.Format32bppArgb);
            for (int row = 0; row < sz; row++)
            {
                for (int col = 0; col < sz; col++)
                {
                    int sx = x0 + col;
                    int sy = y0 + row;
                    float dx = col + 0.5f - sz * 0.5f;
                    float dy = row + 0.5f - sz * 0.5f;
                    // The circle is inscribed in the square; corner pixels outside it become
                    // transparent.
                    float r = sz * 0.5f - 0.5f;
                    if (dx * dx + dy * dy > r * r)
                    {
                        outBmp.SetPixel(col, row, Color.Transparent);
                        continue;
                    }
                    if (sx >= W || sy >= H)
                    {
                        outBmp.SetPixel(col, row, Color.Transparent);
                        continue;
                    }
                    var c = src.GetPixel(sx, sy);

                    // Hub photo: keep opaque — only clip to circle above
                    if (!hubCenter && c.R > 248 && c.G > 248 && c.B > 248)
                        outBmp.SetPixel(col, row, Color.Transparent);
                    else if (!hubCenter && chromaKeys.Count > 0 && IsChroma(c, chromaKeys, 12))
                        outBmp.SetPixel(col, row, Color.Transparent);
                    else
                        outBmp.SetPixel(col, row, Color.FromArgb(255, c.R, c.G, c.B));
                }
            }

            // Samples every second pixel in each direction, and at least 12 samples must be
            // visible for the patch to be kept.
            int opaque = 0;
            for (int row = 0; row < sz; row += 2)
                for (int col = 0; col < sz; col += 2)
                {
                    var p = outBmp.GetPixel(col, row);
                    if (p.A > 20) opaque++;
                }
            if (opaque < 12) return null;

            // A GUID name keeps concurrent or repeated extractions from colliding in the temp
            // folder.
            string tmp = Path.Combine(Path.GetTempPath(), "evneria_mat_" + Guid.NewGuid().ToString("N") + ".png");
            outBmp.Save(tmp, ImageFormat.Png);
            tempFiles.Add(tmp);
            return tmp;
        }

        private static List<Color> BuildChromaKeys(string fillHtml)
        {
            // Near-white keys are always present, so IsChroma also catches off-white backgrounds
            // that miss the >248 test.
            var keys = new List<Color>
            {
                Color.FromArgb(255, 255, 255),
                Color.FromArgb(252, 252, 252),
                Color.FromArgb(248, 250, 252)
            };
            if (TryParseHtmlColorToDrawing(fillHtml, out var fill))
                keys.Add(fill);
            return keys;
        }

        /// <summary>
        /// Uses the sum of absolute channel differences, e.g. (250,250,250) is 15 from pure white
        /// but 6 from (252,252,252), so it matches at threshold 12.
        /// </summary>
        private static bool IsChroma(Color c, List<Color> keys, int thresh)
        {
            foreach (var k in keys)
            {
                int dist = Math.Abs(c.R - k.R) + Math.Abs(c.G - k.G) + Math.Abs(c.B - k.B);
                if (dist <= thresh) return true;
            }
            return false;
        }

        private static bool TryParseHtmlColorToDrawing(string? html, out Color color)
        {
            color = Color.Empty;
            if (!TryParseHtmlColor(html, out int bgr)) return false;
            // The low byte is passed as the red argument and the high byte as the blue argument of
            // FromArgb.
            int b = bgr & 0xFF;
            int g = (bgr >> 8) & 0xFF;
            int r = (bgr >> 16) & 0xFF;
            color = Color.FromArgb(255, b, g, r);
            return true;
        }
    }
}
