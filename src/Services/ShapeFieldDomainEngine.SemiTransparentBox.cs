/*
 * Draws one layer as a semi-transparent extruded rectangle on a PowerPoint slide, sized from the
 * layer's bounds, then labels it with its plane size and height range. Any exception is swallowed,
 * so a failure can leave the box without its label, or draw nothing.
 */
using System;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        private static void DrawSemiTransparentBox(Slide slide, RuntimeLayer layer, string namePrefix, int rgb)
        {
            if (slide == null) return;
            try
            {
                float boxW = Math.Max(24f, layer.Right - layer.Left);
                float boxH = Math.Max(24f, layer.Bottom - layer.Top);
                float depthPt = Math.Max(1f, layer.MaxZ - layer.MinZ);
                // Extrusion depth is the larger of 55% of the shorter side and the layer's z span,
                // capped at 220; e.g. 100×40 with span 10 gives max(22, 10) = 22.
                float boxZ = Math.Min(220f, Math.Max(Math.Min(boxW, boxH) * 0.55f, depthPt));

                dynamic dslide = slide;
                var box = (Microsoft.Office.Interop.PowerPoint.Shape)dslide.Shapes.AddShape(1, layer.Left, layer.Top, boxW, boxH);
                box.Name = namePrefix + "_半透明盒";
                StyleVolumeGuideFill(box, rgb, true);
                ApplyVolumeGuideThreeD(box, boxZ, rgb, true);
                try
                {
                    dynamic dboxZ = box;
                    float zCenter = layer.CenterZ;
                    // Skips implausibly large centers beyond a million points.
                    if (Math.Abs(zCenter) <= 1e6f) dboxZ.ThreeD.Z = zCenter;
                    // 1 is msoSendToBack, so other shapes stay in front of the box.
                    dboxZ.ZOrder(1);
                }
                catch { }

                // The label sits 10 pt right of the layer's right edge, level with its top.
                AddVolumeGuideLabel(dslide, namePrefix + "_盒高注", layer.Right + 10f, layer.Top, rgb,
                    string.Format(CultureInfo.InvariantCulture,
                        "立方体域（前视·真三维挤出）\n平面 {0:0.#}×{1:0.#} pt\n底边高度\n{2:0.#} ～ {3:0.#} pt",
                        boxW, boxH, layer.MinZ, layer.MaxZ));
            }
            catch { }
        }
    }
}
