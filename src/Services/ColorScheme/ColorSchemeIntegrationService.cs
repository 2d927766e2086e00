/*
 * Pushes a favorites list of hex colors into the saved defaults of three diagram generators. The
 * first favorite becomes the sphere color for graphene and lattice styles, and the rod color is
 * derived from it by scaling its HSL lightness to 78%; the lattice also gets the built-in preset
 * nearest by RGB distance. The summary diagram gets a scheme chosen from the saturation, hue and
 * lightness of the leading favorites, plus the de-duplicated palette saved to both the round and
 * square stores, and it can recolor the open presentation. Every public method throws on a null or
 * empty list before touching any store.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.ColorTools;
using EVNERIA.Services.Graphene;
using EVNERIA.Services.Lattice;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>
    /// 色板收藏与预设图形默认值、综述图同步。
    /// </summary>
    internal static class ColorSchemeIntegrationService
    {
        /// <summary>
        /// Load, modify and save: the first favorite is stored as given, without NormalizeHex, and
        /// Normalize runs on the options before saving.
        /// </summary>
        internal static void WriteToGrapheneDefaults(IList<string> favorites)
        {
            EnsureFavorites(favorites);
            GrapheneOptions options = GrapheneStyleStore.LoadOrDefault();
            options.SphereColorHex = favorites[0];
            options.RodColorHex = DarkenHex(favorites[0], 0.78);
            options.Normalize();
            GrapheneStyleStore.Save(options);
        }

        internal static string WriteToLatticeDefaults(IList<string> favorites)
        {
            EnsureFavorites(favorites);
            // The sphere is normalized first, so the stored hex, the rod derived from it and the
            // returned message all use the same form.
            string sphere = ColorSchemeColorUtils.NormalizeHex(favorites[0]);
            string rod = DarkenHex(sphere, 0.78);
            LatticeOptions options = LatticeStyleStore.LoadOrDefault();
            options.UseCustomColors = true;
            options.CustomSphereHex = sphere;
            options.CustomRodHex = rod;
            // The preset is set as well, so the lattice options hold the closest built-in choice
            // alongside the custom colors.
            options.ColorPreset = MapNearestLatticePreset(sphere);
            options.Normalize();
            LatticeStyleStore.Save(options);
            return string.Format(CultureInfo.InvariantCulture, "同色相 {0} / {1}", sphere, rod);
        }

        internal static SummaryDiagramColorScheme ResolveSummarySchemeFromFavorites(IList<string> favorites)
        {
            EnsureFavorites(favorites);
            return MapSummaryScheme(favorites);
        }

        internal static string WriteToSummaryDiagramDefaults(IList<string> favorites, Application app = null)
        {
            EnsureFavorites(favorites);
            SummaryDiagramColorScheme scheme = ResolveSummarySchemeFromFavorites(favorites);
            // Blank entries are dropped and duplicates collapsed case-insensitively after
            // normalizing; the count in the returned message is this list's length, while the
            // scheme above was chosen from the raw list.
            List<string> normalized = favorites
                .Where(h => !string.IsNullOrWhiteSpace(h))
                .Select(ColorSchemeColorUtils.NormalizeHex)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // 圆形/方形各有自己的配置文件；两张图共用本「色板+明度递变」配色（方法/背景/底色固定不动）。
            SummaryDiagramStyleStore.SavePaletteOnly(scheme, normalized);
            SquareSummaryDiagramService.SavePaletteOnly(scheme, normalized);

            // Options are reloaded after saving so that recoloring uses the palette just written;
            // without an Application nothing is recolored, and the message tells the user to
            // regenerate the diagram.
            SummaryDiagramOptions options = SummaryDiagramStyleStore.LoadOrDefault();
            int repainted = app != null ? SummaryDiagramService.TryRecolorExisting(app, options) : 0;
            if (repainted > 0)
            {
                return string.Format(
                    CultureInfo.CurrentCulture,
                    "自定义色板（{0} 色，同角位跨层明度递变，圆形/方形共用）；已重上色当前页 {1} 个扇区",
                    normalized.Count,
                    repainted);
            }

            return string.Format(
                CultureInfo.CurrentCulture,
                "自定义色板（{0} 色，同角位跨层明度递变，圆形/方形共用）。重新生成综述图后生效",
                normalized.Count);
        }

        private static void EnsureFavorites(IList<string> favorites)
        {
            if (favorites == null || favorites.Count == 0)
                throw new InvalidOperationException("收藏夹为空。");
        }

        /// <summary>
        /// Scans every preset and keeps the one with the smallest distance, so ties keep the
        /// earlier enum value; an unparsable hex is compared as a fixed fallback color.
        /// </summary>
        private static LatticeColorPreset MapNearestLatticePreset(string hex)
        {
            Color target = ColorCore.ParseHex(hex, Color.FromRgb(109, 143, 201));
            LatticeColorPreset best = LatticeColorPreset.ScientificBlue;
            double bestDist = double.MaxValue;
            foreach (LatticeColorPreset preset in Enum.GetValues(typeof(LatticeColorPreset)))
            {
                Color sphere = ColorCore.FromOleMedia(LatticePalette.GetSphereOle(preset));
                double dist = ColorDist(target, sphere);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = preset;
                }
            }

            return best;
        }

        /// <summary>
        /// Checks run in order: three or more favorites with at least three low-saturation ones
        /// among the first six give ScientificSoft; with two or more, first and second hues that
        /// differ by over 120 (a plain absolute difference, no wrap-around) with both saturations
        /// under 0.65 give BlueGreenMuted, and both lightnesses over 0.55 give MorandiPairs;
        /// anything else is ScientificSoft. For example, two favorites with hues 30 and 200 and
        /// saturations 0.4 and 0.5 give BlueGreenMuted.
        /// </summary>
        private static SummaryDiagramColorScheme MapSummaryScheme(IList<string> favorites)
        {
            if (favorites.Count >= 3 && LooksJournalMuted(favorites))
                return SummaryDiagramColorScheme.ScientificSoft;
            if (favorites.Count >= 2)
            {
                Color a = ColorCore.ParseHex(favorites[0], Color.FromRgb(100, 100, 100));
                Color b = ColorCore.ParseHex(favorites[1], Color.FromRgb(100, 100, 100));
                (double ha, double sa, double la) = ColorSchemeColorUtils.RgbToHsl(a);
                (double hb, double sb, double lb) = ColorSchemeColorUtils.RgbToHsl(b);
                if (Math.Abs(hb - ha) > 120 && sa < 0.65 && sb < 0.65)
                    return SummaryDiagramColorScheme.BlueGreenMuted;
                if (la > 0.55 && lb > 0.55)
                    return SummaryDiagramColorScheme.MorandiPairs;
            }

            return SummaryDiagramColorScheme.ScientificSoft;
        }

        private static bool LooksJournalMuted(IList<string> favorites)
        {
            int lowSat = 0;
            // Only the first six favorites are examined, and the 0.72 threshold is looser than the
            // 0.65 used in the hue check.
            for (int i = 0; i < Math.Min(favorites.Count, 6); i++)
            {
                Color c = ColorCore.ParseHex(favorites[i], Color.FromRgb(128, 128, 128));
                (_, double s, _) = ColorSchemeColorUtils.RgbToHsl(c);
                if (s < 0.72)
                    lowSat++;
            }

            return lowSat >= 3;
        }

        /// <summary>
        /// Squared Euclidean RGB distance; the square root is skipped because only the ordering
        /// matters.
        /// </summary>
        private static double ColorDist(Color a, Color b)
        {
            int dr = a.R - b.R;
            int dg = a.G - b.G;
            int db = a.B - b.B;
            return dr * dr + dg * dg + db * db;
        }

        /// <summary>
        /// Keeps hue and saturation and scales only the lightness; for example, lightness 0.5 with
        /// factor 0.78 becomes 0.39, and unparsable input starts from grey 128,128,128.
        /// </summary>
        private static string DarkenHex(string hex, double factor)
        {
            (double h, double s, double l) = ColorSchemeColorUtils.RgbToHsl(ColorCore.ParseHex(hex, Color.FromRgb(128, 128, 128)));
            Color darker = ColorSchemeColorUtils.HslToRgb(h, s, l * factor);
            return ColorCore.ToHex(darker);
        }
    }
}
