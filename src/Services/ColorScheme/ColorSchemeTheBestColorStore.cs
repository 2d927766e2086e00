/*
 * Loads a bundle of palettes from a JSON resource embedded in the assembly and keeps it in static
 * fields for lookup by index or id. TryLoadBuiltIn reads the resource stream and hands the text to
 * TryLoadFromJson. ParseBundle and ParseScheme then turn each item under "schemes" into lists of
 * "#RRGGBB" strings built from RGB triples. The cache is replaced only when at least one scheme
 * survives parsing. Until a load succeeds, IsLoaded is false and the lookups return null or an
 * empty list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>
    /// TheBestColor 色卡仓库：随插件内置发布的色卡。
    /// </summary>
    internal static class ColorSchemeTheBestColorStore
    {
        private const string EmbeddedResourceName = "EVNERIA.Data.thebestcolor_all.json";

        /// <summary>
        /// Holds the last bundle that parsed with at least one scheme. It is null until then, and a
        /// failed load leaves an earlier bundle in place.
        /// </summary>
        private static Bundle s_cached;
        /// <summary>
        /// Source tag set together with s_cached. IsBuiltIn compares it with the same literal that
        /// TryLoadBuiltIn passes.
        /// </summary>
        private static string s_loadedFrom;

        /// <summary>
        /// One palette, whose two color lists both hold "#RRGGBB" strings.
        /// </summary>
        internal sealed class Scheme
        {
            internal int Index { get; set; }
            internal string Id { get; set; }
            internal string Name { get; set; }
            internal List<string> DiscreteHex { get; set; } = new List<string>();
            internal List<string> MapHex { get; set; } = new List<string>();
        }

        internal sealed class Bundle
        {
            internal string Source { get; set; }
            internal string ExportedAt { get; set; }
            /// <summary>
            /// Taken from "mapSteps", or 256 when that key is absent. Nothing in this class reads
            /// it.
            /// </summary>
            internal int MapSteps { get; set; }
            internal List<Scheme> Schemes { get; set; } = new List<Scheme>();
        }

        /// <summary>
        /// A bundle counts as loaded only if it is non-null and has at least one scheme.
        /// </summary>
        internal static bool IsLoaded => s_cached != null && s_cached.Schemes.Count > 0;

        internal static int LoadedCount => s_cached?.Schemes.Count ?? 0;

        internal static string LoadedFrom => s_loadedFrom ?? string.Empty;

        internal static bool IsBuiltIn => IsLoaded
            && string.Equals(s_loadedFrom, "内置", StringComparison.Ordinal);

        internal static bool TryLoadBuiltIn()
        {
            // If the built-in bundle is already cached, the resource is not parsed again.
            if (IsLoaded && IsBuiltIn)
            {
                return true;
            }

            try
            {
                Assembly asm = Assembly.GetExecutingAssembly();
                using (Stream stream = asm.GetManifestResourceStream(EmbeddedResourceName))
                {
                    // A null stream means no resource with this name is embedded.
                    if (stream == null)
                    {
                        return false;
                    }

                    // With BOM detection turned on, a byte-order mark in the resource overrides
                    // the UTF-8 default.
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        string json = reader.ReadToEnd();
                        return TryLoadFromJson(json, "内置");
                    }
                }
            }
            catch
            {
                // Parse exceptions thrown from ParseBundle arrive here as well, so a malformed
                // resource returns false and the cache is left as it was.
                return false;
            }
        }

        internal static bool TryAutoLoad() => TryLoadBuiltIn();

        internal static Scheme FindByIndex(int index)
        {
            if (!IsLoaded)
            {
                return null;
            }

            // Looks for an exact index first, then for the index clamped to 1..100. For example,
            // 150 falls back to scheme 100 and 0 falls back to scheme 1. If neither exists, the
            // result is null.
            return s_cached.Schemes.FirstOrDefault(s => s.Index == index)
                ?? s_cached.Schemes.FirstOrDefault(s => s.Index == Math.Max(1, Math.Min(100, index)));
        }

        internal static Scheme FindById(string id)
        {
            if (!IsLoaded || string.IsNullOrWhiteSpace(id))
            {
                return null;
            }

            // Ids are compared case-insensitively, and on duplicates the first scheme in index
            // order wins.
            return s_cached.Schemes.FirstOrDefault(
                s => string.Equals(s.Id, id, StringComparison.OrdinalIgnoreCase));
        }

        internal static IReadOnlyList<Scheme> GetAllSchemes()
        {
            // Returns the cached list itself, not a copy.
            return IsLoaded ? s_cached.Schemes : (IReadOnlyList<Scheme>)Array.Empty<Scheme>();
        }

        private static bool TryLoadFromJson(string json, string loadedFrom)
        {
            Bundle bundle = ParseBundle(json);
            if (bundle == null || bundle.Schemes.Count == 0)
            {
                return false;
            }

            // Both fields are assigned only after a successful parse, so a failure never leaves
            // them half updated.
            s_cached = bundle;
            s_loadedFrom = loadedFrom;
            return true;
        }

        private static Bundle ParseBundle(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            // JObject.Parse throws on malformed JSON or a non-object root. This method does not
            // catch that, so TryLoadBuiltIn's catch is what turns it into false.
            JObject root = JObject.Parse(json);
            JArray arr = root["schemes"] as JArray;
            if (arr == null || arr.Count == 0)
            {
                return null;
            }

            // Missing header fields get defaults instead of making the parse fail.
            Bundle bundle = new Bundle
            {
                Source = root.Value<string>("source") ?? "TheBestColor",
                ExportedAt = root.Value<string>("exportedAt") ?? string.Empty,
                MapSteps = root.Value<int?>("mapSteps") ?? 256
            };

            // Array items that are not JSON objects are skipped without a message.
            foreach (JObject item in arr.OfType<JObject>())
            {
                Scheme scheme = ParseScheme(item);
                if (scheme != null)
                {
                    bundle.Schemes.Add(scheme);
                }
            }

            // OrderBy is stable, so schemes with the same index keep their file order, and
            // FindByIndex then returns the earlier one.
            bundle.Schemes = bundle.Schemes.OrderBy(s => s.Index).ToList();
            return bundle.Schemes.Count > 0 ? bundle : null;
        }

        private static Scheme ParseScheme(JObject item)
        {
            if (item == null)
            {
                return null;
            }

            // An item with a missing, zero or negative index is dropped.
            int index = item.Value<int?>("index") ?? 0;
            if (index <= 0)
            {
                return null;
            }

            List<string> discrete = RgbMatrixToHexList(item["discreteRgb"]);
            List<string> map = RgbMatrixToHexList(item["mapRgb"]);
            if (discrete.Count == 0 && map.Count == 0)
            {
                return null;
            }

            // When only a map is present, up to 12 evenly spaced map colors become the discrete
            // palette.
            if (discrete.Count == 0 && map.Count > 0)
            {
                discrete = SubsampleMapToDiscrete(map, Math.Min(12, map.Count));
            }

            // Missing ids and names are built from the index, for example index 7 gives
            // "thebestcolor_007". A scheme with no map uses its discrete colors as the map.
            return new Scheme
            {
                Index = index,
                Id = item.Value<string>("id") ?? string.Format(CultureInfo.InvariantCulture, "thebestcolor_{0:D3}", index),
                Name = item.Value<string>("name") ?? string.Format(CultureInfo.InvariantCulture, "TheBestColor #{0}", index),
                DiscreteHex = discrete,
                MapHex = map.Count > 0 ? map : discrete
            };
        }

        /// <summary>从连续 map 中等距抽 count 个颜色，作为默认 discrete</summary>
        private static List<string> SubsampleMapToDiscrete(IReadOnlyList<string> map, int count)
        {
            List<string> result = new List<string>();
            if (map == null || map.Count == 0 || count <= 0)
            {
                return result;
            }

            count = Math.Min(count, map.Count);
            for (int i = 0; i < count; i++)
            {
                // Spreads the picks so that the first and last map entries are always included.
                // With 256 map colors and count 12, idx = round(i*255/11), giving 0, 23, 46 and so
                // on up to 255.
                int idx = count <= 1
                    ? 0
                    : (int)Math.Round((double)i * (map.Count - 1) / (count - 1));
                result.Add(map[idx]);
            }

            return result;
        }

        /// <summary>[[r,g,b]] 或 [[r,g,b],...] → ["#RRGGBB"]</summary>
        private static List<string> RgbMatrixToHexList(JToken token)
        {
            List<string> list = new List<string>();
            if (token == null || token.Type != Newtonsoft.Json.Linq.JTokenType.Array)
            {
                return list;
            }

            foreach (JToken item in token.Children())
            {
                if (item.Type != Newtonsoft.Json.Linq.JTokenType.Array)
                {
                    continue;
                }

                // Integer components are read as they are, and other components are rounded. Any
                // components after the third are ignored.
                int[] rgb = item.Select(v => v.Type == Newtonsoft.Json.Linq.JTokenType.Integer
                    ? v.Value<int>()
                    : (int)Math.Round(v.Value<double>())).ToArray();
                // A row with fewer than three components is skipped.
                if (rgb.Length >= 3)
                {
                    list.Add(RgbToHex(rgb[0], rgb[1], rgb[2]));
                }
            }

            return list;
        }

        private static string RgbToHex(int r, int g, int b)
        {
            // Each channel is clamped to 0..255 before formatting, so 300 becomes "FF" and -5
            // becomes "00".
            r = Math.Max(0, Math.Min(255, r));
            g = Math.Max(0, Math.Min(255, g));
            b = Math.Max(0, Math.Min(255, b));
            return string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", r, g, b);
        }
    }
}
