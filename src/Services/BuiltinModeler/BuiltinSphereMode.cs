/*
 * Lists four sphere variants. Smooth is 0, so it is what an unset field holds.
 */
namespace EVNERIA.Services.BuiltinModeler
{
    internal enum BuiltinSphereMode
    {
        Smooth,
        Rough,
        Relief,
        Porous,
    }
}
