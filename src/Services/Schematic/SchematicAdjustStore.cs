/*
 * Stores each adjustment's parameters as one string of escaped key=value pairs in a picture tag
 * named by the prefix plus the kind, and reads them back into a case-insensitive dictionary. Save
 * goes through Format and Escape; TryLoad goes through TryGetTag, Parse and Unescape. The typed
 * getters turn the stored text into floats, ints, bools and strings with a fallback chosen by the
 * caller, and they parse with the invariant culture so the stored numbers do not depend on the
 * system locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PptPicture = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Schematic
{
    /// <summary>把每次后期处理的参数以短字符串存在图片 Tag 上。</summary>
    internal static class SchematicAdjustStore
    {
        internal const string TagPrefix = "EVNERIA_ADJ_";

        /// <summary>
        /// Kind values are lower-case and become the suffix of the parameter tag name. For example,
        /// Levels is stored under "EVNERIA_ADJ_levels".
        /// </summary>
        internal static class Kind
        {
            public const string Curves = "curves";
            public const string Levels = "levels";
            public const string Sharpen = "sharpen";
            public const string Grade = "grade";
            public const string HueSat = "hue_sat";
            public const string ColorBalance = "color_balance";
            public const string Vignette = "vignette";
            public const string Blur = "blur";
            public const string Dof = "dof";
            public const string MotionBlur = "motion_blur";
            public const string Noise = "noise";
            public const string SoftFx = "soft_fx";
            public const string LensBlur = "lens_blur";
            public const string InnerGlow = "inner_glow";
            public const string OuterGlow = "outer_glow";
            public const string CoverMood = "cover_mood";
            public const string Loupe = "loupe";
            public const string Emphasis = "emphasis";
        }

        /// <summary>
        /// Returns null, not an empty dictionary, for a null shape, an empty kind, or a tag that is
        /// missing or whitespace. Callers therefore check both null and Count.
        /// </summary>
        public static Dictionary<string, string> TryLoad(PptPicture shape, string kind)
        {
            if (shape == null || string.IsNullOrEmpty(kind))
                return null;
            string raw = TryGetTag(shape, TagPrefix + kind);
            if (string.IsNullOrWhiteSpace(raw))
                return null;
            return Parse(raw);
        }

        public static void Save(PptPicture shape, string kind, Dictionary<string, string> values)
        {
            // A null or empty dictionary leaves any existing tag untouched.
            if (shape == null || string.IsNullOrEmpty(kind) || values == null || values.Count == 0)
                return;
            SchematicPictureIo.SetTag(shape, TagPrefix + kind, Format(values));
        }

        /// <summary>从一组形状里找第一张有某个后期 Tag 的。</summary>
        public static Dictionary<string, string> TryLoadFirst(IList<PptPicture> shapes, string kind)
        {
            // Walks the shapes in list order and returns the first non-empty parameter set. Null
            // shapes are passed over because TryLoad returns null for them.
            if (shapes == null)
                return null;
            foreach (var s in shapes)
            {
                var d = TryLoad(s, kind);
                if (d != null && d.Count > 0)
                    return d;
            }

            return null;
        }

        public static float GetFloat(IDictionary<string, string> d, string key, float fallback)
        {
            if (d == null || !d.TryGetValue(key, out string v) || string.IsNullOrEmpty(v))
                return fallback;
            // Invariant parsing accepts "1.5" and exponents, but "1,5" fails and returns the
            // fallback.
            return float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float r) ? r : fallback;
        }

        public static int GetInt(IDictionary<string, string> d, string key, int fallback)
        {
            if (d == null || !d.TryGetValue(key, out string v) || string.IsNullOrEmpty(v))
                return fallback;
            // NumberStyles.Integer allows a sign and surrounding spaces but not hex or group
            // separators. "6737151" parses, while "0x66CCFF" returns the fallback.
            return int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : fallback;
        }

        public static bool GetBool(IDictionary<string, string> d, string key, bool fallback)
        {
            if (d == null || !d.TryGetValue(key, out string v) || string.IsNullOrEmpty(v))
                return fallback;
            // Only "1", "0", "true" and "false" (in any case) are recognised. Any other text, such
            // as "yes", returns the fallback.
            if (v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (v == "0" || string.Equals(v, "false", StringComparison.OrdinalIgnoreCase))
                return false;
            return fallback;
        }

        public static string GetString(IDictionary<string, string> d, string key, string fallback)
        {
            // An empty stored value counts as missing and returns the fallback.
            if (d == null || !d.TryGetValue(key, out string v) || string.IsNullOrEmpty(v))
                return fallback;
            return v;
        }

        /// <summary>
        /// Joins the escaped pairs with '|'. Entries with an empty key are dropped, and a null
        /// value is written as empty. For example, {black: "10", gamma: "1.2"} becomes
        /// "black=10|gamma=1.2".
        /// </summary>
        private static string Format(Dictionary<string, string> values)
        {
            var sb = new StringBuilder();
            bool first = true;
            foreach (var kv in values)
            {
                if (string.IsNullOrEmpty(kv.Key))
                    continue;
                if (!first)
                    sb.Append('|');
                first = false;
                sb.Append(Escape(kv.Key));
                sb.Append('=');
                sb.Append(Escape(kv.Value ?? string.Empty));
            }

            return sb.ToString();
        }

        private static Dictionary<string, string> Parse(string raw)
        {
            // Because keys ignore case, "Sigma" finds "sigma". A key that appears again later
            // overwrites the earlier value.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string seg in raw.Split('|'))
            {
                if (string.IsNullOrEmpty(seg))
                    continue;
                int eq = seg.IndexOf('=');
                // Segments with no '=' or with an empty key (such as "=5") are passed over.
                if (eq <= 0)
                    continue;
                string key = Unescape(seg.Substring(0, eq));
                string val = Unescape(seg.Substring(eq + 1));
                if (string.IsNullOrEmpty(key))
                    continue;
                d[key] = val;
            }

            return d;
        }

        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            // Backslashes are escaped first, so the backslashes added for '|' and '=' are not
            // doubled.
            return s.Replace("\\", "\\\\").Replace("|", "\\|").Replace("=", "\\=");
        }

        private static string Unescape(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                // A backslash followed by any character yields that character. A lone backslash at
                // the end is kept as written.
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    sb.Append(s[++i]);
                    continue;
                }

                sb.Append(s[i]);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Same lookup as the stack service's copy: a 1-based, case-insensitive scan that returns
        /// null when reading the tags throws.
        /// </summary>
        private static string TryGetTag(PptPicture shape, string name)
        {
            if (shape?.Tags == null || string.IsNullOrEmpty(name))
                return null;
            try
            {
                for (int i = 1; i <= shape.Tags.Count; i++)
                {
                    if (string.Equals(shape.Tags.Name(i), name, StringComparison.OrdinalIgnoreCase))
                        return shape.Tags.Value(i);
                }
            }
            catch
            {
            }

            return null;
        }
    }
}
