/*
 * Applies one of a fixed table of named 3D viewing angles to the shapes selected in PowerPoint. A
 * preset is found by its enum id or by a ribbon control id; the lookup then takes one of three
 * routes. The first is an orbit-sync route. The second is a single resolved group. The third goes
 * shape by shape. Each shape gets a scene setup step, then X/Y/Z rotations, then a perspective or
 * parallel projection, and finally its flat rotation is reset to zero. An undo entry is started
 * before anything changes. A failed lookup or a run that changes no shape throws
 * InvalidOperationException.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using ppWindowState = Microsoft.Office.Interop.PowerPoint.PpWindowState;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>单个视角：欧拉中文名（PowerPoint 主界面）。</summary>
    internal readonly struct Shape3DEulerViewPresetDefinition
    {
        internal Shape3DEulerViewPresetId Id { get; }

        internal string LabelZh { get; }

        internal string RibbonControlId { get; }

        internal float RotationX { get; }

        internal float RotationY { get; }

        internal float RotationZ { get; }

        /// <summary>透视角度 (°)；≤0.5 用平行投影。</summary>
        internal float Perspective { get; }

        /// <summary>
        /// The perspective argument defaults to 0, so a preset that omits it gets parallel
        /// projection, because TryApplyToShape only uses perspective above 0.5 degrees.
        /// </summary>
        internal Shape3DEulerViewPresetDefinition(
            Shape3DEulerViewPresetId id,
            string labelZh,
            string ribbonControlId,
            float rotationX,
            float rotationY,
            float rotationZ,
            float perspective = 0f)
        {
            Id = id;
            LabelZh = labelZh;
            RibbonControlId = ribbonControlId;
            RotationX = rotationX;
            RotationY = rotationY;
            RotationZ = rotationZ;
            Perspective = perspective;
        }
    }

    internal static class Shape3DEulerViewPresets
    {
        /// <summary>
        /// Only the last two entries set perspective (45°); all the others use parallel projection.
        /// The order matters, because DefaultDefinition picks its entry by index.
        /// </summary>
        private static readonly Shape3DEulerViewPresetDefinition[] Catalog =
        {
            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.Isometric, "等轴测",
                "btn3DViewIso", 35.3f, 45f, 0f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.IsoLeftFront, "左前斜视",
                "btn3DViewP05", 45f, 35f, 0f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.IsoRightFront, "右前斜视",
                "btn3DViewP06", 315f, 35f, 0f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.IsoTop, "俯视斜角",
                "btn3DViewP07", 314.7f, 324.6f, 60.2f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.IsoBottom, "仰视斜角",
                "btn3DViewP08", 314.7f, 35.4f, 299.8f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.ObliqueLeft1, "左斜·轻",
                "btn3DViewP09", 64f, 18f, 0f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.ObliqueRight1, "右斜·轻",
                "btn3DViewP10", 334f, 18f, 0f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.ObliqueTop1, "上斜·轻",
                "btn3DViewP11", 306.5f, 301.3f, 57.6f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.ObliqueLeft2, "左斜·重",
                "btn3DViewP12", 26f, 18f, 0f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.ObliqueRight2, "右斜·重",
                "btn3DViewP13", 296f, 18f, 0f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.ObliqueTop2, "上斜·重",
                "btn3DViewP14", 53.5f, 301.3f, 302.4f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.PerspectiveLoose, "轻微透视",
                "btn3DViewP15", 0f, 309.6f, 0f, perspective: 45f),

            new Shape3DEulerViewPresetDefinition(
                Shape3DEulerViewPresetId.PerspectiveBottom, "自下透视",
                "btn3DViewP16", 0f, 340f, 0f, perspective: 45f),
        };

        /// <summary>
        /// Index 7 is the ObliqueTop1 entry ("上斜·轻"), so inserting or removing an entry before it
        /// changes which preset is the default.
        /// </summary>
        internal static Shape3DEulerViewPresetDefinition DefaultDefinition => Catalog[7];

        internal static IReadOnlyList<Shape3DEulerViewPresetDefinition> All => Catalog;

        /// <summary>
        /// Scans the catalog in order and returns the first entry whose Id matches. If no entry
        /// matches, it returns false and gives back a default struct with null label and zero
        /// angles.
        /// </summary>
        internal static bool TryGet(Shape3DEulerViewPresetId id, out Shape3DEulerViewPresetDefinition definition)
        {
            foreach (var item in Catalog)
            {
                if (item.Id == id)
                {
                    definition = item;
                    return true;
                }
            }

            definition = default;
            return false;
        }

        /// <summary>
        /// A null or empty id returns false without scanning. Matching ignores case, so
        /// "BTN3DVIEWISO" finds the isometric entry. If two entries shared a control id, the first
        /// would win.
        /// </summary>
        internal static bool TryGetByRibbonId(string controlId, out Shape3DEulerViewPresetDefinition definition)
        {
            if (string.IsNullOrEmpty(controlId))
            {
                definition = default;
                return false;
            }

            foreach (var item in Catalog)
            {
                if (string.Equals(item.RibbonControlId, controlId, StringComparison.OrdinalIgnoreCase))
                {
                    definition = item;
                    return true;
                }
            }

            definition = default;
            return false;
        }

        internal static int Apply(Microsoft.Office.Interop.PowerPoint.Application app, Shape3DEulerViewPresetId id)
        {
            // An id that is not in the catalog is an error here and is not silently ignored, so
            // the caller always gets either a count or an exception.
            if (!TryGet(id, out var definition))
            {
                throw new InvalidOperationException("未能设置视角。");
            }

            return ApplyDefinition(app, definition);
        }

        internal static int ApplyFromRibbonId(Microsoft.Office.Interop.PowerPoint.Application app, string controlId)
        {
            if (!TryGetByRibbonId(controlId, out var definition))
            {
                throw new InvalidOperationException("未能设置视角。");
            }

            return ApplyDefinition(app, definition);
        }

        /// <summary>
        /// Returns the number of shapes the view was counted as applied to. The undo entry is
        /// started before any path runs, so every route shares one undo step.
        /// </summary>
        private static int ApplyDefinition(Microsoft.Office.Interop.PowerPoint.Application app, Shape3DEulerViewPresetDefinition definition)
        {
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // If the orbit-sync helper accepts the view, it handles its own targets with
            // TryApplyToShape, and the count is reported as 1 whatever it touched.
            if (SpikeMeshOrbitSync.TryApplyViewWithOrbit(app, shape => TryApplyToShape(shape, definition)))
            {
                return 1;
            }

            var targets = Shape3DSelectionHelper.CollectTargets(app, out var isSingleGroupSelection, out var selectedGroupContainer);
            var group = ResolveGroup(targets, isSingleGroupSelection, selectedGroupContainer);

            if (group != null)
            {
                if (!TryApplyToShape(group, definition))
                {
                    throw new InvalidOperationException("未能设置视角。");
                }

                // A group gets the view once as a whole, but the return value counts its targets,
                // with a floor of 1. For example, a chosen group container with an empty target
                // list still returns 1.
                return Math.Max(1, targets.Count);
            }

            // This is per-shape mode: a shape that fails is skipped and not counted. Only a run
            // where every shape fails, or where there are no targets, throws.
            var applied = 0;
            foreach (var shape in targets)
            {
                if (TryApplyToShape(shape, definition))
                {
                    applied++;
                }
            }

            if (applied == 0)
            {
                throw new InvalidOperationException("未能设置视角。");
            }

            return applied;
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape ResolveGroup(
            IList<Microsoft.Office.Interop.PowerPoint.Shape> targets,
            bool isSingleGroupSelection,
            Microsoft.Office.Interop.PowerPoint.Shape selectedGroupContainer)
        {
            // A group container picked from the selection takes priority over any group worked out
            // from the targets.
            if (selectedGroupContainer != null)
            {
                return selectedGroupContainer;
            }

            // A single lone shape that is not a group selection never gets a group. If the
            // common-parent lookup returns null, ApplyDefinition falls back to the per-shape loop.
            if (isSingleGroupSelection || targets.Count >= 2)
            {
                return Shape3DVisualCenterHelper.TryGetCommonParentGroup(targets);
            }

            return null;
        }

        internal static bool TryApplyToShape(
            Microsoft.Office.Interop.PowerPoint.Shape shape,
            Shape3DEulerViewPresetDefinition definition)
        {
            if (shape == null)
            {
                return false;
            }

            // 0.5 is the cutoff: a 45° preset gets perspective projection, while 0 (or, for
            // example, 0.3) gets the planar ball-stick scene.
            var usePerspectiveProjection = definition.Perspective > 0.5f;
            // Sphere assemblies still get the perspective scene setup, but their own perspective
            // value is never written.
            var applyPerspectiveValue =
                usePerspectiveProjection && !ShapeThreeDFormatHelper.TryIsSphereAssembly(shape);

            // If the scene setup throws, the method returns false before any rotation is written,
            // so that shape keeps its earlier rotation.
            try
            {
                if (usePerspectiveProjection)
                {
                    ShapeThreeDFormatHelper.TryNormalizeGroupLeavesForPerspectiveView(shape);
                    ShapeThreeDFormatHelper.ApplyPerspectiveEulerGroupScene(shape);
                }
                else
                {
                    ShapeThreeDFormatHelper.ApplyPlanarBallStickGroupScene(shape);
                }

                Shape3DSelectionHelper.EnsureThreeDVisible(shape);
            }
            catch
            {
                return false;
            }

            try
            {
                dynamic threeD = shape.ThreeD;
                // The perspective value is written both before and after the rotations. This
                // leaves the preset's value as the last one set once the X/Y/Z writes are done.
                if (applyPerspectiveValue)
                {
                    ShapeThreeDFormatHelper.TryApplyThreeDPerspective(shape, definition.Perspective);
                }

                threeD.RotationX = definition.RotationX;
                threeD.RotationY = definition.RotationY;
                threeD.RotationZ = definition.RotationZ;

                if (applyPerspectiveValue)
                {
                    ShapeThreeDFormatHelper.TryApplyThreeDPerspective(shape, definition.Perspective);
                }
                else if (!usePerspectiveProjection)
                {
                    TrySetPerspective(threeD, 0f);
                }
            }
            catch
            {
                return false;
            }

            // The flat 2D rotation is reset only after the 3D writes succeed, and a failure here
            // is swallowed, so it never turns a success into false.
            TrySetShapeRotation(shape, 0f);
            return true;
        }

        private static void TrySetPerspective(dynamic threeD, float perspectiveDeg)
        {
            OfficeThreeDHostCaps.TryWritePerspective(threeD, perspectiveDeg);
        }

        private static void TrySetShapeRotation(Microsoft.Office.Interop.PowerPoint.Shape shape, float degrees)
        {
            try
            {
                shape.Rotation = degrees;
            }
            catch
            {
            }
        }

    }
}
