/*
 * Walks a PowerPoint shape tree and removes text shapes whose trimmed text passes IsChargePlusOnly
 * and that sit near at least one charged title fragment, according to
 * IsOrphanChargePlusNearVerticalTitle. Group shapes are not tested themselves; the method recurses
 * into their members instead. If deleting a matching shape fails, the shape is emptied, shrunk and
 * hidden. All exceptions are swallowed, so one bad shape does not stop the walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        /// <summary>
        /// If chargedTitles is empty, the proximity check can never pass and no shape is touched.
        /// </summary>
        private static void TryPurgeChargePlusShapeTree(Shape shape, IReadOnlyList<TextFragment> chargedTitles, double medianFont)
        {
            // Matches the Office MsoTriState false value, which is assigned to Visible in the
            // fallback below.
            const int msoFalse = 0;

            if (shape == null)
            {
                return;
            }

            try
            {
                if ((int)((dynamic)shape).Type == MsoGroupShapeType)
                {
                    // Members are copied first so that deleting one during recursion does not
                    // change the live GroupItems collection while it is being enumerated.
                    var snapshot = new List<Shape>();
                    foreach (Shape child in shape.GroupItems)
                    {
                        snapshot.Add(child);
                    }

                    foreach (var m in snapshot)
                    {
                        TryPurgeChargePlusShapeTree(m, chargedTitles, medianFont);
                    }

                    return;
                }

                // These properties are tri-state values, where true is -1, so testing against 0 is
                // the safe way to check for false.
                if ((int)((dynamic)shape).HasTextFrame == 0 || (int)((dynamic)shape).TextFrame.HasText == 0)
                {
                    return;
                }

                string txt = ((string)((dynamic)shape).TextFrame.TextRange.Text ?? string.Empty).Trim();
                if (!IsChargePlusOnly(txt))
                {
                    return;
                }

                double ol = (double)((dynamic)shape).Left;
                double ot = (double)((dynamic)shape).Top;
                double ow = (double)((dynamic)shape).Width;
                double oh = (double)((dynamic)shape).Height;
                // The probe gives the shape's bounds in fragment form. For example, Left 100 and
                // Width 10 give CenterX 105.
                var probe = new TextFragment
                {
                    Left = ol,
                    Top = ot,
                    Width = ow,
                    Height = oh,
                    CenterX = ol + ow * 0.5,
                    CenterY = ot + oh * 0.5,
                    Text = txt
                };

                // 仅清除靠近竖排标题的孤立「+」
                if (!chargedTitles.Any(kind =>
                        IsOrphanChargePlusNearVerticalTitle(
                            probe,
                            kind.Left,
                            kind.Top,
                            kind.Left + kind.Width,
                            kind.Top + kind.Height,
                            medianFont)))
                {
                    return;
                }

                // 删除失败时清空文本并缩成不可见
                try
                {
                    shape.Delete();
                }
                catch
                {
                    // The fallback works through dynamic so that each property set is attempted at
                    // runtime.
                    try
                    {
                        dynamic target = shape;
                        target.TextFrame.TextRange.Text = string.Empty;

                        target.Width = 0.1f;
                        target.Height = 0.1f;
                        target.Visible = msoFalse;
                    }
                    catch
                    {
                        // ignored
                    }
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
