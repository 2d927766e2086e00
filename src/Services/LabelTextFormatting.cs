/*
 * Turns a label number into display text by substituting it into a pattern, and records which
 * pattern a label uses as a short prefixed tag. EncodeTemplateTag picks a custom id ("c:"), then
 * an inline pattern ("p:"), then a builtin table index ("b:"). FormatFromTag decodes such a tag
 * back to a pattern, and ApplyPattern does the substitution. When the tag yields no pattern,
 * FormatFromTag falls back to FormatFromOptions. Builtin kinds outside the table are replaced by
 * LowerParen on both the encoding path and the options path.
 */
using System;
using System.Globalization;
using System.Text;

namespace EVNERIA.Services
{
    /// <summary>
    /// 角标文字：模板占位符 {n} 数字、{A}/{a} 字母、{R} 罗马数字、{o} ①–⑳（超出为数字）。
    /// 模板标签（EVNERIA_TEMPLATE）："b:&lt;内置序号&gt;"、"c:&lt;自定义 Id&gt;"、"p:&lt;格式串&gt;"。
    /// </summary>
    internal static class LabelTextFormatting
    {
        /// <summary>Indexed by <see cref="LabelTemplateKind"/>.</summary>
        private static readonly string[] BuiltinPatterns =
        {
            "({A})", "({a})", "({n})", "{n}.", "{A}", "{a}", "{A})", "{a})", "{n}", "{n})", "{R}", "{R})", "{o}"
        };

        internal static string EncodeTemplateTag(LabelOptions options)
        {
            // A custom id wins over an inline pattern, so options that carry both are tagged "c:",
            // and the pattern text is not kept in the tag.
            if (options != null && !string.IsNullOrEmpty(options.CustomTemplateId))
                return "c:" + options.CustomTemplateId;
            if (options != null && !string.IsNullOrEmpty(options.CustomTemplatePattern))
                return "p:" + options.CustomTemplatePattern;
            // Null options and kinds outside the pattern table both fall back to LowerParen.
            int kind = options != null ? (int)options.Template : (int)LabelTemplateKind.LowerParen;
            if (kind < 0 || kind >= BuiltinPatterns.Length)
                kind = (int)LabelTemplateKind.LowerParen;
            return "b:" + kind.ToString(CultureInfo.InvariantCulture);
        }

        internal static string FormatFromOptions(LabelOptions options, int number)
        {
            // Unlike the tag encoder, this ignores CustomTemplateId and uses the pattern text
            // directly.
            if (options != null && !string.IsNullOrEmpty(options.CustomTemplatePattern))
                return ApplyPattern(options.CustomTemplatePattern, number);
            int kind = options != null ? (int)options.Template : (int)LabelTemplateKind.LowerParen;
            if (kind < 0 || kind >= BuiltinPatterns.Length)
                kind = (int)LabelTemplateKind.LowerParen;
            return ApplyPattern(BuiltinPatterns[kind], number);
        }

        /// <summary>
        /// A "c:" tag carries only the pattern id, so its text comes from the fallback options when
        /// they hold that id; a tag that gives no pattern formats with the fallback options.
        /// </summary>
        internal static string FormatFromTag(string tag, int number, LabelOptions fallbackOptions)
        {
            string pattern = null;
            if (!string.IsNullOrEmpty(tag))
            {
                // The index must parse and lie inside the table. A tag such as "b:99" fails here
                // and, like any unrecognised tag, ends with the fallback options.
                if (tag.StartsWith("b:", StringComparison.Ordinal)
                    && int.TryParse(tag.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out int kind)
                    && kind >= 0 && kind < BuiltinPatterns.Length)
                {
                    pattern = BuiltinPatterns[kind];
                }
                else if (tag.StartsWith("p:", StringComparison.Ordinal) && tag.Length > 2)
                {
                    // Reached only when text follows "p:", so an empty inline pattern falls
                    // through to the fallback options.
                    pattern = tag.Substring(2);
                }
                else if (tag.StartsWith("c:", StringComparison.Ordinal)
                         && fallbackOptions != null
                         && string.Equals(fallbackOptions.CustomTemplateId, tag.Substring(2), StringComparison.Ordinal)
                         && !string.IsNullOrEmpty(fallbackOptions.CustomTemplatePattern))
                {
                    // The id must match the fallback's id exactly (ordinal comparison). A label
                    // tagged with a different custom id is formatted with the fallback's own
                    // pattern or builtin kind.
                    pattern = fallbackOptions.CustomTemplatePattern;
                }
            }

            return pattern != null ? ApplyPattern(pattern, number) : FormatFromOptions(fallbackOptions, number);
        }

        /// <summary>1 → A, 26 → Z, 27 → AA (indexes below 1 count as 1).</summary>
        internal static string LetterSequenceFromIndex(int index, bool upper)
        {
            int n = Math.Max(1, index);
            var sb = new StringBuilder();
            while (n > 0)
            {
                // Decrementing first makes this base 26 with no zero digit. For 28: 27 % 26 = 1
                // gives 'B' and 27 / 26 = 1; then 0 % 26 gives 'A', so the result is "AB".
                n--;
                sb.Insert(0, (char)((upper ? 'A' : 'a') + n % 26));
                n /= 26;
            }

            return sb.ToString();
        }

        private static string ApplyPattern(string pattern, int number)
        {
            string digits = number.ToString(CultureInfo.InvariantCulture);
            // Every occurrence of each placeholder is replaced. {o} maps 1 to 20 onto U+2460
            // onward (1 → ①, 20 → ⑳) and any other number, including 0 and negatives, to plain
            // digits. {A} and {a} turn 0 or less into "A" or "a".
            return pattern
                .Replace("{n}", digits)
                .Replace("{A}", LetterSequenceFromIndex(number, true))
                .Replace("{a}", LetterSequenceFromIndex(number, false))
                .Replace("{R}", ToRoman(number))
                .Replace("{o}", number >= 1 && number <= 20 ? ((char)(0x2460 + number - 1)).ToString() : digits);
        }

        private static string ToRoman(int number)
        {
            // Numbers outside 1–3999 have no standard Roman form, so their decimal digits are
            // returned instead.
            if (number < 1 || number > 3999)
                return number.ToString(CultureInfo.InvariantCulture);
            int[] values = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
            string[] symbols = { "M", "CM", "D", "CD", "C", "XC", "L", "XL", "X", "IX", "V", "IV", "I" };
            var sb = new StringBuilder();
            // Greedy subtraction over the value table, subtractive pairs included. For 1994: M
            // leaves 994, CM leaves 94, XC leaves 4, IV leaves 0, giving "MCMXCIV".
            for (int i = 0; i < values.Length; i++)
            {
                while (number >= values[i])
                {
                    sb.Append(symbols[i]);
                    number -= values[i];
                }
            }

            return sb.ToString();
        }
    }
}
