/*
 * Holds the adjustable settings for drawing a crystal structure as a data contract, so the whole
 * set can be serialized: sizes, bond tolerance, material and lighting values, background, export
 * size, supercell repeats, per-element styles, per-atom overrides, and hidden atoms and bonds.
 * Clone builds an independent copy. Scalar and string values are assigned directly. Every
 * collection and every style or override entry is rebuilt, so editing the copy's lists or entries
 * leaves the original untouched.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace EVNERIA.Services.Cif
{
    /// <summary>
    /// Only members marked DataMember take part in serialization. The property initializers supply
    /// the defaults for a newly constructed instance.
    /// </summary>
    [DataContract]
    internal sealed class CifRenderOptions
    {
        [DataMember]
        public double AtomRadiusScale { get; set; } = 0.75;

        [DataMember]
        public double BondRadiusScale { get; set; } = 0.15;

        [DataMember]
        public double BondTolerance { get; set; } = 1.05;

        [DataMember]
        public double OutlineWidth { get; set; } = 0.002;

        [DataMember]
        public int MaterialPresetIndex { get; set; } = 9;

        [DataMember]
        public double SpecPowerBase { get; set; } = 38;

        [DataMember]
        public double SpecMainFactor { get; set; } = 14;

        [DataMember]
        public double EmissiveBase { get; set; } = 0.12;

        [DataMember]
        public double EmissiveAmbientFactor { get; set; } = 0.12;

        [DataMember]
        public double SpecIntensity { get; set; } = 0.12;

        [DataMember]
        public string BackgroundColorHex { get; set; } = "#FAFAFA";

        [DataMember]
        public bool TransparentBackground { get; set; } = true;

        [DataMember]
        public double MainLight { get; set; } = 2.0;

        [DataMember]
        public double AmbientLight { get; set; } = 2.0;

        [DataMember]
        public double LightAzimuthDeg { get; set; } = 45;

        [DataMember]
        public double LightElevationDeg { get; set; } = 35;

        [DataMember]
        public int ExportMultiplier { get; set; } = 2;

        /// <summary>
        /// If these are passed to CrystalSupercellBuilder.ExpandDisplayUnitCells, a count n spans
        /// cell offsets -n through n. A count of 1 gives 3 cells along that axis, and 0 keeps a
        /// single cell.
        /// </summary>
        [DataMember] public int SupercellRepeatX { get; set; } = 1;
        [DataMember] public int SupercellRepeatY { get; set; } = 1;
        [DataMember] public int SupercellRepeatZ { get; set; } = 1;

        [DataMember]
        public List<ElementRenderStyle> ElementStyles { get; set; } = new List<ElementRenderStyle>();

        /// <summary>
        /// Keyed by an integer index. Clone gives each key a fresh override object, so the two
        /// instances share no entries.
        /// </summary>
        [DataMember]
        public Dictionary<int, AtomInstanceOverride> AtomOverrides { get; set; } = new Dictionary<int, AtomInstanceOverride>();

        [DataMember]
        public List<int> HiddenAtomIndices { get; set; } = new List<int>();

        [DataMember]
        public List<int> HiddenBondIndices { get; set; } = new List<int>();

        /// <summary>
        /// Has no initializer, so a new instance starts at 0. Clone copies it alongside the
        /// per-axis counts, and DescribeRepeat(int) reads 0 as the plain unit cell.
        /// </summary>
        [DataMember] public int SupercellRepeat { get; set; }

        [DataMember]
        public string LastFilePath { get; set; } = string.Empty;

        internal CifRenderOptions Clone()
        {
            // The collections start empty here and are filled below, so the clone never shares a
            // list or dictionary with this instance, even when a source collection is null.
            var clone = new CifRenderOptions
            {
                AtomRadiusScale = AtomRadiusScale,
                BondRadiusScale = BondRadiusScale,
                BondTolerance = BondTolerance,
                OutlineWidth = OutlineWidth,
                MaterialPresetIndex = MaterialPresetIndex,
                SpecPowerBase = SpecPowerBase,
                SpecMainFactor = SpecMainFactor,
                EmissiveBase = EmissiveBase,
                EmissiveAmbientFactor = EmissiveAmbientFactor,
                SpecIntensity = SpecIntensity,
                BackgroundColorHex = BackgroundColorHex,
                TransparentBackground = TransparentBackground,
                MainLight = MainLight,
                AmbientLight = AmbientLight,
                LightAzimuthDeg = LightAzimuthDeg,
                LightElevationDeg = LightElevationDeg,
                ExportMultiplier = ExportMultiplier,
                SupercellRepeatX = SupercellRepeatX,
                SupercellRepeatY = SupercellRepeatY,
                SupercellRepeatZ = SupercellRepeatZ,
                SupercellRepeat = SupercellRepeat,
                LastFilePath = LastFilePath,
                ElementStyles = new List<ElementRenderStyle>(),
                AtomOverrides = new Dictionary<int, AtomInstanceOverride>(),
                HiddenAtomIndices = new List<int>(),
                HiddenBondIndices = new List<int>()
            };

            // The ?? fallback makes a null ElementStyles copy as an empty list. Each entry is
            // rebuilt with its Element, ColorHex and RadiusScale, so editing a cloned style does
            // not change the source.
            foreach (ElementRenderStyle style in ElementStyles ?? new List<ElementRenderStyle>())
            {
                clone.ElementStyles.Add(new ElementRenderStyle
                {
                    Element = style.Element,
                    ColorHex = style.ColorHex,
                    RadiusScale = style.RadiusScale
                });
            }

            foreach (KeyValuePair<int, AtomInstanceOverride> item in AtomOverrides ?? new Dictionary<int, AtomInstanceOverride>())
            {
                // Assigning through the indexer keeps every source key once, since the keys are
                // already unique in the source dictionary.
                clone.AtomOverrides[item.Key] = new AtomInstanceOverride
                {
                    ColorHex = item.Value.ColorHex,
                    RadiusScale = item.Value.RadiusScale
                };
            }

            // The index lists hold plain ints, so AddRange yields a fully separate copy. A null
            // source list leaves the clone's list empty.
            if (HiddenAtomIndices != null)
            {
                clone.HiddenAtomIndices.AddRange(HiddenAtomIndices);
            }

            if (HiddenBondIndices != null)
            {
                clone.HiddenBondIndices.AddRange(HiddenBondIndices);
            }

            return clone;
        }
    }
}
