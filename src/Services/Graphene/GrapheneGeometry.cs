/*
 * Builds a honeycomb of flat-topped hexagons in point coordinates and draws it as a ball-and-stick
 * preview. Build lays out a columns-by-rows grid of cells, and AddHexCell emits six vertices and
 * six edges for each cell. GetOrAddAtom merges vertices shared by neighbouring cells through a key
 * rounded to 0.001 pt, and PackBondKey merges shared edges, so each atom and bond is stored once.
 * Build then unpacks the bonds and measures the atom bounding box into a GrapheneLattice.
 * DrawPreview normalizes the options, builds the lattice and scales it uniformly so it fits,
 * centred, in the target rectangle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.Graphene
{
    /// <summary>
    /// 石墨烯蜂窝晶格几何。
    /// 坐标单位为磅 (pt)。
    /// </summary>
    internal static class GrapheneGeometry
    {
        private const double Sqrt3 = 1.7320508075688772;

        internal static GrapheneLattice Build(int columns, int rows, float edgeLengthPt)
        {
            // Clamps to at least one cell in each direction and a 1 pt edge, so at least one
            // hexagon is always built.
            columns     = Math.Max(1, columns);
            rows        = Math.Max(1, rows);
            edgeLengthPt = Math.Max(1f, edgeLengthPt);

            // Odd columns are shifted down half a row so the cells tile. With edge 50, dx = 75 and
            // dy ≈ 86.6, so cell (0,0) sits at (0,0) and cell (1,0) sits at (75, 43.3). Their
            // vertices (50,0) and (25,43.3) coincide, so the two cells share that edge.
            float dx = 1.5f * edgeLengthPt;
            float dy = (float)(Sqrt3 * edgeLengthPt);

            // atomMap maps a quantized position to an index in atoms, and bonds holds packed index
            // pairs that do not depend on order.
            var atomMap = new Dictionary<long, int>();
            var atoms   = new List<(float x, float y)>();
            var bonds   = new HashSet<long>();

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    float cx = c * dx;
                    float cy = r * dy + (c % 2 == 1 ? dy * 0.5f : 0f);
                    AddHexCell(cx, cy, edgeLengthPt, atomMap, atoms, bonds);
                }
            }

            var bondList = new List<(int a, int b)>();
            foreach (long k in bonds)
            {
                // Reverses PackBondKey: the smaller index is in the high 32 bits and the larger in
                // the low 32; the list follows the HashSet's enumeration order.
                int ai = (int)(k >> 32);
                int bi = (int)(k & 0xFFFFFFFFL);
                bondList.Add((ai, bi));
            }

            // The box covers atom centres only, not sphere radius or bond width, so a caller adds
            // its own margin, as DrawPreview does.
            float minX = float.MaxValue, minY = float.MaxValue;
            float maxX = float.MinValue, maxY = float.MinValue;
            foreach (var a in atoms)
            {
                minX = Math.Min(minX, a.x);
                minY = Math.Min(minY, a.y);
                maxX = Math.Max(maxX, a.x);
                maxY = Math.Max(maxY, a.y);
            }
            // Leaves a zero box instead of the float extremes when no atoms were produced.
            if (atoms.Count == 0) { minX = minY = maxX = maxY = 0f; }

            return new GrapheneLattice(atoms, bondList, minX, minY, maxX, maxY);
        }

        /// <summary>设置页小预览：自适应缩放绘制球棒拓扑。</summary>
        internal static void DrawPreview(Graphics g, RectangleF bounds, GrapheneOptions opt)
        {
            if (g == null || opt == null) return;
            // Writes the clamped values back into the caller's options object.
            opt.Normalize();
            var lattice = Build(opt.HexColumns, opt.HexRows, opt.HexEdgeLengthPt);
            if (lattice.Atoms.Count == 0) return;

            g.SmoothingMode = SmoothingMode.AntiAlias;

            // The margin, in world points, keeps the outer spheres and the round bond caps inside
            // the drawn area.
            float margin = Math.Max(opt.AtomRadiusPt, opt.BondWidthPt) + 4f;
            float worldW = Math.Max(1f, lattice.Width  + margin * 2f);
            float worldH = Math.Max(1f, lattice.Height + margin * 2f);
            // One scale for both axes keeps hexagons regular, and the slack axis is centred.
            // Example: bounds 200×100 and world 400×100 give scale min(0.5, 1) = 0.5, drawing
            // 200×50 with oy = bounds.Y + 25.
            float scale  = Math.Min(bounds.Width / worldW, bounds.Height / worldH);
            float drawW  = worldW * scale;
            float drawH  = worldH * scale;
            float ox     = bounds.X + (bounds.Width  - drawW) * 0.5f;
            float oy     = bounds.Y + (bounds.Height - drawH) * 0.5f;

            // Shifts so the box's minimum corner lands one margin in, then scales and offsets into
            // bounds.
            float MapX(float x) => ox + (x - lattice.MinX + margin) * scale;
            float MapY(float y) => oy + (y - lattice.MinY + margin) * scale;

            // These colors are used when the hex strings do not parse.
            Color rod = ToDrawingColor(opt.RodColorHex, Color.FromArgb(124, 132, 141));
            Color sph = ToDrawingColor(opt.SphereColorHex, Color.FromArgb(109, 143, 201));

            // Pen width is half the scaled bond width and at least one pixel; round caps close the
            // gaps where bonds meet at an atom.
            using (var pen = new Pen(rod, Math.Max(1f, opt.BondWidthPt * scale * 0.5f))
            {
                StartCap = LineCap.Round,
                EndCap   = LineCap.Round
            })
            using (var brush = new SolidBrush(sph))
            {
                // Radius stays at least 1.5 px so atoms remain visible at small scales.
                float rPx = Math.Max(1.5f, opt.AtomRadiusPt * scale);
                // Bonds are drawn before atoms so the spheres cover the rod ends.
                foreach (var (ai, bi) in lattice.Bonds)
                {
                    var pa = lattice.Atoms[ai];
                    var pb = lattice.Atoms[bi];
                    g.DrawLine(pen, MapX(pa.x), MapY(pa.y), MapX(pb.x), MapY(pb.y));
                }
                foreach (var p in lattice.Atoms)
                {
                    float cx = MapX(p.x), cy = MapY(p.y);
                    g.FillEllipse(brush, cx - rPx, cy - rPx, rPx * 2f, rPx * 2f);
                }
            }
        }

        /// <summary>
        /// Vertices start at angle 0 and step by 60°, giving a hexagon with a vertex pointing along
        /// +x; GDI y grows downward, so increasing angles run clockwise on screen.
        /// </summary>
        private static void AddHexCell(
            float cx, float cy, float edge,
            Dictionary<long, int> atomMap,
            List<(float x, float y)> atoms,
            HashSet<long> bondSet)
        {
            var ring = new int[6];
            for (int i = 0; i < 6; i++)
            {
                double t = (double)i * Math.PI / 3.0;
                float x = cx + edge * (float)Math.Cos(t);
                float y = cy + edge * (float)Math.Sin(t);
                ring[i] = GetOrAddAtom(x, y, atomMap, atoms);
            }

            // Consecutive ring vertices, with 5 wrapping back to 0, form the six edges. An edge
            // shared with a neighbour gives the same key and is kept once.
            for (int i = 0; i < 6; i++)
            {
                int ai = ring[i];
                int bi = ring[(i + 1) % 6];
                bondSet.Add(PackBondKey(ai, bi));
            }
        }

        private static int GetOrAddAtom(
            float x, float y,
            Dictionary<long, int> atomMap,
            List<(float x, float y)> atoms)
        {
            // Rounding from cos and sin makes shared vertices differ slightly, and snapping both
            // coordinates to 0.001 pt makes them hit the same key.
            long key = QuantizeKey(x, y);
            if (atomMap.TryGetValue(key, out int idx)) return idx;
            // New atoms get the next list index, which is the number the bonds refer to.
            idx = atoms.Count;
            atoms.Add((x, y));
            atomMap[key] = idx;
            return idx;
        }

        /// <summary>按 0.001 pt 量化，避免浮点重复顶点。</summary>
        private static long QuantizeKey(float x, float y)
        {
            // Example: x = 25.0004 gives qx = round(25000.4) = 25000.
            long qx = (long)Math.Round(x * 1000d);
            long qy = (long)Math.Round(y * 1000d);
            return (qx << 32) ^ qy;
        }

        private static long PackBondKey(int a, int b)
        {
            // Ordering the pair makes (a, b) and (b, a) pack to the same key; casting b to uint
            // stops its sign bit from spreading over a in the high half.
            if (a > b) { int t = a; a = b; b = t; }
            return ((long)a << 32) | (uint)b;
        }

        private static Color ToDrawingColor(string hex, Color fallback)
        {
            // ParseHex works with WPF colors, so the GDI fallback is converted into one and the
            // result is converted back; alpha is dropped, giving an opaque color.
            var mc = ElementPalette.ParseHex(hex, System.Windows.Media.Color.FromRgb(
                fallback.R, fallback.G, fallback.B));
            return Color.FromArgb(mc.R, mc.G, mc.B);
        }
    }
}
