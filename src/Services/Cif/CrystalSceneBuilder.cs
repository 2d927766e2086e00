/*
 * Turns a CrystalStructure into a WPF Model3DGroup of HelixToolkit meshes: atom spheres and bond
 * cylinders, an optional dark outline shell, and a separate selection highlight. Build and
 * BuildSelectionHighlight use the same radius pipeline: ComputeAtomRadius with the element style
 * and per-atom override scales, ComputeBondRadius from the two end radii, and
 * TryTrimBondEndpoints. Both also shift every position by the structure's centroid, so a highlight
 * covers the scene geometry only when both get the same structure and options. BuildStyleMap edits
 * the ElementStyles list of the options it receives before reading it, so building a scene changes
 * that list. Geometry is batched into one bond mesh, one atom mesh per final color and one outline
 * mesh, each frozen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;

namespace EVNERIA.Services.Cif
{
    /// <summary>
    /// 将 CIF 模型转为 WPF 3D 场景：原子球 + 键圆柱（HelixToolkit MeshBuilder）。
    /// </summary>
    internal static class CrystalSceneBuilder
    {
        /// <summary>
        /// Returns an empty group for a null or atom-less structure. Otherwise the group holds, in
        /// this order, one bond model if any bond survives, one model per distinct atom color, and
        /// one outline model when an outline width is set.
        /// </summary>
        internal static Model3DGroup Build(CrystalStructure structure, CifRenderOptions options)
        {
            var group = new Model3DGroup();
            if (structure == null || structure.Atoms.Count == 0)
                return group;

            options = CifRenderOptionsSanitizer.Sanitize(options);

            // 元素样式查表
            var styleByElement = BuildStyleMap(structure, options);

            // Null hidden-index lists are treated as empty, and the sets give constant-time checks
            // inside the per-bond and per-atom loops.
            var hiddenAtoms = new HashSet<int>(options.HiddenAtomIndices ?? new System.Collections.Generic.List<int>());
            var hiddenBonds = new HashSet<int>(options.HiddenBondIndices ?? new System.Collections.Generic.List<int>());

            // 计算结构中心（以质心为坐标原点）
            Point3D center = structure.GetCenter();

            // Above 180 atoms, hydrogens are dropped along with every bond that touches one (see
            // ShouldSkipBond). Above 600 atoms, spheres use 14 instead of 18 divisions, trading
            // smoothness for triangle count.
            bool hideH = structure.Atoms.Count > 180;
            int sphereDivAtom = structure.Atoms.Count > 600 ? 14 : 18;
            int sides = 16;
            // Widths at or below 1e-5 mean no outline. This matches the cutoff in
            // ComputeSleeveFraction, so outlineBuilder is null exactly when no shell would be
            // produced.
            bool useOutline = options.OutlineWidth > 0.00001;

            // 键 Mesh
            var bondBuilder = new MeshBuilder(true, false, false);
            var outlineBuilder = useOutline ? new MeshBuilder(true, false, false) : null;

            // 收集键（两端半径按 element 样式/实例覆盖计算，略缩短以留出球面余量）
            for (int bi = 0; bi < structure.Bonds.Count; bi++)
            {
                // Indices in HiddenBondIndices are positions in structure.Bonds. A bond is also
                // dropped when either end atom is hidden or, in hydrogen-hiding mode, is hydrogen.
                if (hiddenBonds.Contains(bi))
                    continue;

                var b = structure.Bonds[bi];

                if (ShouldSkipBond(structure, b, hideH, hiddenAtoms))
                    continue;

                var atomA = structure.Atoms[b.AtomA];
                var atomB = structure.Atoms[b.AtomB];
                // Keys are normalized element names compared case-insensitively, and CrystalAtom
                // normalizes its element when it is constructed.
                var styleA = styleByElement[atomA.Element];
                var styleB = styleByElement[atomB.Element];

                // Each end radius is the element's display radius times the global atom scale, the
                // element style scale and that atom's override scale. Bonds are therefore trimmed
                // against the same sphere sizes that the atom loop draws.
                double rA = ComputeAtomRadius(atomA.Element, options.AtomRadiusScale, styleA.RadiusScale * GetInstanceRadiusScale(b.AtomA, options));
                double rB = ComputeAtomRadius(atomB.Element, options.AtomRadiusScale, styleB.RadiusScale * GetInstanceRadiusScale(b.AtomB, options));
                // Bond thickness comes from the mean of the two end radii; see ComputeBondRadius
                // for how the global atom scale is divided back out.
                double bondRadius = ComputeBondRadius(options.BondRadiusScale, options.AtomRadiusScale, (rA + rB) * 0.5);

                // 坐标系转换：将原始笛卡尔坐标移动到以质心为中心的坐标系中
                Point3D ca = OffsetFromCenter(atomA.Cartesian, center);
                Point3D cb = OffsetFromCenter(atomB.Cartesian, center);

                // Bonds whose spheres touch or overlap produce no cylinder, because
                // TryTrimBondEndpoints returns false. Otherwise the cylinder spans only the gap
                // between the two sphere surfaces.
                if (TryTrimBondEndpoints(ca, cb, rA, rB, out var ta, out var tb))
                    AppendBondCylinders(bondBuilder, outlineBuilder, ta, tb, bondRadius, b.DisplayOrder, options.OutlineWidth, sides);
            }

            // 收集原子（按最终颜色分组合批）
            var colorBuilders = new Dictionary<Color, MeshBuilder>();
            for (int ai = 0; ai < structure.Atoms.Count; ai++)
            {
                if (hiddenAtoms.Contains(ai))
                    continue;

                var atom = structure.Atoms[ai];

                // Uses the same hydrogen test and threshold as the bond pass, so no bond is left
                // pointing at an undrawn hydrogen.
                if (hideH && IsHydrogen(atom.Element))
                    continue;
                var style = styleByElement[atom.Element];
                double instanceRScale = GetInstanceRadiusScale(ai, options);
                double r = ComputeAtomRadius(atom.Element, options.AtomRadiusScale, style.RadiusScale * instanceRScale);
                // A per-atom override color wins over the element style color.
                Color color = ResolveAtomColor(ai, atom, style, options);

                // Atoms with equal final color share one MeshBuilder, giving one GeometryModel3D
                // per color instead of one per atom. Color compares by value, so identical colors
                // from different elements merge into one mesh.
                if (!colorBuilders.TryGetValue(color, out var mb))
                {
                    mb = new MeshBuilder(true, false, false);
                    colorBuilders[color] = mb;
                }

                // 坐标系转换：将原始笛卡尔坐标移动到以质心为中心的坐标系中
                Point3D co = OffsetFromCenter(atom.Cartesian, center);
                mb.AddSphere(co, r, sphereDivAtom, sphereDivAtom);

                // Does nothing when outlineBuilder is null. Otherwise it adds a slightly larger
                // sphere at the same center to the shared outline mesh.
                AppendOutlineSphere(outlineBuilder, co, r, options.OutlineWidth, sphereDivAtom);
            }

            // 键模型 — 共用一套偏白色材料
            if (bondBuilder.Positions.Count > 0)
            {
                // Setting BackMaterial to the same material makes back faces render too, so a
                // camera inside a sphere or cylinder still sees a surface.
                var bondMat = CreateBondMaterial(options);
                var bondModel = new GeometryModel3D
                {
                    Geometry = bondBuilder.ToMesh(freeze: true),
                    Material = bondMat,
                    BackMaterial = bondMat
                };
                group.Children.Add(bondModel);
            }

            // 每种颜色一个原子模型
            foreach (var kv in colorBuilders)
            {
                if (kv.Value.Positions.Count == 0) continue;
                var mat = CreateAtomMaterial(kv.Key, options);
                var model = new GeometryModel3D
                {
                    // 预冻结网格
                    Geometry = kv.Value.ToMesh(freeze: true),
                    Material = mat,
                    BackMaterial = mat
                };
                group.Children.Add(model);
            }

            if (outlineBuilder != null && outlineBuilder.Positions.Count > 0)
            {
                // Only BackMaterial is set, so the enlarged shells show just their inside faces.
                // Those faces sit behind each atom or bond and appear as a dark rim around its
                // silhouette. The front faces, which would cover the body, are not rendered.
                var outlineModel = new GeometryModel3D
                {
                    Geometry = outlineBuilder.ToMesh(freeze: true),
                    Material = null,
                    BackMaterial = CreateOutlineMaterial()
                };
                group.Children.Add(outlineModel);
            }

            return group;
        }

        /// <summary>
        /// 描边外壳相对主体的放大比例。
        /// </summary>
        internal static double ComputeSleeveFraction(double outlineWidth)
        {
            // Widths at or below 1e-5 give 0, which tells both outline helpers to add nothing.
            if (outlineWidth <= 0.00001) return 0.0;
            const double bias = 0.0009;
            const double linear = 7.0;
            // The fraction is linear in width with a small bias, then clamped to [0.001, 0.032]. A
            // width of 0.002 gives 0.002 × 7 + 0.0009 = 0.0149, while 0.01 gives 0.0709 and is
            // capped at 0.032, so a shell is at most 3.2% larger than its body.
            double f = outlineWidth * linear + bias;
            return Math.Min(0.032, Math.Max(0.0010, f));
        }

        /// <summary>
        /// Adds an atom's outline shell as a sphere scaled by 1 + sleeve, so radius 0.5 with sleeve
        /// 0.0149 becomes about 0.507.
        /// </summary>
        private static void AppendOutlineSphere(
            MeshBuilder outlineBuilder,
            Point3D center,
            double radius,
            double outlineWidth,
            int divisions)
        {
            if (outlineBuilder == null)
                return;
            double sleeve = ComputeSleeveFraction(outlineWidth);
            if (sleeve <= 0.0)
                return;
            double rOut = radius * (1.0 + sleeve);
            outlineBuilder.AddSphere(center, rOut, divisions, divisions);
        }

        /// <summary>
        /// Draws a bond as one, two or three parallel cylinders according to its display order.
        /// Each cylinder is mirrored into the outline mesh at its radius times 1 + sleeve.
        /// </summary>
        private static void AppendBondCylinders(
            MeshBuilder bondBuilder,
            MeshBuilder outlineBuilder,
            Point3D a,
            Point3D b,
            double bondRadius,
            int displayOrder,
            double outlineWidth,
            int sides)
        {
            // Orders below 1 draw as single bonds, and orders above 3 draw as triple bonds.
            var order = Math.Max(1, Math.Min(displayOrder, 3));
            if (order == 1)
            {
                bondBuilder.AddCylinder(a, b, bondRadius, sides);
                AppendOutlineCylinder(outlineBuilder, a, b, bondRadius, outlineWidth, sides);
                return;
            }

            // Multi-cylinder bonds need a direction to offset across, so a near-zero-length
            // segment adds nothing at all, unlike the single-cylinder branch above.
            Vector3D dir = b - a;
            if (dir.LengthSquared < 1e-12)
                return;
            dir.Normalize();

            // Chooses a reference axis that is not nearly parallel to the bond, so the cross
            // product gives a usable sideways direction. The axis is Z unless the bond's Z
            // component is 0.9 or more in magnitude, in which case it is Y. X is the fallback if
            // that product still vanishes.
            Vector3D perp = Math.Abs(dir.Z) < 0.9 ? new Vector3D(0, 0, 1) : new Vector3D(0, 1, 0);
            Vector3D side = Vector3D.CrossProduct(dir, perp);
            if (side.LengthSquared < 1e-12)
                side = Vector3D.CrossProduct(dir, new Vector3D(1, 0, 0));
            side.Normalize();

            // Parallel cylinders are thinner than a single bond, and their centers are 2.7 small
            // radii apart, leaving a gap of 0.7 small radii between neighbours. For example,
            // bondRadius 0.1 gives smallRadius 0.082 and offset 0.2214. A double bond then sits at
            // ±0.1107 along side, and a triple bond at −0.2214, 0 and +0.2214.
            double smallRadius = bondRadius * 0.82;
            double offset = smallRadius * 2.7;
            var offsets = order == 2
                ? new[] { -offset * 0.5, offset * 0.5 }
                : new[] { -offset, 0.0, offset };
            foreach (double k in offsets)
            {
                var shift = new Vector3D(side.X * k, side.Y * k, side.Z * k);
                var pa = new Point3D(a.X + shift.X, a.Y + shift.Y, a.Z + shift.Z);
                var pb = new Point3D(b.X + shift.X, b.Y + shift.Y, b.Z + shift.Z);
                bondBuilder.AddCylinder(pa, pb, smallRadius, sides);
                AppendOutlineCylinder(outlineBuilder, pa, pb, smallRadius, outlineWidth, sides);
            }
        }

        /// <summary>
        /// Cylinder counterpart of AppendOutlineSphere: same endpoints, with the radius times 1 +
        /// sleeve.
        /// </summary>
        private static void AppendOutlineCylinder(
            MeshBuilder outlineBuilder,
            Point3D a,
            Point3D b,
            double radius,
            double outlineWidth,
            int sides)
        {
            if (outlineBuilder == null)
                return;
            double sleeve = ComputeSleeveFraction(outlineWidth);
            if (sleeve <= 0.0)
                return;
            double rOut = radius * (1.0 + sleeve);
            outlineBuilder.AddCylinder(a, b, rOut, sides);
        }

        /// <summary>
        /// Moves each endpoint from its atom center toward the other atom by that atom's radius, so
        /// the result runs from sphere surface to sphere surface. Returns false, leaving the
        /// outputs at the centers, when the centers coincide or are at most 1.02 times the summed
        /// radii apart, meaning the spheres touch or overlap. For example, centers (0,0,0) and
        /// (2,0,0) with radii 0.5 and 0.4 pass, since 2 &gt; 0.918, and become (0.5,0,0) and
        /// (1.6,0,0).
        /// </summary>
        internal static bool TryTrimBondEndpoints(
            Point3D a,
            Point3D b,
            double radiusA,
            double radiusB,
            out Point3D trimA,
            out Point3D trimB)
        {
            trimA = a;
            trimB = b;

            var axis = b - a;
            double centerDistance = axis.Length;
            if (centerDistance < 1e-6)
                return false;

            axis.Normalize();
            double radiusSum = radiusA + radiusB;

            if (centerDistance <= radiusSum * 1.02)
                return false;

            trimA = a + axis * radiusA;
            trimB = b - axis * radiusB;
            return true;
        }

        /// <summary>
        /// Builds a single translucent overlay for the picked atom or bond, with the same radii and
        /// centroid shift as Build. An atom gets a sphere 10% larger than its radius. A bond gets
        /// one cylinder at 1.25 times the bond radius whatever its order, or nothing when trimming
        /// fails. PickKind.None and out-of-range indices give an empty group.
        /// </summary>
        internal static Model3DGroup BuildSelectionHighlight(
            CrystalStructure structure,
            CifRenderOptions options,
            CifScenePicker.PickKind kind,
            int index)
        {
            var group = new Model3DGroup();
            if (structure == null || kind == CifScenePicker.PickKind.None || index < 0)
                return group;

            options = CifRenderOptionsSanitizer.Sanitize(options);
            var styleByElement = BuildStyleMap(structure, options);
            Point3D center = structure.GetCenter();

            var mb = new MeshBuilder(true, false, false);
            var mat = CreateHighlightMaterial();

            if (kind == CifScenePicker.PickKind.Atom && index < structure.Atoms.Count)
            {
                var atom = structure.Atoms[index];
                var style = styleByElement[atom.Element];
                double r = ComputeAtomRadius(atom.Element, options.AtomRadiusScale,
                    style.RadiusScale * GetInstanceRadiusScale(index, options));
                var co = OffsetFromCenter(atom.Cartesian, center);
                mb.AddSphere(co, r * 1.10, 16, 16);
            }
            else if (kind == CifScenePicker.PickKind.Bond && index < structure.Bonds.Count)
            {
                var b = structure.Bonds[index];
                var atomA = structure.Atoms[b.AtomA];
                var atomB = structure.Atoms[b.AtomB];
                var styleA = styleByElement[atomA.Element];
                var styleB = styleByElement[atomB.Element];

                double rA = ComputeAtomRadius(atomA.Element, options.AtomRadiusScale,
                    styleA.RadiusScale * GetInstanceRadiusScale(b.AtomA, options));
                double rB = ComputeAtomRadius(atomB.Element, options.AtomRadiusScale,
                    styleB.RadiusScale * GetInstanceRadiusScale(b.AtomB, options));
                double bondRadius = ComputeBondRadius(options.BondRadiusScale, options.AtomRadiusScale, (rA + rB) * 0.5);
                var ca = OffsetFromCenter(atomA.Cartesian, center);
                var cb = OffsetFromCenter(atomB.Cartesian, center);
                if (TryTrimBondEndpoints(ca, cb, rA, rB, out var ta, out var tb))
                    mb.AddCylinder(ta, tb, bondRadius * 1.25, 12);
            }

            if (mb.Positions.Count > 0)
            {
                var model = new GeometryModel3D
                {
                    Geometry = mb.ToMesh(freeze: true),
                    Material = mat,
                    BackMaterial = mat
                };
                group.Children.Add(model);
            }

            return group;
        }

        /// <summary>
        /// The display radius is multiplied by both scales and floored at 0.12, so even a zero
        /// scale leaves a visible sphere.
        /// </summary>
        internal static double ComputeAtomRadius(string element, double atomRadiusScale, double elementRadiusScale = 1.0)
        {
            return Math.Max(0.12, ElementPalette.GetDisplayRadius(element) * atomRadiusScale * elementRadiusScale);
        }

        /// <summary>
        /// The average radius already includes atomRadiusScale, so dividing by it (floored at 0.2)
        /// keeps bond thickness from following the global atom size. The bond scale is clamped to
        /// [0.04, 1], and the result is floored at 0.04. For example, an average radius of 0.5 at
        /// atom scale 0.5 with bond scale 0.3 gives 0.5 × 0.3 / 0.5 = 0.3.
        /// </summary>
        internal static double ComputeBondRadius(double bondRadiusScale, double atomRadiusScale, double averageAtomRadius)
        {
            double atomScale = Math.Max(0.2, atomRadiusScale);
            double bondScale = Math.Max(0.04, Math.Min(1.0, bondRadiusScale));
            return Math.Max(0.04, averageAtomRadius * bondScale / atomScale);
        }

        /// <summary>
        /// Edits options.ElementStyles in place so it holds a style for each element present in the
        /// structure. Styles for absent elements are removed, existing ones keep their colors and
        /// scales, and new elements get ElementPalette's default. Names are compared normalized and
        /// case-insensitively. options must be non-null, and a null structure leaves the list
        /// untouched.
        /// </summary>
        internal static void SyncElementStyles(CrystalStructure structure, CifRenderOptions options)
        {
            if (structure == null)
                return;

            options.ElementStyles = options.ElementStyles ?? new System.Collections.Generic.List<ElementRenderStyle>();
            var structureElements = new HashSet<string>(
                structure.Atoms.Select(a => ElementPalette.Normalize(a.Element)),
                StringComparer.OrdinalIgnoreCase);

            options.ElementStyles.RemoveAll(s => !structureElements.Contains(ElementPalette.Normalize(s.Element)));

            var existing = new HashSet<string>(
                options.ElementStyles.Select(s => ElementPalette.Normalize(s.Element)),
                StringComparer.OrdinalIgnoreCase);

            foreach (string el in structureElements)
            {
                // HashSet.Add returns false for an element that already has a style, so only new
                // elements get a default.
                if (!existing.Add(el))
                    continue;
                options.ElementStyles.Add(ElementPalette.CreateDefaultStyle(el));
            }
        }

        /// <summary>
        /// Discards all customized styles and rebuilds one default per element, in the sorted order
        /// from GetStructureElements.
        /// </summary>
        internal static void ResetElementStylesToDefaults(CrystalStructure structure, CifRenderOptions options)
        {
            if (structure == null || options == null)
                return;
            options.ElementStyles = new System.Collections.Generic.List<ElementRenderStyle>();
            foreach (string el in GetStructureElements(structure))
                options.ElementStyles.Add(ElementPalette.CreateDefaultStyle(el));
        }

        /// <summary>
        /// Returns distinct normalized element names, compared and sorted case-insensitively, or an
        /// empty list for a null or atom-less structure.
        /// </summary>
        internal static IReadOnlyList<string> GetStructureElements(CrystalStructure structure)
        {
            if (structure == null || structure.Atoms.Count == 0)
                return Array.Empty<string>();

            return structure.Atoms
                .Select(a => ElementPalette.Normalize(a.Element))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(e => e, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        internal static void EnsureElementStyles(CrystalStructure structure, CifRenderOptions options)
        {
            SyncElementStyles(structure, options);
        }

        /// <summary>
        /// A hidden end atom always skips the bond, while a hydrogen end skips it only when
        /// hideHydrogen is set.
        /// </summary>
        private static bool ShouldSkipBond(
            CrystalStructure structure,
            CrystalBond bond,
            bool hideHydrogen,
            HashSet<int> hiddenAtoms = null)
        {
            if (hiddenAtoms != null && (hiddenAtoms.Contains(bond.AtomA) || hiddenAtoms.Contains(bond.AtomB)))
                return true;
            if (!hideHydrogen)
                return false;
            string ea = structure.Atoms[bond.AtomA].Element;
            string eb = structure.Atoms[bond.AtomB].Element;
            return IsHydrogen(ea) || IsHydrogen(eb);
        }

        /// <summary>
        /// An override scale counts only when it is positive; zero, a negative value or no override
        /// gives 1.
        /// </summary>
        private static double GetInstanceRadiusScale(int atomIndex, CifRenderOptions options)
        {
            if (options.AtomOverrides != null
                && options.AtomOverrides.TryGetValue(atomIndex, out var ov)
                && ov.RadiusScale > 0)
                return ov.RadiusScale;
            return 1.0;
        }

        /// <summary>
        /// An override color applies only when its hex string is not blank; otherwise the element
        /// style's hex is parsed. Both calls pass the element's default color to ParseHex alongside
        /// the string.
        /// </summary>
        private static Color ResolveAtomColor(int atomIndex, CrystalAtom atom, ElementRenderStyle style, CifRenderOptions options)
        {
            if (options.AtomOverrides != null
                && options.AtomOverrides.TryGetValue(atomIndex, out var ov)
                && !string.IsNullOrWhiteSpace(ov.ColorHex))
                return ElementPalette.ParseHex(ov.ColorHex, ElementPalette.GetDefaultColor(atom.Element));

            return ElementPalette.ParseHex(style.ColorHex, ElementPalette.GetDefaultColor(atom.Element));
        }

        /// <summary>
        /// Gives the UI the color the scene would draw for an atom, or gray (200,200,200) for a
        /// null structure or an out-of-range index. Like Build, it syncs element styles first, here
        /// on the options passed in.
        /// </summary>
        internal static Color ResolveAtomColorForUi(
            CrystalStructure structure,
            CifRenderOptions options,
            int atomIndex)
        {
            if (structure == null || atomIndex < 0 || atomIndex >= structure.Atoms.Count)
                return Color.FromRgb(200, 200, 200);

            var styleByElement = BuildStyleMap(structure, options);
            var atom = structure.Atoms[atomIndex];
            var style = styleByElement[atom.Element];
            return ResolveAtomColor(atomIndex, atom, style, options);
        }

        /// <summary>
        /// 按“元素样式键（大小写不敏感）”构建查表。
        /// </summary>
        private static Dictionary<string, ElementRenderStyle> BuildStyleMap(CrystalStructure structure, CifRenderOptions options)
        {
            // ToDictionary throws on a duplicate key, so after syncing, ElementStyles must hold at
            // most one style per normalized element.
            EnsureElementStyles(structure, options);
            return options.ElementStyles.ToDictionary(
                s => ElementPalette.Normalize(s.Element),
                s => s,
                StringComparer.OrdinalIgnoreCase);
        }

        private static bool IsHydrogen(string el)
        {
            return string.Equals(el, "H", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>以质心为零点的局部坐标。</summary>
        private static Point3D OffsetFromCenter(Point3D point, Point3D center)
        {
            return new Point3D(point.X - center.X, point.Y - center.Y, point.Z - center.Z);
        }

        /// <summary>
        /// Near-black diffuse plus near-black emissive keeps the rim dark whatever the lights are.
        /// </summary>
        private static Material CreateOutlineMaterial()
        {
            var inner = new SolidColorBrush(Color.FromRgb(18, 18, 22));
            inner.Freeze();
            return new MaterialGroup
            {
                Children =
                {
                    new DiffuseMaterial(inner),
                    new EmissiveMaterial(FreezeBrush(Color.FromRgb(12, 12, 16)))
                }
            };
        }

        private static Material CreateHighlightMaterial()
        {
            // Alpha 140 makes the highlight translucent, and an emissive-only material does not
            // depend on the scene lights.
            var b = new SolidColorBrush(Color.FromArgb(140, 255, 214, 64));
            b.Freeze();
            return new EmissiveMaterial(b);
        }

        /// <summary>将渲染选项（环境光、主光、镜面等）写入原子材质，便于“相关材质”随改变而变。</summary>
        private static Material CreateAtomMaterial(Color color, CifRenderOptions options)
        {
            // Negative light levels count as zero.
            double ambient = Math.Max(0, options.AmbientLight);
            double main = Math.Max(0, options.MainLight);

            // The emissive fraction rises with EmissiveBase and ambient light and is capped at
            // 0.28; each channel then becomes color × fraction + 12. For example, EmissiveBase
            // 0.5, ambient 1 and EmissiveAmbientFactor 1 give 0.08 + 0.1 + 0.08 = 0.26, so a red
            // channel of 200 emits 64.
            double embAmb = Math.Min(0.28, 0.08 + options.EmissiveBase * 0.2 + ambient * options.EmissiveAmbientFactor * 0.08);
            // Specular power grows with the main light and is floored at 12, and specular
            // intensity is floored at 0.08.
            double specPwr = Math.Max(12, options.SpecPowerBase + main * options.SpecMainFactor * 0.85);
            double specI = Math.Max(0.08, options.SpecIntensity);

            var emBrush = FreezeBrush(Color.FromRgb(
                (byte)Math.Min(255, color.R * embAmb + 12),
                (byte)Math.Min(255, color.G * embAmb + 12),
                (byte)Math.Min(255, color.B * embAmb + 12)));

            var diffuse = new DiffuseMaterial(FreezeBrush(color));
            var emissive = new EmissiveMaterial(emBrush);
            // Specular color is a gray of 210 + 45 × intensity on each channel, capped at 255, so
            // intensity 1 already gives white.
            var specCol = Color.FromRgb(
                (byte)Math.Min(255, 210 + specI * 45),
                (byte)Math.Min(255, 210 + specI * 45),
                (byte)Math.Min(255, 210 + specI * 45));
            var specular = new SpecularMaterial(FreezeBrush(specCol), specPwr);

            return new MaterialGroup { Children = { diffuse, emissive, specular } };
        }

        /// <summary>
        /// 偏白色半光泽：主光影响镜面与适度自发光（不刷过曝）。
        /// </summary>
        private static Material CreateBondMaterial(CifRenderOptions options)
        {
            // Bond emissive brightens by 8 per unit of main light on each channel, and specular
            // power rises by 6 from a base of 24. For example, main light 2 gives emissive
            // (191,184,171) and power 36.
            double main = Math.Max(0, options.MainLight);
            var diffCol = Color.FromRgb(195, 185, 170);
            var emCol = Color.FromRgb(
                (byte)Math.Min(255, 175 + main * 8),
                (byte)Math.Min(255, 168 + main * 8),
                (byte)Math.Min(255, 155 + main * 8));
            double specPwr = Math.Max(10, 24 + main * 6);
            return new MaterialGroup
            {
                Children =
                {
                    new EmissiveMaterial(FreezeBrush(emCol)),
                    new DiffuseMaterial(FreezeBrush(diffCol)),
                    new SpecularMaterial(FreezeBrush(Color.FromRgb(240, 235, 225)), specPwr)
                }
            };
        }

        /// <summary>
        /// Frozen brushes are read-only and skip change tracking, and WPF allows frozen objects to
        /// be shared across threads.
        /// </summary>
        private static SolidColorBrush FreezeBrush(Color color)
        {
            var b = new SolidColorBrush(color);
            b.Freeze();
            return b;
        }
    }
}
