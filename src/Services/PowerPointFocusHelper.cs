/*
 * Brings a PowerPoint instance to the front and reads its current shape selection through COM
 * interop. TryActivateForShapeEdit first moves the active window's view to the given slide and
 * then calls TryActivateApplication. That method activates PowerPoint's document window and then
 * raises the main window handle from OfficeHostRuntime with SetForegroundWindow. Each COM step is
 * wrapped so that a failure is swallowed and the next step still runs.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using EVNERIA.Services;

namespace EVNERIA.Services
{
    internal static class PowerPointFocusHelper
    {
        private const int PpSelectionShapes = 2;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        internal static void TryActivateForShapeEdit(Microsoft.Office.Interop.PowerPoint.Application app, Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            if (slide != null)
            {
                try
                {
                    var win = app?.ActiveWindow;
                    // The view is taken as dynamic so GotoSlide binds at run time; SlideIndex is
                    // the slide's 1-based position in the presentation.
                    dynamic view = win?.View;
                    if (view != null)
                        view.GotoSlide(slide.SlideIndex);
                }
                catch
                {
                    /* ignore */
                }
            }

            TryActivateApplication(app);
        }

        internal static void TryActivateApplication(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null) return;
            try
            {
                dynamic win = app.ActiveWindow;
                if (win != null)
                    win.Activate();
            }
            catch
            {
                /* ignore */
            }

            // This runs even if Activate threw, and is skipped when no handle or a zero handle
            // comes back.
            if (OfficeHostRuntime.TryGetMainWindowHandle(app, out var h) && h != IntPtr.Zero)
                SetForegroundWindow(h);
        }

        /// <summary>当前有选中形状时返回第一个形状；否则返回空。</summary>
        internal static Microsoft.Office.Interop.PowerPoint.Shape TryReadSingleSelectedShape(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            try
            {
                if (app?.ActiveWindow?.Selection == null) return null;
                var sel = app.ActiveWindow.Selection;
                if (sel.Type != Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
                    return null;
                // ShapeRange indexing is 1-based, so with three shapes selected this returns the
                // first and ignores the other two.
                return sel.ShapeRange[1];
            }
            catch
            {
                return null;
            }
        }
    }
}
