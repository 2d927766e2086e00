/*
 * Turns a PowerPoint shape into a 3-D extruded volume guide. It switches the shape's 3-D format
 * on, picks a front-view or isometric camera, sets the extrusion depth, then zeroes bevels and
 * contour and applies material, extrusion colour and ambient light. All failures are swallowed, so
 * nothing is reported to the caller.
 */
using System;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeFieldDomainEngine
    {
        private static void ApplyVolumeGuideThreeD(Shape shape, float depthPt, int rgb, bool frontView)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                // Through dynamic, the ThreeD property writes below are resolved at run time
                // against the COM object.
                dynamic dyn = shape;

                try
                {
                    dyn.ThreeD.Visible = -1;
                    if (frontView)
                    {
                        ApplyFrontViewCamera(dyn.ThreeD);
                    }
                    else
                    {
                        TrySetIsometricCamera(dyn.ThreeD);
                    }
                    // Depth is floored at 8 points: a depthPt of 3 becomes 8, while 20 stays 20.
                    dyn.ThreeD.Depth = Math.Max(8f, depthPt);

                    // Each group below has its own try block, so a property the shape rejects does
                    // not stop the groups after it.
                    try
                    {
                        dyn.ThreeD.BevelTopType = 1;
                        dyn.ThreeD.BevelBottomType = 1;
                        dyn.ThreeD.BevelTopDepth = 0f;
                        dyn.ThreeD.BevelBottomDepth = 0f;
                        dyn.ThreeD.BevelTopInset = 0f;
                        dyn.ThreeD.BevelBottomInset = 0f;
                    }
                    catch
                    {
                    }

                    try
                    {
                        dyn.ThreeD.ContourWidth = 0f;
                    }
                    catch
                    {
                    }

                    try
                    {
                        dyn.ThreeD.PresetMaterial = 3;
                    }
                    catch
                    {
                    }

                    try
                    {
                        dyn.ThreeD.ExtrusionColor.RGB = rgb;
                        dyn.ThreeD.ExtrusionColorType = 1;
                    }
                    catch
                    {
                    }

                    try
                    {
                        dyn.ThreeD.AmbientIntensity = 0.55f;
                    }
                    catch
                    {
                    }
                }
                catch
                {
                }
            }
            catch
            {
            }
        }
    }
}
