// 목적: Path Trace 광선(원점 + 정규화 방향). t>0 파라미터로 P(t)=Origin+Dir*t를 평가한다.
namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    /// <summary>Path Trace 광선. Dir은 생성 시 항상 정규화됨.</summary>
    internal struct PtRay
    {
        /// <summary>
        /// Origin is not normalized or checked; Direction is unit length only when the ray is built
        /// through the constructor.
        /// </summary>
        public PtVec3 Origin;
        public PtVec3 Direction;

        /// <summary>광선을 구성하며 방향을 정규화합니다.</summary>
        public PtRay(PtVec3 o, PtVec3 d) { Origin = o; Direction = d.Normalized(); }
        /// <summary>파라미터 t에서의 월드 점.</summary>
        public PtVec3 At(double t) { return Origin + Direction * t; }
    }
}
