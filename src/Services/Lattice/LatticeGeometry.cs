/*
 * Turns lattice options into a flat 2-D scene of atom positions, bonds and an optional frame, and
 * draws that scene with GDI+. BuildInternal picks a generator by kind, which fills a list of 3-D
 * points in lattice units. The points are scaled by the spacing, projected isometrically, then
 * rescaled so the larger side of their bounds equals OverallSizePt. Bonds are found by pairwise
 * 3-D distance over that same list, so bond indices match atom indices. Build normalizes a copy of
 * the options first, while the counting path only clamps them, because LatticeOptions.Normalize
 * itself calls the counter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace EVNERIA.Services.Lattice
{
    internal static class LatticeGeometry
    {
        private const double Sqrt3 = 1.7320508075688772;
        /// <summary>
        /// Cosine of 30°, the square root of 3 over 2; it is used both for the isometric axes and
        /// as the row pitch of the hexagonal net.
        /// </summary>
        private const float IsoCos = 0.86602540378f;
        private const float IsoSin = 0.5f;
        /// <summary>
        /// Golden angle in radians, equal to π(3 − √5); successive points turned by it spread
        /// without lining up into spokes.
        /// </summary>
        private const double GoldenAngle = 2.39996322972865332;

        internal static int EstimateAtomCount(LatticeOptions opt)
        {
            return CountAtomsWithoutNormalize(opt);
        }

        internal static int CountAtomsWithoutNormalize(LatticeOptions opt)
        {
            // Works on a clamped copy and skips Normalize, because Normalize calls back into this
            // method and would recurse without end; the result is the atom count after any
            // deduplication.
            opt = opt?.Clone() ?? new LatticeOptions();
            opt.ClampScalars();
            // The frame is not needed for a count, but bonds are still built when KeepSticks is
            // set.
            var raw = BuildInternal(opt, includeBox: false);
            return raw.Atoms.Count;
        }

        internal static LatticeScene Build(LatticeOptions opt)
        {
            // Normalize runs on a copy, so for grid kinds the copy's PointCount is replaced by the
            // real atom count while the caller's object keeps its own value.
            opt = opt?.Clone() ?? new LatticeOptions();
            opt.Normalize();
            return BuildInternal(opt, includeBox: true);
        }

        internal static void DrawPreview(Graphics g, RectangleF bounds, LatticeOptions opt)
        {
            if (g == null || opt == null) return;
            var scene = Build(opt);
            if (scene.Atoms.Count == 0) return;

            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The margin in scene units keeps edge spheres inside the view, and each extent is
            // floored at 1 so a one-atom scene does not divide by zero.
            float margin = Math.Max(opt.SphereRadiusPt, 6f);
            float vw = Math.Max(1f, scene.MaxX - scene.MinX + margin * 2f);
            float vh = Math.Max(1f, scene.MaxY - scene.MinY + margin * 2f);
            // One uniform scale for both axes keeps the aspect ratio, and ox/oy centre the
            // leftover space. E.g. a scene 260 by 200 with margin 12 gives 284 by 224; in a 142 by
            // 142 box the scale is 0.5 and the drawing sits 15 px below the top.
            float scale = Math.Min(bounds.Width / vw, bounds.Height / vh);
            float ox = bounds.X + (bounds.Width - vw * scale) * 0.5f;
            float oy = bounds.Y + (bounds.Height - vh * scale) * 0.5f;

            // Maps scene coordinates to device pixels: shift by the scene minimum minus the
            // margin, multiply by the scale, then add the centring offset.
            float Ux(float x) => ox + (x - scene.MinX + margin) * scale;
            float Uy(float y) => oy + (y - scene.MinY + margin) * scale;

            System.Drawing.Color sphereC = ColorFromOle(opt.SphereOleRgb);
            System.Drawing.Color rodC = ColorFromOle(opt.RodOleRgb);

            // The drawn radius is 45% of the scaled sphere radius, at least 1.5 px, and the rod
            // width is 12% of it, at least 1 px, so small previews stay visible.
            float r = Math.Max(1.5f, opt.SphereRadiusPt * scale * 0.45f);
            using (var rodPen = new Pen(rodC, Math.Max(1f, opt.SphereRadiusPt * scale * 0.12f)))
            using (var sphereBrush = new SolidBrush(sphereC))
            using (var boxPen = new Pen(System.Drawing.Color.FromArgb(180, 156, 163, 175), 1f) { DashStyle = DashStyle.Dash })
            {
                rodPen.StartCap = LineCap.Round;
                rodPen.EndCap = LineCap.Round;

                // Painted back to front: frame, then rods, then spheres, so the spheres cover the
                // rod ends at each atom.
                if (opt.ShowBoundingBox && scene.BoxCorners.Count >= 4)
                {
                    DrawBoxPreview(g, boxPen, scene.BoxCorners, Ux, Uy);
                }

                if (opt.KeepSticks)
                {
                    foreach (var bond in scene.Bonds)
                    {
                        // Bond indices point into scene.Atoms, which keeps the order of the raw
                        // point list.
                        var a = scene.Atoms[bond.A];
                        var b = scene.Atoms[bond.B];
                        g.DrawLine(rodPen, Ux(a.X), Uy(a.Y), Ux(b.X), Uy(b.Y));
                    }
                }

                if (opt.KeepSpheres)
                {
                    foreach (var atom in scene.Atoms)
                    {
                        float ax = Ux(atom.X);
                        float ay = Uy(atom.Y);
                        g.FillEllipse(sphereBrush, ax - r, ay - r, r * 2f, r * 2f);
                    }
                }
            }
        }

        private static LatticeScene BuildInternal(LatticeOptions opt, bool includeBox)
        {
            var raw = new List<(float X, float Y, float Z)>();

            // Each generator appends points in lattice units, where one cell edge is 1; everything
            // after the switch is the same for every kind.
            switch (opt.Kind)
            {
                case LatticeKind.FaceCenteredCubic:
                    BuildFaceCenteredCubic(raw, opt.Columns, opt.Rows, opt.Layers);
                    break;
                case LatticeKind.BodyCenteredCubic:
                    BuildBodyCenteredCubic(raw, opt.Columns, opt.Rows, opt.Layers);
                    break;
                case LatticeKind.BaseCenteredCubic:
                    BuildBaseCenteredCubic(raw, opt.Columns, opt.Rows, opt.Layers);
                    break;
                case LatticeKind.HexagonalClosePacked:
                    BuildHexagonalClosePacked(raw, opt.Columns, opt.Rows, opt.Layers);
                    break;
                case LatticeKind.SpiralArray:
                    BuildSpiralArray(raw, opt.PointCount, opt.RandomSeed);
                    break;
                case LatticeKind.UniformSurfacePoints:
                    BuildUniformSurfacePoints(raw, opt.PointCount, opt.RandomSeed);
                    break;
                case LatticeKind.RadialLattice:
                    BuildRadialLattice(raw, opt.Columns, opt.Rows, opt.Layers, opt.RandomSeed);
                    break;
                case LatticeKind.GoldenLattice:
                    BuildGoldenLattice(raw, opt.PointCount, opt.RandomSeed);
                    break;
                // Any kind not matched above falls back to the simple cubic grid.
                default:
                    BuildSimpleCubic(raw, opt.Columns, opt.Rows, opt.Layers);
                    break;
            }

            // The projection is linear, so the fit scale below undoes this spacing factor whenever
            // the projected extent is at least 1.
            float spacing = opt.SpacingPt;
            var projected = new List<System.ValueTuple<float, float>>();
            foreach (var p in raw)
                projected.Add(ProjectIsometric(p.X * spacing, p.Y * spacing, p.Z * spacing));

            // Bounds come back unscaled, so they are multiplied by the same factor; a positive
            // scale keeps each minimum below its maximum.
            float scale = ComputeFitScale(projected, opt.OverallSizePt, out float minX, out float minY, out float maxX, out float maxY);
            ApplyScale(projected, scale);
            minX *= scale;
            minY *= scale;
            maxX *= scale;
            maxY *= scale;

            var bonds = new List<System.ValueTuple<int, int>>();
            if (opt.KeepSticks)
            {
                // Bond cut-off is the spacing times a per-kind factor, measured between the 3-D
                // lattice points before projection, so only true neighbours are bonded.
                float bondMax = spacing * GetBondFactor(opt.Kind);
                bonds = BuildBondsByDistance3D(raw, spacing, bondMax);
            }

            var box = new List<System.ValueTuple<float, float>>();
            if (includeBox && opt.ShowBoundingBox)
            {
                // Corners go around the rectangle in order, so DrawBoxPreview can join each one to
                // the next and close the loop.
                box.Add((minX, minY));
                box.Add((maxX, minY));
                box.Add((maxX, maxY));
                box.Add((minX, maxY));
            }

            return new LatticeScene(projected, bonds, box, minX, minY, maxX, maxY);
        }

        /// <summary>
        /// Multipliers of the spacing for the bond cut-off; e.g. with spacing 42, BCC bonds atoms
        /// up to 44.1 apart.
        /// </summary>
        private static float GetBondFactor(LatticeKind kind)
        {
            // In lattice units the FCC cut-off of 1.02 takes the half face diagonal (0.707) and
            // the cell edge (1.0) but not the face diagonal (1.414); BCC's 1.05 takes the half
            // body diagonal (0.866) and the edge.
            switch (kind)
            {
                case LatticeKind.FaceCenteredCubic:
                case LatticeKind.HexagonalClosePacked:
                    return 1.02f;
                case LatticeKind.BodyCenteredCubic:
                    return 1.05f;
                case LatticeKind.SpiralArray:
                case LatticeKind.UniformSurfacePoints:
                case LatticeKind.RadialLattice:
                case LatticeKind.GoldenLattice:
                    return 1.25f;
                default:
                    return 1.05f;
            }
        }

        private static void BuildSimpleCubic(List<(float X, float Y, float Z)> raw, int cols, int rows, int layers)
        {
            // One point per integer cell origin; e.g. 4 by 4 by 3 gives 48 points.
            for (int k = 0; k < layers; k++)
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                        raw.Add((i, j, k));
        }

        private static void BuildFaceCenteredCubic(List<(float X, float Y, float Z)> raw, int cols, int rows, int layers)
        {
            // Cell origin plus three face centres, four points per cell; the default 4 by 4 by 3
            // gives 192.
            var basis = new[]
            {
                (0f, 0f, 0f),
                (0.5f, 0.5f, 0f),
                (0.5f, 0f, 0.5f),
                (0f, 0.5f, 0.5f)
            };
            AddBasisRepeats(raw, cols, rows, layers, basis);
        }

        private static void BuildBodyCenteredCubic(List<(float X, float Y, float Z)> raw, int cols, int rows, int layers)
        {
            // Cell origin plus body centre, two points per cell.
            var basis = new[]
            {
                (0f, 0f, 0f),
                (0.5f, 0.5f, 0.5f)
            };
            AddBasisRepeats(raw, cols, rows, layers, basis);
        }

        private static void BuildBaseCenteredCubic(List<(float X, float Y, float Z)> raw, int cols, int rows, int layers)
        {
            // Cell origin plus the centre of the cell's bottom face.
            var basis = new[]
            {
                (0f, 0f, 0f),
                (0.5f, 0.5f, 0f)
            };
            AddBasisRepeats(raw, cols, rows, layers, basis);
        }

        private static void AddBasisRepeats(List<(float X, float Y, float Z)> raw, int cols, int rows, int layers, (float X, float Y, float Z)[] basis)
        {
            // Each cell adds every basis offset to its integer origin, giving
            // cols*rows*layers*basis.Length points before deduplication.
            for (int k = 0; k < layers; k++)
                for (int j = 0; j < rows; j++)
                    for (int i = 0; i < cols; i++)
                        foreach (var b in basis)
                            raw.Add((i + b.X, j + b.Y, k + b.Z));

            // Collapses any points that round to the same quantized key.
            DedupeRaw(raw);
        }

        private static void BuildHexagonalClosePacked(List<(float X, float Y, float Z)> raw, int cols, int rows, int layers)
        {
            float layerH = (float)(2 * Sqrt3 / 3.0); // 2d/sqrt3, d=1
            for (int k = 0; k < layers; k++)
            {
                bool odd = (k % 2) == 1;
                for (int j = 0; j < rows; j++)
                {
                    for (int i = 0; i < cols; i++)
                    {
                        // Odd rows shift by half a unit so the rows nest into a triangular net,
                        // and odd layers shift a further half so they sit offset over the layer
                        // below.
                        float x = i + (j % 2 == 1 ? 0.5f : 0f) + (odd ? 0.5f : 0f);
                        // The row pitch is √3/2, so a point and its neighbours in the next row lie
                        // exactly 1 apart: 0.5² + 0.866² ≈ 1.
                        float y = j * IsoCos;
                        raw.Add((x, y, k * layerH));
                    }
                }
            }

            DedupeRaw(raw);
        }

        private static void BuildSpiralArray(List<(float X, float Y, float Z)> raw, int count, int seed)
        {
            // At least 4 points. t runs from 0 to 1 along the index and pushes each point outward
            // and upward together, giving a rising cone. For 100 points maxR is 4.5, so the last
            // point sits 4.5 from the axis and 3.6 high.
            count = Math.Max(4, count);
            var rnd = new Random(seed);
            float maxR = Math.Max(1f, (float)Math.Sqrt(count) * 0.45f);
            for (int i = 0; i < count; i++)
            {
                float t = (float)i / Math.Max(1, count - 1);
                // Seeded jitter of up to 0.02 rad per point; the same seed repeats the same
                // jitter.
                double a = i * GoldenAngle + rnd.NextDouble() * 0.02;
                float rr = t * maxR;
                float x = (float)(rr * Math.Cos(a));
                float y = (float)(rr * Math.Sin(a));
                float z = t * maxR * 0.8f;
                // Shifting by maxR keeps x and y non-negative.
                raw.Add((x + maxR, y + maxR, z));
            }
        }

        private static void BuildUniformSurfacePoints(List<(float X, float Y, float Z)> raw, int count, int seed)
        {
            count = Math.Max(4, count);
            // Fibonacci sphere: z steps evenly from 1 towards −1 by 2/count, the ring radius at
            // each z keeps the point on the unit sphere, and phi is the golden angle. With 100
            // points the step is 0.02, so z runs from about 1 down to about −0.98.
            double increment = 2.0 / count;
            double offset = new Random(seed).NextDouble() * 0.01;
            double phi = Math.PI * (3 - Math.Sqrt(5));
            for (int i = 0; i < count; i++)
            {
                double z = 1 - (i + offset) * increment;
                // Max(0, …) guards against a tiny negative value from rounding when z is near ±1.
                double rr = Math.Sqrt(Math.Max(0, 1 - z * z));
                double a = i * phi;
                double x = rr * Math.Cos(a);
                double y = rr * Math.Sin(a);
                // Height goes into the second lattice coordinate rather than the vertical one, and
                // +1 moves the sphere into the range 0 to 2 on every axis.
                raw.Add(((float)x + 1f, (float)z + 1f, (float)y + 1f));
            }
        }

        private static void BuildRadialLattice(List<(float X, float Y, float Z)> raw, int cols, int rows, int layers, int seed)
        {
            // Beams are evenly spaced angles with up to 0.03 rad of seeded jitter, drawn anew for
            // each layer. Ring radii step from 1/rings to 1 and grow 35% per layer, so upper
            // layers flare. E.g. with 4 rings, layer 0 has radii 0.25 to 1 and layer 2 has radii
            // 0.425 to 1.7.
            var rnd = new Random(seed);
            int beams = Math.Max(3, cols);
            int rings = Math.Max(2, rows);
            int layerCount = Math.Max(1, layers);
            for (int z = 0; z < layerCount; z++)
            {
                float zz = z * 0.6f;
                for (int b = 0; b < beams; b++)
                {
                    float ang = (float)(b * 2.0 * Math.PI / beams + rnd.NextDouble() * 0.03);
                    for (int rgIdx = 1; rgIdx <= rings; rgIdx++)
                    {
                        float rr = (float)rgIdx / rings * (1f + z * 0.35f);
                        raw.Add((1f + rr * (float)Math.Cos(ang), 1f + rr * (float)Math.Sin(ang), zz));
                    }
                }
            }

            // Hub point at the shared centre (1, 1) on the bottom layer; before deduplication the
            // total is beams*rings*layers+1.
            raw.Add((1f, 1f, 0f));
            DedupeRaw(raw);
        }

        private static void BuildGoldenLattice(List<(float X, float Y, float Z)> raw, int count, int seed)
        {
            // Vogel-style spiral: the radius grows with the square root of the index, which keeps
            // the density even over the area, and z climbs linearly up to spread. For 100 points
            // spread is 8 and the outermost radius is 1.8.
            count = Math.Max(4, count);
            var rnd = new Random(seed);
            float spread = (float)(count * 0.08);
            for (int i = 0; i < count; i++)
            {
                double a = i * GoldenAngle + rnd.NextDouble() * 0.015;
                float rr = (float)Math.Sqrt(i + 1) * 0.18f;
                float x = spread + rr * (float)Math.Cos(a);
                float y = spread + rr * (float)Math.Sin(a);
                float z = (float)i / Math.Max(1, count - 1) * spread;
                raw.Add((x, y, z));
            }
        }

        private static void DedupeRaw(List<(float X, float Y, float Z)> raw)
        {
            // A later point overwrites an earlier one with the same key. The list is then rebuilt
            // from the dictionary, so the atom order follows the dictionary's enumeration.
            var map = new Dictionary<long, (float X, float Y, float Z)>();
            foreach (var p in raw)
                map[QuantizeKey(p.X, p.Y, p.Z)] = p;
            raw.Clear();
            foreach (var value in map.Values)
                raw.Add(value);
        }

        private static System.ValueTuple<float, float> ProjectIsometric(float lx, float ly, float lz)
        {
            // Isometric projection: the x and y axes run 30° down either side, and z is subtracted
            // because screen y grows downward. E.g. (1,0,0) maps to (0.866, 0.5) and (0,0,1) maps
            // to (0, −1).
            float sx = (lx - ly) * IsoCos;
            float sy = (lx + ly) * 0.5f - lz;
            return (sx, sy);
        }

        private static float ComputeFitScale(List<System.ValueTuple<float, float>> points, float overallSizePt, out float minX, out float minY, out float maxX, out float maxY)
        {
            minX = minY = float.MaxValue;
            maxX = maxY = float.MinValue;
            // Empty input returns zero bounds and a scale of 1, so callers still get a valid empty
            // scene.
            if (points.Count == 0)
            {
                minX = minY = maxX = maxY = 0f;
                return 1f;
            }

            foreach (var p in points)
            {
                minX = Math.Min(minX, p.Item1);
                minY = Math.Min(minY, p.Item2);
                maxX = Math.Max(maxX, p.Item1);
                maxY = Math.Max(maxY, p.Item2);
            }

            // Extents under 1 count as 1, so a single point or a straight line does not blow up
            // the scale. The larger side is then fitted to overallSizePt; e.g. bounds of 300 by
            // 150 with a size of 260 give a scale of 0.867.
            float dx = Math.Max(1f, maxX - minX);
            float dy = Math.Max(1f, maxY - minY);
            return overallSizePt / Math.Max(dx, dy);
        }

        private static void ApplyScale(List<System.ValueTuple<float, float>> points, float scale)
        {
            // Skips the pass when the factor is effectively 1.
            if (Math.Abs(scale - 1f) < 0.0001f) return;
            for (int i = 0; i < points.Count; i++)
            {
                var p = points[i];
                points[i] = (p.Item1 * scale, p.Item2 * scale);
            }
        }

        private static List<System.ValueTuple<int, int>> BuildBondsByDistance(List<System.ValueTuple<float, float>> atoms, float maxDist)
        {
            var bonds = new List<System.ValueTuple<int, int>>();
            float maxSq = maxDist * maxDist;
            var seen = new HashSet<long>();
            for (int i = 0; i < atoms.Count; i++)
            {
                for (int j = i + 1; j < atoms.Count; j++)
                {
                    float dx = atoms[i].Item1 - atoms[j].Item1;
                    float dy = atoms[i].Item2 - atoms[j].Item2;
                    float dist2 = dx * dx + dy * dy;
                    if (dist2 > maxSq || dist2 <= 0.01f) continue;
                    long key = PackBondKey(i, j);
                    if (!seen.Add(key)) continue;
                    bonds.Add((i, j));
                }
            }
            return bonds;
        }

        private static List<System.ValueTuple<int, int>> BuildBondsByDistance3D(List<(float X, float Y, float Z)> points, float spacing, float maxDist)
        {
            var bonds = new List<System.ValueTuple<int, int>>();
            float maxSq = maxDist * maxDist;
            // Differences are multiplied by spacing to match maxDist, which is the spacing times
            // the bond factor. Pairs at zero distance are skipped. Each pair is visited once with
            // i < j, so no bond repeats, and the work grows with the square of the atom count.
            for (int i = 0; i < points.Count; i++)
            {
                for (int j = i + 1; j < points.Count; j++)
                {
                    float dx = (points[i].X - points[j].X) * spacing;
                    float dy = (points[i].Y - points[j].Y) * spacing;
                    float dz = (points[i].Z - points[j].Z) * spacing;
                    float dist2 = dx * dx + dy * dy + dz * dz;
                    if (dist2 > maxSq || dist2 <= 0f) continue;
                    bonds.Add((i, j));
                }
            }
            return bonds;
        }

        private static long QuantizeKey(float x, float y, float z)
        {
            // Rounds each coordinate to thousandths and packs them by shifts and XOR, where the
            // shifts bind tighter than ^; e.g. (0.5, 0.5, 0) gives rx = 500, ry = 500, rz = 0.
            long rx = (long)Math.Round(x * 1000.0);
            long ry = (long)Math.Round(y * 1000.0);
            long rz = (long)Math.Round(z * 1000.0);
            return rx << 42 ^ ry << 21 ^ rz;
        }

        private static long PackBondKey(int a, int b)
        {
            if (a > b) { int t = a; a = b; b = t; }
            return ((long)a << 32) | (uint)b;
        }

        private static void DrawBoxPreview(Graphics g, Pen pen, List<(float X, float Y)> corners, Func<float, float> mapX, Func<float, float> mapY)
        {
            // Joins each corner to the next and wraps the last one back to the first.
            for (int i = 0; i < corners.Count; i++)
            {
                var p = corners[i];
                var q = corners[(i + 1) % corners.Count];
                g.DrawLine(pen, mapX(p.X), mapY(p.Y), mapX(q.X), mapY(q.Y));
            }
        }

        private static System.Drawing.Color ColorFromOle(int ole)
        {
            // OLE colour layout: red in the low byte, green in the next, blue in the third; e.g.
            // 0x0000FF is pure red.
            byte r = (byte)(ole & 0xFF);
            byte g = (byte)((ole >> 8) & 0xFF);
            byte b = (byte)((ole >> 16) & 0xFF);
            return System.Drawing.Color.FromArgb(r, g, b);
        }
    }
}
