/*
 * Shared helpers for merging the text pieces of a slide's axis titles into whole titles. The
 * regular expressions sort a trimmed fragment into tick value, rate note, plot label, exponent
 * shard, unit or title word. The predicates combine those tests with rotation and font size to
 * decide whether a piece belongs to a vertical (left) or horizontal (bottom) title. The text
 * helpers restore ion charges, exponents and spacing in the merged title. The COM helpers find
 * shapes again by name and reapply fonts so that unit exponents and charge signs are left out of
 * the base styling. Font-size tests compare each piece with the median size of the chart's text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private const RegexOptions RxIc = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        /// <summary>
        /// Matches a whole tick value: an optional sign (U+2212 included), digits with '.' or ','
        /// as decimal mark or a bare fraction, an optional exponent and a trailing %. Examples are
        /// "−1,5e3%" and ".5".
        /// </summary>
        private static readonly Regex NumericTickRegex = new Regex(
            @"^[+\-−]?(?:\d+(?:[.,]\d+)?|[.,]\d+)(?:[eE][+\-−]?\d+)?%?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches a whole rate note such as "0.5 C", "2C rate" or "C/10", in any letter case.
        /// </summary>
        private static readonly Regex CrateLabelRegex = new Regex(
            @"^(?:\d*\.?\d+\s*C(?:\s*rate)?|C\s*/\s*\d+)$", RxIc);

        /// <summary>
        /// Unanchored and without word boundaries, so a keyword anywhere counts: "Timestamp"
        /// matches through "time".
        /// </summary>
        private static readonly Regex AxisTitleLabelWordRegex = new Regex(
            @"(?:intensity|raman|shift|capacity|voltage|potential|current|time|temperature|wavelength|wavenumber|energy|absorbance|transmittance|reflectance|frequency|cycle|density|concentration|pressure|strain|stress|mass|weight|counts|binding|angle|theta|magnetization|field|resistance|impedance|efficiency|retention|conductivity|强度|容量|电压|电位|电流|时间|温度|波长|波数|能量|频率|浓度|压力|循环)",
            RxIc);

        // "ramanshift" only matches the compacted form, so a spaced "Raman shift (cm-1)" title does
        // not also read as holding both axes' keywords.
        private static readonly Regex HorizontalAxisTitleKeywordRegex = new Regex(
            @"(?:ramanshift|capacity|cycle\s*number|2\s*θ|2\s*theta|binding\s+energy|wavenumber|magnetic\s+field|\btime\b|temperature|strain|比容量|容量|循环)",
            RxIc);

        /// <summary>
        /// These words need word boundaries, so "Amplitude (a.u.)" matches but "amplitudes" does
        /// not.
        /// </summary>
        private static readonly Regex GenericAxisTitlePhraseRegex = new Regex(
            @"\b(?:signal|amplitude|absorption|emission|counts?|magnetization|susceptibility|derivative|normalized|heat\s+flow|current\s+density|conductivity|resistance|efficiency|yield|flux)\b",
            RxIc);

        // Multi-word Latin titles whose spaces were lost when fragments were rejoined, e.g. "HeatFlow".
        private static readonly Regex CompactLatinWordRegex = new Regex(
            @"^[A-Z]?[a-z]{2,}(?:[A-Z][a-z]{2,}){1,3}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Recognises a finished potential title that already names its reference, such as
        /// "Potential (V vs. Li/Li+)" or "Ewe (V versus SHE)". Full-width brackets also count.
        /// </summary>
        private static readonly Regex CompletePotentialTitleRegex = new Regex(
            @"(?:potential|电位|电势|\bE(?:we)?)\s*[\(（]\s*V\s*(?:vs\.?|versus)\s*[^\)）]+[\)）]", RxIc);

        /// <summary>
        /// A voltage title with V or mV in brackets, such as "Voltage (mV)". The \b rejects text
        /// like "Voltage (Vs)".
        /// </summary>
        private static readonly Regex CompleteVoltageTitleRegex = new Regex(
            @"(?:voltage|电压)\s*[\(（]\s*m?V\b[^\)）]*[\)）]", RxIc);

        /// <summary>
        /// Flags text that looks mangled by rejoining: letters, two or more digits, then letters
        /// ("ab12cd"), or any run of five digits.
        /// </summary>
        private static readonly Regex CorruptedTitleDigitsRegex = new Regex(
            @"[A-Za-z]{2,}\d{2,}[A-Za-z]{2,}|\d{5,}", RegexOptions.CultureInvariant);

        /// <summary>
        /// The whole text is a single exponent shard: a signed power such as "-1" or "−2",
        /// superscripts such as "⁻¹", or a one- or two-letter unit with its power such as "g-1".
        /// Each form may end in a closing bracket.
        /// </summary>
        private static readonly Regex ExponentTextRegex = new Regex(
            @"^(?:[\-−⁻]\s*[0-9¹²³]{1,2}|[⁺⁻⁰¹²³⁴⁵⁶⁷⁸⁹]+|[A-Za-z]{1,2}\s*[\-−⁻]\s*[0-9¹²³])[\)）]?$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Finds an ion with its charge, such as "Li+". There is no word boundary, so it also
        /// matches inside longer text.
        /// </summary>
        private static readonly Regex IonChargePlusRunRegex = new Regex(
            @"(?:Na|Li|K|Mg|Ca|Zn|Al|Ag|Cu|Fe|H)\+", RegexOptions.CultureInvariant);

        /// <summary>
        /// \1 requires the same element on both sides ("Li/Li", not "Li/Na"). The lookahead rejects
        /// a pair that is already followed by a plus sign.
        /// </summary>
        private static readonly Regex IonReferencePairRegex = new Regex(
            @"\b(Na|Li|K|Mg|Ca|Zn|Al|Ag|Cu|Fe)\s*/\s*\1\b(?!\s*[+＋⁺])", RegexOptions.CultureInvariant);

        /// <summary>
        /// Captures an exponent written between mAh and g, as in "mAh-1 g" or "mAh −1 g".
        /// </summary>
        private static readonly Regex MahExponentBeforeGRegex = new Regex(
            @"mAh\s*([\-−⁻]\s*1)\s*g\b", RegexOptions.CultureInvariant);

        /// <summary>
        /// The groups are the bracket contents, the sign, the digits and the rest, for an exponent
        /// that follows a closing bracket, e.g. "(mAh g)-1".
        /// </summary>
        private static readonly Regex ParenThenExponentRegex = new Regex(
            @"\(([^()]*?)\)\s*([\-−⁻])\s*(\d+)(.*)$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The same case with a Unicode superscript exponent after the bracket, e.g. "(cm)⁻¹".
        /// </summary>
        private static readonly Regex ParenThenUnicodeSupRegex = new Regex(
            @"\(([^()]*?)\)\s*([⁻⁺]?[⁰¹²³⁴⁵⁶⁷⁸⁹]+)", RegexOptions.CultureInvariant);

        /// <summary>
        /// Whole-text labels drawn inside a plot: bracketed indices like "(002)", "2D", "G band",
        /// "D′ peak", symmetry labels like "A1g" or "Eg", and "D+G".
        /// </summary>
        private static readonly Regex PlotPeakLabelRegex = new Regex(
            @"^(?:\(\d{2,3}\)|2D|[DG]['′]?\s*(?:band|peak)|[AEBT]\d?[gu]|D\s*\+\s*(?:G|D['′]))$", RxIc);

        // "(units) Label" with an optional unit tail after the label, e.g. "(mAh) Specific capacity g-1".
        private static readonly Regex UnitsParenBeforeLabelRegex = new Regex(
            @"^[\(（]([^\)）]*)[\)）]\s*([^\(\)（）\d\-−⁻]+?)\s*([A-Za-z]{0,3}\s*[\-−⁻]\s*\d)?$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Each character's position in this string is its digit value, so '³' is found at index 3.
        /// </summary>
        private const string SuperscriptDigits = "⁰¹²³⁴⁵⁶⁷⁸⁹";

        private static double Median(IReadOnlyList<double> values)
        {
            // An empty list gives 0. The font-size tests in this file need a median above 0.5, so
            // they are then skipped.
            if (values == null || values.Count == 0)
                return 0;
            var sorted = values.OrderBy(v => v).ToList();
            int mid = sorted.Count / 2;
            // An even count averages the two middle values: {10, 12, 14, 20} gives (12 + 14) / 2 =
            // 13.
            return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) * 0.5;
        }

        /// <summary>
        /// Inclusive at both ends: a span starting at 0 with length 5 overlaps [5, 9] because 5
        /// &gt;= 5.
        /// </summary>
        private static bool Overlaps1D(double start, double length, double min, double max)
        {
            return start + length >= min && start <= max;
        }

        private static bool IsOpenParenOnly(string text)
        {
            string t = (text ?? string.Empty).Trim();
            return t == "(" || t == "（";
        }

        private static bool IsCloseParenOnly(string text)
        {
            string t = (text ?? string.Empty).Trim();
            return t == ")" || t == "）";
        }

        private static bool IsChargePlusOnly(string text)
        {
            string t = (text ?? string.Empty).Trim();
            return t == "+" || t == "＋" || t == "⁺";
        }

        private static bool IsChargePlusOrphanFragment(string text)
        {
            return IsChargePlusOnly(text);
        }

        /// <summary>A title (six characters or more) that already carries an ion charge such as "Li+".</summary>
        private static bool IsChargedAxisTitle(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // Superscripts become ASCII and full-width plus becomes '+' first, so "Li⁺" and "Li＋"
            // match the "Li+" pattern too.
            return t.Length >= 6 && IonChargePlusRunRegex.IsMatch(ConvertUnicodeExponentsToComSuperscriptAscii(t).Replace('＋', '+'));
        }

        private static bool IsChargedAxisTitleCandidate(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // The same test as IsChargedAxisTitle, but it accepts text from two characters, so a
            // short piece like "K+" qualifies.
            return t.Length >= 2 && IonChargePlusRunRegex.IsMatch(ConvertUnicodeExponentsToComSuperscriptAscii(t).Replace('＋', '+'));
        }

        /// <summary>The charged piece, without its plus signs, repeats part of the fragment's text.</summary>
        private static bool AxisTitleCompletesFragment(string fragmentText, string chargedText)
        {
            string frag = Regex.Replace(fragmentText ?? string.Empty, @"\s+", string.Empty);
            string charged = Regex.Replace(chargedText ?? string.Empty, @"[\s+＋⁺]+", string.Empty);
            // For the fragment "Potential (V vs. Li/Li)" and the charged piece "Li+": the fragment
            // without spaces is "Potential(Vvs.Li/Li)" and the charged text becomes "Li". That is
            // 2 characters and occurs in the longer fragment, so the result is true.
            return charged.Length >= 2 && frag.Length > charged.Length
                && frag.IndexOf(charged, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Adds the missing "+" to a reference couple such as "Li/Li" when the title has no plus sign.</summary>
        private static string EnsureIonChargePlusInAxisTitle(string text)
        {
            string t = text ?? string.Empty;
            // Text that already contains any form of plus sign is returned unchanged, so a charge
            // is not added twice.
            if (t.IndexOf('+') >= 0 || t.IndexOf('＋') >= 0 || t.IndexOf('⁺') >= 0)
                return t;
            var m = IonReferencePairRegex.Match(t);
            // Inserts "+" after the first matching pair only: "E (V vs. Li/Li)" becomes "E (V vs.
            // Li/Li+)".
            return m.Success ? t.Substring(0, m.Index + m.Length) + "+" + t.Substring(m.Index + m.Length) : t;
        }

        private static string ConvertUnicodeExponentsToComSuperscriptAscii(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text ?? string.Empty;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A superscript digit is replaced by '0' plus its index in SuperscriptDigits, so
                // '³' becomes '3'.
                int d = SuperscriptDigits.IndexOf(c);
                // The U+2212 minus becomes '-' only when a decimal digit follows it, as in "−1".
                // The superscript minus is always converted.
                if (d >= 0) sb.Append((char)('0' + d));
                else if (c == '⁻' || (c == '−' && i + 1 < text.Length && char.IsDigit(text[i + 1]))) sb.Append('-');
                else if (c == '⁺') sb.Append('+');
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Tidies a merged title: spacing, units written before the label, exponents outside brackets.</summary>
        private static string FinalizeAxisTitleText(string text)
        {
            string t = Regex.Replace((text ?? string.Empty).Trim(), @"\s+", " ");
            if (t.Length == 0)
                return t;
            // Units and exponents are moved first, so the bracket and spacing rules below also
            // tidy the text those two steps produce.
            t = NormalizeUnitsBeforeLabel(t);
            t = FixExponentInsideParentheses(t);
            // Removes spaces just inside brackets (this line and the next): "( mAh g )" becomes
            // "(mAh g)".
            t = Regex.Replace(t, @"([\(（])\s+", "$1");
            t = Regex.Replace(t, @"\s+([\)）])", "$1");
            // Puts one space between a Latin or CJK letter and an opening bracket: "Time(s)"
            // becomes "Time (s)".
            t = Regex.Replace(t, @"([A-Za-z\u4e00-\u9fff])([\(（])", "$1 $2");
            // Rejoins a unit with its minus-one power: "g -1" becomes "g-1". The \b leaves "g -12"
            // unchanged.
            t = Regex.Replace(t, @"([A-Za-z])\s+([\-−]1)\b", "$1$2");
            return t.Trim();
        }

        private static bool IsExponentFragment(TextFragment f, double medianFontPt)
        {
            string t = (f?.Text ?? string.Empty).Trim();
            if (t.Length == 0)
                return false;
            // Text that already looks like an exponent counts at any size. Otherwise, with a
            // median of 12 pt, a 9 pt "2" qualifies (at most 9.6 pt) and a 10 pt one does not.
            if (IsLikelyAxisExponentText(t))
                return true;
            // A tiny run of digits or signs set clearly smaller than the body is a superscript.
            return t.Length <= 3
                   && medianFontPt > 0.5 && f.FontSizePt > 0.5f && f.FontSizePt <= medianFontPt * 0.8
                   && t.All(c => char.IsDigit(c) || "+-−⁻⁺".IndexOf(c) >= 0 || SuperscriptDigits.IndexOf(c) >= 0);
        }

        private static bool IsTitleLabelFragment(TextFragment f, double medianFontPt)
        {
            string t = (f?.Text ?? string.Empty).Trim();
            // Ticks, plot labels and exponent shards are ruled out before any letter test,
            // whatever their size.
            if (t.Length < 2 || IsLikelyTickOrPlotLabel(t) || IsLikelyAxisExponentText(t))
                return false;
            int letters = t.Count(char.IsLetter);
            // A whole bracketed unit such as "(s)" or "(a.u.)" is part of the title.
            if (letters >= 1 && Regex.IsMatch(t, @"^[\(（][^\(\)（）]{1,12}[\)）]$"))
                return true;
            // Single-letter text such as "V" is rejected here unless it matched the bracketed-unit
            // rule above.
            if (letters < 2)
                return false;
            // Much smaller text than the chart's body is a label inside the plot, not a title.
            if (medianFontPt > 0.5 && f.FontSizePt > 0.5f && f.FontSizePt < medianFontPt * 0.6)
                return false;
            // Any text with three or more letters passes, so the keyword test decides only for
            // two-letter text.
            return AxisTitleLabelWordRegex.IsMatch(t) || letters >= 3;
        }

        private static bool IsStrongAxisTitleLabel(TextFragment f)
        {
            string t = (f?.Text ?? string.Empty).Trim();
            return t.Count(char.IsLetter) >= 3
                   && (AxisTitleLabelWordRegex.IsMatch(t)
                       || HorizontalAxisTitleKeywordRegex.IsMatch(t)
                       || VerticalAxisTitleKeywordRegex.IsMatch(t));
        }

        private static bool IsAxisTitleSeedFragment(TextFragment f)
        {
            string t = (f?.Text ?? string.Empty).Trim();
            // Unlike IsStrongAxisTitleLabel, a vertical-axis keyword alone does not make a seed.
            return t.Count(char.IsLetter) >= 3
                   && (AxisTitleLabelWordRegex.IsMatch(t) || HorizontalAxisTitleKeywordRegex.IsMatch(t));
        }

        private static double ScoreImportVerticalTitleSeed(TextFragment f)
        {
            if (f == null)
                return -1;
            string t = (f.Text ?? string.Empty).Trim();
            // "Intensity" (9 letters) at 10 pt scores 9 × 2 + 10 = 28 when upright. The same piece
            // rotated vertical scores 128, plus 60 more if it also looks like a vertical title.
            double score = t.Count(char.IsLetter) * 2 + f.FontSizePt;
            if (IsVerticalRotation(f.Rotation)) score += 100;
            if (FragmentLooksLikeVerticalAxisTitle(f)) score += 60;
            return score;
        }

        /// <summary>Left / vertical title piece for the preview count.</summary>
        private static bool IsAxisTitleMergeCandidate(TextFragment f, double medianFontPt)
        {
            return IsEligibleAxisTitlePiece(f, medianFontPt)
                   && !IsLikelyPlotInteriorAnnotation(f)
                   && (IsVerticalRotation(f.Rotation) || FragmentLooksLikeVerticalAxisTitle(f));
        }

        /// <summary>Bottom-row (horizontal) title piece for the preview count.</summary>
        private static bool IsBottomAxisTitleRowCandidate(TextFragment f, double medianFontPt)
        {
            // Rate notes and text that reads as a vertical title are dropped, even when the piece
            // is upright and otherwise eligible.
            return IsAxisTitleHorizontalLikeRotation(f.Rotation)
                   && IsEligibleAxisTitlePiece(f, medianFontPt)
                   && !IsLikelyCrateOrRateAnnotation(f)
                   && !IsLikelyPlotInteriorAnnotation(f)
                   && !FragmentLooksLikeVerticalAxisTitle(f);
        }

        private static bool IsBottomHorizontalTitleCandidate(TextFragment f)
        {
            string t = (f?.Text ?? string.Empty).Trim();
            // Looser than IsBottomAxisTitleRowCandidate: only emptiness, rotation, pure tick
            // numbers and the plot-interior test apply.
            return t.Length > 0
                   && IsHorizontalRotation(f.Rotation)
                   && !IsPureNumericAxisTickLabel(t)
                   && !IsLikelyPlotInteriorAnnotation(f);
        }

        /// <summary>A piece that is only the wavenumber unit: "(cm", "cm-1)", "(cm⁻¹)".</summary>
        private static bool IsStrictMetricUnitRun(TextFragment f)
        {
            string t = (f?.Text ?? string.Empty).Trim();
            // Case-insensitive, and spaces are allowed between the parts, so "( cm - 1 )"
            // qualifies while "cm-2" does not.
            return Regex.IsMatch(t, @"^[\(（]?\s*cm\s*(?:[\-−⁻]\s*[1¹])?\s*[\)）]?$", RxIc);
        }

        /// <summary>The rest of a split Raman-shift title: its words, brackets and exponent shards.</summary>
        private static bool IsHorizontalUnitRemainderRun(TextFragment f)
        {
            string t = (f?.Text ?? string.Empty).Trim();
            // A piece accepted by IsStrictMetricUnitRun never counts as a remainder, so the two
            // tests never both hold.
            if (t.Length == 0 || IsStrictMetricUnitRun(f))
                return false;
            return FragmentLooksLikeHorizontalAxisTitle(f)
                   || t.IndexOf("raman", StringComparison.OrdinalIgnoreCase) >= 0
                   || t.IndexOf("shift", StringComparison.OrdinalIgnoreCase) >= 0
                   || IsOpenParenOnly(t) || IsCloseParenOnly(t)
                   || IsLikelyAxisExponentText(t);
        }

        private static bool FragmentLooksLikeBottomAxisTitle(TextFragment f)
        {
            if (f == null || !IsAxisTitleHorizontalLikeRotation(f.Rotation))
                return false;
            string t = (f.Text ?? string.Empty).Trim();
            if (t.Length == 0 || IsPureNumericAxisTickLabel(t) || IsLikelyPlotInteriorAnnotation(f))
                return false;
            // A "Raman shift" piece is accepted before the vertical-title check, so it counts as a
            // bottom title even if it would also look vertical.
            if (Regex.IsMatch(t, @"raman\s*shift", RxIc))
                return true;
            if (FragmentLooksLikeVerticalAxisTitle(f))
                return false;
            return FragmentLooksLikeHorizontalAxisTitle(f)
                   || (t.Count(char.IsLetter) >= 3 && AxisTitleLabelWordRegex.IsMatch(t));
        }

        private static bool FragmentLooksLikeBottomAxisUnitTail(TextFragment f)
        {
            if (f == null || !IsAxisTitleHorizontalLikeRotation(f.Rotation))
                return false;
            string t = (f.Text ?? string.Empty).Trim();
            // Once the piece is upright, a unit or bracket shard qualifies by its text alone, with
            // no keyword needed.
            return IsUnitLikeFragment(t) || IsOpenParenOnly(t) || IsCloseParenOnly(t)
                   || IsLikelyAxisExponentText(t) || TextContainsStandaloneCmUnit(t);
        }

        private static bool FragmentLooksLikeBottomHorizontalTitleOrTail(TextFragment f)
        {
            return FragmentLooksLikeBottomAxisTitle(f) || FragmentLooksLikeBottomAxisUnitTail(f);
        }

        /// <summary>
        /// Keeps left-to-right order, but a superscript piece that starts inside the span of the
        /// piece before it follows that piece, so "cm" + "-1" never reads "-1cm".
        /// </summary>
        private static List<TextFragment> ReorderHorizontalAxisFragments(List<TextFragment> ordered, double medianFontPt)
        {
            var result = new List<TextFragment>(ordered.Count);
            foreach (var f in ordered)
            {
                int at = result.Count;
                // A non-superscript piece that starts left of the midpoint of the superscript
                // before it moves ahead of it, and past any further superscripts it also starts
                // left of. For example, "-1" at Left 8 with Width 6 followed by "x" at Left 9
                // gives "x", "-1", since 9 < 8 + 3.
                while (at > 0 && result[at - 1].IsSuperscriptLike && !f.IsSuperscriptLike
                       && f.Left < result[at - 1].Left + result[at - 1].Width * 0.5)
                    at--;
                result.Insert(at, f);
            }
            return result;
        }

        private static List<MergeSegment> BuildMergeSegments(IReadOnlyList<TextFragment> ordered, double medianFontPt)
        {
            var segments = new List<MergeSegment>();
            foreach (var f in ordered ?? Array.Empty<TextFragment>())
            {
                string t = (f?.Text ?? string.Empty).Trim();
                // Tick numbers and rate notes are dropped. Every other non-empty piece is kept in
                // its given order with its shape name.
                if (t.Length == 0 || IsPureNumericAxisTickLabel(t) || IsLikelyCrateOrRateAnnotation(f))
                    continue;
                segments.Add(new MergeSegment { Text = t, ShapeName = f.ShapeName });
            }
            return segments;
        }

        internal static List<string> CollectValidShapeNames(IEnumerable<Shape> shapes)
        {
            var names = new List<string>();
            // The comparison ignores case, so names differing only in case are listed once,
            // keeping the first spelling.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var shape in shapes ?? Array.Empty<Shape>())
            {
                try
                {
                    string name = shape?.Name;
                    if (!string.IsNullOrEmpty(name) && seen.Add(name))
                        names.Add(name);
                }
                catch
                {
                    // A deleted shape throws on Name and is skipped.
                }
            }
            return names;
        }

        /// <summary>Finds each named shape again; with none found, the roots themselves are returned.</summary>
        private static List<Shape> ResolveShapesByName(Slide slide, IReadOnlyList<string> names, IReadOnlyList<Shape> roots)
        {
            var result = new List<Shape>();
            foreach (var name in names ?? Array.Empty<string>())
            {
                // Names that cannot be found are skipped, and a shape found under two names is
                // added only once.
                var sh = TryFindShapeByName(slide, roots, name);
                if (sh != null && !result.Contains(sh))
                    result.Add(sh);
            }
            // If no name resolves, the starting roots come back, so the caller gets those shapes
            // rather than an empty list.
            return result.Count > 0 ? result : (roots ?? Array.Empty<Shape>()).ToList();
        }

        private static Shape FindShapeByNameRecursive(Shape root, string shapeName)
        {
            if (root == null || string.IsNullOrEmpty(shapeName))
                return null;
            try
            {
                // An exact, case-sensitive match, unlike the case-insensitive de-duplication in
                // CollectValidShapeNames.
                if (string.Equals(root.Name, shapeName, StringComparison.Ordinal))
                    return root;
                if (!IsGroupShape(root))
                    return null;
                // Depth-first: the first match in GroupItems order wins. A COM error while reading
                // this shape or listing its items returns null for this level.
                foreach (Shape child in root.GroupItems)
                {
                    var match = FindShapeByNameRecursive(child, shapeName);
                    if (match != null)
                        return match;
                }
            }
            catch
            {
            }
            return null;
        }

        private static void ApplyFontProfile(dynamic textRange, FontProfile profile)
        {
            if (textRange == null || profile == null)
                return;
            ApplyFontProfileBaseOnly(textRange, profile);
            // Bold is set on top of the base profile, and a failure to set it is ignored.
            try { textRange.Font.Bold = profile.Bold; } catch { }
        }

        /// <summary>Positions (0-based) of "-1" unit exponents and ion-charge "+" signs in the text.</summary>
        private static bool[] MarkExponentRuns(string text)
        {
            var marks = new bool[text.Length];
            // Each search resumes two characters past the last hit, so "-1-1" is checked at index
            // 0 and again at index 2. ShouldApplyUnitExponentSuperscript decides each occurrence.
            for (int i = text.IndexOf("-1", StringComparison.Ordinal); i >= 0; i = text.IndexOf("-1", i + 2, StringComparison.Ordinal))
            {
                if (ShouldApplyUnitExponentSuperscript(text, i, 2))
                    marks[i] = marks[i + 1] = true;
            }
            foreach (Match m in IonChargePlusRunRegex.Matches(text))
                marks[m.Index + m.Length - 1] = true;
            return marks;
        }

        private static void ApplyBaseFontExcludingExponentRuns(dynamic textRange, string text, FontProfile baseFont)
        {
            if (textRange == null || string.IsNullOrEmpty(text) || baseFont == null)
                return;
            var marks = MarkExponentRuns(text);
            int i = 0;
            while (i < text.Length)
            {
                if (marks[i]) { i++; continue; }
                int start = i;
                while (i < text.Length && !marks[i]) i++;
                try
                {
                    // Each unmarked run is styled as one block, and Characters counts from 1,
                    // hence start + 1. For "mAh g-1" with "-1" marked at 5–6, only Characters(1,
                    // 5) is styled.
                    dynamic run = textRange.Characters(start + 1, i - start);
                    // Superscript is cleared only on unmarked runs, so marked exponents and charge
                    // signs keep their existing superscript setting.
                    run.Font.Superscript = 0;
                    ApplyFontProfileBaseOnly(run, baseFont);
                    run.Font.Bold = baseFont.Bold;
                }
                catch
                {
                }
            }
        }

        /// <summary>The font of the first body (non-exponent) letter; the fallback when it cannot be read.</summary>
        private static FontProfile CaptureAxisTitleBodyFont(dynamic textRange, string text, FontProfile fallback = null)
        {
            if (textRange == null || string.IsNullOrEmpty(text))
                return fallback;
            var marks = MarkExponentRuns(text);
            // FirstOrDefault gives 0 when there is no unmarked letter or digit, so the first
            // character is sampled instead.
            int index = Enumerable.Range(0, text.Length).FirstOrDefault(i => !marks[i] && char.IsLetterOrDigit(text[i]));
            FontProfile body = null;
            try { body = CaptureFontProfileFromTextRange(textRange.Characters(index + 1, 1)); } catch { }
            // A size of 0.5 pt or less counts as unreadable, the same as a failed read.
            if (body == null || body.Size <= 0.5f)
                return fallback;
            // Cleared so the captured profile describes plain body text even when the sampled
            // character was a superscript.
            body.Superscript = 0;
            return body;
        }
    }
}
