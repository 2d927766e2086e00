/*
 * Duplicates, moves, groups and adjusts the 3D properties of PowerPoint shapes through COM
 * interop, reading and writing ThreeD mostly through late-bound dynamic access. Most operations
 * swallow COM exceptions and fall back to null, 0 or an unchanged shape, so callers get no error
 * signal. The Z helpers build on one another: ReadZ cleans up a raw value, ReadEffectiveBottomZ
 * and TryReadSceneCenterZ add group and bevel-radius logic on top, and the setters write only when
 * ThreeD.Visible is true. Group-wide changes either recurse through GroupItems or walk a leaf list
 * from Shape3DSelectionHelper, and moving a shape to the slide root goes through the clipboard
 * with retries.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>
    /// 3D 形状的复制、定位与组合工具：
    /// - 复制形状并与源对齐边界，或将副本移到幻灯片根；
    /// - 将多个形状成组；
    /// - 读写三维 Z、旋转与投影深度；
    /// - 从参考形状复制三维场景（相机、透视、方向）。
    /// </summary>
    internal static class Shape3DArrayPlacement
    {
        /// <summary>
        /// Late-bound properties come back as plain ints, so they are compared against the numeric
        /// values of the Office enums: msoTrue for ThreeD.Visible here, and msoGroup for Shape.Type
        /// below.
        /// </summary>
        private const int MsoTriStateTrue = -1;
        private const int MsoShapeGroup = 6;

        /// <summary>
        /// Duplicate returns a shape range whose index is 1-based, so range[1] is the first copy;
        /// an empty range or any COM exception gives null.
        /// </summary>
        internal static Shape? DuplicateShape(Shape source)
        {
            try
            {
                var range = source.Duplicate();
                return range != null && range.Count >= 1 ? range[1] : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// 在原图位置直接复制副本（不移到 Slide 根），并与源对齐边界。
        /// </summary>
        internal static Shape? DuplicateShapeInPlace(Shape source)
        {
            // Only the position and size are snapped back onto the source; a null duplicate is
            // returned unchanged without snapping.
            var r = DuplicateShape(source);
            if (r == null || source == null) return r;
            SnapSlideBounds(source, r);
            return r;
        }

        /// <summary>复制副本与模板完全重合后再改位置（部分引擎下 Duplicate 后 TL 会轻微偏移）。</summary>
        internal static void SnapSlideBounds(Shape source, Shape target)
        {
            // Left and Top are written outside the try, so a failure there reaches the caller,
            // while a failure writing the size is ignored and leaves the duplicate at its own
            // size.
            if (source == null || target == null) return;
            target.Left = source.Left;
            target.Top = source.Top;
            try
            {
                target.Width = source.Width;
                target.Height = source.Height;
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// If the move to the root fails, the duplicate is still returned, left wherever Duplicate
        /// placed it, typically inside the source's group.
        /// </summary>
        internal static Shape? TryDuplicateShapeToSlideRoot(Shape source, Slide slide)
        {
            var dup = DuplicateShape(source);
            if (dup == null) return null;
            return TryReparentShapeToSlideRoot(dup, slide);
        }

        /// <summary>
        /// 将形状移到幻灯片根：已是幻灯片直接子项时原样返回；
        /// 否则复制后粘贴到幻灯片根并删除原形状。
        /// </summary>
        /// <returns>
        /// 粘贴得到的形状；粘贴始终失败时返回原形状。
        /// </returns>
        internal static Shape? TryReparentShapeToSlideRoot(Shape shape, Slide slide)
        {
            if (shape == null || slide == null) return null;
            // A shape already on the slide root is returned as is, without any clipboard round
            // trip.
            if (TryIsDirectChildOfSlide(shape, slide)) return shape;
            try
            {
                shape.Copy();
                // 剪贴板可能短暂未就绪
                for (int attempt = 0; attempt < 8; attempt++)
                {
                    // The backoff grows linearly: attempt 1 waits 12 ms and attempt 7 waits 84 ms,
                    // so all eight attempts wait 336 ms in total, and DoEvents pumps messages
                    // before each paste.
                    if (attempt > 0)
                        System.Threading.Thread.Sleep(12 * attempt);
                    System.Windows.Forms.Application.DoEvents();
                    try
                    {
                        slide.Shapes.Paste();
                        // The pasted shape is taken to be the last item in the slide's Shapes
                        // collection.
                        var pasted = slide.Shapes[slide.Shapes.Count];
                        // The original is removed only after a paste has succeeded, so a failed
                        // paste never loses the shape.
                        ShapeThreeDFormatHelper.TryDeleteShape(shape); // 删除原形状
                        return pasted;
                    }
                    catch
                    {
                        /* 重试粘贴 */
                    }
                }
            }
            catch { }
            // When Copy throws or all eight pastes fail, the original shape comes back still in
            // its group, and callers cannot tell this from success except by checking its parent.
            return shape;
        }

        private static bool TryIsDirectChildOfSlide(Shape shape, Slide slide)
        {
            if (shape == null || slide == null) return false;
            try
            {
                // A shape inside a group still reports the slide as its parent, so ParentGroup is
                // checked first; it throws for a shape outside any group.
                try { if (shape.ParentGroup != null) return false; } catch { }
                var p = shape.Parent as Slide;
                // Slides are matched by SlideID rather than by object reference.
                return p != null && ((_Slide)p).SlideID == ((_Slide)slide).SlideID;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Left and Top are absolute slide coordinates, and a Z offset no larger than 0.001 in
        /// magnitude is treated as none.
        /// </summary>
        internal static void PlaceShape(Shape shape, float left, float top, float? zOffset = null)
        {
            if (shape == null) return;
            shape.Left = left;
            shape.Top = top;
            if (zOffset.HasValue && Math.Abs(zOffset.Value) > 0.001f)
            {
                // The offset is added to each 3D leaf's current Z, so calling this twice moves the
                // shape twice.
                ApplyZOffsetRecursive(shape, zOffset.Value);
            }
        }

        internal static void TryCopyThreeDFormat(Shape template, Shape target, float zExtra = 0f)
        {
            try
            {
                dynamic srcTf = template;
                dynamic dstTf = target;
                // When the template has no 3D format, only the Z shift is applied, relative to the
                // target's own Z and recursively into groups.
                if ((int)srcTf.ThreeD.Visible != MsoTriStateTrue)
                {
                    if (Math.Abs(zExtra) > 0.001f)
                    {
                        ApplyZOffsetRecursive(target, zExtra);
                    }
                    return;
                }

                // An exception part way through leaves the properties already written in place,
                // because the catch does not roll them back.
                dstTf.ThreeD.Visible = MsoTriStateTrue;
                dstTf.ThreeD.RotationX = srcTf.ThreeD.RotationX;
                dstTf.ThreeD.RotationY = srcTf.ThreeD.RotationY;
                dstTf.ThreeD.RotationZ = srcTf.ThreeD.RotationZ;
                dstTf.ThreeD.Depth = srcTf.ThreeD.Depth;
                dstTf.ThreeD.Perspective = srcTf.ThreeD.Perspective;
                // With zExtra at zero the target keeps its own Z; otherwise Z becomes the
                // template's Z plus zExtra, for example 10 + 5 = 15, whatever the target had
                // before.
                if (Math.Abs(zExtra) > 0.001f)
                {
                    dstTf.ThreeD.Z = (float)srcTf.ThreeD.Z + zExtra;
                }
            }
            catch { /* single shape may not support 3D */ }
        }

        /// <summary>
        /// Templates come before created shapes in the list that is grouped, and either list may be
        /// null.
        /// </summary>
        internal static void TryGroup(Application app, IReadOnlyList<Shape> templates, IReadOnlyList<Shape> created)
        {
            var all = new List<Shape>();
            if (templates != null) all.AddRange(templates);
            if (created != null) all.AddRange(created);
            TryGroupShapes(app, all);
        }

        internal static void TryGroupShapes(Application? app, IReadOnlyList<Shape>? shapes)
        {
            // The slide comes from the active window's view, so with no application, window or
            // slide view the slide is null and nothing is grouped.
            TryGroupShapesReturningGroup((app?.ActiveWindow?.View?.Slide) as Slide, shapes);
        }

        /// <summary>
        /// 将 shapes 按名称成组并返回组合体；不足两个或 Group 失败时返回 null。
        /// </summary>
        internal static Shape? TryGroupShapesReturningGroup(Slide? slide, IReadOnlyList<Shape>? shapes)
        {
            try
            {
                // Range is given shape names, so every name must resolve on this slide; any
                // failure, including Group itself, returns null.
                if (slide == null || shapes == null || shapes.Count < 2) return null;
                var names = new object[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                    names[i] = shapes[i].Name;
                var dyn = (dynamic)slide;
                return (Shape)dyn.Shapes.Range(names).Group();
            }
            catch
            {
                return null;
            }
        }

        internal static void ApplyZOffsetRecursive(Shape shape, float zOffset)
        {
            if (shape == null) return;
            try
            {
                // Groups carry no Z of their own here; the offset is passed to every child, and
                // nested groups recurse further.
                if ((int)((dynamic)shape).Type == MsoShapeGroup)
                {
                    foreach (Shape child in shape.GroupItems)
                    {
                        // Each recursive call has its own try, so one failing child does not stop
                        // its siblings.
                        ApplyZOffsetRecursive(child, zOffset);
                    }
                    return;
                }

                dynamic tf = shape;
                // 仅在已启用三维格式时追加 Z。
                if ((int)tf.ThreeD.Visible != MsoTriStateTrue)
                    return;

                tf.ThreeD.Z = (float)tf.ThreeD.Z + zOffset;
            }
            catch { /* ignore */ }
        }

        /// <summary>读取当前 3D Z；无效或读取失败时返回 0。</summary>
        internal static float ReadZ(Shape shape)
        {
            try
            {
                dynamic tf = shape.ThreeD;
                float v = (float)tf.Z;
                // NaN, infinities and magnitudes above one million are all reported as 0, the same
                // as a failed read.
                if (float.IsNaN(v) || float.IsInfinity(v) || Math.Abs(v) > 1e6f) return 0f;
                return v;
            }
            catch { return 0f; }
        }

        /// <summary>
        /// 读取有效底部 Z：自身 Z 大于 0.01 时直接返回；
        /// 否则对组合取所有叶子形状中的最大 Z。
        /// </summary>
        internal static float ReadEffectiveBottomZ(Shape shape)
        {
            if (shape == null) return 0f;
            float own = ReadZ(shape);
            // Anything at or below 0.01 counts as no Z, so even a non-group shape with a small
            // positive Z goes on to the group check.
            if (own > 0.01f) return own;
            try
            {
                if ((int)((dynamic)shape).Type != MsoShapeGroup) return own;
                // Starting at 0 means negative leaf Z values never win; for example a group whose
                // own Z is 0 and whose leaves have Z 5 and 12 returns 12.
                float maxChild = 0f;
                var leaves = new List<Shape>();
                Shape3DSelectionHelper.CollectLeafShapesFromRoot(shape, leaves);
                foreach (var leaf in leaves)
                    maxChild = Math.Max(maxChild, ReadZ(leaf));
                return maxChild;
            }
            catch
            {
                return own;
            }
        }

        /// <summary>
        /// Delegates to the ball-and-stick tag check without reading any 3D state.
        /// </summary>
        internal static bool IsBallStick(Shape shape)
        {
            return BallStickPptTags.IsBallStick(shape);
        }

        /// <summary>
        /// 读取场景中心 Z：Z 过小（不大于 0.01 或小于斜角半径的 0.45 倍）时以斜角半径代替。
        /// </summary>
        internal static float TryReadSceneCenterZ(Shape shape)
        {
            if (shape == null) return 0f;
            // The radius is the bevel depth, or half the larger side when there is no real bevel,
            // so a 40x30 shape without a bevel gives 20.
            float radius = TryReadSphereBevelRadius(shape);
            float z = ReadZ(shape);
            if (z <= 0.01f) return radius;
            // With radius 20 the threshold is 9: a Z of 8 returns 20, while a Z of 30 returns 30.
            if (z < radius * 0.45f) return radius;
            return z;
        }

        /// <summary>
        /// 以参考形状的场景中心 Z 为基准设置目标 Z，并按两者斜角半径之差补偿；
        /// 无参考时直接把偏移量作为绝对 Z。
        /// </summary>
        internal static void TrySetSceneCenterZRelativeToReference(Shape target, Shape? referenceShape, float worldOffsetZ)
        {
            if (target == null) return;
            if (referenceShape == null)
            {
                TrySetAbsoluteZ(target, worldOffsetZ);
                return;
            }

            float referenceCenterZ = TryReadSceneCenterZ(referenceShape);
            float referenceRadius = TryReadSphereBevelRadius(referenceShape);
            float targetRadius = TryReadSphereBevelRadius(target);
            // The radius difference keeps surfaces aligned; for example a reference center of 20,
            // offset 10, target radius 5 and reference radius 20 give a target Z of 15.
            TrySetAbsoluteZ(target, referenceCenterZ + worldOffsetZ + targetRadius - referenceRadius);
        }

        /// <summary>
        /// 仅在已启用三维格式时设置绝对 Z。
        /// </summary>
        internal static void TrySetAbsoluteZ(Shape shape, float z)
        {
            if (shape == null) return;
            try
            {
                dynamic tf = shape;
                // A shape without an enabled 3D format is left silently unchanged.
                if ((int)tf.ThreeD.Visible == MsoTriStateTrue)
                    tf.ThreeD.Z = z;
            }
            catch { /* 形状不支持三维 */ }
        }

        /// <summary>
        /// 设置有效绝对 Z：非组合直接设置；组合按当前有效底部 Z 计算差值后整体平移。
        /// </summary>
        internal static void TrySetEffectiveAbsoluteZ(Shape shape, float absoluteZ)
        {
            if (shape == null) return;
            // Non-groups get the value directly, while groups are shifted as a whole so their
            // children keep their relative Z.
            if (!Shape3DSelectionHelper.TryIsGroupShape(shape))
            {
                TrySetAbsoluteZ(shape, absoluteZ);
                return;
            }

            float current = ReadEffectiveBottomZ(shape);
            float delta = absoluteZ - current;
            // For example, a current bottom of 12 and a requested 30 give a delta of 18 added to
            // the root and to every 3D leaf.
            if (Math.Abs(delta) < 0.001f) return;
            TryApplyThreeDZDelta(shape, delta);
        }

        /// <summary>
        /// 对形状及其所有子项中已启用三维的形状强制设置同一绝对 Z。
        /// </summary>
        internal static void TryForceAbsoluteBottomZRecursive(Shape shape, float absoluteZ)
        {
            // Unlike the delta path, every 3D node at every depth, including nested group shapes,
            // gets the same Z, which removes any Z differences between children.
            if (shape == null) return;
            if (Shape3DSelectionHelper.TryIsThreeDVisible(shape))
                TrySetAbsoluteZ(shape, absoluteZ);
            if (!Shape3DSelectionHelper.TryIsGroupShape(shape)) return;
            try
            {
                foreach (Shape child in shape.GroupItems)
                    TryForceAbsoluteBottomZRecursive(child, absoluteZ);
            }
            catch { /* COM 调用失败时保持原状 */ }
        }

        /// <summary>
        /// 对根及其所有已启用三维的叶子形状的 Z 统一加上 deltaZ。
        /// </summary>
        private static void TryApplyThreeDZDelta(Shape? root, float deltaZ)
        {
            if (root == null || Math.Abs(deltaZ) < 0.001f) return;
            // The root is adjusted as well as its leaves, because a root with its own 3D format is
            // not part of the leaf list.
            if (Shape3DSelectionHelper.TryIsThreeDVisible(root))
                TrySetAbsoluteZ(root, ReadZ(root) + deltaZ);

            var leaves = new List<Shape>();
            Shape3DSelectionHelper.CollectLeafShapesFromRoot(root, leaves);
            foreach (var leaf in leaves)
            {
                if (leaf == null || !Shape3DSelectionHelper.TryIsThreeDVisible(leaf)) continue;
                TrySetAbsoluteZ(leaf, ReadZ(leaf) + deltaZ);
            }
        }

        /// <summary>
        /// 从 ThreeD 读取 RotationX/Y/Z；未启用三维或读取失败时返回 0。
        /// </summary>
        internal static void TryReadThreeDRotation(Shape shape, out float rotationX, out float rotationY, out float rotationZ)
        {
            // The outputs are zeroed first, so null, non-3D and failed reads yield 0; a failure
            // after RotationX still keeps the values already read.
            rotationX = rotationY = rotationZ = 0f;
            if (shape == null) return;
            try
            {
                dynamic tf = shape;
                if ((int)tf.ThreeD.Visible != MsoTriStateTrue)
                    return;
                rotationX = (float)tf.ThreeD.RotationX;
                rotationY = (float)tf.ThreeD.RotationY;
                rotationZ = (float)tf.ThreeD.RotationZ;
            }
            catch { return; }
        }

        /// <summary>
        /// 仅在已启用三维格式时设置三维旋转，不改变位置与深度。
        /// </summary>
        internal static void TryApplyThreeDRotationOnly(Shape target, float rotationX, float rotationY, float rotationZ)
        {
            if (target == null) return;
            try
            {
                dynamic tf = target;
                // Position, depth and Z are never written, and shapes without 3D are skipped.
                if ((int)tf.ThreeD.Visible != MsoTriStateTrue)
                    return;
                tf.ThreeD.RotationX = rotationX;
                tf.ThreeD.RotationY = rotationY;
                tf.ThreeD.RotationZ = rotationZ;
            }
            catch { /* ignore */ }
        }

        /// <summary>
        /// 有效投影深度：取 ThreeD.Depth（不小于 0）与斜角半径两倍（不小于 0.75）中的较大值；
        /// 读取失败时回退到宽高中的较大者。
        /// </summary>
        internal static float TryReadEffectiveProjectionDepth(Shape shape)
        {
            if (shape == null) return 0f;
            try
            {
                float publicDepth = 0f;
                dynamic tf = shape;
                // Negative depths are clamped to 0 by the max with publicDepth.
                float depth = Math.Max(publicDepth, (float)tf.ThreeD.Depth);
                float bevel = TryReadSphereBevelRadius(shape);
                // The doubled bevel radius is a floor; for example a depth of 10 with radius 50
                // returns 100, and the result is never below 0.75.
                return Math.Max(depth, Math.Max(0.75f, bevel * 2f));
            }
            catch { return Math.Max(shape.Width, shape.Height); }
        }

        /// <summary>
        /// 读取 ThreeD.Depth（不小于 0）；读取失败时返回 0。
        /// </summary>
        internal static float TryReadRotationProjectionDepth(Shape? shape)
        {
            if (shape == null) return 0f;
            try
            {
                float publicDepth = 0f;
                dynamic tf = shape;
                // Unlike the effective depth, no bevel floor is applied, and failures return 0
                // rather than a size-based value.
                return Math.Max(publicDepth, (float)tf.ThreeD.Depth);
            }
            catch { return 0f; }
        }

        internal static void TryAlignSceneCenterZToReference(Shape target, Shape reference)
        {
            // An offset of 0 puts the target's scene center at the reference's center after the
            // radius compensation.
            TrySetSceneCenterZRelativeToReference(target, reference, 0f);
        }

        internal static float TryReadSphereBevelRadius(Shape shape)
        {
            if (shape == null) return 0f;
            try
            {
                dynamic tf = shape.ThreeD;
                float bevel = Math.Max((float)tf.BevelTopDepth, (float)tf.BevelBottomDepth);
                float depth = Math.Max(shape.Width, shape.Height);
                // Only a bevel deeper than 0.35 counts; otherwise half the larger side is used
                // with a floor of 0.75, so a 1x1 shape gives 0.75 and a 100x60 shape gives 50.
                if (bevel > 0.35f) return bevel;
                return Math.Max(0.75f, depth * 0.5f);
            }
            catch
            {
                // The same size-based fallback is used when the ThreeD bevel properties cannot be
                // read.
                float depth = Math.Max(shape.Width, shape.Height);
                return Math.Max(0.75f, depth * 0.5f);
            }
        }

        /// <summary>
        /// 以参考形状为准复制三维场景：参考未启用三维时不做任何事；
        /// 否则启用目标三维格式，复制预设相机、透视、三维方向与平面旋转。
        /// </summary>
        internal static void TryCopyReferenceThreeDScene(Shape reference, Shape target)
        {
            if (reference == null || target == null) return;
            try
            {
                dynamic srcTf = reference;
                dynamic dstTf = target;

                // A reference without 3D leaves the target completely untouched, including its 2D
                // rotation.
                if ((int)srcTf.ThreeD.Visible != MsoTriStateTrue)
                    return;

                dstTf.ThreeD.Visible = MsoTriStateTrue;

                // Perspective and angles are read from the reference before anything is written,
                // and perspective is written after the camera preset, so the reference's
                // perspective value is the last one applied.
                float perspective = (float)srcTf.ThreeD.Perspective;
                Shape3DLocalRotationHelper.TryReadRawThreeDAngles(reference, out float refRx, out float refRy, out float refRz);

                TryCopyPresetCamera(srcTf.ThreeD, dstTf.ThreeD);
                TryWritePerspective(dstTf.ThreeD, perspective);
                Shape3DLocalRotationHelper.ApplyThreeDOrientationOnly(target, refRx, refRy, refRz);

                // The flat slide rotation is copied last and separately from the 3D orientation.
                target.Rotation = reference.Rotation;
            }
            catch { /* 平台差异或组编辑限制，忽略 */ }
        }

        /// <summary>
        /// Copies camera, perspective, lighting and material but no rotation, depth or Z.
        /// </summary>
        internal static void TryCopyThreeDCameraOnly(Shape reference, Shape target)
        {
            if (reference == null || target == null) return;
            try
            {
                dynamic srcTf = reference;
                dynamic dstTf = target;
                if ((int)srcTf.ThreeD.Visible != MsoTriStateTrue)
                    return;

                dstTf.ThreeD.Visible = MsoTriStateTrue;

                float perspective = (float)srcTf.ThreeD.Perspective;
                TryCopyPresetCamera(srcTf.ThreeD, dstTf.ThreeD);
                TryWritePerspective(dstTf.ThreeD, perspective);
                // Lighting and material each sit in their own try, so one failing does not skip
                // the other.
                try { dstTf.ThreeD.PresetLighting = srcTf.ThreeD.PresetLighting; } catch { /* platform-dependent */ }
                try { dstTf.ThreeD.PresetMaterial = srcTf.ThreeD.PresetMaterial; } catch { /* platform-dependent */ }
            }
            catch { /* never reject the formation for camera compatibility */ }
        }

        /// <summary>
        /// Keeping this write in its own try lets the caller's later steps run even when
        /// perspective cannot be set.
        /// </summary>
        private static void TryWritePerspective(dynamic threeD, float perspective)
        {
            try
            {
                threeD.Perspective = perspective;
            }
            catch { /* 部分平台限制单独写 Perspective */ }
        }

        /// <summary>
        /// 从源 ThreeD 复制预设相机：优先调用 SetPresetCamera，失败时直接写 PresetCamera 属性；
        /// 全部失败时忽略。
        /// </summary>
        private static void TryCopyPresetCamera(dynamic srcThreeD, dynamic dstThreeD)
        {
            try
            {
                // If reading the source preset fails, nothing is written; if both SetPresetCamera
                // and the property write fail, the outer catch swallows the error.
                int preset = (int)srcThreeD.PresetCamera;
                try
                {
                    dstThreeD.SetPresetCamera(preset);
                }
                catch { dstThreeD.PresetCamera = preset; }
            }
            catch { }
        }
    }
}
