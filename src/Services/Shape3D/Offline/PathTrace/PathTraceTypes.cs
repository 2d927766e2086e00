/*
 * Data types for a path tracer. Primitives answer ray intersection, point containment and exit
 * distance, and expose a material and an id. A hit record carries the hit distance, point, normal,
 * material and primitive id. Material parameters are grouped by kind.
 */
namespace EVNERIA.Services.Shape3D.Offline.PathTrace
{
    /// <summary>
    /// Intersect and ExitDistance report success through their bool result and return their
    /// distance in the out values. Intersect takes a tMin to tMax window on the ray.
    /// </summary>
    internal interface IPtPrimitive
    {
        bool Intersect(PtRay ray, double tMin, double tMax, out PtHit hit);

        bool Contains(PtVec3 p);

        bool ExitDistance(PtVec3 origin, PtVec3 dir, out double tExit);

        PtMaterial Material { get; }

        int Id { get; }
    }

    /// <summary>
    /// A default PtHit has Ok false and zeroed fields. Being a struct, it is copied whole,
    /// including its Material, on each assignment.
    /// </summary>
    internal struct PtHit
    {
        public bool Ok;
        public double T;
        public PtVec3 Point;
        public PtVec3 Normal;
        public PtMaterial Material;
        public int PrimId;
    }

    /// <summary>
    /// A default material is Lambert with zero albedo, roughness, ior and sigma.
    /// </summary>
    internal struct PtMaterial
    {
        public PtMaterialKind Kind;
        public PtVec3 Albedo;
        public double Roughness;
        public double Ior;
        public double SigmaT;
        public PtVec3 ScatterAlbedo;
    }

    internal enum PtMaterialKind
    {
        Lambert,
        Plastic,
        Metal,
        Glass,
        Subsurface,
    }
}
