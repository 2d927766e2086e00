/*
 * Maps polyhedron kinds to positions in Labels and back.
 */
namespace EVNERIA.Services.Shape3D.Polyhedron
{
    internal static class PolyhedronKindNames
    {
        /// <summary>
        /// This order must match FromIndex and ToIndex: 0 tetrahedron, 1 cube, 2 octahedron.
        /// </summary>
        internal static readonly string[] Labels = { "四面体", "立方体", "八面体" };

        internal static Shape3DGeneratorService.PolyhedronKind FromIndex(int index)
        {
            switch (index)
            {
                case 0:
                    return Shape3DGeneratorService.PolyhedronKind.Tetrahedron;
                case 2:
                    return Shape3DGeneratorService.PolyhedronKind.Octahedron;
                // Any other index, including −1 or out of range, yields Cube, the same kind as
                // index 1.
                default:
                    return Shape3DGeneratorService.PolyhedronKind.Cube;
            }
        }

        internal static int ToIndex(Shape3DGeneratorService.PolyhedronKind kind)
        {
            switch (kind)
            {
                case Shape3DGeneratorService.PolyhedronKind.Tetrahedron:
                    return 0;
                case Shape3DGeneratorService.PolyhedronKind.Octahedron:
                    return 2;
                // Cube and any unlisted kind map to 1.
                default:
                    return 1;
            }
        }
    }
}
