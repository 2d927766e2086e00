/*
 * Tracks which top-level shapes an import adds to a slide by comparing shape Ids. CollectShapeIds
 * takes a snapshot before inserting, and CollectNewTopLevelShapes afterwards returns every
 * top-level shape whose Id is not in that snapshot. ResolveTopLevelOnSlide re-fetches held shapes
 * from the slide by Id, and IsLooseBrokenEmfParts decides whether a list is independent fragments
 * rather than one arrangeable unit. All COM access is wrapped so that unreadable shapes are
 * skipped instead of failing the call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static class EmfImportShapeCollector
    {
        /// <summary>
        /// A null slide or a failed enumeration gives an empty or partial set rather than an
        /// exception.
        /// </summary>
        public static HashSet<int> CollectShapeIds(Slide slide)
        {
            var ids = new HashSet<int>();
            if (slide == null)
            {
                return ids;
            }

            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    try
                    {
                        ids.Add(slide.Shapes[i].Id);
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

            return ids;
        }

        /// <summary>
        /// Only the slide's own Shapes collection is scanned, so members inside a group are not
        /// returned separately, and results follow slide order.
        /// </summary>
        public static List<Shape> CollectNewTopLevelShapes(Slide slide, ISet<int> idsBefore)
        {
            var result = new List<Shape>();
            if (slide == null || idsBefore == null)
            {
                return result;
            }

            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    try
                    {
                        var sh = slide.Shapes[i];
                        if (!idsBefore.Contains(sh.Id))
                        {
                            result.Add(sh);
                        }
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

            return result;
        }

        /// <summary>
        /// COM 包装对象可能失效后仍保存在快照中；按 Id 重新从幻灯片取当前顶层对象。
        /// </summary>
        public static List<Shape> ResolveTopLevelOnSlide(Slide slide, IReadOnlyList<Shape?>? shapes)
        {
            if (shapes == null || shapes.Count == 0)
            {
                return new List<Shape>();
            }

            var wantedIds = new HashSet<int>();
            foreach (var sh in shapes)
            {
                if (sh == null)
                {
                    continue;
                }

                try
                {
                    wantedIds.Add(sh.Id);
                }
                catch
                {
                    // ignored
                }
            }

            // When no Id can be read, the non-null inputs are returned unchanged.
            if (wantedIds.Count == 0)
            {
                return shapes.Where(s => s != null).Select(s => s!).ToList();
            }

            var resolved = new List<Shape>();
            try
            {
                for (int i = 1; i <= slide.Shapes.Count; i++)
                {
                    try
                    {
                        var sh = slide.Shapes[i];
                        // Matches are added in slide order, not input order, and any wanted Id no
                        // longer on the slide is simply absent.
                        if (wantedIds.Contains(sh.Id))
                        {
                            resolved.Add(sh);
                        }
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

            // When nothing matches on the slide, the non-null originals are returned as a
            // fallback.
            return resolved.Count > 0
                ? resolved
                : shapes.Where(s => s != null).Select(s => s!).ToList();
        }

        /// <summary>
        /// 已无 MsoGroup/图片根时的回落名单：多块独立矢量碎片（Leader、比例尺、柱体等），不应按组整体缩放/细排。
        /// </summary>
        public static bool IsLooseBrokenEmfParts(IReadOnlyList<Shape?>? shapes)
        {
            // Zero or one shape never counts as loose parts.
            if (shapes == null || shapes.Count <= 1)
            {
                return false;
            }

            foreach (var shape in shapes)
            {
                if (shape == null)
                {
                    continue;
                }

                // A single arrange-target picture or font-sync group anywhere in the list makes
                // the whole list non-loose. Null entries are ignored, so two or more nulls alone
                // return true.
                if (ShapePictureHelper.IsArrangeTargetPicture(shape) || GroupScaleFontSyncService.IsFontSyncGroup(shape))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
