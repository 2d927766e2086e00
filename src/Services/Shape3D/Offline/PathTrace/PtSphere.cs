// 목적: 구(Sphere) 프리미티브 — 광선·구 교차, 구 내부에서 표면 탈출 거리(탁도 적분용)
namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    /// <summary>스피어 프리미티브(비발광).</summary>
    internal sealed class PtSphere : IPtPrimitive
    {
        /// <summary>구 중심(월드, 내부 조립 좌표계).</summary>
        public PtVec3 Center;
        /// <summary>반지름(조립 단위, 하한은 구성자에서 보정).</summary>
        public double Radius;
        /// <summary>경계 표면·내부 매질에 공통 적용되는 재질.</summary>
        public PtMaterial Material { get; private set; }
        /// <summary>히트 PrimId 및 FindPrim 조회용 식별자.</summary>
        public int Id { get; private set; }

        /// <summary>구 프리미티브를 구성합니다.</summary>
        public PtSphere(int id, PtVec3 center, double radius, PtMaterial material)
        {
            Id = id;
            Center = center;
            // The radius is clamped to at least 0.0001, so a zero or negative radius still gives a
            // tiny real sphere.
            Radius = System.Math.Max(0.0001, radius);
            Material = material;
        }

        /// <summary>내부 판정(반지름 제곱의 1.0001 배 여유).</summary>
        public bool Contains(PtVec3 p)
        {
            // The 1.0001 factor on r squared widens the radius by about 0.005 percent, so points
            // placed on the surface still count as inside.
            return (p - Center).LengthSquared <= Radius * Radius * 1.0001;
        }

        /// <summary>광선 방향으로 구 표면까지의 거리. 구 안에서는 빠져나가는 거리를 반환한다.</summary>
        public bool ExitDistance(PtVec3 origin, PtVec3 dir, out double tExit)
        {
            tExit = 0;
            dir = dir.Normalized();
            PtVec3 oc = origin - Center;
            double b = PtVec3.Dot(oc, dir);
            double c = oc.LengthSquared - Radius * Radius;
            double disc = b * b - c;
            if (disc < 0) return false;
            double sq = System.Math.Sqrt(disc);
            double t0 = -b - sq;
            double t1 = -b + sq;
            // The far root is preferred, so from inside (t0 negative) this gives the exit
            // distance. From outside, the far side is returned, not the entry point.
            tExit = t1 > 1e-5 ? t1 : t0;
            return tExit > 1e-5;
        }

        /// <summary>표준 구 교차. 법선은 외향 단위.</summary>
        public bool Intersect(PtRay ray, double tMin, double tMax, out PtHit hit)
        {
            hit = default(PtHit);
            PtVec3 oc = ray.Origin - Center;
            double a = ray.Direction.LengthSquared;
            double hb = PtVec3.Dot(oc, ray.Direction);
            double c = oc.LengthSquared - Radius * Radius;
            double disc = hb * hb - a * c;
            if (disc < 0) return false;
            double sq = System.Math.Sqrt(disc);
            // The near root is tried first; if it falls outside [tMin, tMax], the far root is
            // used, which is the hit when the origin is inside.
            double root = (-hb - sq) / a;
            if (root < tMin || root > tMax)
            {
                root = (-hb + sq) / a;
                if (root < tMin || root > tMax) return false;
            }
            PtVec3 p = ray.At(root);
            // The normal always points outward, even when the ray hits from inside the sphere.
            PtVec3 n = (p - Center).Normalized();
            hit = new PtHit
            {
                Ok = true,
                T = root,
                Point = p,
                Normal = n,
                Material = Material,
                PrimId = Id
            };
            return true;
        }
    }
}
