// 목적: 다중 템플릿 배치 단계에서 슬롯별 생성 호출에 넘기는 메쉬 배치 옵션.
// 설명: 직렬화 대상 아님.

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>다중 템플릿 생성 시 슬롯별 방향·크기 조정 옵션.</summary>
    internal sealed class MeshPlacementOptions
    {
        /// <summary>
        /// These defaults repeat the ones in MeshDistributionOptions; if either set changes, the
        /// other must be changed to match.
        /// </summary>
        internal MeshTemplateAlignmentMode Alignment { get; set; } = MeshTemplateAlignmentMode.FaceNormal;
        internal bool SurfaceOffset { get; set; } = true;
        internal bool IsSurfaceLike { get; set; } = true;
        internal bool IsRodTemplate { get; set; }
        internal float TemplateRadiusPt { get; set; }
        internal float TemplateHalfLengthPt { get; set; }
    }
}
