/*
 * Draws a guide shape on a PowerPoint slide that marks a randomize domain layer. DrawLayerGuide
 * sends cylinder, box and sphere kinds to their own volume drawers, and gives other non-None kinds
 * a flat shape sized from the layer bounds. The cylinder drawer adds an oval cross-section,
 * extrudes it through the shared 3D styling helper, and puts a text label beside it. Failing COM
 * calls are caught, so a guide that cannot be drawn does not stop the caller.
 */
using System;
using System.Globalization;
using EVNERIA;

namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        private static void DrawLayerGuide(Microsoft.Office.Interop.PowerPoint.Slide slide,
            RuntimeLayer layer, string name, int rgb)
        {
            if (layer.Kind == RandomizeDomainKind.None)
                return;

            try
            {
                if (layer.Kind == RandomizeDomainKind.Cylinder)
                {
                    DrawSemiTransparentCylinder(slide, layer, name, rgb);
                    return;
                }
                if (layer.Kind == RandomizeDomainKind.Box)
                {
                    DrawSemiTransparentBox(slide, layer, name, rgb);
                    return;
                }
                if (layer.Kind == RandomizeDomainKind.Sphere)
                {
                    DrawSemiTransparentSphere(slide, layer, name, rgb);
                    return;
                }

                // 矩形 / 线形：俯视几何指南
                var x = layer.Left;
                var y = layer.Top;
                // Width and height are at least 2 points, so inverted or zero-size bounds still
                // give a visible shape; Left 100 and Right 99 give w = 2.
                var w = Math.Max(2f, layer.Right - layer.Left);
                var h = Math.Max(2f, layer.Bottom - layer.Top);
                // Rect and Linear kinds get a rectangle; any other kind that reaches this point
                // gets an oval.
                int shapeType = (layer.Kind == RandomizeDomainKind.Rect || layer.Kind == RandomizeDomainKind.Linear)
                    ? 1 // msoShapeRectangle
                    : 9; // msoShapeOval
                Microsoft.Office.Interop.PowerPoint.Shape shape = ((dynamic)slide).Shapes.AddShape(shapeType, x, y, w, h);
                shape.Name = name;
                StyleVolumeGuideFill(shape, rgb, false);
                // Sends the guide behind the other slide shapes; a failure here is ignored so the
                // shape is kept.
                try { ((dynamic)shape).ZOrder(1); } catch { } // 1 = msoSendToBack
            }
            catch
            {
            }
        }

        /// <summary>
        /// 圆柱域三视图示意：前视（挤出方向）为**真·体积拉伸**（底边表高度），顶视/侧视仍为圆。
        /// </summary>
        private static void DrawSemiTransparentCylinder(Microsoft.Office.Interop.PowerPoint.Slide slide,
            RuntimeLayer layer, string namePrefix, int rgb)
        {
            if (slide == null) return;
            try
            {
                // r is the diameter, twice the radius with a floor of 8; radius 3 gives 6, which
                // is raised to 8.
                var r = Math.Max(8f, 2f * layer.CylinderRadius);
                var zSpan = Math.Max(1f, layer.MaxZ - layer.MinZ);
                // Extrusion depth is the larger of the Z span and 1.2 times the diameter, then
                // clamped to 28–320; radius 50 with Z 0–100 gives max(100, 120) = 120.
                var carrierPt = Math.Max(zSpan, r * 1.2f);
                carrierPt = Math.Min(320f, Math.Max(28f, carrierPt));
                // 框中心在 (centerX,centerY)
                var left = layer.CenterX - r * 0.5f;
                var top = layer.CenterY - r * 0.5f;
                Microsoft.Office.Interop.PowerPoint.Shape shape = ((dynamic)slide).Shapes.AddShape(
                    9, // msoShapeOval
                    left, top, r, r);
                shape.Name = namePrefix + "_半透明柱";
                StyleVolumeGuideFill(shape, rgb, true);
                ApplyVolumeGuideThreeD(shape, carrierPt, rgb, true);
                try
                {
                    dynamic s = shape;
                    var z = layer.CenterZ;
                    // Z is set only when its magnitude is at most 1e6; otherwise the shape keeps
                    // its default Z.
                    if (Math.Abs(z) <= 1e6f)
                        s.ThreeD.Z = z;
                    s.ZOrder(1);
                }
                catch { }
                // 柱高标注（侧视定位）
                try
                {
                    // The label sits 10 points right of the oval, level with its top, and shows
                    // the radius and the Z range.
                    AddVolumeGuideLabel(slide,
                        namePrefix + "_柱高注",
                        left + r + 10f, top,
                        rgb,
                        string.Format(CultureInfo.InvariantCulture,
                            "圆柱域（前视·真三维挤出）\n截面半径 {0:0.#} pt\n柱高（底边高度）\n{1:0.#} ～ {2:0.#} pt",
                            layer.CylinderRadius,
                            layer.MinZ, layer.MaxZ));
                }
                catch { }
            }
            catch
            {
            }
        }
    }
}
