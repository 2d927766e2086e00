/*
 * Holds a fixed, ordered table of ten material presets and copies a chosen one onto
 * CifRenderOptions. ApplyTo and Get both clamp the requested index into the table first, so any
 * integer selects a preset: -3 gives the first entry and 99 gives the tenth. ApplyTo overwrites
 * every lighting, outline, specular and emissive setting plus MaterialPresetIndex in one go, so
 * those values set earlier on the options are replaced.
 */
namespace EVNERIA.Services.Cif
{
    /// <summary>
    /// CIF 预览材料快速预设。
    /// </summary>
    internal static class CifMaterialPresets
    {
        /// <summary>预设顺序：柔光、哑光、…、卡通。</summary>
        internal static readonly CifMaterialPresetDefinition[] All = new[]
        {
            new CifMaterialPresetDefinition("柔光", 1.6, 3.0, 0.0, 28, 0.20, 0.16),
            new CifMaterialPresetDefinition("哑光", 1.8, 2.2, 0.0, 16, 0.10, 0.10),
            new CifMaterialPresetDefinition("高光", 2.5, 2.0, 0.0, 88, 0.14, 0.22),
            new CifMaterialPresetDefinition("金属", 2.8, 1.6, 0.0, 128, 0.06, 0.35),
            new CifMaterialPresetDefinition("珍珠", 2.2, 2.6, 0.0, 62, 0.18, 0.18),
            new CifMaterialPresetDefinition("水晶", 2.4, 2.5, 0.0, 72, 0.20, 0.20),
            new CifMaterialPresetDefinition("玻璃", 2.0, 3.0, 0.0, 95, 0.24, 0.28),
            new CifMaterialPresetDefinition("陶瓷", 2.0, 2.6, 0.0, 44, 0.15, 0.14),
            new CifMaterialPresetDefinition("漆面", 2.4, 1.4, 0.0, 96, 0.06, 0.28),
            new CifMaterialPresetDefinition("卡通", 2.0, 2.0, 0.002, 42, 0.08, 0.14),
        };

        internal static void ApplyTo(CifRenderOptions options, int presetIndex)
        {
            // A null options object is left alone rather than replaced with a new one.
            if (options == null)
            {
                return;
            }

            presetIndex = System.Math.Max(0, System.Math.Min(All.Length - 1, presetIndex));
            var preset = All[presetIndex];
            // The stored index is the clamped one, so it always points at a real entry in All.
            options.MaterialPresetIndex = presetIndex;
            options.MainLight = preset.MainLight;
            options.AmbientLight = preset.AmbientLight;
            options.OutlineWidth = preset.OutlineWidth;
            options.SpecPowerBase = preset.SpecPowerBase;
            options.SpecMainFactor = preset.SpecMainFactor;
            options.EmissiveBase = preset.EmissiveBase;
            options.EmissiveAmbientFactor = preset.EmissiveAmbientFactor;
            options.SpecIntensity = preset.SpecIntensity;
        }

        internal static CifMaterialPresetDefinition Get(int index)
        {
            index = System.Math.Max(0, System.Math.Min(All.Length - 1, index));
            return All[index];
        }
    }

    internal sealed class CifMaterialPresetDefinition
    {
        internal string Name { get; }

        internal double MainLight { get; }

        internal double AmbientLight { get; }

        internal double OutlineWidth { get; }

        internal double SpecPowerBase { get; }

        internal double SpecMainFactor { get; }

        internal double EmissiveBase { get; }

        internal double EmissiveAmbientFactor { get; }

        internal double SpecIntensity { get; }

        /// <summary>
        /// SpecMainFactor and EmissiveAmbientFactor come last in the parameter list, after
        /// specIntensity, unlike the property order; passing them by name avoids mixing up the
        /// positional doubles.
        /// </summary>
        internal CifMaterialPresetDefinition(
            string name,
            double mainLight,
            double ambientLight,
            double outlineWidth,
            double specPowerBase,
            double emissiveBase,
            double specIntensity,
            double specMainFactor = 14,
            double emissiveAmbientFactor = 0.12)
        {
            Name = name;
            MainLight = mainLight;
            AmbientLight = ambientLight;
            OutlineWidth = outlineWidth;
            SpecPowerBase = specPowerBase;
            SpecMainFactor = specMainFactor;
            EmissiveBase = emissiveBase;
            EmissiveAmbientFactor = emissiveAmbientFactor;
            SpecIntensity = specIntensity;
        }
    }
}
