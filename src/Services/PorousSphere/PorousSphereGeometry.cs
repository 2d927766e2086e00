/*
 * Lays out randomly placed pores inside a disc and draws a small GDI+ preview in one of two
 * styles: a filled disc with pores cut out, or a stitched geodesic sphere. BuildPlacements uses
 * rejection sampling. It draws points evenly over an inner radius and keeps one only when no
 * earlier pore centre lies within a minimum distance. It stops when enough pores are placed or the
 * attempt budget runs out. DrawPreview normalizes a copy of the options, then either hands off to
 * DrawStitchPreview or fills the disc and erases each placement as a rotated ellipse in the
 * background colour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace EVNERIA.Services.PorousSphere
{
    internal static class PorousSphereGeometry
    {
        internal static List<PorousSpherePlacement> BuildPlacements(
            float centerX, float centerY, float diameterPt, PorousSphereOptions opt)
        {
            // The options are cloned before Normalize so the caller's object is not changed; a
            // null argument falls back to the stored or default options.
            opt = opt?.Clone() ?? PorousSphereStyleStore.LoadOrDefault();
            opt.Normalize();
            var discR = diameterPt * 0.5f;
            var unitR = diameterPt * (opt.PoreSizePercent / 100f);
            var rng = opt.UseFixedSeed ? new Random(opt.RandomSeed) : new Random();
            // Example: diameter 100 with PoreSizePercent 10 gives unitR 10; with ScaleMax 1.5,
            // centres must be at least 10.8 apart.
            var minDist = unitR * opt.ScaleMax * 0.72f;
            // Centres are pulled inward by 0.55 of the largest pore size so pores stay mostly
            // inside the disc, but never below unitR; with the numbers above, max(10, 50 - 8.25) =
            // 41.75.
            var placeR = Math.Max(unitR, discR - unitR * opt.ScaleMax * 0.55f);
            var list = new List<PorousSpherePlacement>(opt.PoreCount);
            // The budget is 40 tries per pore, with a floor of 200, so a crowded layout can return
            // fewer than PoreCount placements.
            var attempts = Math.Max(opt.PoreCount * 40, 200);
            // The counter i advances only on accepted placements, while attempts drops on every
            // try, including rejections.
            for (var i = 0; i < opt.PoreCount && attempts > 0; attempts--)
            {
                var u = (float)rng.NextDouble();
                // Taking the square root of a uniform value spreads centres evenly by area;
                // without it, centres would bunch toward the middle.
                var r = placeR * (float)Math.Sqrt(u);
                var ang = (float)(rng.NextDouble() * Math.PI * 2);
                var cx = centerX + r * (float)Math.Cos(ang);
                var cy = centerY + r * (float)Math.Sin(ang);
                var scale = Lerp(opt.ScaleMin, opt.ScaleMax, (float)rng.NextDouble());
                var sizePt = unitR * scale;
                // The spacing check compares centres only and ignores each pore's own sampled
                // size.
                if (!HasRoom(list, cx, cy, minDist)) continue;
                list.Add(new PorousSpherePlacement
                {
                    CenterX = cx,
                    CenterY = cy,
                    SizePt = sizePt,
                    RotationDeg = opt.RandomRotation ? (float)(rng.NextDouble() * 360) : 0
                });
                i++;
            }

            return list;
        }

        internal static void DrawPreview(
            System.Drawing.Graphics g,
            System.Drawing.RectangleF bounds,
            PorousSphereOptions opt)
        {
            if (g == null || opt == null) return;
            opt = opt.Clone();
            opt.Normalize();
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The clear colour matches the bg brush used for pores, so pores read as holes through
            // the disc.
            g.Clear(System.Drawing.Color.FromArgb(248, 249, 251));

            if (opt.BuildMode == PorousSphereBuildMode.SphereStitch)
            {
                DrawStitchPreview(g, bounds, opt);
                return;
            }

            // The padding is 8% of the shorter side on each edge, and the square is centred in
            // bounds.
            var pad = Math.Min(bounds.Width, bounds.Height) * 0.08f;
            var side = Math.Min(bounds.Width, bounds.Height) - pad * 2;
            var cx0 = bounds.X + (bounds.Width - side) * 0.5f;
            var cy0 = bounds.Y + (bounds.Height - side) * 0.5f;
            var r = side * 0.5f;
            var cx = cx0 + r;
            var cy = cy0 + r;

            // Passing side as the diameter puts placement coordinates in preview pixels.
            var placements = BuildPlacements(cx, cy, side, opt);
            try
            {
                var fillColor = Services.Cif.ElementPalette.ParseHex(opt.FillColorHex,
                    System.Windows.Media.Color.FromRgb(74, 144, 217));
                using (var sphereBrush = new System.Drawing.SolidBrush(
                    System.Drawing.Color.FromArgb(230, fillColor.R, fillColor.G, fillColor.B)))
                using (var bg = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(248, 249, 251)))
                using (var pen = new System.Drawing.Pen(
                    System.Drawing.Color.FromArgb(180, 120, 130, 150), 1f))
                {
                    g.FillEllipse(sphereBrush, cx0, cy0, side, side);

                    foreach (var p in placements)
                    {
                        var s = p.SizePt;
                        // Pores are drawn 92% as tall as they are wide. Translating to the centre
                        // before rotating turns each pore about its own centre, and Restore undoes
                        // the transform for the next pore.
                        var dh = p.SizePt * 0.92f;
                        var state = g.Save();
                        g.TranslateTransform(p.CenterX, p.CenterY);
                        g.RotateTransform(p.RotationDeg);
                        g.FillEllipse(bg, -s * 0.5f, -dh * 0.5f, s, dh);
                        g.Restore(state);
                    }

                    g.DrawEllipse(pen, cx0, cy0, side, side);
                }
            }
            catch { }
        }

        /// <summary>
        /// Does not clone or normalize the options itself; only the call from DrawPreview passes a
        /// normalized copy.
        /// </summary>
        internal static void DrawStitchPreview(
            System.Drawing.Graphics g,
            System.Drawing.RectangleF bounds,
            PorousSphereOptions opt)
        {
            if (g == null || opt == null) return;

            var pad = Math.Min(bounds.Width, bounds.Height) * 0.08f;
            var side = Math.Min(bounds.Width, bounds.Height) - pad * 2;
            var cx0 = bounds.X + (bounds.Width - side) * 0.5f;
            var cy0 = bounds.Y + (bounds.Height - side) * 0.5f;
            var cx = cx0 + side * 0.5f;
            var cy = cy0 + side * 0.5f;
            var radius = side * 0.5f;

            // The mesh is built at the pixel radius, so vertex coordinates are already pixel
            // offsets from the centre.
            var mesh = Services.Shape3D.Mesh.GeodesicSphereMeshBuilder.Build(radius, opt.SubdivisionLevel);
            var samples = SphereFaceSampler.BuildFaceSamples(mesh, opt.UnitFillPercent);
            var fillColor = Services.Cif.ElementPalette.ParseHex(opt.FillColorHex,
                System.Windows.Media.Color.FromRgb(74, 144, 217));

            using (var bgBrush = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(40, fillColor.R, fillColor.G, fillColor.B)))
            using (var stitchBrush = new System.Drawing.SolidBrush(
                System.Drawing.Color.FromArgb(210, fillColor.R, fillColor.G, fillColor.B)))
            using (var edgePen = new System.Drawing.Pen(
                System.Drawing.Color.FromArgb(120, 130, 145, 160), 0.8f))
            using (var crispPen = new System.Drawing.Pen(
                System.Drawing.Color.FromArgb(180, 120, 130, 150), 1f))
            {
                g.FillEllipse(bgBrush, cx0, cy0, side, side);

                var vertices = mesh.Vertices;
                // There is no face culling, so triangles on the front and back of the sphere
                // overlap in the outline.
                for (var t = 0; t < mesh.TriangleCount; t++)
                {
                    var i0 = mesh.Indices[t * 3];
                    var i1 = mesh.Indices[t * 3 + 1];
                    var i2 = mesh.Indices[t * 3 + 2];
                    var p0 = vertices[i0];
                    var p1 = vertices[i1];
                    var p2 = vertices[i2];
                    var pts = new[]
                    {
                        Project(cx, cy, p0),
                        Project(cx, cy, p1),
                        Project(cx, cy, p2),
                    };
                    g.DrawPolygon(edgePen, pts);
                }

                foreach (var sample in samples)
                {
                    var center = Project(cx, cy, sample.LocalPosition);
                    // Each stitch dot is 55% of UnitSizePt, with a 3-pixel minimum so it stays
                    // visible on fine meshes.
                    var unit = Math.Max(3f, sample.UnitSizePt * 0.55f);
                    g.FillEllipse(stitchBrush, center.X - unit * 0.5f, center.Y - unit * 0.5f, unit, unit * 0.92f);
                }

                g.DrawEllipse(crispPen, cx0, cy0, side, side);
            }
        }

        private static System.Drawing.PointF Project(float cx, float cy, Services.Shape3D.Mesh.MeshVector3 v)
        {
            // This is an orthographic projection: Z is dropped, and Y is negated because screen Y
            // grows downward.
            return new System.Drawing.PointF(cx + v.X, cy - v.Y);
        }

        /// <summary>
        /// Returns the shared static array through a read-only list interface.
        /// </summary>
        internal static IReadOnlyList<(float X, float Y)> GetBlobUnitPoints() => BlobUnit;

        /// <summary>
        /// Nine points forming an irregular closed outline, with every coordinate between -0.98 and
        /// 0.98.
        /// </summary>
        private static readonly (float X, float Y)[] BlobUnit =
        {
            (0.02f, -0.98f),
            (0.42f, -0.38f),
            (0.96f, -0.18f),
            (0.58f, 0.32f),
            (0.36f, 0.98f),
            (-0.28f, 0.88f),
            (-0.92f, 0.28f),
            (-0.78f, -0.32f),
            (-0.34f, -0.72f)
        };

        private static bool HasRoom(IList<PorousSpherePlacement> existing, float cx, float cy, float minDist)
        {
            // Comparing squared distances avoids a square root for each existing pore.
            var md2 = minDist * minDist;
            foreach (var p in existing)
            {
                var dx = p.CenterX - cx;
                var dy = p.CenterY - cy;
                if (dx * dx + dy * dy < md2)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// NextDouble gives t in [0, 1), so scales fall in [ScaleMin, ScaleMax).
        /// </summary>
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
