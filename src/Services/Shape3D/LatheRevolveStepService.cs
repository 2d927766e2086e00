/*
 * Drives a step-by-step lathe revolve in PowerPoint. A filled profile shape and a vertical axis
 * become a stack of ring or disc shapes, each given 3D depth, then grouped and turned about Y. One
 * static session carries all state. Step ① builds it: the profile, axis X, vertical span,
 * per-layer thickness plan, fill colour and optional ring template. For each layer, ② measures
 * inner and outer radii by intersecting a horizontal band with the profile, ③ inserts a ring, ④
 * sets depth and height, and ⑥ commits the layer and raises the stack bottom; ②b skips a layer.
 * Step ⑦ groups the committed rings, hides the source shapes and completes the session, while
 * RunSuggestedNextStep picks the next step from session state.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>分步动作：① 识别 → ② 当前层测距 → ③~④ 圆环 → ⑥ 完成一层 → ⑦ 组合+Y90°（可跳过层）。</summary>
    internal static class LatheRevolveStepService
    {
        /// <summary>
        /// Compared with the inserted shape's AutoShapeType in ReadShapeTypeSummary to label the
        /// result of step ③.
        /// </summary>
        private const int MsoAutoShapeDonut = 18;
        private const int MsoAutoShapeBlockArc = 20;
        private const int MsoAutoShapeOval = 9;
        /// <summary>
        /// Divisor applied when the stack bottom advances, so consecutive bands overlap. For
        /// example, a 5.2 pt layer moves the bottom up by 5.2 / 1.04 = 5 pt, leaving 0.2 pt shared
        /// with the next band.
        /// </summary>
        private const float SliceOverlapFactor = 1.04f;
        /// <summary>读不到填充色时的默认环料色（浅灰）。</summary>
        private const int DefaultLatheRgb = 0x00A8A8A8;

        /// <summary>
        /// The single shared session used by every step. It is replaced by step ① and cleared by
        /// ResetSession, so only one lathe operation can be in progress at a time.
        /// </summary>
        private static LatheRevolveStepSession _session;
        /// <summary>
        /// Dialog choices held here so they survive before a session exists and are copied into
        /// each new session in step ①.
        /// </summary>
        private static bool _pendingEnableSection;
        private static float _pendingSectionStartDegCw = 180f;
        private static float _pendingSectionEndDegCw;
        private static bool _pendingUseTemplateRing;

        /// <summary>
        /// Exposes the live session for callers that display progress; it is null before step ① or
        /// after a reset.
        /// </summary>
        internal static LatheRevolveStepSession Current => _session;

        /// <summary>对话框扇区选项；会话已创建时立即写入。</summary>
        internal static void SyncSectionOptions(bool enableSection, float startDegCw, float endDegCw)
        {
            // The values are always stored as pending, so a later step ① picks them up even when
            // no session exists yet.
            _pendingEnableSection = enableSection;
            _pendingSectionStartDegCw = startDegCw;
            _pendingSectionEndDegCw = endDegCw;
            ApplyPendingSectionToSession();
        }

        /// <summary>
        /// Updates the pending flag and, when a session exists, the session immediately. Turning
        /// the flag on does not load a template by itself; step ③ resolves one if the session has
        /// none.
        /// </summary>
        internal static void SyncTemplateRingOptions(bool useTemplateRing)
        {
            _pendingUseTemplateRing = useTemplateRing;
            if (_session != null)
            {
                _session.UseTemplateRing = useTemplateRing;
            }
        }

        /// <summary>
        /// Copies the pending sector settings into the session options. It creates default options
        /// first if none are set, so the sector fields are never written to a null object.
        /// </summary>
        private static void ApplyPendingSectionToSession()
        {
            if (_session == null)
            {
                return;
            }

            _session.Options = _session.Options ?? LatheRevolveOptions.CreateDefault();
            _session.Options.EnableSection = _pendingEnableSection;
            _session.Options.SectionStartAngleDeg = _pendingSectionStartDegCw;
            _session.Options.SectionEndAngleDeg = _pendingSectionEndDegCw;
        }

        /// <summary>
        /// Validates the selection and builds a fresh session: profile shape, axis X, vertical
        /// span, layer thickness plan, fill colour and ring template. It returns a report that ends
        /// by pointing to step ②.
        /// </summary>
        internal static string Step1_RecognizeProfile(Application app)
        {
            // The session is replaced before any validation, so a failed step ① leaves a new
            // session whose layer data is never filled in.
            _session = new LatheRevolveStepSession();
            LatheProfileShapeSlicer.ApplyMeasureOptionsFromStore();

            // Both the window and its view's slide must be available; otherwise the step fails
            // before reading the selection.
            if (app == null || app.ActiveWindow?.View?.Slide == null)
            {
                return Fail("请先打开幻灯片。");
            }

            var slide = (Slide)app.ActiveWindow.View.Slide;
            var selection = ShapePictureHelper.CollectSelectedShapes(app);
            // Axis lines in the selection are excluded, so an axis drawn across the profile is not
            // taken as the profile itself.
            var profile = ShapeCurvePathSampler.PickBestLatheProfileShape(selection, excludeAxisLines: true);
            if (profile == null)
            {
                return Fail(ShapeCurvePathSampler.DescribeLatheSelectionFailure(selection));
            }
            // Measuring intersects a band with the profile, which needs a filled closed shape; an
            // unfilled outline is rejected here rather than later in step ②.
            if (!ShapeCurvePathSampler.IsFilledLatheProfileCandidate(profile))
            {
                return Fail("当前选中不是可相交测距的填充截面。请使用带填充的闭合形状。");
            }

            // Zero candidates is allowed, because the axis resolver then works without one and a
            // hint is added to the report. Two or more candidates are rejected as ambiguous.
            var axisCandidates = ShapeCurvePathSampler.CollectVerticalAxisLineCandidates(selection);
            if (axisCandidates.Count > 1)
            {
                return Fail("检测到多条竖直旋转轴，请只保留一条竖直线。");
            }

            var axisX = LatheAxisResolver.ResolveAxisX(slide, selection, profile);
            var axisResolveDetail = LatheAxisResolver.DescribeAxisSource(slide, selection, profile, axisX);
            var axisHint = axisCandidates.Count == 0
                ? "  提示：未识别到竖直旋转轴（请用「线条/连接符」或竖直细条，长度≥6 pt；略斜也可）\r\n"
                : string.Empty;

            float minY, maxY;
            if (!LatheRevolveBuilder.TryReadProfileVerticalSpan(profile, out minY, out maxY))
            {
                return Fail("无法读取截面高度（Top/Height）。");
            }

            // Height is clamped to at least 4 pt for planning only. A 2.5 pt tall profile is
            // planned as 4 pt, while MinY, MaxY and RingCenterY still use the real span.
            var profileHeight = Math.Max(4f, maxY - minY);
            var options = LatheRevolveMeasureOptionsStore.LoadOrDefault().ToRevolveOptions();
            // Layer Z spacing comes from the shared 3D transform options; a zero or negative
            // stored value is replaced by 1 pt.
            options.LayerZSpacing = Shape3DTransformStepOptionsStore.LoadOrDefault().ZStepPt;
            if (options.LayerZSpacing <= 0f)
            {
                options.LayerZSpacing = 1f;
            }

            // Opens a new undo entry before any shapes are changed, so the later insertions can be
            // undone as a unit.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            _session.Slide = slide;
            _session.Profile = profile;
            _session.Path = null;
            List<(float x, float y)> outline;
            // The sampled outline is kept only when it is judged high fidelity for the profile.
            // Otherwise Path stays null and planning falls back to a height-only split.
            if (ShapeCurvePathSampler.TrySampleFilledShapeOutline(profile, 1.2f, out outline)
                && ShapeCurvePathSampler.IsHighFidelityOutlinePath(outline, profile))
            {
                _session.Path = outline;
            }

            List<float> thicknesses;
            // A path of at least two points lets the planner use the outline and the axis, so
            // thickness can follow the curve. Without it, layers are derived from height and
            // options alone.
            if (_session.Path != null && _session.Path.Count >= 2)
            {
                thicknesses = LatheRevolveBuilder.PlanSliceThicknesses(minY, profileHeight, axisX, _session.Path, options);
            }
            else
            {
                thicknesses = LatheRevolveBuilder.PlanSliceThicknessesFromHeight(minY, profileHeight, options);
            }

            if (thicknesses.Count == 0)
            {
                return Fail("分层计划为空，截面高度过小。");
            }

            // A zero reading is treated as "no fill colour found" and replaced by the default
            // light grey.
            var fillRgb = ShapeThreeDFormatHelper.TryReadFillRgb(profile);
            if (fillRgb == 0)
            {
                fillRgb = DefaultLatheRgb;
            }

            // An axis shape is remembered only when exactly one candidate was found; it is later
            // hidden in step ⑦ and passed to template resolution.
            _session.AxisLineShape = axisCandidates.Count == 1 ? axisCandidates[0] : null;
            _session.AxisX = axisX;
            _session.MinY = minY;
            _session.MaxY = maxY;
            _session.FillRgb = fillRgb;
            _session.Options = options;
            _session.LayerThicknessesPt = thicknesses;
            _session.LayerIndex = 0;
            // Layers are stacked upward from the top edge of the profile's span, starting at MinY.
            // Each commit or skip advances StackBottom.
            _session.StackBottom = minY;
            // Rings are centred vertically on the middle of the real span. For MinY 100 and MaxY
            // 160, this gives 130.
            _session.RingCenterY = minY + (maxY - minY) * 0.5f;
            // Applied after Options is assigned, so the dialog's sector settings override whatever
            // the measure store provided.
            ApplyPendingSectionToSession();
            _session.UseTemplateRing = _pendingUseTemplateRing;
            var measureStore = LatheRevolveMeasureOptionsStore.LoadOrDefault();
            // A stored template is loaded only when template mode is on. Otherwise any earlier
            // capture is dropped, so step ③ builds plain rings.
            if (_session.UseTemplateRing && measureStore.HasStoredTemplateCapture)
            {
                _session.RingTemplateCapture = measureStore.ToTemplateCapture();
            }
            else
            {
                _session.RingTemplateCapture = null;
            }

            _session.ResetLayerMeasure();
            _session.NextSuggestedStep = 2;

            // Reselecting the profile is cosmetic, so any COM failure is ignored.
            try
            {
                ((dynamic)profile).Select();
            }
            catch
            {
                // ignore
            }

            // Average layer height over the real planned count. For example, 60 pt over 50 layers
            // gives 1.2 pt, which exceeds 0.75 pt and adds the stair-step hint.
            var avgLayer = profileHeight / Math.Max(1, thicknesses.Count);
            var densityHint = avgLayer > 0.75f
                ? string.Format("  提示：平均层距 {0:F2} pt，斜面可能呈台阶；可在「旋转赋型」选项中提高最大层数或选「精细」积分。\r\n", avgLayer)
                : string.Empty;
            var pathHint = _session.Path != null && _session.Path.Count >= 2
                ? string.Format("  分层：{0}（轮廓采样 {1}）\r\n", options.Mode, options.Mode == LatheIntegralMode.Fine ? "曲率自适应" : "等距")
                : string.Empty;
            return Ok("步① 完成：已选定截面与旋转轴。\r\n"
                      + "  截面：" + SafeShapeName(profile) + "\r\n"
                      + $"  包围盒 Left={LatheProfileShapeSlicer.PointsToCm(profile.Left):F2} cm  "
                      + $"宽={LatheProfileShapeSlicer.PointsToCm(profile.Width):F2} cm  "
                      + $"高={LatheProfileShapeSlicer.PointsToCm(profile.Height):F2} cm\r\n"
                      + $"  测距：矩形横条 {LatheProfileShapeSlicer.MeasureBandHeightCm:F2} cm ∩ 截面 → 读相交片 Left/Width（{LatheProfileShapeSlicer.MeasurePipelineVersion}）\r\n"
                      + axisHint
                      + $"  旋转轴 X = {LatheProfileShapeSlicer.PointsToCm(axisX):F2} cm（{axisResolveDetail}）\r\n"
                      + (axisCandidates.Count == 1
                          ? "  手动轴形状：" + SafeShapeName(axisCandidates[0]) + "\r\n"
                          : string.Empty)
                      + $"  高度 {minY:F1} ~ {maxY:F1} pt，共 {thicknesses.Count} 层（平均 {avgLayer:F2} pt/层）\r\n"
                      + pathHint
                      + densityHint
                      + DescribeSectionOptions(_session.Options)
                      + DescribeTemplateRingOptions(_session)
                      + "下一步 → ② 矩形相交测距");
        }

        /// <summary>
        /// Returns an empty string when template mode is off. It reports the template size when a
        /// valid capture is loaded, and a how-to line when the mode is on but nothing is captured.
        /// </summary>
        private static string DescribeTemplateRingOptions(LatheRevolveStepSession session)
        {
            if (session == null || !session.UseTemplateRing)
            {
                return string.Empty;
            }

            if (session.RingTemplateCapture?.IsValid == true)
            {
                var tpl = session.RingTemplateCapture;
                return "  环模板：已启用（已读取）\r\n"
                       + $"  形状 {tpl.WidthPt:F1}×{tpl.HeightPt:F1} pt  参考半径={tpl.ReferenceExtentPt:F2} pt\r\n";
            }

            return "  环模板：已启用 — 截面+模板同选可临时换形，或点「读取环模板」设默认\r\n";
        }

        /// <summary>
        /// Needs an initialized session. On success the capture becomes the session template, turns
        /// template mode on for this and future sessions, and is saved as the stored default.
        /// </summary>
        internal static string CaptureRingTemplateFromSelection(Application app)
        {
            if (!EnsureSession(out var sessionError))
            {
                return sessionError;
            }

            if (!LatheTemplateRingBuilder.TryCaptureFromSelection(app, _session, out var capture, out var error))
            {
                return Fail(error);
            }

            _session.RingTemplateCapture = capture;
            _session.UseTemplateRing = true;
            _pendingUseTemplateRing = true;
            // Persisting the capture is what lets later sessions load it in step ① without
            // reselecting the template shape.
            LatheRevolveMeasureOptionsStore.SaveTemplateCapture(capture);

            // Reselecting the source shape is only for display, so a missing shape or a COM error
            // is ignored.
            try
            {
                var src = LatheTemplateRingCapture.TryResolveSourceShape(_session.Slide, capture);
                if (src != null)
                {
                    ((dynamic)src).Select();
                }
            }
            catch
            {
                // ignore
            }

            return Ok("已设为默认环截面模板（仅记录形状轮廓）。\r\n"
                      + $"  模板尺寸 {capture.WidthPt:F1} × {capture.HeightPt:F1} pt\r\n"
                      + $"  参考半径 max(宽,高)/2 = {capture.ReferenceExtentPt:F2} pt（仅用于同比缩放）\r\n"
                      + "  之后只选截面即可；若每次换形，请截面与模板同选（不覆盖此默认）。");
        }

        /// <summary>
        /// With sectors off, the report states a full donut. With sectors on, it gives both angles
        /// and the clockwise span measured from 12 o'clock.
        /// </summary>
        private static string DescribeSectionOptions(LatheRevolveOptions options)
        {
            if (options == null || !options.EnableSection)
            {
                return "  剖面：关闭（整圈 Donut）\r\n";
            }

            var span = LatheSectionGeometry.ComputeClockwiseSpanDeg(options.SectionStartAngleDeg, options.SectionEndAngleDeg);
            return "  剖面：启用\r\n"
                   + $"  起始角={options.SectionStartAngleDeg:F0}°  终止角={options.SectionEndAngleDeg:F0}°  跨度={span:F0}°（顺时针自12点）\r\n";
        }

        /// <summary>
        /// Measures the current layer band. It records y0, y1 and the band height, then stores
        /// inner and outer radii for step ③. It fails on unusable radii and points the user to skip
        /// the layer.
        /// </summary>
        internal static string Step2_MeasureCurrentBand(bool keepDebugArtifacts)
        {
            // Measure options are reloaded on every call, so changes made in the dialog between
            // layers take effect.
            LatheProfileShapeSlicer.ApplyMeasureOptionsFromStore();

            if (!EnsureSession(out var error))
            {
                return error;
            }

            if (!TryGetCurrentBand(_session, out var y0, out var y1, out var bandHeight, out var layerNo, out error))
            {
                return error;
            }

            // Earlier measurement results are cleared first, so a failure here cannot leave stale
            // radii for step ③.
            _session.ResetLayerMeasure();
            _session.LastY0 = y0;
            _session.LastY1 = y1;
            _session.LastBandHeightPt = bandHeight;

            // Leftover debug bands from an earlier measure are deleted before new ones are kept,
            // so they do not pile up on the slide.
            if (keepDebugArtifacts)
            {
                PurgeMeasureDebugArtifacts(_session);
            }

            float innerRadiusPt;
            float outerRadiusPt;
            float rectLeftPt;
            float rectWidthPt;
            var measureMethod = "失败";
            string failReason = null;
            // Debug shapes are collected into the session only when requested; otherwise a null
            // collection is passed.
            IList<Shape> debugArtifacts = keepDebugArtifacts ? _session.MeasureDebugArtifacts : null;

            // The intersect measure runs once with its final flag false and, only if that fails,
            // again with the flag true. The step fails only when both attempts fail, and the
            // second attempt's failReason is what the message inspects.
            if (!LatheProfileShapeSlicer.TryMeasureBandRadiiFromShapeIntersect(
                    _session.Slide,
                    _session.Profile,
                    _session.AxisX,
                    y0,
                    y1,
                    out innerRadiusPt,
                    out outerRadiusPt,
                    out failReason,
                    keepDebugArtifacts,
                    out rectLeftPt,
                    out rectWidthPt,
                    false,
                    (ICollection<Shape>)debugArtifacts)
                && !LatheProfileShapeSlicer.TryMeasureBandRadiiFromShapeIntersect(
                    _session.Slide,
                    _session.Profile,
                    _session.AxisX,
                    y0,
                    y1,
                    out innerRadiusPt,
                    out outerRadiusPt,
                    out failReason,
                    keepDebugArtifacts,
                    out rectLeftPt,
                    out rectWidthPt,
                    true,
                    (ICollection<Shape>)debugArtifacts))
            {
                return Fail($"步② 失败：第 {layerNo} 层测距无效。\r\n"
                            + $"  y0={y0:F1} y1={y1:F1}\r\n"
                            + (failReason == "矩形∩截面读失败"
                                ? "  已 Merge 但读相交片 Left/Width 失败。请勾选「保留测距横条与相交片」对照格式窗格。\r\n"
                                : failReason == "Merge失败"
                                    ? "  矩形∩截面 Merge 失败（已尝试激活 PPT 焦点）。请暂时取消「窗口置顶」后重试；或手动选中「截面副本+横条」点相交对照。\r\n"
                                    : string.Empty)
                            + "  顶/底尖角层可点「②b 跳过当前层」。");
            }

            // After a success, any note left in failReason becomes the method label; without one,
            // the default intersect label is used.
            measureMethod = failReason ?? "矩形∩截面";
            if (keepDebugArtifacts)
            {
                measureMethod += "（已保留横条/相交片）";
            }

            _session.LastInnerRadiusPt = innerRadiusPt;
            _session.LastOuterRadiusPt = outerRadiusPt;
            _session.LastMeasureMethod = measureMethod;

            // Ring width is computed before the checks, so both failure messages can report it.
            var ringWidth = LatheProfileShapeSlicer.ComputeRingWidth(innerRadiusPt, outerRadiusPt);
            // An outer radius below 0.8 pt is rejected. Step ③ uses the same floor to decide
            // whether a measurement exists.
            if (outerRadiusPt < 0.8f)
            {
                return Fail($"步② 失败：第 {layerNo} 层外径过小。\r\n"
                            + $"  innerR={innerRadiusPt:F2} outerR={outerRadiusPt:F2}  环宽={ringWidth:F2} pt\r\n"
                            + "  该层可能在截面顶/底尖角处，可点「②b 跳过当前层」。");
            }

            // A band that clears the outer radius check can still fail when outer minus inner is
            // below 0.08 pt, typically at star points or tips.
            if (ringWidth < 0.08f)
            {
                return Fail($"步② 失败：第 {layerNo} 层环宽过薄（{ringWidth:F2} pt）。\r\n"
                            + $"  相交片宽={LatheProfileShapeSlicer.PointsToCm(rectWidthPt):F3} cm，"
                            + "常见于星形/尖角顶底，请点「②b 跳过当前层」。");
            }

            // Widths from 0.08 up to 0.8 pt pass, but step ③ handles them differently, as the hint
            // explains.
            var thinHint = ringWidth < 0.8f
                ? "  说明：环宽 < 0.8 pt → 步③ 将用自由曲线环/椭圆相减插入极薄环\r\n"
                : string.Empty;
            // The suggested step moves to ③ only on success; failures leave it unchanged.
            _session.NextSuggestedStep = 3;
            return Ok($"步② 完成：第 {layerNo}/{_session.LayerThicknessesPt.Count} 层测距。\r\n"
                      + $"  层带 {bandHeight:F2} pt  y0={y0:F1} y1={y1:F1}\r\n"
                      + $"  测距横条高 {LatheProfileShapeSlicer.MeasureBandHeightCm:F2} cm\r\n"
                      + "  方法=" + measureMethod + "\r\n"
                      + $"  相交片 Left={LatheProfileShapeSlicer.PointsToCm(rectLeftPt):F2} cm  "
                      + $"宽={LatheProfileShapeSlicer.PointsToCm(rectWidthPt):F2} cm\r\n"
                      + $"  内径 innerR = {innerRadiusPt:F2} pt（{LatheProfileShapeSlicer.PointsToCm(innerRadiusPt):F2} cm）\r\n"
                      + $"  外径 outerR = {outerRadiusPt:F2} pt（{LatheProfileShapeSlicer.PointsToCm(outerRadiusPt):F2} cm）\r\n"
                      + $"  环宽 outerR−innerR = {ringWidth:F2} pt（{LatheProfileShapeSlicer.PointsToCm(ringWidth):F2} cm）\r\n"
                      + (innerRadiusPt < 0.55f
                          ? "  说明：innerR≈0 → 步③ 插入实心片（圆盘或外模板）\r\n"
                          : "  说明：innerR>0 → 步③ 插入环片（Donut 或模板相减）\r\n")
                      + thinHint
                      + (_session.UseTemplateRing && _session.RingTemplateCapture?.IsValid == true
                          ? "下一步 → ③ 插入模板环片"
                          : "下一步 → ③ 插入圆环/圆盘"));
        }

        /// <summary>
        /// Skips the current band without inserting a ring. It advances the stack by the same
        /// overlapped amount a commit would, so later bands stay aligned with the plan.
        /// </summary>
        internal static string Step2_SkipCurrentLayer()
        {
            if (!EnsureSession(out var error))
            {
                return error;
            }

            // The band lookup already fails when no layers remain, so the HasMoreLayers check
            // below only guards against session state changing between the two.
            if (!TryGetCurrentBand(_session, out var skipY0, out var _, out var skipHeight, out var layerNo, out error))
            {
                return error;
            }

            if (!_session.HasMoreLayers)
            {
                return Fail("已无更多层可跳过。");
            }

            // For example, a 3.12 pt layer raises the bottom by 3 pt.
            _session.StackBottom += skipHeight / SliceOverlapFactor;
            _session.LayerIndex++;
            _session.ResetLayerMeasure();
            _session.NextSuggestedStep = 2;

            return Ok($"已跳过第 {layerNo} 层（y0={skipY0:F1}）。\r\n"
                      + $"  当前第 {_session.LayerIndex + 1}/{_session.LayerThicknessesPt.Count} 层。\r\n"
                      + "继续点 ② 或橙色「执行下一步」。");
        }

        /// <summary>
        /// Inserts the ring for the measured layer, either a plain donut or sector, or a shape
        /// scaled from the template. It stores the new shape as LastRing and reports how its
        /// geometry was produced.
        /// </summary>
        internal static string Step3_InsertDonutRing()
        {
            if (!EnsureSession(out var error))
            {
                return error;
            }

            // This requires a step ② outer radius of at least 0.8 pt, the same floor step ②
            // enforces on success.
            if (_session.LastOuterRadiusPt < 0.8f)
            {
                return Fail("请先执行步② 并成功测距。");
            }

            if (!TryGetCurrentBand(_session, out var y0, out var _, out var bandHeight, out var layerNo, out error))
            {
                return error;
            }

            var options = _session.Options ?? LatheRevolveOptions.CreateDefault();
            // Decides whether a sector is actually applied to this profile and axis, and whether
            // the shape should ignore it. The results, not the raw options, drive the insertion.
            LatheSectionGeometry.ResolveRingSectionMode(_session.Profile, _session.AxisX, options, out var enableSection, out var sectionStart, out var sectionEnd, out var ignoreSectionForShape);

            var usedTemplate = false;
            var ringOuterScale = 0f;
            var ringInnerScale = 0f;
            Shape ring;

            if (_session.UseTemplateRing)
            {
                // With no valid template yet, the current selection, the stored default, the
                // profile and the axis shape are handed to the resolver. A failure returns the
                // resolver's message or a prompt to capture a template.
                if (_session.RingTemplateCapture == null || !_session.RingTemplateCapture.IsValid)
                {
                    // Getting the Application from the slide can throw through COM; a null app
                    // then fails the step.
                    Application app = null;
                    try
                    {
                        app = _session.Slide.Application;
                    }
                    catch
                    {
                        // ignore
                    }

                    var selection = app != null ? ShapePictureHelper.CollectSelectedShapes(app) : null;
                    var measureStore = LatheRevolveMeasureOptionsStore.LoadOrDefault();
                    LatheTemplateRingCapture storedTemplate = measureStore.HasStoredTemplateCapture ? measureStore.ToTemplateCapture() : null;
                    string resolveTemplateError = null;
                    if (app == null
                        || !LatheTemplateRingBuilder.TryResolveTemplateForLathe(
                            _session.Slide,
                            selection,
                            _session.Profile,
                            _session.AxisLineShape,
                            storedTemplate,
                            out var resolvedTemplate,
                            out resolveTemplateError))
                    {
                        return Fail(string.IsNullOrEmpty(resolveTemplateError)
                            ? "已启用模板环，但未绑定环模板。请点「读取环模板」。"
                            : resolveTemplateError);
                    }

                    _session.RingTemplateCapture = resolvedTemplate;
                }

                // Template rings only support a full circle. A sector that spans less than 360° is
                // rejected before any shape is inserted.
                if (enableSection && !LatheSectionGeometry.IsFullCircleSpan(sectionStart, sectionEnd))
                {
                    return Fail("模板环模式暂不支持剖面扇区。\r\n请取消勾选「启用剖面扇区」，或关闭「环截面模板模式」。");
                }

                // The flag true plus the template tells the builder to scale the template. The
                // result also reports whether the template was really used and the outer and inner
                // scale factors.
                var tpl = _session.RingTemplateCapture;
                LatheRingLayerInsertResult insertResult = LatheTemplateRingBuilder.InsertRingLayer(
                    _session.Slide,
                    _session.AxisX,
                    _session.RingCenterY,
                    _session.LastInnerRadiusPt,
                    _session.LastOuterRadiusPt,
                    _session.FillRgb,
                    enableSection,
                    sectionStart,
                    sectionEnd,
                    ignoreSectionForShape,
                    true,
                    tpl);
                ring = insertResult.Ring;
                usedTemplate = insertResult.UsedTemplate;
                ringOuterScale = insertResult.OuterScale;
                ringInnerScale = insertResult.InnerScale;
            }
            else
            {
                // The same builder is called with the template flag false and no template, and
                // only the ring is taken from the result.
                ring = LatheTemplateRingBuilder.InsertRingLayer(
                        _session.Slide,
                        _session.AxisX,
                        _session.RingCenterY,
                        _session.LastInnerRadiusPt,
                        _session.LastOuterRadiusPt,
                        _session.FillRgb,
                        enableSection,
                        sectionStart,
                        sectionEnd,
                        ignoreSectionForShape,
                        false,
                        null)
                    .Ring;
            }

            // When the ring is null, the failure message adapts to ring width. Below 0.08 pt it
            // points to skipping; below 0.8 pt it mentions the extra-thin path and existing rings
            // on the slide.
            if (ring == null)
            {
                var ringWidth = LatheProfileShapeSlicer.ComputeRingWidth(_session.LastInnerRadiusPt, _session.LastOuterRadiusPt);
                return Fail("步③ 失败：未能插入" + (usedTemplate ? "模板环片" : "圆环/扇区") + "。\r\n"
                            + $"  innerR={_session.LastInnerRadiusPt:F2}  outerR={_session.LastOuterRadiusPt:F2}  "
                            + $"环宽={ringWidth:F2} pt\r\n"
                            + (usedTemplate
                                ? $"  外模板缩放={ringOuterScale:F3}  内模板缩放={ringInnerScale:F3}\r\n"
                                : string.Empty)
                            + (ringWidth < 0.08f
                                ? "  环宽过薄，请点「②b 跳过当前层」。\r\n"
                                : (ringWidth < 0.8f
                                    ? "  极薄环插入失败；若幻灯片上已有圆环，请删除后重试，或点「②b 跳过当前层」。\r\n"
                                    : string.Empty)));
            }

            // LastRing is what steps ④ and ⑥ operate on; it stays set until step ⑥ commits it.
            _session.LastRing = ring;
            _session.NextSuggestedStep = 4;
            try
            {
                ((dynamic)ring).Select();
            }
            catch
            {
                // ignore
            }

            // The donut hole adjustment may not be readable, for example on a freeform or template
            // shape. In that case the shape width shown falls back to the target outer minus
            // inner.
            var ringAdjust = ShapeThreeDFormatHelper.TryReadDonutHoleAdjustment(ring);
            // Only non-template rings are checked for the oval-subtract case. The report line
            // describes it as an inner hole that a donut's 0 to 0.5 adjustment cannot reach.
            var needsOvalBand = !usedTemplate && ShapeThreeDFormatHelper.NeedsOvalSubtractForLatheRing(
                _session.LastInnerRadiusPt,
                _session.LastOuterRadiusPt);
            var targetRingWidth = LatheProfileShapeSlicer.ComputeRingWidth(
                _session.LastInnerRadiusPt,
                _session.LastOuterRadiusPt);
            var shapeRingWidth = ringAdjust.HasValue
                ? ShapeThreeDFormatHelper.ComputeDonutRingWidthFromAdjustment(
                    ringAdjust.Value,
                    _session.LastOuterRadiusPt)
                : targetRingWidth;
            // The sector hint and label use the raw option, not the resolved enableSection, so the
            // report can show a sector even when the geometry ignored it.
            var sectionCreateHint = !usedTemplate && options.EnableSection
                ? $"  剖面扇区 {options.SectionStartAngleDeg:F0}°→{options.SectionEndAngleDeg:F0}°  "
                  + $"自由曲线扇区（圆心 Y={_session.RingCenterY:F1}）\r\n"
                : string.Empty;
            var geomHint = usedTemplate
                ? (_session.LastInnerRadiusPt < 0.55f
                    ? $"  方法=外模板缩放（实心层）  scale={ringOuterScale:F3}\r\n"
                    : "  方法=外模板−内模板 Merge 相减\r\n"
                      + $"  外 scale={ringOuterScale:F3}  内 scale={ringInnerScale:F3}  目标环宽={targetRingWidth:F2} pt\r\n")
                : needsOvalBand
                    ? "  方法=外圆−内圆相减（内孔≥外半径，Donut 调节上限 0.5）\r\n"
                      + $"  目标环宽={targetRingWidth:F2} pt\r\n"
                    : ringAdjust.HasValue
                        ? $"  Donut 调节量 Adjust[1]={ringAdjust.Value:F3}（0~0.5 = 环宽/外径）\r\n"
                          + $"  目标环宽={targetRingWidth:F2} pt  形状环宽≈{shapeRingWidth:F2} pt\r\n"
                        : $"  环宽 outerR−innerR = {targetRingWidth:F2} pt\r\n";
            var shapeLabel = usedTemplate
                ? (_session.LastInnerRadiusPt < 0.55f ? "模板实心片" : "模板环片")
                : options.EnableSection ? "扇形环" : "Donut 圆环";
            return Ok($"步③ 完成：已插入 {shapeLabel}（第 {layerNo} 层）。\r\n"
                      + "  形状名：" + SafeShapeName(ring) + "\r\n"
                      + ReadShapeTypeSummary(ring) + "\r\n"
                      + sectionCreateHint
                      + geomHint
                      + "下一步 → ④ 赋深度");
        }

        /// <summary>
        /// Needs the ring from step ③. Depth is set to the measured band height, and the ring is
        /// lifted by the distance from the profile's top edge to the band start, y0 − MinY.
        /// </summary>
        internal static string Step4_ApplyDepth()
        {
            if (!EnsureSession(out var error))
            {
                return error;
            }

            if (_session.LastRing == null)
            {
                return Fail("请先执行步③ 插入 Donut。");
            }

            ShapeThreeDFormatHelper.ApplyLatheAnnulusRingThreeD(_session.LastRing, _session.LastBandHeightPt);
            // For example, y0 = 130 and MinY = 100 place the ring at Z = 30 pt. The report clamps
            // a negative value to 0.
            ShapeThreeDFormatHelper.TrySetLatheRingHeightFromBottom(_session.LastRing, _session.LastY0 - _session.MinY);
            _session.NextSuggestedStep = 6;
            try
            {
                ((dynamic)_session.LastRing).Select();
            }
            catch
            {
                // ignore
            }

            return Ok("步④ 完成：已赋三维深度（正视 Y=0°），距底边 Z=" + $"{Math.Max(0f, _session.LastY0 - _session.MinY):F2} pt。\r\n"
                      + ReadThreeDSummary(_session.LastRing)
                      + "\r\n下一步 → ⑥ 完成本层（Y90° 在步⑦ 组合后整组应用）");
        }

        /// <summary>
        /// This only acts after step ⑦ has produced a group, and then applies the Y rotation to the
        /// whole group. Before that it explains that rings must be committed and grouped first.
        /// </summary>
        internal static string Step5_ApplyY270()
        {
            if (!EnsureSession(out var error))
            {
                return error;
            }

            if (_session.AssembledGroup != null)
            {
                ShapeThreeDFormatHelper.ApplyLatheGroupedRevolveYRotation(_session.AssembledGroup);
                try
                {
                    ((dynamic)_session.AssembledGroup).Select();
                }
                catch
                {
                    // ignore
                }

                return Ok("步⑤ 完成：已对组合整组绕 Y 轴 90°（子环仍为正视圆环）。\r\n"
                          + ReadThreeDSummary(_session.AssembledGroup));
            }

            // An uncommitted ring with no committed rings gets a specific hint; every other
            // pre-group state gets the generic one.
            if (_session.LastRing != null && _session.CreatedRings.Count == 0)
            {
                return Fail("请先执行步⑥ 入栈，再步⑦ 组合；Y90° 在组合后整组应用，不要对单层逐环旋转。");
            }

            return Fail("请先执行步⑦ 组合全部圆环。");
        }

        /// <summary>
        /// Pushes LastRing and its band height onto the parallel ring and depth lists, raises the
        /// stack bottom with the overlap factor, and moves to the next layer. It then suggests step
        /// ⑦ when no layers remain, and step ② otherwise.
        /// </summary>
        internal static string Step6_CommitLayerAndAdvance()
        {
            if (!EnsureSession(out var error))
            {
                return error;
            }

            if (_session.LastRing == null)
            {
                return Fail("本层尚无圆环。请先完成步③~④。");
            }

            // CreatedRings and RingDepthsPt must stay index-aligned, because step ⑦ passes both to
            // the assembler.
            _session.CreatedRings.Add(_session.LastRing);
            _session.RingDepthsPt.Add(_session.LastBandHeightPt);
            // The layer number is captured before LayerIndex advances, so the report names the
            // layer just committed.
            var committedLayerNo = _session.LayerIndex + 1;
            _session.StackBottom += _session.LastBandHeightPt / SliceOverlapFactor;
            _session.LayerIndex++;
            // Clearing LastRing lets the next step ④ or ⑥ call fail until a new ring is inserted,
            // and is part of the "ready to group" test.
            _session.LastRing = null;
            _session.ResetLayerMeasure();

            if (!_session.HasMoreLayers)
            {
                _session.NextSuggestedStep = 7;
                return Ok($"步⑥ 完成：第 {committedLayerNo} 层已入栈。全部 {_session.CreatedRings.Count} 层已完成。\r\n"
                          + "下一步 → ⑦ 组合全部圆环");
            }

            _session.NextSuggestedStep = 2;
            return Ok($"步⑥ 完成：第 {committedLayerNo} 层已入栈（累计 {_session.CreatedRings.Count} 个圆环）。\r\n"
                      + $"  下一层 index={_session.LayerIndex + 1}/{_session.LayerThicknessesPt.Count}\r\n"
                      + "下一步 → ② 横条测距（新一层）");
        }

        /// <summary>
        /// Groups all committed rings through the assembler using their depths and options, stores
        /// the group, and hides the profile and axis. A second call after completion only reports
        /// the existing group.
        /// </summary>
        internal static string Step7_GroupAllRings(Application app)
        {
            if (!EnsureSession(out var error))
            {
                return error;
            }

            if (_session.IsComplete)
            {
                return Ok("步⑦ 已完成，无需重复组合。\r\n"
                          + "  组合：" + SafeShapeName(_session.AssembledGroup) + "\r\n"
                          + "  如需重做请点「重置会话」后重新执行步①。");
            }

            if (_session.CreatedRings.Count == 0)
            {
                return Fail("尚无圆环。请先完成至少一层的步③~⑥。");
            }

            // Debug bands and intersections are removed before grouping so they are not swept into
            // the assembly.
            PurgeMeasureDebugArtifacts(_session);

            // The count of grouped rings comes back as the return value, and the group shape is
            // returned through the out parameter; the group may be null.
            var grouped = LatheRevolveBuilder.FinalizeLatheAssembly(
                _session.Slide,
                _session.CreatedRings,
                _session.RingDepthsPt,
                _session.Options,
                out var assembled);

            // Setting AssembledGroup is what step ⑤ checks, and the completion state the later
            // describe and run methods test.
            _session.AssembledGroup = assembled;
            _session.NextSuggestedStep = 0;
            // Selects the group, or the last ring when no group was produced; selection failures
            // are ignored.
            try
            {
                if (assembled != null)
                {
                    ((dynamic)assembled).Select();
                }
                else if (_session.CreatedRings.Count > 0)
                {
                    ((dynamic)_session.CreatedRings[_session.CreatedRings.Count - 1]).Select();
                }
            }
            catch
            {
                // ignore
            }

            // The source shapes are hidden, not deleted, so they can be shown again.
            TryHideShape(_session.Profile);
            TryHideShape(_session.AxisLineShape);
            var cleanupHint = "  已清理测距横条/相交片，原截面与旋转轴已隐藏。";

            // The two reports differ only by whether a group came back; a null group is reported
            // as the single-ring case left facing front.
            if (assembled != null)
            {
                return Ok($"步⑦ 完成：已组合 {grouped} 个圆环并整组绕 Y 轴 90°。\r\n"
                          + "  组合名：" + SafeShapeName(assembled) + "（已选中）\r\n"
                          + cleanupHint
                          + "取消组合后检查每层 Donut、深度>0；组合容器 Y≈90°。");
            }

            return Ok($"步⑦ 完成：已组合 {grouped} 个圆环并整组绕 Y 轴 90°。\r\n"
                      + "  仅 1 个圆环，保持正视（未绕 Y）。\r\n"
                      + cleanupHint
                      + "\r\n取消组合后检查每层 Donut、深度>0；组合容器 Y≈90°。");
        }

        /// <summary>
        /// Dropping the session makes every later step except ① fail the session check.
        /// </summary>
        internal static string ResetSession()
        {
            _session = null;
            return Ok("已重置分步会话。请重新执行步①。");
        }

        /// <summary>
        /// Uses the same order of checks as RunSuggestedNextStep, so the label always names the
        /// step that a run would perform.
        /// </summary>
        internal static string DescribeSuggestedNextStep()
        {
            if (_session == null || !_session.IsInitialized)
            {
                return "▶ 执行下一步：① 选定截面与旋转轴";
            }

            if (_session.IsComplete)
            {
                return "✓ 已完成（⑦ 组合）— 可重置会话";
            }

            // All layers done with no pending ring means grouping is next, whatever the session's
            // own suggestion says.
            if (_session.CreatedRings.Count > 0 && !_session.HasMoreLayers && _session.LastRing == null)
            {
                return "▶ 执行下一步：⑦ 组合全部圆环";
            }

            var step = _session.SuggestNextStepNumber();
            return "▶ 执行下一步：" + DescribeStepLabel(step);
        }

        /// <summary>
        /// Runs the step named by DescribeSuggestedNextStep: ① without a session, ⑦ when every
        /// layer is committed, otherwise the session's suggested number.
        /// </summary>
        internal static string RunSuggestedNextStep(Application app, bool keepDebugArtifacts)
        {
            if (_session == null || !_session.IsInitialized)
            {
                return Step1_RecognizeProfile(app);
            }

            if (_session.IsComplete)
            {
                return Ok("全部步骤已完成。如需重做请点「重置会话」。");
            }

            if (_session.CreatedRings.Count > 0
                && !_session.HasMoreLayers
                && _session.LastRing == null)
            {
                return Step7_GroupAllRings(app);
            }

            var stepNumber = _session.SuggestNextStepNumber();
            switch (stepNumber)
            {
                case 2:
                    return Step2_MeasureCurrentBand(keepDebugArtifacts);
                case 3:
                    return Step3_InsertDonutRing();
                case 4:
                    return Step4_ApplyDepth();
                // Suggested step 5, and any number outside 2 to 4, commits the current layer.
                case 5:
                    return Step6_CommitLayerAndAdvance();
                default:
                    return Step6_CommitLayerAndAdvance();
            }
        }

        /// <summary>
        /// Reports whether a ring already has a usable 3D depth, meaning a depth of at least 0.85
        /// pt. A null ring or a COM error counts as no depth.
        /// </summary>
        internal static bool TryReadRingHasDepth(Shape ring)
        {
            if (ring == null)
            {
                return false;
            }

            try
            {
                var depth = (float)((dynamic)ring).ThreeD.Depth;
                return depth >= 0.85f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reports whether a shape's Y rotation is within 2° of 90° after normalizing into 0 to
        /// 360. For example, −270 % 360 = −270, and adding 360 gives 90, which matches.
        /// </summary>
        internal static bool TryReadRingHasRevolveY(Shape ring)
        {
            if (ring == null)
            {
                return false;
            }

            try
            {
                var rotY = (float)((dynamic)ring).ThreeD.RotationY;
                rotY %= 360f;
                if (rotY < 0f)
                {
                    rotY += 360f;
                }

                const float revolveYDeg = 90f;
                return Math.Abs(rotY - revolveYDeg) < 2f
                       || Math.Abs(rotY - revolveYDeg - 360f) < 2f;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Maps a step number to its button label. Step 3's label depends on template mode, and
        /// unknown numbers fall back to "①".
        /// </summary>
        private static string DescribeStepLabel(int stepNumber)
        {
            switch (stepNumber)
            {
                case 1:
                    return "① 选定截面与旋转轴";
                case 2:
                    return "② 横条测距（当前层）";
                case 3:
                    return _session?.UseTemplateRing == true ? "③ 插入模板环片" : "③ 插入圆环/扇区";
                case 4:
                    return "④ 赋三维深度";
                case 5:
                    return "⑤ 整组 Y90°（步⑦后）";
                case 6:
                    return "⑥ 完成本层 → 下一层";
                case 7:
                    return "⑦ 组合 + 整组 Y90°";
                default:
                    return "①";
            }
        }

        /// <summary>
        /// Deletes every kept debug shape and empties the list. The list is reused across layers,
        /// so clearing keeps later purges from deleting shapes twice.
        /// </summary>
        private static void PurgeMeasureDebugArtifacts(LatheRevolveStepSession session)
        {
            if (session?.MeasureDebugArtifacts == null)
            {
                return;
            }

            foreach (var artifact in session.MeasureDebugArtifacts)
            {
                ShapeThreeDFormatHelper.TryDeleteShape(artifact);
            }

            session.MeasureDebugArtifacts.Clear();
        }

        /// <summary>
        /// Hides rather than deletes the shape; a null shape or COM error is ignored.
        /// </summary>
        private static void TryHideShape(Shape shape)
        {
            if (shape == null)
            {
                return;
            }

            try
            {
                ((dynamic)shape).Visible = 0;
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Succeeds only for an existing, initialized session. Otherwise it returns the standard
        /// prompt to run step ①, already marked as a failure.
        /// </summary>
        private static bool EnsureSession(out string error)
        {
            if (_session != null && _session.IsInitialized)
            {
                error = null;
                return true;
            }

            error = Fail("会话未初始化。请先执行步① 识别截面。");
            return false;
        }

        /// <summary>
        /// Derives the current band from the session. Height is the planned thickness at
        /// LayerIndex, y0 is the stack bottom, and y1 is y0 plus height. For example, a bottom of
        /// 100 with 3 pt gives a band from 100 to 103, and the layer number is LayerIndex + 1.
        /// </summary>
        private static bool TryGetCurrentBand(
            LatheRevolveStepSession session,
            out float y0,
            out float y1,
            out float bandHeight,
            out int layerNo,
            out string error)
        {
            // Out values are zeroed first so callers see defined values when no layers remain.
            y0 = y1 = bandHeight = 0f;
            layerNo = 0;
            error = null;

            if (!session.HasMoreLayers)
            {
                error = Fail($"已全部 {session.LayerThicknessesPt.Count} 层处理完毕。请执行步⑦ 组合，或重置。");
                return false;
            }

            bandHeight = session.LayerThicknessesPt[session.LayerIndex];
            y0 = session.StackBottom;
            y1 = session.StackBottom + bandHeight;
            layerNo = session.LayerIndex + 1;
            return true;
        }

        /// <summary>
        /// Reads the shape's Type and AutoShapeType back through COM and labels the result as
        /// donut, block arc, oval, freeform or unexpected. Any read failure yields a fixed message.
        /// </summary>
        private static string ReadShapeTypeSummary(Shape shape)
        {
            try
            {
                const int msoFreeform = 5;
                dynamic shapeRaw = shape;
                var autoShapeType = (int)shapeRaw.AutoShapeType;
                var shapeType = (int)shapeRaw.Type;
                var isDonut = autoShapeType == MsoAutoShapeDonut;
                var isBlockArc = autoShapeType == MsoAutoShapeBlockArc;
                var isOval = autoShapeType == MsoAutoShapeOval;
                var isFreeForm = shapeType == msoFreeform;
                var verdict = isDonut
                    ? "圆环图 Donut ✓"
                    : isBlockArc
                        ? "块弧 BlockArc ✓"
                        : isOval
                            ? "实心圆 Oval（innerR≈0）✓"
                            : isFreeForm
                                ? "自由曲线扇区（回退）"
                                : "非 Donut/BlockArc ✗";
                return $"  Type={shapeType} AutoShapeType={autoShapeType}（{verdict}）  宽×高={shape.Width:F1}×{shape.Height:F1}";
            }
            catch
            {
                return "  形状类型读回失败";
            }
        }

        /// <summary>
        /// Reads the 3D visibility, depth, rotations and Z back for the report; any COM failure
        /// returns a note that depth may still be 0.
        /// </summary>
        private static string ReadThreeDSummary(Shape shape)
        {
            try
            {
                dynamic tdRaw = shape.ThreeD;
                var visible = (int)tdRaw.Visible;
                var depth = (float)tdRaw.Depth;
                var rotX = (float)tdRaw.RotationX;
                var rotY = (float)tdRaw.RotationY;
                var rotZ = (float)tdRaw.RotationZ;
                var z = (float)tdRaw.Z;
                return $"  三维可见={visible}  深度={depth:F2} pt\r\n"
                       + $"  RotX={rotX:F0}°  RotY={rotY:F0}°  RotZ={rotZ:F0}°\r\n"
                       + $"  距底边 Z={z:F2} pt";
            }
            catch
            {
                return "  三维格式读回失败（深度可能仍为 0）";
            }
        }

        /// <summary>
        /// Shape names are read through COM and may throw on deleted shapes, so both null and
        /// errors give "?".
        /// </summary>
        private static string SafeShapeName(Shape shape)
        {
            try
            {
                return shape?.Name ?? "?";
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Success messages are returned unchanged; only failures are marked.
        /// </summary>
        private static string Ok(string message)
        {
            return message;
        }

        /// <summary>
        /// Every failure message gets this prefix. EnsureSession and TryGetCurrentBand also build
        /// their errors here, so callers can return them directly.
        /// </summary>
        private static string Fail(string message)
        {
            return "【失败】" + message;
        }
    }
}
