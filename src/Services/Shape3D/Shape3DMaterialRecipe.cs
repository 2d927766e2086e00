/*
 * Describes one named material recipe, made of a native material and lighting plus optional
 * extras, and copies it into scene settings. ApplyToSettings always writes the index, material and
 * lighting. It writes an optional float only when it is not NaN, and a colour only when it is not
 * 0; 0 is also the OLE value for black, so a black fill cannot be set. The outline values are
 * written as a group.
 */
namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 一种三维材质配方：PPT 原生材质 + 光照，可选附带光照角 / 环境光 / 填充 / 轮廓；NaN 与 0 表示配方不指定该项。
    /// </summary>
    internal sealed class Shape3DMaterialRecipe
    {
        internal Shape3DMaterialRecipe(string name, int material, int lighting)
        {
            Name = name;
            Material = material;
            Lighting = lighting;
        }

        internal string Name { get; }
        internal int Material { get; }
        internal int Lighting { get; }

        /// <summary>内置条目 Id 的来源；为空时用名称。</summary>
        internal string StableKey { get; set; }
        internal string Category { get; set; }
        internal string TagsCsv { get; set; }
        internal string Notes { get; set; }
        internal bool IsExtendedRecipe { get; set; }

        internal int FillOleRgb { get; set; }
        internal float FillTransparency { get; set; } = float.NaN;
        internal float LightAngle { get; set; } = float.NaN;
        internal float LightElevation { get; set; } = float.NaN;
        internal float AmbientIntensity { get; set; } = float.NaN;
        internal float ContourWidthPt { get; set; } = float.NaN;
        internal int LineOleRgb { get; set; }
        internal float LineWeightPt { get; set; } = float.NaN;

        /// <summary>
        /// There is an outline when a contour width is set, or when both a line colour and a line
        /// weight are set; a line colour without a weight does not count.
        /// </summary>
        internal bool HasOutlineStyle =>
            !float.IsNaN(ContourWidthPt) || (LineOleRgb != 0 && !float.IsNaN(LineWeightPt));

        /// <summary>Writes the recipe's index, material and lighting, and only the optional values it specifies.</summary>
        internal void ApplyToSettings(Shape3DSceneSettings settings, int recipeIndex)
        {
            // A null settings object is skipped without error.
            if (settings == null)
                return;
            settings.MaterialPresetIndex = recipeIndex;
            settings.PresetMaterial = Material;
            settings.PresetLighting = Lighting;
            if (!float.IsNaN(LightAngle))
                settings.LightAngle = LightAngle;
            if (!float.IsNaN(LightElevation))
                settings.LightElevation = LightElevation;
            if (!float.IsNaN(AmbientIntensity))
                settings.AmbientIntensity = AmbientIntensity;
            if (FillOleRgb != 0)
                settings.FillOleRgb = FillOleRgb;
            if (!float.IsNaN(FillTransparency))
                settings.FillTransparency = FillTransparency;
            if (HasOutlineStyle)
            {
                // All three outline values are written together, with unset widths as 0. For
                // example, a recipe that sets only a line colour and a 2 pt weight also resets the
                // contour width to 0.
                settings.ContourWidthPt = float.IsNaN(ContourWidthPt) ? 0f : ContourWidthPt;
                // Written even when it is 0, which happens when only a contour width is set.
                settings.LineOleRgb = LineOleRgb;
                settings.LineWeightPt = float.IsNaN(LineWeightPt) ? 0f : LineWeightPt;
            }
        }
    }
}
