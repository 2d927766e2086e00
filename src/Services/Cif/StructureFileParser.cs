/*
 * Reads a structure file from disk and returns a CrystalStructure whose atoms carry Cartesian
 * positions. Parse chooses the reader from the extension or file name. CIF text is stripped of '#'
 * comments, split into loops and tag/value pairs, expanded by its symmetry operations through
 * CifSymmetryExpander, and may get bonds from geom_bond loops. POSCAR-style files supply lattice
 * vectors, species counts and coordinates. .mol files are read by MolFileParser and copied over
 * without a cell. Both fractional readers end in BuildStructure, which maps fractional coordinates
 * through the cell's lattice matrix.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Media3D;
using EVNERIA.Services.Mol;

namespace EVNERIA.Services.Cif {
    internal static class StructureFileParser {
        /// <summary>
        /// Matches the first signed integer or decimal, with an optional exponent. This is how
        /// CleanNumeric drops a trailing uncertainty: "1.234(5)" yields "1.234".
        /// </summary>
        private static readonly Regex NumericToken = new Regex(@"[-+]?(?:\d*\.\d+|\d+)(?:[Ee][-+]?\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// Throws FileNotFoundException for a blank or missing path. The extension is compared in
        /// lower case. POSCAR and CONTCAR are recognised by file name, ignoring case. Any other
        /// file gets NotSupportedException.
        /// </summary>
        internal static CrystalStructure Parse(string path) {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) {
                throw new FileNotFoundException("找不到结构文件。", path);
            }
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".cif") {
                return ParseCif(path);
            }
            if (ext == ".mol") {
                return MolToCrystal(MolFileParser.Parse(path));
            }
            if (ext == ".vasp" || Path.GetFileName(path).Equals("POSCAR", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(path).Equals("CONTCAR", StringComparison.OrdinalIgnoreCase)) {
                return ParsePoscar(path);
            }
            throw new NotSupportedException("暂不支持该结构文件格式：" + ext);
        }

        /// <summary>
        /// Loops are parsed before the scalar pass. The scalar pass reads every line starting with
        /// "_" as a tag and its value; loop header tags sit alone on their line, so they have no
        /// second token and are skipped.
        /// </summary>
        private static CrystalStructure ParseCif(string path) {
            List<string> lines = ReadLines(path);
            CrystalUnitCell cell = new CrystalUnitCell();
            string title = string.Empty;
            List<(string Label, string Element, double X, double Y, double Z)> fracAtoms = new List<(string, string, double, double, double)>();
            Dictionary<string, string> scalar = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            List<CifLoop> loops = ParseLoops(lines);
            List<string> symops = ExtractSymmetryOps(lines, loops);

            // data_ lines are not treated as boundaries here. Tags from all blocks go into one
            // map, and a later duplicate tag overwrites an earlier one.
            foreach (string line in lines) {
                if (line.StartsWith("_", StringComparison.Ordinal)) {
                    List<string> parts = SplitCifLine(line);
                    if (parts.Count >= 2) {
                        scalar[parts[0]] = parts[1];
                    }
                }
            }

            // Any cell field whose tag is missing or unparsable keeps the value CrystalUnitCell
            // already holds.
            title = GetScalar(scalar, "_chemical_name_common") ?? GetScalar(scalar, "_chemical_formula_sum") ?? Path.GetFileNameWithoutExtension(path);
            cell.A = ParseDouble(GetScalar(scalar, "_cell_length_a"), cell.A);
            cell.B = ParseDouble(GetScalar(scalar, "_cell_length_b"), cell.B);
            cell.C = ParseDouble(GetScalar(scalar, "_cell_length_c"), cell.C);
            cell.Alpha = ParseDouble(GetScalar(scalar, "_cell_angle_alpha"), cell.Alpha);
            cell.Beta = ParseDouble(GetScalar(scalar, "_cell_angle_beta"), cell.Beta);
            cell.Gamma = ParseDouble(GetScalar(scalar, "_cell_angle_gamma"), cell.Gamma);

            foreach (CifLoop loop in loops) {
                // Any tag containing "_atom_site" qualifies the loop. Loops without all three
                // fract columns and a type column are then skipped.
                bool isAtomLoop = loop.Tags.Any(t => t.IndexOf("_atom_site", StringComparison.OrdinalIgnoreCase) >= 0);
                if (!isAtomLoop) { continue; }
                int idxLabel = FindTagIndex(loop.Tags, "_atom_site_label", "_atom_site_label");
                int idxType = FindTagIndex(loop.Tags, "_atom_site_type_symbol", "_atom_site_symbol", "_atom_site_type");
                int idxX = FindTagIndex(loop.Tags, "_atom_site_fract_x");
                int idxY = FindTagIndex(loop.Tags, "_atom_site_fract_y");
                int idxZ = FindTagIndex(loop.Tags, "_atom_site_fract_z");
                if (idxType < 0 || idxX < 0 || idxY < 0 || idxZ < 0) { continue; }
                foreach (List<string> row in loop.Rows) {
                    // Skips rows too short to reach every required column.
                    if (row.Count <= Math.Max(idxType, Math.Max(idxX, Math.Max(idxY, idxZ)))) { continue; }
                    // Without a label column, the label is the raw type token plus the number of
                    // atoms collected so far. For example, "Fe" with 3 atoms before it gives
                    // "Fe3".
                    string label = idxLabel >= 0 ? row[idxLabel] : row[idxType] + fracAtoms.Count;
                    string element = CleanElement(row[idxType]);
                    double x = ParseDouble(row[idxX], double.NaN);
                    double y = ParseDouble(row[idxY], double.NaN);
                    double z = ParseDouble(row[idxZ], double.NaN);
                    // Placeholders such as "?" fail to parse and become NaN, so their row is
                    // dropped rather than placed at the origin.
                    if (double.IsNaN(x) || double.IsNaN(y) || double.IsNaN(z)) { continue; }
                    fracAtoms.Add((label, element, x, y, z));
                }
            }

            if (fracAtoms.Count == 0) {
                throw new InvalidDataException("CIF 文件中未找到原子坐标。");
            }

            // Each expanded tuple keeps a SiteLabel next to its Label. TryApplyGeomBonds later
            // groups atoms by that SiteLabel.
            List<(string Label, string SiteLabel, string Element, double X, double Y, double Z)> expanded =
                CifSymmetryExpander.Expand(fracAtoms, symops);
            CrystalStructure structure = BuildStructure(path, title, cell, expanded);
            List<(string LabelA, string LabelB)> geomPairs = ExtractGeomBondLabelPairs(loops);
            // BondsFromFile is set only when at least one geom_bond pair produced a bond.
            if (TryApplyGeomBonds(structure, geomPairs)) {
                structure.BondsFromFile = true;
            }
            return structure;
        }

        /// <summary>
        /// Operations from loop columns take priority. Single-line tag/value forms are read only
        /// when no loop yielded any operation. With neither, the list is empty.
        /// </summary>
        private static List<string> ExtractSymmetryOps(List<string> lines, List<CifLoop> loops) {
            List<string> ops = new List<string>();
            foreach (CifLoop loop in loops) {
                int idxOp = FindTagIndex(loop.Tags, "_symmetry_equiv_pos_as_xyz", "_space_group_symop_operation_xyz");
                if (idxOp < 0) { continue; }
                foreach (List<string> row in loop.Rows) {
                    if (idxOp < row.Count && !string.IsNullOrWhiteSpace(row[idxOp])) {
                        ops.Add(row[idxOp]);
                    }
                }
            }
            if (ops.Count > 0) {
                return ops;
            }
            foreach (string line in lines) {
                if (line.StartsWith("_symmetry_equiv_pos_as_xyz", StringComparison.OrdinalIgnoreCase) ||
                    line.StartsWith("_space_group_symop_operation_xyz", StringComparison.OrdinalIgnoreCase)) {
                    // The operation is taken as one token only when it is quoted, because
                    // SplitCifLine keeps quoted text together.
                    List<string> parts = SplitCifLine(line);
                    if (parts.Count >= 2) { ops.Add(parts[1]); }
                }
            }
            return ops;
        }

        /// <summary>
        /// Blank lines are removed first, so every index below counts only non-empty lines. At
        /// least eight are required: title, scale, three lattice vectors, counts, coordinate mode
        /// and one atom.
        /// </summary>
        private static CrystalStructure ParsePoscar(string path) {
            List<string> lines = ReadLines(path).Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (lines.Count < 8) {
                throw new InvalidDataException("POSCAR/VASP 文件格式不完整。");
            }
            string title = lines[0].Trim();
            double scale = ParseDouble(lines[1], 1.0);
            Vector3D a = ParseVectorLine(lines[2], scale);
            Vector3D b = ParseVectorLine(lines[3], scale);
            Vector3D c = ParseVectorLine(lines[4], scale);
            // Lengths and angles come straight from the scaled vectors. For example, a=(4,0,0) and
            // b=(0,4,0) give A=4 and Gamma=90.
            CrystalUnitCell cell = new CrystalUnitCell {
                A = a.Length,
                B = b.Length,
                C = c.Length,
                Alpha = AngleBetween(b, c),
                Beta = AngleBetween(a, c),
                Gamma = AngleBetween(a, b)
            };

            int idx = 5;
            List<string> symbolTokens = SplitWhitespace(lines[idx]);
            List<int> counts;
            // If no token on this line parses as an integer, it holds element symbols and the
            // counts follow on the next line. Otherwise this line holds the counts and every
            // species is named "X".
            if (symbolTokens.All(s => !int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))) {
                idx++;
                counts = SplitWhitespace(lines[idx]).Select(s => ParseInt(s, 0)).ToList();
            }
            else {
                counts = symbolTokens.Select(s => ParseInt(s, 0)).ToList();
                symbolTokens = ExpandDefaultElements(counts.Count);
            }

            idx++;
            string coordMode = lines[idx].Trim();
            // A line starting with "S" is skipped so the next line supplies the coordinate mode.
            if (coordMode.StartsWith("S", StringComparison.OrdinalIgnoreCase) && idx + 1 < lines.Count) {
                idx++;
                coordMode = lines[idx].Trim();
            }
            // A mode starting with D or F means fractional coordinates. Anything else, such as
            // "Cartesian", is converted below.
            bool direct = coordMode.StartsWith("D", StringComparison.OrdinalIgnoreCase) ||
                             coordMode.StartsWith("F", StringComparison.OrdinalIgnoreCase);
            idx++;

            List<(string Label, string Element, double X, double Y, double Z)> fracAtoms = new List<(string, string, double, double, double)>();
            int atomIndex = 0;
            for (int species = 0; species < counts.Count; species++) {
                string element = species < symbolTokens.Count ? CleanElement(symbolTokens[species]) : "X";
                // Stops early if the file runs out. A line with fewer than three tokens still uses
                // up one atom of the count. Tokens after the third, such as T/F flags, are
                // ignored.
                for (int n = 0; n < counts[species]; n++) {
                    if (idx >= lines.Count) { break; }
                    List<string> tok = SplitWhitespace(lines[idx]);
                    idx++;
                    if (tok.Count < 3) { continue; }
                    double x = ParseDouble(tok[0], 0), y = ParseDouble(tok[1], 0), z = ParseDouble(tok[2], 0);
                    if (!direct) {
                        // Cartesian input is scaled by the same factor as the lattice vectors
                        // before being mapped to fractional coordinates.
                        Point3D f = CartesianToFractional(new Point3D(x * scale, y * scale, z * scale), a, b, c);
                        x = f.X;
                        y = f.Y;
                        z = f.Z;
                    }
                    // Numbering restarts at 1 for each species, so the second O atom becomes "O2".
                    fracAtoms.Add(($"{element}{n + 1}", element, x, y, z));
                    atomIndex++;
                }
            }
            if (fracAtoms.Count == 0) {
                throw new InvalidDataException("POSCAR/VASP 文件中未找到原子坐标。");
            }
            return BuildStructure(path, title, cell, fracAtoms);
        }

        /// <summary>
        /// Wraps atoms that have no symmetry expansion, using each atom's Label as its SiteLabel.
        /// </summary>
        private static CrystalStructure BuildStructure(
            string path,
            string title,
            CrystalUnitCell cell,
            List<(string Label, string Element, double X, double Y, double Z)> fracAtoms) {
            List<(string Label, string SiteLabel, string Element, double X, double Y, double Z)> expanded =
                fracAtoms.Select(a => (a.Label, a.Label, a.Element, a.X, a.Y, a.Z)).ToList();
            return BuildStructure(path, title, cell, expanded);
        }

        private static CrystalStructure BuildStructure(
            string path,
            string title,
            CrystalUnitCell cell,
            List<(string Label, string SiteLabel, string Element, double X, double Y, double Z)> fracAtoms) {
            CrystalStructure structure = new CrystalStructure {
                SourcePath = path,
                Title = title,
                Cell = cell
            };
            // Every fractional position goes through the same lattice matrix of the cell.
            Matrix3D M = cell.GetLatticeMatrix();
            foreach (var atom in fracAtoms) {
                Point3D cart = M.Transform(new Point3D(atom.X, atom.Y, atom.Z));
                structure.Atoms.Add(new CrystalAtom(atom.Label, atom.Element, cart, atom.SiteLabel));
            }
            return structure;
        }

        /// <summary>
        /// Accepts three spellings of each label column and ignores loops lacking either column.
        /// Pairs with an empty or placeholder label, or naming the same site twice (ignoring case),
        /// are dropped.
        /// </summary>
        private static List<(string LabelA, string LabelB)> ExtractGeomBondLabelPairs(List<CifLoop> loops) {
            List<(string LabelA, string LabelB)> pairs = new List<(string LabelA, string LabelB)>();
            if (loops == null) { return pairs; }
            foreach (CifLoop loop in loops) {
                int idxA = FindTagIndex(
                    loop.Tags,
                    "_geom_bond_atom_site_label_1",
                    "_geom_bond_atom_site_id_1",
                    "_ccdc_geom_bond_atom_site_label_1");
                int idxB = FindTagIndex(
                    loop.Tags,
                    "_geom_bond_atom_site_label_2",
                    "_geom_bond_atom_site_id_2",
                    "_ccdc_geom_bond_atom_site_label_2");
                if (idxA < 0 || idxB < 0) { continue; }
                foreach (List<string> row in loop.Rows) {
                    if (row.Count <= Math.Max(idxA, idxB)) { continue; }
                    string a = CleanAtomSiteLabel(row[idxA]);
                    string b = CleanAtomSiteLabel(row[idxB]);
                    if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b)
                        || string.Equals(a, b, StringComparison.OrdinalIgnoreCase)) {
                        continue;
                    }
                    pairs.Add((a, b));
                }
            }
            return pairs;
        }

        /// <summary>
        /// Strips surrounding quotes and treats "." and "?" as no label.
        /// </summary>
        private static string CleanAtomSiteLabel(string raw) {
            if (string.IsNullOrWhiteSpace(raw)) { return string.Empty; }
            string s = raw.Trim().Trim('\'', '"');
            if (s == "." || s == "?") { return string.Empty; }
            return s;
        }

        /// <summary>
        /// A site label can cover several atoms after symmetry expansion. Each pair therefore
        /// becomes one bond, of order 1, between the closest two distinct atoms in the two groups.
        /// For example, if O1 maps to atoms 3 and 7 and Si1 to atom 0, at distances 1.6 and 5.2,
        /// the bond is (0,3). The bond is kept only if that distance lies between 0.35 and 4.5 in
        /// the cell's length units and the index pair is new. Returns true when any bond was added.
        /// </summary>
        private static bool TryApplyGeomBonds(
            CrystalStructure structure,
            IReadOnlyList<(string LabelA, string LabelB)> pairs) {
            if (structure == null || pairs == null || pairs.Count == 0 || structure.Atoms.Count < 2) {
                return false;
            }
            Dictionary<string, List<int>> siteToIndices =
                new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
            // Atoms without a SiteLabel are grouped under their Label.
            for (int i = 0; i < structure.Atoms.Count; i++) {
                string site = structure.Atoms[i].SiteLabel;
                if (string.IsNullOrWhiteSpace(site)) {
                    site = structure.Atoms[i].Label;
                }
                if (!siteToIndices.TryGetValue(site, out List<int> list)) {
                    list = new List<int>();
                    siteToIndices[site] = list;
                }
                list.Add(i);
            }
            HashSet<(int, int)> edges = new HashSet<(int, int)>();
            int added = 0;
            foreach ((string labelA, string labelB) in pairs) {
                if (!siteToIndices.TryGetValue(labelA, out List<int> listA)) { continue; }
                if (!siteToIndices.TryGetValue(labelB, out List<int> listB)) { continue; }

                double best = double.MaxValue;
                int bi = -1;
                int bj = -1;
                foreach (int i in listA) {
                    foreach (int j in listB) {
                        if (i == j) { continue; }
                        double d = Distance(structure.Atoms[i].Cartesian, structure.Atoms[j].Cartesian);
                        if (d < best) {
                            best = d;
                            bi = i;
                            bj = j;
                        }
                    }
                }
                // bi stays -1 when the only candidates are the same atom, as when both groups hold
                // just one shared index.
                if (bi < 0 || best < 0.35 || best > 4.5) { continue; }
                (int ei, int ej) = bi < bj ? (bi, bj) : (bj, bi);
                if (!edges.Add((ei, ej))) { continue; }
                structure.Bonds.Add(new CrystalBond(ei, ej, 1));
                added++;
            }
            return added > 0;
        }

        private static double Distance(Point3D a, Point3D b) {
            double dx = a.X - b.X;
            double dy = a.Y - b.Y;
            double dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>
        /// Drops everything from the first '#' on each line, including a '#' inside quoted text,
        /// then trims and removes empty lines. Both CIF and POSCAR reading rely on this.
        /// </summary>
        private static List<string> ReadLines(string path) {
            return File.ReadAllLines(path, Encoding.UTF8)
                .Select(l => l.Split('#')[0].Trim())
                .Where(l => l.Length > 0)
                .ToList();
        }

        /// <summary>
        /// After a "loop_" line, consecutive "_" lines are tags. The following lines are rows, one
        /// row per line, until the next tag, loop_ or data_ line. The i-- lets the outer loop's
        /// increment land back on that stopping line so it is examined again. Loops with no tags or
        /// no rows are discarded.
        /// </summary>
        private static List<CifLoop> ParseLoops(List<string> lines) {
            List<CifLoop> loops = new List<CifLoop>();
            for (int i = 0; i < lines.Count; i++) {
                if (!lines[i].Equals("loop_", StringComparison.OrdinalIgnoreCase)) { continue; }
                CifLoop loop = new CifLoop();
                i++;
                while (i < lines.Count && lines[i].StartsWith("_", StringComparison.Ordinal)) {
                    loop.Tags.Add(lines[i]);
                    i++;
                }
                while (i < lines.Count && !lines[i].StartsWith("_", StringComparison.Ordinal)
                                        && !lines[i].Equals("loop_", StringComparison.OrdinalIgnoreCase)
                                        && !lines[i].StartsWith("data_", StringComparison.OrdinalIgnoreCase)) {
                    loop.Rows.Add(SplitCifLine(lines[i]));
                    i++;
                }
                i--;
                if (loop.Tags.Count > 0 && loop.Rows.Count > 0) {
                    loops.Add(loop);
                }
            }
            return loops;
        }

        /// <summary>
        /// Splits on whitespace. Text between matching single or double quotes becomes one token
        /// without its quotes, and empty quotes give an empty token. An unclosed quote keeps the
        /// rest of the line as the last token.
        /// </summary>
        private static List<string> SplitCifLine(string line) {
            List<string> parts = new List<string>();
            StringBuilder sb = new StringBuilder();
            bool inQuote = false;
            char quote = '\0';
            for (int i = 0; i < line.Length; i++) {
                char ch = line[i];
                if (!inQuote && (ch == '\'' || ch == '"')) {
                    inQuote = true;
                    quote = ch;
                    continue;
                }
                if (inQuote) {
                    if (ch == quote) {
                        inQuote = false;
                        parts.Add(sb.ToString());
                        sb.Clear();
                    }
                    else {
                        sb.Append(ch);
                    }
                    continue;
                }
                if (char.IsWhiteSpace(ch)) {
                    if (sb.Length > 0) {
                        parts.Add(sb.ToString());
                        sb.Clear();
                    }
                    continue;
                }
                sb.Append(ch);
            }
            if (sb.Length > 0) {
                parts.Add(sb.ToString());
            }
            return parts;
        }

        /// <summary>
        /// Returns the position of the first tag matching any of the names, ignoring case, or -1.
        /// Priority follows tag position, not the order of names.
        /// </summary>
        private static int FindTagIndex(IReadOnlyList<string> tags, params string[] names) {
            for (int i = 0; i < tags.Count; i++) {
                foreach (string name in names) {
                    if (tags[i].Equals(name, StringComparison.OrdinalIgnoreCase)) {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns null for a missing key. Any value found is passed through CleanNumeric.
        /// </summary>
        private static string GetScalar(IReadOnlyDictionary<string, string> map, string key) {
            if (!map.TryGetValue(key, out string v)) { return null; }
            return CleanNumeric(v);
        }

        /// <summary>
        /// Returns null for blank input. Otherwise it trims, strips quotes, and returns the first
        /// numeric match, or the trimmed text if none. For example, "90.000(5)" gives "90.000".
        /// </summary>
        private static string CleanNumeric(string value) {
            if (string.IsNullOrWhiteSpace(value)) { return null; }
            value = value.Trim().Trim('\'', '"');
            Match m = NumericToken.Match(value);
            return m.Success ? m.Value : value;
        }

        /// <summary>
        /// Cuts at the first sign or digit after the first character, so "Fe3+" becomes "Fe" and
        /// "O2-" becomes "O". Blank input becomes "X".
        /// </summary>
        private static string CleanElement(string value) {
            if (string.IsNullOrWhiteSpace(value)) { return "X"; }
            value = value.Trim().Trim('\'', '"');
            int digit = value.IndexOfAny(new[] { '+', '-', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9' });
            if (digit > 0) {
                value = value.Substring(0, digit);
            }
            return ElementPalette.Normalize(value);
        }

        /// <summary>
        /// Cleans the text before parsing with the invariant culture. Null, text or out-of-range
        /// input returns the fallback.
        /// </summary>
        private static double ParseDouble(string text, double fallback) {
            text = CleanNumeric(text);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : fallback;
        }

        private static int ParseInt(string text, int fallback) {
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : fallback;
        }

        private static List<string> SplitWhitespace(string line) {
            return line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// A line with fewer than three tokens gives (scale,0,0). Unparsable components count as 0.
        /// </summary>
        private static Vector3D ParseVectorLine(string line, double scale) {
            List<string> parts = SplitWhitespace(line);
            if (parts.Count < 3) { return new Vector3D(scale, 0, 0); }
            return new Vector3D(ParseDouble(parts[0], 0) * scale, ParseDouble(parts[1], 0) * scale, ParseDouble(parts[2], 0) * scale);
        }

        /// <summary>
        /// Vector3D is a struct, so normalizing changes only these local copies. The clamp keeps
        /// Acos from returning NaN when rounding pushes the dot product just outside [-1,1].
        /// </summary>
        private static double AngleBetween(Vector3D a, Vector3D b) {
            a.Normalize();
            b.Normalize();
            double dot = Vector3D.DotProduct(a, b);
            dot = Math.Max(-1.0, Math.Min(1.0, dot));
            return Math.Acos(dot) * 180.0 / Math.PI;
        }

        /// <summary>
        /// The lattice vectors are the matrix rows, matching WPF's row-vector Transform, so the
        /// inverse maps Cartesian to fractional. For example, with a cubic cell of side 2, (1,1,1)
        /// becomes (0.5,0.5,0.5). A singular lattice returns the input unchanged.
        /// </summary>
        private static Point3D CartesianToFractional(Point3D cart, Vector3D ax, Vector3D bx, Vector3D cz) {
            Matrix3D matrix = new Matrix3D(ax.X, ax.Y, ax.Z, 0, bx.X, bx.Y, bx.Z, 0, cz.X, cz.Y, cz.Z, 0, 0, 0, 0, 1);
            if (!matrix.HasInverse) { return cart; }
            matrix.Invert();
            return matrix.Transform(cart);
        }

        /// <summary>
        /// Gives one "X" per species when the file names no elements.
        /// </summary>
        private static List<string> ExpandDefaultElements(int count) {
            List<string> list = new List<string>(count);
            for (int i = 0; i < count; i++) { list.Add("X"); }
            return list;
        }

        /// <summary>
        /// Labels atoms M1, M2, and so on, with no site label. Coordinates and bond atom indices
        /// and orders are copied as given, and no cell is assigned here.
        /// </summary>
        private static CrystalStructure MolToCrystal(MolStructure mol) {
            CrystalStructure structure = new CrystalStructure {
                Title = mol.Title ?? "Molecule",
                SourcePath = string.Empty
            };
            for (int i = 0; i < mol.Atoms.Count; i++) {
                MolAtom atom = mol.Atoms[i];
                structure.Atoms.Add(new CrystalAtom(
                    $"M{i + 1}",
                    atom.Element,
                    new Point3D(atom.X, atom.Y, atom.Z),
                    null));
            }
            foreach (MolBond bond in mol.Bonds) {
                structure.Bonds.Add(new CrystalBond(bond.AtomA, bond.AtomB, bond.Order));
            }
            structure.BondsFromFile = structure.Bonds.Count > 0;
            return structure;
        }

        /// <summary>
        /// Tags are in header order. Each row is the token list of one line, matched to Tags by
        /// index.
        /// </summary>
        private sealed class CifLoop {
            internal List<string> Tags { get; } = new List<string>();
            internal List<List<string>> Rows { get; } = new List<List<string>>();
        }
    }
}
