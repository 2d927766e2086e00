/*
 * Chooses between two 2D molecule drawing styles. CircleStick is 0 and the default.
 */
namespace EVNERIA.Services.Mol
{
    internal enum Mol2DRenderMode
    {
        CircleStick,
        Skeletal,
    }
}
