/*
 * Holds sphere-distribution orientation state: a flag for whether a baseline matrix is present, a
 * seed normal that defaults to (0,0,1), and the template's bottom Z.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal sealed class SphereDistributionOrientationContext
    {
        internal bool HasBaseline { get; set; }
        internal Shape3DLocalAxisMath.Matrix3 BaselineOrientation { get; set; }
        internal float SeedNx { get; set; }
        internal float SeedNy { get; set; }
        internal float SeedNz { get; set; } = 1f;
        internal float TemplateBottomZ { get; set; }
    }
}
