/*
 * Cuts ring sectors out of a source bitmap as transparent PNGs, places pictures stretched to exact
 * boxes, and draws the category layer as ring arrows, falling back to one freeform per sector.
 * Sector fill colours are parsed into the arrow options. End-cap keywords, in English or Chinese,
 * map to geometry styles. Each PNG path written is appended to the list the caller passes in.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services.Ai {
    internal static partial class LiteratureRingReplicaBuilder {
        /// <summary>
        /// Returns 1 once AddPicture succeeds and 0 if it throws. Errors while resizing, naming or
        /// tagging are swallowed and still count as placed.
        /// </summary>
        private static int PlaceAlignedPicture(dynamic slideDyn, string pngPath, float left, float top, float w, float h, string label) {
            try {
                // The picture is embedded with the document, not linked to the PNG file.
                Shape shape = slideDyn.Shapes.AddPicture(pngPath, MsoFalse, MsoTrue, left, top, w, h);
                try {
                    dynamic pic = shape;
                    // The aspect lock is cleared first so that setting Width does not rescale
                    // Height, and both values stay as given.
                    pic.LockAspectRatio = 0;
                    pic.Width = w;
                    pic.Height = h;
                    shape.Name = SanitizeName("EVNERIA_Mat_" + (label ?? "sec"));
                    shape.Tags.Add("EVNERIA_RING_MATERIAL", label ?? string.Empty);
                } catch {
                }

                return 1;
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Center Cx and Cy are fractions of the bitmap width and height, and R is a fraction of
        /// the shorter side. Sector radii are fractions of R: for an 800x600 image with R=0.4, rPx
        /// is 240, so RInner 0.5 and ROuter 1 give 120 to 240 pixels. The output has the source's
        /// full size.
        /// </summary>
        private static string ExtractAnnularSectorPng(Bitmap src, LiteratureRingCenter center, LiteratureRingSector sector, List<string> tempFiles) {
            int bw = src.Width;
            int bh = src.Height;
            int minSide = Math.Min(bw, bh);
            float cx = (float)(center.Cx * bw);
            float cy = (float)(center.Cy * bh);
            float rPx = (float)(center.R * minSide);
            float rIn = rPx * (float)sector.RInner;
            float rOut = rPx * (float)sector.ROuter;
            // A ring no thicker than half a pixel, or a polygon with fewer than three points,
            // yields null instead of a file.
            if (rOut <= rIn + 0.5f) {
                return null;
            }

            List<(float X, float Y)> poly = SummaryDiagramGeometry.BuildAnnularSectorPoints(
                cx,
                cy,
                rIn,
                rOut,
                (float)sector.StartDeg,
                (float)sector.EndDeg,
                SummaryDiagramEndCapStyle.Flat,
                0f);
            if (poly == null || poly.Count < 3) {
                return null;
            }

            using (Bitmap outBmp = new Bitmap(bw, bh, PixelFormat.Format32bppArgb)) {
                using (Graphics g = Graphics.FromImage(outBmp)) {
                    g.Clear(Color.Transparent);
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    using (GraphicsPath path = new GraphicsPath()) {
                        path.AddPolygon(poly.Select(p => new PointF(p.X, p.Y)).ToArray());
                        // Drawing the whole source through this clip leaves every pixel outside
                        // the sector transparent.
                        g.SetClip(path);
                        g.DrawImage(src, 0, 0, bw, bh);
                    }

                    string outPath = Path.Combine(Path.GetTempPath(), "evneria_secfill_" + Guid.NewGuid().ToString("N") + ".png");
                    outBmp.Save(outPath, ImageFormat.Png);
                    tempFiles.Add(outPath);
                    return outPath;
                }
            }
        }

        private static bool IsRoundLike(string endCap) {
            if (string.IsNullOrWhiteSpace(endCap)) {
                return false;
            }

            string k = endCap.Trim().ToLowerInvariant();
            // These are the same keywords that ResolveEndCap maps to Round.
            return k == "round" || k == "rounded" || k == "圆角" || k == "圆角箭头";
        }

        /// <summary>
        /// Sectors are sorted by start angle, so arrow index ai matches ordered[ai]. The ring spans
        /// the smallest inner radius to the largest outer radius. Returns the number of shapes
        /// drawn.
        /// </summary>
        private static int AddCategoryRingArrows(Slide slide, float cx, float cy, float maxR, List<LiteratureRingSector> categorySectors) {
            List<LiteratureRingSector> ordered = categorySectors.OrderBy(s => s.StartDeg).ToList();
            float outerR = (float)ordered.Max(s => s.ROuter) * maxR;
            float innerR = (float)ordered.Min(s => s.RInner) * maxR;
            if (outerR <= innerR + 2) {
                return 0;
            }

            List<int> oleRgbs = new List<int>();
            foreach (LiteratureRingSector s in ordered) {
                int rgb;
                if (TryParseHtmlColor(s.Fill, out rgb)) {
                    oleRgbs.Add(rgb);
                } else {
                    // A fixed colour replaces an unparseable fill so that oleRgbs stays
                    // index-aligned with ordered.
                    oleRgbs.Add(0xECEED9);
                }
            }

            float ringThickness = outerR - innerR;
            // With inner 60 and outer 150, the hole is 40%, thickness 90 gives a 10.8pt gap and a
            // 43.2pt corner radius. The minimums are 6pt and 10pt.
            RingArrowOptions opt = new RingArrowOptions {
                Divisions = ordered.Count,
                CenterHolePct = 100f * innerR / outerR,
                GapWidthPt = Math.Max(6f, ringThickness * 0.12f),
                RotationDeg = (float)ordered[0].StartDeg,
                RoundedCorners = true,
                CornerRadiusPt = Math.Max(10f, ringThickness * 0.48f),
                GroupResult = false,
                FlowGradient = false,
                ThreeStopGradient = false,
                FillRgb = oleRgbs[0]
            };

            try {
                List<Shape> arrows = RingArrowService.CreateAt(slide, cx, cy, outerR * 2f, opt, oleRgbs);
                for (int ai = 0; ai < arrows.Count; ai++) {
                    try {
                        // Arrows beyond the sector count get "cat" plus their index as label.
                        string label = ai < ordered.Count ? ordered[ai].Label : "cat" + ai;
                        arrows[ai].Name = SanitizeName("EVNERIA_category_" + label);
                        arrows[ai].Tags.Add("EVNERIA_RING_LAYER", "category");
                        arrows[ai].Tags.Add("EVNERIA_RING_ENDCAP", "round");
                        if (!string.IsNullOrWhiteSpace(label)) {
                            arrows[ai].Tags.Add("EVNERIA_RING_SECTOR", label);
                        }
                    } catch {
                    }
                }

                // Any exception from CreateAt skips this return and falls through to the freeform
                // drawing below.
                return arrows.Count;
            } catch {
            }

            int drawn = 0;
            dynamic slideDyn = slide;
            foreach (LiteratureRingSector s in ordered) {
                // This overwrites EndCap on the caller's sector objects before drawing each one
                // flat.
                s.EndCap = "flat";
                dynamic shp = AddSolidFreeformSector(slideDyn, cx, cy, maxR * (float)s.RInner, maxR * (float)s.ROuter, s);
                if (shp != null) {
                    drawn++;
                }
            }

            return drawn;
        }

        /// <summary>
        /// OLE colours keep red in the low byte; this swaps red and blue, e.g. 0x0000FF becomes
        /// 0xFF0000.
        /// </summary>
        private static int OleToRrGgBb(int oleRgb) {
            int r = oleRgb & 0xFF;
            int g = (oleRgb >> 8) & 0xFF;
            int b = (oleRgb >> 16) & 0xFF;
            return r << 16 | g << 8 | b;
        }

        /// <summary>
        /// Blank or unrecognised keywords resolve to Flat.
        /// </summary>
        private static SummaryDiagramEndCapStyle ResolveEndCap(string endCap) {
            if (string.IsNullOrWhiteSpace(endCap)) {
                return SummaryDiagramEndCapStyle.Flat;
            }

            string normalized = endCap.Trim().ToLowerInvariant();
            switch (normalized) {
                case "round":
                case "rounded":
                case "圆角":
                case "圆角箭头":
                    return SummaryDiagramEndCapStyle.Round;
                case "arrow":
                case "pointed":
                case "尖角":
                case "尖角箭头":
                    return SummaryDiagramEndCapStyle.Pointed;
                default:
                    return SummaryDiagramEndCapStyle.Flat;
            }
        }
    }
}
