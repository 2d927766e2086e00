/*
 * Converts a free-text SEM scale label into a length in nanometres. Normalize folds unit spellings
 * and the mu and micro-sign variants into short lowercase suffixes and removes spaces.
 * TryParsePhysicalNanometers then tries a plain number, then the fixed suffixes, then a regex
 * fallback. IsBareMeterUnitLabel separately flags labels that end in a lone "m" directly after a
 * digit.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace EVNERIA.Services
{
    /// <summary>
    /// SEM 图像物理长度解析（OCR、标注、标定共用）。
    /// </summary>
    internal static class SemPhysicalLengthParser
    {
        /// <summary>
        /// Fallback pattern: an optional decimal with '.' or ',' as the separator, followed by an
        /// optional unit word, with surrounding whitespace allowed; group 1 is the number and group
        /// 2 is the unit.
        /// </summary>
        private static readonly Regex NumberFirst = new Regex(
            @"(?i)^\s*(\d+(?:[.,]\d+)?)\s*(nm|um|miu|micron|microns|mm|meters?|m)?\s*$",
            RegexOptions.Compiled);

        /// <summary>统一 μ/µ 与 micron 等单位写法，并去空白。</summary>
        public static string Normalize(string s)
        {
            // The replacement order matters: plural forms are replaced before singular ones, so
            // "nanometers" becomes "nm" rather than "nms", and "meters" is reduced to "meter" so
            // the suffix check in TryParsePhysicalNanometers can match it.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            string t = s.Trim()
                .Replace('μ', 'u')
                .Replace('μ', 'u')
                .Replace('µ', 'u')
                .ToLowerInvariant()
                .Replace("nanometers", "nm").Replace("nanometer", "nm")
                .Replace("micrometers", "um").Replace("micrometer", "um").Replace("microns", "um").Replace("micron", "um")
                .Replace("millimeters", "mm").Replace("millimeter", "mm")
                .Replace("meters", "meter")
                .Replace(" ", string.Empty)
                .Replace("µm", "um");
            // 数字后紧跟的 'miu' 视为 'um'
            t = ReplaceUnitAlias(t, "miu", "um");
            return t;
        }

        /// <summary>仅在 alias 位于 t 末尾、且 alias 前一个字符是数字或 '.' 时替换为 canonical；
        /// 否则保持原样。</summary>
        private static string ReplaceUnitAlias(string t, string alias, string canonical)
        {
            // The alias is only replaced when something comes before it, so "5miu" becomes "5um"
            // while a bare "miu" is returned unchanged.
            if (string.IsNullOrEmpty(t) || string.IsNullOrEmpty(alias) || t.Length <= alias.Length) return t;
            if (!t.EndsWith(alias, StringComparison.Ordinal)) return t;
            string head = t.Substring(0, t.Length - alias.Length);
            if (head.Length > 0)
            {
                char prev = head[head.Length - 1];
                if (char.IsDigit(prev) || prev == '.')
                    return head + canonical;
            }
            return t;
        }

        /// <summary>
        /// 判断标签是否为"数字 + 单独的 m"写法（如 '200m'）。
        /// 以 nm / um / mm / miu / micron(s) / meter(s) 结尾的不算；
        /// 要求 'm' 紧贴在数字后面。
        /// </summary>
        public static bool IsBareMeterUnitLabel(string raw)
        {
            // Examples: "200m" gives true; "200mm", "5um" and "m" give false; "2 m" loses its
            // space and gives true.
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // 统一 μ/µ 为 u 并去空白
            string t = raw.Trim()
                .Replace('μ', 'u').Replace('μ', 'u').Replace('µ', 'u')
                .ToLowerInvariant()
                .Replace(" ", string.Empty);
            if (t.EndsWith("nm", StringComparison.Ordinal) || t.EndsWith("um", StringComparison.Ordinal) ||
                t.EndsWith("miu", StringComparison.Ordinal) || t.EndsWith("mm", StringComparison.Ordinal) ||
                t.EndsWith("micron", StringComparison.Ordinal) || t.EndsWith("microns", StringComparison.Ordinal) ||
                t.EndsWith("meter", StringComparison.Ordinal) || t.EndsWith("meters", StringComparison.Ordinal))
                return false; // 这些结尾已是明确的单位

            // 必须以单独的 'm' 结尾，且 'm' 前面一个字符是数字
            return t.Length > 1 && t.EndsWith("m", StringComparison.Ordinal) && char.IsDigit(t[t.Length - 2]);
        }

        public static bool TryParsePhysicalNanometers(string raw, out double nanometers)
        {
            nanometers = 0;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            // After Normalize the text has no spaces, so "1.5 um" arrives here as "1.5um".
            string t = Normalize(raw);
            // 裸数字 = 纳米
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double bare) && bare > 0)
            {
                // A unitless positive number is taken as nanometres, for example "200" gives 200.
                nanometers = bare;
                return true;
            }
            // 带后缀的完整单位
            if (t.EndsWith("nm", StringComparison.Ordinal) && t.Length > 2 && TryParseLeadingNumber(t, 2, out double nm)) { nanometers = nm; return true; }
            // Example: "1.5um" strips two characters to leave "1.5", giving 1.5 * 1000 = 1500 nm.
            // A zero value fails TryParseLeadingNumber and falls through to the later checks.
            if (t.EndsWith("um", StringComparison.Ordinal) && t.Length > 2 && TryParseLeadingNumber(t, 2, out double um)) { nanometers = um * 1000; return true; }
            if (t.EndsWith("mm", StringComparison.Ordinal) && t.Length > 2 && TryParseLeadingNumber(t, 2, out double mm)) { nanometers = mm * 1_000_000; return true; }
            // Example: "2 meters" normalizes to "2meter" and gives 2e9 nm.
            if (t.EndsWith("meter", StringComparison.Ordinal) && t.Length > 5 && TryParseLeadingNumber(t, 5, out double mt)) { nanometers = mt * 1_000_000_000; return true; }
            // 单独的 'm' 按米解析
            if (t.EndsWith("m", StringComparison.Ordinal) && t.Length > 1 && !t.EndsWith("nm", StringComparison.Ordinal)
                && !t.EndsWith("um", StringComparison.Ordinal) && !t.EndsWith("mm", StringComparison.Ordinal)
                && TryParseLeadingNumber(t, 1, out double metr))
            {  nanometers = metr * 1_000_000_000; return true; }

            // This is reached only when every earlier branch fails. For example "1,5" fails the
            // invariant-culture parse because the comma is not a decimal point here; the regex
            // captures "1,5", which becomes 1.5 nm.
            Match m = NumberFirst.Match(t);
            if (!m.Success) return false;

            if (!double.TryParse(m.Groups[1].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) || v <= 0)
                return false;

            string u = m.Groups[2].Value;
            // 无显式单位 = 纳米
            if (string.IsNullOrEmpty(u) || u == "nm") nanometers = v;
            else if (u == "um" || u == "miu" || u == "micron" || u == "microns") nanometers = v * 1000.0;
            else if (u == "mm") nanometers = v * 1_000_000.0;
            // m/meter：按米解析
            else if (u == "m" || u == "meter" || u == "meters") nanometers = v * 1_000_000_000.0;
            else return false;

            // On every false return from this point, nanometers is still 0, as set at the top.
            return nanometers > 0;
        }

        private static bool TryParseLeadingNumber(string t, int unitLen, out double value)
        {
            // Drops the last unitLen characters and treats a ',' as the decimal point; only
            // strictly positive values are accepted.
            string num = t.Substring(0, t.Length - unitLen).Replace(',', '.');
            return double.TryParse(num, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value > 0;
        }
    }
}
