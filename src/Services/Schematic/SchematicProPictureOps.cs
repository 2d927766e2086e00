/*
 * Applies Photoshop-style adjustments in place to 8-bit BGR OpenCV matrices: sharpening, high-pass
 * overlay, color grading, levels and curves, channel replacement, hue/saturation, color balance,
 * lens blur and inner and outer glows. Many operations convert to 32-bit float (often scaled to
 * 0..1), compute per pixel, then round and saturate back into the caller's Mat. The glow effects
 * share a subject mask built from the median corner brightness, reduced to its largest region and
 * optionally hole-filled, plus one screen-blend routine. Levels and every curve variant end in a
 * 256-entry table applied with Cv2.LUT, and the hue operations use OpenCV's 0..179 hue scale. The
 * class holds no state, so each call is independent.
 */
using System;
using System.Collections.Generic;
using OpenCvSharp;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// Photoshop-level picture effects: unsharp mask, high-pass overlay,
    /// advanced color grading (temperature / exposure / contrast), inner glow.
    /// All in-place on BGR Mat.
    /// </summary>
    internal static class SchematicProPictureOps
    {
        /// <summary>
        /// Photoshop Sharpen → Unsharp Mask.
        /// result = original + amount * (original - gaussian(original, radius))
        /// threshold: only sharpen where gray |original - blurred| > threshold.
        /// </summary>
        internal static void UnsharpMaskInPlace(Mat bgr, float amount, float radiusPx, int threshold)
        {
            // Amounts below 0.05 leave the image untouched, as do null or empty images. The other
            // parameters are clamped rather than rejected, so a radius of 100 behaves like 50 and
            // a negative threshold like 0.
            if (bgr == null || bgr.Empty() || amount < 0.05f) return;
            amount = Math.Max(0.05f, Math.Min(5f, amount));
            radiusPx = Math.Max(0.3f, Math.Min(50f, radiusPx));
            threshold = Math.Max(0, Math.Min(255, threshold));
            // The blur runs on a clone so bgr keeps its original pixels until the final write;
            // every temporary is released by its using block.
            using (Mat blurred = bgr.Clone())
            using (Mat bF = new Mat())
            using (Mat blurF = new Mat())
            using (Mat high = new Mat())
            using (Mat outF = new Mat())
            {
                SchematicPictureIo.GaussianBlurInPlace(blurred, radiusPx);
                // Both images go to 32-bit float so the high-pass difference can be negative; in
                // 8-bit the subtraction would saturate at 0 and lose the darkening half of the
                // detail.
                bgr.ConvertTo(bF, MatType.CV_32FC3);
                blurred.ConvertTo(blurF, MatType.CV_32FC3);
                Cv2.Subtract(bF, blurF, high); // high-pass
                if (threshold > 0)
                {
                    // mask where |diff| < threshold → zero out high-pass
                    using (Mat diff = new Mat())
                    using (Mat mask01 = new Mat())
                    using (Mat gray = new Mat())
                    {
                        // The mask comes from the absolute difference collapsed to one gray value
                        // per pixel, so all three channels are kept or dropped together. Binary
                        // thresholding sets gray values strictly above threshold to 1 and the rest
                        // to 0, and the float input keeps mask01 float to match the high-pass
                        // channels.
                        Cv2.Absdiff(bF, blurF, diff);
                        Cv2.CvtColor(diff, gray, ColorConversionCodes.BGR2GRAY);
                        Cv2.Threshold(gray, mask01, threshold, 1, ThresholdTypes.Binary);
                        mask01.ConvertTo(mask01, MatType.CV_32FC1);
                        // Each high-pass channel is multiplied by the single-channel mask and
                        // merged back; the split channels are disposed in finally even if Multiply
                        // throws.
                        var chans = Cv2.Split(high);
                        try
                        {
                            for (int i = 0; i < chans.Length; i++)
                                Cv2.Multiply(chans[i], mask01, chans[i]);
                            Cv2.Merge(chans, high);
                        }
                        finally { foreach (var c in chans) c?.Dispose(); }
                    }
                }
                // outF = high * amount + original. Example: original 100, blurred 90, amount 1.5
                // gives 100 + 15 = 115; with threshold 12 and a gray difference of 10, the mask
                // zeroes the detail and the pixel stays 100.
                Cv2.ScaleAdd(high, amount, bF, outF);
                // Converting to 8-bit rounds and saturates, so overshoot above 255 or below 0 is
                // clipped rather than wrapped.
                outF.ConvertTo(bgr, MatType.CV_8UC3);
            }
        }

        /// <summary>
        /// High-pass overlay: blend high-pass with original (Overlay mode in PS).
        /// High-pass = original - gaussian(original, radius).
        /// </summary>
        internal static void HighPassOverlayInPlace(Mat bgr, float radiusPx, float strength)
        {
            if (bgr == null || bgr.Empty()) return;
            // Radius is limited to 0.5..80 pixels and strength to 0.05..1, so some blend is
            // applied on every call that gets this far.
            radiusPx = Math.Max(0.5f, Math.Min(80f, radiusPx));
            strength = Math.Max(0.05f, Math.Min(1f, strength));
            using (Mat blurred = bgr.Clone())
            using (Mat bF = new Mat())
            using (Mat blurF = new Mat())
            using (Mat high = new Mat())
            using (Mat overF = new Mat())
            {
                SchematicPictureIo.GaussianBlurInPlace(blurred, radiusPx);
                bgr.ConvertTo(bF, MatType.CV_32FC3);
                blurred.ConvertTo(blurF, MatType.CV_32FC3);
                Cv2.Subtract(bF, blurF, high);
                // Adding 128 centers the detail layer on mid-gray in 0..255 units; flat areas,
                // where original equals blurred, become 128, about 0.5 after scaling, which the
                // overlay below maps back to nearly the unchanged base.
                Cv2.Add(high, new Scalar(128, 128, 128), high);
                var olChs = Cv2.Split(bF);
                var hpChs = Cv2.Split(high);
                // Assumes three channels; outChs receives freshly allocated per-channel results
                // that the finally block disposes together with the split inputs.
                Mat[] outChs = new Mat[3];
                try
                {
                    for (int ch = 0; ch < 3; ch++)
                    {
                        using (Mat baseF = new Mat())
                        using (Mat hp = new Mat())
                        using (Mat res = new Mat())
                        {
                            // Both layers are rescaled to 0..1 for the overlay math. Detail values
                            // can fall outside that range because the high-pass spans roughly
                            // −255..255 before the 128 offset.
                            olChs[ch].ConvertTo(baseF, MatType.CV_32FC1, 1.0 / 255.0);
                            hpChs[ch].ConvertTo(hp, MatType.CV_32FC1, 1.0 / 255.0);
                            using (Mat multiply = new Mat())
                            using (Mat lt = new Mat())
                            using (Mat tmp1 = new Mat())
                            using (Mat tmp2 = new Mat())
                            {
                                Cv2.Multiply(baseF, new Scalar(2), multiply);
                                // Compare writes 255 where base ≤ 0.5 and 0 elsewhere; the scaled
                                // ConvertTo turns that into a 0/1 float selector for the multiply
                                // branch.
                                Cv2.Compare(baseF, new Scalar(0.5), lt, CmpTypes.LE);
                                lt.ConvertTo(lt, MatType.CV_32FC1, 1.0 / 255.0);
                                // tmp1 is the multiply branch, 2·base·hp, used for dark base
                                // pixels.
                                Cv2.Multiply(multiply, hp, tmp1);
                                using (Mat one = new Mat(baseF.Size(), MatType.CV_32FC1, new Scalar(1)))
                                using (Mat m1 = new Mat())
                                using (Mat h1 = new Mat())
                                {
                                    // tmp2 is the screen branch, 1 − 2·(1 − base)·(1 − hp), used
                                    // for bright base pixels. With hp near 0.5 both branches
                                    // return close to base, which is why flat regions barely
                                    // change.
                                    Cv2.Subtract(one, baseF, m1);
                                    Cv2.Subtract(one, hp, h1);
                                    Cv2.Multiply(m1, h1, tmp2);
                                    Cv2.Multiply(tmp2, new Scalar(2), tmp2);
                                    Cv2.Subtract(one, tmp2, tmp2);
                                }
                                using (Mat tmp0 = new Mat())
                                {
                                    // tmp0 = 1 − lt selects the screen branch, so exactly one
                                    // branch contributes to each pixel.
                                    Cv2.Subtract(new Scalar(1), lt, tmp0);
                                    // blend: lt*multiply + (1-lt)*screen
                                    using (Mat geM = new Mat())
                                    using (Mat ltM = new Mat())
                                    {
                                        Cv2.Multiply(tmp1, lt, geM);
                                        Cv2.Multiply(tmp2, tmp0, ltM);
                                        Cv2.Add(geM, ltM, res);
                                    }
                                }
                            }
                            using (Mat diff = new Mat())
                            {
                                // Blend toward the overlay result by strength: res = base +
                                // strength·(overlay − base). Example: base 0.4 and hp 0.6 give
                                // overlay 0.48; at strength 0.5 the result is 0.44, about 112 in
                                // 8-bit.
                                Cv2.Subtract(res, baseF, diff);
                                Cv2.ScaleAdd(diff, strength, baseF, res);
                            }
                            outChs[ch] = new Mat();
                            // Scaling back by 255 here and converting to 8-bit after the merge
                            // rounds and saturates out-of-range values.
                            res.ConvertTo(outChs[ch], MatType.CV_32FC1, 255.0);
                        }
                    }
                    Cv2.Merge(outChs, overF);
                    overF.ConvertTo(bgr, MatType.CV_8UC3);
                }
                finally
                {
                    foreach (Mat c in olChs) c?.Dispose();
                    foreach (Mat c in hpChs) c?.Dispose();
                    foreach (Mat c in outChs) c?.Dispose();
                }
            }
        }

        /// <summary>
        /// Advanced color grading: temperature, tint, exposure, contrast, saturation.
        /// </summary>
        internal static void ColorGradeInPlace(
            Mat bgr,
            float temperature,
            float tint,
            float exposure,
            float contrast,
            float saturation)
        {
            if (bgr == null || bgr.Empty()) return;

            // Every control shares the −100..100 range, and each stage below runs only when its
            // value is at least 0.5 away from zero, so zero parameters skip their stage entirely.
            temperature = Clamp(temperature, -100f, 100f);
            tint = Clamp(tint, -100f, 100f);
            exposure = Clamp(exposure, -100f, 100f);
            contrast = Clamp(contrast, -100f, 100f);
            saturation = Clamp(saturation, -100f, 100f);

            using (Mat f = new Mat())
            {
                // Working in 0..1 float lets intermediate values exceed 1 or drop below 0 without
                // clipping until the saturation stage or the final bound. Stages always run in
                // this order: exposure, temperature, tint, contrast, saturation.
                bgr.ConvertTo(f, MatType.CV_32FC3, 1.0 / 255.0);

                // Exposure: multiplicative gain.
                if (Math.Abs(exposure) > 0.5f)
                {
                    // The gain doubles every 50 units: exposure 50 gives 2.0, 100 gives 4.0 and
                    // −100 gives 0.25.
                    double gain = Math.Pow(2.0, exposure / 50.0);
                    Cv2.Multiply(f, gain, f);
                }

                // Temperature: warm = boost R, cut B. Cool = inverse.
                if (Math.Abs(temperature) > 0.5f)
                {
                    // Warming shifts red up and blue down by up to 0.18 (about 46 of 255) at ±100;
                    // a negative temperature reverses both shifts.
                    double t = temperature / 100.0;
                    var chs = Cv2.Split(f);
                    try
                    {
                        Cv2.Add(chs[2], t * 0.18, chs[2]); // R
                        Cv2.Subtract(chs[0], new Scalar(t * 0.18), chs[0]); // B
                        Cv2.Merge(chs, f);
                    }
                    finally { foreach (var c in chs) c?.Dispose(); }
                }

                // Tint: green / magenta shift.
                if (Math.Abs(tint) > 0.5f)
                {
                    // Only green moves, by up to ±0.12 (about 31 of 255); positive tint adds green
                    // and negative tint removes it, which reads as a magenta shift.
                    double t = tint / 100.0;
                    var chs = Cv2.Split(f);
                    try
                    {
                        Cv2.Add(chs[1], t * 0.12, chs[1]); // G
                        Cv2.Merge(chs, f);
                    }
                    finally { foreach (var c in chs) c?.Dispose(); }
                }

                // Contrast around mid-gray (0.5).
                if (Math.Abs(contrast) > 0.5f)
                {
                    // The factor c = 1 + contrast/100 stretches distances from 0.5: contrast 50
                    // gives 1.5, so 0.7 becomes 0.8; contrast −100 gives factor 0, which maps any
                    // value it scales onto 0.5.
                    double c = 1.0 + contrast / 100.0;
                    using (Mat shifted = new Mat())
                    {
                        Cv2.Subtract(f, new Scalar(0.5, 0.5, 0.5), shifted);
                        Cv2.Multiply(shifted, c, shifted);
                        Cv2.Add(shifted, new Scalar(0.5, 0.5, 0.5), f);
                    }
                }

                // Saturation in HSV.
                if (Math.Abs(saturation) > 0.5f)
                {
                    using (Mat f8 = new Mat())
                    {
                        f.ConvertTo(f, MatType.CV_32FC3, 1.0);
                        using (Mat u8 = new Mat())
                        {
                            // Saturation is adjusted in 8-bit HSV, so this stage quantizes the
                            // image to 0..255 and clips any values pushed outside 0..1 by the
                            // earlier stages.
                            f.ConvertTo(u8, MatType.CV_8UC3, 255.0);
                            Cv2.CvtColor(u8, f8, ColorConversionCodes.BGR2HSV);
                            var hsv = Cv2.Split(f8);
                            try
                            {
                                // S is scaled by s = 1 + saturation/100 in float and saturated
                                // back to 8-bit: saturation −100 removes all color, and +100
                                // doubles S with clipping at 255.
                                double s = 1.0 + saturation / 100.0;
                                hsv[1].ConvertTo(hsv[1], MatType.CV_32FC1);
                                Cv2.Multiply(hsv[1], s, hsv[1]);
                                hsv[1].ConvertTo(hsv[1], MatType.CV_8UC1);
                                Cv2.Merge(hsv, f8);
                                Cv2.CvtColor(f8, u8, ColorConversionCodes.HSV2BGR);
                                // Converting back to 0..1 float lets the final bound and write run
                                // the same way whether or not this stage ran.
                                u8.ConvertTo(f, MatType.CV_32FC3, 1.0 / 255.0);
                            }
                            finally
                            {
                                foreach (var c in hsv) c?.Dispose();
                            }
                        }
                    }
                }

                // Bound the working values to 0..1, then scale by 255 into the caller's 8-bit Mat.
                Cv2.Min(f, 1.0, f);
                Cv2.Max(f, 0.0, f);
                f.ConvertTo(bgr, MatType.CV_8UC3, 255.0);
            }
        }

        /// <summary>
        /// Inner glow: band near inside edges.
        /// </summary>
        internal static void InnerGlowInPlace(
            Mat bgr,
            int rgb,
            float sizePx,
            float opacity,
            bool sourceEdge,
            bool useSubjectContour = false)
        {
            // Sizes below half a pixel are a no-op, as are null or empty images.
            if (bgr == null || bgr.Empty() || sizePx < 0.5f) return;

            int minDim = Math.Min(bgr.Rows, bgr.Cols);
            // Glow width scales with resolution only above 800 pixels on the short side: a
            // 1600×1200 image gets scale 1.5, so sizePx 20 becomes a 30-pixel band. The band is at
            // least 2 pixels and otherwise at most 28% of the short side (336 pixels here).
            float scale = Math.Max(1f, minDim / 800f);
            float maxStep = Math.Max(2f, Math.Min(minDim * 0.28f, sizePx * scale));

            opacity = Math.Max(0.05f, Math.Min(1f, opacity));
            // Bits 16–23 go to gb and bits 0–7 to gr, and ScreenGlowOnto receives them in (gr, gg,
            // gb) order as its (b, g, r) arguments, so the low byte tints blue and the high byte
            // tints red: rgb is read as 0xRRGGBB.
            float gb = ((rgb >> 16) & 0xFF) / 255f;
            float gg = ((rgb >> 8) & 0xFF) / 255f;
            float gr = (rgb & 0xFF) / 255f;

            // The untouched clone lets pixels outside the subject be restored after the full-frame
            // screen blend.
            using (Mat original = bgr.Clone())
            using (Mat subjectMask = new Mat())
            using (Mat bg = new Mat())
            using (Mat f = new Mat())
            {
                // The contour-based subject is tried only on request; when not requested, or when
                // it fails its checks, a full-frame mask with a zero border is used so the glow
                // runs inward from the image edges.
                bool hasSubject = useSubjectContour && TryBuildInnerGlowSubject(bgr, subjectMask);
                if (!hasSubject)
                    BuildFrameSubjectWithBorder(bgr.Rows, bgr.Cols, subjectMask);

                // DistanceTransform works on non-zero foreground; stroke frame = inside.
                Cv2.DistanceTransform(subjectMask, bg, DistanceTypes.L2, DistanceTransformMasks.Mask5);

                double minVal;
                double maxVal;
                // maxVal is the largest inside distance; a near-zero value means the mask has no
                // interior, and the method returns with bgr unchanged.
                Cv2.MinMaxLoc(bg, out minVal, out maxVal);
                if (maxVal < 0.001)
                    return;

                bg.ConvertTo(f, MatType.CV_32FC1);
                // sourceEdge makes the glow strongest at the subject boundary: f = (1 −
                // min(d/maxStep, 1))^1.35. With maxStep 30, d = 0 gives 1, d = 15 gives about 0.39
                // and d ≥ 30 gives 0.
                if (sourceEdge)
                {
                    using (Mat t = new Mat())
                    {
                        // Strong at inside border (d=0), fade toward subject center.
                        Cv2.Divide(f, maxStep, t);
                        Cv2.Min(t, 1, t);
                        Cv2.Subtract(new Scalar(1), t, f);
                        Cv2.Pow(f, 1.35, f);
                    }
                }
                else
                {
                    // Otherwise the glow grows toward the interior: (d/maxVal)² is 0 at the edge,
                    // 0.25 halfway to the deepest point and 1 at it.
                    Cv2.Divide(f, maxVal, f);
                    Cv2.Multiply(f, f, f);
                }

                using (Mat maxMask = new Mat())
                {
                    // The 0/255 mask becomes a 0/1 float so multiplying by it removes any value
                    // outside the subject.
                    subjectMask.ConvertTo(maxMask, MatType.CV_32FC1, 1.0 / 255.0);
                    Cv2.Multiply(f, maxMask, f);
                    // Soft falloff: no hard band at distance = maxStep.
                    Cv2.GaussianBlur(f, f, new Size(3, 3), 0.8, 0, BorderTypes.Reflect101);
                    // Masking again after the 3×3 blur stops the smoothing from bleeding glow past
                    // the subject edge; opacity then scales the final alpha.
                    Cv2.Multiply(f, maxMask, f);
                    Cv2.Multiply(f, opacity, f);
                }

                // Screen blending covers the whole frame; the next step copies original pixels
                // back wherever the mask is zero, so only the subject shows the glow.
                ScreenGlowOnto(bgr, f, gr, gg, gb);
                using (Mat keep = new Mat())
                {
                    // Restore original pixels outside the subject.
                    Cv2.BitwiseNot(subjectMask, keep);
                    original.CopyTo(bgr, keep);
                }
            }
        }

        /// <summary>
        /// Full-frame subject mask with a zero one-pixel border, so the distance grows inward from the frame.
        /// </summary>
        private static void BuildFrameSubjectWithBorder(int rows, int cols, Mat subjectOut)
        {
            subjectOut.Create(rows, cols, MatType.CV_8UC1);
            subjectOut.SetTo(new Scalar(255));
            // Images under 3 pixels in either dimension keep an all-255 mask with no zero border.
            if (rows < 3 || cols < 3)
                return;
            subjectOut.Row(0).SetTo(new Scalar(0));
            subjectOut.Row(rows - 1).SetTo(new Scalar(0));
            subjectOut.Col(0).SetTo(new Scalar(0));
            subjectOut.Col(cols - 1).SetTo(new Scalar(0));
        }

        /// <summary>
        /// Inner glow subject mask = largest foreground region with its holes filled.
        /// Returns false when no usable subject is found.
        /// </summary>
        private static bool TryBuildInnerGlowSubject(Mat bgr, Mat subjectOut)
        {
            // BuildGlowSubjectMask returns a new Mat owned by this method, hence the using block.
            using (Mat filled = BuildGlowSubjectMask(bgr))
            {
                int total = bgr.Rows * bgr.Cols;
                double fillRatio = (double)Cv2.CountNonZero(filled) / Math.Max(1, total);
                // Subjects covering under 4% or over 85% of the frame are rejected; the all-255
                // fallback from BuildGlowSubjectMask has ratio 1.0 and so fails here.
                if (fillRatio < 0.04 || fillRatio > 0.85)
                    return false;

                // Reject masks that cover most frame corners (background rather than a subject).
                using (Mat hsv = new Mat())
                {
                    Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2GRAY);
                    int cornersOnBorder = 0;
                    // Probe points sit 2 pixels in from each corner; a mask set at three or four
                    // of them is taken as background and rejected.
                    Point[] corners =
                    {
                        new Point(2, 2),
                        new Point(bgr.Cols - 3, 2),
                        new Point(2, bgr.Rows - 3),
                        new Point(bgr.Cols - 3, bgr.Rows - 3)
                    };
                    var ix = filled.GetGenericIndexer<byte>();
                    foreach (var c in corners)
                    {
                        if (ix[c.Y, c.X] > 0) cornersOnBorder++;
                    }

                    if (cornersOnBorder >= 3)
                        return false;
                }

                // Only the largest outer contour survives, filled solid, and the result must still
                // exceed 4% of the frame for the subject to be used.
                FillMaskHoles(filled, subjectOut);
                return Cv2.CountNonZero(subjectOut) > total * 0.04;
            }
        }

        private static void FillMaskHoles(Mat mask, Mat filledOut)
        {
            // FindContours runs on a clone so the caller's mask stays as passed.
            using (Mat work = mask.Clone())
            {
                Point[][] contours;
                HierarchyIndex[] hierarchy;
                // External retrieval returns only outer boundaries, so drawing one of them filled
                // also fills every hole inside it.
                Cv2.FindContours(
                    work,
                    out contours,
                    out hierarchy,
                    RetrievalModes.External,
                    ContourApproximationModes.ApproxSimple);

                filledOut.Create(mask.Size(), MatType.CV_8UC1);
                filledOut.SetTo(new Scalar(0));
                // With no contours the mask has no foreground, so it is copied through as is.
                if (contours == null || contours.Length == 0)
                {
                    mask.CopyTo(filledOut);
                    return;
                }

                int best = 0;
                double bestArea = 0;
                for (int i = 0; i < contours.Length; i++)
                {
                    double a = Cv2.ContourArea(contours[i]);
                    if (a > bestArea) { bestArea = a; best = i; }
                }

                // Thickness −1 fills the contour interior; smaller separate regions are dropped
                // because only index best is drawn.
                Cv2.DrawContours(filledOut, contours, best, new Scalar(255), -1);
            }
        }
        /// <summary>
        /// Channel replace: take Blue/Green/Red/Hue/Saturation/Lightness from
        /// another image and substitute it into the base.
        /// </summary>
        internal static void ChannelReplaceInPlace(Mat baseBgr, Mat blendBgr, string channel)
        {
            if (baseBgr == null || blendBgr == null || baseBgr.Empty() || blendBgr.Empty()) return;
            using (Mat blend = new Mat())
            {
                // A blend image of a different size is resized to the base size with cubic
                // interpolation; otherwise it is copied, so the caller's blend Mat is never
                // written.
                if (blendBgr.Size() != baseBgr.Size())
                    Cv2.Resize(blendBgr, blend, baseBgr.Size(), 0, 0, InterpolationFlags.Cubic);
                else blendBgr.CopyTo(blend);

                // A null channel defaults to red, and names compare case-insensitively.
                channel = (channel ?? "R").ToUpperInvariant();
                if (channel == "H" || channel == "S" || channel == "L" || channel == "V")
                {
                    using (Mat baseHsv = new Mat())
                    using (Mat blendHsv = new Mat())
                    {
                        Cv2.CvtColor(baseBgr, baseHsv, ColorConversionCodes.BGR2HSV);
                        Cv2.CvtColor(blend, blendHsv, ColorConversionCodes.BGR2HSV);
                        var bC = Cv2.Split(baseHsv);
                        var hC = Cv2.Split(blendHsv);
                        try
                        {
                            // In the HSV branch H selects hue, S saturation, and both L and V
                            // select the HSV value channel.
                            int idx = channel == "H" ? 0 : channel == "S" ? 1 : 2;
                            hC[idx].CopyTo(bC[idx]);
                            Cv2.Merge(bC, baseHsv);
                            Cv2.CvtColor(baseHsv, baseBgr, ColorConversionCodes.HSV2BGR);
                        }
                        finally
                        {
                            foreach (var c in bC) c?.Dispose();
                            foreach (var c in hC) c?.Dispose();
                        }
                    }
                }
                else
                {
                    var bC = Cv2.Split(baseBgr);
                    var hC = Cv2.Split(blend);
                    try
                    {
                        int idx;
                        // B selects index 0, G index 1, and any other string, including unknown
                        // names, selects red at index 2 in BGR order.
                        if (channel == "B") idx = 0;
                        else if (channel == "G") idx = 1;
                        else idx = 2;
                        hC[idx].CopyTo(bC[idx]);
                        Cv2.Merge(bC, baseBgr);
                    }
                    finally
                    {
                        foreach (var c in bC) c?.Dispose();
                        foreach (var c in hC) c?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Levels: black input, white input, gamma (output stays 0-255).
        /// Ps: Levels(channel, black, white, gamma).
        /// </summary>
        internal static void LevelsInPlace(Mat bgr, float black, float white, float gamma,
                                            string channel = "RGB")
        {
            if (bgr == null || bgr.Empty()) return;
            // White is kept at least one level above black so range never reaches zero; gamma is
            // limited to 0.1..9.99.
            black = Clamp(black, 0f, 254f);
            white = Clamp(white, black + 1, 255f);
            gamma = Clamp(gamma, 0.1f, 9.99f);

            byte[] lut = new byte[256];
            float range = white - black;
            for (int i = 0; i < 256; i++)
            {
                // Each input level is normalized between black and white, clipped to 0..1, raised
                // to 1/gamma and rounded. Example: black 20, white 220, gamma 2 and input 120 give
                // v = 0.5, 0.707 after gamma, output 180.
                float v = (i - black) / range;
                if (v < 0f) v = 0f;
                if (v > 1f) v = 1f;
                double g = Math.Pow(v, 1.0 / gamma);
                lut[i] = (byte)Math.Round(g * 255.0);
            }
            using (Mat gMat = new Mat(1, 256, MatType.CV_8UC1))
            {
                // The table is copied into a 1×256 8-bit Mat, the form Cv2.LUT takes for 8-bit
                // images.
                for (int i = 0; i < 256; i++) gMat.Set(0, i, lut[i]);
                channel = (channel ?? "RGB").ToUpperInvariant();
                // RGB applies the table to every channel at once; otherwise R selects index 2, G
                // index 1 and anything else blue at index 0.
                if (channel == "RGB") { Cv2.LUT(bgr, gMat, bgr); return; }
                var chs = Cv2.Split(bgr);
                try
                {
                    int idx = channel == "R" ? 2 : channel == "G" ? 1 : 0;
                    Cv2.LUT(chs[idx], gMat, chs[idx]);
                    Cv2.Merge(chs, bgr);
                }
                finally { foreach (var c in chs) c?.Dispose(); }
            }
        }

        /// <summary>
        /// Curves from an explicit 256-entry LUT.
        /// LUT channel: "RGB" or "R"/"G"/"B".
        /// </summary>
        internal static void CurvesLutInPlace(Mat bgr, byte[] lut, string channel)
        {
            // Tables that are null or not exactly 256 entries long are ignored, leaving the image
            // unchanged.
            if (bgr == null || bgr.Empty() || lut == null || lut.Length != 256) return;
            using (Mat gMat = new Mat(1, 256, MatType.CV_8UC1))
            {
                for (int i = 0; i < 256; i++) gMat.Set(0, i, lut[i]);
                channel = (channel ?? "RGB").ToUpperInvariant();
                if (channel == "RGB") { Cv2.LUT(bgr, gMat, bgr); return; }
                var chs = Cv2.Split(bgr);
                try
                {
                    // The channel mapping matches LevelsInPlace: unknown names fall through to
                    // blue.
                    int idx = channel == "R" ? 2 : channel == "G" ? 1 : 0;
                    Cv2.LUT(chs[idx], gMat, chs[idx]);
                    Cv2.Merge(chs, bgr);
                }
                finally { foreach (var c in chs) c?.Dispose(); }
            }
        }

        /// <summary>
        /// Applies up to four curves in sequence, composite first and then red, green and blue, so
        /// each per-channel curve sees the output of the composite curve. Null, wrong-length and
        /// identity tables are skipped.
        /// </summary>
        internal static void CurvesMultiChannelInPlace(Mat bgr, byte[] lutRgb, byte[] lutR,
                                                       byte[] lutG, byte[] lutB)
        {
            if (bgr == null || bgr.Empty()) return;
            if (IsMeaningfulLut(lutRgb)) CurvesLutInPlace(bgr, lutRgb, "RGB");
            if (IsMeaningfulLut(lutR)) CurvesLutInPlace(bgr, lutR, "R");
            if (IsMeaningfulLut(lutG)) CurvesLutInPlace(bgr, lutG, "G");
            if (IsMeaningfulLut(lutB)) CurvesLutInPlace(bgr, lutB, "B");
        }

        /// <summary>
        /// Returns true only for a 256-entry table with at least one entry differing from its
        /// index, so identity tables never reach the LUT pass.
        /// </summary>
        private static bool IsMeaningfulLut(byte[] lut)
        {
            if (lut == null || lut.Length != 256)
                return false;
            for (int i = 0; i < 256; i++)
            {
                if (lut[i] != i)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Simple curves: midpoint endpoint and contrast around mid gray.
        /// </summary>
        internal static void CurvesInPlace(Mat bgr, float mid, float contrastBoost)
        {
            // There is no null check here; CurvesLutInPlace at the end ignores null or empty
            // images. mid is the input level mapped to 0.5 output, limited to 0.15..0.85.
            mid = Clamp(mid, 0.15f, 0.85f);
            contrastBoost = Clamp(contrastBoost, 0f, 1f);
            byte[] lut = new byte[256];
            for (int i = 0; i < 256; i++)
            {
                double x = i / 255.0;
                double y;
                // Two linear segments through (0,0), (mid,0.5) and (1,1). Example with mid 0.4: x
                // = 0.2 gives 0.25 (64), and x = 0.7 gives 0.75 (191).
                if (x < mid) y = 0.5 / mid * x;
                else y = 0.5 + 0.5 / (1.0 - mid) * (x - mid);
                if (contrastBoost > 0.01f)
                {
                    // s is the smoothstep curve x²(3 − 2x), which darkens below 0.5 and brightens
                    // above; contrastBoost mixes it in linearly. With mid 0.4 and boost 0.5, x =
                    // 0.2 gives 0.5·0.25 + 0.5·0.104 = 0.177, output 45.
                    double s = x * x * (3 - 2 * x);
                    y = y * (1 - contrastBoost) + s * contrastBoost;
                }
                lut[i] = (byte)Math.Round(Math.Max(0, Math.Min(255, y * 255.0)));
            }
            CurvesLutInPlace(bgr, lut, "RGB");
        }

        /// <summary>
        /// Outer glow: soft band outside the subject, screen-blended; the subject itself is kept.
        /// Returns false when no subject is found.
        /// </summary>
        internal static bool OuterGlowInPlace(Mat bgr, int rgb, float sizePx, float opacity)
        {
            // Returns false without touching the image for null, empty or sub-half-pixel sizes;
            // the size is then limited to 1..150 pixels.
            if (bgr == null || bgr.Empty() || sizePx < 0.5f) return false;
            sizePx = Math.Max(1f, Math.Min(150f, sizePx));
            opacity = Math.Max(0.05f, Math.Min(1f, opacity));
            float gb = ((rgb >> 16) & 0xFF) / 255f;
            float gg = ((rgb >> 8) & 0xFF) / 255f;
            float gr = (rgb & 0xFF) / 255f;

            using (Mat original = bgr.Clone())
            using (Mat subjectMask = BuildGlowSubjectMask(bgr))
            using (Mat spread = new Mat())
            using (Mat blurred = new Mat())
            using (Mat glow = new Mat())
            {
                int total = bgr.Rows * bgr.Cols;
                // A mask covering over 92% of the frame, including the all-255 fallback, counts as
                // no subject found.
                if ((double)Cv2.CountNonZero(subjectMask) / total > 0.92)
                    return false;

                subjectMask.ConvertTo(spread, MatType.CV_32FC1, 1.0 / 255.0);
                // The mask is first grown by about a tenth of the glow size before blurring:
                // sizePx 20 gives spreadPx 2 and a 5×5 ellipse. Sizes of 5 or below round spreadPx
                // to 0 and skip the dilation.
                int spreadPx = Math.Max(0, (int)Math.Round(sizePx * 0.1));
                if (spreadPx > 0)
                {
                    int ks = spreadPx * 2 + 1;
                    using (Mat k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(ks, ks)))
                    using (Mat dilated = new Mat())
                    {
                        Cv2.Dilate(subjectMask, dilated, k);
                        dilated.ConvertTo(spread, MatType.CV_32FC1, 1.0 / 255.0);
                    }
                }

                // OR with 1 makes the kernel width odd, as GaussianBlur requires: sizePx 20 gives
                // 44|1 = 45 with sigma 12.
                int blurK = Math.Max(3, (int)(sizePx * 2.2f) | 1);
                Cv2.GaussianBlur(spread, blurred, new Size(blurK, blurK), sizePx * 0.6, 0, BorderTypes.Reflect101);
                using (Mat subjectF = new Mat())
                {
                    // Glow only outside the subject.
                    subjectMask.ConvertTo(subjectF, MatType.CV_32FC1, 1.0 / 255.0);
                    // Subtracting the solid subject and clamping at 0 leaves glow only where the
                    // blurred halo extends past the mask.
                    Cv2.Subtract(blurred, subjectF, glow);
                    Cv2.Max(glow, 0, glow);
                }
                Cv2.Multiply(glow, opacity, glow);

                ScreenGlowOnto(bgr, glow, gr, gg, gb);
                // The screen blend touched the whole frame; copying the original back through the
                // mask restores the subject exactly.
                original.CopyTo(bgr, subjectMask);
                return true;
            }
        }

        /// <summary>
        /// Builds a 0/255 subject mask owned by the caller. The background level is the median of
        /// the corner patches, and which of three thresholding branches runs depends on it.
        /// </summary>
        private static Mat BuildGlowSubjectMask(Mat bgr)
        {
            Mat filled = new Mat(bgr.Size(), MatType.CV_8UC1);
            using (Mat gray = new Mat())
            {
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                double bg = SampleCornerMedian(gray);

                if (bg < 110)
                {
                    // Dark background (often blue glass): chart/portrait is brighter.
                    using (Mat otsu = new Mat())
                    {
                        // On a dark background Otsu's threshold is bounded to bg+10..bg+55: with
                        // bg 40 and Otsu 130 the cut is 95, and brighter pixels become foreground.
                        double otsuThr = Cv2.Threshold(gray, otsu, 0, 255, ThresholdTypes.Otsu);
                        double thr = Math.Max(bg + 10, Math.Min(otsuThr, bg + 55));
                        Cv2.Threshold(gray, filled, thr, 255, ThresholdTypes.Binary);
                    }
                }
                else if (bg > 200)
                {
                    // White background: portrait / 3D is darker.
                    Cv2.Threshold(gray, filled, 248, 255, ThresholdTypes.BinaryInv);
                }
                else
                {
                    // Gradient background (blue silk + chart plate): foreground stands out.
                    using (Mat diff = new Mat())
                    using (Mat bgMat = new Mat(gray.Size(), gray.Type(), new Scalar(bg)))
                    {
                        // On a mid-tone background any pixel more than 22 gray levels from bg, in
                        // either direction, counts as foreground.
                        Cv2.Absdiff(gray, bgMat, diff);
                        Cv2.Threshold(diff, filled, 22, 255, ThresholdTypes.Binary);
                    }
                }

                int total = bgr.Rows * bgr.Cols;
                // Under 0.8% foreground is treated as no detection: the mask becomes all 255,
                // which both glow callers reject through their coverage checks.
                if (Cv2.CountNonZero(filled) < total * 0.008)
                {
                    filled.SetTo(new Scalar(255));
                    return filled;
                }

                // The kernel size is (minDim/70)|1, at least 3, so a 1000-pixel short side gives
                // 15. Closing bridges small gaps before the largest component is picked.
                int w = Math.Max(3, Math.Min(bgr.Rows, bgr.Cols) / 70 | 1);
                using (Mat k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(w, w)))
                {
                    Cv2.MorphologyEx(filled, filled, MorphTypes.Close, k, iterations: 1);
                }

                KeepLargestComponent(filled);

                // Slightly grow the main subject to close small gaps at its edge.
                int fillR = Math.Max(3, Math.Min(bgr.Rows, bgr.Cols) / 120 | 1);
                // fillR is (minDim/120)|1, at least 3, so a 1000-pixel short side gives a 9-pixel
                // ellipse.
                using (Mat k = Cv2.GetStructuringElement(MorphShapes.Ellipse, new Size(fillR, fillR)))
                {
                    Cv2.Dilate(filled, filled, k, iterations: 1);
                }

                return filled;
            }
        }

        private static double SampleCornerMedian(Mat gray)
        {
            // The patch side is a twentieth of the short side, at least 4: a 640×480 image samples
            // four 24×24 patches, 2304 values.
            int s = Math.Max(4, Math.Min(gray.Rows, gray.Cols) / 20);
            List<byte> vals = new List<byte>(s * s * 4);
            CollectPatch(gray, 0, 0, s, vals);
            CollectPatch(gray, gray.Cols - s, 0, s, vals);
            CollectPatch(gray, 0, gray.Rows - s, s, vals);
            CollectPatch(gray, gray.Cols - s, gray.Rows - s, s, vals);
            // If no values were collected, 128 is returned as a mid-gray background level.
            if (vals.Count == 0) return 128;
            vals.Sort();
            // For an even count this picks the upper of the two middle values, e.g. index 1152 of
            // 2304.
            return vals[vals.Count / 2];
        }

        private static void CollectPatch(Mat gray, int x0, int y0, int s, List<byte> vals)
        {
            // Origin and size are clipped to the image, so on images smaller than s the patches
            // overlap or shrink instead of going out of bounds.
            x0 = Math.Max(0, Math.Min(gray.Cols - 1, x0));
            y0 = Math.Max(0, Math.Min(gray.Rows - 1, y0));
            int w = Math.Min(s, gray.Cols - x0);
            int h = Math.Min(s, gray.Rows - y0);
            using (Mat patch = new Mat(gray, new Rect(x0, y0, w, h)))
            {
                var ix = patch.GetGenericIndexer<byte>();
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        vals.Add(ix[y, x]);
            }
        }

        private static void KeepLargestComponent(Mat mask)
        {
            using (Mat labels = new Mat())
            using (Mat stats = new Mat())
            using (Mat cent = new Mat())
            {
                // Label 0 is background, so n ≤ 2 means at most one foreground component and the
                // mask already holds only that.
                int n = Cv2.ConnectedComponentsWithStats(mask, labels, stats, cent);
                if (n <= 2) return;

                int best = 1;
                int bestArea = 0;
                for (int i = 1; i < n; i++)
                {
                    // Column 4 of stats is the component area in pixels.
                    int a = stats.Get<int>(i, 4);
                    if (a > bestArea) { bestArea = a; best = i; }
                }

                using (Mat only = new Mat())
                {
                    // InRange with equal bounds writes 255 only where the label equals best, and
                    // that result replaces the mask contents.
                    Cv2.InRange(labels, new Scalar(best), new Scalar(best), only);
                    only.CopyTo(mask);
                }
            }
        }

        /// <summary>
        /// Screen mode: result = 1 - (1 - base) * (1 - color * alpha).
        /// </summary>
        private static void ScreenGlowOnto(Mat bgr, Mat glowA, float b, float g, float r)
        {
            using (Mat glow3 = new Mat())
            using (Mat baseF = new Mat())
            using (Mat res = new Mat())
            {
                // glowA is a single-channel 0..1 alpha; multiplying it by each color component
                // builds a three-channel glow color in BGR order.
                var gc = new Mat[]
                {
                    new Mat(bgr.Size(), MatType.CV_32FC1),
                    new Mat(bgr.Size(), MatType.CV_32FC1),
                    new Mat(bgr.Size(), MatType.CV_32FC1)
                };
                try
                {
                    Cv2.Multiply(glowA, b, gc[0]);
                    Cv2.Multiply(glowA, g, gc[1]);
                    Cv2.Multiply(glowA, r, gc[2]);
                    Cv2.Merge(gc, glow3);
                }
                finally
                {
                    foreach (Mat c in gc) c?.Dispose();
                }

                bgr.ConvertTo(baseF, MatType.CV_32FC3, 1.0 / 255.0);
                using (Mat one = new Mat(baseF.Size(), MatType.CV_32FC3, new Scalar(1, 1, 1)))
                using (Mat inv1 = new Mat())
                using (Mat inv2 = new Mat())
                {
                    Cv2.Subtract(one, baseF, inv1);
                    Cv2.Subtract(one, glow3, inv2);
                    Cv2.Multiply(inv1, inv2, res);
                }
                // Example: base 0.5, color 1 and alpha 0.6 give 1 − 0.5·0.4 = 0.8, about 204 in
                // 8-bit. Zero alpha leaves the base unchanged.
                Cv2.Subtract(Scalar.All(1), res, res);
                // Results are scaled back to 0..255 and written into the caller's Mat.
                res.ConvertTo(bgr, MatType.CV_8UC3, 255.0);
            }
        }

        /// <summary>
        /// Lens Blur with iris polygon kernel and specular highlight boost.
        /// irisSides: 3–8 sides of the aperture polygon.
        /// specularBoost: 0-1, brightens highlights inside bokeh.
        /// </summary>
        internal static void LensBlurInPlace(Mat bgr, float radiusPx, int irisSides,
                                              float specularBoost)
        {
            if (bgr == null || bgr.Empty() || radiusPx < 0.5f) return;
            radiusPx = Math.Max(0.5f, Math.Min(80f, radiusPx));
            irisSides = Math.Max(3, Math.Min(8, irisSides));
            specularBoost = Clamp(specularBoost, 0f, 1f);

            // The kernel side is twice the radius forced odd, at least 3: radius 10 gives 21.
            int kSize = Math.Max(3, (int)(radiusPx * 2.0f) | 1);
            using (Mat kernel = CreateIrisKernel(kSize, irisSides))
            using (Mat smoothed = new Mat())
            {
                // Filter2D with the normalized polygon kernel averages each neighborhood, so
                // overall brightness is kept; depth −1 keeps the 8-bit type.
                Cv2.Filter2D(bgr, smoothed, -1, kernel);

                if (specularBoost > 0.05f)
                {
                    using (Mat gray = new Mat())
                    using (Mat mask = new Mat())
                    using (Mat bgr2 = new Mat())
                    using (Mat smoothedF = new Mat())
                    using (Mat bgrF = new Mat())
                    {
                        Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                        // Highlights are pixels of the unblurred image brighter than 220 −
                        // 40·specularBoost, which is 180 at full boost.
                        Cv2.Threshold(gray, mask, 220 - specularBoost * 40, 255,
                                      ThresholdTypes.Binary);
                        // bgr2 is the same polygon blur as smoothed.
                        Cv2.Filter2D(bgr, bgr2, -1, kernel);
                        smoothed.ConvertTo(smoothedF, MatType.CV_32FC3);
                        bgr2.ConvertTo(bgrF, MatType.CV_32FC3);
                        using (Mat maskF = new Mat())
                        {
                            Cv2.CvtColor(mask, maskF, ColorConversionCodes.GRAY2BGR);
                            // The mask becomes 0 or 0.35·specularBoost per channel, so highlight
                            // pixels gain up to 35% of their blurred value. Example: boost 1 and
                            // blurred 200 give 270, which the 8-bit conversion saturates to 255.
                            maskF.ConvertTo(maskF, MatType.CV_32FC3,
                                              specularBoost * 0.35 / 255.0);
                            Cv2.Multiply(bgrF, maskF, bgrF);
                            Cv2.Add(smoothedF, bgrF, smoothedF);
                        }
                        smoothedF.ConvertTo(bgr, MatType.CV_8UC3);
                        return;
                    }
                }

                // Without a boost the blurred result is copied straight into bgr.
                smoothed.CopyTo(bgr);
            }
        }

        /// <summary>Create polygon iris kernel (regular polygon, normalized to sum 1).</summary>
        private static Mat CreateIrisKernel(int size, int sides)
        {
            // The caller owns the returned kernel.
            Mat kernel = new Mat(size, size, MatType.CV_32FC1, Scalar.All(0));
            double center = size / 2.0;
            // Vertices lie on a circle that almost reaches the kernel edge; the first one is at
            // angle −π/2, the top row in image coordinates, so the polygon points upward.
            double radius = center - 0.5;
            Point[] pts = new Point[sides];
            for (int i = 0; i < sides; i++)
            {
                double angle = 2 * Math.PI * i / sides - Math.PI / 2;
                pts[i] = new Point(
                    (int)Math.Round(center + radius * Math.Cos(angle)),
                    (int)Math.Round(center + radius * Math.Sin(angle)));
            }
            Cv2.FillConvexPoly(kernel, pts, Scalar.All(1));
            double sum = Cv2.Sum(kernel).Val0;
            // Normalizing to sum 1 keeps filtered brightness; the check skips scaling for a
            // degenerate polygon with no filled pixels.
            if (sum > 1e-6)
                Cv2.Multiply(kernel, 1.0 / sum, kernel);
            return kernel;
        }

        /// <summary>Apply Hue/Saturation from parameter dictionary.</summary>
        internal static void ApplyHueSaturationFromParams(Mat bgr, IDictionary<string, string> d)
        {
            if (bgr == null || bgr.Empty() || d == null) return;

            // Colorize mode uses only the master h, s and l keys and skips every per-range
            // setting.
            if (SchematicAdjustStore.GetBool(d, "cz", false))
            {
                HueSaturationInPlace(bgr,
                    SchematicAdjustStore.GetFloat(d, "h", 0),
                    SchematicAdjustStore.GetFloat(d, "s", 0),
                    SchematicAdjustStore.GetFloat(d, "l", 0),
                    "Master", true);
                return;
            }
            // Master reads keys h, s and l; each range appends its letter, e.g. hR, sY, lM.
            string[] ch = { "Master", "R", "Y", "G", "C", "B", "M" };
            for (int i = 0; i < ch.Length; i++)
            {
                float h, s, l;
                if (i == 0)
                {
                    h = SchematicAdjustStore.GetFloat(d, "h", 0);
                    s = SchematicAdjustStore.GetFloat(d, "s", 0);
                    l = SchematicAdjustStore.GetFloat(d, "l", 0);
                }
                else
                {
                    h = SchematicAdjustStore.GetFloat(d, "h" + ch[i], 0);
                    s = SchematicAdjustStore.GetFloat(d, "s" + ch[i], 0);
                    l = SchematicAdjustStore.GetFloat(d, "l" + ch[i], 0);
                }
                // Ranges whose three values are all within 0.5 of zero are skipped. Ranges run in
                // the listed order, so later ranges weigh pixels by hues already shifted by
                // earlier ones.
                if (Math.Abs(h) < 0.5f && Math.Abs(s) < 0.5f && Math.Abs(l) < 0.5f) continue;
                HueSaturationInPlace(bgr, h, s, l, ch[i], false);
            }
        }

        /// <summary>
        /// Hue / Saturation / Lightness全图或单色域调整。
        /// h: -180..180, s: -100..100 (relative), l: -100..+100.
        /// channel: Master | 红色 | 洋红 | 蓝色 | 青色 | 绿色 | 黄色
        ///          | R | M | B | C | G | Y
        /// </summary>
        internal static void HueSaturationInPlace(Mat bgr, float hueDeg, float saturation,
                                                    float lightness, string channel = "Master",
                                                    bool colorize = false)
        {
            if (bgr == null || bgr.Empty()) return;

            if (colorize)
            {
                // Colorize wraps hue into 0..360, so −30 becomes 330, and allows only non-negative
                // saturation.
                hueDeg = ((hueDeg % 360f) + 360f) % 360f;
                saturation = Clamp(saturation, 0f, 100f);
                lightness = Clamp(lightness, -100f, 100f);
                ApplyHueSatColorize(bgr, hueDeg, saturation, lightness);
                return;
            }

            hueDeg = Clamp(hueDeg, -180f, 180f);
            saturation = Clamp(saturation, -100f, 100f);
            lightness = Clamp(lightness, -100f, 100f);
            // Nothing to do when all three values are within 0.5 of zero.
            if (Math.Abs(hueDeg) < 0.5f && Math.Abs(saturation) < 0.5f && Math.Abs(lightness) < 0.5f)
                return;

            using (Mat hsv = new Mat())
            {
                Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV);
                Mat[] ch = Cv2.Split(hsv);
                try
                {
                    // A null range means the whole image is adjusted with weight 1.
                    var range = ResolveHueChannelRange(channel);
                    byte[] hArr;
                    byte[] sArr;
                    byte[] vArr;
                    // Channels are copied into managed arrays, processed per pixel, then written
                    // back with SetArray before merging.
                    ch[0].GetArray(out hArr);
                    ch[1].GetArray(out sArr);
                    ch[2].GetArray(out vArr);
                    int count = hArr.Length;
                    // OpenCV 8-bit hue runs 0..179 at two degrees per step, so the shift is
                    // hueDeg/2; lightness is an additive offset on V of 2.55 per unit, so 100 adds
                    // 255.
                    int hueShiftInt = (int)Math.Round(hueDeg / 2.0);
                    double satMul = 1.0 + saturation / 100.0;
                    double valAdd = lightness * 2.55;

                    for (int i = 0; i < count; i++)
                    {
                        // Each pixel's weight comes from its hue before any shift, and a weight
                        // under 0.001 leaves the pixel untouched.
                        float w = range == null ? 1f : HueRangeWeight(hArr[i], range.Value);
                        if (w < 0.001f) continue;

                        if (Math.Abs(hueDeg) >= 0.5f)
                        {
                            // The shift is scaled by weight and wrapped into 0..179. Example:
                            // hueDeg 40 in the yellow range (center 22, half-width 12, feather
                            // 10); a pixel at H 38 is 16 away, weight 0.6, so it moves by 12 to
                            // 50.
                            int v = hArr[i] + (int)Math.Round(hueShiftInt * w);
                            v %= 180;
                            if (v < 0) v += 180;
                            hArr[i] = (byte)v;
                        }
                        if (Math.Abs(saturation) >= 0.5f)
                        {
                            // Partial weights pull the factor toward 1: satMul 1.5 at weight 0.6
                            // scales S by 1.3.
                            double s = sArr[i] * (1.0 + (satMul - 1.0) * w);
                            sArr[i] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(s)));
                        }
                        if (Math.Abs(lightness) >= 0.5f)
                        {
                            double v = vArr[i] + valAdd * w;
                            vArr[i] = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v)));
                        }
                    }

                    ch[0].SetArray(hArr);
                    ch[1].SetArray(sArr);
                    ch[2].SetArray(vArr);
                    Cv2.Merge(ch, hsv);
                    Cv2.CvtColor(hsv, bgr, ColorConversionCodes.HSV2BGR);
                }
                finally
                {
                    foreach (Mat m in ch)
                        m?.Dispose();
                }
            }
        }

        private static void ApplyHueSatColorize(Mat bgr, float hueDeg, float saturation,
                                                float lightness)
        {
            float hu = ((hueDeg % 360f) + 360f) % 360f;
            // Hue is halved to the 8-bit scale and clamped to 179, since 359° rounds to 180.
            byte hByte = (byte)Math.Max(0, Math.Min(179, (int)Math.Round(hu / 2.0)));
            float sClamped = Clamp(saturation, 0f, 100f) / 100f;
            byte sByte = (byte)Math.Max(0, Math.Min(255, (int)Math.Round(sClamped * 255.0)));

            using (Mat hsv = new Mat())
            {
                Cv2.CvtColor(bgr, hsv, ColorConversionCodes.BGR2HSV);
                Mat[] ch = Cv2.Split(hsv);
                try
                {
                    // Every pixel gets the same hue and saturation; only V keeps image detail.
                    ch[0].SetTo(new Scalar(hByte));
                    ch[1].SetTo(new Scalar(sByte));
                    if (Math.Abs(lightness) >= 0.5f)
                    {
                        double val = lightness * 2.55;
                        using (Mat vm = new Mat())
                        {
                            // V is shifted in signed 16-bit so negative offsets do not wrap, then
                            // saturated back to 0..255; lightness −40 subtracts 102.
                            ch[2].ConvertTo(vm, MatType.CV_16SC1);
                            Cv2.Add(vm, new Scalar(val), vm);
                            vm.ConvertTo(ch[2], MatType.CV_8UC1);
                        }
                    }
                    Cv2.Merge(ch, hsv);
                    Cv2.CvtColor(hsv, bgr, ColorConversionCodes.HSV2BGR);
                }
                finally
                {
                    foreach (Mat m in ch)
                        m?.Dispose();
                }
            }
        }

        /// <summary>中心 hue、半窗口满权、羽化外扩（单位 8bit H，总范围 0–180）。</summary>
        private static System.ValueTuple<byte, byte, byte>? ResolveHueChannelRange(string channel)
        {
            // Returns (center, full-weight half-width, feather width) in 8-bit hue units. Names
            // are trimmed and upper-cased; Master, its localized label and any unknown name return
            // null, meaning the whole image.
            switch ((channel ?? "Master").Trim().ToUpperInvariant())
            {
                case "MASTER":
                case "全图":
                    return null;
                case "RED":
                case "REDS":
                case "红色":
                case "R":
                    // Red centers on 0, so its window wraps around the end of the hue wheel.
                    return new System.ValueTuple<byte, byte, byte>(0, 12, 10);
                case "YELLOW":
                case "YELLOWS":
                case "黄色":
                case "Y":
                    return new System.ValueTuple<byte, byte, byte>(22, 12, 10);
                case "GREEN":
                case "GREENS":
                case "绿色":
                case "G":
                    return new System.ValueTuple<byte, byte, byte>(60, 18, 12);
                case "CYAN":
                case "CYANS":
                case "青色":
                case "C":
                    return new System.ValueTuple<byte, byte, byte>(90, 15, 10);
                case "BLUE":
                case "BLUES":
                case "蓝色":
                case "B":
                    return new System.ValueTuple<byte, byte, byte>(120, 15, 10);
                case "MAGENTA":
                case "MAGENTAS":
                case "洋红":
                case "M":
                    return new System.ValueTuple<byte, byte, byte>(150, 15, 10);
                default:
                    return null;
            }
        }

        /// <summary>平滑色轮权重：恒 1 → 过渡衰减 → 0（用于单色域 Hue/Sat/Lum）。</summary>
        private static float HueRangeWeight(byte h, System.ValueTuple<byte, byte, byte> range)
        {
            // Distance is taken around the 180-step hue circle. Example for the red range (0, 12,
            // 10): H 175 is 5 away, weight 1; H 17 is 17 away, weight 1 − 5/10 = 0.5; 22 or more
            // away gives 0.
            int dist = Math.Min(Math.Abs(h - range.Item1), 180 - Math.Abs(h - range.Item1));
            if (dist <= range.Item2)
                return 1f;
            int outer = range.Item2 + range.Item3;
            if (dist >= outer)
                return 0f;
            // Max(1, …) keeps the divisor positive; with a feather of 0, every distance beyond the
            // half-width has already returned 0.
            return 1f - (float)(dist - range.Item2) / Math.Max(1, (int)range.Item3);
        }

        /// <summary>
        /// Color balance with shadow / midtone / highlight (luminosity weighted).
        /// Cyan↔Red, Magenta↔Green, Yellow↔Blue, each −100–100.
        /// </summary>
        internal static void ColorBalanceInPlace(Mat bgr,
            float shadowCyanRed, float shadowMagentaGreen, float shadowYellowBlue,
            float midCyanRed, float midMagentaGreen, float midYellowBlue,
            float highCyanRed, float highMagentaGreen, float highYellowBlue,
            bool preserveLuminosity = true)
        {
            if (bgr == null || bgr.Empty()) return;
            shadowCyanRed = Clamp(shadowCyanRed, -100f, 100f);
            shadowMagentaGreen = Clamp(shadowMagentaGreen, -100f, 100f);
            shadowYellowBlue = Clamp(shadowYellowBlue, -100f, 100f);
            midCyanRed = Clamp(midCyanRed, -100f, 100f);
            midMagentaGreen = Clamp(midMagentaGreen, -100f, 100f);
            midYellowBlue = Clamp(midYellowBlue, -100f, 100f);
            highCyanRed = Clamp(highCyanRed, -100f, 100f);
            highMagentaGreen = Clamp(highMagentaGreen, -100f, 100f);
            highYellowBlue = Clamp(highYellowBlue, -100f, 100f);

            using (Mat rgbF = new Mat())
            using (Mat gray = new Mat())
            using (Mat balanced = new Mat())
            using (Mat vF = new Mat())
            {
                // rgbF holds the image in 0..1 float; vF is the 0..1 luma that decides how much of
                // each tonal band applies to a pixel.
                bgr.ConvertTo(rgbF, MatType.CV_32FC3, 1.0 / 255.0);
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                gray.ConvertTo(vF, MatType.CV_32FC1, 1.0 / 255.0);

                var camCh = Cv2.Split(rgbF);
                try
                {
                    // Index 2 is red in BGR, so positive CyanRed values push toward red,
                    // MagentaGreen toward green on index 1, and YellowBlue toward blue on index 0.
                    ApplyBalanceChannel(camCh[2], vF, shadowCyanRed, midCyanRed, highCyanRed);
                    ApplyBalanceChannel(camCh[1], vF, shadowMagentaGreen, midMagentaGreen, highMagentaGreen);
                    ApplyBalanceChannel(camCh[0], vF, shadowYellowBlue, midYellowBlue, highYellowBlue);
                    Cv2.Merge(camCh, balanced);
                }
                finally
                {
                    foreach (var c in camCh) c?.Dispose();
                }

                if (preserveLuminosity)
                {
                    using (Mat resHsv = new Mat())
                    using (Mat origHsv = new Mat())
                    {
                        // Both images are converted in place to 8-bit for the HSV conversion; rgbF
                        // is used only as 8-bit from here on.
                        balanced.ConvertTo(balanced, MatType.CV_8UC3, 255.0);
                        rgbF.ConvertTo(rgbF, MatType.CV_8UC3, 255.0);
                        Cv2.CvtColor(balanced, resHsv, ColorConversionCodes.BGR2HSV);
                        Cv2.CvtColor(rgbF, origHsv, ColorConversionCodes.BGR2HSV);
                        var resC = Cv2.Split(resHsv);
                        var origC = Cv2.Split(origHsv);
                        try
                        {
                            // Replacing the balanced V channel with the original keeps each
                            // pixel's HSV value, its largest channel, while hue and saturation
                            // come from the balanced image.
                            origC[2].CopyTo(resC[2]);
                            Cv2.Merge(resC, resHsv);
                            Cv2.CvtColor(resHsv, bgr, ColorConversionCodes.HSV2BGR);
                        }
                        finally
                        {
                            foreach (var c in resC) c?.Dispose();
                            foreach (var c in origC) c?.Dispose();
                        }
                    }
                }
                else
                {
                    balanced.ConvertTo(bgr, MatType.CV_8UC3, 255.0);
                }
            }
        }

        private static void ApplyBalanceChannel(Mat channel, Mat lum01,
            float shadowAmt, float midAmt, float highAmt)
        {
            // All three amounts near zero leave the channel untouched.
            if (Math.Abs(shadowAmt) < 0.5f && Math.Abs(midAmt) < 0.5f && Math.Abs(highAmt) < 0.5f)
                return;

            using (Mat chF = new Mat())
            using (Mat deltaSh = new Mat(lum01.Size(), MatType.CV_32FC1, new Scalar(0)))
            using (Mat wSh = new Mat())
            using (Mat wMid = new Mat())
            using (Mat wHi = new Mat())
            using (Mat t4 = new Mat())
            {
                channel.ConvertTo(chF, MatType.CV_32FC1);

                using (Mat hMask = new Mat())
                using (Mat sMask = new Mat())
                {
                    // The highlight weight is a smoothstep over luma 0.45..0.85: h = clamp((lum −
                    // 0.45)/0.4, 0, 1), then h²(3 − 2h).
                    Cv2.Subtract(lum01, new Scalar(0.45), hMask);
                    Cv2.Divide(hMask, 0.4, hMask);
                    Cv2.Min(hMask, 1, hMask);
                    Cv2.Max(hMask, 0, hMask);

                    using (Mat hm = new Mat())
                    using (Mat k = new Mat(hMask.Size(), MatType.CV_32FC1, new Scalar(3)))
                    using (Mat kMinus = new Mat())
                    {
                        Cv2.Multiply(hMask, hMask, hm);
                        Cv2.Multiply(hMask, 2, kMinus);
                        Cv2.Subtract(k, kMinus, kMinus);
                        Cv2.Multiply(hm, kMinus, wHi);
                    }

                    // The shadow weight is one minus the same smoothstep over luma 0.15..0.55, so
                    // it is 1 in deep shadows and 0 above 0.55.
                    Cv2.Subtract(lum01, new Scalar(0.15), sMask);
                    Cv2.Divide(sMask, 0.4, sMask);
                    Cv2.Min(sMask, 1, sMask);
                    Cv2.Max(sMask, 0, sMask);
                    using (Mat sm = new Mat())
                    using (Mat k = new Mat(sMask.Size(), MatType.CV_32FC1, new Scalar(3)))
                    using (Mat kMinus = new Mat())
                    using (Mat prod = new Mat())
                    {
                        Cv2.Multiply(sMask, sMask, sm);
                        Cv2.Multiply(sMask, 2, kMinus);
                        Cv2.Subtract(k, kMinus, kMinus);
                        Cv2.Multiply(sm, kMinus, prod);
                        Cv2.Subtract(new Scalar(1), prod, wSh);
                    }

                    // Midtones get whatever weight is left, floored at 0. Example: luma 0.5 gives
                    // shadow and highlight weights of about 0.043 each and midtone about 0.914;
                    // luma 0.1 is pure shadow and 0.9 pure highlight.
                    Cv2.Subtract(new Scalar(1), wSh, wMid);
                    Cv2.Subtract(wMid, wHi, wMid);
                    Cv2.Max(wMid, 0, wMid);
                }

                if (Math.Abs(shadowAmt) >= 0.5f)
                {
                    // Each band shifts the channel by at most 0.35 (about 89 of 255) at ±100,
                    // scaled by that band's weight, and the bands add up.
                    Cv2.Multiply(wSh, shadowAmt / 100.0 * 0.35, t4);
                    Cv2.Add(deltaSh, t4, deltaSh);
                }
                if (Math.Abs(midAmt) >= 0.5f)
                {
                    Cv2.Multiply(wMid, midAmt / 100.0 * 0.35, t4);
                    Cv2.Add(deltaSh, t4, deltaSh);
                }
                if (Math.Abs(highAmt) >= 0.5f)
                {
                    Cv2.Multiply(wHi, highAmt / 100.0 * 0.35, t4);
                    Cv2.Add(deltaSh, t4, deltaSh);
                }

                Cv2.Add(chF, deltaSh, chF);
                // The result is clamped to 0..1 and copied back into the split channel that the
                // caller merges.
                Cv2.Min(chF, 1, chF);
                Cv2.Max(chF, 0, chF);
                chF.CopyTo(channel);
            }
        }

        private static float Clamp(float v, float lo, float hi)
        {
            // NaN fails both comparisons and is returned unchanged.
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }
    }
}
