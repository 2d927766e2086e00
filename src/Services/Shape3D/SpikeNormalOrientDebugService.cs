/*
 * Places copies of a template shape evenly around a sphere shape on the active PowerPoint slide.
 * Run checks the slide, hub and template, then samples Fibonacci directions on a sphere of the
 * hub's radius. The template and each duplicate are turned so their +Z seed axis points along one
 * sample direction, and all of them share one box centered on the hub. A hidden first duplicate,
 * made before the template is rotated, is the source that later clones are copied from and synced
 * against, and it is deleted at the end. Each spike is then relocked to the hub, and layering is
 * set by whether the template sat below the hub.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D.Mesh;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 调试用：选区内已有球体 + 树突模板，沿 Fibonacci 均匀采样方向
    /// 用 Shape3DLocalRotationHelper 将外向轴对准采样方向，位置贴球面/表面。
    /// </summary>
    internal static class SpikeNormalOrientDebugService
    {
        internal sealed class Options
        {
            /// <summary>
            /// If no shape with this id is found, Run falls back to the primary template in the
            /// current mesh template selection.
            /// </summary>
            internal int TemplateShapeId { get; set; }
            internal int HubShapeId { get; set; }
            /// <summary>
            /// Zero or less skips the check that the active slide matches.
            /// </summary>
            internal int SlideId { get; set; }
            /// <summary>
            /// Run clamps this to 2..80, so 1 becomes 2 and 100 becomes 80.
            /// </summary>
            internal int Count { get; set; } = 12;
            internal bool OutwardNormal { get; set; } = true;
            internal bool ForceSeedPlusZ { get; set; } = true;
        }

        /// <summary>
        /// Returns the number of spikes placed, counting the template itself. Throws
        /// InvalidOperationException when the slide, hub or template is missing, or when the hub
        /// and template are the same shape.
        /// </summary>
        internal static int Run(Application app, Options options)
        {
            options = options ?? new Options();
            Slide slide = RequireSlide(app);
            if (options.SlideId > 0 && slide.SlideID != options.SlideId)
                throw new InvalidOperationException("模板与当前幻灯片不一致，请重新读取。");

            if (options.HubShapeId <= 0)
                throw new InvalidOperationException("请先读取要绑定的球体。");
            Shape template = ShapePictureHelper.FindShapeById(slide, options.TemplateShapeId);
            if (template == null)
                template = SphereDistributionTemplateFilter.PickPrimaryTemplate(
                    Shape3DMeshDistributionService.NormalizeMeshTemplateSelection(app));
            if (template == null)
                throw new InvalidOperationException("请先读取要复制的树突模板。");
            Shape hub = ShapePictureHelper.FindShapeById(slide, options.HubShapeId);
            if (hub == null)
                throw new InvalidOperationException("找不到选定的球体，请重新读取。");
            if (hub.Id == template.Id)
                throw new InvalidOperationException("模板与球体不能是同一对象。");

            int count = Math.Max(2, Math.Min(80, options.Count));
            // Every spike's rotation is computed from this fixed +Z seed to its own normal.
            float seedNx = 0f;
            float seedNy = 0f;
            float seedNz = 1f;

            float centerX, centerY;
            GetSelectionBoxCenter(hub, out centerX, out centerY);
            float hubRadius = ReadHubRadiusPt(hub);
            float stackW = template.Width;
            float stackH = template.Height;
            // The stack box is centered on the hub's box center. For a hub centered at (300,200)
            // and a 40x100 template, it gives left 280 and top 150.
            float stackLeft = centerX - stackW * 0.5f;
            float stackTop = centerY - stackH * 0.5f;
            float stackBottomZ = Shape3DArrayPlacement.ReadEffectiveBottomZ(template);

            List<MeshVector3> sphereSamples = MeshDistributionSampler.SampleSurfaceFibonacci(hubRadius, count);
            if (sphereSamples == null || sphereSamples.Count == 0)
                throw new InvalidOperationException("未能生成 Fibonacci 采样方向。");

            // Groups the whole placement under one undo entry.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            // Zeroes the hub's 3-D and 2-D rotation. The center and radius above were read before
            // this.
            ResetHubPoseForBinding(hub);
            Shape3DSelectionHelper.EnsureThreeDVisible(hub);
            // The duplicate is taken before the template is rotated, so later clones start from an
            // unrotated copy.
            Shape first = Shape3DArrayPlacement.DuplicateShapeInPlace(template);
            Shape orientSource = first ?? template;
            if (first != null)
            {
                try { ((dynamic)first).Visible = 0; } catch { }
                PrepareGroup(orientSource);
            }

            PrepareGroup(template);
            List<Shape> created = new List<Shape>();
            // The template itself takes the first direction and is counted among the created
            // spikes.
            PlaceStackedSpike(template, orientSource, hub, sphereSamples[0], options.OutwardNormal, seedNx, seedNy, seedNz,
                stackLeft, stackTop, stackW, stackH, stackBottomZ);
            created.Add(template);
            for (int i = 1; i < sphereSamples.Count; i++)
            {
                // Pumps Windows messages between the slow duplicate-and-rotate steps.
                System.Windows.Forms.Application.DoEvents();
                Shape clone = Shape3DArrayPlacement.DuplicateShapeInPlace(orientSource);
                // A failed duplicate is skipped, so the count returned can be below the sample
                // count.
                if (clone == null)
                    continue;
                try { ((dynamic)clone).Visible = -1; } catch { }
                PrepareGroup(clone);
                PlaceStackedSpike(clone, orientSource, hub, sphereSamples[i], options.OutwardNormal, seedNx, seedNy, seedNz,
                    stackLeft, stackTop, stackW, stackH, stackBottomZ);
                created.Add(clone);
            }

            // Removes the hidden orientation source once every clone has been made from it.
            if (first != null && first != template)
            {
                try { first.Delete(); } catch { }
            }

            for (int ci = 0; ci < created.Count; ci++)
                SpikeMeshOrbitSync.TryRelockSpike(created[ci], slide, hub, false);

            bool bottomAttach = SpikeMeshOrbitSync.LooksLikeTemplateBelowHub(template, hub);
            // When the template sits below the hub, the hub and spikes are restacked by inverted
            // body-center height. Otherwise ZOrder(1) (msoSendToBack) puts the hub behind the
            // spikes.
            SpikeMeshOrbitSync.SetHubLayerInvert(hub, bottomAttach);
            if (bottomAttach)
            {
                List<Shape> stack = new List<Shape>(created.Count + 1) { hub };
                stack.AddRange(created);
                LayerReorderBodyCenterHelper.ReorderStackByBodyCenterHeight(stack, null, invertHeight: true);
            }
            else
                try { ((dynamic)hub).ZOrder(1); } catch { }

            return created.Count;
        }

        /// <summary>
        /// 堆叠起算 Left/Top/尺寸固定为以球体中心对齐的模板包围盒。
        /// </summary>
        private static void PlaceStackedSpike(Shape spike, Shape orientSource, Shape hub, MeshVector3 sample, bool outward,
            float seedNx, float seedNy, float seedNz, float stackLeft, float stackTop, float stackWidth, float stackHeight,
            float stackBottomZ)
        {
            float nx, ny, nz;
            ResolveUnitNormal(sample, outward, out nx, out ny, out nz);
            // When a hidden source exists, the template is also synced from it. Without one, only
            // clones are synced from the template.
            if (orientSource != null && orientSource != spike)
                ShapeThreeDFormatHelper.TrySyncOneClickRodThreeDFromTemplate(orientSource, spike);
            Shape3DLocalRotationHelper.TryApplyFormatPaneThreeDRotationFromDirectionInPlace(
                spike, seedNx, seedNy, seedNz, nx, ny, nz, stackBottomZ);
            // Reapplies the shared box after rotation, so every spike keeps the same Left/Top/size
            // anchor.
            SphereDistributionPlacement.RestoreStackBounds(spike, stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ);
            // Stores the normal, seed and box on the spike so it can later be relocked to the hub.
            SpikeMeshOrbitSync.WriteStackSpikeTags(spike, hub, nx, ny, nz, seedNx, seedNy, seedNz,
                stackLeft, stackTop, stackWidth, stackHeight, stackBottomZ);
        }

        /// <summary>
        /// Takes the larger of the bevel radius and half the larger side, with a floor of 0.5 pt.
        /// For a 100x80 hub with bevel 30 it returns 50; for a null hub it returns 0.5.
        /// </summary>
        internal static float ReadHubRadiusPt(Shape hub)
        {
            if (hub == null)
                return 0.5f;
            float bevelRadius = Shape3DArrayPlacement.TryReadSphereBevelRadius(hub);
            float shapeRadius = Math.Max(hub.Width, hub.Height) * 0.5f;
            return Math.Max(0.5f, Math.Max(bevelRadius, shapeRadius));
        }

        internal static void ResetHubPoseForBinding(Shape hub)
        {
            if (hub == null)
                return;
            Shape3DSelectionHelper.EnsureThreeDVisible(hub);
            Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(hub, 0f, 0f, 0f);
            try { hub.Rotation = 0f; } catch { }
        }

        internal static void GetSelectionBoxCenter(Shape shape, out float centerX, out float centerY)
        {
            // Null input leaves the center at (0,0).
            centerX = 0f;
            centerY = 0f;
            if (shape == null)
                return;
            centerX = shape.Left + shape.Width * 0.5f;
            centerY = shape.Top + shape.Height * 0.5f;
        }

        private static void PrepareGroup(Shape shape)
        {
            if (shape == null)
                return;
            Shape3DSelectionHelper.EnsureThreeDVisible(shape);
            // Only groups and ball-stick assemblies are prepared and have their leaf 3-D rotations
            // reset; other shapes are only made 3-D visible.
            if (Shape3DSelectionHelper.TryIsGroupShape(shape) || ShapeThreeDFormatHelper.TryIsBallStickAssembly(shape))
            {
                Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(shape);
                Shape3DGroupRotationHelper.TryResetLeafThreeDRotations(shape);
            }
        }

        private static void ResolveUnitNormal(MeshVector3 sample, bool outward, out float nx, out float ny, out float nz)
        {
            // Normalizes the sample: (0,3,4) gives (0,0.6,0.8), or (0,-0.6,-0.8) when outward is
            // false. A near-zero sample falls back to +Z before any flip.
            float len = sample.Length();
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

            if (!outward)
            {
                nx = -nx;
                ny = -ny;
                nz = -nz;
            }
        }

        private static Slide RequireSlide(Application app)
        {
            // Throws when PowerPoint has no active window showing a slide.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                throw new InvalidOperationException("请先打开幻灯片。");
            return (Slide)app.ActiveWindow.View.Slide;
        }
    }
}
