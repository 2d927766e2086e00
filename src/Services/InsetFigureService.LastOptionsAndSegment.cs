/*
 * Keeps the inset figure options remembered between calls in shared static state, and defines an
 * immutable value holding the two float endpoints of one line segment.
 */
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services
{
    /// <summary>中心放大局部图：在选中图形上绘制学术感放大框 + 连线 + 放大图。</summary>
    internal static partial class InsetFigureService
    {
        /// <summary>
        /// Starts from default options and is shared by every caller of the partial class until it
        /// is replaced.
        /// </summary>
        private static InsetFigureUserOptions _lastOptions = new InsetFigureUserOptions();

        internal readonly struct InsetConnectorSegment
        {
            internal InsetConnectorSegment(float x1, float y1, float x2, float y2)
            {
                X1 = x1;
                Y1 = y1;
                X2 = x2;
                Y2 = y2;
            }

            internal float X1 { get; }
            internal float Y1 { get; }
            internal float X2 { get; }
            internal float Y2 { get; }
        }
    }
}
