/*
 * Represents one saved 3D material: preset material and lighting codes, light and ambient values,
 * fill, outline, bevel and extrusion fields, all serialized through DataContract. The factory
 * methods build an entry from a settings object, from a live PowerPoint shape via a format
 * snapshot, or from a built-in recipe. Each factory ends with Normalize, which fills defaults,
 * clamps ranges, drops fill kinds that lack their source and re-derives MaterialPresetIndex from
 * the material and lighting pair. ApplyTo writes an entry back into Shape3DSceneSettings,
 * ContentEquals compares the appearance fields within tolerances, and Clone copies every property,
 * including the unserialized PendingTexturePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>三维材质库条目。</summary>
    [DataContract]
    internal sealed class Shape3DSceneMaterialEntry
    {
        /// <summary>
        /// Category given to any entry whose category is blank, both in the factories and in
        /// Normalize.
        /// </summary>
        internal const string CategoryUser = "用户";
        internal const string CategoryLorvara = "SCI常用";

        /// <summary>
        /// A 32-character hex GUID (format "N") for user entries, or "builtin-" plus a sanitized
        /// recipe key for built-ins; Normalize assigns a fresh GUID when blank.
        /// </summary>
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Category { get; set; }

        [DataMember]
        public string TagsCsv { get; set; }

        [DataMember]
        public string Notes { get; set; }

        [DataMember]
        public bool Favorite { get; set; }

        [DataMember]
        public bool BuiltIn { get; set; }

        /// <summary>
        /// Recipe index derived from PresetMaterial and PresetLighting; Normalize and ApplyTo
        /// recompute it, so a value set directly does not survive while PresetMaterial is positive.
        /// </summary>
        [DataMember]
        public int MaterialPresetIndex { get; set; }

        [DataMember]
        public int PresetMaterial { get; set; }

        [DataMember]
        public int PresetLighting { get; set; }

        [DataMember]
        public float LightAngle { get; set; }

        [DataMember]
        public float LightElevation { get; set; }

        [DataMember]
        public float AmbientIntensity { get; set; }

        /// <summary>
        /// Normalize and ApplyTo replace 0 with 4485828, so after normalizing this never holds 0.
        /// </summary>
        [DataMember]
        public int FillOleRgb { get; set; }

        [DataMember]
        public float FillTransparency { get; set; }

        /// <summary>
        /// Normalize resets this to Solid when the chosen kind has no texture file, pending path,
        /// preset texture id or pattern id to back it.
        /// </summary>
        [DataMember]
        public Shape3DMaterialFillKind FillKind { get; set; }

        /// <summary>
        /// Stored as a bare file name; Normalize strips any directory with Path.GetFileName.
        /// </summary>
        [DataMember]
        public string FillTextureFileName { get; set; }

        [DataMember]
        public int FillPresetTextureId { get; set; }

        [DataMember]
        public int FillPatternId { get; set; }

        /// <summary>
        /// Not serialized; while set, it keeps a Picture fill from being reset to Solid before a
        /// texture file name exists.
        /// </summary>
        [IgnoreDataMember]
        public string PendingTexturePath { get; set; }

        [DataMember]
        public float ContourWidthPt { get; set; }

        [DataMember]
        public int LineOleRgb { get; set; }

        [DataMember]
        public float LineWeightPt { get; set; }

        /// <summary>
        /// When false, ContentEquals ignores LightAngle and BuildSummaryLine omits it; the same
        /// pattern holds for HasAmbientIntensity.
        /// </summary>
        [DataMember]
        public bool HasLightAngle { get; set; }

        [DataMember]
        public bool HasAmbientIntensity { get; set; }

        /// <summary>
        /// Every factory in this class sets this to false.
        /// </summary>
        [DataMember]
        public bool CaptureBevel { get; set; }

        [DataMember]
        public int BevelTopType { get; set; }

        [DataMember]
        public float BevelTopDepth { get; set; }

        [DataMember]
        public float BevelTopInset { get; set; }

        [DataMember]
        public int BevelBottomType { get; set; }

        [DataMember]
        public float BevelBottomDepth { get; set; }

        [DataMember]
        public float BevelBottomInset { get; set; }

        /// <summary>
        /// Only CreateFromShape sets this, to true when the shape reports an extrusion colour type
        /// above 0.
        /// </summary>
        [DataMember]
        public bool HasExtrusionColor { get; set; }

        [DataMember]
        public int ExtrusionColorType { get; set; }

        [DataMember]
        public int ExtrusionOleRgb { get; set; }

        /// <summary>
        /// Round-trip ("o") UTC timestamp text; Normalize keeps an existing value and only stamps
        /// blank ones.
        /// </summary>
        [DataMember]
        public string UpdatedUtc { get; set; }

        /// <summary>
        /// Works on a normalized clone, so the caller's settings stay unchanged; material or
        /// lighting codes of 0 or below fall back to the recipe at MaterialPresetIndex.
        /// </summary>
        internal static Shape3DSceneMaterialEntry CreateFromSettings(string name, Shape3DSceneSettings settings, string category = null, string tagsCsv = null)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            var clone = settings.Clone();
            clone.Normalize();
            var recipe = Shape3DMaterialService.GetRecipe(clone.MaterialPresetIndex);
            // Both light flags are set true because the settings always carry concrete angle and
            // ambient values.
            return NormalizeNew(new Shape3DSceneMaterialEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(name) ? "未命名材质" : name.Trim(),
                Category = string.IsNullOrWhiteSpace(category) ? CategoryUser : category.Trim(),
                TagsCsv = tagsCsv ?? string.Empty,
                MaterialPresetIndex = clone.MaterialPresetIndex,
                PresetMaterial = clone.PresetMaterial > 0 ? clone.PresetMaterial : recipe.Material,
                PresetLighting = clone.PresetLighting > 0 ? clone.PresetLighting : recipe.Lighting,
                LightAngle = clone.LightAngle,
                LightElevation = clone.LightElevation,
                AmbientIntensity = clone.AmbientIntensity,
                HasLightAngle = true,
                HasAmbientIntensity = true,
                CaptureBevel = false,
                FillOleRgb = clone.FillOleRgb,
                FillTransparency = clone.FillTransparency,
                ContourWidthPt = clone.ContourWidthPt,
                LineOleRgb = clone.LineOleRgb,
                LineWeightPt = clone.LineWeightPt,
                UpdatedUtc = DateTime.UtcNow.ToString("o")
            });
        }

        /// <summary>
        /// Returns null when no snapshot can be taken. The extrusion colour and the fill are read
        /// from the shape after the snapshot-based entry has been built.
        /// </summary>
        internal static Shape3DSceneMaterialEntry CreateFromShape(Shape shape, string name = null, string category = null, string tagsCsv = null)
        {
            var snap = Shape3DFormatSnapshot.TryCapture(shape);
            if (snap == null)
            {
                return null;
            }

            var entry = CreateFromSnapshot(snap, name, category, tagsCsv);
            if (entry == null)
            {
                return null;
            }

            try
            {
                dynamic threeD = shape.ThreeD;
                // Reads ExtrusionColorType through late-bound reflection; any failure in this
                // outer block leaves HasExtrusionColor false.
                entry.ExtrusionColorType = Convert.ToInt32(threeD.GetType().InvokeMember("ExtrusionColorType", BindingFlags.GetProperty, null, threeD, null));
                try
                {
                    // An unreadable extrusion RGB falls back to 0 without discarding the colour
                    // type already read.
                    entry.ExtrusionOleRgb = (int)threeD.ExtrusionColor.RGB;
                }
                catch
                {
                    entry.ExtrusionOleRgb = 0;
                }

                entry.HasExtrusionColor = entry.ExtrusionColorType > 0;
            }
            catch
            {
                entry.HasExtrusionColor = false;
            }

            entry.CaptureBevel = false;
            // CreateFromSnapshot already assigns an Id, so this only guards against an empty one.
            if (string.IsNullOrWhiteSpace(entry.Id))
            {
                entry.Id = Guid.NewGuid().ToString("N");
            }

            // Fill capture runs before Normalize so that any fill kind it records is checked
            // against its source.
            Shape3DSceneFillHelper.CaptureFillInto(shape, entry);
            entry.Normalize();
            return entry;
        }

        /// <summary>
        /// Values the snapshot lacks become defaults: material 1, lighting 14, elevation 35,
        /// ambient 0.45 and fill colour 4485828.
        /// </summary>
        internal static Shape3DSceneMaterialEntry CreateFromSnapshot(Shape3DFormatSnapshot snap, string name = null, string category = null, string tagsCsv = null)
        {
            if (snap == null)
            {
                return null;
            }

            // Near-zero values count as absent, e.g. an angle of 0.03 gives HasLightAngle false,
            // and an ambient of 0.04 gives false and is replaced by 0.45.
            var hasLightAngle = Math.Abs(snap.LightAngle) > 0.05f;
            var hasAmbient = snap.AmbientIntensity >= 0.05f;
            return NormalizeNew(new Shape3DSceneMaterialEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(name) ? "采集材质" : name.Trim(),
                Category = string.IsNullOrWhiteSpace(category) ? CategoryUser : category.Trim(),
                TagsCsv = tagsCsv ?? "采集",
                Notes = "从选区采集",
                MaterialPresetIndex = Shape3DMaterialService.TryFindRecipeIndex(snap.PresetMaterial, snap.PresetLighting),
                PresetMaterial = snap.PresetMaterial > 0 ? snap.PresetMaterial : 1,
                PresetLighting = snap.PresetLighting > 0 ? snap.PresetLighting : 14,
                LightAngle = snap.LightAngle,
                LightElevation = 35f,
                AmbientIntensity = hasAmbient ? snap.AmbientIntensity : 0.45f,
                HasLightAngle = hasLightAngle,
                HasAmbientIntensity = hasAmbient,
                FillOleRgb = snap.FillOleRgb == 0 ? 4485828 : snap.FillOleRgb,
                FillTransparency = snap.FillTransparency,
                ContourWidthPt = Math.Max(0f, snap.ContourWidth),
                LineOleRgb = snap.LineOleRgb,
                LineWeightPt = Math.Max(0f, snap.LineWeightPt),
                CaptureBevel = false,
                UpdatedUtc = DateTime.UtcNow.ToString("o")
            });
        }

        /// <summary>
        /// Builds a built-in entry by applying the recipe to a copy of the stored or default
        /// settings, then letting explicit recipe values override what CreateFromSettings derived.
        /// </summary>
        internal static Shape3DSceneMaterialEntry CreateFromRecipe(Shape3DMaterialRecipe recipe, int recipeIndex, string category)
        {
            if (recipe == null)
            {
                throw new ArgumentNullException(nameof(recipe));
            }

            var settings = Shape3DSceneSettingsStore.LoadOrDefault().Clone();
            recipe.ApplyToSettings(settings, recipeIndex);
            // Category precedence is the recipe's own category, then the caller's, then a fixed
            // label that depends on IsExtendedRecipe.
            var libCategory = !string.IsNullOrWhiteSpace(recipe.Category)
                ? recipe.Category
                : string.IsNullOrWhiteSpace(category)
                    ? (recipe.IsExtendedRecipe ? "科研套装" : CategoryLorvara)
                    : category;
            // Tags come from the recipe when present, otherwise from a fixed label that depends on
            // IsExtendedRecipe.
            var libTags = !string.IsNullOrWhiteSpace(recipe.TagsCsv)
                ? recipe.TagsCsv
                : recipe.IsExtendedRecipe ? "科研套装" : "原生";
            var entry = CreateFromSettings(recipe.Name, settings, libCategory, libTags);
            entry.BuiltIn = true;
            entry.Notes = recipe.Notes ?? string.Empty;
            // The Id is deterministic, so the same recipe always maps to the same entry, e.g. a
            // key of "Gold Foil" gives "builtin-lorvara-GoldFoil".
            entry.Id = "builtin-lorvara-" + SanitizeId(recipe.StableKey ?? recipe.Name);
            // A recipe colour wins; a preview colour is suggested only when neither recipe nor
            // settings supplied one (settings still at 0 or the default colour). Lighting 26 or 27
            // asks for the polished preview.
            if (recipe.FillOleRgb != 0)
            {
                entry.FillOleRgb = recipe.FillOleRgb;
            }
            else if (settings.FillOleRgb == 0 || settings.FillOleRgb == 4485828)
            {
                var polished = recipe.Lighting == 27 || recipe.Lighting == 26;
                entry.FillOleRgb = Shape3DMaterialSwatchRenderer.SuggestPreviewFillOle(entry.PresetMaterial, recipeIndex, polished);
            }

            // NaN in a recipe field means "not specified"; the settings-derived value then stays
            // unless the glass rule applies.
            if (!float.IsNaN(recipe.FillTransparency))
            {
                entry.FillTransparency = recipe.FillTransparency;
            }
            else if (IsGlassMaterial(entry.PresetMaterial) && entry.FillTransparency < 0.05f)
            {
                entry.FillTransparency = Shape3DMaterialService.GetSuggestedGlassTransparency(entry.PresetMaterial);
            }

            // The light flags follow the recipe rather than the settings, so a recipe without an
            // angle yields an entry whose angle ContentEquals ignores.
            entry.HasLightAngle = !float.IsNaN(recipe.LightAngle);
            entry.HasAmbientIntensity = !float.IsNaN(recipe.AmbientIntensity);
            if (entry.HasLightAngle)
            {
                entry.LightAngle = recipe.LightAngle;
            }

            if (entry.HasAmbientIntensity)
            {
                entry.AmbientIntensity = recipe.AmbientIntensity;
            }

            if (!float.IsNaN(recipe.LightElevation))
            {
                entry.LightElevation = recipe.LightElevation;
            }
            // Runs again because the recipe overrides may have changed values after
            // CreateFromSettings normalized.
            entry.Normalize();
            return entry;
        }

        /// <summary>
        /// Material codes 13 and 9 are the only ones that receive a suggested transparency in
        /// CreateFromRecipe.
        /// </summary>
        private static bool IsGlassMaterial(int material)
        {
            return material == 13
                   || material == 9;
        }

        /// <summary>
        /// Also updates this entry's own MaterialPresetIndex before copying; settings.Normalize
        /// runs last so the settings object applies its own limits.
        /// </summary>
        internal void ApplyTo(Shape3DSceneSettings settings)
        {
            if (settings == null)
            {
                return;
            }

            MaterialPresetIndex = ResolveMaterialPresetIndex();
            settings.MaterialPresetIndex = MaterialPresetIndex;
            settings.PresetMaterial = PresetMaterial;
            settings.PresetLighting = PresetLighting;
            settings.LightAngle = LightAngle;
            settings.LightElevation = LightElevation;
            settings.AmbientIntensity = AmbientIntensity;
            // Keeps a 0 colour out of the settings, in line with Normalize.
            settings.FillOleRgb = FillOleRgb == 0 ? 4485828 : FillOleRgb;
            settings.FillTransparency = FillTransparency;
            settings.ContourWidthPt = ContourWidthPt;
            settings.LineOleRgb = LineOleRgb;
            settings.LineWeightPt = LineWeightPt;
            settings.Normalize();
        }

        /// <summary>
        /// Splits on ASCII and full-width commas and semicolons, trims, and removes duplicates
        /// ignoring case, keeping the first spelling, e.g. "a, B；b" gives ["a", "B"].
        /// </summary>
        internal IList<string> GetTags()
        {
            if (string.IsNullOrWhiteSpace(TagsCsv))
            {
                return new List<string>();
            }

            return TagsCsv
                .Split(new[] { ',', '，', ';', '；' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.Trim())
                .Where(t => t.Length > 0)
                .Distinct(StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// E.g. material 3, lighting 14, angle 45, ambient 0.5, transparency 0.2 and a Solid fill
        /// give "M3 · L14 · ∠45 · A0.50 · T20%".
        /// </summary>
        internal string BuildSummaryLine()
        {
            var fill = FillKind == Shape3DMaterialFillKind.Picture
                ? " · 图纹"
                : FillKind == Shape3DMaterialFillKind.PresetTexture
                    ? " · 预设纹"
                    : FillKind == Shape3DMaterialFillKind.Pattern
                        ? " · 图案"
                        : string.Empty;
            return "M" + PresetMaterial + " · L" + PresetLighting + fill
                   + (HasLightAngle ? " · ∠" + LightAngle.ToString("0") : string.Empty)
                   + (HasAmbientIntensity ? " · A" + AmbientIntensity.ToString("0.00") : string.Empty)
                   + (FillTransparency > 0.01f ? " · T" + (FillTransparency * 100f).ToString("0") + "%" : string.Empty);
        }

        internal Shape3DSceneMaterialEntry Clone()
        {
            return new Shape3DSceneMaterialEntry
            {
                Id = Id,
                Name = Name,
                Category = Category,
                TagsCsv = TagsCsv,
                Notes = Notes,
                Favorite = Favorite,
                BuiltIn = BuiltIn,
                MaterialPresetIndex = MaterialPresetIndex,
                PresetMaterial = PresetMaterial,
                PresetLighting = PresetLighting,
                LightAngle = LightAngle,
                LightElevation = LightElevation,
                AmbientIntensity = AmbientIntensity,
                HasLightAngle = HasLightAngle,
                HasAmbientIntensity = HasAmbientIntensity,
                CaptureBevel = CaptureBevel,
                BevelTopType = BevelTopType,
                BevelTopDepth = BevelTopDepth,
                BevelTopInset = BevelTopInset,
                BevelBottomType = BevelBottomType,
                BevelBottomDepth = BevelBottomDepth,
                BevelBottomInset = BevelBottomInset,
                HasExtrusionColor = HasExtrusionColor,
                ExtrusionColorType = ExtrusionColorType,
                ExtrusionOleRgb = ExtrusionOleRgb,
                FillOleRgb = FillOleRgb,
                FillTransparency = FillTransparency,
                FillKind = FillKind,
                FillTextureFileName = FillTextureFileName,
                FillPresetTextureId = FillPresetTextureId,
                FillPatternId = FillPatternId,
                PendingTexturePath = PendingTexturePath,
                ContourWidthPt = ContourWidthPt,
                LineOleRgb = LineOleRgb,
                LineWeightPt = LineWeightPt,
                UpdatedUtc = UpdatedUtc
            };
        }

        /// <summary>
        /// Compares only appearance fields; names, ids, lines, elevation, bevel and extrusion are
        /// ignored. The light flags are read only from this entry, so a.ContentEquals(b) can differ
        /// from b.ContentEquals(a).
        /// </summary>
        internal bool ContentEquals(Shape3DSceneMaterialEntry other)
        {
            if (other == null)
            {
                return false;
            }

            return PresetMaterial == other.PresetMaterial
                   && PresetLighting == other.PresetLighting
                   && FillOleRgb == other.FillOleRgb
                   && FillKind == other.FillKind
                   && string.Equals(
                       FillTextureFileName ?? string.Empty,
                       other.FillTextureFileName ?? string.Empty,
                       StringComparison.OrdinalIgnoreCase)
                   && FillPresetTextureId == other.FillPresetTextureId
                   && FillPatternId == other.FillPatternId
                   && NearlyEqual(FillTransparency, other.FillTransparency, 0.01f)
                   && (!HasLightAngle || NearlyEqual(LightAngle, other.LightAngle, 0.5f))
                   && (!HasAmbientIntensity || NearlyEqual(AmbientIntensity, other.AmbientIntensity, 0.02f));
        }

        /// <summary>
        /// Idempotent clean-up run by every factory. The order matters: PresetMaterial is filled
        /// before MaterialPresetIndex is re-derived from it.
        /// </summary>
        internal void Normalize()
        {
            Name = string.IsNullOrWhiteSpace(Name) ? "未命名材质" : Name.Trim();
            Category = string.IsNullOrWhiteSpace(Category) ? CategoryUser : Category.Trim();
            TagsCsv = TagsCsv ?? string.Empty;
            Notes = Notes ?? string.Empty;
            FillTextureFileName = string.IsNullOrWhiteSpace(FillTextureFileName)
                ? null
                : Path.GetFileName(FillTextureFileName.Trim());
            if (string.IsNullOrWhiteSpace(Id))
            {
                Id = Guid.NewGuid().ToString("N");
            }

            // E.g. an ambient of 0 becomes 0.2, and an elevation of 120 becomes 90.
            AmbientIntensity = Math.Max(0.2f, Math.Min(1f, AmbientIntensity));
            LightElevation = Math.Max(0f, Math.Min(90f, LightElevation));
            FillTransparency = Math.Max(0f, Math.Min(1f, FillTransparency));
            ContourWidthPt = Math.Max(0f, ContourWidthPt);
            LineWeightPt = Math.Max(0f, LineWeightPt);
            FillPresetTextureId = Math.Max(0, FillPresetTextureId);
            FillPatternId = Math.Max(0, FillPatternId);
            // A Picture fill counts as backed by either a stored file name or a pending path.
            if (FillKind == Shape3DMaterialFillKind.Picture
                && string.IsNullOrWhiteSpace(FillTextureFileName)
                && string.IsNullOrWhiteSpace(PendingTexturePath))
            {
                FillKind = Shape3DMaterialFillKind.Solid;
            }

            if (FillKind == Shape3DMaterialFillKind.PresetTexture && FillPresetTextureId <= 0)
            {
                FillKind = Shape3DMaterialFillKind.Solid;
            }

            if (FillKind == Shape3DMaterialFillKind.Pattern && FillPatternId <= 0)
            {
                FillKind = Shape3DMaterialFillKind.Solid;
            }

            if (FillOleRgb == 0)
            {
                FillOleRgb = 4485828;
            }

            // With no material code, the recipe at the current index supplies both material and
            // lighting, overwriting any lighting value already present.
            if (PresetMaterial <= 0)
            {
                var recipe = Shape3DMaterialService.GetRecipe(MaterialPresetIndex);
                PresetMaterial = recipe.Material;
                PresetLighting = recipe.Lighting;
            }

            // Runs after the material defaults above so that the index matches the final material
            // and lighting pair.
            MaterialPresetIndex = ResolveMaterialPresetIndex();
            UpdatedUtc = string.IsNullOrWhiteSpace(UpdatedUtc) ? DateTime.UtcNow.ToString("o") : UpdatedUtc;
        }

        private static Shape3DSceneMaterialEntry NormalizeNew(Shape3DSceneMaterialEntry entry)
        {
            entry.Normalize();
            return entry;
        }

        /// <summary>
        /// With a material code, the index is looked up from the pair; otherwise the stored index
        /// is clamped into range, e.g. 99 with 10 recipes gives 9, and -1 gives 0.
        /// </summary>
        private int ResolveMaterialPresetIndex()
        {
            if (PresetMaterial > 0)
            {
                return Shape3DMaterialService.TryFindRecipeIndex(PresetMaterial, PresetLighting);
            }

            var recipes = Shape3DMaterialService.Recipes;
            return Math.Max(0, Math.Min(recipes.Length - 1, MaterialPresetIndex));
        }

        /// <summary>
        /// Inclusive tolerance: a difference exactly equal to eps counts as equal.
        /// </summary>
        private static bool NearlyEqual(float a, float b, float eps)
        {
            return Math.Abs(a - b) <= eps;
        }

        /// <summary>
        /// Keeps only letters, digits, '-' and '_'; returns "mat" when the input is blank or
        /// nothing remains.
        /// </summary>
        private static string SanitizeId(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "mat";
            }

            var chars = name.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray();
            if (chars.Length == 0)
            {
                return "mat";
            }

            return new string(chars);
        }
    }
}
