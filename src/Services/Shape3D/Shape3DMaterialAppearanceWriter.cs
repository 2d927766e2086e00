/*
 * Writes a stored material entry onto a PowerPoint shape's native 3D format and outline. It first
 * makes the 3D format visible and sets the preset material and lighting, where each step tries the
 * late-bound setter method and falls back to assigning the property. It then sets the optional
 * light angle, ambient intensity, contour width and extrusion colour, each in its own try, so a
 * rejected value does not stop the steps after it. Last, it applies the fill through the fill
 * helper and either applies or clears the outline through the style helper. An exception outside
 * those inner tries ends the method, which returns whatever success it has recorded so far.
 */
using System;
using Microsoft.Office.Core;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 将 <see cref="Shape3DSceneMaterialEntry"/> 完整写到形状的原生 3D / 线条属性上（材质、灯光、轮廓、挤出、照明角、环境光）。
    /// </summary>
    internal static class Shape3DMaterialAppearanceWriter
    {
        /// <summary>
        /// Office tri-state true (MsoTriState.msoTrue) is -1, and the late-bound Visible property
        /// is given that value.
        /// </summary>
        private const int MsoTriStateTrue = -1;

        /// <summary>
        /// Returns true once both preset material and lighting are set, or when the fill helper
        /// reports success; returns false for null input or when an earlier step throws.
        /// </summary>
        internal static bool TryApply(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DSceneMaterialEntry entry)
        {
            if (shape == null || entry == null)
            {
                return false;
            }

            var any = false;
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // dynamic defers member lookup to run time, so a missing SetPresetMaterial or
                // SetPresetLighting throws here and the catch blocks below can fall back to plain
                // property assignment.
                dynamic td = shape.ThreeD;

                // 先应用可见预设材质 + 灯光
                td.Visible = MsoTriStateTrue;
                // A non-positive preset is replaced with 1, so an entry stored with 0 still gets a
                // material.
                var preset = System.Convert.ToInt32(entry.PresetMaterial);
                if (preset <= 0)
                {
                    preset = 1;
                }

                // A lighting value of 0 or less falls back to msoLightRigBalanced before the
                // catalog resolves the final rig.
                var lightRig = Shape3DPptNativeCatalog.ResolveLightRigForApply(
                    entry.PresetLighting > 0 ? entry.PresetLighting : (int)MsoLightRigType.msoLightRigBalanced);

                // If both the method and the property assignment throw, the outer catch returns
                // any, which is still false at this point.
                try
                {
                    td.SetPresetMaterial(preset);
                }
                catch
                {
                    td.PresetMaterial = preset;
                }

                try
                {
                    td.SetPresetLighting(lightRig);
                }
                catch
                {
                    td.PresetLighting = lightRig;
                }

                any = true;
                if (entry.HasLightAngle)
                {
                    try
                    {
                        td.LightAngle = (float)entry.LightAngle;
                    }
                    catch
                    {
                    }
                }

                if (entry.HasAmbientIntensity)
                {
                    try
                    {
                        td.AmbientIntensity = (float)entry.AmbientIntensity;
                    }
                    catch
                    {
                    }
                }

                // A negative contour width means the shape's contour width is left as it is, while
                // 0 is written.
                if (entry.ContourWidthPt >= 0f)
                {
                    try
                    {
                        td.ContourWidth = (float)entry.ContourWidthPt;
                    }
                    catch
                    {
                    }
                }

                if (entry.HasExtrusionColor)
                {
                    try
                    {
                        td.ExtrusionColorType = entry.ExtrusionColorType;
                        // The RGB is written only for the custom colour type and only when the
                        // stored value is non-zero; otherwise the shape keeps its current
                        // extrusion colour.
                        if (entry.ExtrusionColorType == (int)MsoExtrusionColorType.msoExtrusionColorCustom
                            && entry.ExtrusionOleRgb != 0)
                        {
                            td.ExtrusionColor.RGB = entry.ExtrusionOleRgb;
                        }
                    }
                    catch
                    {
                    }
                }

                // The fill helper's success alone can make the result true, even if the presets
                // failed earlier.
                any |= Shape3DSceneFillHelper.TryApplyEntryFill(shape, entry, entry.PendingTexturePath);
                // An outline is applied only when a line colour is set and the weight exceeds 0.01
                // pt. Otherwise a contour below 0.01 pt (negative included) clears the outline.
                // For example, contour 2 pt with no line colour leaves the existing outline
                // untouched.
                if (entry.LineOleRgb != 0 && entry.LineWeightPt > 0.01f)
                {
                    Shape3DSceneMaterialStyleHelper.TryApplyOutlineFromSettings(
                        shape,
                        new Shape3DSceneSettings
                        {
                            ContourWidthPt = entry.ContourWidthPt,
                            LineOleRgb = entry.LineOleRgb,
                            LineWeightPt = entry.LineWeightPt
                        });
                }
                else if (entry.ContourWidthPt < 0.01f)
                {
                    Shape3DSceneMaterialStyleHelper.TryClearOutlineStyle(shape);
                }
            }
            catch
            {
                return any;
            }

            return any;
        }
    }
}
