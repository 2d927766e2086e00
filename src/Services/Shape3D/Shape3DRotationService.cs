/*
 * Rotates the 3D formatting of the PowerPoint selection and sets it to fixed standard views or
 * random angles. Every public entry first tries a mesh-orbit sync path and stops there if it
 * handles the request. Otherwise it collects selected targets and picks a mode: a selected group
 * or multi-shape selection turns as one assembly, and single shapes are handled one by one.
 * Standard views are first written as an absolute camera-plus-angles pose, with an incremental
 * pose as a per-shape retry when that throws. Operations that report a count open a fresh undo
 * entry first and throw when nothing could be changed.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    internal static class Shape3DRotationService
    {
        /// <summary>
        /// Office's tri-state "true" is -1, not 1, so ThreeD.Visible is set with this value rather
        /// than a bool.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        private const int CameraIsometricLeftDown = 25;
        private const int CameraOrthographicFront = 19;

        /// <summary>
        /// Convenience overload that always opens a new undo entry before rotating.
        /// </summary>
        internal static int IncrementRotation(Microsoft.Office.Interop.PowerPoint.Application app, float deltaX, float deltaY, float deltaZ)
        {
            return IncrementRotation(app, deltaX, deltaY, deltaZ, true);
        }

        /// <summary>
        /// Returns how many objects turned, with 1 meaning the orbit path handled everything. Pass
        /// false for startUndoEntry only when the caller has already opened an undo entry, as
        /// ApplyRandomAxisDelta does through the other overload.
        /// </summary>
        internal static int IncrementRotation(Microsoft.Office.Interop.PowerPoint.Application app, float deltaX, float deltaY, float deltaZ, bool startUndoEntry)
        {
            if (startUndoEntry)
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);
            }

            // The orbit callback rotates each shape natively first and uses the local rotation
            // helper only when the native increment reports false.
            if (SpikeMeshOrbitSync.TryIncrementOrbit(
                app,
                deltaX,
                deltaY,
                deltaZ,
                (shape, dx, dy, dz) => Shape3DPptNativeRotationHelper.ApplyIncrement(shape, dx, dy, dz)
                    || Shape3DLocalRotationHelper.RotateShape(shape, dx, dy, dz)))
            {
                return 1;
            }

            var targets = Shape3DSelectionHelper.CollectTargets(app, out var isSingleGroupSelection, out var selectedGroupContainer);

            // A selected group turns as one assembly around its container, passing true for the
            // group flag even if only one target was collected.
            if (isSingleGroupSelection && selectedGroupContainer != null)
            {
                var grouped = Shape3DAssemblyRotationHelper.RotateAssembly(
                    targets,
                    deltaX,
                    deltaY,
                    deltaZ,
                    true,
                    selectedGroupContainer);
                if (grouped == 0)
                {
                    throw new InvalidOperationException("未能旋转任何对象；请确认已启用三维格式。");
                }

                return grouped;
            }

            // Two or more loose targets turn together as an assembly; zero or one target goes
            // through RotateSingleTarget, so an empty selection yields 0 and the throw below.
            var rotationCount = targets.Count >= 2
                ? Shape3DAssemblyRotationHelper.RotateAssembly(
                    targets,
                    deltaX,
                    deltaY,
                    deltaZ,
                    isSingleGroupSelection,
                    selectedGroupContainer)
                : RotateSingleTarget(targets, deltaX, deltaY, deltaZ);
            if (rotationCount == 0)
            {
                throw new InvalidOperationException("未能旋转任何对象；请确认已启用三维格式。");
            }

            return rotationCount;
        }

        /// <summary>
        /// Unlike the orbit callback, this path uses only the native increment with no local
        /// fallback, so a shape the native helper rejects is not counted.
        /// </summary>
        private static int RotateSingleTarget(IList<Microsoft.Office.Interop.PowerPoint.Shape> targets, float deltaX, float deltaY, float deltaZ)
        {
            var rotationCount = 0;
            foreach (var target in targets)
            {
                if (Shape3DPptNativeRotationHelper.ApplyIncrement(target, deltaX, deltaY, deltaZ))
                {
                    rotationCount++;
                }
            }

            return rotationCount;
        }

        /// <summary>
        /// 将单个普通形状应用为标准正交视图（已知相机 ID + 透视；不依赖 Azimuth 读模型）。
        /// </summary>
        internal static bool TryApplyStandardView(Microsoft.Office.Interop.PowerPoint.Shape shape, Shape3DStandardView view)
        {
            // Unknown enum values have no pose, so the method reports false instead of throwing;
            // no undo entry is opened here.
            if (shape == null || !TryGetStandardViewPose(view, out var pose))
            {
                return false;
            }

            return TryApplyStandardViewToShape(shape, pose, true);
        }

        /// <summary>
        /// 按标准视图预览对选中对象集合进行姿态应用。
        /// </summary>
        internal static int ApplyStandardView(Microsoft.Office.Interop.PowerPoint.Application app, Shape3DStandardView view)
        {
            if (!TryGetStandardViewPose(view, out var pose))
            {
                throw new InvalidOperationException("未能设置视图。");
            }

            // The undo entry is opened after pose lookup, so an unknown view throws without
            // leaving an empty undo step.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            if (SpikeMeshOrbitSync.TryApplyViewWithOrbit(
                app,
                shape => TryApplyStandardViewToShape(shape, pose, true)))
            {
                return 1;
            }

            var targets = Shape3DSelectionHelper.CollectTargets(app, out var isSingleGroupSelection, out var selectedGroupContainer);
            var groupContainer = ResolveStandardViewGroup(targets, isSingleGroupSelection, selectedGroupContainer);
            // When a group is resolved, only the group shape gets the pose and its children follow
            // it; the count reported is the number of targets, but at least 1, so a group with no
            // collected targets still reports 1.
            if (groupContainer != null)
            {
                if (!TryApplyStandardViewToShape(groupContainer, pose, true))
                {
                    throw new InvalidOperationException("未能设置视图。");
                }

                return Math.Max(1, targets.Count);
            }

            var rotationCount = 0;
            foreach (var target in targets)
            {
                if (TryApplyStandardViewToShape(target, pose, true))
                {
                    rotationCount++;
                }
            }

            if (rotationCount == 0)
            {
                throw new InvalidOperationException("未能设置视图。");
            }

            return rotationCount;
        }

        /// <summary>
        /// Prefers the container reported by selection; otherwise looks for a shared parent group
        /// only when the selection is a single group or holds two or more shapes. If that lookup
        /// gives null, the caller poses each target on its own.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Shape? ResolveStandardViewGroup(
            IList<Microsoft.Office.Interop.PowerPoint.Shape> targets,
            bool isSingleGroupSelection,
            Microsoft.Office.Interop.PowerPoint.Shape? selectedGroupContainer)
        {
            if (selectedGroupContainer != null)
            {
                return selectedGroupContainer;
            }

            if (isSingleGroupSelection || targets.Count >= 2)
            {
                return Shape3DVisualCenterHelper.TryGetCommonParentGroup(targets);
            }

            return null;
        }

        /// <summary>
        /// Each pose carries a camera ID, the X/Y angles used with that camera, whether perspective
        /// is zeroed, and X/Y/Z fallback angles. Front and OrthographicFront share the same pose;
        /// only IsometricLeftDown keeps its camera's perspective.
        /// </summary>
        private static bool TryGetStandardViewPose(Shape3DStandardView view, out StandardViewPose pose)
        {
            switch (view)
            {
                case Shape3DStandardView.IsometricLeftDown:
                    pose = new StandardViewPose(CameraIsometricLeftDown, 0f, 0f, false, 35.3f, 45f, 0f);
                    return true;
                case Shape3DStandardView.Top:
                    // Office has no orthographic top, bottom, side or back camera: those views
                    // turn the orthographic front camera to their angles, the same ones written
                    // when camera preset writes do not hold.
                    pose = new StandardViewPose(CameraOrthographicFront, 90f, 0f, true, 90f, 0f, 0f);
                    return true;
                case Shape3DStandardView.OrthographicFront:
                    pose = new StandardViewPose(CameraOrthographicFront, 0f, 0f, true, 0f, 0f, 0f);
                    return true;
                case Shape3DStandardView.Front:
                    pose = new StandardViewPose(CameraOrthographicFront, 0f, 0f, true, 0f, 0f, 0f);
                    return true;
                case Shape3DStandardView.Left:
                    pose = new StandardViewPose(CameraOrthographicFront, 0f, 90f, true, 0f, 90f, 0f);
                    return true;
                case Shape3DStandardView.Bottom:
                    pose = new StandardViewPose(CameraOrthographicFront, -90f, 0f, true, -90f, 0f, 0f);
                    return true;
                case Shape3DStandardView.Back:
                    pose = new StandardViewPose(CameraOrthographicFront, 0f, 180f, true, 0f, 180f, 0f);
                    return true;
                case Shape3DStandardView.Right:
                    pose = new StandardViewPose(CameraOrthographicFront, 0f, -90f, true, 0f, -90f, 0f);
                    return true;
                default:
                    pose = default;
                    return false;
            }
        }

        /// <summary>
        /// RotationX and RotationY pair with Camera when preset writes hold, with Z taken as 0; the
        /// Fallback angles are written instead when they do not. The incremental path reads only
        /// RotationX and RotationY.
        /// </summary>
        private readonly struct StandardViewPose
        {
            internal int Camera { get; }
            internal float RotationX { get; }
            internal float RotationY { get; }
            internal bool ZeroPerspective { get; }
            internal float FallbackX { get; }
            internal float FallbackY { get; }
            internal float FallbackZ { get; }

            internal StandardViewPose(
                int camera,
                float rotationX,
                float rotationY,
                bool zeroPerspective,
                float fallbackX,
                float fallbackY,
                float fallbackZ)
            {
                Camera = camera;
                RotationX = rotationX;
                RotationY = rotationY;
                ZeroPerspective = zeroPerspective;
                FallbackX = fallbackX;
                FallbackY = fallbackY;
                FallbackZ = fallbackZ;
            }
        }

        /// <summary>
        /// The incremental path runs only when the absolute write throws; an absolute write that
        /// succeeds is never checked against the result.
        /// </summary>
        private static bool TryApplyStandardViewToShape(Microsoft.Office.Interop.PowerPoint.Shape shape, StandardViewPose pose, bool resetPlanarRotation)
        {
            if (shape == null)
            {
                return false;
            }

            // resetPlanarRotation clears the 2D Rotation so a flat spin does not tilt the standard
            // view.
            if (TryApplyStandardViewAbsolute(shape, pose, resetPlanarRotation))
            {
                return true;
            }

            return TryApplyStandardViewIncremental(shape, pose, resetPlanarRotation);
        }

        /// <summary>
        /// 按预设相机 ID + 固定透视写入 PPT 标准姿态；全程不依赖 Azimuth×Rotation.Y 回读。
        /// </summary>
        private static bool TryApplyStandardViewAbsolute(Microsoft.Office.Interop.PowerPoint.Shape shape, StandardViewPose pose, bool resetPlanarRotation)
        {
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // Host capabilities must be probed before OfficeThreeDHostCaps.Current is read
                // below, or the stick flag could be unset for this host.
                OfficeThreeDHostCaps.EnsureProbedFromShape(shape);
                dynamic threeD = shape.ThreeD;
                threeD.Visible = MsoTriStateTrue;

                // Camera and perspective failures are swallowed inside the helpers, so the angle
                // write still runs; only a throw from the visibility, orientation or Rotation
                // steps sends the caller to the incremental path.
                TrySetCamera(threeD, pose.Camera);
                if (pose.ZeroPerspective)
                {
                    TrySetPerspective(threeD, 0f);
                }

                // Example: for Left with writes holding, X=0, Y=90 and Z=0 are written; otherwise
                // the fallback X=0, Y=90, Z=0 is written, and for IsometricLeftDown the fallback
                // is X=35.3, Y=45.
                if (OfficeThreeDHostCaps.Current.CameraPresetWritesStick)
                {
                    Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(shape, pose.RotationX, pose.RotationY, 0f);
                }
                else
                {
                    Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(shape, pose.FallbackX, pose.FallbackY, pose.FallbackZ);
                }

                if (resetPlanarRotation)
                {
                    shape.Rotation = 0f;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 旧实现兜底：写相机 ID 后折算本端视锥到目标旋转（与 MSO Azimuth 折叠规则解耦时的退路）。
        /// </summary>
        private static bool TryApplyStandardViewIncremental(Microsoft.Office.Interop.PowerPoint.Shape shape, StandardViewPose pose, bool resetPlanarRotation)
        {
            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                dynamic threeD = shape.ThreeD;
                threeD.Visible = MsoTriStateTrue;

                TrySetCamera(threeD, pose.Camera);
                if (pose.ZeroPerspective)
                {
                    TrySetPerspective(threeD, 0f);
                }

                Shape3DLocalRotationHelper.TryReadPptAngles(shape, out var currentRotationX, out var currentRotationY, out var currentRotationZ);

                // Example: current X 30 and target X 90 give an increment of 60; Z always aims at
                // 0, so its increment is minus the current Z.
                var deltaRotationX = pose.RotationX - currentRotationX;
                var deltaRotationY = pose.RotationY - currentRotationY;
                var deltaRotationZ = -currentRotationZ;

                // Differences of 0.001 degree or less are skipped, so a shape already at the
                // target gets no increment call.
                if (Math.Abs(deltaRotationX) > 0.001f)
                {
                    threeD.IncrementRotationX(deltaRotationX);
                }

                if (Math.Abs(deltaRotationY) > 0.001f)
                {
                    threeD.IncrementRotationY(deltaRotationY);
                }

                if (Math.Abs(deltaRotationZ) > 0.001f)
                {
                    threeD.IncrementRotationZ(deltaRotationZ);
                }

                if (resetPlanarRotation)
                {
                    shape.Rotation = 0f;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void TrySetPerspective(dynamic threeD, float perspectiveDeg)
        {
            OfficeThreeDHostCaps.TryWritePerspective(threeD, perspectiveDeg);
        }

        /// <summary>
        /// Tries the SetPresetCamera method first and the PresetCamera property second; if both
        /// throw, the camera is left unchanged and no error surfaces.
        /// </summary>
        private static void TrySetCamera(dynamic threeD, int camera)
        {
            try
            {
                threeD.SetPresetCamera(camera);
            }
            catch
            {
                try
                {
                    threeD.PresetCamera = camera;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// One shared generator, so repeated picks in a session come from one sequence instead of
        /// reseeding per call.
        /// </summary>
        private static readonly Random RandomDegrees = new Random();

        /// <summary>
        /// Each target gets its own random angle on the chosen axis, while its other two axes keep
        /// their current values. The empty check comes before the undo entry, so an empty selection
        /// opens none.
        /// </summary>
        internal static int ApplyRandomAxisAbsolute(Microsoft.Office.Interop.PowerPoint.Application app, RotationAxis axis, float minDeg, float maxDeg)
        {
            var targets = Shape3DSelectionHelper.CollectTargets(app, out _, out _);
            if (targets.Count == 0)
            {
                throw new InvalidOperationException("请先选中三维对象。");
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var success = 0;
            foreach (var target in targets)
            {
                if (TryApplyRandomAxisAbsolute(target, axis, minDeg, maxDeg))
                {
                    success++;
                }
            }

            if (success == 0)
            {
                throw new InvalidOperationException("未能旋转任何对象；请确认已启用三维格式。");
            }

            return success;
        }

        /// <summary>
        /// One random angle is drawn and added to every target on the chosen axis; X, and any axis
        /// other than Y or Z, falls to the default arm.
        /// </summary>
        internal static int ApplyRandomAxisDelta(Microsoft.Office.Interop.PowerPoint.Application app, RotationAxis axis, float minDeg, float maxDeg)
        {
            var deg = PickRandomDegrees(minDeg, maxDeg);
            return axis switch
            {
                RotationAxis.Y => IncrementRotation(app, 0f, deg, 0f),
                RotationAxis.Z => IncrementRotation(app, 0f, 0f, deg),
                _ => IncrementRotation(app, deg, 0f, 0f)
            };
        }

        private static bool TryApplyRandomAxisAbsolute(Microsoft.Office.Interop.PowerPoint.Shape shape, RotationAxis axis, float minDeg, float maxDeg)
        {
            if (shape == null)
            {
                return false;
            }

            try
            {
                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
                // If the current angles cannot be read, the shape is skipped rather than given a
                // pose built from unknown values.
                if (!Shape3DLocalRotationHelper.TryReadPptAngles(shape, out var rotationX, out var rotationY, out var rotationZ))
                {
                    return false;
                }

                var target = PickRandomDegrees(minDeg, maxDeg);
                switch (axis)
                {
                    case RotationAxis.Y:
                        rotationY = target;
                        break;
                    case RotationAxis.Z:
                        rotationZ = target;
                        break;
                    default:
                        rotationX = target;
                        break;
                }

                // The other two axes are written back as read, so only the chosen axis changes.
                Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(shape, rotationX, rotationY, rotationZ);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Result lies in [minDeg, maxDeg) because NextDouble is below 1; e.g. 0 to 90 with a draw
        /// of 0.5 gives 45.
        /// </summary>
        private static float PickRandomDegrees(float minDeg, float maxDeg)
        {
            // An empty or reversed range is widened to one degree above minDeg: min 30 and max 10
            // yield a value in [30, 31).
            if (maxDeg <= minDeg)
            {
                maxDeg = minDeg + 1f;
            }

            return minDeg + (float)(RandomDegrees.NextDouble() * (maxDeg - minDeg));
        }

    }
}
