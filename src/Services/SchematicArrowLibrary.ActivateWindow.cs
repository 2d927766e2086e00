/*
 * Brings the first window of a presentation object to the front through late-bound calls, and
 * swallows any error.
 */
using System.Windows.Forms;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

using EVNERIA.Services;
namespace EVNERIA.Services
{
    public static partial class SchematicArrowLibrary
    {
        private static void TryActivatePresentationWindow(object pres)
        {
            // Interop 환경에서 프리젠테이션 창을 확실히 활성화
            try
            {
                dynamic windows = ((dynamic)pres).Windows;
                // Office collections start at index 1, so this is the first window; a presentation
                // with no open windows is skipped.
                if (windows != null && windows.Count >= 1) windows[1].Activate();
            }
            catch { }
        }
    }
}
