/*
 * Draws a sphere-looking oval on a PowerPoint slide, centered on the layer's center point. It is
 * filled with StyleVolumeGuideFill, given front-camera 3D bevels and an optional Z, and labeled to
 * its right. Failures at any step are swallowed, so a partly styled shape or no shape at all may
 * result.
 */
using System;
using System.Globalization;
using System.Linq;

namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        private static void DrawSemiTransparentSphere(Microsoft.Office.Interop.PowerPoint.Slide slide, RuntimeLayer layer, string namePrefix, int rgb)
        {
            if (slide == null)
            {
                return;
            }

            try
            {
                // The diameter has a floor of 36 pt: radius 10 gives 36, while radius 50 gives
                // 100.
                float diameter = Math.Max(36f, (2f * layer.SphereRadius));
                // Subtracting half the diameter centers the oval on CenterX/CenterY: CenterX 200
                // with diameter 100 gives left 150.
                float left = layer.CenterX - (diameter * 0.5f);
                float top = layer.CenterY - (diameter * 0.5f);
                dynamic shapes = (dynamic)slide;
                Microsoft.Office.Interop.PowerPoint.Shape sp = shapes.Shapes.AddShape(Microsoft.Office.Core.MsoAutoShapeType.msoShapeOval, left, top, diameter, diameter);
                sp.Name = namePrefix + "_半透明球";

                // 金字塔内「圆形」正对相机：不要使用 PowerPoint 默认旋转（旋转会把圆压成椭圆）
                StyleVolumeGuideFill(sp, rgb, true);
                try
                {
                    dynamic t = sp;
                    // -1 is msoTrue, which enables 3D formatting before the camera and bevels are
                    // set.
                    t.ThreeD.Visible = -1;
                    ApplyFrontViewCamera(t.ThreeD);
                    t.ThreeD.Depth = 0f;
                    // 阴影仍做重（适当减弱即可保留“球体感”），但不得影响外轮廓形状
                    float shadowBlur = Math.Min(96f, diameter * 0.48f);
                    // Bevel size is min(96, 0.48 × diameter): diameter 100 gives a top of 48 and a
                    // bottom of 26.4, while diameter 300 is capped at 96.
                    t.ThreeD.BevelTopType = 3;
                    t.ThreeD.BevelTopInset = shadowBlur;
                    t.ThreeD.BevelTopDepth = shadowBlur;
                    t.ThreeD.BevelBottomType = 3;
                    t.ThreeD.BevelBottomInset = shadowBlur * 0.55f;
                    t.ThreeD.BevelBottomDepth = shadowBlur * 0.55f;
                    t.ThreeD.ContourWidth = 0f;
                    try { t.ThreeD.PresetMaterial = 3; } catch { }

                    // 仅在数值合理时写入 slide-local Z
                    try
                    {
                        float zElev = layer.CenterZ;
                        // Z is written only when |CenterZ| ≤ 1e6; otherwise the shape keeps its
                        // default Z.
                        if (Math.Abs(zElev) <= 1e6f)
                        {
                            dynamic tz = (dynamic)sp;
                            tz.ThreeD.Z = zElev;
                        }
                    }
                    catch
                    {
                    }

                    try { sp.ZOrder(Microsoft.Office.Core.MsoZOrderCmd.msoBringToFront); } catch { }
                }
                catch
                {
                }

                // The label sits 10 pt right of the oval, level with its top; argument 0 (radius)
                // appears twice in the format string.
                AddVolumeGuideLabel(slide, namePrefix + "_球高注", left + diameter + 10f, top, rgb,
                    string.Format(CultureInfo.InvariantCulture, "球域（前视·真三维）\n半径 {0:0.#} pt\n底边高度中心 {1:0.#}\n跨度约 ±{0:0.#}",
                        layer.SphereRadius,
                        layer.CenterZ));
            }
            catch
            {
            }
        }
    }
}
