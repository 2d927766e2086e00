// 목적: 경로추적 씬 — 프리미티브 리스트, 조명, 환경, 가장 가까운 교차 탐색
namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    /// <summary>월드 프리미티브/배경 스택을 담는 Path Trace 씬.</summary>
    internal sealed class PtScene
    {
        /// <summary>True면 배경을 백색으로 사용.</summary>
        public bool WhiteBackground;

        /// <summary>씬 프리미티브 목록.</summary>
        public readonly System.Collections.Generic.List<IPtPrimitive> Primitives = new System.Collections.Generic.List<IPtPrimitive>();

        /// <summary>조립 좌표계 전체의 느슨한 AABB(카메라·거리 휴리스틱용).</summary>
        public PtVec3 BoundsMin = new PtVec3(1e9, 1e9, 1e9);
        /// <summary>BoundsMin의 반대쪽 꼭짓점.</summary>
        public PtVec3 BoundsMax = new PtVec3(-1e9, -1e9, -1e9);

        /// <summary>태양광 방향 벡터.</summary>
        public PtVec3 SunDirection = new PtVec3(-0.45, -0.85, -0.35).Normalized();
        /// <summary>태양 지향 복사 색 스케일.</summary>
        public PtVec3 SunColor = new PtVec3(6.5, 6.2, 5.8);
        /// <summary>천공(원경) 기본 색.</summary>
        public PtVec3 SkyColor = new PtVec3(0.72, 0.80, 0.92);
        /// <summary>지면(원경의 아래쪽) 기본 색.</summary>
        public PtVec3 GroundColor = new PtVec3(0.55, 0.55, 0.58);

        /// <summary>프리미티브를 씬에 추가합니다(null은 무시).</summary>
        public void Add(IPtPrimitive p)
        {
            if (p == null) return;
            Primitives.Add(p);
        }

        /// <summary>반지름 r 구로 바운드를 확장(지면 등 대략치).</summary>
        public void ExpandBounds(PtVec3 c, double r)
        {
            BoundsMin = new PtVec3(
                System.Math.Min(BoundsMin.X, c.X - r),
                System.Math.Min(BoundsMin.Y, c.Y - r),
                System.Math.Min(BoundsMin.Z, c.Z - r));
            BoundsMax = new PtVec3(
                System.Math.Max(BoundsMax.X, c.X + r),
                System.Math.Max(BoundsMax.Y, c.Y + r),
                System.Math.Max(BoundsMax.Z, c.Z + r));
        }

        /// <summary>선형 스캔으로 가장 가까운 교차를 찾습니다.</summary>
        public bool Hit(PtRay ray, double tMin, double tMax, out PtHit hit)
        {
            hit = default(PtHit);
            // The search range shrinks to the best t found so far, so later primitives only report
            // closer hits.
            double best = tMax;
            bool any = false;
            for (int i = 0; i < Primitives.Count; i++)
            {
                PtHit h;
                // Primitives are scanned linearly, so cost grows with the primitive count and no
                // acceleration structure is used.
                if (Primitives[i].Intersect(ray, tMin, best, out h))
                {
                    if (h.T < best)
                    {
                        best = h.T;
                        hit = h;
                        any = true;
                    }
                }
            }
            return any;
        }

        /// <summary>식별자로 프리미티브 조회.</summary>
        public IPtPrimitive FindPrim(int id)
        {
            // The first match wins; a capsule and its end spheres, or duplicate ids, return the
            // first one added.
            for (int i = 0; i < Primitives.Count; i++)
                if (Primitives[i].Id == id) return Primitives[i];
            return null;
        }
    }
}
