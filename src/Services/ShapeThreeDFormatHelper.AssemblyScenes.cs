/*
 * Gives PowerPoint shapes or groups built as assemblies a fixed 3D view. Each scene method
 * prepares the assembly, makes 3D visible, sets camera preset 25, zero perspective, lighting and
 * plastic material, then fixed rotations. The lathe and polyhedron scenes differ only in X
 * rotation (58 versus 55).
 */
using Microsoft.Office.Core;
using EVNERIA.Services.Shape3D;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services;

internal static partial class ShapeThreeDFormatHelper
{
    internal static void ApplyLatheRevolveGroupScene(Shape groupOrLeaf)
    {
        if (groupOrLeaf == null)
        {
            return;
        }

        // Any exception from the dynamic COM calls is discarded, so settings applied before a
        // failure stay in place.
        try
        {
            // Preparation and visibility run before ThreeD is read, so the settings below land on
            // the prepared shape.
            Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(groupOrLeaf);
            Shape3DSelectionHelper.EnsureThreeDVisible(groupOrLeaf);
            dynamic threeD = groupOrLeaf.ThreeD;
            // -1 is the COM true value.
            threeD.Visible = -1;
            TrySetPresetCamera(threeD, 25);
            TrySetPerspective(threeD, 0f);
            TryPresetLighting(threeD);
            threeD.PresetMaterial = (int)MsoPresetMaterial.msoMaterialPlastic;
            threeD.RotationX = 58f;
            threeD.RotationY = 0f;
            threeD.RotationZ = 315f;
        }
        catch
        {
        }
    }

    /// <summary>正多面体顶点组装体三视图（与旋成体相同的相机、透视、光照与材质）。</summary>
    internal static void ApplyPolyhedronAssemblyThreeD(Shape groupOrLeaf)
    {
        if (groupOrLeaf == null)
        {
            return;
        }

        try
        {
            Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(groupOrLeaf);
            Shape3DSelectionHelper.EnsureThreeDVisible(groupOrLeaf);
            dynamic threeD = groupOrLeaf.ThreeD;
            threeD.Visible = -1;
            TrySetPresetCamera(threeD, 25);
            TrySetPerspective(threeD, 0f);
            TryPresetLighting(threeD);
            threeD.PresetMaterial = (int)MsoPresetMaterial.msoMaterialPlastic;
            // Tilts three degrees less than the lathe scene; Z stays at 315.
            threeD.RotationX = 55f;
            threeD.RotationY = 0f;
            threeD.RotationZ = 315f;
        }
        catch
        {
        }
    }

    internal static void ApplyPlanarBallStickGroupScene(Shape groupOrLeaf)
    {
        // Perspective is off by default.
        ApplyPlanarBallStickGroupScene(groupOrLeaf, allowPerspective: false);
    }
}
