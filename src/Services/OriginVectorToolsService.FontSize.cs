/*
 * Sets the font size of a PowerPoint shape's text through late-bound COM calls, trying TextFrame
 * and then TextFrame2, and reports whether either attempt applied it.
 */
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Models;

namespace EVNERIA.Services
{
    internal static partial class OriginVectorToolsService
    {
        private static bool TrySetShapeFontSize(Shape shape, float sizePt)
        {
            bool applied = false;
            // Any exception here is swallowed so the TextFrame2 attempt below still runs.
            try
            {
                dynamic dynamicShape = shape;
                if ((int)dynamicShape.HasTextFrame == MsoTrue)
                {
                    dynamic textFrame = dynamicShape.TextFrame;
                    if ((int)textFrame.HasText == MsoTrue)
                    {
                        textFrame.TextRange.Font.Size = sizePt;
                        applied = true;
                    }
                }
            }
            catch
            {
            }
            // This runs whatever the first attempt did, so both text models get the size when both
            // report text.
            try
            {
                dynamic textFrame2 = ((dynamic)shape).TextFrame2;
                if (textFrame2 != null && (int)textFrame2.HasText == MsoTrue)
                {
                    textFrame2.TextRange.Font.Size = sizePt;
                    applied = true;
                }
            }
            catch
            {
            }
            // False means neither frame reported text or both attempts threw.
            return applied;
        }
    }
}
