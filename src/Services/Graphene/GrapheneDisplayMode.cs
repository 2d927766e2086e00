/*
 * Picks flat or 3D display. Planar is 0, so it is the default.
 */
namespace EVNERIA.Services.Graphene
{
    internal enum GrapheneDisplayMode
    {
        Planar,
        ThreeD,
    }
}
