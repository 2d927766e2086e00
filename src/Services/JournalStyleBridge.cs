/*
 * Copies a loaded JournalTemplate's layout, subpanel-label and title settings onto the caller's
 * ArrangeOptions, LabelOptions and TitleOptions. A target property is overwritten only when the
 * template supplies a usable value, so blank or zero fields leave the current options alone. The
 * three public Apply methods are independent of each other, and each one returns silently on a
 * null template or target. Text values from the library file are matched loosely: they are
 * trimmed, lower-cased, and may use either snake_case or joined spellings. Font names take effect
 * only when InstalledFontNames finds them. A label pattern is folded onto a built-in
 * LabelTemplateKind when one matches, and is otherwise stored as a custom pattern.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>Maps the active <see cref="JournalTemplate"/> to arrange / label / title defaults.</summary>
    internal static class JournalStyleBridge
    {
        public static void ApplyToArrangeOptions(JournalTemplate j, ArrangeOptions o)
        {
            if (j == null || o == null) return;
            // Resolved spacing is in millimetres, but ArrangeOptions takes centimetres, so the
            // value is divided by ten: a 2.5 mm gap becomes 0.25 cm. The 1e-9 threshold treats
            // zero, meaning unset, as no change.
            double col = j.ResolvedColumnSpacingMm;
            double row = j.ResolvedRowSpacingMm;
            if (col > 1e-9) o.ColumnGapCm = col / 10.0;
            if (row > 1e-9) o.RowGapCm = row / 10.0;
            // A column count of zero or less means the template has no preference.
            if (j.DefaultColumns > 0) o.Columns = j.DefaultColumns;
            if (!string.IsNullOrWhiteSpace(j.DefaultArrangeMode))
            {
                // Both spellings of each mode are accepted, so "Uniform_Width" and "uniformwidth"
                // map the same way. Any other non-blank text, including "uniform_height" or a
                // typo, falls to UniformHeight. A blank value skips the switch and keeps the
                // current mode.
                string m = (j.DefaultArrangeMode ?? string.Empty).Trim().ToLowerInvariant();
                switch (m)
                {
                    case "uniform_width":
                    case "uniformwidth":
                        o.ArrangeMode = PictureArrangeMode.UniformWidth;
                        break;
                    case "original_size_grid":
                    case "originalsizegrid":
                        o.ArrangeMode = PictureArrangeMode.OriginalSizeGrid;
                        break;
                    case "position_row_fit_total_width":
                    case "positionrowfittotalwidth":
                        o.ArrangeMode = PictureArrangeMode.PositionRowFitTotalWidth;
                        break;
                    default:
                        o.ArrangeMode = PictureArrangeMode.UniformHeight;
                        break;
                }
            }
        }

        public static void ApplyToLabelOptions(JournalTemplate j, LabelOptions o)
        {
            if (j == null || o == null) return;

            // The label pattern is rebuilt only when the template says something about labels;
            // otherwise Template and any custom pattern are kept as they are.
            if (HasJournalLabelStyle(j))
            {
                string caseToken = IsLowerCase(j.LabelCase) ? "{a}" : "{A}";
                // Example: prefix "(", suffix ")" and LabelCase "lower" give "({a})", which maps
                // to LowerParen. Prefix "[" and suffix "]" give "[{a}]", which matches no kind and
                // is kept as a custom pattern.
                string pattern = (j.LabelPrefix ?? string.Empty) + caseToken + (j.LabelSuffix ?? string.Empty);
                // Any custom template id chosen earlier is dropped so that the journal's pattern
                // takes effect.
                o.CustomTemplateId = null;
                LabelTemplateKind kind;
                if (TryMapPatternToKind(pattern, out kind))
                {
                    o.Template = kind;
                    o.CustomTemplatePattern = null;
                }
                else
                {
                    // For an unmatched pattern the kind is only a fallback; CustomTemplatePattern
                    // carries the real format.
                    o.Template = LabelTemplateKind.LowerParen;
                    o.CustomTemplatePattern = pattern;
                }
            }

            // The minimum size is raised first, and then an explicit LabelFontSizePt replaces the
            // size outright, even below the minimum. With minimum 6, current 5 and label size 8,
            // the result is 8; with no label size it is 6.
            if (j.MinFontSizePt > 0 && o.FontSizePt < j.MinFontSizePt)
                o.FontSizePt = j.MinFontSizePt;

            if (j.LabelFontSizePt > 0)
                o.FontSizePt = (float)j.LabelFontSizePt;

            // The face preference is LabelFontName, then MainFont, then AxisFont. The first
            // non-blank one is chosen even if it is not installed; in that case FontName is left
            // unchanged and the next candidate is not tried.
            string labelFace = !string.IsNullOrWhiteSpace(j.LabelFontName)
                ? j.LabelFontName
                : !string.IsNullOrWhiteSpace(j.MainFont) ? j.MainFont : j.AxisFont;
            if (!string.IsNullOrWhiteSpace(labelFace))
            {
                string face = labelFace.Trim();
                if (InstalledFontNames.IndexOfName(face) >= 0)
                    o.FontName = face;
            }

            // Null means the library file omitted LabelBold, so the current weight stays.
            if (j.LabelBold.HasValue)
                o.Bold = j.LabelBold.Value;

            LabelAnchor anch;
            // Unrecognised or empty anchor text leaves the existing anchor.
            if (TryMapAnchor(j.LabelAnchor, out anch))
                o.Anchor = anch;
        }

        public static void ApplyToTitleOptions(JournalTemplate j, TitleOptions o)
        {
            if (j == null || o == null) return;

            // The caption prefix only fills an empty title, so text that is already set is never
            // replaced.
            if (!string.IsNullOrWhiteSpace(j.CaptionPrefix) && string.IsNullOrWhiteSpace(o.Text))
                o.Text = j.CaptionPrefix;

            // A non-blank TitleFontName that is not installed does not fall back to MainFont; the
            // font stays as it was.
            if (!string.IsNullOrWhiteSpace(j.TitleFontName))
            {
                string tf = j.TitleFontName.Trim();
                if (InstalledFontNames.IndexOfName(tf) >= 0)
                    o.FontName = tf;
            }
            else if (!string.IsNullOrWhiteSpace(j.MainFont))
            {
                string mf = j.MainFont.Trim();
                if (InstalledFontNames.IndexOfName(mf) >= 0)
                    o.FontName = mf;
            }

            if (j.TitleFontSizePt > 0)
                o.FontSizePt = (float)j.TitleFontSizePt;

            // Placement words other than these four leave Placement unchanged.
            if (!string.IsNullOrWhiteSpace(j.TitlePlacement))
            {
                string tp = j.TitlePlacement.Trim().ToLowerInvariant();
                if (tp == "top" || tp == "above")
                    o.Placement = TitlePlacement.Above;
                else if (tp == "bottom" || tp == "below")
                    o.Placement = TitlePlacement.Below;
            }
        }

        /// <summary>
        /// LabelCase and LabelDemo count only when they contain visible characters, whereas prefix
        /// and suffix count at any length, so a prefix of a single space still triggers the
        /// rebuild. LabelDemo only triggers the rebuild; it never becomes part of the pattern.
        /// </summary>
        private static bool HasJournalLabelStyle(JournalTemplate j)
        {
            if (j == null) return false;
            if (!string.IsNullOrWhiteSpace(j.LabelCase)) return true;
            if (!string.IsNullOrWhiteSpace(j.LabelDemo)) return true;
            if ((j.LabelPrefix ?? string.Empty).Length > 0) return true;
            if ((j.LabelSuffix ?? string.Empty).Length > 0) return true;
            return false;
        }

        private static bool IsLowerCase(string labelCase)
        {
            if (string.IsNullOrWhiteSpace(labelCase)) return false;
            // Only "lower", in any letter case, selects lower-case tokens. Every other value,
            // including "upper" or a misspelling, gives upper case.
            return labelCase.Trim().Equals("lower", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares ordinally and exactly against six fixed patterns, so an extra space or a
        /// different bracket fails the match. On failure the out value is LowerParen but the method
        /// returns false, and the caller then stores the pattern as custom.
        /// </summary>
        private static bool TryMapPatternToKind(string patternWithPlaceholders, out LabelTemplateKind kind)
        {
            if (string.Equals(patternWithPlaceholders, "({A})", StringComparison.Ordinal))
            {
                kind = LabelTemplateKind.UpperParen;
                return true;
            }

            if (string.Equals(patternWithPlaceholders, "({a})", StringComparison.Ordinal))
            {
                kind = LabelTemplateKind.LowerParen;
                return true;
            }

            if (string.Equals(patternWithPlaceholders, "{A}", StringComparison.Ordinal))
            {
                kind = LabelTemplateKind.UpperPlain;
                return true;
            }

            if (string.Equals(patternWithPlaceholders, "{a}", StringComparison.Ordinal))
            {
                kind = LabelTemplateKind.LowerPlain;
                return true;
            }

            if (string.Equals(patternWithPlaceholders, "{A})", StringComparison.Ordinal))
            {
                kind = LabelTemplateKind.UpperSuffixParen;
                return true;
            }

            if (string.Equals(patternWithPlaceholders, "{a})", StringComparison.Ordinal))
            {
                kind = LabelTemplateKind.LowerSuffixParen;
                return true;
            }

            kind = LabelTemplateKind.LowerParen;
            return false;
        }

        private static bool TryMapAnchor(string anchorText, out LabelAnchor anchor)
        {
            // Null becomes empty and then reaches the default case. Both the snake_case form and
            // the lower-cased enum name are accepted, so " Top_Right " and "PictureTopRight" both
            // give PictureTopRight.
            string a = (anchorText ?? string.Empty).Trim().ToLowerInvariant();
            switch (a)
            {
                case "top_right":
                case "picturetopright":
                    anchor = LabelAnchor.PictureTopRight;
                    return true;
                case "bottom_left":
                case "picturebottomleft":
                    anchor = LabelAnchor.PictureBottomLeft;
                    return true;
                case "bottom_right":
                case "picturebottomright":
                    anchor = LabelAnchor.PictureBottomRight;
                    return true;
                case "top_left":
                case "picturetopleft":
                    anchor = LabelAnchor.PictureTopLeft;
                    return true;
                default:
                    anchor = LabelAnchor.PictureTopLeft;
                    return false;
            }
        }
    }
}
