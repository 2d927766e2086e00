/*
 * Caches the template shape ids and one reference sphere shape id for a single slide, so a mesh
 * distribution can run again without reselecting everything. SetTemplatesFromSelection and
 * SetReferenceFromSelection each fill one half of the pair, and each drops the other half when the
 * active slide has changed. TryResolveInputs first tries to split the current selection into
 * templates and a reference, and caches that result on success. Otherwise it falls back to the
 * cached ids and looks them up again on the same slide. The state is static and shared by every
 * caller until Clear resets it.
 */
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DMeshDistributionContext
    {
        /// <summary>
        /// Shape ids only have meaning together with _slideId, because they are looked up again on
        /// that slide.
        /// </summary>
        private static readonly List<int> TemplateShapeIds = new List<int>();
        private static int _slideId;
        /// <summary>
        /// Zero means no reference is cached, and HasCachedPair relies on real ids being positive.
        /// </summary>
        private static int _referenceShapeId;

        internal static int SetTemplatesFromSelection(Application app)
        {
            var slide = RequireSlide(app);
            var shapes = Shape3DMeshDistributionService.NormalizeMeshTemplateSelection(app);
            if (shapes.Count == 0)
                throw new System.InvalidOperationException("请先选中要作为「模板」的对象。");

            // A reference cached on another slide is dropped so the pair keeps one slide id, while
            // the template list is replaced either way.
            if (slide.SlideID != _slideId)
                _referenceShapeId = 0;
            TemplateShapeIds.Clear();
            foreach (var shape in shapes)
                TemplateShapeIds.Add(shape.Id);
            _slideId = slide.SlideID;
            return TemplateShapeIds.Count;
        }

        /// <summary>
        /// Groups in the selection are expanded to their leaf shapes, and the parsed sphere with
        /// the largest radius becomes the reference.
        /// </summary>
        internal static float SetReferenceFromSelection(Application app)
        {
            var slide = RequireSlide(app);
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            var leaves = Shape3DMeshDistributionService.ExpandSelectedLeaves(selected);
            if (leaves.Count == 0)
                throw new System.InvalidOperationException("请先选中「参考球体」（一键三维圆球）。");

            OneClickSphereDescriptor best = null;
            Microsoft.Office.Interop.PowerPoint.Shape bestShape = null;
            foreach (var shape in leaves)
            {
                if (!OneClickSphereMeshAdapter.TryParseDescriptor(shape, out var desc))
                    continue;
                // The comparison is strict, so radii 50, 80, 80 keep the first 80 shape and the
                // method returns 80.
                if (best == null || desc.Radius > best.Radius)
                {
                    best = desc;
                    bestShape = shape;
                }
            }

            if (bestShape == null || best == null)
                throw new System.InvalidOperationException("未识别到参考球体；请选中已「一键三维」的圆球。");

            // Templates cached for a different slide are dropped, so the pair always shares
            // one slide id.
            if (slide.SlideID != _slideId)
                TemplateShapeIds.Clear();
            _referenceShapeId = bestShape.Id;
            _slideId = slide.SlideID;
            return best.Radius;
        }

        internal static bool HasCachedPair()
        {
            return TemplateShapeIds.Count > 0 && _referenceShapeId > 0;
        }

        internal static void Clear()
        {
            TemplateShapeIds.Clear();
            _referenceShapeId = 0;
            _slideId = 0;
        }

        internal static bool TryResolveInputs(
            Application app,
            out List<Microsoft.Office.Interop.PowerPoint.Shape> templates,
            out OneClickSphereDescriptor reference,
            out MeshData mesh)
        {
            templates = null;
            reference = null;
            mesh = null;
            var slide = (app?.ActiveWindow?.View?.Slide) as Slide;
            if (slide == null)
                return false;

            var selected = Shape3DMeshDistributionService.NormalizeMeshTemplateSelection(app);
            // At least two shapes are needed for a reference plus one template; if the split
            // fails, the cached pair is tried instead.
            if (selected.Count >= 2 &&
                Shape3DMeshDistributionService.TrySplitTemplatesAndReference(
                    selected, out templates, out reference, out mesh))
            {
                CacheFromResolved(slide, templates, reference.SourceShape);
                return true;
            }

            // A cached pair is used only on the slide it was built on.
            if (!HasCachedPair() || slide.SlideID != _slideId)
                return false;

            if (!TryResolveShape(slide, _referenceShapeId, out var referenceShape))
                return false;
            // The descriptor and mesh are rebuilt from the shape as it is now on each call, not
            // taken from the cache.
            if (!OneClickSphereMeshAdapter.TryCreateFromShape(referenceShape, out reference, out mesh))
                return false;

            templates = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            foreach (var id in TemplateShapeIds)
            {
                // A template id equal to the reference is skipped, so templates {5, 7} with
                // reference 7 resolve only shape 5.
                if (id == _referenceShapeId)
                    continue;
                // Shapes deleted since caching are skipped, and the method fails only when no
                // template remains.
                if (!TryResolveShape(slide, id, out var shape) || shape == null)
                    continue;
                templates.Add(shape);
            }

            return templates.Count > 0;
        }

        private static void CacheFromResolved(
            Slide slide,
            IList<Microsoft.Office.Interop.PowerPoint.Shape> templates,
            Microsoft.Office.Interop.PowerPoint.Shape referenceShape)
        {
            _slideId = slide.SlideID;
            TemplateShapeIds.Clear();
            foreach (var shape in templates)
                TemplateShapeIds.Add(shape.Id);
            // A null source shape stores 0, so HasCachedPair reports no pair until a reference is
            // set.
            _referenceShapeId = referenceShape?.Id ?? 0;
        }

        private static bool TryResolveShape(Slide slide, int shapeId, out Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            shape = ShapePictureHelper.FindShapeById(slide, shapeId);
            return shape != null;
        }

        private static Slide RequireSlide(Application app)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new System.InvalidOperationException("请先打开幻灯片。");
            return (Slide)app.ActiveWindow.View.Slide;
        }
    }
}
