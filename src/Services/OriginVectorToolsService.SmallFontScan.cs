/*
 * Flags shapes whose text is smaller than a minimum point size, as part of preflight checks. Each
 * shape is read twice through late binding, once through the legacy text frame and once through
 * TextFrame2. Each hit goes to AddLimitedDetail with the shape reference from PreflightShapeRef.
 */
using Microsoft.CSharp.RuntimeBinder;
using NetOffice.OfficeApi;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Color = System.Drawing.Color;
using Convert = System.Convert;
using DialogResult = System.Windows.Forms.DialogResult;
using Environment = System.Environment;
using Font = System.Drawing.Font;
using Math = System.Math;
using Missing = System.Reflection.Missing;
using Path = System.IO.Path;
using Point = System.Drawing.Point;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Screen = System.Windows.Forms.Screen;
using Size = System.Drawing.Size;

namespace EVNERIA.Services
{
    // Split from OriginVectorToolsService: preflight helpers.
    internal static partial class OriginVectorToolsService
    {
        /// <summary>
        /// Adds entries to hits for undersized text, so one shape can add up to two entries, one
        /// per text interface.
        /// </summary>
        private static void TryAddFontBelow(PowerPoint.Shape shape, int minPt, ICollection<string> hits)
        {
            try
            {
                // Late binding lets the Has* flags be cast to int and compared with MsoTrue.
                dynamic shapeObj = shape;
                if ((int)shapeObj.HasTextFrame == MsoTrue)
                {
                    if ((int)shapeObj.TextFrame.HasText == MsoTrue)
                    {
                        var fontSize = Convert.ToDouble(shapeObj.TextFrame.TextRange.Font.Size, CultureInfo.CurrentCulture);
                        // Non-positive sizes are skipped, and the 0.01 margin absorbs rounding:
                        // with minPt 8, a size of 7.995 passes, while 7.5 is reported as 7.5 pt.
                        if (fontSize > 0 && fontSize + 0.01 < minPt)
                        {
                            AddLimitedDetail(hits, string.Format(CultureInfo.CurrentCulture, "{0} ({1:0.#} pt)", PreflightShapeRef(shape), fontSize));
                        }
                    }
                }
            }
            catch
            {
                // ignore shape-level font-size read errors
            }

            // This read has its own try, so a failure in the first read still lets TextFrame2 be
            // checked.
            try
            {
                dynamic shapeObj = shape;
                var textFrame2 = shapeObj.TextFrame2;
                if (textFrame2 != null && (int)textFrame2.HasText == MsoTrue)
                {
                    var size = Convert.ToDouble(textFrame2.TextRange.Font.Size, CultureInfo.CurrentCulture);
                    if (size > 0 && size + 0.01 < minPt)
                    {
                        AddLimitedDetail(hits, string.Format(CultureInfo.CurrentCulture, "{0} ({1:0.#} pt)", PreflightShapeRef(shape), size));
                    }
                }
            }
            catch
            {
                // ignore shape-level TextFrame2 read errors
            }
        }
    }
}
