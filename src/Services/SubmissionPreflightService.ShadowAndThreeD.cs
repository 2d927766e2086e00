/*
 * Reports whether a PowerPoint shape shows a visible shadow or 3-D effect, reading the properties
 * late-bound and treating any failure as no effect.
 */
using System.IO.Compression;

namespace EVNERIA.Services
{
    internal static partial class SubmissionPreflightService
    {
        private static bool TryHasShadow(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                dynamic target = shape;
                // Visible is cast to int before comparing with MsoTrue.
                return target.Shadow != null && (int)target.Shadow.Visible == MsoTrue;
            }
            catch
            {
                // Any COM or binding error counts as no shadow.
                return false;
            }
        }

        private static bool TryHasThreeD(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            try
            {
                dynamic target = shape;
                // Same check as the shadow test, applied to the 3-D format.
                return target.ThreeD != null && (int)target.ThreeD.Visible == MsoTrue;
            }
            catch
            {
                return false;
            }
        }
    }
}
