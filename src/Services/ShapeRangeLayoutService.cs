/*
 * Runs PowerPoint's own align and distribute commands on the shapes selected in the active window.
 * Each method checks that a shape selection exists and that it has enough shapes: at least two for
 * align, at least three for distribute. If not, it throws InvalidOperationException with a message
 * for the user. Otherwise it passes the caller's command code straight to the ShapeRange through
 * late binding.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 多选对齐/分布。
    /// </summary>
    internal static class ShapeRangeLayoutService
    {
        /// <summary>
        /// The align codes 0–5 and the distribute codes 0–1 go through unchanged as the first
        /// argument of Align or Distribute, so callers should pass one of these constants.
        /// </summary>
        internal const int MsoAlignLefts = 0;
        internal const int MsoAlignCenters = 1;
        internal const int MsoAlignRights = 2;
        internal const int MsoAlignTops = 3;
        internal const int MsoAlignMiddles = 4;
        internal const int MsoAlignBottoms = 5;
        internal const int MsoDistributeHorizontally = 0;
        internal const int MsoDistributeVertically = 1;
        /// <summary>
        /// Passed as the RelativeTo argument, so shapes are aligned or distributed relative to each
        /// other rather than to the slide.
        /// </summary>
        private const int MsoTriStateFalse = 0;

        public static void AlignCurrentSelection(Application app, int msoAlignCmd)
        {
            if (app?.ActiveWindow?.Selection == null)
            {
                throw new InvalidOperationException("无可用选区。");
            }
            var sel = app.ActiveWindow.Selection;
            // The || short-circuits, so ShapeRange.Count is only read when the selection really is
            // shapes.
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 2)
            {
                throw new InvalidOperationException("请按住 Ctrl 多选至少两个对象。");
            }

            // With dynamic, the int code is passed without casting to the interop enum type.
            dynamic r = sel.ShapeRange;
            r.Align(msoAlignCmd, MsoTriStateFalse);
        }

        public static void DistributeCurrentSelection(Application app, int msoDistributeCmd)
        {
            if (app?.ActiveWindow?.Selection == null)
            {
                throw new InvalidOperationException("无可用选区。");
            }
            var sel = app.ActiveWindow.Selection;
            // Unlike alignment, distribution needs at least three shapes.
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 3)
            {
                throw new InvalidOperationException("分布至少需要三个对象。");
            }

            dynamic r = sel.ShapeRange;
            r.Distribute(msoDistributeCmd, MsoTriStateFalse);
        }
    }
}
