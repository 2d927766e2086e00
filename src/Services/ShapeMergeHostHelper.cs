/*
 * Finds the shape that holds the result of a merge, trying in turn the object the merge returned,
 * the single selected shape, whichever source shape alone survived, and finally a shape whose ID
 * was absent before the merge. Each candidate is fetched again from the slide by Id or Name, so
 * the caller gets a current reference. A shape counts as alive only if reading its Id and Name
 * does not throw. The caller must record the slide's shape IDs in beforeIds before merging, or the
 * last step returns null.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// Merge 결과 shape resolve. Grouping 모드와 무관하게 공용.
    /// </summary>
    internal static class ShapeMergeHostHelper
    {
        /// <summary>
        /// 시도 순서: (1) CombineShapes 반환값 (2) 선택 shape (3) 원본 중 살아있는 하나 (4) 병합 전에 없던 새 shape
        /// </summary>
        internal static Shape TryResolve(
            Application app,
            Slide slide,
            object mergedReturn,
            HashSet<int> beforeIds,
            Shape primary,
            Shape secondary)
        {
            // mergedReturn is an object, so anything that is not a Shape becomes null here and
            // falls through to the selection check.
            Shape s = Refresh(slide, mergedReturn as Shape);
            if (IsAlive(s))
                return s;

            Shape sel = Refresh(slide, PowerPointFocusHelper.TryReadSingleSelectedShape(app));
            if (IsAlive(sel))
                return sel;

            Shape inPlace = TryResolveInPlace(slide, primary, secondary);
            if (inPlace != null)
                return inPlace;

            // A source shape that cannot be read gives -1, and TryFindNewShape skips negative IDs
            // anyway, so that skip value has no effect.
            return TryFindNewShape(slide, beforeIds, TryId(primary), TryId(secondary));
        }

        /// <summary>
        /// 둘 중 하나만 살아있고 다른 하나가 제거된 경우 살아있는 쪽을 반환.
        /// (CombineShapes 후 결과가 원본 중 하나에 in-place 되는 경우)
        /// </summary>
        internal static Shape TryResolveInPlace(Slide slide, Shape primary, Shape secondary)
        {
            bool pAlive = IsAlive(primary);
            bool sAlive = IsAlive(secondary);
            // If both shapes are alive or both are gone, the result is ambiguous, so null sends
            // the caller on to the new-shape search.
            if (pAlive && !sAlive)
                return Refresh(slide, primary);
            if (!pAlive && sAlive)
                return Refresh(slide, secondary);
            return null;
        }

        /// <summary>슬라이드에 추가된(ID가 before-set 에 없는) shape 중 원본 아닌 마지막 것을 찾음.</summary>
        private static Shape TryFindNewShape(
            Slide slide,
            HashSet<int> beforeIds,
            int skipA,
            int skipB)
        {
            if (slide == null || beforeIds == null)
                return null;
            Shape found = null;
            try
            {
                int count = slide.Shapes.Count;
                // Shapes is 1-based, and found is overwritten on every match, so the last match
                // wins. With IDs 3, 7 and 9, beforeIds {3} and a source with ID 7, shape 9 is
                // returned.
                for (int i = 1; i <= count; i++)
                {
                    Shape s = slide.Shapes[i];
                    int id = TryId(s);
                    if (id < 0)
                        continue;
                    if (id == skipA || id == skipB)
                        continue;
                    if (beforeIds.Contains(id))
                        continue;
                    found = s;
                }
            }
            catch { }
            return found;
        }

        private static Shape Refresh(Slide slide, Shape shape)
        {
            if (shape == null || slide == null) return shape;
            try
            {
                int id = shape.Id;
                int count = slide.Shapes.Count;
                for (int i = 1; i <= count; i++)
                {
                    Shape s = slide.Shapes[i];
                    if (s != null && s.Id == id) return s;
                }
            }
            catch { }
            // If matching by Id fails, the lookup falls back to the shape's Name. If that throws
            // too, the old reference is returned only while it still answers.
            try
            {
                string name = shape.Name;
                return slide.Shapes[name];
            }
            catch
            {
                return IsAlive(shape) ? shape : null;
            }
        }

        private static bool IsAlive(Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                // The discards force real COM property reads, and a shape that has been deleted
                // throws at this point.
                _ = shape.Id;
                _ = shape.Name;
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static int TryId(Shape shape)
        {
            try
            {
                return shape != null ? shape.Id : -1;
            }
            catch
            {
                return -1;
            }
        }
    }
}
