/*
 * Holds the scene render panel's settings as a DataContract JSON document: defaults, range
 * clamping, copying, and two ways to fill it, from a slide format snapshot or from a built-in
 * scene preset. Shape3DScenePresetDefinition describes such a preset and takes its rotations and
 * perspective from the Euler view preset with the same ribbon id. Shape3DSceneSettingsStore reads
 * and writes the file in the roaming application data folder. Load and save both pass through
 * Normalize, and save serializes a normalized clone, so the caller's object is left unchanged. A
 * missing or unreadable file, or a null result, loads as defaults.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace EVNERIA.Services.Shape3D
{
    [DataContract]
    internal sealed class Shape3DSceneSettings
    {
        /// <summary>
        /// Index into Shape3DMaterialService.Recipes; Normalize clamps it to 0..Recipes.Length-1.
        /// </summary>
        [DataMember]
        public int MaterialPresetIndex { get; set; } = 5;

        [DataMember]
        public float LightAngle { get; set; } = 45f;

        [DataMember]
        public float LightElevation { get; set; } = 35f;

        [DataMember]
        public float AmbientIntensity { get; set; } = 0.45f;

        /// <summary>
        /// The three rotations are folded into [0, 360) by Normalize.
        /// </summary>
        [DataMember]
        public float RotationX { get; set; } = 306.5f;

        [DataMember]
        public float RotationY { get; set; } = 301.3f;

        [DataMember]
        public float RotationZ { get; set; } = 57.6f;

        /// <summary>
        /// Normalize clamps this to 0..120.
        /// </summary>
        [DataMember]
        public float Perspective { get; set; }

        /// <summary>
        /// Matched against Shape3DEulerViewPresets; it becomes empty when a merged snapshot matches
        /// no preset.
        /// </summary>
        [DataMember]
        public string ViewPresetRibbonId { get; set; } = "btn3DViewP11";

        [DataMember]
        public bool ApplyMaterial { get; set; } = true;

        [DataMember]
        public bool ApplyView { get; set; } = true;

        /// <summary>
        /// 1 means SelectionLeaves; any other value means PrimarySelection (see GetApplyTarget).
        /// </summary>
        [DataMember]
        public int ApplyTarget { get; set; }

        [DataMember]
        public bool FollowSelection { get; set; } = true;

        [DataMember]
        public bool ShowSnapshotThumb { get; set; }

        [DataMember]
        public bool LivePreviewOnSlide { get; set; } = true;

        [DataMember]
        public bool PanelKeepOnTop { get; set; } = true;

        /// <summary>幻灯片实色填充 RGB（Red|Green&lt;&lt;8|Blue&lt;&lt;16）。</summary>
        [DataMember]
        public int FillOleRgb { get; set; } = 4485828;

        /// <summary>
        /// Normalize clamps this to 0..1.
        /// </summary>
        [DataMember]
        public float FillTransparency { get; set; }

        [DataMember]
        public bool ApplyFillColor { get; set; } = true;

        /// <summary>
        /// A value of 0 or less means "use the recipe", as ResolvePresetMaterial shows;
        /// PresetLighting follows the same rule.
        /// </summary>
        [DataMember]
        public int PresetMaterial { get; set; }

        [DataMember]
        public int PresetLighting { get; set; }

        /// <summary>轮廓粗细（磅）；应用颜色库场景时写入轮廓。</summary>
        [DataMember]
        public float ContourWidthPt { get; set; }

        /// <summary>轮廓 OLE 色（Red|Green&lt;&lt;8|Blue&lt;&lt;16）。</summary>
        [DataMember]
        public int LineOleRgb { get; set; }

        /// <summary>线条粗细（磅）。</summary>
        [DataMember]
        public float LineWeightPt { get; set; }

        /// <summary>快照或场景含轮廓样式时参与应用。</summary>
        internal bool HasOutlineStyle()
        {
            // Either a contour width alone is enough, or a non-zero line colour together with a
            // line weight. Values at or below 0.01 pt count as none, so a colour with weight 0
            // gives false.
            return ContourWidthPt > 0.01f || (LineOleRgb != 0 && LineWeightPt > 0.01f);
        }

        internal int ResolvePresetMaterial()
        {
            // An explicit material from a snapshot or preset wins over the recipe chosen by
            // MaterialPresetIndex.
            if (PresetMaterial > 0)
                return PresetMaterial;

            return Shape3DMaterialService.GetRecipe(MaterialPresetIndex).Material;
        }

        /// <summary>光照项仅允许官方 ppLightPreset*，禁止落入 msoThreeD*。</summary>
        internal int ResolvePresetLighting()
        {
            // Both branches go through ResolveLightRigForApply, so an explicit value and a recipe
            // value are mapped in the same way.
            if (PresetLighting > 0)
                return Shape3DPptNativeCatalog.ResolveLightRigForApply(PresetLighting);

            return Shape3DPptNativeCatalog.ResolveLightRigForApply(
                Shape3DMaterialService.GetRecipe(MaterialPresetIndex).Lighting);
        }

        internal Shape3DSceneApplyTarget GetApplyTarget()
        {
            return ApplyTarget == 1
                ? Shape3DSceneApplyTarget.SelectionLeaves
                : Shape3DSceneApplyTarget.PrimarySelection;
        }

        internal void Normalize()
        {
            // With an empty recipe list, Min(-1, x) followed by Max(0, …) gives an index of 0.
            int maxIndex = Shape3DMaterialService.Recipes.Length;
            MaterialPresetIndex = Math.Max(0, Math.Min(maxIndex - 1, MaterialPresetIndex));
            // Ambient intensity is clamped to [0.2, 1]; for example 0.1 becomes 0.2 and 1.5
            // becomes 1.
            AmbientIntensity = Math.Max(
                0.2f,
                Math.Min(
                    1f,
                    AmbientIntensity));
            LightAngle = NormalizeAngle(LightAngle);
            // Elevation is clamped to 0..90 and is not wrapped like the angles.
            LightElevation = Math.Max(0f, Math.Min(90f, LightElevation));
            RotationX = NormalizeAngle(RotationX);
            RotationY = NormalizeAngle(RotationY);
            RotationZ = NormalizeAngle(RotationZ);
            Perspective = Math.Max(0f, Math.Min(120f, Perspective));
            FillTransparency = Math.Max(0f, Math.Min(1f, FillTransparency));
            ContourWidthPt = Math.Max(0f, ContourWidthPt);
            LineWeightPt = Math.Max(0f, LineWeightPt);
            // 0 (all colour components zero) is replaced by the same default the property starts
            // with.
            if (FillOleRgb == 0)
                FillOleRgb = 4485828;
        }

        internal Shape3DSceneSettings Clone()
        {
            // Copies every DataMember property. Save serializes this clone, so a new property that
            // is left out here is not saved.
            return new Shape3DSceneSettings
            {
                MaterialPresetIndex = MaterialPresetIndex,
                LightAngle = LightAngle,
                LightElevation = LightElevation,
                AmbientIntensity = AmbientIntensity,
                RotationX = RotationX,
                RotationY = RotationY,
                RotationZ = RotationZ,
                Perspective = Perspective,
                ViewPresetRibbonId = ViewPresetRibbonId,
                ApplyMaterial = ApplyMaterial,
                ApplyView = ApplyView,
                ApplyTarget = ApplyTarget,
                FollowSelection = FollowSelection,
                ShowSnapshotThumb = ShowSnapshotThumb,
                LivePreviewOnSlide = LivePreviewOnSlide,
                PanelKeepOnTop = PanelKeepOnTop,
                FillOleRgb = FillOleRgb,
                FillTransparency = FillTransparency,
                ApplyFillColor = ApplyFillColor,
                PresetMaterial = PresetMaterial,
                PresetLighting = PresetLighting,
                ContourWidthPt = ContourWidthPt,
                LineOleRgb = LineOleRgb,
                LineWeightPt = LineWeightPt
            };
        }

        /// <summary>以幻灯片快照为基准映射三维控件，并保留用户在面板中已调整的选项开关。</summary>
        internal void MergeFromSnapshot(Shape3DFormatSnapshot snapshot)
        {
            if (snapshot == null)
                return;

            // The snapshot overwrites the material, lighting, rotation, outline and fill fields.
            // LightElevation and the option switches (Apply*, FollowSelection, ShowSnapshotThumb,
            // LivePreviewOnSlide, PanelKeepOnTop) keep their current values.
            PresetMaterial = snapshot.PresetMaterial;
            PresetLighting = snapshot.PresetLighting;
            // The recipe index comes from Shape3DMaterialService.TryFindRecipeIndex. This method
            // does not call Normalize, unlike ApplyBuiltInScene, so snapshot values are stored as
            // read.
            MaterialPresetIndex = TryMatchMaterialPreset(snapshot.PresetMaterial, snapshot.PresetLighting);
            LightAngle = snapshot.LightAngle;
            AmbientIntensity = snapshot.AmbientIntensity;
            ContourWidthPt = Math.Max(0f, snapshot.ContourWidth);
            LineOleRgb = snapshot.LineOleRgb;
            // A non-positive line weight is stored as 0.
            LineWeightPt = snapshot.LineWeightPt > 0f ? snapshot.LineWeightPt : 0f;
            RotationX = snapshot.RotationX;
            RotationY = snapshot.RotationY;
            RotationZ = snapshot.RotationZ;
            Perspective = snapshot.Perspective;
            // Sets the ribbon id of the first Euler view preset within tolerance, or an empty
            // string when none matches.
            ViewPresetRibbonId = TryMatchViewPresetRibbonId(
                snapshot.RotationX,
                snapshot.RotationY,
                snapshot.RotationZ,
                snapshot.Perspective);
            // A snapshot fill of 0 keeps the current fill colour.
            if (snapshot.FillOleRgb != 0)
                FillOleRgb = snapshot.FillOleRgb;
            FillTransparency = snapshot.FillTransparency;
        }

        internal void ApplyBuiltInScene(Shape3DScenePresetDefinition preset)
        {
            if (preset == null)
                return;

            MaterialPresetIndex = preset.MaterialPresetIndex;
            // The recipe is looked up with the preset's raw index, before Normalize clamps
            // MaterialPresetIndex. PresetMaterial and PresetLighting are then set from that
            // recipe, so they agree with the chosen index.
            Shape3DMaterialRecipe recipe = Shape3DMaterialService.GetRecipe(preset.MaterialPresetIndex);
            PresetMaterial = recipe.Material;
            PresetLighting = recipe.Lighting;
            LightAngle = preset.LightAngle;
            LightElevation = preset.LightElevation;
            AmbientIntensity = preset.AmbientIntensity;
            RotationX = preset.RotationX;
            RotationY = preset.RotationY;
            RotationZ = preset.RotationZ;
            Perspective = preset.Perspective;
            ViewPresetRibbonId = preset.ViewPresetRibbonId;
            // Fill colour and transparency change only when the preset defines them; otherwise the
            // current values stay.
            if (preset.DefaultFillOleRgb.HasValue)
                FillOleRgb = preset.DefaultFillOleRgb.Value;
            if (preset.DefaultFillTransparency.HasValue)
                FillTransparency = preset.DefaultFillTransparency.Value;
            // Clamps everything the preset wrote, including rotations copied from the view preset.
            Normalize();
        }

        private static float NormalizeAngle(float degrees)
        {
            // C# % keeps the sign of the dividend, so -30 gives -30, and adding 360 gives 330; 725
            // gives 5, and 360 gives 0.
            float value = degrees % 360f;
            if (value < 0f)
                value += 360f;
            return value;
        }

        private static int TryMatchMaterialPreset(int material, int lighting)
        {
            return Shape3DMaterialService.TryFindRecipeIndex(material, lighting);
        }

        private static string TryMatchViewPresetRibbonId(
            float rotationX,
            float rotationY,
            float rotationZ,
            float perspective)
        {
            // The first preset in Shape3DEulerViewPresets.All that is within 0.6 on all four
            // values wins. For example, a snapshot X of 306.2 against a preset's 306.5 differs by
            // 0.3 and matches.
            foreach (Shape3DEulerViewPresetDefinition preset in Shape3DEulerViewPresets.All)
            {
                if (Math.Abs(preset.RotationX - rotationX) < 0.6f
                    && Math.Abs(preset.RotationY - rotationY) < 0.6f
                    && Math.Abs(preset.RotationZ - rotationZ) < 0.6f
                    && Math.Abs(preset.Perspective - perspective) < 0.6f)
                {
                    return preset.RibbonControlId;
                }
            }

            return string.Empty;
        }
    }

    /// <summary>「更多颜色库」内置三维场景（写入材质 / 光照 / 欧拉角）。</summary>
    internal sealed class Shape3DScenePresetDefinition
    {
        internal string Name { get; }
        internal int MaterialPresetIndex { get; }
        internal float LightAngle { get; }
        internal float LightElevation { get; }
        internal float AmbientIntensity { get; }
        internal float RotationX { get; }
        internal float RotationY { get; }
        internal float RotationZ { get; }
        internal float Perspective { get; }
        internal string ViewPresetRibbonId { get; }
        internal int? DefaultFillOleRgb { get; }
        internal float? DefaultFillTransparency { get; }

        internal Shape3DScenePresetDefinition(
            string name,
            int materialPresetIndex,
            float lightAngle,
            float lightElevation,
            float ambientIntensity,
            string viewPresetRibbonId,
            int? defaultFillOleRgb = null,
            float? defaultFillTransparency = null)
        {
            Name = name;
            MaterialPresetIndex = materialPresetIndex;
            LightAngle = lightAngle;
            LightElevation = lightElevation;
            AmbientIntensity = ambientIntensity;
            ViewPresetRibbonId = viewPresetRibbonId;
            DefaultFillOleRgb = defaultFillOleRgb;
            DefaultFillTransparency = defaultFillTransparency;

            // The rotations and perspective are set only when the ribbon id resolves; otherwise
            // they stay 0.
            Shape3DEulerViewPresetDefinition view;
            if (Shape3DEulerViewPresets.TryGetByRibbonId(viewPresetRibbonId, out view))
            {
                RotationX = view.RotationX;
                RotationY = view.RotationY;
                RotationZ = view.RotationZ;
                Perspective = view.Perspective;
            }
        }
    }

    /// <summary>三维场景渲染面板的持久化设置。</summary>
    internal static class Shape3DSceneSettingsStore
    {
        internal static string GetPath()
        {
            string folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The file lives in a fixed subfolder of the roaming application data folder for the
            // current user.
            return Path.Combine(folder, "ALVOFEN-LORVARA", "shape-3d-scene-render.json");
        }

        internal static Shape3DSceneSettings LoadOrDefault()
        {
            string path = GetPath();
            if (!File.Exists(path))
                return CreateDefault();

            try
            {
                // The text is read as UTF-8, then turned back into bytes, because
                // DataContractJsonSerializer reads from a stream.
                string json = File.ReadAllText(path, Encoding.UTF8);
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    Shape3DSceneSettings restored =
                        new DataContractJsonSerializer(typeof(Shape3DSceneSettings)).ReadObject(stream) as Shape3DSceneSettings;
                    if (restored == null)
                        return CreateDefault();

                    // Clamps out-of-range values from the file, such as a material index past the
                    // recipe list, before they are used.
                    restored.Normalize();
                    return restored;
                }
            }
            catch
            {
                // Any read or parse error gives defaults; the unreadable file stays on disk until
                // the next Save overwrites it.
                return CreateDefault();
            }
        }

        internal static void Save(Shape3DSceneSettings settings)
        {
            // A null argument saves the defaults. Cloning keeps the caller's object from being
            // normalized as a side effect.
            Shape3DSceneSettings normalized = settings != null ? settings.Clone() : CreateDefault();
            normalized.Normalize();

            string directory = Path.GetDirectoryName(GetPath());
            // Creates the folder on first save. Errors from creating the folder or writing the
            // file reach the caller, unlike in LoadOrDefault.
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(Shape3DSceneSettings));
                // DataContractJsonSerializer writes UTF-8 bytes, which are decoded back to text
                // for File.WriteAllText.
                serializer.WriteObject(stream, normalized);
                File.WriteAllText(GetPath(), Encoding.UTF8.GetString(stream.ToArray()));
            }
        }

        private static Shape3DSceneSettings CreateDefault()
        {
            // Takes the property initializer defaults and runs them through Normalize, like a
            // loaded file.
            var settings = new Shape3DSceneSettings();
            settings.Normalize();
            return settings;
        }
    }
}
