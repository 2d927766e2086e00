using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EVNERIA.Services.ColorScheme
{
    /// <summary>配色系统的设置与当前色卡（收藏夹 Favorites，#RRGGBB）。</summary>
    [DataContract]
    internal sealed class ColorSchemeOptions
    {
        [DataMember]
        public ColorSchemeAlgorithm Algorithm { get; set; }

        [DataMember]
        public string BaseHex { get; set; } = "#4682B4";

        [DataMember]
        public int Count { get; set; } = 5;

        [DataMember]
        public ColorSchemeMode Mode { get; set; }

        [DataMember]
        public ColorSchemeTone Tone { get; set; }

        [DataMember]
        public ColorSchemeApplyMode ApplyMode { get; set; }

        [DataMember]
        public List<string> Favorites { get; set; } = new List<string>();

        [DataMember]
        public ColorSchemeColormapOptions Colormap { get; set; } = new ColorSchemeColormapOptions();

        /// <summary>
        /// Count is held to 1..12, an unparsable base colour becomes mid grey, and Favorites keeps
        /// its first-seen order without blanks or case-insensitive duplicates. Data-contract reads
        /// skip initialisers, so missing lists and the colormap are recreated here.
        /// </summary>
        internal void Normalize()
        {
            // For example, 0 becomes 1 and 20 becomes 12.
            Count = Math.Max(1, Math.Min(12, Count));
            BaseHex = ColorSchemeColorUtils.NormalizeHex(BaseHex);
            // Enum values read from a file that are not defined fall back to the defaults named
            // here.
            if (!Enum.IsDefined(typeof(ColorSchemeAlgorithm), Algorithm)) Algorithm = ColorSchemeAlgorithm.Analogous;
            if (!Enum.IsDefined(typeof(ColorSchemeMode), Mode)) Mode = ColorSchemeMode.BaseDarkest;
            if (!Enum.IsDefined(typeof(ColorSchemeTone), Tone)) Tone = ColorSchemeTone.Neutral;
            if (!Enum.IsDefined(typeof(ColorSchemeApplyMode), ApplyMode)) ApplyMode = ColorSchemeApplyMode.SolidFill;

            var favorites = new List<string>();
            foreach (string hex in Favorites ?? new List<string>())
            {
                // Blank entries are dropped before normalizing.
                if (string.IsNullOrWhiteSpace(hex))
                    continue;
                string n = ColorSchemeColorUtils.NormalizeHex(hex);
                // Entries are compared after normalizing, ignoring case. The first occurrence is
                // kept, so order is preserved.
                if (!favorites.Exists(f => string.Equals(f, n, StringComparison.OrdinalIgnoreCase)))
                    favorites.Add(n);
            }
            Favorites = favorites;

            // Deserialization can leave the colormap null, so it is recreated before Normalize
            // runs.
            Colormap = Colormap ?? new ColorSchemeColormapOptions();
            Colormap.Normalize();
        }

        internal ColorSchemeOptions Clone()
        {
            // Favorites is copied into a new list and Colormap is cloned, so editing the clone
            // never changes this instance.
            return new ColorSchemeOptions
            {
                Algorithm = Algorithm,
                BaseHex = BaseHex,
                Count = Count,
                Mode = Mode,
                Tone = Tone,
                ApplyMode = ApplyMode,
                Favorites = new List<string>(Favorites ?? new List<string>()),
                Colormap = Colormap?.Clone() ?? new ColorSchemeColormapOptions()
            };
        }
    }

    /// <summary>color-scheme-style.json 的外层：版本号 + 设置。</summary>
    [DataContract]
    internal sealed class ColorSchemeStyleFile
    {
        [DataMember]
        public int SchemaVersion { get; set; }

        [DataMember]
        public ColorSchemeOptions Options { get; set; }
    }
}
