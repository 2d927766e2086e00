// 목적: 분포 샘플러 입력(파라미터 + 참조 기하)을 묶는 요청 모델.
// 설명: Contract 직렬화 대상 아님.

namespace EVNERIA.Services.Shape3D.Mesh
{
    /// <summary>분포 샘플링 입력 묶음(옵션 + 기하).</summary>
    internal sealed class MeshDistributionSampleRequest
    {
        /// <summary>
        /// These values mirror MeshDistributionOptions but are not serialized; Geometry is not set
        /// by default and stays null until assigned.
        /// </summary>
        internal MeshDistributionMode Mode { get; set; }
        internal MeshDistributionPattern Pattern { get; set; }
        internal MeshDistributionRegion Region { get; set; }
        internal ReferenceGeometryDescriptor Geometry { get; set; }
        internal int Count { get; set; }
        internal int ShellLayers { get; set; } = 2;
        internal float CapLatitudeDeg { get; set; } = 60f;
        internal float DensityBias { get; set; } = 0.5f;
        internal bool AllowOverlap { get; set; } = true;
        /// <summary>
        /// MinSeparationPt has no counterpart in MeshDistributionOptions and defaults to 0.
        /// </summary>
        internal float MinSeparationPt { get; set; }
        internal int? Seed { get; set; }
    }
}
