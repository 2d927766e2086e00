/*
 * Expands the asymmetric-unit atoms of a CIF structure into a full set of fractional positions by
 * applying each symmetry operation string to each atom. An operation such as "-y,x-y,z+1/2" is
 * split into three axis expressions, each expression into signed terms, and each term is evaluated
 * as an axis letter, a coefficient times an axis letter, or a constant, fractions included.
 * Results are wrapped into [0,1) and a second atom of the same element at the same rounded
 * position is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EVNERIA.Services.Cif
{
    /// <summary>
    /// 由解析得到的对称操作将非对称单元原子展开为完整胞内原子坐标。
    /// </summary>
    internal static class CifSymmetryExpander
    {
        private static readonly Regex FractionToken = new Regex(@"[-+]?\d+/\d+|[-+]?\d*\.?\d+", RegexOptions.Compiled);

        internal static List<(string Label, string OriginalLabel, string Element, double X, double Y, double Z)> Expand(
            IReadOnlyList<(string Label, string Element, double X, double Y, double Z)> atoms,
            IReadOnlyList<string> symmetryOps)
        {
            // Null or empty atom input gives an empty list; with no operations each atom is
            // returned unchanged with its own label as OriginalLabel.
            if (atoms == null || atoms.Count == 0)
            {
                return new List<(string, string, string, double, double, double)>();
            }

            if (symmetryOps == null || symmetryOps.Count == 0)
            {
                return atoms.Select(a => (a.Label, a.Label, a.Element, a.X, a.Y, a.Z)).ToList();
            }

            var expanded = new List<(string Label, string OriginalLabel, string Element, double X, double Y, double Z)>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var source in atoms)
            {
                foreach (string op in symmetryOps)
                {
                    // An operation that fails to parse is skipped; the remaining operations still
                    // apply.
                    if (!TryApplyOperation(op, source.X, source.Y, source.Z, out double x, out double y, out double z))
                    {
                        continue;
                    }

                    x = WrapFraction(x);
                    y = WrapFraction(y);
                    z = WrapFraction(z);
                    // The key is element plus the three coordinates at four decimals in invariant
                    // culture, so positions that round to the same four-decimal string collapse
                    // into one atom.
                    string key = source.Element + "|" + x.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "|" + y.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture) + "|" + z.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture);
                    if (!seen.Add(key))
                    {
                        continue;
                    }

                    // Labels use the running count of the whole output list, not a per-atom count:
                    // if the first atom yields Fe1_0 and Fe1_1, the next atom's first copy is
                    // O1_2.
                    expanded.Add((source.Label + "_" + expanded.Count, source.Label, source.Element, x, y, z));
                }
            }

            // If no operation produced a position, the input atoms come back as they were, without
            // wrapping.
            return expanded.Count > 0 ? expanded : atoms.Select(a => (a.Label, a.Label, a.Element, a.X, a.Y, a.Z)).ToList();
        }

        internal static bool TryApplyOperation(string op, double x, double y, double z, out double ox, out double oy, out double oz)
        {
            ox = oy = oz = 0;
            if (string.IsNullOrWhiteSpace(op))
            {
                return false;
            }

            // Surrounding single or double quotes are removed before splitting; anything other
            // than exactly three comma-separated parts fails.
            op = op.Trim().Trim('\'', '"');
            string[] axes = op.Split(new[] { ',' });
            if (axes.Length != 3)
            {
                return false;
            }

            // For (0.1, 0.2, 0.3) the operation -y,x-y,z+1/2 gives (-0.2, -0.1, 0.8) here; Expand
            // later wraps this to (0.8, 0.9, 0.8).
            if (!TryEvalAxis(axes[0], x, y, z, out ox) ||
                !TryEvalAxis(axes[1], x, y, z, out oy) ||
                !TryEvalAxis(axes[2], x, y, z, out oz))
            {
                return false;
            }

            return true;
        }

        private static bool TryEvalAxis(string expr, double x, double y, double z, out double value)
        {
            value = 0;
            // All spaces are removed, so "x - y" and "x-y" evaluate the same; an empty axis fails
            // the whole operation.
            expr = expr.Trim().Replace(" ", string.Empty);
            if (expr.Length == 0)
            {
                return false;
            }

            // The axis value is the sum of its terms; one bad term fails the axis.
            foreach (var term in SplitSignedTerms(expr))
            {
                if (!TryEvalTerm(term, x, y, z, out double t))
                {
                    return false;
                }

                value += t;
            }

            return true;
        }

        private static IEnumerable<string> SplitSignedTerms(string expr)
        {
            var terms = new List<string>();
            string cur = string.Empty;
            for (int i = 0; i < expr.Length; i++)
            {
                char c = expr[i];
                // A sign starts a new term only once the current one is non-empty, so a leading
                // sign stays with the first term: "-x+1/2" splits into "-x" and "+1/2".
                if ((c == '+' || c == '-') && cur.Length > 0)
                {
                    terms.Add(cur);
                    cur = c.ToString();
                }
                else
                {
                    cur += c;
                }
            }

            if (cur.Length > 0)
            {
                terms.Add(cur);
            }

            return terms;
        }

        /// <summary>
        /// Handles a bare axis letter, a coefficient followed by an axis letter ("2x"), or a
        /// numeric constant. Letters are matched without regard to case.
        /// </summary>
        private static bool TryEvalTerm(string term, double x, double y, double z, out double value)
        {
            value = 0;
            term = term.Trim().ToLowerInvariant();
            if (term.Length == 0)
            {
                return false;
            }

            // After the sign is removed, the remaining text alone decides whether the term is a
            // letter, a scaled letter or a constant.
            double sign = 1;
            if (term[0] == '+')
            {
                term = term.Substring(1);
            }
            else if (term[0] == '-')
            {
                sign = -1;
                term = term.Substring(1);
            }

            if (term.Length == 0)
            {
                return false;
            }

            if (term == "x")
            {
                value = sign * x;
                return true;
            }

            if (term == "y")
            {
                value = sign * y;
                return true;
            }

            if (term == "z")
            {
                value = sign * z;
                return true;
            }

            // A coefficient before the letter is read by ParseNumericPrefix: "2x" gives 2·x and
            // "1/2y" gives 0.5·y.
            if (term.EndsWith("x", StringComparison.Ordinal))
            {
                double coef = ParseNumericPrefix(term.Substring(0, term.Length - 1));
                value = sign * coef * x;
                return true;
            }

            if (term.EndsWith("y", StringComparison.Ordinal))
            {
                double coef = ParseNumericPrefix(term.Substring(0, term.Length - 1));
                value = sign * coef * y;
                return true;
            }

            if (term.EndsWith("z", StringComparison.Ordinal))
            {
                double coef = ParseNumericPrefix(term.Substring(0, term.Length - 1));
                value = sign * coef * z;
                return true;
            }

            if (TryParseNumber(term, out double constant))
            {
                value = sign * constant;
                return true;
            }

            return false;
        }

        /// <summary>
        /// An empty prefix means 1 and a lone minus means -1; a prefix that does not parse also
        /// falls back to 1 instead of failing the term.
        /// </summary>
        private static double ParseNumericPrefix(string prefix)
        {
            if (string.IsNullOrEmpty(prefix) || prefix == "+")
            {
                return 1;
            }

            if (prefix == "-")
            {
                return -1;
            }

            if (TryParseNumber(prefix, out double v))
            {
                return v;
            }

            return 1;
        }

        private static bool TryParseNumber(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // A fraction like "1/2" is divided out; a zero or unparsable denominator falls through
            // to a plain parse, which fails for text containing '/'.
            if (text.Contains("/"))
            {
                var parts = text.Split('/');
                if (parts.Length == 2 &&
                    double.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double a) &&
                    double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double b) &&
                    Math.Abs(b) > 1e-12)
                {
                    value = a / b;
                    return true;
                }
            }

            return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Maps into [0,1): -0.25 becomes 0.75 and 1.25 becomes 0.25. Values that round to 1 at
        /// four decimals become 0, so 0.99997 and 0 give the same dedup key.
        /// </summary>
        private static double WrapFraction(double v)
        {
            // C#'s % keeps the dividend's sign, so -0.25 % 1.0 is -0.25 and needs the +1 below.
            v %= 1.0;
            if (v < 0)
            {
                v += 1.0;
            }

            if (v >= 0.99995)
            {
                v = 0.0;
            }

            return v;
        }
    }
}
