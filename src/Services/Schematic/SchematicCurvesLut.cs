/*
 * Turns a curve given as "x,y;x,y" pairs in 0–1 into a 256-byte lookup table by piecewise linear
 * interpolation. Parse clamps and sorts the points and extends them flat to x=0 and x=1, Eval
 * interpolates between them, and FromPointsCsv samples all 256 inputs. With fewer than two valid
 * points the result is the identity table.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace EVNERIA.Services.Schematic
{
    /// <summary>曲线控制点解析（0~1 归一化）与 256 LUT。</summary>
    internal static class SchematicCurvesLut
    {
        /// <summary>
        /// With "0,0;0.5,0.8;1,1", input 64 gives x≈0.251, y≈0.4016 and a table value of 102.
        /// </summary>
        public static byte[] FromPointsCsv(string csv)
        {
            byte[] lut = Identity();
            var pts = Parse(csv);
            if (pts.Count < 2) return lut;
            for (int i = 0; i < 256; i++)
            {
                float x = i / 255f;
                float y = Eval(pts, x);
                lut[i] = (byte)Math.Round(y * 255.0);
            }
            return lut;
        }

        public static byte[] Identity()
        {
            var lut = new byte[256];
            for (int i = 0; i < 256; i++) lut[i] = (byte)i;
            return lut;
        }

        /// <summary>
        /// Pairs are split on ';' and coordinates on ','. Extra fields are ignored, malformed pairs
        /// are skipped, and the invariant culture expects '.' as the decimal sign.
        /// </summary>
        private static List<PointF> Parse(string csv)
        {
            var list = new List<PointF>();
            if (string.IsNullOrWhiteSpace(csv)) return list;
            foreach (string p in csv.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] xy = p.Split(',');
                if (xy.Length < 2) continue;
                if (float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                    list.Add(new PointF(Math.Max(0, Math.Min(1, x)), Math.Max(0, Math.Min(1, y))));
            }
            if (list.Count < 2) return list;
            // Sorting by X lets Eval walk the segments in order; points with the same X are kept.
            list = list.OrderBy(pt => pt.X).ToList();
            // Flat extension: a first point at (0.2, 0.3) adds (0, 0.3), so inputs below 0.2 map
            // to 0.3.
            if (list[0].X > 0.001f) list.Insert(0, new PointF(0f, list[0].Y));
            if (list[list.Count - 1].X < 0.999f)
                list.Add(new PointF(1f, list[list.Count - 1].Y));
            return list;
        }

        private static float Eval(List<PointF> pts, float x)
        {
            // Inputs beyond the ends clamp to the end values. The first segment that contains x
            // wins, and a vertical segment returns its left Y.
            if (pts.Count == 0) return x;
            if (x <= pts[0].X) return pts[0].Y;
            if (x >= pts[pts.Count - 1].X) return pts[pts.Count - 1].Y;
            for (int i = 0; i < pts.Count - 1; i++)
            {
                PointF a = pts[i], b = pts[i + 1];
                if (x >= a.X && x <= b.X)
                {
                    float t = Math.Abs(b.X - a.X) < 1e-6f ? 0f : (x - a.X) / (b.X - a.X);
                    return a.Y + (b.Y - a.Y) * t;
                }
            }
            return x;
        }
    }
}
