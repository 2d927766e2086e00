/*
 * Binds a lathe revolve setup to shapes on the current PowerPoint slide and stores the result in a
 * LatheRevolveMeasureOptions object. It keeps a profile shape id, a vertical axis id with its X
 * position in points, and a ring template capture, each with a source slide id. Capture methods
 * read the active slide and selection through TryReadSlideSelection and filter candidates with
 * ShapeCurvePathSampler predicates. Each capture leaves out whatever shape another binding already
 * holds, so a profile and a template cannot be mixed up. Resolve, validate and describe methods
 * later look the stored ids up again on the current slide, so a deleted shape or another slide
 * becomes an error or a status string. COM failures are caught and show up as null, zero or false.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>旋转赋型：截面与旋转轴绑定（与环模板绑定分离）。</summary>
    internal static class LatheRevolveBindingService
    {
        /// <summary>从选区识别截面与旋转轴并绑定；未选中的一方按本页形状补齐。</summary>
        internal static bool TryCaptureProfileAndAxisFromSelection(
            Microsoft.Office.Interop.PowerPoint.Application app,
            LatheRevolveMeasureOptions options,
            out string error)
        {
            error = null;
            // A null options is swapped for a local instance so the checks and writes below need
            // no null test.
            options = options ?? new LatheRevolveMeasureOptions();

            if (!TryReadSlideSelection(app, out var slide, out var selected, out error))
                return false;

            // The bound ring template is looked up first so it can be left out of the profile
            // candidates. Without this, a selected template could be taken for the profile.
            var template = ResolveBoundTemplateShape(slide, options);
            if (!TryResolveProfileAndAxisPair(
                    slide, selected, template,
                    out var profile, out var axisLine, out var axisX, out error))
            {
                return false;
            }

            try
            {
                // Reading Id is a COM call that can throw, so the writes sit in a try. Both slide
                // ids get the same value because the pair was resolved on one slide.
                options.ProfileSourceShapeId = profile.Id;
                options.ProfileSourceSlideId = slide.SlideID;
                options.AxisSourceShapeId = axisLine.Id;
                options.AxisSourceSlideId = slide.SlideID;
                // The cached X lets ResolveAxisX still return a position when the axis shape can
                // no longer be read.
                options.BoundAxisXPt = axisX;
                return true;
            }
            catch
            {
                error = "无法读取截面或旋转轴 Id。";
                return false;
            }
        }

        /// <summary>
        /// 先从选区取轴与截面（各至多 1 个），缺少的一方再从当前页补齐：
        ///  · 轴未选中   → 本页唯一的竖直轴；有多条时取距截面中心最近的那条；
        ///  · 截面未选中 → 本页唯一的填充闭合形状；有多个时取距轴最近的那个。
        /// </summary>
        private static bool TryResolveProfileAndAxisPair(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            Microsoft.Office.Interop.PowerPoint.Shape templateExclude,
            out Microsoft.Office.Interop.PowerPoint.Shape profile,
            out Microsoft.Office.Interop.PowerPoint.Shape axisLine,
            out float axisX,
            out string error)
        {
            profile = null;
            axisLine = null;
            axisX = 0f;
            error = null;

            // ---- 1) 从选区识别"已选中"的轴与截面 ----
            var selectedAxes = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(selected);
            // Two selected axes are always an error here. Picking by distance is only done for the
            // slide-wide fallback below.
            if (selectedAxes.Count > 1)
            {
                error = "请只保留一条竖直旋转轴。";
                return false;
            }
            // CollectProfileCandidates already drops vertical lines, so a selected axis is never
            // counted as a profile as well.
            var selectedProfiles = CollectProfileCandidates(selected, templateExclude);
            if (selectedProfiles.Count > 1)
            {
                error = BuildMultiPickError("截面", selectedProfiles);
                return false;
            }

            axisLine = selectedAxes.Count == 1 ? selectedAxes[0] : null;
            profile = selectedProfiles.Count == 1 ? selectedProfiles[0] : null;

            // ---- 2) 缺谁补谁（全页有且仅有 1 个 ⇒ 候选必为 1；排除列表再兜一次）----
            var slideShapes = CollectTopLevelShapes(slide);

            // The axis is resolved before the profile. Example: nothing is selected and the slide
            // has two vertical lines. profile is still null at this point, so the user gets the
            // "several axes" error rather than a pick by distance.
            if (axisLine == null)
            {
                var axes = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(slideShapes);
                if (axes.Count == 1)
                    axisLine = axes[0];
                else if (axes.Count > 1 && profile != null)
                    axisLine = PickNearestAxisToProfile(axes, profile); // 多条轴时就近选
                else
                {
                    error = axes.Count == 0
                        ? "未找到竖直旋转轴。请在本页放置一条竖直线，或与截面一起选中。"
                        : "本页有多条竖直轴，请选中要用的那一条（可与截面同选）。";
                    return false;
                }
            }

            if (profile == null)
            {
                var profiles = CollectProfileCandidates(slideShapes, templateExclude);
                // The chosen axis id is removed from the profile candidates as a second guard on
                // top of the vertical-line filter. Because unreadable ids never reach the
                // candidate list, an axis id of 0 removes nothing.
                int axisId = TryReadShapeId(axisLine);
                profiles.RemoveAll(p => TryReadShapeId(p) == axisId);
                if (profiles.Count == 1)
                    profile = profiles[0];
                else if (profiles.Count > 1 && axisLine != null)
                    profile = PickNearestProfileToAxis(profiles, axisLine);
                else
                {
                    error = profiles.Count == 0
                        ? "未找到填充截面。请在本页放置闭合带填充形状，或与旋转轴一起选中。"
                        : "本页有多个截面候选，请选中要用的那个（可与旋转轴同选）。";
                    return false;
                }
            }

            // The chosen profile is checked again whichever path found it. On failure the profile
            // is cleared, but axisLine stays set.
            if (!ShapeCurvePathSampler.IsFilledLatheProfileCandidate(profile))
            {
                error = "截面须为带填充的闭合形状。";
                profile = null;
                return false;
            }

            // axisX comes from the sampler's reading of the axis position, not from the axis
            // shape's Left.
            if (!ShapeCurvePathSampler.TryReadVerticalAxisSlideX(axisLine, out axisX))
            {
                error = "无法读取旋转轴位置。";
                return false;
            }

            return true;
        }

        private static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectTopLevelShapes(
            Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            // Walks the 1-based slide.Shapes collection without opening groups. If COM throws
            // partway, the shapes gathered so far are still returned.
            var list = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            if (slide == null)
                return list;
            try
            {
                int count = slide.Shapes.Count;
                for (int i = 1; i <= count; i++)
                {
                    var shape = slide.Shapes[i];
                    if (shape != null)
                        list.Add(shape);
                }
            }
            catch
            {
                // ignore
            }
            return list;
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape PickNearestAxisToProfile(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> axes,
            Microsoft.Office.Interop.PowerPoint.Shape profile)
        {
            // Picks the axis whose point is nearest the centre of the profile's bounding box,
            // using squared distance. Example: a profile with Left 100, Width 200, Top 50 and
            // Height 100 has its centre at (200, 100). Axis A at x 180 with mid-height 100 gives
            // d2 = 400. Axis B at x 400 gives 40000, so A wins.
            if (axes == null || axes.Count == 0 || profile == null)
                return null;
            Microsoft.Office.Interop.PowerPoint.Shape best = null;
            float bestDist = float.MaxValue;
            float px, py;
            try
            {
                px = profile.Left + profile.Width * 0.5f;
                py = profile.Top + profile.Height * 0.5f;
            }
            catch
            {
                // If the profile's box cannot be read, there is nothing to compare, so the first
                // axis is taken.
                return axes[0];
            }
            foreach (var axis in axes)
            {
                if (axis == null || !ShapeCurvePathSampler.TryReadVerticalAxisSlideX(axis, out float ax))
                    continue;
                float ay;
                try { ay = axis.Top + axis.Height * 0.5f; }
                catch { ay = py; }
                float dx = ax - px;
                float dy = ay - py;
                float d2 = dx * dx + dy * dy;
                if (d2 < bestDist)
                {
                    bestDist = d2;
                    best = axis;
                }
            }
            // best stays null when no axis X could be read; the first axis is then returned.
            return best ?? axes[0];
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape PickNearestProfileToAxis(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> profiles,
            Microsoft.Office.Interop.PowerPoint.Shape axisLine)
        {
            // Mirrors PickNearestAxisToProfile from the axis side: the axis point is (sampler X,
            // box mid-height) and each profile's box centre is compared by squared distance.
            if (profiles == null || profiles.Count == 0 || axisLine == null)
                return null;
            if (!ShapeCurvePathSampler.TryReadVerticalAxisSlideX(axisLine, out float ax))
                return profiles[0];
            float ay;
            // If the axis height cannot be read, ay falls back to 0, the slide's top edge. The
            // vertical term is then measured from there. Example: a profile centred at y 300 adds
            // 90000 to its d2.
            try { ay = axisLine.Top + axisLine.Height * 0.5f; }
            catch { ay = 0f; }

            Microsoft.Office.Interop.PowerPoint.Shape best = null;
            float bestDist = float.MaxValue;
            foreach (var prof in profiles)
            {
                // A null candidate, or one whose box throws, is skipped. Returning profiles[0]
                // covers the case where every candidate failed.
                if (prof == null) continue;
                try
                {
                    float cx = prof.Left + prof.Width * 0.5f;
                    float cy = prof.Top + prof.Height * 0.5f;
                    float dx = ax - cx;
                    float dy = ay - cy;
                    float d2 = dx * dx + dy * dy;
                    if (d2 < bestDist)
                    {
                        bestDist = d2;
                        best = prof;
                    }
                }
                catch
                {
                    // ignore one candidate
                }
            }
            return best ?? profiles[0];
        }

        /// <summary>兼容旧调用；优先用 TryCaptureProfileAndAxisFromSelection + TryCaptureTemplateOnlyFromSelection。</summary>
        [Obsolete("Use TryCaptureProfileAndAxisFromSelection + TryCaptureTemplateOnlyFromSelection.")]
        internal static bool TryCaptureRevolveSetupFromSelection(
            Microsoft.Office.Interop.PowerPoint.Application app,
            LatheRevolveMeasureOptions options,
            out string error)
        {
            // Needs the axis and the ring template in the same selection and never falls back to
            // slide shapes. It updates the axis and template bindings but leaves the profile ids
            // unchanged.
            error = null;
            options = options ?? new LatheRevolveMeasureOptions();

            if (!TryReadSlideSelection(app, out var slide, out var selected, out error))
                return false;

            var axisCandidates = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(selected);
            if (axisCandidates.Count > 1)
            {
                error = "请只保留一条竖直旋转轴。";
                return false;
            }

            var axisLine = axisCandidates.Count == 1 ? axisCandidates[0] : null;
            if (axisLine == null)
            {
                error = "请选中竖直旋转轴（线条/连接符，略斜也可）。";
                return false;
            }

            if (!ShapeCurvePathSampler.TryReadVerticalAxisSlideX(axisLine, out float axisX))
            {
                error = "无法读取旋转轴位置。";
                return false;
            }

            // Both the bound profile and the selected axis are left out of the template
            // candidates.
            if (!TryPickSingleRingTemplate(selected, ResolveBoundProfileShape(slide, options), axisLine, out var template, out error))
                return false;

            // options is only changed after the capture builds, so a failure leaves the earlier
            // axis and template bindings as they were.
            if (!LatheTemplateRingBuilder.TryBuildCapture(template, slide, out var capture, out error))
                return false;

            options.AxisSourceShapeId = axisLine.Id;
            options.AxisSourceSlideId = slide.SlideID;
            options.BoundAxisXPt = axisX;
            options.ApplyTemplateCapture(capture);
            return true;
        }

        /// <summary>环赋型：只捕获环模板（轴保持已绑定，不要求与轴同选）。</summary>
        internal static bool TryCaptureTemplateOnlyFromSelection(
            Microsoft.Office.Interop.PowerPoint.Application app,
            LatheRevolveMeasureOptions options,
            out string error)
        {
            // Requires an axis that is already bound and does not look at the selection for one.
            // The template can therefore be picked on its own.
            error = null;
            options = options ?? new LatheRevolveMeasureOptions();

            if (!options.HasBoundAxis)
            {
                error = "请先绑定截面与旋转轴（打开旋转赋型时会自动识别，或点「重新识别截面+轴」）。";
                return false;
            }

            if (!TryReadSlideSelection(app, out var slide, out var selected, out error))
                return false;

            // The bound axis is found by id. It is null when it sits on another slide or was
            // deleted. In that case only the id exclusion is lost, because vertical lines are
            // still filtered out of the template candidates.
            var axis = ResolveBoundAxisShape(slide, options);
            if (!TryPickSingleRingTemplate(selected, ResolveBoundProfileShape(slide, options), axis, out var template, out error))
                return false;

            if (!LatheTemplateRingBuilder.TryBuildCapture(template, slide, out var capture, out error))
                return false;

            options.ApplyTemplateCapture(capture);
            return true;
        }

        internal static bool TryCaptureProfileFromSelection(
            Microsoft.Office.Interop.PowerPoint.Application app,
            LatheRevolveMeasureOptions options,
            out string error)
        {
            // Rebinds only the profile. The axis fields keep their previous shape and slide ids.
            error = null;
            options = options ?? new LatheRevolveMeasureOptions();

            if (!TryReadSlideSelection(app, out var slide, out var selected, out error))
                return false;

            // Unlike the pair capture, there is no slide fallback: the profile must be in the
            // selection.
            if (!TryPickSingleProfile(selected, ResolveBoundTemplateShape(slide, options), out var profile, out error))
                return false;

            try
            {
                options.ProfileSourceShapeId = profile.Id;
                options.ProfileSourceSlideId = slide.SlideID;
                return true;
            }
            catch
            {
                error = "无法读取截面 Id。";
                return false;
            }
        }

        internal static bool TryResolveProfile(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            LatheRevolveMeasureOptions options,
            out Microsoft.Office.Interop.PowerPoint.Shape profile,
            out string error)
        {
            // Precedence is: a single profile in the selection, then the bound id on this slide.
            // The selection pick's error message is thrown away, so only the binding errors below
            // reach the caller.
            profile = null;
            error = null;

            // 已选中候选时优先使用（重新识别 / 换截面）
            if (TryPickSingleProfile(selected, ResolveBoundTemplateShape(slide, options), out profile, out _))
                return true;

            if (options != null && options.HasBoundProfile)
            {
                // The slide is compared before the id lookup because a shape id only identifies a
                // shape within one slide.
                if (!options.MatchesProfileSlide(slide))
                {
                    error = "已绑定截面在其他幻灯片，请在本页重新绑定截面。";
                    return false;
                }

                profile = TryFindShapeById(slide, options.ProfileSourceShapeId);
                if (profile != null)
                    return true;

                error = "已绑定截面已从幻灯片删除，请重新绑定截面。";
                return false;
            }

            error = "未绑定截面与旋转轴。请点「重新识别截面+轴」，或确保本页有截面与竖直线。";
            return false;
        }

        /// <summary>选中单条竖直轴时以其为准；否则用当前绑定的轴（原地刷新位置），再否则自动检测。</summary>
        internal static float ResolveAxisX(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            Microsoft.Office.Interop.PowerPoint.Shape profile,
            LatheRevolveMeasureOptions options)
        {
            // Order: a single selected vertical line, then the live X of the bound axis, then the
            // cached X, then LatheAxisResolver. A cached value at or below 0.01 pt is treated as
            // unset. Example: the bound axis was deleted and BoundAxisXPt is 240, so 240 is
            // returned.
            if (TryReadManualAxisXFromSelection(selected, out float manualX))
                return manualX;

            if (options != null && options.HasBoundAxis && options.MatchesAxisSlide(slide))
            {
                var bound = TryFindShapeById(slide, options.AxisSourceShapeId);
                if (bound != null && ShapeCurvePathSampler.TryReadVerticalAxisSlideX(bound, out float bx))
                    return bx;
                if (options.BoundAxisXPt > 0.01f)
                    return options.BoundAxisXPt;
            }

            // LatheAxisResolver takes an IList. selected is reused when it already is one,
            // otherwise it is copied, and null becomes an empty list.
            var selectedList = selected as IList<Microsoft.Office.Interop.PowerPoint.Shape>
                ?? new List<Microsoft.Office.Interop.PowerPoint.Shape>(selected ?? Array.Empty<Microsoft.Office.Interop.PowerPoint.Shape>());
            return LatheAxisResolver.ResolveAxisX(slide, selectedList, profile);
        }

        /// <summary>选区可用于「运行测量」：截面（已绑定或已选中）+ 轴 + 环模板。</summary>
        internal static bool TryValidateReadyForRun(
            Microsoft.Office.Interop.PowerPoint.Application app,
            LatheRevolveMeasureOptions options,
            out string error)
        {
            // Reads the selection with CollectSelectedShapes directly. Unlike
            // TryReadSlideSelection, it does not activate the application or prefer the primary
            // selection.
            error = null;
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                error = "请先打开幻灯片。";
                return false;
            }

            var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            var selected = Services.ShapePictureHelper.CollectSelectedShapes(app);

            options = options ?? new LatheRevolveMeasureOptions();
            if (!TryResolveProfile(slide, selected, options, out _, out error))
                return false;

            if (!options.HasBoundAxis)
            {
                error = "未绑定旋转轴。请点「重新识别截面+轴」，或在本页放置竖直线。";
                return false;
            }

            // Without a template ring (circle ring mode), a profile and a bound axis are enough to
            // run.
            if (!options.UseTemplateRing)
                return true;

            // A single selected vertical line is passed so it is left out of the template search.
            // With zero or several lines, nothing is left out.
            var axisCandidates = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(selected);
            var axisLine = axisCandidates.Count == 1 ? axisCandidates[0] : null;
            // A valid template in the current selection counts as ready even when it is not bound.
            if (LatheTemplateRingBuilder.TryResolveTemplateFromSelection(
                    selected,
                    ShapeCurvePathSampler.PickBestLatheProfileShape(selected, true),
                    axisLine,
                    out _,
                    out _))
            {
                return true;
            }

            // HasBoundAxis is already known true here. This branch falls back to the stored
            // capture, resolved against the current slide.
            if (options.HasBoundAxis && options.HasStoredTemplateCapture && options.MatchesAxisSlide(slide))
            {
                var bound = LatheTemplateRingCapture.TryResolveSourceShape(
                    slide,
                    options.ToTemplateCapture());
                if (bound != null)
                    return true;

                error = "已绑定环模板已从幻灯片删除，请重新选取环模板。";
                return false;
            }

            error = "未绑定环模板。请点「选取环模板…」。";
            return false;
        }

        internal static Microsoft.Office.Interop.PowerPoint.Shape TryFindShapeById(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            int shapeId)
        {
            // Linear scan of the top-level shapes that returns the first matching id. Ids of zero
            // or below are rejected before any COM access, and a COM failure yields null.
            if (slide == null || shapeId <= 0)
                return null;
            try
            {
                int count = slide.Shapes.Count;
                for (int i = 1; i <= count; i++)
                {
                    var shape = slide.Shapes[i];
                    if (shape != null && shape.Id == shapeId)
                        return shape;
                }
            }
            catch
            {
                // ignore
            }
            return null;
        }

        internal static string DescribeProfileBinding(LatheRevolveMeasureOptions options, Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            // Builds the status text for the profile binding. With a null slide, the slide check
            // is skipped and the name reads as deleted. Example: shape "Freeform 5" with the axis
            // at 240.4 pt gives "Freeform 5 · 轴 X=240 pt", because F0 rounds to whole points.
            if (options == null || !options.HasBoundProfile)
                return "未绑定";

            if (slide != null && !options.MatchesProfileSlide(slide))
                return "在其他幻灯片";

            var shape = slide != null ? TryFindShapeById(slide, options.ProfileSourceShapeId) : null;
            string name = shape != null ? SafeShapeName(shape) : "截面已删除";
            if (!options.HasBoundAxis)
                return $"{name} · 轴未绑定";

            return $"{name} · 轴 X={options.BoundAxisXPt:F0} pt";
        }

        internal static string DescribeRevolveSetupBinding(LatheRevolveMeasureOptions options, Microsoft.Office.Interop.PowerPoint.Slide slide)
        {
            // 不使用环模板时为圆环模式，无需模板
            if (options == null || !options.HasStoredTemplateCapture)
                return options != null && options.UseTemplateRing ? "未绑定" : "圆环模式（无需模板）";

            // A stored slide id of 0 skips the slide comparison. A throw while reading SlideID
            // also falls through to the id lookup.
            if (slide != null && options.TemplateSourceSlideId != 0)
            {
                try
                {
                    if (slide.SlideID != options.TemplateSourceSlideId)
                        return "在其他幻灯片";
                }
                catch
                {
                    // ignore
                }
            }

            var shape = slide != null ? TryFindShapeById(slide, options.TemplateSourceShapeId) : null;
            if (shape == null)
                return "已删除，请重新绑定";

            return SafeShapeName(shape);
        }

        private static bool TryReadSlideSelection(
            Microsoft.Office.Interop.PowerPoint.Application app,
            out Microsoft.Office.Interop.PowerPoint.Slide slide,
            out List<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            out string error)
        {
            slide = null;
            selected = null;
            error = null;

            // Returns false only when no slide is open. An empty selection is not an error here,
            // and each caller decides what it means.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                error = "请先打开幻灯片。";
                return false;
            }

            slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
            // The application is activated before the selection is read.
            PowerPointFocusHelper.TryActivateApplication(app);
            // The primary selection is preferred, and the full selection is used only when that
            // comes back null or empty.
            selected = Services.ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (selected == null || selected.Count == 0)
                selected = Services.ShapePictureHelper.CollectSelectedShapes(app);

            return true;
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape ResolveBoundProfileShape(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            LatheRevolveMeasureOptions options)
        {
            // Returns null when no profile is bound, the profile is on another slide or it was
            // deleted. Callers pass the result as "shape to exclude", so null simply excludes
            // nothing.
            if (options == null || !options.HasBoundProfile || !options.MatchesProfileSlide(slide))
                return null;
            return TryFindShapeById(slide, options.ProfileSourceShapeId);
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape ResolveBoundTemplateShape(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            LatheRevolveMeasureOptions options)
        {
            // Uses the same slide-id rule as DescribeRevolveSetupBinding: a stored id of 0 or an
            // unreadable SlideID skips the slide check.
            if (options == null || !options.HasStoredTemplateCapture)
                return null;

            if (slide != null && options.TemplateSourceSlideId != 0)
            {
                try
                {
                    if (slide.SlideID != options.TemplateSourceSlideId)
                        return null;
                }
                catch
                {
                    // ignore
                }
            }

            return TryFindShapeById(slide, options.TemplateSourceShapeId);
        }

        private static Microsoft.Office.Interop.PowerPoint.Shape ResolveBoundAxisShape(
            Microsoft.Office.Interop.PowerPoint.Slide slide,
            LatheRevolveMeasureOptions options)
        {
            // Returns null when no axis is bound, the axis is on another slide or it was deleted.
            if (options == null || !options.HasBoundAxis || !options.MatchesAxisSlide(slide))
                return null;
            return TryFindShapeById(slide, options.AxisSourceShapeId);
        }

        private static bool TryPickSingleRingTemplate(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            Microsoft.Office.Interop.PowerPoint.Shape profileToExclude,
            Microsoft.Office.Interop.PowerPoint.Shape axisLine,
            out Microsoft.Office.Interop.PowerPoint.Shape template,
            out string error)
        {
            template = null;
            error = null;

            // Exactly one candidate is accepted. The empty-case message changes when a bound
            // profile is being excluded, which tells the user the profile was removed on purpose.
            var candidates = CollectRingTemplateCandidates(selected, profileToExclude, axisLine);
            if (candidates.Count == 0)
            {
                error = profileToExclude != null
                    ? "请只选中环截面模板（五角星等）。已绑定的截面会自动排除，勿与截面同选。"
                    : "请选中环截面模板（带填充的闭合形状）。";
                return false;
            }

            if (candidates.Count > 1)
            {
                error = BuildMultiPickError("环模板", candidates);
                return false;
            }

            template = candidates[0];
            return true;
        }

        private static bool TryPickSingleProfile(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            Microsoft.Office.Interop.PowerPoint.Shape templateToExclude,
            out Microsoft.Office.Interop.PowerPoint.Shape profile,
            out string error)
        {
            profile = null;
            error = null;

            // Exactly one candidate is accepted. The empty-case message mentions the excluded
            // template only when one is bound.
            var candidates = CollectProfileCandidates(selected, templateToExclude);
            if (candidates.Count == 0)
            {
                error = templateToExclude != null
                    ? "请只选中填充截面。已绑定的环模板会自动排除，勿与环模板同选。"
                    : "请选中填充截面（闭合带填充形状）。";
                return false;
            }

            if (candidates.Count > 1)
            {
                error = BuildMultiPickError("截面", candidates);
                return false;
            }

            profile = candidates[0];
            if (!ShapeCurvePathSampler.IsFilledLatheProfileCandidate(profile))
            {
                error = "截面须为带填充的闭合形状。";
                profile = null;
                return false;
            }

            return true;
        }

        private static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectRingTemplateCandidates(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            Microsoft.Office.Interop.PowerPoint.Shape profileToExclude,
            Microsoft.Office.Interop.PowerPoint.Shape axisLine)
        {
            // Profiles and templates pass the same filled-shape test. Only these id exclusions and
            // the vertical-line filter decide which role a shape can take.
            var list = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            int excludeId = TryReadShapeId(profileToExclude);
            int axisId = TryReadShapeId(axisLine);

            foreach (var shape in EnumerateDistinctSelectedLeaves(selected))
            {
                int id = TryReadShapeId(shape);
                if (id != 0 && id == excludeId)
                    continue;
                if (id != 0 && id == axisId)
                    continue;
                // 竖直轴线不作为环模板
                if (ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(new[] { shape }).Count > 0)
                    continue;
                if (ShapeCurvePathSampler.IsFilledLatheProfileCandidate(shape))
                    list.Add(shape);
            }

            return list;
        }

        private static List<Microsoft.Office.Interop.PowerPoint.Shape> CollectProfileCandidates(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            Microsoft.Office.Interop.PowerPoint.Shape templateToExclude)
        {
            var list = new List<Microsoft.Office.Interop.PowerPoint.Shape>();
            // Unlike the template search, no axis id is excluded here. Vertical lines are dropped
            // by the detector below instead.
            int excludeId = TryReadShapeId(templateToExclude);

            foreach (var shape in EnumerateDistinctSelectedLeaves(selected))
            {
                int id = TryReadShapeId(shape);
                if (id != 0 && id == excludeId)
                    continue;
                if (ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(new[] { shape }).Count > 0)
                    continue;
                if (ShapeCurvePathSampler.IsFilledLatheProfileCandidate(shape))
                    list.Add(shape);
            }

            return list;
        }

        private static IEnumerable<Microsoft.Office.Interop.PowerPoint.Shape> EnumerateDistinctSelectedLeaves(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected)
        {
            // Deduplicates by shape id and skips nulls and unreadable ids. Shapes are yielded
            // lazily. Example: A (id 7), A again (id 7) and B (id unreadable, so 0) yield only A
            // once.
            var seen = new HashSet<int>();
            foreach (var shape in selected ?? Array.Empty<Microsoft.Office.Interop.PowerPoint.Shape>())
            {
                if (shape == null)
                    continue;
                int id = TryReadShapeId(shape);
                if (id == 0)
                    continue;
                if (!seen.Add(id))
                    continue;
                yield return shape;
            }
        }

        private static int TryReadShapeId(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // 0 stands for "no id" throughout this class. TryFindShapeById rejects it, and the id
            // comparisons above guard against it.
            if (shape == null)
                return 0;
            try
            {
                return shape.Id;
            }
            catch
            {
                return 0;
            }
        }

        private static string BuildMultiPickError(string role, IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> candidates)
        {
            var sb = new System.Text.StringBuilder();
            // At most four names are listed, joined by "、", while the count shows the full total.
            // Example: six candidates give four names and "6 个".
            for (int i = 0; i < candidates.Count && i < 4; i++)
            {
                if (i > 0)
                    sb.Append("、");
                sb.Append(SafeShapeName(candidates[i]));
            }

            return $"请只选中一个{role}（当前选中了 {candidates.Count} 个：{sb}）。";
        }

        private static bool TryReadManualAxisXFromSelection(
            IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> selected,
            out float axisX)
        {
            axisX = 0f;
            var candidates = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(selected);
            // Only exactly one vertical line counts. With zero or several, false is returned so
            // ResolveAxisX moves on to the bound axis.
            if (candidates.Count != 1)
                return false;
            return ShapeCurvePathSampler.TryReadVerticalAxisSlideX(candidates[0], out axisX);
        }

        private static string SafeShapeName(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // A null shape, a blank name or a COM failure all give the generic "形状".
            try
            {
                string name = shape?.Name;
                return string.IsNullOrWhiteSpace(name) ? "形状" : name;
            }
            catch
            {
                return "形状";
            }
        }
    }
}
