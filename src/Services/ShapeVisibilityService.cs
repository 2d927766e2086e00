/*
 * Hides or shows shapes on the active slide of a PowerPoint window, using a mode read from the
 * held modifier keys. Apply checks that a slide view is open, then sends the work to one of three
 * operations. Each operation returns how many shapes actually changed visibility. The whole-slide
 * operations walk every shape depth-first, including the children of groups and nested groups. All
 * visibility writes go through one setter that skips shapes already in the target state and
 * swallows COM errors.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
  internal static class ShapeVisibilityService
  {
    private const int MsoTriStateTrue = -1;
    private const int MsoTriStateFalse = 0;
        /// <summary>
        /// Shape Type value that TryAppendGroupChildren compares against to decide whether a shape
        /// has group items to descend into.
        /// </summary>
        private const int MsoShapeGroup = 6;

    internal static ShapeVisibilityMode ReadVisibilityMode()
    {
      // Shift is checked first, so Shift+Ctrl gives ShowAllHidden; Ctrl alone gives HideOthers,
      // and no modifier gives HideSelection.
      Keys modifierKeys = Control.ModifierKeys;
      if ((modifierKeys & Keys.Shift) != Keys.None)
        return ShapeVisibilityMode.ShowAllHidden;
      return (modifierKeys & Keys.Control) != Keys.None ? ShapeVisibilityMode.HideOthers : ShapeVisibilityMode.HideSelection;
    }

    internal static int Apply(PowerPoint.Application app, ShapeVisibilityMode mode)
    {
      if (app == null || ((PowerPoint._Application) app).ActiveWindow?.View?.Slide == null)
        throw new InvalidOperationException("请先打开演示文稿并进入幻灯片编辑视图。");
      PowerPoint.Slide slide = (PowerPoint.Slide) ((PowerPoint._Application) app).ActiveWindow.View.Slide;
      // This runs before the mode switch, so it is called for every mode, even an unrecognized one
      // that then returns 0.
      GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
      switch (mode)
      {
        case ShapeVisibilityMode.HideSelection:
          return ShapeVisibilityService.HideShapes(ShapePictureHelper.CollectSelectedShapes(app), false);
        case ShapeVisibilityMode.HideOthers:
          return ShapeVisibilityService.HideOthersOnSlide(slide, ShapePictureHelper.CollectSelectedShapes(app));
        case ShapeVisibilityMode.ShowAllHidden:
          return ShapeVisibilityService.ShowAllHiddenOnSlide(slide);
        default:
          return 0;
      }
    }

    internal static string DescribeMode(ShapeVisibilityMode mode)
    {
      switch (mode)
      {
        case ShapeVisibilityMode.HideOthers:
          return "已隐藏其他对象";
        case ShapeVisibilityMode.ShowAllHidden:
          return "已显示隐藏对象";
        // Also covers HideSelection and any value not listed above.
        default:
          return "已隐藏选中对象";
      }
    }

    /// <summary>
    /// Shapes are matched by Id. Every shape on the slide is hidden except the selected ones and
    /// the children of selected groups, including children inside other groups.
    /// </summary>
    private static int HideOthersOnSlide(PowerPoint.Slide slide, IReadOnlyList<PowerPoint.Shape> keepVisible)
    {
      if (keepVisible == null || keepVisible.Count == 0)
        throw new InvalidOperationException("请先在幻灯片上选中要保留显示的对象。");
      HashSet<int> keepIds = new HashSet<int>();
      foreach (PowerPoint.Shape shape in (IEnumerable<PowerPoint.Shape>) keepVisible)
      {
        if (shape == null)
          continue;
        keepIds.Add(shape.Id);
        // A fresh list for each selected shape: for a group it collects all descendants at any
        // depth, and for other shapes it stays empty.
        List<PowerPoint.Shape> children = new List<PowerPoint.Shape>();
        ShapeVisibilityService.TryAppendGroupChildren(shape, children);
        foreach (PowerPoint.Shape child in children)
        {
          if (child != null)
            keepIds.Add(child.Id);
        }
      }
      List<PowerPoint.Shape> shapeOnSlide = ShapeVisibilityService.CollectAllShapesOnSlide(slide);
      int hidden = 0;
      foreach (PowerPoint.Shape shape in shapeOnSlide)
      {
        // Shapes whose visibility did not change are not counted, whether they were already hidden
        // or the write failed.
        if (shape != null && !keepIds.Contains(shape.Id) && ShapeVisibilityService.TrySetVisible(shape, false))
          ++hidden;
      }
      return hidden;
    }

    private static int ShowAllHiddenOnSlide(PowerPoint.Slide slide)
    {
      // Group children are listed along with their groups, so each hidden child is shown and
      // counted separately.
      List<PowerPoint.Shape> shapeOnSlide = ShapeVisibilityService.CollectAllShapesOnSlide(slide);
      int shown = 0;
      foreach (PowerPoint.Shape shape in shapeOnSlide)
      {
        if (ShapeVisibilityService.TrySetVisible(shape, true))
          ++shown;
      }
      return shown;
    }

    private static int HideShapes(IReadOnlyList<PowerPoint.Shape> shapes, bool visible)
    {
      if (shapes == null || shapes.Count == 0)
        throw new InvalidOperationException("请先在幻灯片上选中要隐藏的对象。");
      int changed = 0;
      foreach (PowerPoint.Shape shape in (IEnumerable<PowerPoint.Shape>) shapes)
      {
        if (ShapeVisibilityService.TrySetVisible(shape, visible))
          ++changed;
      }
      return changed;
    }

    /// <summary>
    /// Gives callers outside this class the same setter, which only reports real changes.
    /// </summary>
    internal static bool TryApplyVisible(PowerPoint.Shape shape, bool visible) => ShapeVisibilityService.TrySetVisible(shape, visible);

    private static bool TrySetVisible(PowerPoint.Shape shape, bool visible)
    {
      if (shape == null)
        return false;
      try
      {
        // Visible takes Office tri-state integers: -1 for true and 0 for false.
        int state = visible ? -1 : 0;
        // Returning false when the state already matches keeps the callers' counts to real
        // changes.
        if ((int) ((dynamic) shape).Visible == state)
          return false;
        ((dynamic) shape).Visible = state;
        return true;
      }
      catch
      {
        // Any COM error leaves the shape unchanged and uncounted instead of stopping the whole
        // operation.
        return false;
      }
    }

    private static List<PowerPoint.Shape> CollectAllShapesOnSlide(PowerPoint.Slide slide)
    {
      List<PowerPoint.Shape> list = new List<PowerPoint.Shape>();
      // A null slide or Shapes collection gives an empty list.
      if ((slide != null ? ((PowerPoint._Slide) slide).Shapes : (PowerPoint.Shapes) null) == null)
        return list;
      ShapeVisibilityService.AppendAllShapes(((PowerPoint._Slide) slide).Shapes, list);
      return list;
    }

    private static void AppendAllShapes(PowerPoint.Shapes shapes, List<PowerPoint.Shape> list)
    {
      if (shapes == null)
        return;
      // COM collections are 1-based. Each shape is added before its children, so a slide with
      // shape A and group G holding B and C gives A, G, B, C.
      for (int index = 1; index <= shapes.Count; ++index)
      {
        PowerPoint.Shape shape;
        try
        {
          shape = shapes[(object) index];
        }
        catch
        {
          // An item that cannot be fetched is skipped and the walk goes on.
          continue;
        }
        list.Add(shape);
        ShapeVisibilityService.TryAppendGroupChildren(shape, list);
      }
    }

    /// <summary>
    /// Same walk over a group's items; nested groups recurse back through TryAppendGroupChildren.
    /// </summary>
    private static void AppendAllShapes(PowerPoint.GroupShapes group, List<PowerPoint.Shape> list)
    {
      if (group == null)
        return;
      for (int index = 1; index <= group.Count; ++index)
      {
        PowerPoint.Shape shape;
        try
        {
          shape = group[(object) index];
        }
        catch
        {
          continue;
        }
        list.Add(shape);
        ShapeVisibilityService.TryAppendGroupChildren(shape, list);
      }
    }

    private static void TryAppendGroupChildren(PowerPoint.Shape shape, List<PowerPoint.Shape> list)
    {
      try
      {
        // Type is read late-bound; any failure, including reading GroupItems, is swallowed and the
        // shape is treated as having no children.
        if ((int) ((dynamic) shape).Type == MsoShapeGroup)
          ShapeVisibilityService.AppendAllShapes(shape.GroupItems, list);
      }
      catch
      {
      }
    }
  }
}
