/*
 * Inserts a .glb file into a PowerPoint slide as a rotatable 3D model through late-bound COM
 * calls. InsertGlb first runs the host check in TrySupportsAdd3DModel, then calls Add3DModel and
 * optionally resizes the result. It confirms that the slide's shape count grew and that the new
 * shape reports the 3D model type. Only then does it tag the shape and give it a default tilt.
 */
using System;
using System.IO;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Glb
{
    /// <summary>
    /// 使用 Microsoft PowerPoint 的 Shapes.Add3DModel 将 GLB 插入为可旋转的【真三维模型】。
    /// 插入后通过 Shape.Model3D 调整旋转角度。
    ///
    /// 注意：Microsoft.Office.Interop.PowerPoint 并没有内置 RotationX/RotationY 等强类型成员，导致 intellisense 报错。
    /// 这里用动态 COM 调用绕过编译期校验（仍然是后期绑定，不影响运行时）。
    /// </summary>
    internal static class Ppt3DModelInsertService
    {
        private const int MsoFalse = 0;
        private const int MsoTrue = -1;

        internal const int Mso3DModelType = 30;

        /// <summary>当前宿主是否可能支持 Add3DModel（Office 365 PPT 16.x 等）。</summary>
        internal static bool TrySupportsAdd3DModel(PowerPoint.Slide slide)
        {
            if (slide == null) return false;
            // Any sign of a WPS host ends the check before the application object is touched.
            if (OfficeHostRuntime.IsWps || OfficeHostRuntime.PeekIsWpsProcess()) return false;

            try
            {
                object app = slide.Application;
                string path = null;
                // A failure reading the host path is ignored, so it never blocks insertion.
                try { path = (string)((dynamic)app).Path; } catch { }
                if (!string.IsNullOrEmpty(path) && path.IndexOf("WPS", StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            }
            catch { }

            // True only means "not ruled out"; InsertGlb still checks the actual result.
            return true;
        }

        /// <summary>
        /// 插入可旋转三维模型（.glb）。插入后需校验 Shapes.Count / Type。
        /// </summary>
        internal static PowerPoint.Shape InsertGlb(PowerPoint.Slide slide, string glbPath, float leftPt, float topPt,
            float widthPt = -1f, float heightPt = -1f)
        {
            if (slide == null) throw new ArgumentNullException(nameof(slide));
            if (string.IsNullOrWhiteSpace(glbPath) || !File.Exists(glbPath))
                throw new FileNotFoundException("找不到三维模型文件。", glbPath);
            if (!TrySupportsAdd3DModel(slide))
                throw new InvalidOperationException(
                    "当前宿主不支持可旋转真三维模型。请在 Microsoft PowerPoint 2019/Microsoft 365 中使用（WPS 的 Add3DModel 为空壳）。");

            // If the count cannot be read it stays 0, which makes the later growth check easier to
            // pass.
            int shapesBefore = 0;
            try { shapesBefore = slide.Shapes.Count; } catch { }

            dynamic shapes = slide.Shapes;
            PowerPoint.Shape shape;
            try
            {
                // The arguments are file name, LinkToFile false and SaveWithDocument true, then
                // position and size in points.
                if (widthPt > 0 && heightPt > 0)
                    shape = shapes.Add3DModel(glbPath, MsoFalse, MsoTrue, leftPt, topPt, widthPt, heightPt);
                else
                {
                    // Passing -1 for both sizes lets the host choose its native size.
                    shape = shapes.Add3DModel(glbPath, MsoFalse, MsoTrue, leftPt, topPt, -1f, -1f);
                    if (widthPt > 0)
                    {
                        try
                        {
                            shape.Width = widthPt;
                            if (shape.Height > 0.01f)
                            {
                                // The height is rescaled from the current width/height ratio; for
                                // example, with width 200 and height 100 the ratio is 2, so the
                                // height becomes 100.
                                var ratio = shape.Width / shape.Height;
                                shape.Height = widthPt / Math.Max(0.01f, ratio);
                                // Width is set again because changing the height may have changed
                                // it.
                                shape.Width = widthPt;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("插入可旋转三维模型失败（Add3DModel）。请使用 Microsoft PowerPoint 2019/Microsoft 365。", ex);
            }

            int shapesAfter = shapesBefore;
            try { shapesAfter = slide.Shapes.Count; } catch { }
            // Both checks must pass; a shape of the wrong type or an unchanged count means nothing
            // real was inserted.
            if (!Is3DModelShape(shape) || shapesAfter <= shapesBefore)
            {
                try { if (shape != null && Is3DModelShape(shape)) shape.Delete(); } catch { }
                throw new InvalidOperationException(
                    "宿主未真正插入三维模型（空壳 Add3DModel）。请在 Microsoft PowerPoint 中打开演示文稿后再试。");
            }

            TryTag(shape);
            TryTiltForVisibility(shape);
            return shape;
        }

        internal static bool Is3DModelShape(PowerPoint.Shape shape)
        {
            if (shape == null) return false;
            try { return (int)((dynamic)shape).Type == Mso3DModelType; } catch { return false; }
        }

        private static void TryTag(PowerPoint.Shape shape)
        {
            // The tag marks the shape for later lookup; a failure is ignored.
            try { shape.Tags.Add("EVNERIA_GLB_BALLSTICK", "1"); } catch { }
        }

        private static void TryTiltForVisibility(PowerPoint.Shape shape)
        {
            try
            {
                dynamic m = ((dynamic)shape).Model3D;
                // The tilt is cosmetic, so any failure leaves the inserted shape untouched.
                m.RotationX = 18f;
                m.RotationY = -28f;
            }
            catch { }
        }
    }
}
