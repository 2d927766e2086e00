/*
 * Changes the stacking order and the lock state of the current shape selection. Bring-to-front and
 * send-to-back need exactly one selected shape, which RequireAnySelection checks and returns. Any
 * COM failure is wrapped in an InvalidOperationException that keeps the original exception as its
 * inner exception. Toggling the lock acts on every selected shape and quietly skips any shape
 * whose Locked property fails to read or write.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 选中对象的层级、锁定。
    /// </summary>
    internal static class ShapeSelectionChromeService
    {
        /// <summary>
        /// ZOrder command codes, passed to the shape through late binding.
        /// </summary>
        private const int ZOrderBringToFront = 0;
        private const int ZOrderSendToBack = 1;

        public static void BringSelectionToFront(Application app)
        {
            // Selecting two or more shapes throws here, because the count must be exactly 1.
            var sh = RequireAnySelection(app, 1);
            try
            {
                dynamic d = sh;
                d.ZOrder(ZOrderBringToFront);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法置顶：" + ex.Message, ex);
            }
        }

        public static void SendSelectionToBack(Application app)
        {
            var sh = RequireAnySelection(app, 1);
            try
            {
                dynamic d = sh;
                d.ZOrder(ZOrderSendToBack);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("无法置底：" + ex.Message, ex);
            }
        }

        public static void ToggleLockedForSelection(Application app)
        {
            if (app?.ActiveWindow?.Selection == null)
            {
                throw new InvalidOperationException("无选区。");
            }
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
            {
                throw new InvalidOperationException("请选中至少一个对象。");
            }
            // ShapeRange is 1-based, so the loop runs from 1 to Count inclusive.
            for (int i = 1; i <= sel.ShapeRange.Count; i++)
            {
                var sh = sel.ShapeRange[i];
                try
                {
                    dynamic d = sh;
                    // Each shape flips its own state, so a mixed selection stays mixed instead of
                    // becoming all locked or all unlocked.
                    var cur = d.Locked;
                    d.Locked = !(bool)cur;
                }
                catch
                {
                    // 某些只读对象无法改锁
                }
            }
        }

        /// <summary>
        /// Despite the name, this needs exactly count shapes, not at least that many. It returns
        /// the first shape of the range, at index 1.
        /// </summary>
        private static Shape RequireAnySelection(Application app, int count)
        {
            if (app?.ActiveWindow?.Selection == null)
            {
                throw new InvalidOperationException("无选区。");
            }
            var sel = app.ActiveWindow.Selection;
            if (sel.Type != PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count != count)
            {
                throw new InvalidOperationException("本操作需恰好选中 " + count + " 个对象。");
            }
            return sel.ShapeRange[1];
        }
    }
}
