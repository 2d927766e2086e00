// 목적: AABB 프리미티브 — 슬랩 교차로 히트·탈출 거리 계산
namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    /// <summary>축 방향 직육면체 프리미티브.</summary>
    internal sealed class PtBox : IPtPrimitive
    {
        public PtVec3 Min, Max;
        public PtMaterial Material { get; private set; }
        public int Id { get; private set; }

        /// <summary>
        /// size is the full extent, so Min and Max sit half of size on each side of center; a
        /// negative size component leaves Min greater than Max.
        /// </summary>
        public PtBox(int id, PtVec3 center, PtVec3 size, PtMaterial material)
        {
            Id = id;
            PtVec3 half = size * 0.5;
            Min = center - half;
            Max = center + half;
            Material = material;
        }

        /// <summary>내부 판정(경계 포함 작은 허용 오차).</summary>
        public bool Contains(PtVec3 p)
        {
            return p.X >= Min.X - 1e-6 && p.X <= Max.X + 1e-6 &&
                   p.Y >= Min.Y - 1e-6 && p.Y <= Max.Y + 1e-6 &&
                   p.Z >= Min.Z - 1e-6 && p.Z <= Max.Z + 1e-6;
        }

        /// <summary>광선(원점·방향)으로 슬랩 교차한 첫 교점까지의 거리.</summary>
        public bool ExitDistance(PtVec3 origin, PtVec3 dir, out double tExit)
        {
            tExit = 0;
            dir = dir.Normalized();
            PtHit h;
            // The slab entry is clamped to tMin 1e-6, so from inside the box the slab test reports
            // the far wall exit instead.
            if (!IntersectSlab(new PtRay(origin, dir), 1e-6, 1e6, out h)) return false;
            tExit = h.T;
            return true;
        }

        /// <summary>범위 내 최초 교점. 법선은 히트한 슬랩의 면 벡터.</summary>
        public bool Intersect(PtRay ray, double tMin, double tMax, out PtHit hit)
        {
            return IntersectSlab(ray, tMin, tMax, out hit);
        }

        private bool IntersectSlab(PtRay ray, double tMin, double tMax, out PtHit hit)
        {
            hit = default(PtHit);
            double tNear = tMin, tFar = tMax;
            PtVec3 n = PtVec3.Zero, nExit = PtVec3.Zero;
            bool entered = false, exited = false;

            for (int axis = 0; axis < 3; axis++)
            {
                double origin = axis == 0 ? ray.Origin.X : (axis == 1 ? ray.Origin.Y : ray.Origin.Z);
                double dir = axis == 0 ? ray.Direction.X : (axis == 1 ? ray.Direction.Y : ray.Direction.Z);
                double lo = axis == 0 ? Min.X : (axis == 1 ? Min.Y : Min.Z);
                double hi = axis == 0 ? Max.X : (axis == 1 ? Max.Y : Max.Z);
                PtVec3 nLo = axis == 0 ? new PtVec3(-1, 0, 0) : (axis == 1 ? new PtVec3(0, -1, 0) : new PtVec3(0, 0, -1));
                PtVec3 nHi = axis == 0 ? new PtVec3(1, 0, 0) : (axis == 1 ? new PtVec3(0, 1, 0) : new PtVec3(0, 0, 1));

                // A ray parallel to this slab misses unless its origin lies between the two
                // planes; this also avoids dividing by zero.
                if (System.Math.Abs(dir) < 1e-12)
                {
                    if (origin < lo || origin > hi) return false;
                    continue;
                }
                double inv = 1.0 / dir;
                double t0 = (lo - origin) * inv;
                double t1 = (hi - origin) * inv;
                PtVec3 nNear = nLo, nFar = nHi;
                // For a negative direction the far plane is hit first, so the t values and the
                // face normals are swapped together.
                if (t0 > t1)
                {
                    double ttmp = t0;
                    t0 = t1;
                    t1 = ttmp;
                    PtVec3 stmp = nNear;
                    nNear = nFar;
                    nFar = stmp;
                }
                if (t0 > tNear)
                {
                    tNear = t0;
                    n = nNear;
                    entered = true;
                }
                if (t1 < tFar) { tFar = t1; nExit = nFar; exited = true; }
                if (tNear > tFar) return false;
            }
            // tNear starts at tMin, so if no slab raises it the ray starts inside and the far
            // wall exit is used instead.
            if (!entered)
            {
                if (!exited) return false;
                tNear = tFar;
                n = nExit;
            }
            if (tNear < tMin || tNear > tMax) return false;
            PtVec3 p = ray.At(tNear);
            hit = new PtHit
            {
                Ok = true,
                T = tNear,
                Point = p,
                Normal = n.Normalized(),
                Material = Material,
                PrimId = Id
            };
            return true;
        }
    }
}
