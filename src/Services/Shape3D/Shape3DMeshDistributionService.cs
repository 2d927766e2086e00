/*
 * Clones template shapes onto points sampled on or inside a reference geometry on the active
 * PowerPoint slide. Three entry points end in CreateCore: stored options (checked against the
 * active slide), a legacy dialog result converted to options, and the reference-sphere inputs held
 * by the distribution context. CreateCore clamps the count, asks MeshDistributionSampler for
 * anchor points, then duplicates and places every template at every anchor, with an optional final
 * group. The remaining helpers turn a selection into templates and a reference sphere, promote
 * multi-shape selections to their shared parent group, and flatten nested groups into leaf shapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>参考几何表面/球内均匀分布（模板 + 参考 GUI 模式）。</summary>
    internal static class Shape3DMeshDistributionService
    {
        /// <summary>
        /// Compared with the shape's Type in TryAppendGroupLeaves to detect group shapes.
        /// </summary>
        private const int MsoGroupShapeType = 6;

        /// <summary>
        /// Returns the number of clones created, which excludes the reference and the templates
        /// even when they are grouped with the clones.
        /// </summary>
        internal static int CreateFromOptions(Application app, MeshDistributionOptions options)
        {
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            var slide = RequireSlide(app);
            // The stored template and reference IDs are looked up on the active slide, so they
            // only mean something on the slide they were recorded from.
            if (slide.SlideID != options.SlideId)
                throw new InvalidOperationException("请切换到设置模板/参考体时的那张幻灯片。");

            if (!ReferenceGeometryResolver.TryResolve(slide, options, out var geometry))
                throw new InvalidOperationException("参考体无效；请重新选取参考对象。");

            // ResolveTemplates drops the reference ID and any IDs no longer found, so zero here
            // means every template was deleted or only the reference remained.
            var templates = ResolveTemplates(slide, options);
            if (templates.Count == 0)
                throw new InvalidOperationException("找不到模板对象，可能已被删除。");

            return CreateCore(app, templates, geometry, options);
        }

        internal static int CreateFromDialogResult(Application app, Shape3DMeshDistributionDialogResult legacy)
        {
            if (legacy == null)
                throw new ArgumentNullException(nameof(legacy));
            // Goes through ToOptions so that legacy input gets the same slide, geometry and
            // template checks.
            return CreateFromOptions(app, legacy.ToOptions());
        }

        internal enum DistributionMode
        {
            Surface = 0,
            Volume = 1,
        }

        internal enum DistributionPattern
        {
            Uniform = 0,
            Random = 1,
        }

        internal static int CreateOnReferenceSphere(
            Application app,
            DistributionMode mode,
            int count,
            bool groupAfter = true)
        {
            // Called only for its exception when no slide is open; the slide itself comes from the
            // context.
            RequireSlide(app);
            if (!Shape3DMeshDistributionContext.TryResolveInputs(app, out var templates, out var reference, out var mesh))
            {
                throw new InvalidOperationException(
                    "请先分别设置模板与参考球：选中模板 →「设模板」→ 选中参考球 →「设参考球」→ 再点「参考球面/球内」。也可一次同时选中模板+参考球。");
            }

            var geometry = ReferenceGeometryFromSphere(reference, mesh);
            // This path always allows overlap, so no minimum separation is computed, and only
            // Surface or Volume mode can be chosen.
            var options = new MeshDistributionOptions
            {
                Mode = mode == DistributionMode.Volume ? MeshDistributionMode.Volume : MeshDistributionMode.Surface,
                Count = count,
                GroupAfter = groupAfter,
                AllowOverlap = true,
            };

            return CreateCore(app, templates, geometry, options);
        }

        private static int CreateCore(
            Application app,
            IList<Shape> templates,
            ReferenceGeometryDescriptor geometry,
            MeshDistributionOptions options)
        {
            // Keeps the sample count between 1 and 80: a request of 0 becomes 1, 200 becomes 80
            // and 25 stays 25.
            var sampleCount = Math.Max(1, Math.Min(80, options.Count));
            // With overlap allowed the sampler gets a separation of 0 and has no spacing
            // constraint.
            var minSeparation = options.AllowOverlap ? 0f : ComputeTemplateMinSeparation(templates);
            var sampleRequest = BuildSampleRequest(geometry, options, sampleCount, minSeparation);
            var anchors = MeshDistributionSampler.SamplePoints(sampleRequest);

            // Without overlap the sampler may return fewer anchors than requested; placing 30 of
            // 50 throws unless PartialSuccess is set.
            if (!options.AllowOverlap && anchors.Count < sampleCount && !options.PartialSuccess)
            {
                throw new InvalidOperationException(
                    $"防交叉模式下仅放置 {anchors.Count}/{sampleCount} 个；请减少份数、缩小模板，或勾选「允许小球交叉」。");
            }

            // Zero anchors always fails, even with PartialSuccess or overlap enabled.
            if (anchors.Count == 0)
                throw new InvalidOperationException("未能生成有效采样点；请调整份数或分布参数。");

            // The notice appears only when both limits are passed: 50 anchors with 3 templates
            // gives 150 objects and shows it, while 50 with 2 gives 100 and does not.
            if (sampleCount > 40 && anchors.Count * templates.Count > 120)
            {
                MessageBox.Show(
                    $"即将创建约 {anchors.Count * templates.Count} 个对象，可能较慢。",
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }

            // Runs once before the first duplicate is made, so it comes before every clone and the
            // grouping.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var clones = new List<Shape>();
            // Shell mode counts as surface-like for placement, like Surface.
            var surfaceLike = options.Mode == MeshDistributionMode.Surface || options.Mode == MeshDistributionMode.Shell;

            foreach (var template in templates)
            {
                // Built per template because the rod test, extents and bevel radius all come from
                // that template.
                var placement = BuildPlacementOptions(template, options, surfaceLike);
                var parentSlide = ShapeThreeDFormatHelper.TryGetParentSlide(template);
                // The rod-radial path needs both the RodRadial alignment and a rod-like template,
                // and it also needs a parent slide (checked below); otherwise the generic
                // duplicate-and-place path is used.
                var useRodRadialClone = placement.Alignment == MeshTemplateAlignmentMode.RodRadial
                                        && placement.IsRodTemplate;

                foreach (var sample in anchors)
                {
                    if (useRodRadialClone && parentSlide != null)
                    {
                        var rodClone = RodRadialPlacementHelper.CreateFromSample(
                            parentSlide, template, geometry, sample, placement);
                        // A null result is skipped, so the returned count can be less than anchors
                        // times templates.
                        if (rodClone != null)
                            clones.Add(rodClone);
                        continue;
                    }

                    var clone = Shape3DArrayPlacement.DuplicateShape(template);
                    if (clone == null)
                        continue;

                    // The shape returned by PlaceOnGeometry replaces the duplicate, and that
                    // returned shape is the one recorded.
                    clone = Shape3DMeshPlacement.PlaceOnGeometry(template, clone, geometry, sample, placement);
                    clones.Add(clone);
                }
            }

            if (options.GroupAfter && clones.Count > 0)
            {
                // Copied so that adding the reference or templates to the group does not change
                // the returned clone count.
                var groupMembers = new List<Shape>(clones);
                if (options.IncludeReferenceInGroup && geometry.SourceShape != null)
                    groupMembers.Insert(0, geometry.SourceShape);
                // The reference goes to index 0 first, then the templates are inserted in reverse
                // at index 0. With templates A, B and reference R this gives A, B, R and then the
                // clones, keeping the templates in their original order.
                if (options.IncludeTemplateInGroup)
                {
                    for (var i = templates.Count - 1; i >= 0; i--)
                        groupMembers.Insert(0, templates[i]);
                }

                // The grouping result is ignored, so the clone count is returned even if grouping
                // fails.
                Shape3DArrayPlacement.TryGroupShapes(app, groupMembers);
            }

            return clones.Count;
        }

        private static MeshPlacementOptions BuildPlacementOptions(
            Shape template,
            MeshDistributionOptions options,
            bool isSurfaceLike)
        {
            var isRod = Shape3DRodRotationHelper.IsRodLike(template);
            // Extents are read with the flag set to false here, while ComputeTemplateRadius and
            // ComputeTemplateHalfLength pass true.
            RodRadialAlignmentHelper.GetTemplateExtents(template, out var halfLength, out var radius, false);
            // A negative bevel reading is clamped to 0.
            var bevelRadius = Math.Max(0f, Shape3DArrayPlacement.TryReadSphereBevelRadius(template));

            // TemplateRadiusPt is the rod radius for rod-like templates and the sphere bevel
            // radius for all others.
            return new MeshPlacementOptions
            {
                Alignment = options.ResolveAlignment(),
                SurfaceOffset = options.SurfaceOffset,
                IsSurfaceLike = isSurfaceLike,
                IsRodTemplate = isRod,
                TemplateRadiusPt = isRod ? Math.Max(0f, radius) : bevelRadius,
                TemplateHalfLengthPt = Math.Max(0f, halfLength),
            };
        }

        private static MeshDistributionSampleRequest BuildSampleRequest(
            ReferenceGeometryDescriptor geometry,
            MeshDistributionOptions options,
            int sampleCount,
            float minSeparation)
        {
            // Copies the sampling fields from options; only the count and separation come from
            // CreateCore's own calculations.
            return new MeshDistributionSampleRequest
            {
                Geometry = geometry,
                Mode = options.Mode,
                Pattern = options.Pattern,
                Region = options.Region,
                Count = sampleCount,
                ShellLayers = options.ShellLayers,
                CapLatitudeDeg = options.CapLatitudeDeg,
                DensityBias = options.DensityBias,
                AllowOverlap = options.AllowOverlap,
                MinSeparationPt = minSeparation,
                Seed = options.ResolveSeed(),
            };
        }

        /// <summary>
        /// Keeps the order of TemplateShapeIds and silently skips IDs that no longer resolve on the
        /// slide.
        /// </summary>
        private static List<Shape> ResolveTemplates(Slide slide, MeshDistributionOptions options)
        {
            var list = new List<Shape>();
            foreach (var id in options.TemplateShapeIds)
            {
                // Stops the reference shape from also being cloned as a template.
                if (id == options.ReferenceShapeId)
                    continue;
                var shape = ShapePictureHelper.FindShapeById(slide, id);
                if (shape != null)
                    list.Add(shape);
            }

            return list;
        }

        private static ReferenceGeometryDescriptor ReferenceGeometryFromSphere(
            OneClickSphereDescriptor reference,
            MeshData mesh)
        {
            // Builds a Sphere-kind descriptor from the context's sphere, with its mesh as the
            // surface mesh.
            return new ReferenceGeometryDescriptor
            {
                Kind = ReferenceGeometryKind.Sphere,
                SourceShape = reference.SourceShape,
                CenterX = reference.CenterX,
                CenterY = reference.CenterY,
                CenterZ = reference.CenterZ,
                RotationX = reference.RotationX,
                RotationY = reference.RotationY,
                RotationZ = reference.RotationZ,
                AxisX = reference.AxisX,
                AxisY = reference.AxisY,
                AxisZ = reference.AxisZ,
                SurfaceMesh = mesh,
            };
        }

        /// <summary>
        /// Returns the largest spacing any template needs. A rod with half-length 50 and radius 5
        /// needs 100 × 1.02 = 102, and a 40 by 30 shape needs 40.8. Null entries are skipped, and
        /// an empty list gives 0.
        /// </summary>
        private static float ComputeTemplateMinSeparation(IList<Shape> templates)
        {
            var best = 0f;
            foreach (var template in templates)
            {
                if (template == null)
                    continue;

                if (Shape3DRodRotationHelper.IsRodLike(template))
                {
                    RodRadialAlignmentHelper.GetTemplateExtents(template, out var halfLen, out var radius, false);
                    best = Math.Max(best, Math.Max(halfLen, radius) * 2.04f);
                    continue;
                }

                best = Math.Max(best, Math.Max(template.Width, template.Height) * 1.02f);
            }

            return best;
        }


        /// <summary>
        /// Largest radius over all templates: the rod radius for rod-like ones and the sphere bevel
        /// radius otherwise. Starting from 0 keeps the result at 0 or above.
        /// </summary>
        internal static float ComputeTemplateRadius(IList<Shape> templates)
        {
            var radius = 0f;
            foreach (var template in templates)
            {
                if (template == null)
                    continue;
                if (Shape3DRodRotationHelper.IsRodLike(template))
                {
                    RodRadialAlignmentHelper.GetTemplateExtents(template, out _, out var rodRadius, true);
                    radius = Math.Max(radius, rodRadius);
                    continue;
                }

                radius = Math.Max(radius, Shape3DArrayPlacement.TryReadSphereBevelRadius(template));
            }

            return radius;
        }

        /// <summary>
        /// Takes the largest half-length from every template, rod-like or not.
        /// </summary>
        internal static float ComputeTemplateHalfLength(IList<Shape> templates)
        {
            var half = 0f;
            foreach (var template in templates)
            {
                if (template == null)
                    continue;
                RodRadialAlignmentHelper.GetTemplateExtents(template, out var shapeHalf, out _, true);
                half = Math.Max(half, shapeHalf);
            }

            return half;
        }

        /// <summary>
        /// Splits a selection into templates and a reference sphere in two passes. The first pass
        /// sorts shapes into spheres the adapter can describe, shapes detected as spheres that it
        /// cannot describe, and templates. The second pass adds the non-reference adapter spheres
        /// as templates. Returns true only when a reference shape was found and at least one
        /// template remains.
        /// </summary>
        internal static bool TrySplitTemplatesAndReference(
            IReadOnlyList<Shape> selected,
            out List<Shape> templates,
            out OneClickSphereDescriptor reference,
            out MeshData mesh)
        {
            templates = new List<Shape>();
            reference = null;
            mesh = null;

            var spheres = new List<(Shape shape, OneClickSphereDescriptor desc, MeshData mesh)>();
            var knownSphereShapes = new List<Shape>();

            foreach (var shape in selected)
            {
                if (OneClickSphereMeshAdapter.TryCreateFromShape(shape, out var desc, out var msh))
                {
                    spheres.Add((shape, desc, msh));
                    continue;
                }

                var kind = ReferenceGeometryResolver.DetectKind(shape);
                if (kind == ReferenceGeometryKind.Sphere)
                {
                    knownSphereShapes.Add(shape);
                    continue;
                }

                templates.Add(shape);
            }

            Shape anchorShape = null;
            if (spheres.Count > 0)
            {
                // Sorting in descending order makes the largest-radius adapter sphere the
                // reference.
                spheres.Sort((a, b) => b.desc.Radius.CompareTo(a.desc.Radius));
                var primary = spheres[0];
                reference = primary.desc;
                mesh = primary.mesh;
                anchorShape = primary.shape;
            }
            else if (knownSphereShapes.Count > 0)
            {
                // With no adapter sphere, the detected sphere with the largest width or height is
                // used as the reference.
                anchorShape = knownSphereShapes
                    .OrderByDescending(s => Math.Max(s.Width, s.Height))
                    .First();
                if (!OneClickSphereMeshAdapter.TryCreateFromShape(anchorShape, out reference, out mesh))
                {
                    reference = null;
                    // Fallback: reference stays null and the mesh is a UV sphere of half the
                    // larger side; for a 120 by 100 shape that is radius 60 with 24 and 16
                    // segments.
                    mesh = ParametricMeshBuilder.BuildUvSphere(
                        Math.Max(anchorShape.Width, anchorShape.Height) * 0.5f, 24, 16);
                }
            }

            if (anchorShape == null)
                return false;

            // Matching is done by shape Id, not by object reference.
            foreach (var shape in selected)
            {
                if (shape.Id == anchorShape.Id)
                    continue;

                // Smaller adapter spheres are not discarded; they become templates to clone.
                if (spheres.Any(sp => sp.shape.Id == shape.Id))
                {
                    templates.Add(shape);
                    continue;
                }

                // Detected spheres other than the reference are left out of both roles.
                if (knownSphereShapes.Any(sp => sp.Id == shape.Id))
                    continue;

                // Shapes already added as templates in the first pass are not added twice.
                if (templates.Any(t => t.Id == shape.Id))
                    continue;

                templates.Add(shape);
            }

            return templates.Count > 0;
        }


        internal static List<Shape> NormalizeMeshTemplateSelection(Application app)
        {
            // Uses the primary selection first and falls back to the full selection only when that
            // is empty.
            var selected = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (selected.Count == 0)
                selected = ShapePictureHelper.CollectSelectedShapes(app);
            return NormalizeMeshTemplateSelection(selected);
        }

        /// <summary>
        /// With more than one shape that shares a parent group, returns just that group. A single
        /// shape is never promoted. Otherwise the non-null shapes are returned in selection order,
        /// and null or empty input gives an empty list.
        /// </summary>
        internal static List<Shape> NormalizeMeshTemplateSelection(IReadOnlyList<Shape> selected)
        {
            var result = new List<Shape>();
            if (selected == null || selected.Count == 0)
                return result;

            // 多份数/多模板时，优先把框选出来的多个个体模板视为“同一棍棒模板”的成员，
            // 先尝试提升到它们共享的父组。这样既兼容“点进组逐个点击”，也兼容“初始就是多个分离对象”。
            if (selected.Count > 1)
            {
                var commonGroup = Shape3DVisualCenterHelper.TryGetCommonParentGroup(
                    new List<Shape>(selected));
                if (commonGroup != null)
                {
                    result.Add(commonGroup);
                    return result;
                }
            }

            foreach (var shape in selected)
            {
                if (shape == null)
                    continue;
                result.Add(shape);
            }

            return result;
        }

        /// <summary>
        /// Null is false; ball-stick assemblies, groups and rod-like shapes are always templates,
        /// and any other shape counts as a template unless it is sphere-like.
        /// </summary>
        internal static bool LooksLikeMeshTemplate(Shape shape)
        {
            if (shape == null)
                return false;

            if (ShapeThreeDFormatHelper.TryIsBallStickAssembly(shape))
                return true;
            if (Shape3DSelectionHelper.TryIsGroupShape(shape))
                return true;
            if (Shape3DRodRotationHelper.IsRodLike(shape))
                return true;
            return !ShapeThreeDFormatHelper.TryIsSphereLike(shape);
        }

        /// <summary>
        /// Flattens group shapes depth-first into their leaf items and passes non-group shapes
        /// through in order; null input gives an empty list.
        /// </summary>
        internal static List<Shape> ExpandSelectedLeaves(IReadOnlyList<Shape> selected)
        {
            var results = new List<Shape>();
            if (selected == null)
                return results;

            foreach (var shape in selected)
            {
                // Any shape whose Type cannot be read is added as it is, because the helper
                // returns false on any exception.
                if (TryAppendGroupLeaves(shape, results))
                    continue;
                results.Add(shape);
            }

            return results;
        }

        /// <summary>
        /// Returns true only when the shape is a group whose items were walked. Nested groups
        /// recurse, so only non-group items are added to the sink.
        /// </summary>
        private static bool TryAppendGroupLeaves(Shape shape, List<Shape> sink)
        {
            try
            {
                if ((int)((dynamic)shape).Type != MsoGroupShapeType)
                    return false;
                foreach (Shape item in shape.GroupItems)
                {
                    if (TryAppendGroupLeaves(item, sink))
                        continue;
                    sink.Add(item);
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static Slide RequireSlide(Application app)
        {
            if (app?.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            // Any null step from the application down to the view's slide causes the exception
            // above, so the cast only runs on a real slide.
            return (Slide)app.ActiveWindow.View.Slide;
        }
    }
}
