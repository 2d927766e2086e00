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
        /// <summary>
        /// Any COM failure is swallowed per attempt; false means neither frame held text.
        /// </summary>
        private static bool TrySetShapeFontSize(Shape shape, float sizePt)
        {
            bool flag = false;
            try
            {
                dynamic val = shape;
                // Office COM booleans are MsoTriState, where true is -1 (msoTrue), so the check
                // compares against -1 rather than 1.
                if ((int)val.HasTextFrame == -1)
                {
                    dynamic val2 = val.TextFrame;
                    if ((int)val2.HasText == -1)
                    {
                        val2.TextRange.Font.Size = sizePt;
                        flag = true;
                    }
                }
            }
            catch
            {
            }
            // Runs even when the classic frame succeeded, so both frames get the size; the result
            // is true if either attempt worked.
            try
            {
                dynamic val3 = shape;
                dynamic val4 = val3.TextFrame2;
                if (val4 != null && (int)val4.HasText == -1)
                {
                    val4.TextRange.Font.Size = sizePt;
                    flag = true;
                }
            }
            catch
            {
            }
            return flag;
        }
    }
}
