/*
 * Renders the 3D shapes on the current PowerPoint slide, or only the selected ones, into a single
 * still bitmap and inserts it into the slide. RunWithDialog opens a form whose preview callback
 * collects shapes and renders a cheaper single frame. On OK it hands the confirmed options to
 * RenderAndInsert, which collects the shapes again, calls RenderFrame and inserts the result.
 * RenderFrame picks an engine: a WPF raster path (centered Model3DGroup rendered through
 * Viewport3DHelper) or a path tracer. Both renderers share BuildCamera for view placement, compose
 * multi-view layouts into a grid and finish with one post-processing pass. Three smoke-test
 * methods render fixed sample spheres through the same material, light and tracer code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;

namespace EVNERIA.Services.Shape3D.Offline
{
    /// <summary>
    /// 离线渲染（单帧）：把当前页（或选中的）三维对象渲染成高质量静态图插入幻灯片。
    ///
    /// 输出特征：
    /// - 两种引擎：近似实体图（HelixToolkit 的 $Viewport3DHelper.RenderBitmap$）与路径追踪；
    /// - 材质通过 $OfflineMaterialFactory$ 调；
    /// - 画质决定像素基准与超采样；
    /// - 三种版式：单图 / 四视图 / 三视图条；
    /// - 出图后经 $OfflineRenderPostProcess$ 做后处理。
    /// </summary>
    internal static class OfflineRenderService
    {
        public static void RunWithDialog(Application app)
        {
            // A null application is rejected before any dialog is built.
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            // These defaults only seed the form; they are replaced by the form's confirmed options
            // when the user accepts.
            var options = new OfflineRenderOptions();
            // The lambda is the preview callback: it takes the form's current options and returns
            // a bitmap. It re-collects shapes on every call, so the preview follows the live
            // selection or slide.
            using (var form = new OfflineRenderForm(options, previewOptions =>
            {
                // 预览闭包跑在 UI 线程；渲染前先确保 WPF 应用实例已建。
                WpfApplicationHost.Ensure();

                var shapes = CollectShapes(app, previewOptions);
                if (shapes.Count == 0)
                {
                    throw new InvalidOperationException(
                        previewOptions.SelectionOnly
                            ? "请先选中带三维效果的对象（球/圆棍/挤出体）。"
                            : "当前页没有可渲染的三维对象。");
                }

                // Work on a clone so the preview downgrades below never leak back into the options
                // the form is editing.
                OfflineRenderOptions previewCopy = previewOptions.Clone();

                // 预览只渲染单张：不走四视图 / 三视图条，并降低画质，
                // 否则预览会被拉成 4 倍或 3 倍渲染时间。
                previewCopy.Layout = OfflineRenderLayout.Single;
                // Path tracing is always forced to Draft. For the raster engine only Fine is
                // lowered to Standard; other qualities pass through unchanged.
                if (previewCopy.Engine == OfflineRenderEngine.PathTrace)
                {
                    previewCopy.Quality = OfflineRenderQuality.Draft;
                }
                else if (previewCopy.Quality == OfflineRenderQuality.Fine)
                {
                    previewCopy.Quality = OfflineRenderQuality.Standard;
                }

                // Counts are discarded here, and RenderFrame may return null when no shape could
                // be built, so the preview can receive null.
                return RenderFrame(shapes, previewCopy, out _, out _);
            }))
            {
                // A cancelled dialog, or an OK without confirmed options, ends the command without
                // rendering anything.
                var confirm = OfficeModalHelper.ShowDialog(form, null);
                if (confirm != System.Windows.Forms.DialogResult.OK || form.ConfirmedOptions == null)
                {
                    return;
                }

                options = form.ConfirmedOptions;
            }

            // Ensured again because the final render runs outside the preview callback, which may
            // never have been invoked.
            WpfApplicationHost.Ensure();
            // RenderAndInsert throws when nothing is renderable; that exception leaves this method
            // before the summary box is shown.
            var result = RenderAndInsert(app, options);

            // PixelSize in the summary is the resolved per-view base size, not the size of a
            // composed grid.
            System.Windows.Forms.MessageBox.Show(
                "离线渲染完成。\n" +
                "引擎 " + options.Engine +
                " · 纳入 " + result.IncludedCount + " 个对象，跳过 " + result.SkippedCount + " 个。\n" +
                "版式 " + result.Layout + " · " + result.PixelSize + " px 基准。",
                "FireLorvara",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }

        public static OfflineRenderResult RenderAndInsert(Application app, OfflineRenderOptions options)
        {
            // Cloning first keeps the caller's object untouched by Normalize; a null argument
            // falls back to default options.
            options = (options ?? new OfflineRenderOptions()).Clone();
            options.Normalize();

            // Shapes are gathered independently of any preview, using the confirmed SelectionOnly
            // flag.
            var shapes = CollectShapes(app, options);
            if (shapes.Count == 0)
            {
                throw new InvalidOperationException(
                    options.SelectionOnly
                        ? "请先选中带三维效果的对象（球/圆棍/挤出体）。"
                        : "当前页没有可渲染的三维对象。");
            }

            int included;
            int skipped;
            BitmapSource image = RenderFrame(shapes, options, out included, out skipped);
            // A null image or zero included shapes aborts before insertion, reporting how many
            // shapes were skipped.
            if (image == null || included <= 0)
            {
                throw new InvalidOperationException(
                    "未能近似任何对象。当前支持：一键三维球、圆棍/胶囊、带深度的挤出体。" +
                    "跳过 " + skipped + " 个。");
            }

            // 四视图 / 三视图条输出变宽，按当前版式略增插入宽度便于一览。
            float insertWidth = options.InsertWidthCm;
            if (options.Layout != OfflineRenderLayout.Single)
            {
                // Multi-view output is widened by 25% but capped at 28 cm: 20 cm becomes 25 cm,
                // while 24 cm would be 30 cm and is held at 28.
                insertWidth = Math.Min(28f, insertWidth * 1.25f);
            }
            CifRenderService.InsertRenderedImage(app, image, insertWidth);

            // The reported base size follows the engine. For path tracing it is the resolved value
            // before the 420 px per-view limit that RenderFramePathTrace applies to multi-view
            // layouts.
            int basePx = options.Engine == OfflineRenderEngine.PathTrace
                ? options.ResolvePathTracePixelSize()
                : options.ResolvePixelSize();

            return new OfflineRenderResult
            {
                IncludedCount = included,
                SkippedCount = skipped,
                PixelSize = basePx,
                Layout = options.Layout
            };
        }

        /// <summary>
        /// 自检用：渲染一个离线球体样本（塑料材质红球），返回位图。
        /// </summary>
        public static BitmapSource RenderSmokeSphere(int size = 512)
        {
            // Requests below 128 px are raised to 128.
            size = Math.Max(128, size);

            var meshBuilder = new MeshBuilder(true, false, false);
            // Unit-radius sphere at the origin, with 40 and 28 as the two subdivision counts
            // passed to AddSphere.
            meshBuilder.AddSphere(new Point3D(0, 0, 0), 1.0, 40, 28);
            MeshGeometry3D mesh = meshBuilder.ToMesh(true);
            // A frozen mesh is immutable in WPF and can be shared without change notifications.
            mesh.Freeze();

            // These options only feed the material factory; the post-process call below builds its
            // own option set.
            var regularOptions = new OfflineRenderOptions
            {
                Material = OfflineRenderMaterial.Plastic,
                Lighting = OfflineRenderLighting.Studio,
                Gloss = 0.7f
            };

            // Create returns the WPF material plus a look descriptor; only its TwoSided flag is
            // consumed here, passed on to ApplyToGeometry.
            System.Windows.Media.Media3D.Material renderMaterial = OfflineMaterialFactory.Create(
                System.Windows.Media.Color.FromRgb(192, 58, 43),
                OfflineRenderMaterial.Plastic,
                OfflineRenderLighting.Studio,
                regularOptions,
                out OfflineMaterialFactory.MaterialLook look);

            var geometryModel = new GeometryModel3D { Geometry = mesh };
            OfflineMaterialFactory.ApplyToGeometry(geometryModel, renderMaterial, look.TwoSided);

            // 直接走主渲染栈的灯光（OfflineSceneBuilder.CreateLights）。
            Model3DGroup lightGroup = OfflineSceneBuilder.CreateLights(OfflineRenderLighting.Studio);

            // 默认等距摄像机（无 Yaw/Pitch 调整）。
            ProjectionCamera camera = BuildCamera(OfflineRenderCamera.Iso, 2.0, 0f, 0f, 1.1f);

            // Lights and model are added as two sibling visuals, the same arrangement
            // RenderSceneOnce uses.
            var viewport = new Viewport3D
            {
                Camera = camera,
                Children =
                {
                    new ModelVisual3D { Content = lightGroup },
                    new ModelVisual3D { Content = geometryModel }
                }
            };

            // The final argument 2 is the supersample factor, the same parameter RenderSceneOnce
            // passes as supersample.
            var raw = Viewport3DHelper.RenderBitmap(
                viewport, size, size, System.Windows.Media.Brushes.White, 2);

            // The null-conditional call lets a null bitmap flow into post-processing rather than
            // fail here.
            raw?.Freeze();
            // Fixed exposure 1.05, vignette 0.12 and contrast 0.08 are applied, independent of the
            // material options above.
            return OfflineRenderPostProcess.Apply(
                raw,
                new OfflineRenderOptions { Exposure = 1.05f, Vignette = 0.12f, Contrast = 0.08f });
        }
        /// <summary>
        /// 自检用：渲染一个材质行样例（同色球 9 种材质 × 主题光一行排），确保材质工厂端到端可用。
        /// </summary>
        public static BitmapSource RenderMaterialStrip(System.Windows.Media.Color baseColor, OfflineRenderLighting lighting = OfflineRenderLighting.Studio, int cellSize = 360)
        {
            // Cells smaller than 160 px are raised to 160.
            cellSize = Math.Max(160, cellSize);
            // Nine materials, each rendered on an identically lit sphere of the same base color.
            OfflineRenderMaterial[] kinds = {
                OfflineRenderMaterial.Matte,
                OfflineRenderMaterial.WarmMatte,
                OfflineRenderMaterial.Plastic,
                OfflineRenderMaterial.SoftEdge,
                OfflineRenderMaterial.SoftMetal,
                OfflineRenderMaterial.Metal,
                OfflineRenderMaterial.DarkEdge,
                OfflineRenderMaterial.Powder,
                OfflineRenderMaterial.Clear
            };

            var cells = new BitmapSource[kinds.Length];
            // One shared option set for every cell, so cells differ only in material kind.
            var options = new OfflineRenderOptions
            {
                Lighting = lighting,
                Gloss = 0.65f,
                Metalness = 0.9f,
                Quality = OfflineRenderQuality.Standard
            };

            for (int i = 0; i < kinds.Length; i++)
            {
                cells[i] = RenderSingleMaterialSphere(baseColor, kinds[i], lighting, options, cellSize);
            }

            // Passing kinds.Length as the column count lays all nine cells out in a single row.
            return OfflineRenderPostProcess.ComposeGrid(cells, kinds.Length, System.Windows.Media.Brushes.White);
        }

        private static BitmapSource RenderSingleMaterialSphere(System.Windows.Media.Color baseColor, OfflineRenderMaterial kind, OfflineRenderLighting lighting, OfflineRenderOptions options, int size)
        {
            var meshBuilder = new MeshBuilder(true, false, false);
            // A finer 48 × 32 sphere than the smoke sphere, since each cell is shown at its own
            // size.
            meshBuilder.AddSphere(new Point3D(0, 0, 0), 1.0, 48, 32);
            MeshGeometry3D mesh = meshBuilder.ToMesh(true);
            mesh.Freeze();

            System.Windows.Media.Media3D.Material wpfMaterial = OfflineMaterialFactory.Create(baseColor, kind, lighting, options, out OfflineMaterialFactory.MaterialLook look);
            var geo = new GeometryModel3D { Geometry = mesh };
            OfflineMaterialFactory.ApplyToGeometry(geo, wpfMaterial, look.TwoSided);

            var group = new Model3DGroup();
            group.Children.Add(geo);
            // The shadow box is a 2.1-unit cube centered on the origin, slightly larger than the
            // radius-1 sphere, with 2 shadow layers.
            OfflineSceneBuilder.AddGroundShadow(group, new Rect3D(-1.05, -1.05, -1.05, 2.1, 2.1, 2.1), 2);

            // maxDim 2.1 matches the shadow box; yaw 12°, pitch −6° and framing 1.05 turn the
            // default isometric view slightly.
            ProjectionCamera camera = BuildCamera(OfflineRenderCamera.Iso, 2.1, 12f, -6f, 1.05f);
            BitmapSource image = Viewport3DHelper.RenderBitmap(
                new Viewport3D
                {
                    Camera = camera,
                    Children =
                    {
                        new ModelVisual3D { Content = OfflineSceneBuilder.CreateLights(lighting) },
                        new ModelVisual3D { Content = group }
                    }
                },
                size, size, System.Windows.Media.Brushes.White, 2);

            // The frozen bitmap, or null, is returned without post-processing.
            image?.Freeze();
            return image;
        }

        /// <summary>
        /// 自检用：用路径追踪内核渲染一个 SSS 样本球并返回位图。
        /// </summary>
        public static BitmapSource RenderPathTraceSssSmoke(int size = 384, int spp = 24)
        {
            // A fixed-color subsurface-scattering test sphere built by the path-trace scene
            // builder.
            var scene = PathTrace.OfflinePathTraceSceneBuilder.BuildSssSmokeSphere(System.Windows.Media.Color.FromRgb(232, 138, 91));
            // A fixed seed 7 and depth 6 make repeated smoke runs use identical sampling
            // parameters.
            var tracer = new PathTrace.OfflinePathTracer(scene, spp: spp, maxDepth: 6, seed: 7);
            // Arguments follow the order used in RenderPathTraceOnce: camera position, target, up,
            // ortho width 3.2, perspective false, field of view 35° and exposure 1.1.
            return tracer.Render(size, size,
                new PathTrace.PtVec3(2.6, 2.1, 3.0),
                PathTrace.PtVec3.Zero,
                new PathTrace.PtVec3(0, 1, 0),
                3.2,
                false,
                35.0,
                1.1f);
        }

        public static BitmapSource RenderFrame(IReadOnlyList<Shape> shapes, OfflineRenderOptions options, out int included, out int skipped)
        {
            // Cloned and normalized again, so direct callers get the same guarantees as
            // RenderAndInsert.
            options = (options ?? new OfflineRenderOptions()).Clone();
            options.Normalize();

            // The path-trace branch builds its own scene type and never touches the WPF scene
            // graph.
            if (options.Engine == OfflineRenderEngine.PathTrace)
            {
                return RenderFramePathTrace(shapes, options, out included, out skipped);
            }

            Model3DGroup scene;
            Rect3D bounds;
            // On failure the out counts are already filled by the builder, so callers can still
            // report skipped shapes.
            if (!TryBuildCenteredScene(shapes, options, out scene, out bounds, out included, out skipped))
            {
                return null;
            }

            // maxDim is the largest box side, defaulting to 2.0 for an empty box and floored at
            // 0.2. A 1 × 3 × 0.5 box gives 3; a 0.1 cube gives 0.2.
            double maxDim = bounds.IsEmpty ? 2.0 : Math.Max(0.2, Math.Max(bounds.SizeX, Math.Max(bounds.SizeY, bounds.SizeZ)));
            SolidColorBrush background = options.WhiteBackground ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;

            int basePx = options.ResolvePixelSize();
            // Supersampling is clamped to the range 1–4 whatever the quality resolves to.
            int supersample = Math.Max(1, Math.Min(4, options.ResolveSupersample()));

            BitmapSource canvas;
            switch (options.Layout)
            {
                // Four fixed views are rendered with a column count of 2, giving a 2 × 2 grid;
                // options.Camera is ignored for this layout.
                case OfflineRenderLayout.QuadViews:
                {
                    var cams = new[] {
                        OfflineRenderCamera.Iso, OfflineRenderCamera.Front,
                        OfflineRenderCamera.Top, OfflineRenderCamera.Perspective };
                    var cells = new BitmapSource[cams.Length];
                    for (int i = 0; i < cams.Length; i++)
                    {
                        // Each cell reuses the same scene group in a fresh viewport, so all views
                        // show identical geometry and shadow.
                        cells[i] = RenderSceneOnce(scene, maxDim, cams[i], options, basePx, supersample, background);
                    }

                    canvas = OfflineRenderPostProcess.ComposeGrid(cells, 2, background);
                    break;
                }
                // Three views with a column count of 3 form one horizontal row.
                case OfflineRenderLayout.Strip3:
                {
                    var cams = new[] {
                        OfflineRenderCamera.Iso, OfflineRenderCamera.Front, OfflineRenderCamera.Left };
                    var cells = new BitmapSource[cams.Length];
                    for (int i = 0; i < cams.Length; i++)
                    {
                        cells[i] = RenderSceneOnce(scene, maxDim, cams[i], options, basePx, supersample, background);
                    }

                    canvas = OfflineRenderPostProcess.ComposeGrid(cells, 3, background);
                    break;
                }
                default:
                {
                    // Only the single layout honours the user's chosen camera.
                    canvas = RenderSceneOnce(scene, maxDim, options.Camera, options, basePx, supersample, background);
                    break;
                }
            }

            // Post-processing runs once on the composed canvas, not on each cell.
            return OfflineRenderPostProcess.Apply(canvas, options);
        }

        /// <summary>
        /// 路径追踪离线渲染入口：把对象集合构造成 PtScene，
        /// 调 <see cref="PathTrace.OfflinePathTracer"/> 出 BitmapSource。
        /// 非单图版式时单格尺寸不超过 420 px，spp 减半。
        /// </summary>
        private static BitmapSource RenderFramePathTrace(IReadOnlyList<Shape> shapes, OfflineRenderOptions options, out int included, out int skipped)
        {
            PathTrace.PtScene ptScene = PathTrace.OfflinePathTraceSceneBuilder.Build(shapes, options, out included, out skipped);
            // A scene with no included shapes or no primitives yields null, matching the raster
            // branch's failure result.
            if (included <= 0 || ptScene.Primitives.Count == 0)
            {
                return null;
            }

            int baseSize = options.ResolvePathTracePixelSize();
            if (options.Layout != OfflineRenderLayout.Single)
            {
                // Each view in a grid is capped at 420 px square; for example, a resolved 1000 px
                // becomes 420.
                baseSize = Math.Min(baseSize, 420);
            }

            int spp = options.ResolvePathTraceSpp();
            if (options.Layout != OfflineRenderLayout.Single)
            {
                // 四视图 / 三视图条 spp 减半以抑制总耗时
                spp = Math.Max(4, spp / 2);
            }

            // 包围盒对角线长度
            double maxDim;
            {
                // Unlike the raster branch, which uses the longest side, this uses the full
                // diagonal, floored at 0.5. A unit cube gives about 1.73.
                double dx = ptScene.BoundsMax.X - ptScene.BoundsMin.X;
                double dy = ptScene.BoundsMax.Y - ptScene.BoundsMin.Y;
                double dz = ptScene.BoundsMax.Z - ptScene.BoundsMin.Z;
                maxDim = Math.Max(0.5, Math.Sqrt(dx * dx + dy * dy + dz * dz));
            }

            BitmapSource canvas;
            switch (options.Layout)
            {
                case OfflineRenderLayout.QuadViews:
                {
                    var cams = new[] {
                        OfflineRenderCamera.Iso, OfflineRenderCamera.Front,
                        OfflineRenderCamera.Top, OfflineRenderCamera.Perspective };
                    var cells = new BitmapSource[cams.Length];
                    for (int i = 0; i < cams.Length; i++)
                    {
                        cells[i] = RenderPathTraceOnce(ptScene, maxDim, cams[i], options, baseSize, spp);
                    }

                    // The background brush here only fills the grid composition; the traced cells
                    // carry their own pixels.
                    canvas = OfflineRenderPostProcess.ComposeGrid(cells, 2, options.WhiteBackground ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent);
                    break;
                }
                case OfflineRenderLayout.Strip3:
                {
                    var cams = new[] {
                        OfflineRenderCamera.Iso, OfflineRenderCamera.Front, OfflineRenderCamera.Left };
                    var cells = new BitmapSource[cams.Length];
                    for (int i = 0; i < cams.Length; i++)
                    {
                        cells[i] = RenderPathTraceOnce(ptScene, maxDim, cams[i], options, baseSize, spp);
                    }

                    canvas = OfflineRenderPostProcess.ComposeGrid(cells, 3, options.WhiteBackground ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent);
                    break;
                }
                default:
                {
                    canvas = RenderPathTraceOnce(ptScene, maxDim, options.Camera, options, baseSize, spp);
                    break;
                }
            }

            // As in the raster branch, post-processing is applied once to the final canvas.
            return OfflineRenderPostProcess.Apply(canvas, options);
        }

        private static BitmapSource RenderPathTraceOnce(PathTrace.PtScene ptScene, double maxDim, OfflineRenderCamera cameraKind, OfflineRenderOptions options, int size, int spp)
        {
            // Camera placement comes from the same BuildCamera rules as the raster engine, so both
            // engines frame views alike.
            BuildPathTraceCamera(cameraKind, maxDim, options.OrbitYawDeg, options.OrbitPitchDeg, options.Framing, out var camPos, out var target, out var up, out double orthoWidth, out bool perspective, out double fovDeg);

            // The seed depends on the camera kind, so each view in a grid samples with a different
            // seed: enum value 0 gives 11, value 1 gives 28.
            var tracer = new PathTrace.OfflinePathTracer(
                ptScene,
                spp: spp,
                maxDepth: 7,
                seed: 11 + (int)cameraKind * 17);

            // Exposure is passed to the tracer here, and the options are passed to post-processing
            // afterwards as well.
            return tracer.Render(size, size, camPos, target, up, orthoWidth, perspective, fovDeg, options.Exposure);
        }

        /// <summary>
        /// 把 <see cref="BuildCamera"/> 出的 WPF 摄像机翻译成 PtCamera 形参：
        /// position、target、up、orthoWidth、perspective 与 fovDeg。
        /// 这一层翻译保持中心化，orbit yaw/pitch、framing 同样通过该函数生效。
        /// </summary>
        private static void BuildPathTraceCamera(OfflineRenderCamera camera, double maxDim, float orbitYawDeg, float orbitPitchDeg, float framing, out PathTrace.PtVec3 position, out PathTrace.PtVec3 target, out PathTrace.PtVec3 up, out double orthoWidth, out bool perspective, out double fovDeg)
        {
            ProjectionCamera wpfCam = BuildCamera(camera, maxDim, orbitYawDeg, orbitPitchDeg, framing);
            target = PathTrace.PtVec3.Zero;
            up = new PathTrace.PtVec3(0, 1, 0);
            // BuildCamera returns a PerspectiveCamera only for the Perspective view; every other
            // view is orthographic.
            perspective = wpfCam is PerspectiveCamera;
            // 35° remains the field of view only for orthographic cameras; the perspective branch
            // overwrites it.
            fovDeg = 35.0;

            if (wpfCam is PerspectiveCamera perspCam)
            {
                position = new PathTrace.PtVec3(perspCam.Position.X, perspCam.Position.Y, perspCam.Position.Z);
                Vector3D look = perspCam.LookDirection;
                // Target is position plus look. BuildCamera and ApplyOrbit both make look end at
                // the focus point, so the target lands there.
                target = position + new PathTrace.PtVec3(look.X, look.Y, look.Z);
                up = new PathTrace.PtVec3(perspCam.UpDirection.X, perspCam.UpDirection.Y, perspCam.UpDirection.Z);
                fovDeg = perspCam.FieldOfView;
                // A perspective camera has no WPF width, so orthoWidth is derived from maxDim ×
                // 2.4 × framing with a 1.5 floor.
                orthoWidth = Math.Max(1.5, maxDim * 2.4 * framing);
            }
            else
            {
                // The cast holds because BuildCamera returns only perspective or orthographic
                // cameras.
                var ortho = (OrthographicCamera)wpfCam;
                position = new PathTrace.PtVec3(ortho.Position.X, ortho.Position.Y, ortho.Position.Z);
                Vector3D look = ortho.LookDirection;
                target = position + new PathTrace.PtVec3(look.X, look.Y, look.Z);
                up = new PathTrace.PtVec3(ortho.UpDirection.X, ortho.UpDirection.Y, ortho.UpDirection.Z);
                // The WPF width already includes the framing factor and its 0.85 floor from
                // BuildCamera.
                orthoWidth = ortho.Width;
            }
        }

        /// <summary>
        /// 将对象装配为一棵以原点为中心的 Model3DGroup：按对象包围盒把模型中心搬到原点，
        /// 需要时在外层场景补上地面阴影。
        /// </summary>
        private static bool TryBuildCenteredScene(IReadOnlyList<Shape> shapes, OfflineRenderOptions options, out Model3DGroup scene, out Rect3D bounds, out int included, out int skipped)
        {
            // Out values are set first so the early false return leaves them defined.
            scene = null;
            bounds = Rect3D.Empty;

            // The builder fills the included and skipped counts even when it produces no children.
            Model3DGroup group = OfflineSceneBuilder.Build(shapes, options, out included, out skipped);
            if (included <= 0 || group.Children.Count == 0)
            {
                return false;
            }

            // 所有对象合一的包围盒，$bounds.Center$ 对应可视中心。
            bounds = SafeBounds(group);
            if (!bounds.IsEmpty)
            {
                // Box center on each axis: a box starting at X = 2 with SizeX = 4 has cx = 4, so
                // translating by −4 spans −2 to 2.
                double cx = bounds.X + bounds.SizeX * 0.5;
                double cy = bounds.Y + bounds.SizeY * 0.5;
                double cz = bounds.Z + bounds.SizeZ * 0.5;

                // 把居中平移接在原有 Transform 之后，而非整体替换。
                var recenter = new Transform3DGroup();
                // Bounds already include the group's own transform, so that transform is kept
                // first and the translation is appended after it. Replacing it would drop any
                // existing transform.
                if (group.Transform != null && !group.Transform.Value.IsIdentity)
                {
                    recenter.Children.Add(group.Transform);
                }
                recenter.Children.Add(new TranslateTransform3D(-cx, -cy, -cz));
                group.Transform = recenter;

                // The recorded bounds become the same-size box centered on the origin, matching
                // the translated model.
                bounds = new Rect3D(-bounds.SizeX * 0.5, -bounds.SizeY * 0.5, -bounds.SizeZ * 0.5, bounds.SizeX, bounds.SizeY, bounds.SizeZ);
            }

            // The shadow goes into an outer group so the recentering transform on the inner group
            // does not move it twice.
            scene = new Model3DGroup();
            scene.Children.Add(group);
            // The shadow is added only when requested and when bounds are known, using the already
            // centered box.
            if (options.GroundShadow && !bounds.IsEmpty)
            {
                OfflineSceneBuilder.AddGroundShadow(scene, bounds, options.ShadowLayers);
            }

            return true;
        }

        private static BitmapSource RenderSceneOnce(Model3DGroup scene, double maxDim, OfflineRenderCamera cameraKind, OfflineRenderOptions options, int size, int supersample, System.Windows.Media.Brush background)
        {
            // Every call builds a new camera, viewport and light group around the shared scene.
            ProjectionCamera camera = BuildCamera(cameraKind, maxDim, options.OrbitYawDeg, options.OrbitPitchDeg, options.Framing);
            var viewport = new Viewport3D
            {
                Camera = camera,
                Children =
                {
                    new ModelVisual3D { Content = OfflineSceneBuilder.CreateLights(options.Lighting) },
                    new ModelVisual3D { Content = scene }
                }
            };

            // size is the square output side, and supersample is passed through as the last
            // argument.
            BitmapSource raw = Viewport3DHelper.RenderBitmap(viewport, size, size, background, supersample);
            raw?.Freeze();
            return raw;
        }

        internal static ProjectionCamera BuildCamera(OfflineRenderCamera camera, double maxDim, float orbitYawDeg, float orbitPitchDeg, float framing)
        {
            // Camera distance is 2.2 × maxDim, floored at 2.5: maxDim 3 gives 6.6, while maxDim
            // 0.5 gives 1.1 and is raised to 2.5.
            double dist = Math.Max(2.5, maxDim * 2.2);
            // Ortho width is 2.4 × maxDim, floored at 1.5, times framing floored at 0.85. maxDim 3
            // with framing 1 gives 7.2; framing 0.5 is treated as 0.85, giving 6.12.
            double ortho = Math.Max(1.5, maxDim * 2.4) * Math.Max(0.85f, framing);

            Point3D position;
            Vector3D look;
            Vector3D up = new Vector3D(0, 1, 0);
            bool perspective = false;
            double fov = 34.0;

            switch (camera)
            {
                // Each base view places the camera at dist from the origin, with look equal to
                // minus position, so the focus point is the origin.
                case OfflineRenderCamera.Front:
                    position = new Point3D(0, 0, dist);
                    look = new Vector3D(0, 0, -dist);
                    break;
                case OfflineRenderCamera.Top:
                    // The tiny z offset keeps the top view from lying exactly on the Y axis; up is
                    // set to −Z for this view.
                    position = new Point3D(0, dist, 0.001);
                    look = new Vector3D(0, -dist, -0.001);
                    up = new Vector3D(0, 0, -1);
                    break;
                case OfflineRenderCamera.Left:
                    position = new Point3D(-dist, 0, 0);
                    look = new Vector3D(dist, 0, 0);
                    break;
                case OfflineRenderCamera.Perspective:
                    // Perspective sits on a lower diagonal than the isometric default, with a 36°
                    // field of view.
                    position = new Point3D(dist * 0.95, dist * 0.55, dist * 1.05);
                    look = new Vector3D(-dist * 0.95, -dist * 0.55, -dist * 1.05);
                    perspective = true;
                    fov = 36.0;
                    break;
                default:
                    // Iso and any unlisted camera value use the (0.85, 0.7, 1) × dist diagonal.
                    position = new Point3D(dist * 0.85, dist * 0.7, dist);
                    look = new Vector3D(-dist * 0.85, -dist * 0.7, -dist);
                    break;
            }

            // Orbit adjustments are applied after the base view is chosen and may replace
            // position, look and up.
            ApplyOrbit(ref position, ref look, ref up, orbitYawDeg, orbitPitchDeg);

            // The far plane is max(200, 20 × dist) for both projections; the near plane is fixed
            // at 0.01.
            if (perspective)
            {
                return new PerspectiveCamera
                {
                    Position = position,
                    LookDirection = look,
                    UpDirection = up,
                    FieldOfView = fov,
                    NearPlaneDistance = 0.01,
                    FarPlaneDistance = Math.Max(200, dist * 20)
                };
            }

            return new OrthographicCamera
            {
                Position = position,
                LookDirection = look,
                UpDirection = up,
                Width = ortho,
                NearPlaneDistance = 0.01,
                FarPlaneDistance = Math.Max(200, dist * 20)
            };
        }

        /// <summary>
        /// 等价于 <c>Ry(yaw) · Rx(pitch)</c> · 围绕视线焦点绕行摄像机：先绕世界 Y 再绕相机右轴。
        /// 云台归零（yaw = 0 且 pitch = 0）时不改任何几何 -> 与基础角度严格一致。
        /// </summary>
        private static void ApplyOrbit(ref Point3D position, ref Vector3D look, ref Vector3D up, float yawDeg, float pitchDeg)
        {
            // Angles under 0.01° on both axes count as zero and leave the base view exactly as
            // built.
            if (Math.Abs(yawDeg) < 0.01f && Math.Abs(pitchDeg) < 0.01f)
            {
                return;
            }

            // The focus is where the look vector ends; for the base views this is the origin.
            var focus = new Point3D(position.X + look.X, position.Y + look.Y, position.Z + look.Z);
            // The offset from focus to camera is what gets rotated, so the orbit radius is
            // preserved.
            var distance = new Vector3D(position.X - focus.X, position.Y - focus.Y, position.Z - focus.Z);

            double yawRad = yawDeg * Math.PI / 180.0;
            double pitchRad = pitchDeg * Math.PI / 180.0;

            // 绕世界 Y 偏航
            Vector3D yawed = RotateAroundAxis(distance, new Vector3D(0, 1, 0), yawRad);

            // 绕当前相机右轴（世界 Y 叉乘偏航后的方向并归一化）俯仰，保证俯仰方向始终相对相机自身
            Vector3D postYaw = yawed;
            postYaw.Normalize();
            Vector3D right = Vector3D.CrossProduct(new Vector3D(0, 1, 0), postYaw);
            // When the camera is straight above or below the focus, the cross product vanishes and
            // world X is used as the pitch axis.
            if (right.LengthSquared < 1e-8)
            {
                right = new Vector3D(1, 0, 0);
            }
            else
            {
                right.Normalize();
            }
            // Pitch rotates the yawed offset about the camera's right axis, so pitch stays
            // relative to the view after yaw.
            Vector3D orbited = RotateAroundAxis(yawed, right, pitchRad);

            // 写回：相机位置 = 中心 + 最新偏移，看向中心，up 对齐（避免视线与 up 接近平行）
            position = new Point3D(focus.X + orbited.X, focus.Y + orbited.Y, focus.Z + orbited.Z);
            // Look is recomputed to point back at the focus, with length equal to the orbit
            // radius.
            look = new Vector3D(focus.X - position.X, focus.Y - position.Y, focus.Z - position.Z);
            // A zero-length look, with the camera on the focus, falls back to looking down −Z.
            if (look.LengthSquared < 1e-10)
            {
                look = new Vector3D(0, 0, -1);
            }

            up = new Vector3D(0, 1, 0);
            Vector3D looking = look;
            looking.Normalize();
            // If the view is within about 16° of vertical (cosine above 0.96), up switches to −Z
            // so up and look are not nearly parallel.
            if (Math.Abs(Vector3D.DotProduct(looking, up)) > 0.96)
            {
                up = new Vector3D(0, 0, -1);
            }
        }

        /// <summary>标准 Rodrigues 旋转：方向向量绕单位轴 <paramref name="axis" /> 旋转 <paramref name="radians" />。</summary>
        private static Vector3D RotateAroundAxis(Vector3D v, Vector3D axis, double radians)
        {
            // Vector3D is a struct, so normalizing the parameter copy lets callers pass a non-unit
            // axis without being affected.
            axis.Normalize();
            double cos = Math.Cos(radians);
            double sin = Math.Sin(radians);
            return (v * cos) + (Vector3D.CrossProduct(axis, v) * sin) + (axis * Vector3D.DotProduct(axis, v) * (1 - cos));
        }

        private static Rect3D SafeBounds(Model3D model)
        {
            // Both a null model and any exception from the Bounds query yield an empty box.
            try { return model?.Bounds ?? Rect3D.Empty; }
            catch { return Rect3D.Empty; }
        }

        private static List<Shape> CollectShapes(Application app, OfflineRenderOptions options)
        {
            // Selection mode relies entirely on the selection helper, and the slide is not
            // consulted.
            if (options.SelectionOnly)
            {
                return Shape3DSelectionHelper.CollectTargets(app);
            }

            var window = ShapePictureHelper.TryGetUiDocumentWindow(app);
            // A missing window, view or slide (or a non-Slide object) yields an empty list, which
            // callers turn into a "nothing to render" error.
            var slide = window?.View?.Slide as Slide;
            if (slide == null)
            {
                return new List<Shape>();
            }

            // All eligible 3D scene shapes on the active slide are collected when selection mode
            // is off.
            return Shape3DSelectionHelper.CollectThreeDSceneTargetsOnSlide(slide);
        }
    }
}
