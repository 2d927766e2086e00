// 목적: 캡슐 프리미티브(시험관·원기둥의 대체) — 구체 2개 + 원기둥 측면. Beer-Lambert 거리 계산용이다.
namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    /// <summary>캡슐 프리미티브(선 세그먼트 A-B + 일정 반지름).</summary>
    internal sealed class PtCapsule : IPtPrimitive
    {
        public PtVec3 A, B;
        public double Radius;
        private readonly PtSphere _sa, _sb;

        public PtMaterial Material { get; private set; }
        public int Id { get; private set; }

        public PtCapsule(int id, PtVec3 a, PtVec3 b, double radius, PtMaterial material)
        {
            Id = id;
            A = a;
            B = b;
            Radius = System.Math.Max(0.0001, radius);
            Material = material;
            // The end spheres share the capsule's Id, so their hits report the capsule's PrimId.
            _sa = new PtSphere(id, a, Radius, material);
            _sb = new PtSphere(id, b, Radius, material);
        }

        /// <summary>가장 가까운 선분 위 점까지 거리가 반지름 이하이면 캡슐 내부로 본다.</summary>
        public bool Contains(PtVec3 p)
        {
            PtVec3 w = B - A;
            // The projection is clamped to [0,1] so points beyond the ends are measured to A or B,
            // which gives the rounded caps.
            double t = System.Math.Max(0, System.Math.Min(1,
                PtVec3.Dot(p - A, w) / System.Math.Max(1e-12, w.LengthSquared)));
            PtVec3 c = A + w * t;
            return (p - c).LengthSquared <= Radius * Radius * 1.0001;
        }

        /// <summary>모재 안에서 전진하며 Contains가 거짓이 되었을 때 마지막 진행 거리를 반환한다.</summary>
        public bool ExitDistance(PtVec3 origin, PtVec3 dir, out double tExit)
        {
            tExit = 0;
            dir = dir.Normalized();
            // 모재 안에서 표면까지 거리: 전진 탐색
            double tHit = 0;
            // This marches steps of 0.05 * Radius, far enough to cross the whole capsule
            // (axis length plus two radii), so the answer has 5 percent of the radius as resolution.
            double step = 0.05 * Radius;
            int steps = System.Math.Max(64,
                (int)System.Math.Ceiling((System.Math.Sqrt((B - A).LengthSquared) + 2 * Radius) / step) + 1);
            for (int i = 1; i <= steps; i++)
            {
                double t = i * step;
                if (!Contains(origin + dir * t))
                {
                    tHit = t;
                    break;
                }
                tHit = t;
            }
            if (tHit <= 1e-5) return false;
            tExit = tHit;
            return true;
        }

        public bool Intersect(PtRay ray, double tMin, double tMax, out PtHit hit)
        {
            hit = default(PtHit);
            double best = tMax;
            bool any = false;
            PtHit bestHit = default(PtHit);
            PtHit h;
            if (IntersectCap(_sa, true, ray, tMin, best, out h) && h.T < best) { best = h.T; bestHit = h; any = true; }
            if (IntersectCap(_sb, false, ray, tMin, best, out h) && h.T < best) { best = h.T; bestHit = h; any = true; }

            // 측면 원기둥(무한, 후에 캡 구간으로 클램프)
            PtVec3 ab = B - A;
            double abLen2 = ab.LengthSquared;
            PtVec3 ao = ray.Origin - A;
            double a = abLen2;
            double b = PtVec3.Dot(ab, ray.Direction);
            double cab = PtVec3.Dot(ab, ao);
            double c = PtVec3.Dot(ao, ray.Direction);
            double d = PtVec3.Dot(ao, ao);
            // aa is near zero when the ray runs parallel to the axis; the side test is then
            // skipped and only the caps can hit.
            double aa = a - b * b;
            double bb = a * c - cab * b;
            double cc = a * d - cab * cab - Radius * Radius * a;
            double disc = bb * bb - aa * cc;
            if (disc >= 0 && System.Math.Abs(aa) > 1e-12)
            {
                // The nearer side root is tested first; if it does not qualify, the farther root is
                // used, so from inside the capsule the side wall exit is found.
                double t = (-bb - System.Math.Sqrt(disc)) / aa;
                double proj = cab + t * b;
                if (!(t >= tMin && t < best && proj > 0 && proj < abLen2))
                {
                    t = (-bb + System.Math.Sqrt(disc)) / aa;
                    proj = cab + t * b;
                }
                // proj must lie strictly between the ends (0 and abLen2 along the axis); hits
                // beyond them belong to the end spheres tested above.
                if (t >= tMin && t < best && proj > 0 && proj < abLen2)
                {
                    PtVec3 p = ray.At(t);
                    PtVec3 axisPoint = A + ab * (proj / abLen2);
                    PtVec3 n = (p - axisPoint).Normalized();
                    bestHit = new PtHit
                    {
                        Ok = true,
                        T = t,
                        Point = p,
                        Normal = n,
                        Material = Material,
                        PrimId = Id
                    };
                    any = true;
                }
            }
            if (!any) return false;
            hit = bestHit;
            return true;
        }

        /// <summary>
        /// An end-sphere crossing counts only on its outer half; one inside the side span lies
        /// within the capsule, so the sphere's next crossing along the ray is tried instead.
        /// </summary>
        private bool IntersectCap(PtSphere cap, bool atA, PtRay ray, double tMin, double tMax, out PtHit hit)
        {
            PtVec3 ab = B - A;
            while (cap.Intersect(ray, tMin, tMax, out hit))
            {
                double proj = PtVec3.Dot(hit.Point - A, ab);
                if (atA ? proj <= 0 : proj >= ab.LengthSquared) return true;
                tMin = hit.T + 1e-9;
            }
            return false;
        }
    }
}
