/*
 * Duplicates each selected PowerPoint shape into a grid of copies along X, Y and a depth layer
 * axis Z, then runs originals and copies through a shared fit-and-clamp pipeline and optionally
 * groups them. CreateArray checks the slide and selection, clamps the options, and records the
 * selection's bounding box before any copy exists. It then opens an undo entry and builds the
 * copies template by template. Depth is written into the 3D Z property when the template uses 3D
 * format, or else drawn as a 30° isometric shift of Left and Top. Failures while duplicating,
 * copying 3D settings or grouping are swallowed so the rest of the array still gets built.
 */
using System;
using System.Collections.Generic;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services
{
    /// <summary>
    /// 复制阵列：多方向份数 + 近似 3D 复制（复制原形状 ThreeD 格式 + 层间 Z 偏移）。
    /// </summary>
    internal static class Shape3DArrayService
    {
        /// <summary>
        /// Office tri-state "true" is -1, so ThreeD.Visible is compared against this value.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        // 30° 立体投影 cos/sin，用于"非 3D 壳体"分支的 X/Y 视觉偏移。
        private const float IsoCos30 = 0.8660254f;   // cos(30°)
        /// <summary>
        /// Each deeper layer has this share of its Z step subtracted from Top, which lifts it
        /// upward on the slide.
        /// </summary>
        private const float IsoSin30 = 0.5f;         // sin(30°) — 用于 Y 视觉上抬
        /// <summary>
        /// Office shape-type value for a group, used to recurse into GroupItems.
        /// </summary>
        private const int MsoShapeGroup = 6;

        internal static int CreateArray(PowerPointApp app, Shape3DArrayOptions options)
        {
            // Requires a window showing a slide and throws instead of returning 0.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            // A null options object becomes the defaults, and ValidateOptions then clamps the
            // values on that object in place.
            options = options ?? new Shape3DArrayOptions();
            ValidateOptions(options);

            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            if (selected.Count == 0)
            {
                throw new InvalidOperationException("请先选中至少一个对象。");
            }

            // The bounding box is taken from the original selection before any copies exist, and
            // the pipeline later receives it as the reference extent.
            ShapeFieldDomainApplyHelper.TryGetAabb(selected,
                out var bL, out var bT, out var bR, out var bB, out var bW, out var bH);

            // Starts a new undo entry before anything is created.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var newShapes = new List<Shape>();
            foreach (var template in selected)
            {
                newShapes.AddRange(CreateArrayForShape(template, options));
            }

            // 源形状 + 本次所有新副本一起交给共用管线：先矩形自适应，再整体越界兜底（与插编号同口径）。
            var permitted = new List<Shape>(selected.Count + newShapes.Count);
            // Originals are passed in as well, so the fit and clamp treat them together with their
            // copies.
            permitted.AddRange(selected);
            permitted.AddRange(newShapes);
            ShapeFieldDomainApplyHelper.ApplyClampAndGuides(app, options.ToFieldOptions(),
                permitted, bL, bT, bR, bB, bW, bH, 0);

            // Grouping is attempted only when at least one copy was made.
            if (options.GroupAfter && newShapes.Count > 0)
            {
                TryGroupArray(app, selected, newShapes);
            }

            // The count covers only the new copies, not the originals.
            return newShapes.Count;
        }

        private static void ValidateOptions(Shape3DArrayOptions options)
        {
            // Each count is clamped to 1..20, so 0 becomes 1 and 50 becomes 20.
            options.Scale = Math.Max(1, Math.Min(20, options.Scale));
            options.CountX = Math.Max(1, Math.Min(20, options.CountX));
            options.CountY = Math.Max(1, Math.Min(20, options.CountY));
            options.CountZ = Math.Max(1, Math.Min(20, options.CountZ));
            options.SpacingXScale = Math.Max(0.05, Math.Min(10.0, options.SpacingXScale));
            options.SpacingYScale = Math.Max(0.05, Math.Min(10.0, options.SpacingYScale));
            options.DepthPt = Math.Max(0f, Math.Min(500f, options.DepthPt));
            options.VerticalShiftPt = Math.Max(-200f, Math.Min(200f, options.VerticalShiftPt));

            // After clamping, a 1×1×1 grid would yield no copies at all, so this is reported as an
            // error.
            if (options.CountX == 1 && options.CountY == 1 && options.CountZ == 1)
            {
                throw new InvalidOperationException("阵列份数至少在一个方向上大于 1。");
            }
        }

        private static List<Shape> CreateArrayForShape(Shape template, Shape3DArrayOptions options)
        {
            var created = new List<Shape>();
            // The step is the template size times the spacing scale, with a floor of 1pt; a width
            // of 100 and a scale of 1.2 give 120pt.
            var dx = (float)Math.Max(1d, template.Width * options.SpacingXScale);
            var dy = (float)Math.Max(1d, template.Height * options.SpacingYScale);
            var depth = options.DepthPt;
            var vShift = options.VerticalShiftPt;

            // 3D mode is used when the option asks for it or when the template already shows a
            // visible 3D effect.
            var nativeThreeD = options.CopyThreeDFormat || TemplateHasThreeD(template);
            // 共享同一条 Z 偏移：3D 格式壳体 → 真 Z；非 3D 壳体 → 30° 视觉偏移。
            var zStep = depth;
            // If several layers are requested but depth and vertical shift are both near zero, the
            // layers would stack exactly, so the row height dy becomes the layer step.
            if (options.CountZ > 1 && Math.Abs(zStep) < 0.05f && Math.Abs(vShift) < 0.05f)
            {
                zStep = dy;
            }

            for (var z = 0; z < options.CountZ; z++)
            {
                for (var iy = 0; iy < options.CountY; iy++)
                {
                    for (var ix = 0; ix < options.CountX; ix++)
                    {
                        // Cell (0,0,0) is the template itself and gets no copy.
                        if (ix == 0 && iy == 0 && z == 0)
                        {
                            continue;
                        }

                        var dup = DuplicateShape(template);
                        if (dup == null)
                        {
                            // A failed duplicate just leaves that cell empty, so fewer copies than
                            // grid cells can be returned.
                            continue;
                        }

                        // 30° 等轴侧投影 X/Y 视觉偏移（非 3D 壳体分支）。
                        float visualX = 0f;
                        float visualY = 0f;
                        // With z = 2 and zStep = 20, visualX is 34.64 and visualY is 20, so the
                        // copy moves 34.64pt right and 20pt up.
                        if (!nativeThreeD && zStep > 0.05f)
                        {
                            var zStepApplied = z * zStep;
                            visualX = zStepApplied * IsoCos30;
                            visualY = zStepApplied * IsoSin30;
                        }

                        dup.Left = template.Left + ix * dx + visualX;
                        // vShift 增量（用户调的纯垂直分量）不要参与 VisualY，否则会被反向抵消。
                        dup.Top = template.Top + iy * dy + z * vShift - visualY;

                        if (options.CopyThreeDFormat || nativeThreeD)
                        {
                            TryCopyThreeDFormat(template, dup, z, zStep);
                        }
                        else if (z > 0 && zStep > 0.05f)
                        {
                            // Z is changed here only on shapes whose own 3D format is visible, so
                            // plain shapes keep just the visual shift.
                            TryApplyZOffsetAny(dup, z * zStep);
                        }

                        created.Add(dup);
                    }
                }
            }

            return created;
        }

        private static bool TemplateHasThreeD(Shape template)
        {
            try
            {
                dynamic dynTemplate = template;
                // Any failure reading the property counts as having no 3D.
                return (int)dynTemplate.ThreeD.Visible == MsoTriStateTrue;
            }
            catch
            {
                return false;
            }
        }

        private static Shape DuplicateShape(Shape source)
        {
            try
            {
                // Duplicate returns a shape range, and its first item (1-based) is the new copy.
                var range = source.Duplicate();
                if (range == null || range.Count < 1)
                {
                    return null;
                }

                return range[1];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Copies rotation, depth and perspective from the template, then adds layerIndex ×
        /// depthStep to Z; an exception partway through leaves the settings that were already
        /// copied.
        /// </summary>
        private static void TryCopyThreeDFormat(Shape template, Shape target, int layerIndex, float depthStep)
        {
            try
            {
                dynamic src = template;
                dynamic dst = target;
                var hasSrcThreeD = false;
                try { hasSrcThreeD = (int)src.ThreeD.Visible == MsoTriStateTrue; } catch { }

                if (hasSrcThreeD)
                {
                    // 显式开 Visible：PowerPoint 新建形状默认 ThreeD.Visible=False，
                    // 不开的话后续的 ThreeD 属性赋值会被引擎忽略、3D 效果看起来没生效。
                    dst.ThreeD.Visible = MsoTriStateTrue;

                    dst.ThreeD.RotationX = src.ThreeD.RotationX;
                    dst.ThreeD.RotationY = src.ThreeD.RotationY;
                    dst.ThreeD.RotationZ = src.ThreeD.RotationZ;
                    dst.ThreeD.Depth = src.ThreeD.Depth;
                    dst.ThreeD.Perspective = src.ThreeD.Perspective;
                }
                else
                {
                    // 显式开 Visible：PowerPoint 新建形状默认 ThreeD.Visible=False，
                    // 不开的话后续的 ThreeD 属性赋值会被引擎忽略、3D 效果看起来没生效。
                    try { dst.ThreeD.Visible = MsoTriStateTrue; } catch { }
                }

                TryApplyZOffsetAny(target, layerIndex * depthStep);
            }
            catch
            {
            }
        }

        private static void TryApplyZOffsetAny(Shape shape, float zOffset)
        {
            // Offsets below 0.05pt are skipped, which also covers layer 0.
            if (shape == null || Math.Abs(zOffset) < 0.05f)
            {
                return;
            }

            ApplyZOffsetRecursive(shape, zOffset);
        }

        private static void ApplyZOffsetRecursive(Shape shape, float zOffset)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                // A group has each of its children offset, recursing through nested groups.
                if ((int)shape.Type == MsoShapeGroup)
                {
                    foreach (Shape child in shape.GroupItems)
                    {
                        ApplyZOffsetRecursive(child, zOffset);
                    }

                    return;
                }

                dynamic dynShape = shape;
                if ((int)dynShape.ThreeD.Visible == MsoTriStateTrue)
                {
                    // The offset is added to the existing Z, so it moves the shape relative to its
                    // current depth.
                    dynShape.ThreeD.Z = (float)dynShape.ThreeD.Z + zOffset;
                }
            }
            catch
            {
                // ignore
            }
        }

        private static void TryGroupArray(PowerPointApp app, IReadOnlyList<Shape> templates, IReadOnlyList<Shape> created)
        {
            try
            {
                var all = new List<Shape>();
                all.AddRange(templates);
                all.AddRange(created);
                // The templates and copies are selected together, and then that selection is
                // grouped.
                SmartSelectionService.ApplySelectionToShapes(app, all);
                var selection = app.ActiveWindow?.Selection;
                // Grouping needs a shape selection with at least two shapes; otherwise nothing
                // happens.
                if (selection != null && selection.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes
                    && selection.ShapeRange.Count >= 2)
                {
                    selection.ShapeRange.Group();
                }
            }
            catch
            {
                // 成组失败不影响已生成阵列
            }
        }
    }
}
