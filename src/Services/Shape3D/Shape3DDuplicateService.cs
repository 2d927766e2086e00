/*
 * Duplicates every selected shape in place the requested number of times, gathers the copies that
 * succeed, throws when there is no slide, no selection or no copy, and can select the new shapes.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>3D 联立面板「复制」：原位 Duplicate（副本叠合在原图上方）。</summary>
    internal static class Shape3DDuplicateService
    {
        internal static List<Shape> DuplicateInPlaceOnce(Application app, bool selectCreated = true)
            => DuplicateInPlace(app, 1, selectCreated);

        internal static List<Shape> DuplicateInPlace(Application app, int copiesPerShape, bool selectCreated)
        {
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");

            // Copy count is clamped to 1..100; for example, 0 becomes 1 and 250 becomes 100.
            copiesPerShape = Math.Max(1, Math.Min(100, copiesPerShape));
            List<Shape> source = ShapePictureHelper.CollectSelectedShapes(app);
            if (source.Count == 0)
                throw new InvalidOperationException("请先选中要复制的对象。");

            // One undo entry covers the whole duplication.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            var created = new List<Shape>();
            foreach (Shape shape in source)
            {
                if (shape == null)
                    continue;

                for (int c = 0; c < copiesPerShape; c++)
                {
                    Shape copy = Shape3DArrayPlacement.DuplicateShapeInPlace(shape);
                    // Failed duplicates (null) are skipped, and the exception below fires only if
                    // none succeed.
                    if (copy != null)
                        created.Add(copy);
                }
            }

            if (created.Count == 0)
                throw new InvalidOperationException("未能复制对象。");

            // The current selection is replaced with the new copies.
            if (selectCreated)
                SmartSelectionService.ApplySelectionToShapes(app, created);

            return created;
        }
    }
}
