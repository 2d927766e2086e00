/*
 * Lighting and material choices for sphere arrays. Normal and Matte are the zero defaults.
 */
namespace EVNERIA.Services.SphereArray
{
    internal enum SphereArrayLightingKind
    {
        Normal,
        Bright,
    }

    internal enum SphereArrayMaterialKind
    {
        Matte,
        Plastic,
        Metal,
    }
}
