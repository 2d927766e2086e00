/*
 * Ball-stick scene layout, dialog generation kind and polyhedron display style. Planar,
 * RegularPolygon and Solid are the zero defaults.
 */
namespace EVNERIA.Services.Shape3D.Polyhedron
{
    internal enum BallStickAssemblyScene
    {
        Planar,
        SpatialTilted,
    }

    internal enum PolyhedronDialogGenerateKind
    {
        RegularPolygon,
        AssembledPolyhedron,
    }

    internal enum PolyhedronDisplayMode
    {
        Solid,
        BallStick,
    }
}
