/*
 * Holds the settings for a sphere array: one global options object that always keeps four layer
 * records, plus the slot type that the geometry produces. Normalize clamps every setting into
 * range, repairs missing layers and, when uniform spacing is on, overwrites each layer's height.
 * Clone makes a deep copy, so the geometry can normalize freely without touching the caller's
 * object. The material and lighting choice maps to a preset index and also drives the preview
 * shading.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace EVNERIA.Services.SphereArray
{
    /// <summary>
    /// 레이어(0~3 또는 1~4)에 개별 적용되는 구형 어레이 설정 항목.
    /// </summary>
    [DataContract]
    internal sealed class SphereArrayLayerOptions
    {
        /// <summary>
        /// These are default values; Normalize clamps rows and columns to 1–20 and the sphere size
        /// to 4–200pt.
        /// </summary>
        [DataMember] public int Rows { get; set; } = 5;
        [DataMember] public int Cols { get; set; } = 5;
        [DataMember] public float SphereSizePt { get; set; } = 50f;

        /// <summary>행(세로) 간 빈 공간(pt).</summary>
        [DataMember] public float RowSpacingPt { get; set; } = 0f;

        /// <summary>열(가로) 간 빈 공간(pt).</summary>
        [DataMember] public float ColSpacingPt { get; set; } = 0f;

        /// <summary>워크스페이스 바닥에서 레이어 기준면까지 높이(pt).</summary>
        [DataMember] public float BaseHeightFromBottomPt { get; set; } = 0f;

        /// <summary>
        /// 구 색상 HEX (#RRGGBB).
        /// </summary>
        [DataMember] public string ColorHex { get; set; } = "#6D8FC9";

        /// <summary>
        /// Copies every field; ColorHex is a string, so sharing it between copies is harmless.
        /// </summary>
        internal SphereArrayLayerOptions Clone() => new SphereArrayLayerOptions
        {
            Rows = Rows,
            Cols = Cols,
            SphereSizePt = SphereSizePt,
            RowSpacingPt = RowSpacingPt,
            ColSpacingPt = ColSpacingPt,
            BaseHeightFromBottomPt = BaseHeightFromBottomPt,
            ColorHex = ColorHex,
        };

        /// <summary>
        /// Ranges: spacing 0–200pt, base height 0–600pt.
        /// </summary>
        internal void Normalize()
        {
            Rows = Math.Max(1, Math.Min(20, Rows));
            Cols = Math.Max(1, Math.Min(20, Cols));
            SphereSizePt = Math.Max(4f, Math.Min(200f, SphereSizePt));
            RowSpacingPt = Math.Max(0f, Math.Min(200f, RowSpacingPt));
            ColSpacingPt = Math.Max(0f, Math.Min(200f, ColSpacingPt));
            BaseHeightFromBottomPt = Math.Max(0f, Math.Min(600f, BaseHeightFromBottomPt));
            // The colour is parsed and formatted again, so what is stored is whatever ColorToHex
            // produces for the parsed value.
            ColorHex = NormalizeHex(ColorHex, "#6D8FC9");
        }

        /// <summary>
        /// 구형의 OLE Fill 색상(PPT 스펙: 0x00BBGGRR).
        /// BGR = R | G &lt;&lt; 8 | B &lt;&lt; 16.
        /// </summary>
        internal int SphereOleRgb => HexToOle(ColorHex, 0xC98F6D);

        // ── 내부 헬퍼 ────────────────────────────────────────────────────────────

        private static string NormalizeHex(string hex, string fallback)
        {
            // Parses with gray as the parse fallback, then formats the result back to hex.
            var color = EVNERIA.Services.Cif.ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
            return EVNERIA.Services.Cif.ElementPalette.ColorToHex(color);
        }

        private static int HexToOle(string hex, int fallbackOle)
        {
            try
            {
                var color = EVNERIA.Services.Cif.ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
                // Packs the colour as BGR: #6D8FC9 gives 0x6D | 0x8F<<8 | 0xC9<<16 = 0xC98F6D.
                return color.R | (color.G << 8) | (color.B << 16);
            }
            catch
            {
                // If parsing or packing throws, the caller's fallback is returned; SphereOleRgb
                // passes the default colour #6D8FC9 packed the same way.
                return fallbackOle;
            }
        }
    }

    // ── 구형 어레이 전역 설정 모델 ──────────────────────────────────────────────

    /// <summary>
    /// 구형 어레이 전역 설정.
    /// 최대 4개 레이어, 레이어별 행·열·크기·간격·색상·높이를 독립적으로 설정한다.
    /// 층간 오프셋도 전역 모델에 포함한다.
    /// </summary>
    [DataContract]
    internal sealed class SphereArrayOptions
    {
        /// <summary>활성 레이어 수 (1~4)</summary>
        [DataMember]
        public int LayerCount { get; set; } = 3;

        /// <summary>레이어 슬롯 배열 (항상 4개 보관, LayerCount 개만 계산에 사용)</summary>
        [DataMember]
        public SphereArrayLayerOptions[] Layers { get; set; } = CreateDefaultLayers();

        /// <summary>
        /// BuildSlots multiplies this by the layer index, so it shears the upper layers sideways;
        /// Normalize clamps it to ±120pt.
        /// </summary>
        [DataMember]
        public float InterLayerOffsetXPt { get; set; } = 0f;

        [DataMember]
        public float InterLayerOffsetYPt { get; set; } = 0f;

        /// <summary>UseUniformLayerSpacing 사용 시 레이어 간 높이 간격.</summary>
        [DataMember]
        public float UniformLayerSpacingPt { get; set; } = 60f;

        /// <summary>
        /// When this is true, Normalize sets each layer height to its index times
        /// UniformLayerSpacingPt and discards any per-layer heights.
        /// </summary>
        [DataMember]
        public bool UseUniformLayerSpacing { get; set; } = true;

        [DataMember]
        public bool LivePreview3D { get; set; } = true;

        /// <summary>
        /// Chooses the OLE preset through ResolveMaterialPresetIndex, and chooses the gradient
        /// strength in the 3D preview.
        /// </summary>
        [DataMember]
        public SphereArrayMaterialKind Material { get; set; } = SphereArrayMaterialKind.Metal;

        /// <summary>
        /// Has no initializer, so it starts at the enum's default value.
        /// </summary>
        [DataMember]
        public SphereArrayLightingKind Lighting { get; set; }

        /// <summary>
        /// Angles are in degrees; the 3D projection reads the X and Y rotations.
        /// </summary>
        [DataMember]
        public double PreviewRotationX { get; set; } = 306.5;

        [DataMember]
        public double PreviewRotationY { get; set; } = 301.3;

        [DataMember]
        public double PreviewRotationZ { get; set; } = 57.6;

        /// <summary>
        /// Normalize clamps this to 0–120.
        /// </summary>
        [DataMember]
        public double PreviewPerspective { get; set; } = 0d;

        [DataMember]
        public int PreviewViewPreset { get; set; } = 7;

        [DataMember]
        public bool PreviewViewIsCustom { get; set; } = false;

        /// <summary>
        /// Returns a new object each call, so changing it does not change these options until it is
        /// passed to SetPreviewView.
        /// </summary>
        internal SphereArrayPreviewViewState GetPreviewView()
        {
            return new SphereArrayPreviewViewState
            {
                RotationX = PreviewRotationX,
                RotationY = PreviewRotationY,
                RotationZ = PreviewRotationZ,
                Perspective = PreviewPerspective,
            };
        }

        /// <summary>
        /// A null view is ignored. Perspective is only floored at 0 here; the upper limit of 120 is
        /// applied by Normalize. The preset fields are left as they are.
        /// </summary>
        internal void SetPreviewView(SphereArrayPreviewViewState view)
        {
            if (view == null) return;
            PreviewRotationX = view.RotationX;
            PreviewRotationY = view.RotationY;
            PreviewRotationZ = view.RotationZ;
            PreviewPerspective = Math.Max(0, view.Perspective);
        }

        /// <summary>
        /// EnsureLayerSlots runs on this instance first, so cloning also repairs this object's own
        /// layer array.
        /// </summary>
        internal SphereArrayOptions Clone()
        {
            EnsureLayerSlots();
            // The copy always holds four layers, whatever LayerCount is.
            var layers = new SphereArrayLayerOptions[4];
            for (int i = 0; i < layers.Length; i++)
                layers[i] = Layers[i].Clone();

            return new SphereArrayOptions
            {
                LayerCount = LayerCount,
                Layers = layers,
                UniformLayerSpacingPt = UniformLayerSpacingPt,
                InterLayerOffsetXPt = InterLayerOffsetXPt,
                InterLayerOffsetYPt = InterLayerOffsetYPt,
                UseUniformLayerSpacing = UseUniformLayerSpacing,
                LivePreview3D = LivePreview3D,
                Material = Material,
                Lighting = Lighting,
                PreviewRotationX = PreviewRotationX,
                PreviewRotationY = PreviewRotationY,
                PreviewRotationZ = PreviewRotationZ,
                PreviewPerspective = PreviewPerspective,
                PreviewViewPreset = PreviewViewPreset,
                PreviewViewIsCustom = PreviewViewIsCustom,
            };
        }

        // ── 헬퍼 ────────────────────────────────────────────────────────────────

        private static SphereArrayLayerOptions[] CreateDefaultLayers()
        {
            // The default heights 0/60/120/180 match uniform spacing at its default of 60.
            return new[]
            {
                new SphereArrayLayerOptions
                {
                    Rows = 5, Cols = 5, SphereSizePt = 50f,
                    ColorHex = "#6D8FC9",
                    BaseHeightFromBottomPt = 0f,
                },
                new SphereArrayLayerOptions
                {
                    Rows = 5, Cols = 5, SphereSizePt = 50f,
                    ColorHex = "#E74C3C",
                    BaseHeightFromBottomPt = 60f,
                },
                new SphereArrayLayerOptions
                {
                    Rows = 3, Cols = 3, SphereSizePt = 50f,
                    ColorHex = "#F1C40F",
                    BaseHeightFromBottomPt = 120f,
                },
                new SphereArrayLayerOptions
                {
                    Rows = 3, Cols = 3, SphereSizePt = 45f,
                    ColorHex = "#2ECC71",
                    BaseHeightFromBottomPt = 180f,
                },
            };
        }

        /// <summary>고정 4레이어 배열을 보장한다 (누락 시 기본값으로 채움).</summary>
        internal void EnsureLayerSlots()
        {
            // A new defaults array is made each call, and each slot gets a clone, so no two
            // options objects share a layer record.
            var defaults = CreateDefaultLayers();
            var src = Layers;
            // An array of the wrong length is rebuilt to four entries: existing non-null entries
            // keep their positions, extra entries are dropped, and gaps get defaults for their
            // index.
            if (src == null || src.Length != 4)
                Layers = new[]
                {
                    src != null && src.Length > 0 && src[0] != null ? src[0] : defaults[0].Clone(),
                    src != null && src.Length > 1 && src[1] != null ? src[1] : defaults[1].Clone(),
                    src != null && src.Length > 2 && src[2] != null ? src[2] : defaults[2].Clone(),
                    src != null && src.Length > 3 && src[3] != null ? src[3] : defaults[3].Clone(),
                };
            else
            {
                // A four-entry array keeps its identity; only null entries are replaced.
                for (int i = 0; i < 4; i++)
                    if (Layers[i] == null)
                        Layers[i] = defaults[i].Clone();
            }
        }

        /// <summary>세부 파라미터를 허용 범위로 정규화한다.</summary>
        internal void Normalize()
        {
            // The layer slots are repaired before the per-layer loop, because that loop
            // dereferences every entry.
            LayerCount = Math.Max(1, Math.Min(4, LayerCount));
            EnsureLayerSlots();
            for (int i = 0; i < Layers.Length; i++)
                Layers[i].Normalize();

            UniformLayerSpacingPt = Math.Max(0f, Math.Min(400f, UniformLayerSpacingPt));
            InterLayerOffsetXPt = Math.Max(-120f, Math.Min(120f, InterLayerOffsetXPt));
            InterLayerOffsetYPt = Math.Max(-120f, Math.Min(120f, InterLayerOffsetYPt));
            PreviewPerspective = Math.Max(0, Math.Min(120, PreviewPerspective));
            // Uniform heights are applied after the per-layer clamp, so they can exceed 600; at
            // spacing 400, layer 3 gets 1200.
            ApplyUniformLayerHeights();
        }

        /// <summary>
        /// Sets the heights of all four layers, including the ones beyond LayerCount; when uniform
        /// spacing is off, or Layers is null, it does nothing.
        /// </summary>
        internal void ApplyUniformLayerHeights()
        {
            if (!UseUniformLayerSpacing || Layers == null) return;
            for (int i = 0; i < Layers.Length; i++)
            {
                // A null entry here becomes a plain new layer with class defaults, not the default
                // for its index.
                if (Layers[i] == null) Layers[i] = new SphereArrayLayerOptions();
                Layers[i].BaseHeightFromBottomPt = i * UniformLayerSpacingPt;
            }
        }

        /// <summary>
        /// 구형 재질/조명 조합을 기존 OLE 프리셋 피벗 인덱스에 매핑한다.
        /// Standard: 표준型(3)/밝은표준型(4), Plastic: 플라스틱型(5)/밝은플라스틱型(6),
        /// Metal: 금속型(7)/밝은금속型(8).
        /// </summary>
        internal int ResolveMaterialPresetIndex()
        {
            // Example: Plastic with Bright lighting gives 6; any material other than Plastic or
            // Metal uses 3, or 4 when bright.
            switch (Material)
            {
                case SphereArrayMaterialKind.Plastic:
                    return Lighting == SphereArrayLightingKind.Bright ? 6 : 5;
                case SphereArrayMaterialKind.Metal:
                    return Lighting == SphereArrayLightingKind.Bright ? 8 : 7;
                default:
                    return Lighting == SphereArrayLightingKind.Bright ? 4 : 3;
            }
        }
    }

    // ── 슬롯 계산 결과 ───────────────────────────────────────────────────────────

    /// <summary>
    /// 레이어 내 셀의 중심 좌표와 크기·색상·표시용 깊이.
    /// </summary>
    internal sealed class SphereArraySlot
    {
        /// <summary>슬라이드 기준 x 중심 (pt). 오른쪽 방향 양수.</summary>
        internal float CenterX { get; set; }

        /// <summary>슬라이드 기준 y 중심 (pt). 아래 방향 양수(PowerPoint 좌표계).</summary>
        internal float CenterY { get; set; }

        /// <summary>표시용 깊이 (pt). 레이어 높이와 같다.</summary>
        internal float DepthZ { get; set; }

        /// <summary>구 지름 (pt).</summary>
        internal float DiameterPt { get; set; }

        /// <summary>OLE Fill 색상 (BGR 정수, VBA PPT 스펙 준수).</summary>
        internal int FillOleRgb { get; set; }

        /// <summary>미리보기 전용 레이어 높이 값.</summary>
        internal float PreviewLayerY { get; set; }

        /// <summary>슬롯이 속한 레이어 인덱스 (back-to-front 정렬 tie-break 용).</summary>
        internal int LayerIndex { get; set; }
    }
}
