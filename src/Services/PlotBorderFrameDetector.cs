/*
 * Finds an outer rectangular frame around a figure and reports its distance from each image edge
 * as a fraction of width or height. Detect exports the shape to a temporary PNG, loads it, calls
 * TryDetectInsets and cleans up the file. TryDetectInsets builds a Canny edge map and scores
 * four-sided convex contours. When none qualifies, it falls back to Hough line segments grouped
 * into outer sides, then to edge-pixel counts per row and column. Every candidate then passes the
 * same final checks: insets are clamped and frames leaving too little content are rejected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OpenCvSharp;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// Detect an outer rectangular frame in a figure (exported shape PNG),
    /// returning insets as fractions of image width/height.
    /// </summary>
    internal static class PlotBorderFrameDetector
    {
        /// <summary>
        /// Insets from each side as fractions of image width (Left, Right) or height (Top, Bottom);
        /// the default is all zeros, which callers read as no frame.
        /// </summary>
        internal struct FrameInsets
        {
            public double Left;
            public double Top;
            public double Right;
            public double Bottom;

            /// <summary>
            /// True when any side exceeds 0.0001, so tiny rounding offsets do not count as a frame.
            /// </summary>
            public bool HasFrame
            {
                get { return Left > 0.0001 || Top > 0.0001 || Right > 0.0001 || Bottom > 0.0001; }
            }

            /// <summary>
            /// Share of the width left inside the frame, floored at 0.05 so a caller dividing by it
            /// never gets zero or a negative; e.g. Left 0.1 and Right 0.05 give 0.85.
            /// </summary>
            public double ContentWidthFraction
            {
                get { return Math.Max(0.05, 1.0 - Left - Right); }
            }

            public double ContentHeightFraction
            {
                get { return Math.Max(0.05, 1.0 - Top - Bottom); }
            }
        }

        /// <summary>
        /// Returns the default (no frame) on a null shape, a failed export, an image under 24
        /// pixels either way, a detection failure or any exception; the finally block deletes the
        /// temp PNG in each case.
        /// </summary>
        public static FrameInsets Detect(Shape shape)
        {
            if (shape == null)
            {
                return default(FrameInsets);
            }

            string tempPng = null;
            try
            {
                // A GUID in the file name keeps separate calls from sharing a temp file; Export is
                // then called through dynamic.
                tempPng = Path.Combine(Path.GetTempPath(), "evneria_frame_" + Guid.NewGuid().ToString("N") + ".png");
                ((dynamic)shape).Export(tempPng, PpShapeFormat.ppShapeFormatPNG);
                // Files under 32 bytes are treated as a failed export.
                if (!File.Exists(tempPng) || new FileInfo(tempPng).Length < 32)
                {
                    return default(FrameInsets);
                }

                using (Mat bgr = Cv2.ImRead(tempPng, ImreadModes.Color))
                {
                    if (bgr.Empty() || bgr.Cols < 24 || bgr.Rows < 24)
                    {
                        return default(FrameInsets);
                    }

                    FrameInsets insets;
                    if (TryDetectInsets(bgr, out insets))
                    {
                        return insets;
                    }
                }
            }
            catch
            {
            }
            finally
            {
                try
                {
                    if (tempPng != null && File.Exists(tempPng))
                    {
                        File.Delete(tempPng);
                    }
                }
                catch
                {
                }
            }

            return default(FrameInsets);
        }

        /// <summary>
        /// Reads the given BGR image without changing it; on false, insets is the default.
        /// </summary>
        internal static bool TryDetectInsets(Mat bgr, out FrameInsets insets)
        {
            insets = default(FrameInsets);
            if (bgr == null || bgr.Empty())
            {
                return false;
            }

            int w = bgr.Cols;
            int h = bgr.Rows;

            using (Mat gray = new Mat())
            using (Mat blurred = new Mat())
            using (Mat edges = new Mat())
            {
                // Grayscale conversion and a light 3×3 blur suppress pixel noise before Canny with
                // thresholds 40 and 120; one 3×3 dilation then joins broken edge pixels so a thin
                // frame line closes into one contour.
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.GaussianBlur(gray, blurred, new OpenCvSharp.Size(3, 3), 0);
                Cv2.Canny(blurred, edges, 40, 120);
                using (Mat kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new OpenCvSharp.Size(3, 3)))
                {
                    Cv2.Dilate(edges, edges, kernel, null, 1);
                }

                Point[][] contours;
                HierarchyIndex[] hierarchy;
                // List mode returns every contour flat, so an inner frame is considered even when
                // it lies inside another outline.
                Cv2.FindContours(edges, out contours, out hierarchy, RetrievalModes.List, ContourApproximationModes.ApproxSimple);

                double imageArea = (double)w * h;
                double best = 0;
                Rect bestRect = new Rect();
                bool bestFound = false;

                foreach (Point[] contour in contours)
                {
                    double area = Cv2.ContourArea(InputArray.Create(contour));
                    // Keeps contours covering 8% to 98% of the image; the upper limit drops
                    // outlines of the whole image.
                    if (area < imageArea * 0.08 || area > imageArea * 0.98)
                    {
                        continue;
                    }

                    double peri = Cv2.ArcLength(contour, true);
                    // Simplifies with a tolerance of 2% of the perimeter; only shapes that reduce
                    // to exactly four corners and are convex remain as rectangle candidates.
                    Point[] approx = Cv2.ApproxPolyDP(contour, 0.02 * peri, true);
                    if (approx == null || approx.Length != 4)
                    {
                        continue;
                    }

                    if (!Cv2.IsContourConvex(InputArray.Create(approx)))
                    {
                        continue;
                    }

                    Rect r = Cv2.BoundingRect(InputArray.Create(approx));
                    // The bounding box must span at least a quarter of the width and of the
                    // height.
                    if (r.Width < w * 0.25 || r.Height < h * 0.25)
                    {
                        continue;
                    }

                    // Skip rectangles that coincide with the image bounds.
                    double left = (double)r.X / w;
                    double top = (double)r.Y / h;
                    double right = (double)(w - r.Right) / w;
                    double bottom = (double)(h - r.Bottom) / h;

                    if (left < 0.004 && top < 0.004 && right < 0.004 && bottom < 0.004)
                    {
                        continue;
                    }

                    double rectArea = Math.Max(1.0, (double)r.Width * r.Height);
                    // Fill compares the contour area with its bounding box; a tilted or irregular
                    // quadrilateral fills less and is dropped below 0.72.
                    double fill = area / rectArea;
                    if (fill < 0.72)
                    {
                        continue;
                    }

                    double insetSum = left + top + right + bottom;
                    // A total inset under 2% is too close to the image border to count as an inner
                    // frame.
                    if (insetSum < 0.02)
                    {
                        continue;
                    }

                    // The score favours full, large, inset rectangles, with extra weight when the
                    // left or bottom margin exceeds 4%. E.g. fill 0.95, area 64% of the image
                    // (sqrt 0.8) and inset sum 0.2 give 0.95 × 0.8 × 1.4 = 1.064; left 0.1 adds
                    // 0.15 and bottom 0.05 adds 0.1, for 1.314.
                    double score = fill * Math.Sqrt(area / imageArea) * (1.0 + Math.Min(0.5, insetSum * 2.0));
                    if (left > 0.04)
                    {
                        score += 0.15;
                    }

                    if (bottom > 0.04)
                    {
                        score += 0.1;
                    }

                    if (score > best)
                    {
                        best = score;
                        bestRect = r;
                        bestFound = true;
                    }
                }

                // The fallbacks run in order on the dilated edge map, Hough segments first and
                // edge projection second; the first one that succeeds supplies bestRect.
                if (!bestFound)
                {
                    if (!TryDetectByHoughAxes(edges, out bestRect) &&
                        !TryDetectByEdgeProjection(edges, out bestRect))
                    {
                        return false;
                    }
                }

                double rawLeft = (double)bestRect.X / w;
                double rawTop = (double)bestRect.Y / h;
                double rawRight = (double)(w - bestRect.Right) / w;
                double rawBottom = (double)(h - bestRect.Bottom) / h;
                // Rejects a result whose insets sum to under 2.5%, whichever of the three methods
                // produced it.
                if (rawLeft + rawTop + rawRight + rawBottom < 0.025)
                {
                    return false;
                }

                // Clamp01 limits each inset to 0 through 0.45 before the content-size check.
                insets = new FrameInsets
                {
                    Left = Clamp01(rawLeft),
                    Top = Clamp01(rawTop),
                    Right = Clamp01(rawRight),
                    Bottom = Clamp01(rawBottom)
                };

                // Less than 20% of the width or height left as content is treated as a false
                // detection, and insets are reset so callers see no frame.
                if (insets.ContentWidthFraction < 0.20 || insets.ContentHeightFraction < 0.20)
                {
                    insets = default(FrameInsets);
                    return false;
                }

                // Can still be false if every clamped inset is at most 0.0001.
                return insets.HasFrame;
            }
        }

        /// <summary>
        /// Detect axis-aligned frame side pairs (outer border).
        /// Composite figures often have many interior angled lines (axis, rules), so we pick
        /// near-horizontal / near-vertical segments and take the outer-most band in each orientation.
        /// </summary>
        private static bool TryDetectByHoughAxes(Mat edges, out Rect rect)
        {
            rect = new Rect();
            int w = edges.Cols;
            int h = edges.Rows;

            LineSegmentPoint[] segments;
            try
            {
                // Uses 1-pixel and 1-degree resolution, a vote threshold of at least 20 or a
                // twelfth of the shorter side, a minimum length of 18% of the shorter side, and
                // bridges gaps up to 8 pixels. E.g. a 600×400 image gives threshold max(20, 33) =
                // 33 and minimum length 72.
                segments = Cv2.HoughLinesP(
                    edges,
                    1,
                    Math.PI / 180.0,
                    Math.Max(20, Math.Min(w, h) / 12),
                    Math.Min(w, h) * 0.18,
                    8);
            }
            catch
            {
                return false;
            }

            // Fewer than four segments cannot supply two sides in each direction.
            if (segments == null || segments.Length < 4)
            {
                return false;
            }

            List<double> verticalX = new List<double>();
            List<double> horizontalY = new List<double>();

            foreach (LineSegmentPoint s in segments)
            {
                int dx = Math.Abs(s.P2.X - s.P1.X);
                int dy = Math.Abs(s.P2.Y - s.P1.Y);
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 8)
                {
                    continue;
                }

                // Near-vertical frame edge (vertical span >> horizontal shift)
                if (dx <= 2 && dy >= h * 0.15)
                {
                    verticalX.Add((s.P1.X + s.P2.X) * 0.5);
                }
                // Near-horizontal frame edge
                else if (dy <= 2 && dx >= w * 0.15)
                {
                    horizontalY.Add((s.P1.Y + s.P2.Y) * 0.5);
                }
            }

            // Segments drifting more than 2 pixels off their axis are ignored, so angled plot
            // lines do not vote; at least two of each orientation are needed.
            if (verticalX.Count < 2 || horizontalY.Count < 2)
            {
                return false;
            }

            double left;
            double right;
            double top;
            double bottom;
            // Side positions within 4% of the matching image dimension merge into one cluster
            // before the outermost clusters are taken.
            if (!TryPickTwoSides(verticalX, w * 0.04, out left, out right) ||
                !TryPickTwoSides(horizontalY, h * 0.04, out top, out bottom))
            {
                return false;
            }

            // The frame must span at least a quarter of each dimension.
            if (right - left < w * 0.25 || bottom - top < h * 0.25)
            {
                return false;
            }

            int x0 = (int)Math.Round(left);
            int y0 = (int)Math.Round(top);
            int x1 = (int)Math.Round(right);
            int y1 = (int)Math.Round(bottom);
            // Clamps the corners inside the image and keeps right and bottom at least one pixel
            // past left and top; the rect size is inclusive, hence the +1.
            x0 = Math.Max(0, Math.Min(w - 2, x0));
            y0 = Math.Max(0, Math.Min(h - 2, y0));
            x1 = Math.Max(x0 + 1, Math.Min(w - 1, x1));
            y1 = Math.Max(y0 + 1, Math.Min(h - 1, y1));
            rect = new Rect(x0, y0, x1 - x0 + 1, y1 - y0 + 1);
            return true;
        }

        /// <summary>
        /// Pick the two outer axis-aligned sides.
        /// Group candidate coordinates into clusters; choose the lowest and highest
        /// cluster centres (outer frame).
        /// </summary>
        private static bool TryPickTwoSides(List<double> values, double mergeTol, out double a, out double b)
        {
            a = 0;
            b = 0;
            if (values == null || values.Count < 2)
            {
                return false;
            }

            // Clusters greedily over sorted values: each value joins the previous cluster when
            // within mergeTol of that cluster's running mean, else it starts a new one. E.g. 10,
            // 12, 200 and 202 with tolerance 20 give means 11 and 201, returned as a and b.
            List<double> sorted = values.OrderBy(v => v).ToList();

            List<(double Sum, int N)> clusters = new List<(double, int)>();
            foreach (double v in sorted)
            {
                if (clusters.Count == 0 ||
                    Math.Abs(v - clusters[clusters.Count - 1].Sum / clusters[clusters.Count - 1].N) > mergeTol)
                {
                    clusters.Add((v, 1));
                }
                else
                {
                    (double Sum, int N) last = clusters[clusters.Count - 1];
                    clusters[clusters.Count - 1] = (last.Sum + v, last.N + 1);
                }
            }

            if (clusters.Count < 2)
            {
                return false;
            }

            a = clusters[0].Sum / clusters[0].N;
            b = clusters[clusters.Count - 1].Sum / clusters[clusters.Count - 1].N;
            // Also fails when the two outer means lie within mergeTol of each other.
            return b > a + mergeTol;
        }

        /// <summary>
        /// Projection fallback (works well when noise is low).
        /// </summary>
        private static bool TryDetectByEdgeProjection(Mat edges, out Rect rect)
        {
            rect = new Rect();
            int w = edges.Cols;
            int h = edges.Rows;

            // Counts edge pixels per column and per row with one At call per pixel, so the cost
            // grows with image area.
            double[] colSum = new double[w];
            double[] rowSum = new double[h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    if (edges.At<byte>(y, x) > 0)
                    {
                        colSum[x]++;
                        rowSum[y]++;
                    }
                }
            }

            int xMin;
            int xMax;
            int yMin;
            int yMax;
            // On each axis, takes the first and last index whose count reaches 35% of the peak,
            // i.e. the outermost strong lines.
            if (!TryPickBand(colSum, w, out xMin, out xMax) ||
                !TryPickBand(rowSum, h, out yMin, out yMax))
            {
                return false;
            }

            if (xMax - xMin < w * 0.25 || yMax - yMin < h * 0.25)
            {
                return false;
            }

            // Bounds are inclusive, hence the +1 in width and height.
            rect = new Rect(xMin, yMin, xMax - xMin + 1, yMax - yMin + 1);
            return true;
        }

        /// <summary>
        /// On failure, a and b hold 0 and n-1. The threshold is 35% of the peak count and must be
        /// at least 2; e.g. a peak of 300 edge pixels gives 105, and the band runs from the first
        /// to the last index with a count of at least 105.
        /// </summary>
        private static bool TryPickBand(IReadOnlyList<double> sum, int n, out int a, out int b)
        {
            a = 0;
            b = n - 1;
            if (n < 8)
            {
                return false;
            }

            double max = sum.Max();
            double thresh = max * 0.35;
            if (thresh < 2)
            {
                return false;
            }

            int first = -1;
            int last = -1;
            for (int i = 0; i < n; i++)
            {
                if (sum[i] >= thresh)
                {
                    first = i;
                    break;
                }
            }

            for (int i = n - 1; i >= 0; i--)
            {
                if (sum[i] >= thresh)
                {
                    last = i;
                    break;
                }
            }

            if (first < 0 || last <= first)
            {
                return false;
            }

            a = first;
            b = last;
            return true;
        }

        /// <summary>
        /// Limits an inset to the range 0 through 0.45, so no single side can claim more than 45%
        /// of the image.
        /// </summary>
        private static double Clamp01(double v)
        {
            if (v < 0)
            {
                return 0;
            }

            if (v > 0.45)
            {
                return 0.45;
            }

            return v;
        }
    }
}
