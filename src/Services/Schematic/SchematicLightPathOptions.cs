using System.Drawing;

namespace EVNERIA.Services.Schematic
{
    /// <summary>
    /// Mutable settings bag with no validation; ranges and units of the values are enforced, if at
    /// all, by whoever reads them. WidthProfile defaults to null and HideSourceLines to false, so
    /// callers must handle an absent profile and expect source lines visible.
    /// </summary>
    internal sealed class SchematicLightPathOptions
    {
        /// <summary>
        /// 빛 경로 주변으로 넓게 퍼지는 플로어 글로우 사용 여부.
        /// </summary>
        public bool FloorGlow { get; set; } = false;

        /// <summary>빛 경로 색.</summary>
        public Color BeamColor { get; set; } = Color.FromArgb(0, 230, 255);

        /// <summary>
        /// 빛 경로 굵기.
        /// </summary>
        public float CoreWidthPt { get; set; } = 4.2f;

        /// <summary>bloom 반경 배율.</summary>
        public float BloomScale { get; set; } = 4.2f;

        /// <summary>렌더 강도.</summary>
        public float Intensity { get; set; } = 1.25f;

        /// <summary>렌더 해상도 배율.</summary>
        public float RenderScale { get; set; } = 2.0f;

        /// <summary>
        /// 초점 위치.
        /// </summary>
        public float FocusT { get; set; } = 0.5f;

        /// <summary>
        /// 초점 코어 배율.
        /// </summary>
        public float FocusCoreScale { get; set; } = 0.06f;

        /// <summary>빛 경로 굵기 프로파일.</summary>
        public SchematicLightPathWidthProfile WidthProfile { get; set; }

        /// <summary>원본 경로선 숨김 여부.</summary>
        public bool HideSourceLines { get; set; }
    }
}
