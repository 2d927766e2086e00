/*
 * Reads, tests, switches off and restores the 3-D scene of a PowerPoint group, and classifies
 * single shapes. ThreeD is reached through dynamic, and exceptions are swallowed, so each method
 * falls back to doing nothing or returning false. TryCaptureGroupScene stores the rotations,
 * perspective, planar rotation and an optional preset camera in a GroupSceneSnapshot.
 * TryRestoreGroupScene later writes that snapshot back. TryHasMeaningfulGroupAssemblyScene uses
 * the same capture to decide whether the group, or failing that any visible leaf, departs from a
 * flat front view.
 */
using System;
using System.Collections.Generic;
using EVNERIA.Services.Shape3D;
using Office = Microsoft.Office.Core;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal static partial class ShapeThreeDFormatHelper
    {
        /// <summary>
        /// Sets the shape's ThreeD Z to 0. Any COM or binding error is ignored.
        /// </summary>
        private static void ApplyPorousSphereTutorialPivot(PowerPoint.Shape shape)
        {
            if (shape == null)
                return;
            try
            {
                dynamic threeD = shape.ThreeD;
                threeD.Z = 0f;
            }
            catch
            {
            }
        }

        internal static bool TryIsPerforatedFreeformDisk(PowerPoint.Shape shape)
        {
            if (shape == null)
                return false;
            try
            {
                // The type is read through dynamic and compared as an int. Any error while reading
                // it makes the result false.
                return (int)(dynamic)shape.Type == (int)Office.MsoShapeType.msoFreeform;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryIsSphereLike(PowerPoint.Shape shape)
        {
            return TryIsOneClickSphereLeaf(shape);
        }

        internal static bool TryCaptureGroupScene(PowerPoint.Shape group, out GroupSceneSnapshot snapshot)
        {
            snapshot = null;
            if (group == null)
                return false;
            try
            {
                dynamic threeD = group.ThreeD;
                snapshot = new GroupSceneSnapshot
                {
                    RotationX = (float)threeD.RotationX,
                    RotationY = (float)threeD.RotationY,
                    RotationZ = (float)threeD.RotationZ,
                    Perspective = (float)threeD.Perspective,
                    PlanarRotation = (float)group.Rotation
                };
                // The preset camera is read in its own try so a failure there keeps the rotations
                // already captured. HasPresetCamera tells the restore step whether to apply the
                // camera.
                try
                {
                    snapshot.PresetCamera = (int)(dynamic)threeD.PresetCamera;
                    snapshot.HasPresetCamera = true;
                }
                catch
                {
                    snapshot.HasPresetCamera = false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static bool TryHasMeaningfulGroupAssemblyScene(PowerPoint.Shape group)
        {
            if (group == null || !Shape3DSelectionHelper.TryIsThreeDVisible(group))
                return false;
            GroupSceneSnapshot scene;
            if (!TryCaptureGroupScene(group, out scene))
                return false;

            // The group counts as flat only when all five magnitudes are below 0.75. For example,
            // RotationX 0.5 with the rest at 0 is flat, but 0.8 is not.
            var isFlatGroupScene =
                Math.Abs(scene.RotationX) < 0.75f
                && Math.Abs(scene.RotationY) < 0.75f
                && Math.Abs(scene.RotationZ) < 0.75f
                && Math.Abs(scene.Perspective) < 0.75f
                && Math.Abs(scene.PlanarRotation) < 0.75f;
            if (!isFlatGroupScene)
                return true;

            // A flat group still counts when a visible leaf has a tilt above 0.75. Leaves with no
            // snapshot or no visible 3-D are skipped, and a leaf value of exactly 0.75 does not
            // count.
            var leaves = new List<PowerPoint.Shape>();
            Shape3DSelectionHelper.CollectLeafShapesFromRoot(group, leaves);
            foreach (var leaf in leaves)
            {
                var snap = Shape3DFormatSnapshot.TryCapture(leaf);
                if (snap == null || !snap.Visible)
                    continue;
                if (Math.Abs(snap.RotationX) > 0.75f
                    || Math.Abs(snap.RotationY) > 0.75f
                    || Math.Abs(snap.RotationZ) > 0.75f
                    || Math.Abs(snap.Perspective) > 0.75f)
                    return true;
            }

            return false;
        }

        internal static void TryDisableGroupThreeDContainer(PowerPoint.Shape group)
        {
            if (group == null)
                return;
            try
            {
                dynamic threeD = group.ThreeD;
                // 0 is msoFalse, which turns off 3-D on the group container.
                threeD.Visible = 0;
            }
            catch
            {
            }
        }

        internal static void TryRestoreGroupScene(PowerPoint.Shape group, GroupSceneSnapshot snapshot)
        {
            if (group == null || snapshot == null)
                return;
            Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(group);
            try
            {
                dynamic threeD = group.ThreeD;
                // 3-D is switched on with msoTrue (-1) before the camera, perspective and
                // orientation are written.
                threeD.Visible = -1;
                if (snapshot.HasPresetCamera)
                    TrySetPresetCamera(threeD, snapshot.PresetCamera);
                TrySetPerspective(threeD, snapshot.Perspective);
                Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(
                    group,
                    snapshot.RotationX,
                    snapshot.RotationY,
                    snapshot.RotationZ);
                // Perspective is written again after the orientation call, so the snapshot value
                // is the final one. The planar rotation is applied last.
                threeD.Perspective = snapshot.Perspective;
                group.Rotation = snapshot.PlanarRotation;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Prepares the assembly, applies the planar ball-and-stick scene, then sets the standard
        /// Front view.
        /// </summary>
        internal static void TryRestoreDefaultSphereAssemblyView(PowerPoint.Shape group)
        {
            if (group == null)
                return;
            Shape3DGroupRotationHelper.PrepareAssemblyForThreeD(group);
            ApplyPlanarBallStickGroupScene(group);
            Shape3DRotationService.TryApplyStandardView(group, Shape3DStandardView.Front);
        }
    }
}
