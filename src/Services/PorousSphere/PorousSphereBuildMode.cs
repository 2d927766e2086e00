/*
 * Two ways to build a porous sphere. SphereStitch is 0 and the default.
 */
namespace EVNERIA.Services.PorousSphere
{
    internal enum PorousSphereBuildMode
    {
        SphereStitch,
        DiskSubtract,
    }
}
