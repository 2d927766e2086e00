/*
 * Holds the numeric ids for PowerPoint's native 3D preset materials and light rigs, their display
 * names for pickers and summaries, and the step that writes a scene's material and lighting onto a
 * shape. The catalog builds two option arrays once and derives id-to-name dictionaries from them,
 * so pickers, name formatters and index lookups all read the same lists. The writer takes preset
 * ids from the settings, passes the light rig through the catalog's default rule, and sets
 * everything on the shape's ThreeD object through late binding, ending with light angle and
 * ambient intensity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace EVNERIA.Services.Shape3D;

/// <summary>写入 PPT 形状的 ThreeD.PresetMaterial / PresetLighting / LightAngle / AmbientIntensity。</summary>
internal static class Shape3DPptNativeAppearanceWriter
{
    /// <summary>
    /// Returns false on null input, on a null ThreeD, or when any step throws; steps finished
    /// before the throw stay on the shape, so false can mean partly applied.
    /// </summary>
    internal static bool TryApplyMaterialAndLighting(
        Microsoft.Office.Interop.PowerPoint.Shape shape,
        Shape3DSceneSettings settings)
    {
        if (shape is null || settings is null) return false;
        try
        {
            Shape3DSelectionHelper.EnsureThreeDVisible(shape);
            // Declared dynamic so member calls bind at run time; a member the object lacks shows
            // up as an exception, handled by the fallbacks or the outer catch.
            dynamic threeD = shape.ThreeD;
            if (threeD == null) return false;

            var lightRigId = Shape3DPptNativeCatalog.ResolveLightRigForApply(settings.ResolvePresetLighting());
            // Each preset first tries the setter method and, on any exception, falls back to
            // assigning the property with the same id; if the fallback throws too, the outer catch
            // returns false.
            try { threeD.SetPresetLighting(lightRigId); }
            catch { threeD.PresetLighting = lightRigId; }

            var materialId = settings.ResolvePresetMaterial();
            try { threeD.SetPresetMaterial(materialId); }
            catch { threeD.PresetMaterial = materialId; }

            // Written after lighting and material, so a failure here returns false while both
            // presets are already applied.
            threeD.LightAngle = settings.LightAngle;
            threeD.AmbientIntensity = settings.AmbientIntensity;
            return true;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>PPT 原生 3D 材质与光照枚举（后台桥接下拉列表）。</summary>
internal static class Shape3DPptNativeCatalog
{
    internal sealed class NativeOption
    {
        internal int Id { get; }
        internal string Name { get; }

        internal NativeOption(int id, string name)
        {
            Id = id;
            Name = name;
        }

        public override string ToString() => Name;
    }

    internal sealed class AmbientPreset
    {
        internal string Name { get; }
        internal float Value { get; }

        internal AmbientPreset(string name, float value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>
    /// Only 17 of these 27 ids appear in the picker list; the other legacy ids still reach
    /// FormatLightRig as the numbered fallback text.
    /// </summary>
    internal static class LightRig
    {
        internal const int LegacyFlat1 = 1;
        internal const int LegacyFlat2 = 2;
        internal const int LegacyFlat3 = 3;
        internal const int LegacyFlat4 = 4;
        internal const int LegacyNormal1 = 5;
        internal const int LegacyNormal2 = 6;
        internal const int LegacyNormal3 = 7;
        internal const int LegacyNormal4 = 8;
        internal const int LegacyHarsh1 = 9;
        internal const int LegacyHarsh2 = 10;
        internal const int LegacyHarsh3 = 11;
        internal const int LegacyHarsh4 = 12;
        internal const int ThreePoint = 13;
        internal const int Balanced = 14;
        internal const int Soft = 15;
        internal const int Harsh = 16;
        internal const int Flood = 17;
        internal const int Contrasting = 18;
        internal const int Morning = 19;
        internal const int Sunrise = 20;
        internal const int Sunset = 21;
        internal const int Chilly = 22;
        internal const int Freezing = 23;
        internal const int Flat = 24;
        internal const int TwoPoint = 25;
        internal const int Glow = 26;
        internal const int BrightRoom = 27;
    }

    internal static class Material
    {
        internal const int Matte = 1;
        internal const int Plastic = 2;
        internal const int Metal = 3;
        internal const int WireFrame = 4;
        internal const int Matte2 = 5;
        internal const int Plastic2 = 6;
        internal const int Metal2 = 7;
        internal const int WarmMatte = 8;
        internal const int TranslucentPowder = 9;
        internal const int Powder = 10;
        internal const int DarkEdge = 11;
        internal const int SoftEdge = 12;
        internal const int Clear = 13;
        internal const int Flat = 14;
        internal const int SoftMetal = 15;
        /// <summary>
        /// Shares the value 6 with Plastic2, so the glass checks below also match a Plastic2 id.
        /// </summary>
        internal const int LegacyClear = 6;
    }

    /// <summary>
    /// Static fields initialize in text order, so the option arrays must stay declared above the
    /// dictionaries built from them, or ToDictionary would run on null; ToDictionary also throws on
    /// a repeated id, so each list must keep its ids distinct.
    /// </summary>
    private static readonly NativeOption[] MaterialOptions = BuildMaterialOptions();
    private static readonly NativeOption[] LightRigOptions = BuildLightRigOptions();
    private static readonly Dictionary<int, string> MaterialNames = BuildMaterialNames();
    private static readonly Dictionary<int, string> LightRigNames = BuildLightRigNames();

    internal static readonly AmbientPreset[] AmbientPresets =
    {
        new("低 0.28", 0.28f),
        new("标准 0.45", 0.45f),
        new("高 0.62", 0.62f),
        new("科研 0.52", 0.52f)
    };

    internal static IReadOnlyList<NativeOption> GetMaterialOptions() => MaterialOptions;

    internal static IReadOnlyList<NativeOption> GetLightRigOptions() => LightRigOptions;

    /// <summary>
    /// 0 gives the not-set label, a listed id gives its name, and any other id, e.g. 99, gives
    /// "材质#99".
    /// </summary>
    internal static string FormatMaterial(int presetMaterial)
    {
        if (presetMaterial == 0) return "未设置";
        return MaterialNames.TryGetValue(presetMaterial, out var name)
            ? name
            : string.Format(CultureInfo.CurrentCulture, "材质#{0}", presetMaterial);
    }

    internal static string FormatLightRig(int presetLighting)
    {
        if (presetLighting == 0) return "未设置";
        return LightRigNames.TryGetValue(presetLighting, out var name)
            ? name
            : string.Format(CultureInfo.CurrentCulture, "光照#{0}", presetLighting);
    }

    /// <summary>
    /// Math.Round rounds halves to even: a transparency of 0.125 becomes 12.5 and shows as 12%.
    /// </summary>
    internal static string FormatAppearanceSummary(int presetMaterial, int presetLighting, float fillTransparency)
    {
        var transparencyPercent = Math.Round(fillTransparency * 100f);
        return string.Format(
            CultureInfo.CurrentCulture,
            "PPT原生：{0} · {1} · 透明度 {2}%",
            FormatMaterial(presetMaterial),
            FormatLightRig(presetLighting),
            transparencyPercent);
    }

    /// <summary>
    /// Zero or negative ids become Balanced (14); any positive id passes through unchecked, e.g. 30
    /// stays 30.
    /// </summary>
    internal static int ResolveLightRigForApply(int presetLighting)
    {
        if (presetLighting <= 0) return LightRig.Balanced;
        return presetLighting;
    }

    /// <summary>
    /// Example: 13 or 6 count as glass-like, as do 9 and 10; 7 does not.
    /// </summary>
    internal static bool IsGlassLikeMaterial(int material) =>
        material is Material.Clear or Material.LegacyClear or Material.TranslucentPowder or Material.Powder;

    /// <summary>
    /// Clear-type ids (13, 6) suggest 0.35, powder ids (9, 10) suggest 0.25, and every other id
    /// suggests 0.
    /// </summary>
    internal static float GetSuggestedGlassTransparency(int material) => material switch
    {
        Material.Clear or Material.LegacyClear => 0.35f,
        Material.TranslucentPowder or Material.Powder => 0.25f,
        _ => 0f
    };

    /// <summary>
    /// Linear scan returning the first matching position or -1; material options are listed in id
    /// order, so Clear (13) sits at index 12.
    /// </summary>
    internal static int TryFindMaterialOptionIndex(int materialId)
    {
        for (var i = 0; i < MaterialOptions.Length; i++)
        {
            if (MaterialOptions[i].Id == materialId) return i;
        }

        return -1;
    }

    /// <summary>
    /// Light rig options are not in id order: Balanced (14) is at index 4, and an unlisted legacy
    /// id such as 5 returns -1.
    /// </summary>
    internal static int TryFindLightRigOptionIndex(int lightRigId)
    {
        for (var i = 0; i < LightRigOptions.Length; i++)
        {
            if (LightRigOptions[i].Id == lightRigId) return i;
        }

        return -1;
    }

    private static Dictionary<int, string> BuildMaterialNames() =>
        MaterialOptions.ToDictionary(o => o.Id, o => o.Name);

    private static Dictionary<int, string> BuildLightRigNames() =>
        LightRigOptions.ToDictionary(o => o.Id, o => o.Name);

    private static NativeOption[] BuildMaterialOptions() =>
    [
        new(Material.Matte, "哑光"),
        new(Material.Plastic, "塑料"),
        new(Material.Metal, "金属"),
        new(Material.WireFrame, "线框"),
        new(Material.Matte2, "哑光 2"),
        new(Material.Plastic2, "塑料 2"),
        new(Material.Metal2, "金属 2"),
        new(Material.WarmMatte, "暖色哑光"),
        new(Material.TranslucentPowder, "半透明粉末"),
        new(Material.Powder, "粉末"),
        new(Material.DarkEdge, "暗边缘"),
        new(Material.SoftEdge, "柔边缘"),
        new(Material.Clear, "透明"),
        new(Material.Flat, "平面材质"),
        new(Material.SoftMetal, "柔金属")
    ];

    /// <summary>
    /// Entry order here is the order the picker shows, and the index TryFindLightRigOptionIndex
    /// reports.
    /// </summary>
    private static NativeOption[] BuildLightRigOptions() =>
    [
        new(LightRig.Flat, "平面"),
        new(LightRig.ThreePoint, "三点"),
        new(LightRig.TwoPoint, "两点"),
        new(LightRig.Soft, "柔和"),
        new(LightRig.Balanced, "平衡"),
        new(LightRig.Harsh, "强对比"),
        new(LightRig.BrightRoom, "明亮房间"),
        new(LightRig.Glow, "辉光"),
        new(LightRig.Flood, "泛光"),
        new(LightRig.Contrasting, "高反差"),
        new(LightRig.Morning, "晨光"),
        new(LightRig.Sunrise, "日出"),
        new(LightRig.Sunset, "日落"),
        new(LightRig.Chilly, "冷色"),
        new(LightRig.Freezing, "冰冻"),
        new(LightRig.LegacyNormal2, "标准(旧)"),
        new(LightRig.LegacyHarsh2, "强对比(旧)")
    ];
}
