/*
 * Chooses which selected PowerPoint shapes act as templates for a sphere distribution, and which
 * sphere, if any, serves as the reference hub. ResolveTemplates prefers non-sphere shapes; when
 * only spheres are selected it sets the largest aside, and TryPickHub later finds that same
 * largest sphere because it skips template ids. PickPrimaryTemplate ranks the templates with
 * ScoreTemplate. IsReferenceSphere is the shared test that treats a shape as a plain sphere only
 * if it is neither a ball-stick assembly nor a group.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static class SphereDistributionTemplateFilter
    {
        /// <summary>
        /// Null entries are dropped first, so the counts below reflect real shapes only; a single
        /// shape is returned as its own template.
        /// </summary>
        internal static List<Shape> ResolveTemplates(IList<Shape> selected)
        {
            var working = new List<Shape>();
            if (selected == null || selected.Count == 0)
                return working;
            foreach (var s in selected)
            {
                if (s != null)
                    working.Add(s);
            }

            // With zero or one shape there is nothing to separate, so no sphere test is run.
            if (working.Count <= 1)
                return working;

            var nonSphere = new List<Shape>();
            foreach (var sh in working)
            {
                if (!IsReferenceSphere(sh))
                    nonSphere.Add(sh);
            }

            // Any non-sphere shape wins: e.g. two spheres plus one group returns just the group,
            // leaving both spheres out of the templates.
            if (nonSphere.Count > 0)
                return nonSphere;

            // All shapes are spheres here; the largest by Width*Height is left out so it can be
            // picked as the hub. E.g. spheres of 10x10, 20x20 and 5x5 return the 10x10 and 5x5
            // ones.
            var biggest = PickLargestByArea(working);
            if (biggest == null)
                return working;

            var toHide = new List<Shape>();
            foreach (var sh in working)
            {
                if (sh != null && sh.Id != biggest.Id)
                    toHide.Add(sh);
            }

            // Falls back to the full list when every shape shares the largest one's Id.
            return toHide.Count > 0 ? toHide : working;
        }

        /// <summary>
        /// 圆心取形心：多模板时取尺寸较大者，避免与旁边大球搭着。
        /// </summary>
        internal static Shape PickPrimaryTemplate(IList<Shape> templates)
        {
            if (templates == null || templates.Count == 0)
                return null;

            // Strict > keeps the first shape on equal scores.
            Shape best = null;
            var bestScore = int.MinValue;
            foreach (var sh in templates)
            {
                if (sh == null)
                    continue;
                var score = ScoreTemplate(sh);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = sh;
                }
            }

            return best ?? templates[0];
        }

        private static Shape PickLargestByArea(IList<Shape> shapes)
        {
            Shape best = null;
            // Starting below zero lets a zero-area shape still be picked; shapes whose size cannot
            // be read are skipped by the empty catch.
            var bestArea = -1f;
            foreach (var sh in shapes)
            {
                if (sh == null)
                    continue;
                try
                {
                    var area = sh.Width * sh.Height;
                    if (area > bestArea)
                    {
                        bestArea = area;
                        best = sh;
                    }
                }
                catch
                {
                }
            }

            return best;
        }

        /// <summary>
        /// Type bonuses are added to the area truncated to int, so a large area can outweigh them:
        /// a 40x40 sphere scores 1600 and beats a 10x10 ball-stick assembly at 1000+100=1100.
        /// </summary>
        private static int ScoreTemplate(Shape shape)
        {
            var score = 0;
            if (ShapeThreeDFormatHelper.TryIsBallStickAssembly(shape))
                score += 1000;
            if (Shape3DSelectionHelper.TryIsGroupShape(shape))
                score += 500;
            if (Shape3DRodRotationHelper.IsRodLike(shape))
                score += 200;
            try
            {
                score += (int)(shape.Width * shape.Height);
            }
            catch
            {
            }

            return score;
        }

        /// <summary>
        /// True only when every non-null shape is a reference sphere; a list holding only nulls
        /// also gives true, since null counts as a sphere.
        /// </summary>
        internal static bool IsReferenceSphereOnly(IList<Shape> selected)
        {
            if (selected == null || selected.Count == 0)
                return false;
            foreach (var sh in selected)
            {
                if (sh != null && !IsReferenceSphere(sh))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// 含模板外基准球时，优先选取最大者为等面积基准（供几何参考 / 兼容）。
        /// </summary>
        internal static Shape TryPickHub(IList<Shape> selected, IList<Shape> templates)
        {
            if (selected == null || selected.Count == 0)
                return null;

            // Template ids are collected so that no shape used as a template can also be returned
            // as the hub.
            var templateIds = new HashSet<int>();
            if (templates != null)
            {
                foreach (var t in templates)
                {
                    if (t != null)
                        templateIds.Add(t.Id);
                }
            }

            Shape best = null;
            var bestArea = -1f;
            foreach (var sh in selected)
            {
                if (sh == null || templateIds.Contains(sh.Id) || !IsReferenceSphere(sh))
                    continue;
                var area = sh.Width * sh.Height;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = sh;
                }
            }

            // Null when the selection holds no sphere outside the templates.
            return best;
        }

        internal static bool IsReferenceSphere(Shape shape)
        {
            // Null is reported as a sphere, which keeps null entries out of the non-sphere lists
            // above.
            if (shape == null)
                return true;
            // Assemblies and groups are excluded before the sphere-likeness test, so a group that
            // looks round still counts as a template.
            if (ShapeThreeDFormatHelper.TryIsBallStickAssembly(shape))
                return false;
            if (Shape3DSelectionHelper.TryIsGroupShape(shape))
                return false;
            return ShapeThreeDFormatHelper.TryIsSphereLike(shape);
        }
    }
}
