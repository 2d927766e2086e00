using System;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
  internal static class ShapeZOrderNudgeService
  {
    private const int ZOrderBringForward = 2;
    private const int ZOrderSendBackward = 3;

    public static void BringForwardSelection(PowerPoint.Application app) => ShapeZOrderNudgeService.ApplyZOrderToEach(app, ShapeZOrderNudgeService.ZOrderBringForward, "前移一层");

    public static void SendBackwardSelection(PowerPoint.Application app) => ShapeZOrderNudgeService.ApplyZOrderToEach(app, ShapeZOrderNudgeService.ZOrderSendBackward, "后移一层");

    /// <summary>
    /// Each shape in the selection moves one layer in turn, starting from the shape nearest the
    /// direction of the move, so adjacent selected shapes keep their relative order. The first failure
    /// stops the loop, and shapes already moved stay moved.
    /// </summary>
    private static void ApplyZOrderToEach(PowerPoint.Application app, int zCmd, string opName)
    {
      if (app == null || ((PowerPoint._Application) app).ActiveWindow?.Selection == null)
        throw new InvalidOperationException("无选区。");
      PowerPoint.Selection selection = ((PowerPoint._Application) app).ActiveWindow.Selection;
      if (selection.Type != PowerPoint.PpSelectionType.ppSelectionShapes || selection.ShapeRange.Count < 1)
        throw new InvalidOperationException("请选中至少一个对象。");
      int count = selection.ShapeRange.Count;
      PowerPoint.Shape[] shapes = new PowerPoint.Shape[count];
      for (int i = 0; i < count; ++i)
        shapes[i] = selection.ShapeRange[i + 1];
      Array.Sort(shapes, (a, b) => zCmd == ZOrderBringForward
        ? b.ZOrderPosition.CompareTo(a.ZOrderPosition)
        : a.ZOrderPosition.CompareTo(b.ZOrderPosition));
      for (int index = 1; index <= count; ++index)
      {
        PowerPoint.Shape shape = shapes[index - 1];
        try
        {
          ((dynamic) shape).ZOrder(zCmd);
        }
        catch (Exception ex)
        {
          // The operation name is put into the message so the user can see which command failed.
          // The original exception is kept as the inner exception.
          throw new InvalidOperationException("无法「" + opName + "」：" + ex.Message, ex);
        }
      }
    }
  }
}
