/*
 * Looks up a shape's font name by trying the classic TextFrame, then TextFrame2, then the leaves
 * of a group, returning at the first reader that succeeds.
 */
using DrawingPoint = System.Drawing.Point;
using DrawingSize = System.Drawing.Size;
using DrawingRectangle = System.Drawing.Rectangle;
using MediaColor = System.Windows.Media.Color;
using MediaBrush = System.Windows.Media.SolidColorBrush;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;
using PptShapeRange = Microsoft.Office.Interop.PowerPoint.ShapeRange;
using PptSlide = Microsoft.Office.Interop.PowerPoint.Slide;
using PptApp = Microsoft.Office.Interop.PowerPoint.Application;
using System.Windows;
using System.Windows.Media;

namespace EVNERIA.Services
{
    internal static partial class ShapeUniformSizeService
    {
        // ── Font detection ──

        private static bool TryGetFontName(Microsoft.Office.Interop.PowerPoint.Shape shape, out string fontName)
        {
            // The out parameter must be assigned before any try block can throw.
            fontName = null;
            // TextFrame
            try
            {
                // Late binding via dynamic means a missing member throws at runtime; the empty
                // catch then moves on to the next strategy.
                dynamic s = shape;
                // HasTextFrame is an Office tri-state, where -1 means true.
                if ((int)s.HasTextFrame == -1)
                {
                    if (TryReadFontNameFromFont(s.TextFrame.TextRange.Font, out fontName))
                        return true;
                }
            }
            catch { }
            // TextFrame2
            try
            {
                dynamic s = shape;
                // Reached when the first reader failed or threw.
                dynamic tf = s.TextFrame2;
                if (tf != null && TryReadFontNameFromFont(tf.TextRange.Font, out fontName))
                    return true;
            }
            catch { }
            // The group-leaf lookup's result decides the outcome when both text-frame readers
            // fail.
            return TryGetFontNameFromGroupLeaves(shape, out fontName);
        }
    }
}
