/*
 * Builds a spherical arrangement from the current PowerPoint selection. CreateFromOptions checks
 * the slide and selection, normalizes the options, and resolves templates and an optional hub
 * sphere. It then picks a center and sample points from the frame resolver, from a Fibonacci
 * sphere of the option radius, or from the hub's own radius. For the 3-D path it builds an
 * orientation context from a temporary duplicate of the primary template and a seed direction.
 * Each shape goes through PlaceOne, either copying every template to all samples (Copy) or giving
 * one template per sample (Distribute). Afterwards it clamps results to the field domain, then
 * groups them, rebinds them to the hub or reorders layers, and finally deletes the temporary
 * duplicate.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D
{
    internal static class SphereDistributionService
    {
        internal static int CreateFromOptions(Application app, SphereDistributionOptions options)
        {
            // Fails before any selection is read when there is no active slide view.
            RequireSlide(app);
            // Clamps Count to 2..200 and RadiusPt to non-negative before any use.
            options = Normalize(options);

            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            if (selected.Count == 0)
            {
                throw new InvalidOperationException("请先选中对象。");
            }

            var templates = SphereDistributionTemplateFilter.ResolveTemplates(selected);
            if (templates.Count == 0)
            {
                throw new InvalidOperationException("请先选中刺突/模板对象。");
            }

            // A hub is searched for only when binding is on, and binding without a found hub
            // throws.
            var hub = options.BindHub ? SphereDistributionTemplateFilter.TryPickHub(selected, templates) : null;
            if (options.BindHub && hub == null)
            {
                throw new InvalidOperationException("绑球跟随已开启：请同时选中刺突模板与参考大球。");
            }

            // Turning grouping off lets the hub branch after placement run, because the grouping
            // branch is checked first and would otherwise skip the spike relocking.
            if (hub != null)
            {
                options.GroupAfter = false;
            }

            // Refuses a lone reference sphere as the whole selection when no hub binding is
            // active.
            if (hub == null && templates.Count == 1 && SphereDistributionTemplateFilter.IsReferenceSphereOnly(selected))
            {
                throw new InvalidOperationException("请选中刺突模板（可为小球）与参考大球；不要只选一颗球。");
            }

            // Distribute assigns one template per sample, so fewer than two templates are
            // rejected.
            if (options.Mode == SphereDistributionMode.Distribute && templates.Count < 2)
            {
                throw new InvalidOperationException("分布模式请选中至少 2 个对象。");
            }

            // The bounding box is captured before anything moves and is later used for clamping
            // the placed shapes.
            ShapeFieldDomainApplyHelper.TryGetAabb(templates, out var minX, out var minY, out var minZ, out var maxX, out var maxY, out var maxZ);
            var frame = SphereDistributionFrameResolver.Resolve(templates, options.RadiusPt);

            var stackLeft = 0f;
            var stackTop = 0f;
            var stackWidth = 0f;
            var stackHeight = 0f;
            var stackBottomZ = 0f;
            // The primary template's box and bottom depth become the stack bounds that every 3-D
            // placement is restored to. Without a primary template they stay zero.
            if (frame.PrimaryTemplate != null)
            {
                stackLeft = frame.PrimaryTemplate.Left;
                stackTop = frame.PrimaryTemplate.Top;
                stackWidth = frame.PrimaryTemplate.Width;
                stackHeight = frame.PrimaryTemplate.Height;
                stackBottomZ = Shape3DArrayPlacement.ReadEffectiveBottomZ(frame.PrimaryTemplate);
            }

            float centerX;
            float centerY;
            List<MeshVector3> samples;
            // The frame's own center and samples are used when it uses bottom height as radius.
            // Otherwise the center is the mean of the templates' box centers.
            if (frame.UsesBottomHeightRadius)
            {
                centerX = frame.CenterX;
                centerY = frame.CenterY;
                samples = SphereDistributionFrameResolver.BuildPlacementSamples(frame, options.Count, options.RadiusPt);
            }
            else
            {
                ComputeSelectionCenter(templates, out centerX, out centerY);
                // The sampling radius has a 5 pt floor, so RadiusPt 0 samples a 5 pt sphere.
                samples = MeshDistributionSampler.SampleSurfaceFibonacci(Math.Max(5f, options.RadiusPt), options.Count);
            }

            // A hub overrides both center and samples: its pose is reset, its box center becomes
            // the center, and its radius drives the sampling.
            if (hub != null)
            {
                SpikeNormalOrientDebugService.ResetHubPoseForBinding(hub);
                SpikeNormalOrientDebugService.GetSelectionBoxCenter(hub, out centerX, out centerY);
                samples = MeshDistributionSampler.SampleSurfaceFibonacci(SpikeNormalOrientDebugService.ReadHubRadiusPt(hub), options.Count);
                if (frame.PrimaryTemplate != null)
                {
                    stackWidth = frame.PrimaryTemplate.Width;
                    stackHeight = frame.PrimaryTemplate.Height;
                    // The stack box is re-centered on the hub. Width 40 and height 20 with hub
                    // center (300,200) give left 280 and top 190.
                    stackLeft = centerX - stackWidth * 0.5f;
                    stackTop = centerY - stackHeight * 0.5f;
                }
            }

            if (templates.Count == 0)
            {
                throw new InvalidOperationException("请先选中模板对象。");
            }

            // With no samples, nothing on the slide has been changed yet and no undo entry is
            // started.
            if (samples.Count == 0)
            {
                return 0;
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var placed = new List<Shape>();
            Shape orientationCopy = null;
            // A duplicate of the primary template supplies orientation and, where its duplication
            // succeeds, the stack box. It is deleted in the finally block.
            if (frame.UsesBottomHeightRadius && options.AutoRotate && frame.PrimaryTemplate != null)
            {
                orientationCopy = Shape3DArrayPlacement.DuplicateShapeInPlace(frame.PrimaryTemplate);
                if (orientationCopy != null)
                {
                    if (hub == null)
                    {
                        stackLeft = orientationCopy.Left;
                        stackTop = orientationCopy.Top;
                        stackWidth = orientationCopy.Width;
                        stackHeight = orientationCopy.Height;
                    }
                    else
                    {
                        stackWidth = orientationCopy.Width;
                        stackHeight = orientationCopy.Height;
                        stackLeft = centerX - stackWidth * 0.5f;
                        stackTop = centerY - stackHeight * 0.5f;
                    }
                }
            }

            // The frame's detected axis applies only on the 3-D frame path; otherwise the user's
            // axis option is used.
            var radialAxis = frame.UsesBottomHeightRadius ? frame.DetectedRadialAxis : options.Axis;
            var orientationReference = orientationCopy ?? frame.PrimaryTemplate;

            SphereDistributionOrientationContext orientationContext = null;
            // The context carries the bottom depth, an optional baseline matrix read from the
            // duplicate, and the seed direction. A seed of length 0.0001 or less leaves the
            // context's seed fields untouched.
            if (frame.UsesBottomHeightRadius && options.AutoRotate)
            {
                orientationContext = new SphereDistributionOrientationContext { TemplateBottomZ = stackBottomZ };
                if (orientationCopy != null && Shape3DLocalRotationHelper.TryReadOrientationMatrix(orientationCopy, out Shape3DLocalAxisMath.Matrix3 baseline))
                {
                    orientationContext.HasBaseline = true;
                    orientationContext.BaselineOrientation = baseline;
                }

                if (frame.HasSeedDirection)
                {
                    var seedLength = (float)Math.Sqrt(frame.SeedDx * frame.SeedDx + frame.SeedDy * frame.SeedDy + frame.SeedDz * frame.SeedDz);
                    if (seedLength > 0.0001f)
                    {
                        orientationContext.SeedNx = frame.SeedDx / seedLength;
                        orientationContext.SeedNy = frame.SeedDy / seedLength;
                        orientationContext.SeedNz = frame.SeedDz / seedLength;
                    }
                }
            }

            // Hub binding outside the 3-D frame path gets a context with a +Z seed, so tag writing
            // and rotation still have a seed.
            if (hub != null && orientationContext == null)
            {
                orientationContext = new SphereDistributionOrientationContext
                {
                    TemplateBottomZ = stackBottomZ,
                    SeedNx = 0f,
                    SeedNy = 0f,
                    SeedNz = 1f
                };
            }

            try
            {
                // Each template is placed at the first sample, then duplicated for the remaining
                // samples. With 2 templates and Count 5 this yields up to 10 shapes. The indexing
                // relies on samples holding at least Count points.
                if (options.Mode == SphereDistributionMode.Copy)
                {
                    foreach (var template in templates)
                    {
                        if (options.AutoRotate && !frame.UsesBottomHeightRadius)
                        {
                            SphereDistributionPlacement.PrepareTemplateForDistribution(template);
                        }

                        PlaceOne(template, orientationReference, centerX, centerY, samples[0], options, radialAxis, orientationContext, frame.UsesBottomHeightRadius, stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ, hub);
                        placed.Add(template);

                        for (var i = 1; i < options.Count; i++)
                        {
                            // Lets the message loop run between placements so the application
                            // stays responsive during long runs.
                            System.Windows.Forms.Application.DoEvents();
                            // Duplicates of the primary template are made from the orientation
                            // duplicate when it exists, so they start from its 3-D state.
                            var copy = Shape3DArrayPlacement.DuplicateShapeInPlace((ReferenceEquals(template, frame.PrimaryTemplate) ? orientationCopy : null) ?? template);
                            if (copy != null)
                            {
                                PlaceOne(copy, orientationReference, centerX, centerY, samples[i], options, radialAxis, orientationContext, frame.UsesBottomHeightRadius, stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ, hub);
                                placed.Add(copy);
                            }
                        }
                    }
                }
                else
                {
                    // Only as many templates as both Count and the samples allow are moved. With 3
                    // templates, Count 10 and 10 samples, 3 are placed.
                    var limit = Math.Min(templates.Count, Math.Min(options.Count, samples.Count));
                    for (var i = 0; i < limit; i++)
                    {
                        System.Windows.Forms.Application.DoEvents();
                        var template = templates[i];
                        if (options.AutoRotate && !frame.UsesBottomHeightRadius)
                        {
                            SphereDistributionPlacement.PrepareTemplateForDistribution(template);
                        }

                        PlaceOne(template, orientationReference, centerX, centerY, samples[i], options, radialAxis, orientationContext, frame.UsesBottomHeightRadius, stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ, hub);
                        placed.Add(template);
                    }
                }

                ShapeFieldDomainApplyHelper.ApplyClampAndGuides(app, options.Field, placed, minX, minY, minZ, maxX, maxY, maxZ, 0);

                // Grouping needs at least two placed shapes. On the 3-D frame path the new group
                // is prepared for 3-D and restored to the stack box and bottom depth.
                if (options.GroupAfter && placed.Count > 1)
                {
                    var group = Shape3DArrayPlacement.TryGroupShapesReturningGroup((Slide)app.ActiveWindow.View.Slide, placed);
                    if (group != null && frame.UsesBottomHeightRadius)
                    {
                        Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(group);
                        SphereDistributionPlacement.RestoreStackBounds(group, stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ);
                    }
                }
                else if (hub != null && placed.Count > 0)
                {
                    // Each spike is relocked to the hub. Then the layering direction is chosen
                    // from whether the template appears to sit below the hub.
                    var slide = (Slide)app.ActiveWindow.View.Slide;
                    foreach (var spike in placed)
                    {
                        SpikeMeshOrbitSync.TryRelockSpike(spike, slide, hub, false);
                    }

                    var templateBelowHub = false;
                    if (frame.PrimaryTemplate != null)
                    {
                        templateBelowHub = SpikeMeshOrbitSync.LooksLikeTemplateBelowHub(frame.PrimaryTemplate, hub);
                    }

                    SpikeMeshOrbitSync.SetHubLayerInvert(hub, templateBelowHub);
                    if (templateBelowHub)
                    {
                        var stack = new List<Shape>(placed.Count + 1) { hub };
                        stack.AddRange(placed);
                        LayerReorderBodyCenterHelper.ReorderStackByBodyCenterHeight(stack, null, true);
                    }
                    else
                    {
                        // Failures of the hub z-order call are ignored, leaving the placement in
                        // place.
                        try
                        {
                            object hubObject = hub;
                            ((dynamic)hubObject).ZOrder(1);
                        }
                        catch
                        {
                        }
                    }
                }
                else if (placed.Count > 0)
                {
                    // Without binding, a hub found among the selection still drives the layer
                    // reordering of the placed shapes.
                    var referenceHub = SphereDistributionTemplateFilter.TryPickHub(selected, templates);
                    if (referenceHub != null)
                    {
                        var templateBelowHub = frame.PrimaryTemplate != null && SpikeMeshOrbitSync.LooksLikeTemplateBelowHub(frame.PrimaryTemplate, referenceHub);
                        var stack = new List<Shape>(placed.Count + 1) { referenceHub };
                        stack.AddRange(placed);
                        LayerReorderBodyCenterHelper.ReorderStackByBodyCenterHeight(stack, null, templateBelowHub);
                    }
                }
            }
            finally
            {
                // The orientation duplicate is removed even when placement throws, so it never
                // stays on the slide.
                if (orientationCopy != null)
                {
                    ShapeThreeDFormatHelper.TryDeleteShape(orientationCopy);
                }
            }

            // The count includes the original templates that were moved, not only new copies.
            return placed.Count;
        }

        private static void PlaceOne(
            Shape shape,
            Shape orientationReference,
            float cx,
            float cy,
            MeshVector3 sample,
            SphereDistributionOptions options,
            SphereDistributionAxis radialAxis,
            SphereDistributionOrientationContext orientationContext,
            bool usesThreeD,
            float stackLeft,
            float stackTop,
            float stackWidth,
            float stackHeight,
            float stackBottomZ,
            Shape hub)
        {
            // On the 3-D or hub path every shape is restored to the same stack box afterwards, so
            // the shapes share one box and differ by 3-D rotation and depth.
            if (usesThreeD || hub != null)
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                SphereDistributionPlacement.PlaceOnThreeDSamplePoint(shape, orientationReference, cx, cy, sample, options, radialAxis, orientationContext);
                SphereDistributionPlacement.RestoreStackBounds(shape, stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ);
            }
            else
            {
                // The flat path passes no unit size and forces no scene, so the scene is ensured
                // only through auto-rotate.
                SphereDistributionPlacement.PlaceOnSamplePoint(shape, cx, cy, sample, options, 0f, null, false);
            }

            // Hub-bound shapes get binding tags instead of a layer depth normal.
            if (hub != null)
            {
                TryWriteHubBindingTags(shape, hub, sample, orientationContext, stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ);
                return;
            }

            WriteLayerDepthFromSample(shape, sample);
        }

        private static void WriteLayerDepthFromSample(Shape shape, MeshVector3 sample)
        {
            if (shape == null)
            {
                return;
            }

            // The stored normal is the sample's direction, so (0,3,4) writes (0,0.6,0.8).
            // Near-zero samples write +Z.
            var len = sample.Length();
            if (len < 1e-5f)
            {
                SpikeMeshOrbitSync.WriteLayerDepthNormal(shape, 0f, 0f, 1f);
                return;
            }

            SpikeMeshOrbitSync.WriteLayerDepthNormal(shape, sample.X / len, sample.Y / len, sample.Z / len);
        }

        private static void TryWriteHubBindingTags(
            Shape spike,
            Shape hub,
            MeshVector3 sample,
            SphereDistributionOrientationContext orientationContext,
            float stackLeft,
            float stackTop,
            float stackWidth,
            float stackHeight,
            float stackBottomZ)
        {
            // Both the sample normal and the seed are normalized with a +Z fallback, matching the
            // placement routines' conventions.
            var len = sample.Length();
            float nx;
            float ny;
            float nz;
            if (len < 1e-5f)
            {
                nx = 0f;
                ny = 0f;
                nz = 1f;
            }
            else
            {
                nx = sample.X / len;
                ny = sample.Y / len;
                nz = sample.Z / len;
            }

            var seedNx = 0f;
            var seedNy = 0f;
            var seedNz = 1f;
            if (orientationContext != null)
            {
                var sl = (float)Math.Sqrt(orientationContext.SeedNx * orientationContext.SeedNx + orientationContext.SeedNy * orientationContext.SeedNy + orientationContext.SeedNz * orientationContext.SeedNz);
                if (sl > 0.0001f)
                {
                    seedNx = orientationContext.SeedNx / sl;
                    seedNy = orientationContext.SeedNy / sl;
                    seedNz = orientationContext.SeedNz / sl;
                }
            }

            SpikeMeshOrbitSync.WriteStackSpikeTags(spike, hub, nx, ny, nz, seedNx, seedNy, seedNz, stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ);
        }

        private static SphereDistributionOptions Normalize(SphereDistributionOptions options)
        {
            // A null argument falls back to stored options. The object passed in is modified:
            // Count 1 becomes 2, Count 500 becomes 200, and a negative radius becomes 0.
            options = options ?? SphereDistributionOptions.FromStored(Shape3DArrayOptionsStore.LoadOrDefault());
            options.Count = Math.Max(2, Math.Min(200, options.Count));
            options.RadiusPt = Math.Max(0f, options.RadiusPt);
            return options;
        }

        /// <summary>
        /// Averages the box centers of the shapes. Centers (100,50) and (200,150) give (150,100).
        /// The caller passes only a non-empty list, which keeps the division defined.
        /// </summary>
        private static void ComputeSelectionCenter(IList<Shape> shapes, out float cx, out float cy)
        {
            cx = 0f;
            cy = 0f;
            foreach (var shape in shapes)
            {
                cx += shape.Left + shape.Width * 0.5f;
                cy += shape.Top + shape.Height * 0.5f;
            }

            cx /= shapes.Count;
            cy /= shapes.Count;
        }

        private static Slide RequireSlide(Application app)
        {
            // A missing application, window, view or slide all produce the same exception.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            return (Slide)app.ActiveWindow.View.Slide;
        }
    }
}
