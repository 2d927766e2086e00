/*
 * Writes a PowerPoint shape's position and size directly in one call. It first turns
 * LockAspectRatio off through late binding, so that setting Width does not also rescale Height,
 * and then puts the previous lock value back.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>PowerPoint.Shape 의 Left/Top/Width/Height 직접 기록 헬퍼.</summary>
    internal static class ShapeLayoutFrameWriter
    {
        private const int MsoTriStateFalse = 0; // MsoFalse

        public static void Write(Shape shape, double left, double top, double width, double height)
        {
            if (shape == null)
                return;

            // LockAspectRatio 를 잠시 해제한 뒤 Left/Top/Width/Height 를 직접 기록하고,
            // 끝나면 원래 값으로 되돌린다.
            object prevLock = null;
            try
            {
                dynamic oleShape = shape;
                // If reading or clearing the lock throws, prevLock stays null, so the finally
                // block does not try to restore anything.
                try
                {
                    prevLock = oleShape.LockAspectRatio;
                    oleShape.LockAspectRatio = MsoTriStateFalse;
                }
                catch { prevLock = null; }
                shape.Left   = (float)left;
                shape.Top    = (float)top;
                // Width and height are clamped to at least 2 points; a requested width of 0.5 is
                // written as 2, while left and top are written unchanged.
                shape.Width  = (float)Math.Max(2, width);
                shape.Height = (float)Math.Max(2, height);
            }
            finally
            {
                // The lock is restored even if a position write throws, and a failure while
                // restoring is swallowed.
                if (prevLock != null)
                {
                    try { ((dynamic)shape).LockAspectRatio = (dynamic)prevLock; } catch { }
                }
            }
        }
    }
}
