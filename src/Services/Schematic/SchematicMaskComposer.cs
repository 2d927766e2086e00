/*
 * Applies one image effect to a PNG only where a mask selects it, and writes the result as a BGRA
 * PNG. TryCompose saves the mask bitmap to a temp PNG, reads it back as 8-bit gray, and matches it
 * in size to the source and its alpha. ComposeWithAlpha turns the mask into a feathered weight m32
 * with complement inv = 1 - m32. Fade scales only the alpha by inv; other kinds run ApplyEffect on
 * a copy and blend it with the original through BlendBgr and BlendGray. Convolution kinds are
 * filtered in premultiplied form so that transparent pixels do not bleed colour.
 */
using System;
using System.Drawing;
using System.IO;
using OpenCvSharp;
using Size = OpenCvSharp.Size;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// Settings for one compose call. Strength is clamped to 0..100 where it is used, and RadiusPx
    /// sets blur size, motion-blur length and sharpen radius.
    /// </summary>
    internal sealed class SchematicMaskComposeOptions
    {
        public SchematicMaskEffectKind Kind { get; set; }
        public float Strength { get; set; } = 50f;
        public float RadiusPx { get; set; } = 8f;
        /// <summary>
        /// Red is read from the low byte, green from the next byte and blue from the third byte, as
        /// ApplyTint shows; the default gives r=192, g=128, b=64.
        /// </summary>
        public int TintOleRgb { get; set; } = 0x4080C0;
        public float MotionAngleDeg { get; set; }
        public bool InvertMask { get; set; }
    }

    internal static class SchematicMaskComposer
    {
        private static readonly string[] EffectNames =
        {
            "高斯模糊", "透明渐隐", "变暗", "提亮", "去饱和", "锐化", "着色", "杂色", "动感模糊"
        };

        internal static string[] GetEffectDisplayNames()
        {
            // Returns a copy so callers cannot change the shared static array.
            return (string[])EffectNames.Clone();
        }

        /// <summary>
        /// Returns false on null or empty arguments, on unreadable images, and on any exception, so
        /// callers get a yes/no result and never an exception.
        /// </summary>
        internal static bool TryCompose(string sourcePng, Bitmap maskBitmap, SchematicMaskComposeOptions options, string outPath)
        {
            if (string.IsNullOrEmpty(sourcePng) || maskBitmap == null || options == null || string.IsNullOrEmpty(outPath))
            {
                return false;
            }

            // A fresh GUID per call keeps concurrent calls from overwriting each other's temp
            // mask.
            var tmpMask = Path.Combine(Path.GetTempPath(), "evneria_umask_" + Guid.NewGuid().ToString("N") + ".png");
            // Declared outside the using blocks because it comes back through an out parameter and
            // can be replaced below; the finally block disposes it.
            Mat srcAlpha = null;
            try
            {
                // The mask goes through a PNG file so that OpenCV can load it as a single 8-bit
                // gray channel.
                maskBitmap.Save(tmpMask, System.Drawing.Imaging.ImageFormat.Png);
                using (var srcBgr = SchematicPictureIo.ReadForProcess(sourcePng, out srcAlpha))
                using (var m8 = Cv2.ImRead(tmpMask, ImreadModes.Grayscale))
                {
                    if (srcBgr == null || srcBgr.Empty() || m8.Empty())
                    {
                        return false;
                    }

                    if (m8.Size() != srcBgr.Size())
                    {
                        // The mask must match the source pixel for pixel, because every later
                        // per-element Multiply and Add needs equal sizes.
                        Cv2.Resize(m8, m8, srcBgr.Size(), 0, 0, InterpolationFlags.Linear);
                    }

                    if (options.InvertMask)
                    {
                        // Inverting swaps which pixels are affected: 255 (full effect) becomes 0
                        // and the other way round.
                        Cv2.BitwiseNot(m8, m8);
                    }

                    if (srcAlpha == null || srcAlpha.Empty())
                    {
                        // A source without alpha is treated as fully opaque, so the output always
                        // has a real fourth channel.
                        srcAlpha = new Mat(srcBgr.Size(), MatType.CV_8UC1, new Scalar(255));
                    }
                    else if (srcAlpha.Size() != srcBgr.Size())
                    {
                        Cv2.Resize(srcAlpha, srcAlpha, srcBgr.Size(), 0, 0, InterpolationFlags.Linear);
                    }

                    using (var result = ComposeWithAlpha(srcBgr, srcAlpha, m8, options))
                    {
                        if (result == null || result.Empty())
                        {
                            return false;
                        }

                        SchematicPictureIo.WritePng(outPath, result);
                    }
                }

                // Success is judged by the file existing on disk, not by WritePng finishing.
                return File.Exists(outPath);
            }
            catch
            {
                return false;
            }
            finally
            {
                srcAlpha?.Dispose();
                SchematicPictureIo.TryDelete(tmpMask);
            }
        }

        private static Mat ComposeWithAlpha(Mat srcBgr, Mat srcAlpha, Mat maskGray, SchematicMaskComposeOptions options)
        {
            // Maps Strength 0..100 to 0..1; for example, 50 gives 0.5 and 150 is clamped to 1.
            var strength = Math.Max(0f, Math.Min(100f, options.Strength)) / 100f;
            using (var m32 = new Mat())
            using (var inv = new Mat())
            {
                maskGray.ConvertTo(m32, MatType.CV_32FC1, 1.0 / 255.0);
                // Feathers the mask edge so the effect fades in over several pixels and does not
                // cut off hard.
                Cv2.GaussianBlur(m32, m32, new Size(15, 15), 0);
                // m32 is now the effect weight; a full mask pixel at strength 0.5 gives m32=0.5
                // and inv=0.5.
                Cv2.Multiply(m32, strength, m32);
                Cv2.Subtract(new Scalar(1.0), m32, inv);

                if (options.Kind == SchematicMaskEffectKind.Fade)
                {
                    using (var a32 = new Mat())
                    using (var blendedA = new Mat())
                    using (var outBgra = new Mat())
                    {
                        // No scaling here, so alpha stays on 0..255 and times inv still lands on
                        // 0..255; alpha 200 with inv 0.5 gives 100.
                        srcAlpha.ConvertTo(a32, MatType.CV_32FC1);
                        Cv2.Multiply(a32, inv, blendedA);
                        blendedA.ConvertTo(blendedA, MatType.CV_8UC1);
                        var channels = Cv2.Split(srcBgr);
                        try
                        {
                            // Colour channels are kept as they are; only transparency fades where
                            // the mask is set.
                            Cv2.Merge(new[] { channels[0], channels[1], channels[2], blendedA }, outBgra);
                        }
                        finally
                        {
                            foreach (var c in channels)
                            {
                                c?.Dispose();
                            }
                        }
                        return outBgra.Clone();
                    }
                }

                Mat source = null;
                Mat sourceAlpha = null;
                try
                {
                    // Blur, motion blur and sharpen spread pixel values, so colour is
                    // premultiplied by alpha first; otherwise the colour of transparent pixels
                    // would leak into visible ones.
                    if (IsConvolutionKind(options.Kind))
                    {
                        source = srcBgr.Clone();
                        sourceAlpha = srcAlpha.Clone();
                        SchematicPictureIo.PremultiplyRgbInPlace(source, sourceAlpha);
                        ApplyEffect(source, options);
                        if (options.Kind == SchematicMaskEffectKind.MotionBlur)
                        {
                            // The alpha gets the same motion kernel as the colour, so shape and
                            // colour smear together before unpremultiplying.
                            SchematicPictureIo.MotionBlurInPlace(sourceAlpha, options.MotionAngleDeg, Math.Max(2, (int)Math.Round(options.RadiusPx)));
                        }
                        else if (options.Kind == SchematicMaskEffectKind.Blur)
                        {
                            SchematicPictureIo.GaussianBlurInPlace(sourceAlpha, Math.Max(0.3, options.RadiusPx));
                        }
                        // Must use the filtered alpha, because the colour was filtered in
                        // premultiplied form together with it.
                        SchematicPictureIo.UnpremultiplyRgbInPlace(source, sourceAlpha);
                    }
                    else
                    {
                        // ApplyEffect changes its input in place, so it gets a clone; srcBgr must
                        // stay untouched for the blend below.
                        source = ApplyEffect(srcBgr.Clone(), options);
                        sourceAlpha = srcAlpha.Clone();
                    }

                    using (var blend = BlendBgr(srcBgr, source, m32, inv))
                    using (var alpha = BlendGray(srcAlpha, sourceAlpha, m32, inv))
                    using (var outBgra = new Mat())
                    {
                        var channels = Cv2.Split(blend);
                        try
                        {
                            Cv2.Merge(new[] { channels[0], channels[1], channels[2], alpha }, outBgra);
                        }
                        finally
                        {
                            foreach (var c in channels)
                            {
                                c?.Dispose();
                            }
                        }
                        return outBgra.Clone();
                    }
                }
                finally
                {
                    source?.Dispose();
                    sourceAlpha?.Dispose();
                }
            }
        }

        /// <summary>
        /// Per-pixel weighted mix: src*inv + effected*m32, saturated back to 8 bits. For example,
        /// src 200, effected 100 and m32 0.25 give 175.
        /// </summary>
        private static Mat BlendGray(Mat src, Mat effected, Mat m32, Mat inv)
        {
            using (var s32 = new Mat())
            using (var e32 = new Mat())
            using (var term1 = new Mat())
            using (var term2 = new Mat())
            using (var outMat = new Mat())
            {
                src.ConvertTo(s32, MatType.CV_32FC1);
                effected.ConvertTo(e32, MatType.CV_32FC1);
                Cv2.Multiply(s32, inv, term1);
                Cv2.Multiply(e32, m32, term2);
                Cv2.Add(term1, term2, outMat);
                var result = new Mat();
                outMat.ConvertTo(result, MatType.CV_8UC1);
                return result;
            }
        }

        /// <summary>
        /// These kinds need the premultiplied path in ComposeWithAlpha; sharpen is listed here but
        /// leaves the alpha unfiltered.
        /// </summary>
        private static bool IsConvolutionKind(SchematicMaskEffectKind kind)
        {
            return kind == SchematicMaskEffectKind.Blur
                || kind == SchematicMaskEffectKind.MotionBlur
                || kind == SchematicMaskEffectKind.Sharpen;
        }

        /// <summary>
        /// Works channel by channel because m32 and inv have one channel and Multiply needs
        /// matching channel counts; src 100, effected 200 and m32 0.25 give 125.
        /// </summary>
        private static Mat BlendBgr(Mat src, Mat effected, Mat m32, Mat inv)
        {
            using (var s32 = new Mat())
            using (var e32 = new Mat())
            using (var outMat = new Mat())
            {
                src.ConvertTo(s32, MatType.CV_32FC3);
                effected.ConvertTo(e32, MatType.CV_32FC3);
                var srcCh = Cv2.Split(s32);
                var effCh = Cv2.Split(e32);
                var outCh = new Mat[srcCh.Length];
                try
                {
                    for (var i = 0; i < srcCh.Length; i++)
                    {
                        using (var term1 = new Mat())
                        using (var term2 = new Mat())
                        {
                            Cv2.Multiply(srcCh[i], inv, term1);
                            Cv2.Multiply(effCh[i], m32, term2);
                            outCh[i] = new Mat();
                            Cv2.Add(term1, term2, outCh[i]);
                        }
                    }

                    Cv2.Merge(outCh, outMat);
                    var result = new Mat();
                    // The conversion to 8 bits saturates, so sums past 255 are clamped.
                    outMat.ConvertTo(result, MatType.CV_8UC3);
                    return result;
                }
                finally
                {
                    foreach (var c in srcCh)
                    {
                        c?.Dispose();
                    }

                    foreach (var c in effCh)
                    {
                        c?.Dispose();
                    }

                    foreach (var c in outCh)
                    {
                        c?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Changes the given Mat in place and returns that same object, or an empty Mat if the
        /// input is null or empty; an unlisted Kind returns it unchanged.
        /// </summary>
        private static Mat ApplyEffect(Mat srcBgr, SchematicMaskComposeOptions opt)
        {
            var working = srcBgr;
            if (working == null || working.Empty())
            {
                return new Mat();
            }

            var s = Math.Max(0f, Math.Min(100f, opt.Strength)) / 100f;
            switch (opt.Kind)
            {
                case SchematicMaskEffectKind.Blur:
                    SchematicPictureIo.GaussianBlurInPlace(working, Math.Max(0.3, opt.RadiusPx));
                    break;
                case SchematicMaskEffectKind.Darken:
                    // The scale drops from 1 at strength 0 to 0.25 at full strength; a pixel of
                    // 200 becomes 50.
                    Cv2.ConvertScaleAbs(working, working, 1.0 - 0.75 * s);
                    break;
                case SchematicMaskEffectKind.Lighten:
                    // At full strength the scale is 1.55 plus an offset of 20, so 100 becomes 175,
                    // and results past 255 saturate.
                    Cv2.ConvertScaleAbs(working, working, 1.0 + 0.55 * s, 20 * s);
                    break;
                case SchematicMaskEffectKind.Desaturate:
                    DesaturateTowardGray(working, s);
                    break;
                case SchematicMaskEffectKind.Sharpen:
                    // The amount runs from 0.4 to 2.6 with strength, and the radius is 0.35 of
                    // RadiusPx but at least 0.6; RadiusPx 8 gives 2.8.
                    SchematicProPictureOps.UnsharpMaskInPlace(working, 0.4f + 2.2f * s, Math.Max(0.6f, opt.RadiusPx * 0.35f), 0);
                    break;
                case SchematicMaskEffectKind.Tint:
                    ApplyTint(working, opt.TintOleRgb, s);
                    break;
                case SchematicMaskEffectKind.Noise:
                    // Noise amount grows from 5 at strength 0 to 125 at full strength.
                    SchematicPictureIo.AddNoiseInPlace(working, 5f + 120f * s, true, true);
                    break;
                case SchematicMaskEffectKind.MotionBlur:
                    // Kernel length is RadiusPx rounded, but at least 2.
                    SchematicPictureIo.MotionBlurInPlace(working, opt.MotionAngleDeg, Math.Max(2, (int)Math.Round(opt.RadiusPx)));
                    break;
            }

            return working;
        }

        /// <summary>
        /// Mixes each pixel toward its own gray value: amount 0 keeps the colour and 1 gives full
        /// gray. The mix runs in float so that it does not round at each step.
        /// </summary>
        private static void DesaturateTowardGray(Mat bgr, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            using (var gray = new Mat())
            using (var grayBgr = new Mat())
            using (var a = new Mat())
            using (var b = new Mat())
            {
                Cv2.CvtColor(bgr, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.CvtColor(gray, grayBgr, ColorConversionCodes.GRAY2BGR);
                bgr.ConvertTo(a, MatType.CV_32FC3);
                grayBgr.ConvertTo(b, MatType.CV_32FC3);
                // The output is written into a, which is safe because AddWeighted works per
                // element.
                Cv2.AddWeighted(a, 1.0 - amount, b, amount, 0, a);
                a.ConvertTo(bgr, MatType.CV_8UC3);
            }
        }

        /// <summary>
        /// The tint overlay is capped at 65% weight, so some of the original always shows through
        /// even at full strength.
        /// </summary>
        private static void ApplyTint(Mat bgr, int oleRgb, float amount)
        {
            amount = Math.Max(0f, Math.Min(1f, amount));
            var r = oleRgb & 255;
            var g = (oleRgb >> 8) & 255;
            var b = (oleRgb >> 16) & 255;
            // Scalar order is b, g, r to match the BGR channel layout of the Mat.
            using (var overlay = new Mat(bgr.Size(), MatType.CV_8UC3, new Scalar(b, g, r)))
            using (var a = new Mat())
            using (var c = new Mat())
            {
                bgr.ConvertTo(a, MatType.CV_32FC3);
                overlay.ConvertTo(c, MatType.CV_32FC3);
                Cv2.AddWeighted(a, 1.0 - amount * 0.65, c, amount * 0.65, 0, a);
                a.ConvertTo(bgr, MatType.CV_8UC3);
            }
        }
    }
}
