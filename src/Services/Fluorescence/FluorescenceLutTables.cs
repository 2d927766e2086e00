/*
 * Builds 256-entry lookup tables that map an 8-bit grey level to a colour, and applies them to
 * single-channel images. Ids, LabelsZh and LabelsEn are parallel arrays sharing one index. IndexOf
 * matches an id case-insensitively after trimming, and NormalizeId maps unknown ids to "green".
 * Build fills each entry either from a linear per-channel ramp or from a piecewise or HSV sampler,
 * stored in BGR order. ApplyToGray builds the table for an id and maps every pixel of a grey
 * matrix into a three-channel 8-bit output. It reallocates that output when its size or type does
 * not match.
 */
using System;
using OpenCvSharp;

namespace EVNERIA.Services.Fluorescence
{
    /// <summary>荧光方案 LUT 内置表（灰度及常用染料色系）。</summary>
    internal static class FluorescenceLutTables
    {
        /// <summary>
        /// Position i here matches position i in both label arrays, so entries must be added to all
        /// three at the same place.
        /// </summary>
        internal static readonly string[] Ids =
        {
            "gray", "green", "magenta", "red", "cyan", "yellow", "blue", "orange", "fire", "hot", "ice", "spectrum"
        };

        internal static readonly string[] LabelsZh =
        {
            "灰度", "绿色", "品红", "红色", "青色", "黄色", "蓝色", "橙色", "Fire", "Hot", "Ice", "Spectrum"
        };

        internal static readonly string[] LabelsEn =
        {
            "Gray", "Green", "Magenta", "Red", "Cyan", "Yellow", "Blue", "Orange", "Fire", "Hot", "Ice", "Spectrum"
        };

        /// <summary>
        /// An unknown id returns the id itself, or an empty string for null, not a label.
        /// </summary>
        internal static string GetLabel(string id, bool zh)
        {
            int idx = IndexOf(id);
            if (idx < 0)
            {
                return id ?? "";
            }

            return zh ? LabelsZh[idx] : LabelsEn[idx];
        }

        /// <summary>
        /// Returns the canonical spelling from Ids; for example, " FIRE " becomes "fire".
        /// </summary>
        internal static string NormalizeId(string id)
        {
            int idx = IndexOf(id);
            return idx < 0 ? "green" : Ids[idx];
        }

        internal static Vec3b[] Build(string id)
        {
            id = NormalizeId(id);
            var lut = new Vec3b[256];
            for (int i = 0; i < 256; i++)
            {
                // The sampled maps use `t` in [0, 1]; the linear maps use `i` directly.
                double t = i / 255.0;
                byte r;
                byte g;
                byte b;
                switch (id)
                {
                    case "gray":
                        r = g = b = (byte)i;
                        break;
                    case "green":
                        r = 0;
                        g = (byte)i;
                        b = 0;
                        break;
                    case "magenta":
                        r = (byte)i;
                        g = 0;
                        b = (byte)i;
                        break;
                    case "red":
                        r = (byte)i;
                        g = 0;
                        b = 0;
                        break;
                    case "cyan":
                        r = 0;
                        g = (byte)i;
                        b = (byte)i;
                        break;
                    case "yellow":
                        r = (byte)i;
                        g = (byte)i;
                        b = 0;
                        break;
                    case "blue":
                        r = 0;
                        g = 0;
                        b = (byte)i;
                        break;
                    case "orange":
                        r = (byte)i;
                        // Green runs at 0.55 of red; for example, i = 200 gives (200, 110, 0).
                        g = (byte)(i * 0.55);
                        b = 0;
                        break;
                    case "fire":
                        SampleFire(t, out r, out g, out b);
                        break;
                    case "hot":
                        SampleHot(t, out r, out g, out b);
                        break;
                    case "ice":
                        SampleIce(t, out r, out g, out b);
                        break;
                    case "spectrum":
                        SampleSpectrum(t, out r, out g, out b);
                        break;
                    default:
                        r = 0;
                        g = (byte)i;
                        b = 0;
                        break;
                }

                // Vec3b is stored blue, green, red to match OpenCV's BGR channel order. Swapping
                // the order would exchange red and blue in the output.
                lut[i] = new Vec3b(b, g, r);
            }

            return lut;
        }

        internal static void ApplyToGray(Mat gray, string lutId, Mat bgrOut)
        {
            // Throws ArgumentException for a null or empty grey image or a null output. An empty
            // output matrix is allowed and gets allocated below.
            if (gray == null || gray.Empty() || bgrOut == null)
            {
                throw new ArgumentException("灰度图无效。");
            }

            var lut = Build(lutId);
            // An output that already has the grey image's size and CV_8UC3 type is reused as is.
            if (bgrOut.Empty() || bgrOut.Size() != gray.Size() || bgrOut.Type() != MatType.CV_8UC3)
            {
                bgrOut.Create(gray.Size(), MatType.CV_8UC3);
            }

            // Pixels are read as single bytes, so each value from 0 to 255 indexes the table
            // directly.
            var srcIdx = gray.GetGenericIndexer<byte>();
            var dstIdx = bgrOut.GetGenericIndexer<Vec3b>();
            for (int y = 0; y < gray.Rows; y++)
            {
                for (int x = 0; x < gray.Cols; x++)
                {
                    dstIdx[y, x] = lut[srcIdx[y, x]];
                }
            }
        }

        private static int IndexOf(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return -1;
            }

            for (int i = 0; i < Ids.Length; i++)
            {
                if (string.Equals(Ids[i], id.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        private static void SampleFire(double t, out byte r, out byte g, out byte b)
        {
            // The scale has four quarter ramps: black to red, red gaining green up to 80, then up
            // to yellow, then blue rising to white. Casts truncate, and i = 255 gives k = 1 and
            // (255, 255, 255).
            if (t < 0.25)
            {
                double k = t / 0.25;
                r = (byte)(255 * k);
                g = 0;
                b = 0;
                return;
            }

            if (t < 0.5)
            {
                double k = (t - 0.25) / 0.25;
                r = 255;
                g = (byte)(80 * k);
                b = 0;
                return;
            }

            if (t < 0.75)
            {
                double k = (t - 0.5) / 0.25;
                r = 255;
                g = (byte)(80 + 175 * k);
                b = 0;
                return;
            }

            {
                double k = (t - 0.75) / 0.25;
                r = 255;
                g = 255;
                b = (byte)(255 * k);
            }
        }

        private static void SampleHot(double t, out byte r, out byte g, out byte b)
        {
            // The scale has three equal thirds: red rises, then green, then blue. At t = 1 every
            // channel is 255.
            if (t < 1.0 / 3.0)
            {
                double k = t * 3.0;
                r = (byte)(255 * k);
                g = 0;
                b = 0;
                return;
            }

            if (t < 2.0 / 3.0)
            {
                double k = (t - 1.0 / 3.0) * 3.0;
                r = 255;
                g = (byte)(255 * k);
                b = 0;
                return;
            }

            {
                double k = (t - 2.0 / 3.0) * 3.0;
                r = 255;
                g = 255;
                b = (byte)(255 * k);
            }
        }

        private static void SampleIce(double t, out byte r, out byte g, out byte b)
        {
            // The breaks are at 0.33 and 0.66. The last part divides by 0.34, so k reaches 1 at t
            // = 1 and the top entry is (255, 255, 255).
            if (t < 0.33)
            {
                double k = t / 0.33;
                r = 0;
                g = 0;
                b = (byte)(255 * k);
                return;
            }

            if (t < 0.66)
            {
                double k = (t - 0.33) / 0.33;
                r = 0;
                g = (byte)(255 * k);
                b = 255;
                return;
            }

            {
                double k = (t - 0.66) / 0.34;
                r = (byte)(255 * k);
                g = 255;
                b = 255;
            }
        }

        private static void SampleSpectrum(double t, out byte r, out byte g, out byte b)
        {
            // Hue runs 0–300°, so the scale ends at magenta instead of wrapping back to red. Value
            // rises from 0.15 to 1, so low levels stay dark. For example, i = 0 gives hue 0 and v
            // = 0.15, which is (38, 0, 0).
            double hue = t * 300.0;
            double val = 0.15 + 0.85 * t;
            HsvToRgb(hue, 1.0, val, out r, out g, out b);
        }

        private static void HsvToRgb(double h, double s, double v, out byte r, out byte g, out byte b)
        {
            // Wraps any hue into [0, 360), negatives included; for example, −30 becomes 330.
            h = (h % 360.0 + 360.0) % 360.0;

            double c = v * s;
            // `c` is the chroma, `x` the second-largest component, and `m` is added to all three
            // to reach value `v`.
            double x = c * (1 - Math.Abs((h / 60.0 % 2) - 1));
            double m = v - c;
            double rp, gp, bp;
            if (h < 60)
            {
                rp = c; gp = x; bp = 0;
            }
            else if (h < 120)
            {
                rp = x; gp = c; bp = 0;
            }
            else if (h < 180)
            {
                rp = 0; gp = c; bp = x;
            }
            else if (h < 240)
            {
                rp = 0; gp = x; bp = c;
            }
            else if (h < 300)
            {
                rp = x; gp = 0; bp = c;
            }
            else
            {
                rp = c; gp = 0; bp = x;
            }

            // Rounds rather than truncates. At t = 1, hue 300 falls in the last branch with x = 1,
            // giving (255, 0, 255).
            r = (byte)Math.Round(255 * (rp + m));
            g = (byte)Math.Round(255 * (gp + m));
            b = (byte)Math.Round(255 * (bp + m));
        }
    }
}
