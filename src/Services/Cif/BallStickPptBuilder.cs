/*
 * Draws a crystal structure into a PowerPoint slide as a flat ball-and-stick picture and returns
 * it as one grouped shape. Insert resolves element styles, picks a view basis, projects every kept
 * atom to 2D and scales the projected bounding box so its longer side fits the requested width. It
 * does not add shapes while it measures. Instead it queues a DrawablePart closure for each bond
 * rod and each atom, sorts the queue by depth and layer, and then runs the closures in that order,
 * so shapes created later sit above earlier ones in the slide's stacking order. A shape that fails
 * to create comes back null and is dropped, and GroupShapes joins whatever remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Cif
{
    internal static class BallStickPptBuilder
    {
        /// <summary>
        /// Office enumeration values kept as plain ints, because fills and shapes are set through
        /// dynamic calls.
        /// </summary>
        private const int MsoShapeOval = 9;
        private const int MsoTriStateFalse = 0;
        private const int MsoTriStateTrue = -1;

        /// <summary>
        /// Throws InvalidOperationException for a null slide, for an empty structure, for more than
        /// 400 atoms, or when no shape could be made. Returns a group, or a single shape if only
        /// one was created or grouping failed. A zero look vector or faceOnPlanarScene replaces
        /// both the look and up directions with a chosen face-on view.
        /// </summary>
        internal static Microsoft.Office.Interop.PowerPoint.Shape Insert(
            Slide slide,
            CrystalStructure structure,
            CifRenderOptions options,
            Vector3D lookDirection,
            Vector3D upDirection,
            float widthCm = 12f,
            bool faceOnPlanarScene = false)
        {
            if (slide == null)
                throw new InvalidOperationException("未找到幻灯片。");
            if (structure == null || structure.Atoms.Count == 0)
                throw new InvalidOperationException("结构为空。");

            options = options ?? new CifRenderOptions();
            CrystalSceneBuilder.EnsureElementStyles(structure, options);
            // ToDictionary throws ArgumentException if two styles normalize to the same element
            // key; lookups ignore case.
            Dictionary<string, ElementRenderStyle> styleByElement =
                options.ElementStyles.ToDictionary(
                    s => ElementPalette.Normalize(s.Element),
                    s => s,
                    StringComparer.OrdinalIgnoreCase);

            // Above 180 atoms, hydrogens are dropped from the drawing together with every bond
            // that touches them; above 400 atoms the call refuses.
            bool large = structure.Atoms.Count > 180;
            if (structure.Atoms.Count > 400)
                throw new InvalidOperationException($"原子数过多（{structure.Atoms.Count}），请缩小晶胞扩展或改用 PNG 导出。");

            Point3D center = structure.GetCenter();
            if (faceOnPlanarScene || lookDirection.LengthSquared < 1e-8)
            {
                lookDirection = ChooseFaceOnLook(structure, center);
                upDirection = new Vector3D(0, 1, 0);
            }

            ViewBasis basis = BuildViewBasis(lookDirection, upDirection);

            HashSet<int> excludedAtoms = new HashSet<int>();
            if (large)
            {
                for (int i = 0; i < structure.Atoms.Count; i++)
                {
                    if (IsHydrogen(structure.Atoms[i].Element))
                        excludedAtoms.Add(i);
                }
            }

            // Entries for excluded atoms stay at their defaults (radius 0), so every later loop
            // must skip them through excludedAtoms.
            var radiusByAtom = new double[structure.Atoms.Count];
            var projByAtom = new ProjPoint[structure.Atoms.Count];
            for (int i = 0; i < structure.Atoms.Count; i++)
            {
                if (excludedAtoms.Contains(i))
                    continue;
                var atom = structure.Atoms[i];
                var style = styleByElement[atom.Element];
                double r = CrystalSceneBuilder.ComputeAtomRadius(
                    atom.Element,
                    options.AtomRadiusScale,
                    style.RadiusScale);
                radiusByAtom[i] = r;
                projByAtom[i] = Project(center, atom.Cartesian, basis);
            }

            // The bounding box is in view-plane units and includes each atom's radius, so spheres
            // at the edge are not clipped by the scaling.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;

            for (int i = 0; i < projByAtom.Length; i++)
            {
                if (excludedAtoms.Contains(i))
                    continue;
                var p = projByAtom[i];
                double r = radiusByAtom[i];
                minX = Math.Min(minX, p.X - r);
                maxX = Math.Max(maxX, p.X + r);
                minY = Math.Min(minY, p.Y - r);
                maxY = Math.Max(maxY, p.Y + r);
            }

            foreach (var bond in structure.Bonds)
            {
                if (excludedAtoms.Contains(bond.AtomA) || excludedAtoms.Contains(bond.AtomB))
                    continue;
                var pa = projByAtom[bond.AtomA];
                var pb = projByAtom[bond.AtomB];
                minX = Math.Min(minX, Math.Min(pa.X, pb.X));
                maxX = Math.Max(maxX, Math.Max(pa.X, pb.X));
                minY = Math.Min(minY, Math.Min(pa.Y, pb.Y));
                maxY = Math.Max(maxY, Math.Max(pa.Y, pb.Y));
            }

            // The 0.5 floor keeps the divisor positive for a single atom or a collinear view.
            // Example: a 10 by 4 box divides the point width of widthCm by 10, so the wider side
            // spans exactly widthCm.
            double structureW = Math.Max(0.5, maxX - minX);
            double structureH = Math.Max(0.5, maxY - minY);
            float scale = (float)ImageArrangeService.CmToPoints(widthCm) / (float)Math.Max(structureW, structureH);

            // The box centre is mapped onto the slide centre by ToSlide.
            double midX = (minX + maxX) * 0.5;
            double midY = (minY + maxY) * 0.5;

            float slideW;
            float slideH;
            // If the master's size cannot be read, a 960 by 540 point slide is assumed.
            try
            {
                slideW = (float)slide.Master.Width;
                slideH = (float)slide.Master.Height;
            }
            catch
            {
                slideW = 960f;
                slideH = 540f;
            }

            float slideCx = slideW * 0.5f;
            float slideCy = slideH * 0.5f;

            // Atoms are added through a dynamic slide reference, while bond rods are handed the
            // typed Slide.
            dynamic dynSlide = slide;
            var parts = new List<DrawablePart>();

            foreach (var bond in structure.Bonds)
            {
                if (excludedAtoms.Contains(bond.AtomA) || excludedAtoms.Contains(bond.AtomB))
                    continue;

                var atomA = structure.Atoms[bond.AtomA];
                var atomB = structure.Atoms[bond.AtomB];
                var styleA = styleByElement[atomA.Element];
                var styleB = styleByElement[atomB.Element];

                // Uses the precomputed radius and recomputes it only when the stored entry is not
                // positive.
                double rA = radiusByAtom[bond.AtomA] > 0
                    ? radiusByAtom[bond.AtomA]
                    : CrystalSceneBuilder.ComputeAtomRadius(atomA.Element, options.AtomRadiusScale, styleA.RadiusScale);
                double rB = radiusByAtom[bond.AtomB] > 0
                    ? radiusByAtom[bond.AtomB]
                    : CrystalSceneBuilder.ComputeAtomRadius(atomB.Element, options.AtomRadiusScale, styleB.RadiusScale);

                // The bond radius is derived from the mean radius of its two atoms.
                double bondRadius = CrystalSceneBuilder.ComputeBondRadius(
                    options.BondRadiusScale,
                    options.AtomRadiusScale,
                    (rA + rB) * 0.5);

                AppendBondParts(parts, slide, center, atomA.Cartesian, atomB.Cartesian,
                    basis, bond.DisplayOrder, bondRadius,
                    midX, midY, scale, slideCx, slideCy, options, faceOnPlanarScene);
            }

            for (int i = 0; i < structure.Atoms.Count; i++)
            {
                if (excludedAtoms.Contains(i))
                    continue;

                var atom = structure.Atoms[i];
                var color = ElementPalette.ParseHex(styleByElement[atom.Element].ColorHex,
                    ElementPalette.GetDefaultColor(atom.Element));
                var pt = ToSlide(projByAtom[i], midX, midY, scale, slideCx, slideCy);
                float diam = (float)(radiusByAtom[i] * 2 * scale);
                if (diam < 2f)
                    diam = 2f;

                double depth = projByAtom[i].Depth;
                // Values are copied into locals so that each deferred closure keeps this atom's
                // own point, size and colour.
                SlidePoint capturedPt = pt;
                float capturedDiam = diam;
                Color capturedColor = color;
                bool planar = faceOnPlanarScene;
                // Layer 1 places an atom after any bond rod of equal depth, so the ball covers the
                // rod end.
                parts.Add(new DrawablePart(depth, 1, () => TryAddAtom(
                        dynSlide,
                        capturedPt,
                        capturedDiam,
                        capturedColor,
                        options,
                        planar)));
            }

            // Sorts ascending by depth along the look vector, with layer breaking ties; List.Sort
            // is not stable, so parts equal in both keys may come out in any order.
            parts.Sort((a, b) =>
            {
                int c = a.Depth.CompareTo(b.Depth);
                return c != 0 ? c : a.Layer.CompareTo(b.Layer);
            });

            var shapes = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            foreach (var part in parts)
            {
                // Shapes are created only here, in sorted order, which fixes their stacking.
                Microsoft.Office.Interop.PowerPoint.Shape shape = part.Create.Invoke();
                if (shape != null)
                    shapes.Add(shape);
            }

            if (shapes.Count == 0)
                throw new InvalidOperationException("未能创建球棍形状。");

            return GroupShapes(slide, shapes);
        }

        /// <summary>
        /// Queues one rod for a single bond and two or three parallel rods for higher orders,
        /// offset sideways in 3D and then projected. Orders are clamped to 1..3, so 0 or negative
        /// draws one rod and 5 draws three.
        /// </summary>
        private static void AppendBondParts(
            List<DrawablePart> parts,
            Slide slide,
            Point3D center,
            Point3D cartA,
            Point3D cartB,
            ViewBasis basis,
            int displayOrder,
            double bondRadiusAngstrom,
            double midX,
            double midY,
            float scale,
            float slideCx,
            float slideCy,
            CifRenderOptions options,
            bool faceOnPlanarScene)
        {
            int order = Math.Max(1, Math.Min(displayOrder, 3));
            Vector3D bond = cartB - cartA;
            // Bonds whose endpoints coincide give no direction and are skipped.
            if (bond.LengthSquared < 1e-12)
                return;
            bond.Normalize();

            // Thickness is the bond diameter in points, never below 1.2. For multiple bonds every
            // rod uses 82% of it, never below 1.
            float rodThickness = Math.Max(1.2f, (float)(bondRadiusAngstrom * 2 * scale));
            float secondaryThickness = order == 1
                ? rodThickness
                : Math.Max(1f, rodThickness * 0.82f);

            // Example: bondRadius 0.1 gives spacing 0.24, so a double bond uses offsets ±0.12 and
            // a triple bond uses -0.24, 0 and 0.24.
            double minSpacingAngstrom = bondRadiusAngstrom * 2.4;
            double[] offsets;
            if (order == 1)
                offsets = new[] { 0.0 };
            else if (order == 2)
                offsets = new[] { -minSpacingAngstrom * 0.5, minSpacingAngstrom * 0.5 };
            else
                offsets = new[] { -minSpacingAngstrom, 0.0, minSpacingAngstrom };

            Vector3D perp;
            if (order > 1)
            {
                // Crossing with the look vector gives a sideways direction lying in the screen
                // plane, so the parallel rods separate visibly. If the bond runs along the look
                // direction, fixed axes serve instead, with Right as the last resort.
                perp = Vector3D.CrossProduct(bond, basis.Look);
                if (perp.LengthSquared < 1e-10)
                {
                    Vector3D alt = Math.Abs(bond.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(0, 1, 0);
                    perp = Vector3D.CrossProduct(bond, alt);
                }
                if (perp.LengthSquared < 1e-10)
                    perp = Vector3D.CrossProduct(bond, basis.Right);
                perp.Normalize();
            }
            else
            {
                perp = new Vector3D(0, 0, 0);
            }

            foreach (double spacing in offsets)
            {
                Vector3D shift = new Vector3D(perp.X * spacing, perp.Y * spacing, perp.Z * spacing);
                Point3D pa = new Point3D(cartA.X + shift.X, cartA.Y + shift.Y, cartA.Z + shift.Z);
                Point3D pb = new Point3D(cartB.X + shift.X, cartB.Y + shift.Y, cartB.Z + shift.Z);

                var projA = Project(center, pa, basis);
                var projB = Project(center, pb, basis);
                var slideA = ToSlide(projA, midX, midY, scale, slideCx, slideCy);
                var slideB = ToSlide(projB, midX, midY, scale, slideCx, slideCy);
                // A rod sorts by the depth of its midpoint.
                double depth = 0.5 * (projA.Depth + projB.Depth);

                SlidePoint capA = slideA;
                SlidePoint capB = slideB;
                float capT = secondaryThickness;
                bool planar = faceOnPlanarScene;
                parts.Add(new DrawablePart(depth, 0, () => TryAddBondRod(slide, capA, capB, capT, options, planar)));
            }
        }

        /// <summary>
        /// Builds an orthonormal right/up/look frame. A zero look becomes a fixed oblique direction
        /// and a zero up becomes +Y. If up is parallel to look, a substitute up is chosen so the
        /// cross product is not zero. Screen up is then recomputed from look and right so that all
        /// three axes are perpendicular.
        /// </summary>
        private static ViewBasis BuildViewBasis(Vector3D lookDirection, Vector3D upDirection)
        {
            Vector3D look = lookDirection;
            if (look.LengthSquared < 1e-8)
                look = new Vector3D(1, 0.55, 0.85);
            look.Normalize();

            Vector3D up = upDirection;
            if (up.LengthSquared < 1e-8)
                up = new Vector3D(0, 1, 0);
            up.Normalize();

            Vector3D right = Vector3D.CrossProduct(up, look);
            if (right.LengthSquared < 1e-8)
            {
                up = Math.Abs(look.Z) > 0.9 ? new Vector3D(0, 1, 0) : new Vector3D(0, 0, 1);
                right = Vector3D.CrossProduct(up, look);
            }
            right.Normalize();

            Vector3D screenUp = Vector3D.CrossProduct(look, right);
            screenUp.Normalize();

            return new ViewBasis(right, screenUp, look);
        }

        /// <summary>
        /// Tries seven fixed directions with up +Y and returns the normalized one whose projected
        /// atom-centre bounding box has the largest area. Ties keep the earlier candidate. With
        /// fewer than two atoms the default direction is returned unnormalized; BuildViewBasis
        /// normalizes it later.
        /// </summary>
        internal static Vector3D ChooseFaceOnLook(CrystalStructure structure, Point3D center)
        {
            if (structure?.Atoms == null || structure.Atoms.Count < 2)
                return new Vector3D(0.35, 0.45, 1);

            Vector3D best = new Vector3D(0.35, 0.45, 1);
            double bestScore = -1;
            Vector3D[] candidates =
            {
                new Vector3D(0, 0, 1),
                new Vector3D(0.25, 0.2, 1),
                new Vector3D(0.4, 0.35, 1),
                new Vector3D(0.55, 0.2, 0.8),
                new Vector3D(0.2, 0.55, 0.8),
                new Vector3D(1, 0.4, 0.6),
                new Vector3D(0.6, 1, 0.4)
            };

            foreach (var candidate in candidates)
            {
                Vector3D look = candidate;
                if (look.LengthSquared < 1e-8)
                    continue;
                look.Normalize();

                var basis = BuildViewBasis(look, new Vector3D(0, 1, 0));
                double minX = double.PositiveInfinity;
                double minY = double.PositiveInfinity;
                double maxX = double.NegativeInfinity;
                double maxY = double.NegativeInfinity;

                foreach (var atom in structure.Atoms)
                {
                    var p = Project(center, atom.Cartesian, basis);
                    minX = Math.Min(minX, p.X);
                    maxX = Math.Max(maxX, p.X);
                    minY = Math.Min(minY, p.Y);
                    maxY = Math.Max(maxY, p.Y);
                }

                // Each side is floored at 0.01 so a flat projection still scores above the initial
                // -1.
                double area = Math.Max(0.01, maxX - minX) * Math.Max(0.01, maxY - minY);
                if (area > bestScore)
                {
                    bestScore = area;
                    best = look;
                }
            }

            return best;
        }

        /// <summary>
        /// Works in coordinates relative to the structure centre. X is along right, Y is along up
        /// negated because slide Y grows downward, and Depth is along look.
        /// </summary>
        private static ProjPoint Project(Point3D center, Point3D cartesian, ViewBasis basis)
        {
            double dx = cartesian.X - center.X;
            double dy = cartesian.Y - center.Y;
            double dz = cartesian.Z - center.Z;
            double sx = dx * basis.Right.X + dy * basis.Right.Y + dz * basis.Right.Z;
            double sy = -(dx * basis.Up.X + dy * basis.Up.Y + dz * basis.Up.Z);
            double z = dx * basis.Look.X + dy * basis.Look.Y + dz * basis.Look.Z;
            return new ProjPoint(sx, sy, z);
        }

        /// <summary>
        /// Example: a point 2 units right of the box centre with a scale of 30 lands 60 points
        /// right of the slide centre.
        /// </summary>
        private static SlidePoint ToSlide(ProjPoint p, double midX, double midY, float scale,
            float slideCx, float slideCy)
        {
            float x = slideCx + (float)((p.X - midX) * scale);
            float y = slideCy + (float)((p.Y - midY) * scale);
            return new SlidePoint(x, y);
        }

        /// <summary>
        /// Builds a circle by converting the centre point to a top-left corner, fills it, applies
        /// sphere shading and tags it as an atom. Any COM failure yields null so that one bad atom
        /// does not stop the rest.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryAddAtom(
            dynamic dynSlide,
            SlidePoint center,
            float diameter,
            Color color,
            CifRenderOptions options,
            bool faceOnPlanarScene)
        {
            try
            {
                float left = center.X - diameter * 0.5f;
                float top = center.Y - diameter * 0.5f;
                Microsoft.Office.Interop.PowerPoint.Shape shape = (Microsoft.Office.Interop.PowerPoint.Shape)dynSlide.Shapes.AddShape(
                    MsoShapeOval, left, top, diameter, diameter);
                ApplyAtomFill(shape, color);
                // The final argument is the inverse of the planar flag.
                ShapeThreeDFormatHelper.ApplySphere(
                    shape,
                    options.LightAzimuthDeg,
                    options.LightElevationDeg,
                    options.AmbientLight,
                    !faceOnPlanarScene);
                BallStickPptTags.SetTag(shape, "EVNERIA_BS_ROLE", "atom");
                return shape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Rods shorter than 0.75 points return null; for example, a bond seen end-on along the
        /// look direction projects to almost a dot.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape TryAddBondRod(
            Slide slide,
            SlidePoint a,
            SlidePoint b,
            float thickness,
            CifRenderOptions options,
            bool faceOnPlanarScene)
        {
            try
            {
                float dx = b.X - a.X;
                float dy = b.Y - a.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 0.75)
                    return null;

                int gray = ToOleRgb(Color.FromRgb(140, 140, 140));
                // Rod ambient light is 85% of the atom setting but at least 0.28. Example: 0.5
                // gives 0.425 and 0.2 gives 0.28.
                double ambient = Math.Max(0.28, options.AmbientLight * 0.85);
                var rod = ShapeThreeDFormatHelper.InsertRod(
                    slide, a.X, a.Y, b.X, b.Y,
                    thickness,
                    gray,
                    options.LightAzimuthDeg,
                    options.LightElevationDeg,
                    ambient,
                    faceOnPlanarScene);
                if (rod == null)
                    return null;
                BallStickPptTags.SetTag(rod, "EVNERIA_BS_ROLE", "bond");
                return rod;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets a solid fill and hides the outline. Errors are swallowed, so the atom keeps its
        /// default look instead of being lost.
        /// </summary>
        private static void ApplyAtomFill(Microsoft.Office.Interop.PowerPoint.Shape shape, Color color)
        {
            try
            {
                dynamic dyn = shape;
                int colorRef = ToOleRgb(color);
                dyn.Fill.Visible = MsoTriStateTrue;
                dyn.Fill.Solid();
                dyn.Fill.ForeColor.RGB = colorRef;
                dyn.Line.Visible = MsoTriStateFalse;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Groups the shapes by name through a ShapeRange, and the result is tagged as the
        /// ball-and-stick object. If grouping throws, only the first shape is tagged and returned,
        /// and the other shapes remain on the slide ungrouped.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape GroupShapes(
            Slide slide,
            List<Microsoft.Office.Interop.PowerPoint.Shape> shapes)
        {
            if (shapes.Count == 1)
            {
                BallStickPptTags.SetTag(shapes[0], "EVNERIA_BALLSTICK", "1");
                return shapes[0];
            }

            try
            {
                // Range takes a variant array, so the names are boxed into an object array.
                object[] names = new object[shapes.Count];
                for (int i = 0; i < shapes.Count; i++)
                    names[i] = shapes[i].Name;

                Microsoft.Office.Interop.PowerPoint.Shape group = slide.Shapes.Range(names).Group();
                BallStickPptTags.SetTag(group, "EVNERIA_BALLSTICK", "1");
                return group;
            }
            catch
            {
                BallStickPptTags.SetTag(shapes[0], "EVNERIA_BALLSTICK", "1");
                return shapes[0];
            }
        }

        /// <summary>
        /// Packs colours as Office RGB values with red in the low byte. Example: (140,140,140)
        /// becomes 140 + 140·256 + 140·65536 = 9211020.
        /// </summary>
        private static int ToOleRgb(Color color)
        {
            return color.R | (color.G << 8) | (color.B << 16);
        }

        /// <summary>
        /// Matches only the symbol "H", in either case.
        /// </summary>
        private static bool IsHydrogen(string el)
        {
            return string.Equals(el, "H", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A deferred shape with its sort keys: Depth orders parts first, and Layer (0 rod, 1 atom)
        /// breaks ties.
        /// </summary>
        private sealed class DrawablePart
        {
            internal DrawablePart(double depth, int layer, Func<Microsoft.Office.Interop.PowerPoint.Shape> create)
            {
                Depth = depth;
                Layer = layer;
                Create = create;
            }

            internal double Depth { get; }
            internal int Layer { get; }
            internal Func<Microsoft.Office.Interop.PowerPoint.Shape> Create { get; }
        }

        /// <summary>
        /// A position in slide points.
        /// </summary>
        private readonly struct SlidePoint
        {
            internal SlidePoint(float x, float y)
            {
                X = x;
                Y = y;
            }

            internal float X { get; }
            internal float Y { get; }
        }

        /// <summary>
        /// A projected point: X and Y in view-plane units with Y pointing down, and Depth measured
        /// along the look vector.
        /// </summary>
        private readonly struct ProjPoint
        {
            internal ProjPoint(double x, double y, double depth)
            {
                X = x;
                Y = y;
                Depth = depth;
            }

            internal double X { get; }
            internal double Y { get; }
            internal double Depth { get; }
        }

        /// <summary>
        /// An orthonormal view frame produced by BuildViewBasis and read by Project.
        /// </summary>
        private readonly struct ViewBasis
        {
            internal ViewBasis(Vector3D right, Vector3D up, Vector3D look)
            {
                Right = right;
                Up = up;
                Look = look;
            }

            internal Vector3D Right { get; }
            internal Vector3D Up { get; }
            internal Vector3D Look { get; }
        }
    }
}
