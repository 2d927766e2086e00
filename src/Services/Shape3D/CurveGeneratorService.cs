/*
 * Turns the current PowerPoint selection into 3D-formatted shapes on the active slide: a rod drawn
 * along an open path, a profile swept along a rail, or a lathe body revolved from a profile about
 * a vertical axis. Each public entry point first resolves the slide and selected shapes and
 * validates them, throwing InvalidOperationException with a user-facing message. It then opens a
 * new undo entry and hands the geometry to builder and helper services. Colouring, hiding and
 * selecting are wrapped in empty catches so their failure never aborts a finished build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>曲线生成：开放路径圆棍、横纹→三维截面素线横条旋转成型。</summary>
    internal static class CurveGeneratorService
    {
        /// <summary>
        /// Rod diameter in points; the sweep clamps any caller value to at least 0.8.
        /// </summary>
        private const float DefaultRodDiameterPt = 3f;
        private const int DefaultRodRgb = 0xC55A11;
        private const int DefaultLatheRgb = 0xA8A8A8;

        /// <summary>
        /// Returns 1 when the rod is created. Sampling spacing scales with the diameter, floored at
        /// 1.5 pt: d=3 gives 3×0.45=1.35, so 1.5 is used, while d=10 gives 4.5.
        /// </summary>
        internal static int SweepRodFromSelection(Application app, float diameterPt = DefaultRodDiameterPt, int fillRgb = DefaultRodRgb)
        {
            var slide = RequireSlide(app);
            // Passing false keeps axis-like lines eligible here, unlike the lathe profile picker.
            var path = PickSingleOpenPath(app, excludeAxisLines: false);
            if (path == null)
            {
                throw new InvalidOperationException("请选中一条开放曲线（形状→曲线，或线条）；可与其它对象同选，将自动识别最长路径。");
            }

            diameterPt = Math.Max(0.8f, diameterPt);
            if (!ShapeCurvePathSampler.TrySampleOpenPath(path, Math.Max(1.5f, diameterPt * 0.45f), out var points)
                || points.Count < 2)
            {
                throw new InvalidOperationException("无法读取曲线路径，请确认曲线至少有两个节点且可见。");
            }

            // 统一撤销分组
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // The rod is a new polyline freeform built from the samples; the original path is left
            // untouched.
            var rod = ShapeCurvePathSampler.TryCreateOpenPolylineFreeform(slide, points);
            if (rod == null)
            {
                throw new InvalidOperationException("未能沿路径生成圆棍曲线。");
            }

            try
            {
                ((dynamic)rod).Line.ForeColor.RGB = fillRgb;
            }
            catch
            {
                // 非关键步骤：单格式操作失败可跳过
            }

            // The polyline length is passed to ApplyLineRod together with the diameter.
            var pathLength = ShapeCurvePathSampler.ComputePolylineLength(points);
            if (!ShapeThreeDFormatHelper.ApplyLineRod(
                    rod,
                    diameterPt,
                    pathLength,
                    0,
                    45,
                    0.45,
                    true,
                    true))
            {
                // On failure the new freeform is deleted so no unformatted polyline is left
                // behind.
                ShapeThreeDFormatHelper.TryDeleteShape(rod);
                throw new InvalidOperationException("未能为路径应用三维圆棍格式。");
            }

            // The source path is hidden rather than deleted, so it stays on the slide for later
            // reuse.
            TryHideReferencePath(path);
            return 1;
        }

        private static void TryHideReferencePath(Shape referencePath)
        {
            if (referencePath == null)
            {
                return;
            }

            try
            {
                ((dynamic)referencePath).Visible = 0;
            }
            catch
            {
                // 非关键步骤：单格式操作失败可跳过
            }
        }

        /// <summary>截面扫掠：校验选区后沿路径构建扫掠体。</summary>
        internal static int ProfileSweepFromOptions(Application app, CurveSweepOptions options)
        {
            // Returns the slide, profile and rail on success; reason may be null, hence the
            // fallback message.
            if (!CurveSweepBindingService.TryValidateReadyForProfileSweep(
                    app,
                    options,
                    out var slide,
                    out var profile,
                    out var rail,
                    out var reason))
            {
                throw new InvalidOperationException(reason ?? "曲线扫掠参数无效。");
            }

            // Returns the builder's count; its out value is discarded.
            return CurveSweepBuilder.BuildProfileSweep(slide, profile, rail, options, out _);
        }

        /// <summary>
        /// A null measureOptions is loaded from its store, and a null options object becomes the
        /// default. The options instance is modified in place: the layer spacing and, in template
        /// mode, the resolved capture are written back.
        /// </summary>
        internal static int LatheFromSelection(
            Application app,
            LatheRevolveOptions options = null,
            LatheRevolveMeasureOptions measureOptions = null,
            int fillRgb = DefaultLatheRgb)
        {
            var slide = RequireSlide(app);
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            measureOptions = measureOptions ?? LatheRevolveMeasureOptionsStore.LoadOrDefault();

            if (!LatheRevolveBindingService.TryResolveProfile(slide, selected, measureOptions, out var profile, out var reason))
            {
                throw new InvalidOperationException(reason);
            }

            // The axis is resolved after the profile because the resolver receives the profile.
            var axisX = LatheRevolveBindingService.ResolveAxisX(slide, selected, profile, measureOptions);
            var profileFill = ShapeThreeDFormatHelper.TryReadFillRgb(profile);
            // A read result of 0 is treated as no fill, so a genuinely black profile also falls
            // back to fillRgb, or to DefaultLatheRgb when fillRgb is 0 too.
            if (profileFill == 0)
            {
                profileFill = fillRgb != 0 ? fillRgb : DefaultLatheRgb;
            }

            // 统一撤销分组
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // Pushes the stored measure settings into the slicer before any building starts.
            LatheProfileShapeSlicer.ApplyMeasureOptionsFromStore();
            options = options ?? LatheRevolveOptions.CreateDefault();
            // The Z step always comes from the transform-step store, overriding any caller value;
            // zero or negative becomes 1 pt.
            options.LayerZSpacing = Shape3DTransformStepOptionsStore.LoadOrDefault().ZStepPt;
            if (options.LayerZSpacing <= 0f)
            {
                options.LayerZSpacing = 1f;
            }

            // Template ring and section sectors cannot be combined, so the conflict is rejected
            // before template resolution.
            if (LatheTemplateRingBuilder.IsTemplateSectionConflict(options))
            {
                throw new InvalidOperationException("环截面模板暂不支持剖面扇区，请关闭其中一项后再试。");
            }

            int built;
            Shape assembled;

            if (options.UseTemplateRing)
            {
                var topAxis = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(selected);
                // The axis is bound only when exactly one vertical axis candidate is selected;
                // zero or several give null.
                var bindAxis = topAxis.Count == 1 ? topAxis[0] : null;
                var capture = options.TemplateRingCapture ?? measureOptions.ToTemplateCapture();

                if (!LatheTemplateRingBuilder.TryResolveTemplateForLathe(
                        slide,
                        selected,
                        profile,
                        bindAxis,
                        capture,
                        out var resolved,
                        out reason))
                {
                    throw new InvalidOperationException(reason);
                }

                options.TemplateRingCapture = resolved;
            }

            // A filled profile is sliced as a shape; otherwise the outline is sampled every 1.2 pt
            // and needs at least two points.
            if (ShapeCurvePathSampler.IsFilledLatheProfileCandidate(profile))
            {
                built = LatheRevolveBuilder.BuildFromProfileShape(
                    slide,
                    profile,
                    axisX,
                    out assembled,
                    profileFill,
                    options);
            }
            else
            {
                if (!ShapeCurvePathSampler.TrySampleLatheProfilePath(profile, spacingPt: 1.2f, out var points)
                    || points.Count < 2)
                {
                    throw new InvalidOperationException("无法读取开放曲线路径，请确认曲线有效。");
                }

                built = LatheRevolveBuilder.BuildFromSampledProfile(
                    slide,
                    axisX,
                    points,
                    out assembled,
                    profileFill,
                    options);
            }

            // Zero built means the slicing bars found no usable inner or outer radii.
            if (built == 0)
            {
                throw new InvalidOperationException("横条与截面相交未得到有效内外径。请确认截面有填充，且旋转轴位置正确。");
            }

            TryHideLatheProfileShape(profile);
            TrySelectLatheResult(app, assembled);
            return built;
        }

        private static void TrySelectLatheResult(Application app, Shape assembled)
        {
            // Selecting requires an active window; without one the result stays unselected.
            if (app?.ActiveWindow == null || assembled == null)
            {
                return;
            }

            try
            {
                ((dynamic)assembled).Select();
            }
            catch
            {
                // 非关键步骤：单格式操作失败可跳过
            }
        }

        private static void TryHideLatheProfileShape(Shape profile)
        {
            if (profile == null)
            {
                return;
            }

            try
            {
                ((dynamic)profile).Visible = 0;
            }
            catch
            {
                // 非关键步骤：单格式操作失败可跳过
            }
        }

        /// <summary>由轴线解析器计算旋转轴 X。</summary>
        private static float ResolveLatheAxisX(
            Slide slide,
            IList<Shape> selected,
            Shape profile)
        {
            // Unlike the ResolveAxisX call in LatheFromSelection, this overload receives no
            // measure options.
            return LatheAxisResolver.ResolveAxisX(slide, selected, profile);
        }

        /// <summary>从选区中挑选最合适的开放路径。</summary>
        private static Shape PickSingleOpenPath(Application app, bool excludeAxisLines)
        {
            var selected = ShapePictureHelper.CollectSelectedShapes(app);
            return ShapeCurvePathSampler.PickBestOpenPath(selected, excludeAxisLines);
        }

        private static Shape PickLatheProfile(Application app)
        {
            // Axis lines are excluded so the rotation axis itself is never taken as the profile.
            return ShapeCurvePathSampler.PickBestLatheProfileShape(
                ShapePictureHelper.CollectSelectedShapes(app),
                excludeAxisLines: true);
        }

        private static Slide RequireSlide(Application app)
        {
            // Throws when there is no application or the active view shows no slide. View.Slide is
            // untyped, hence the cast below.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            return (Slide)app.ActiveWindow.View.Slide;
        }
    }
}
