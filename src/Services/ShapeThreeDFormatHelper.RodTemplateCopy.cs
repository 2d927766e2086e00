/*
 * Copies a template shape's color and 3D bevels onto a target shape. Color comes from the
 * template's fill, or from its line when the fill reads as zero. Bevels and material are copied
 * only when both shapes already show 3D.
 */
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>从官方圆柱组/演示母版中的形状复制 3D 格式，避免材质枚举与 PPT 版本不一致导致炸立体。</summary>
    internal static partial class ShapeThreeDFormatHelper
    {
        internal static void TryCopyRodVisualFromTemplate(Shape template, Shape target)
        {
            if (template == null || target == null) return;
            // Any failure is swallowed, so the target may end up only partly updated.
            try
            {
                int rgb = TryReadFillRgb(template);
                if (rgb == 0) rgb = TryReadLineRgb(template);
                if (rgb != 0)
                {
                    // If setting the fill fails, the color is applied to the target's line
                    // instead.
                    try
                    {
                        dynamic shape = target;
                        shape.Fill.Visible = -1;
                        shape.Fill.ForeColor.RGB = rgb;
                        shape.Line.Visible = 0;
                    }
                    catch { TryApplyLineRgb(target, rgb); }
                }

                dynamic td = template.ThreeD;
                dynamic t = target.ThreeD;
                // -1 is msoTrue; shapes without visible 3D keep their own bevels.
                if ((int)td.Visible == -1 && (int)t.Visible == -1)
                {
                    t.BevelTopType = td.BevelTopType;
                    t.BevelBottomType = td.BevelBottomType;
                    t.BevelTopDepth = td.BevelTopDepth;
                    t.BevelBottomDepth = td.BevelBottomDepth;
                    t.BevelTopInset = td.BevelTopInset;
                    t.BevelBottomInset = td.BevelBottomInset;
                    // Material has its own catch, so a rejected value still leaves the copied
                    // bevels in place.
                    try { t.PresetMaterial = td.PresetMaterial; } catch { }
                }
            }
            catch { }
        }
    }
}
