/*
 * Options for distributing copies over reference geometry: surface, volume or shell, the point
 * pattern, the region, how each copy is oriented, and the geometry kind. First members are the
 * zero defaults.
 */
namespace EVNERIA.Services.Shape3D.Mesh
{
    internal enum MeshDistributionMode
    {
        Surface,
        Volume,
        Shell,
    }

    internal enum MeshDistributionPattern
    {
        Uniform,
        Random,
        PoissonDisk,
        LatLongGrid,
    }

    internal enum MeshDistributionRegion
    {
        Full,
        UpperHemisphere,
        LowerHemisphere,
        SphericalCap,
    }

    internal enum MeshTemplateAlignmentMode
    {
        KeepTemplate,
        FaceNormal,
        RodRadial,
    }

    /// <summary>
    /// Auto is 0, so an unset kind stays Auto rather than naming a concrete geometry.
    /// </summary>
    internal enum ReferenceGeometryKind
    {
        Auto,
        Sphere,
        Ellipsoid,
        Box,
        BallStick,
        ExternalMesh,
    }
}
