/*
 * Finds which atom or bond lies under a point in the 3D viewport. Pick turns the screen point into
 * a world-space ray from the perspective camera, rebuilds each visible atom sphere and trimmed
 * bond cylinder with CrystalSceneBuilder's radius and trimming helpers, and keeps the hit with the
 * smallest ray distance. Atom positions are taken relative to structure.GetCenter(), so the camera
 * is expected to look at that centred frame. Hidden atoms and bonds listed in the options are
 * skipped, and on structures with more than 180 atoms hydrogen atoms and any bond touching one are
 * skipped too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;

namespace EVNERIA.Services.Cif
{
    /// <summary>
    /// 射线拾取坐标计算：原子球 / 键圆柱（与 CrystalSceneBuilder 几何一致）。
    /// </summary>
    internal static class CifScenePicker
    {
        internal enum PickKind
        {
            None,

            Atom,

            Bond,
        }

        /// <summary>
        /// Index points into structure.Atoms for Atom and into structure.Bonds for Bond; it stays
        /// -1 with Kind None when nothing is hit.
        /// </summary>
        internal struct PickResult
        {
            internal PickKind Kind;

            internal int Index;
        }

        /// <summary>
        /// 在视口坐标上拾取最近的原子/键。
        /// </summary>
        internal static PickResult Pick(
            CrystalStructure structure,
            CifRenderOptions options,
            PerspectiveCamera camera,
            Point screenPoint,
            double viewportWidth,
            double viewportHeight)
        {
            var result = new PickResult
            {
                Kind = PickKind.None,
                Index = -1,
            };
            // An empty structure, missing camera or a viewport under one pixel on either side
            // returns the None result without casting a ray.
            if (structure == null || structure.Atoms.Count == 0 || camera == null || viewportWidth < 1 || viewportHeight < 1)
            {
                return result;
            }

            // Sanitize edits a non-null options object in place, so the caller's instance may be
            // changed by picking.
            options = CifRenderOptionsSanitizer.Sanitize(options ?? new CifRenderOptions());
            var hiddenAtoms = BuildHiddenAtomSet(options);
            var hiddenBonds = BuildHiddenBondSet(options);
            var styles = BuildStyleLookup(structure, options);
            var center = structure.GetCenter();
            // Above 180 atoms hydrogens are left out of picking altogether, both as spheres and as
            // bond ends.
            bool hideH = structure.Atoms.Count > 180;

            Ray3D ray = CreateRay(camera, screenPoint, viewportWidth, viewportHeight);
            // Ray directions are unit length, so the t values returned by the intersection tests
            // are world distances from the camera and can be compared across atoms and bonds.
            double best = double.MaxValue;

            // 先扫描键，再扫描原子，取最近命中（同距离时键优先，便于点中棍）。
            for (int b = 0; b < structure.Bonds.Count; b++)
            {
                if (hiddenBonds.Contains(b))
                {
                    continue;
                }

                CrystalBond bond = structure.Bonds[b];
                if (ShouldSkipBond(structure, bond, hideH, hiddenAtoms))
                {
                    continue;
                }

                CrystalAtom atomA = structure.Atoms[bond.AtomA];
                CrystalAtom atomB = structure.Atoms[bond.AtomB];
                ElementRenderStyle styleA = styles[atomA.Element];
                ElementRenderStyle styleB = styles[atomB.Element];
                double radiusA = CrystalSceneBuilder.ComputeAtomRadius(
                    atomA.Element,
                    options.AtomRadiusScale,
                    styleA.RadiusScale * GetAtomRadiusScale(bond.AtomA, options));
                double radiusB = CrystalSceneBuilder.ComputeAtomRadius(
                    atomB.Element,
                    options.AtomRadiusScale,
                    styleB.RadiusScale * GetAtomRadiusScale(bond.AtomB, options));
                // Bond thickness comes from the mean of the two end atoms' radii, so per-atom
                // radius overrides also change the bond's pick cylinder.
                double bondRadius = CrystalSceneBuilder.ComputeBondRadius(options.BondRadiusScale, options.AtomRadiusScale, (radiusA + radiusB) * 0.5);
                Point3D local0 = OffsetFromCenter(atomA.Cartesian, center);
                Point3D local1 = OffsetFromCenter(atomB.Cartesian, center);
                // The cylinder is tested between the trimmed endpoints returned here; a bond for
                // which trimming fails cannot be picked.
                if (!CrystalSceneBuilder.TryTrimBondEndpoints(local0, local1, radiusA, radiusB, out Point3D p0, out Point3D p1))
                {
                    continue;
                }

                // The radius is enlarged by 25 percent so thin sticks are easier to hit: a radius
                // of 0.1 is tested as 0.125.
                if (TryRayCylinder(ray, p0, p1, bondRadius * 1.25, out double dist) && dist < best)
                {
                    best = dist;
                    result.Kind = PickKind.Bond;
                    result.Index = b;
                }
            }

            for (int a = 0; a < structure.Atoms.Count; a++)
            {
                if (hiddenAtoms.Contains(a))
                {
                    continue;
                }

                CrystalAtom atom = structure.Atoms[a];
                if (hideH && IsHydrogen(atom.Element))
                {
                    continue;
                }

                ElementRenderStyle style = styles[atom.Element];
                double radius = CrystalSceneBuilder.ComputeAtomRadius(
                    atom.Element,
                    options.AtomRadiusScale,
                    style.RadiusScale * GetAtomRadiusScale(a, options));
                Point3D local = OffsetFromCenter(atom.Cartesian, center);
                // Spheres are enlarged by 8 percent, so an atom of radius 0.5 is tested at 0.54.
                if (TryRaySphere(ray, local, radius * 1.08, out double dist) && dist < best)
                {
                    best = dist;
                    result.Kind = PickKind.Atom;
                    result.Index = a;
                }
            }

            return result;
        }

        /// <summary>
        /// SyncElementStyles runs first, then the lookup is built from options.ElementStyles with
        /// normalized, case-insensitive keys; ToDictionary throws if two styles normalize to the
        /// same element.
        /// </summary>
        private static Dictionary<string, ElementRenderStyle> BuildStyleLookup(CrystalStructure structure, CifRenderOptions options)
        {
            CrystalSceneBuilder.SyncElementStyles(structure, options);
            return options.ElementStyles.ToDictionary(
                style => ElementPalette.Normalize(style.Element),
                style => style,
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null index list gives an empty set, so nothing is hidden.
        /// </summary>
        private static HashSet<int> BuildHiddenAtomSet(CifRenderOptions options)
        {
            return new HashSet<int>(options.HiddenAtomIndices ?? new List<int>());
        }

        private static HashSet<int> BuildHiddenBondSet(CifRenderOptions options)
        {
            return new HashSet<int>(options.HiddenBondIndices ?? new List<int>());
        }

        /// <summary>
        /// Per-atom multiplier: only a positive override RadiusScale counts, anything else yields
        /// 1.0 so the element style scale is used as is.
        /// </summary>
        private static double GetAtomRadiusScale(int atomIndex, CifRenderOptions options)
        {
            if (options.AtomOverrides != null
                && options.AtomOverrides.TryGetValue(atomIndex, out AtomInstanceOverride ov)
                && ov.RadiusScale > 0)
            {
                return ov.RadiusScale;
            }

            return 1.0;
        }

        /// <summary>
        /// A bond is skipped when either end atom is hidden or, in hydrogen-hiding mode, when
        /// either end is H (case-insensitive).
        /// </summary>
        private static bool ShouldSkipBond(
            CrystalStructure structure,
            CrystalBond bond,
            bool hideHydrogen,
            HashSet<int> hiddenAtoms)
        {
            if (hiddenAtoms.Contains(bond.AtomA) || hiddenAtoms.Contains(bond.AtomB))
            {
                return true;
            }

            if (!hideHydrogen)
            {
                return false;
            }

            string elA = structure.Atoms[bond.AtomA].Element;
            string elB = structure.Atoms[bond.AtomB].Element;
            return IsHydrogen(elA) || IsHydrogen(elB);
        }

        private static bool IsHydrogen(string el)
        {
            return string.Equals(el, "H", StringComparison.OrdinalIgnoreCase);
        }

        private static Point3D OffsetFromCenter(Point3D point, Point3D center)
        {
            return new Point3D(point.X - center.X, point.Y - center.Y, point.Z - center.Z);
        }

        /// <summary>
        /// Maps the point to normalized coordinates where the left and right edges give nx -1 and 1
        /// and the top and bottom edges give ny 1 and -1; the centre of an 800×600 viewport gives
        /// (0,0) and a ray straight along LookDirection.
        /// </summary>
        private static Ray3D CreateRay(PerspectiveCamera camera, Point screen, double width, double height)
        {
            double nx = 2.0 * screen.X / width - 1.0;
            double ny = 1.0 - 2.0 * screen.Y / height;

            Vector3D look = camera.LookDirection;
            look.Normalize();
            Vector3D up = camera.UpDirection;
            up.Normalize();
            // Right and up are rebuilt from the look vector so the basis is orthonormal even when
            // UpDirection is not perpendicular to LookDirection.
            Vector3D right = Vector3D.CrossProduct(look, up);
            right.Normalize();
            up = Vector3D.CrossProduct(right, look);
            up.Normalize();

            // FieldOfView is horizontal in WPF, so tanHalf scales the horizontal axis and is
            // divided by aspect for the vertical one.
            double tanHalf = Math.Tan(camera.FieldOfView * Math.PI / 180.0 * 0.5);
            double aspect = width / height;
            // With a 90° field of view tanHalf is 1, so a point on the right edge at mid-height
            // gives look + right before normalizing.
            Vector3D dir = look + right * (nx * tanHalf) + up * (ny * tanHalf / aspect);
            dir.Normalize();

            return new Ray3D(camera.Position, dir);
        }

        /// <summary>
        /// Solves |origin + t·dir − center|² = r² and reports the nearer root ahead of the origin;
        /// when the origin is inside the sphere t0 is negative and the far root t1 is used. Roots
        /// at or below 1e-4 count as behind the origin.
        /// </summary>
        private static bool TryRaySphere(Ray3D ray, Point3D center, double radius, out double distance)
        {
            distance = 0;
            Vector3D oc = ray.Origin - center;
            double a = Vector3D.DotProduct(ray.Direction, ray.Direction);
            double b = 2.0 * Vector3D.DotProduct(oc, ray.Direction);
            double c = Vector3D.DotProduct(oc, oc) - radius * radius;
            double disc = b * b - 4 * a * c;
            if (disc < 0)
            {
                return false;
            }

            double sqrt = Math.Sqrt(disc);
            double t0 = (-b - sqrt) / (2 * a);
            double t1 = (-b + sqrt) / (2 * a);
            if (t0 > 1e-4)
            {
                distance = t0;
                return true;
            }

            if (t1 > 1e-4)
            {
                distance = t1;
                return true;
            }

            return false;
        }

        private static bool TryRayCylinder(Ray3D ray, Point3D a, Point3D b, double radius, out double distance)
        {
            // Starts at MaxValue so any cap or side hit replaces it.
            distance = double.MaxValue;
            Vector3D axis = b - a;
            double len = axis.Length;
            // Endpoints closer than 1e-8 are treated as a single sphere of the cylinder radius.
            if (len < 1e-8)
            {
                return TryRaySphere(ray, a, radius, out distance);
            }

            axis.Normalize();
            Vector3D ab = a - b;
            ab.Normalize();

            bool hit = false;
            // 端盖球体近似命中
            if (TryRaySphere(ray, a, radius, out double ta) && ta < distance)
            {
                distance = ta;
                hit = true;
            }

            if (TryRaySphere(ray, b, radius, out double tb) && tb < distance)
            {
                distance = tb;
                hit = true;
            }

            // 圆柱侧面交点（限制在两端点之间）
            Vector3D ps = b - a;
            double axisLen = ps.Length;
            ps.Normalize();

            // The ray direction and the offset from a are split into parts along the axis and
            // perpendicular to it; the side surface is where the perpendicular distance equals the
            // radius, which gives a quadratic in s.
            Vector3D m = ray.Origin - a;
            double d = Vector3D.DotProduct(ray.Direction, ps);
            double mParallel = Vector3D.DotProduct(m, ps);
            Vector3D dPerp = ray.Direction - ps * d;
            Vector3D mPerp = m - ps * mParallel;

            double aCoef = Vector3D.DotProduct(dPerp, dPerp);
            // A ray parallel to the axis has no perpendicular motion, so only the end spheres can
            // be hit.
            if (aCoef < 1e-10)
            {
                return hit;
            }

            double bCoef = 2.0 * Vector3D.DotProduct(mPerp, dPerp);
            double cCoef = Vector3D.DotProduct(mPerp, mPerp) - radius * radius;
            double disc = bCoef * bCoef - 4 * aCoef * cCoef;
            if (disc < 0)
            {
                return hit;
            }

            double sqrt = Math.Sqrt(disc);
            double s0 = (-bCoef - sqrt) / (2 * aCoef);
            double s1 = (-bCoef + sqrt) / (2 * aCoef);

            foreach (double s in new[] { s0, s1 })
            {
                if (s <= 1e-4)
                {
                    continue;
                }

                Point3D hp = ray.Origin + ray.Direction * s;
                // The hit point's projection onto the axis must lie between 0 and the segment
                // length; otherwise it belongs to the infinite cylinder beyond the endpoints.
                double along = Vector3D.DotProduct(hp - a, ps);
                if (along < 0 || along > axisLen)
                {
                    continue;
                }

                if (s < distance)
                {
                    distance = s;
                    hit = true;
                }
            }

            return hit;
        }
    }

    internal sealed class Ray3D
    {
        internal Ray3D(Point3D origin, Vector3D direction)
        {
            Origin = origin;
            Direction = direction;
        }

        internal Point3D Origin { get; }

        internal Vector3D Direction { get; }
    }
}
