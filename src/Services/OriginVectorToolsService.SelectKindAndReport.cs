/*
 * Declares the kinds of selection the origin vector tools can make and a report type holding shape
 * counts, outline flags and a summary, plus a helper that tests whether a PowerPoint shape is a
 * group.
 */
using System;
using Microsoft.Office.Core;
using PptShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    internal static partial class OriginVectorToolsService
    {
        /// <summary>
        /// Each kind has an explicit integer value, 0 to 3.
        /// </summary>
        internal enum OriginSelectKind
        {
            TextOnly = 0,
            LinesOnly = 1,
            SameFillColor = 2,
            SameLineColor = 3,
        }

        internal sealed class OutlinedTextReport
        {
            public int EditableTextShapeCount { get; set; }
            public int PathLikeShapeCount { get; set; }
            public int MetafileShapeCount { get; set; }
            public bool LikelyFullyOutlined { get; set; }
            public bool LikelyPartiallyOutlined { get; set; }
            public string Summary { get; set; }
        }

        /// <summary>
        /// Any exception thrown while reading or converting the shape's type is swallowed and
        /// reported as false, so callers treat an unreadable shape as not a group.
        /// </summary>
        private static bool IsGroup(PptShape shape)
        {
            try
            {
                return (Convert.ToInt32(shape.Type)) == (int)MsoShapeType.msoGroup;
            }
            catch
            {
                return false;
            }
        }
    }
}
