/*
 * Plain mutable holder for one sphere: a center stored as an offset, and a radius.
 */
namespace EVNERIA.Services.Shape3D.Mesh
{
    internal sealed class AtomSphere
    {
        internal MeshVector3 CenterLocal { get; set; }
        internal float Radius { get; set; }
    }
}
