/*
 * Turns a crystal structure or a ready WPF 3D model group into a rotatable 3D model shape on a
 * PowerPoint slide by exporting the mesh to a temporary GLB file and inserting that file.
 * InsertFromStructure checks its inputs, builds the scene and centres a square frame. It falls
 * back to a flat ball-and-stick build when the slide cannot add 3D models. InsertFromModel takes
 * explicit point coordinates and throws instead of falling back. Both methods delete an inserted
 * shape that is not a 3D model, and both remove the temporary file in a finally block.
 */
using System;
using System.IO;
using System.Windows.Media.Media3D;
using EVNERIA.Services.Cif;
using EVNERIA.Services.Shape3D.Glb;

namespace EVNERIA.Services
{
    internal static class BallStickGlbInsertService
    {
        /// <summary>
        /// Checks the app, then the active slide, then for a non-empty atom list, so each missing
        /// piece gets its own message before any work is done; widthCm sets the side of the square
        /// frame.
        /// </summary>
        internal static Microsoft.Office.Interop.PowerPoint.Shape InsertFromStructure(
            Microsoft.Office.Interop.PowerPoint.Application app,
            CrystalStructure structure,
            CifRenderOptions options,
            float widthCm = 12f)
        {
            if (app == null)
            {
                throw new InvalidOperationException("未能获取 PowerPoint 应用程序实例。");
            }

            var win = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (win?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开演示文稿并选中一张幻灯片。");
            }

            if (structure == null || structure.Atoms.Count == 0)
            {
                throw new InvalidOperationException("结构为空。");
            }

            // Null options fall back to the stored style, and the outline override is applied to
            // the object Clone returns rather than to the argument.
            options = options ?? CifRenderOptionsStore.LoadOrDefault();
            options = options.Clone();
            // 三维模型不使用描边，强制关闭。
            options.OutlineWidth = 0;

            WpfApplicationHost.Ensure();
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)win.View.Slide;

            // When the slide cannot add 3D models, a flat ball-and-stick insert is returned
            // instead, with the fixed vectors, the requested width and the false flag passed as
            // shown; no GLB is written on this path.
            if (!Ppt3DModelInsertService.TrySupportsAdd3DModel(slide))
            {
                // 旧 PPT：降级为平面球棍插入
                return BallStickPptBuilder.Insert(
                    slide,
                    structure,
                    options,
                    new Vector3D(1d, 0.55, 0.85),
                    new Vector3D(0d, 1d, 0d),
                    widthCm,
                    false);
            }

            var group = CrystalSceneBuilder.Build(structure, options);
            if (group.Children.Count == 0)
            {
                throw new InvalidOperationException("未能构建球棍网格。");
            }

            // The GUID in the name keeps repeated inserts from sharing a temp file, and the
            // finally below deletes it whether insertion succeeds or throws.
            string tempGlb = Path.Combine(Path.GetTempPath(), "evneria-ballstick-" + Guid.NewGuid().ToString("N") + ".glb");
            try
            {
                GlbMeshExporter.Export(group, tempGlb);

                // 按 cm 换算为 pt，在幻灯片中居中放置正方形。
                var sideCm = (float)ImageArrangeService.CmToPoints(widthCm);
                // If reading the master size throws, 960 by 540 points is used. The variable
                // sideCm holds the point value: with a 340 pt side on a 960 by 540 slide, x = (960
                // - 340) / 2 = 310 and y = (540 - 340) / 2 = 100, and a side larger than the slide
                // gives negative offsets.
                float slideW;
                float slideH;
                try
                {
                    slideW = (float)slide.Master.Width;
                    slideH = (float)slide.Master.Height;
                }
                catch
                {
                    slideW = 960f;
                    slideH = 540f;
                }
                float x = (slideW - sideCm) / 2f;
                float y = (slideH - sideCm) / 2f;

                try
                {
                    var shape = Ppt3DModelInsertService.InsertGlb(slide, tempGlb, x, y, sideCm, sideCm);

                    // A shape that is not a 3D model is deleted best-effort before throwing, so
                    // nothing stray stays on the slide; the catch below wraps this error too and
                    // prefixes its message.
                    if (!Ppt3DModelInsertService.Is3DModelShape(shape))
                    {
                        try
                        {
                            shape?.Delete();
                        }
                        catch
                        {
                            // ignore
                        }

                        throw new InvalidOperationException("未生成 type=30 三维模型。");
                    }

                    return shape;
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        "插入可旋转真三维球棍失败：" + ex.Message, ex);
                }
            }
            finally
            {
                try
                {
                    if (File.Exists(tempGlb))
                    {
                        File.Delete(tempGlb);
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }

        /// <summary>
        /// Unlike InsertFromStructure, this method takes its position and size in points from the
        /// caller and starts no undo entry. An unsupported slide throws instead of falling back,
        /// and errors reach the caller unwrapped.
        /// </summary>
        internal static Microsoft.Office.Interop.PowerPoint.Shape InsertFromModel(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            Model3DGroup model,
            float leftPt,
            float topPt,
            float widthPt,
            float heightPt)
        {
            if (slide == null)
            {
                throw new ArgumentNullException(nameof(slide));
            }

            if (model == null || model.Children.Count == 0)
            {
                throw new InvalidOperationException("网格为空。");
            }

            if (!Ppt3DModelInsertService.TrySupportsAdd3DModel(slide))
            {
                throw new InvalidOperationException(
                    "当前宿主不支持可旋转真三维模型。请使用 Microsoft PowerPoint 2019 或 Microsoft 365。");
            }

            string tempGlb = Path.Combine(Path.GetTempPath(), "evneria-ballstick-" + Guid.NewGuid().ToString("N") + ".glb");
            try
            {
                GlbMeshExporter.Export(model, tempGlb);
                var shape = Ppt3DModelInsertService.InsertGlb(slide, tempGlb, leftPt, topPt, widthPt, heightPt);
                if (!Ppt3DModelInsertService.Is3DModelShape(shape))
                {
                    try
                    {
                        shape?.Delete();
                    }
                    catch
                    {
                        // ignore
                    }

                    throw new InvalidOperationException(
                        "宿主接受了 Add3DModel 调用，但未生成可旋转三维模型（shape type≠30）。请使用 Microsoft PowerPoint 2019/Microsoft 365（WPS 通常不支持）。");
                }

                return shape;
            }
            finally
            {
                try
                {
                    if (File.Exists(tempGlb))
                    {
                        File.Delete(tempGlb);
                    }
                }
                catch
                {
                    // ignore
                }
            }
        }
    }
}
