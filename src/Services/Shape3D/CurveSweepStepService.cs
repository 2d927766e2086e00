/*
 * Runs a curve sweep as separate user-triggered steps that share one static session. Step ① always
 * replaces the session, binds a path and a profile from the selection, saves the options and
 * prepares a plan. Steps ②–④ require an initialized session and first re-sync bindings from the
 * selection and rebuild the plan. They then insert slices at plan stations and add them to
 * CreatedSlices. Step ⑤ groups those slices. Every method returns a user-facing message, and
 * failures are prefixed through Fail.
 */
using System;
using System.Text;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>路径/截面会话以来源形状 Id 解析；分步放置层片并在步⑤ 组合。</summary>
    internal static class CurveSweepStepService
    {
        /// <summary>
        /// One session is shared by all step methods. ResetSession sets it to null, and step ①
        /// replaces it.
        /// </summary>
        private static CurveSweepStepSession _session;

        internal static CurveSweepStepSession Current => _session;

        internal static string Step1_RecognizePathAndProfile(Microsoft.Office.Interop.PowerPoint.Application app, CurveSweepOptions options)
        {
            // The session is replaced before any validation. A failed step ① therefore leaves an
            // empty, uninitialized session, and later steps report that step ① must be run first.
            _session = new CurveSweepStepSession();
            if (app == null || app.ActiveWindow?.View?.Slide == null)
                return Fail("请先打开幻灯片。");

            // The caller's options are cloned so that binding sync and saving act on the session's
            // own copy. A null argument falls back to the stored options.
            options = options?.Clone() ?? CurveSweepOptionsStore.LoadOrDefault();
            options.EnsureDefaultStops();

            Microsoft.Office.Interop.PowerPoint.Slide slide;
            Microsoft.Office.Interop.PowerPoint.Shape path;
            Microsoft.Office.Interop.PowerPoint.Shape profile;
            string pathHint;
            string bindMsg;
            if (!CurveSweepBindingService.TryBindFromSelectionStrict(app, options, out slide, out path, out profile, out pathHint, out bindMsg))
                return Fail(bindMsg);

            // Options are saved as soon as binding succeeds, even if plan preparation then fails.
            CurveSweepOptionsStore.Save(options);
            if (!CurveSweepBuilder.TryPreparePlan(slide, path, profile, options, out var plan, out var planErr))
                return Fail(planErr);

            // This runs only after binding and planning have both succeeded, so a failed attempt
            // makes no call to it.
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // The session becomes initialized only here, once binding and plan preparation have
            // both succeeded.
            _session.Slide = slide;
            _session.PathShape = path;
            _session.ProfileShape = profile;
            _session.Options = options;
            _session.Plan = plan;

            var sb = new StringBuilder();
            sb.AppendLine("步① 完成：已识别路径与截面。");
            if (!string.IsNullOrWhiteSpace(pathHint))
                sb.AppendLine("  ↳ " + pathHint);
            sb.AppendLine($"  路径={SafeName(path)}  截面={SafeName(profile)}");
            sb.AppendLine(CurveSweepBuilder.DescribePlan(plan));
            sb.AppendLine("  提示：更换路径时框选「路径+截面」；仅移动已绑定路径时只选截面亦可。");
            sb.AppendLine("  下一步：点 ② — 会先放红色锚点圆，再放橙色层片。");
            // TrimEnd drops the trailing line break that the last AppendLine adds.
            return sb.ToString().TrimEnd();
        }

        internal static string Step2_PlaceStartSlice(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (!EnsureSession(out var initError))
                return Fail(initError);
            // The hint is returned even when refresh fails. On failure the session keeps its
            // previous Plan.
            string pathHint = TryRefreshSessionPlan(app, out var refreshErr);
            if (refreshErr != null)
                return Fail(refreshErr);

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            // The overlay is kept both in its own property and in DebugMarkers.
            // TryClearDebugPathOverlay removes it from both when a later refresh rebuilds the
            // plan.
            _session.DebugPathOverlay = CurveSweepBuilder.TryInsertDebugPathOverlay(_session.Slide, _session.Plan);
            if (_session.DebugPathOverlay != null)
                _session.DebugMarkers.Add(_session.DebugPathOverlay);

            var anchor = CurveSweepBuilder.TryInsertDebugPathAnchor(_session.Slide, _session.Plan, 0);
            if (anchor != null)
                _session.DebugMarkers.Add(anchor);

            // Station 0 is the path start. If insertion fails, the overlay and anchor stay on the
            // slide but CreatedSlices stays empty, so the suggested next step remains ②.
            var slice = CurveSweepBuilder.InsertSliceAtStation(_session.Slide, _session.Plan, 0, useDebugFill: true);
            if (slice == null)
                return Fail("无法在路径起点放置层片（定位偏差过大或复制失败）。");

            _session.CreatedSlices.Add(slice);
            CurveSweepBuilder.FocusResult(app, _session.Slide, slice);

            Shape3DVisualCenterHelper.GetSlideVisualCenter(slice, out float liveX, out float liveY);
            // The sampled point at arc length 0 is used only as a fallback when evaluating the
            // station on the path shape fails.
            ShapeCurvePathSampler.TryEvaluateAtArcLength(_session.Plan.Path, 0f, out float sampledX, out float sampledY);

            var marker = _session.Plan.PathShape;
            float minMarkerAreaPt = 4f;
            // The marker area uses the plan's profile reference width, otherwise the profile
            // shape's width, otherwise 12 pt. It is then raised to at least 4 pt, so a width of 2
            // becomes 4.
            float prof = _session.Plan.Options?.ProfileReferenceWidthPt
                ?? (_session.ProfileShape != null ? _session.ProfileShape.Width : 12f);
            float markerArea = Math.Max(minMarkerAreaPt, prof);
            if (!ShapeCurvePathSampler.TryEvaluateStationOnPathShape(marker, markerArea, 0f, out float markerX, out float markerY))
            {
                markerX = sampledX;
                markerY = sampledY;
            }

            // This is the sum of the x and y offsets. A live center of (100,50) against a marker
            // at (103,54) gives 7, which is within the 8 pt limit. A live center of (110,50)
            // against a marker at (100,50) gives 10, which triggers the warning.
            float markerDelta = Math.Abs(liveX - markerX) + Math.Abs(liveY - markerY);
            string markerLine = anchor != null
                ? "  已在路径起点放红色锚点圆：应与层片中心重合。\r\n"
                : "  （未能放置红色锚点圆）\r\n";
            string deltaWarn = markerDelta <= 8f
                ? string.Empty
                : $"  ⚠ 层片中心与路径站点偏差 {markerDelta:F1} pt（实时站点 ({markerX:F1},{markerY:F1})）。\r\n";
            string overlayLine = _session.DebugPathOverlay != null
                ? "  洋红路径=复制原曲线改色，应与黑色原路径完全重合。\r\n"
                : string.Empty;

            return "步② 完成：已在路径起点放置 1 层（亮橙+黑边，复制截面+调试着色）。\r\n"
                + (string.IsNullOrWhiteSpace(pathHint) ? string.Empty : "  ↳ " + pathHint + "\r\n")
                + CurveSweepBuilder.DescribePlan(_session.Plan)
                + markerLine
                + overlayLine
                + deltaWarn
                + $"  层片中心≈({liveX:F1}, {liveY:F1})  宽={slice.Width:F1}  高={slice.Height:F1}\r\n"
                + CurveSweepBuilder.DescribeSliceDiagnostics(slice)
                + "  蓝色=截面模板；亮橙=生成层片；红色圆=路径采样点；洋红线=采样折线。";
        }

        internal static string Step3_PlaceMiddleSlice(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (!EnsureSession(out var err))
                return Fail(err);
            // Unlike step ②, the returned hint is discarded here.
            TryRefreshSessionPlan(app, out var refreshErr);
            if (refreshErr != null)
                return Fail(refreshErr);

            // Integer division picks the middle station: 9 stations give index 4, and 10 stations
            // give index 5.
            int mid = _session.Plan.Stations.Count / 2;
            var slice = CurveSweepBuilder.InsertSliceAtStation(_session.Slide, _session.Plan, mid, useDebugFill: true);
            if (slice == null)
                return Fail("无法在路径中点放置层片。");

            _session.CreatedSlices.Add(slice);
            CurveSweepBuilder.FocusResult(app, _session.Slide, slice);
            var st = _session.Plan.Stations[mid];
            Shape3DVisualCenterHelper.GetSlideVisualCenter(slice, out float liveX, out float liveY);
            return $"步③ 完成：已在 t={st.Position01:P0} 放置 1 层。\r\n"
                + $"  中心≈({liveX:F1}, {liveY:F1})";
        }

        internal static string Step4_PlaceAllSlices(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (!EnsureSession(out var err))
                return Fail(err);
            TryRefreshSessionPlan(app, out var refreshErr);
            if (refreshErr != null)
                return Fail(refreshErr);

            int placed = 0;
            // The loop does not skip stations that already have slices. Slices from steps ②/③
            // therefore stay alongside new ones at the same stations, which the hadNote message
            // points out.
            int had = _session.CreatedSlices.Count;
            // A station whose insertion returns null is skipped without an error, and placed
            // counts only the successes.
            for (int i = 0; i < _session.Plan.Stations.Count; i++)
            {
                var slice = CurveSweepBuilder.InsertSliceAtStation(_session.Slide, _session.Plan, i, useDebugFill: true);
                if (slice != null)
                {
                    _session.CreatedSlices.Add(slice);
                    placed++;
                }
            }

            if (placed == 0)
                return Fail("未能生成任何层片。");

            CurveSweepBuilder.FocusShapes(app, _session.Slide, _session.CreatedSlices);

            string hadNote = had > 0
                ? $"（含步②③ 已有 {had} 层，建议先「重置会话」再跑④）\r\n"
                : string.Empty;
            return $"步④ 完成：已沿路径生成 {placed} 层（带 ThreeD 深度，未组合）。\r\n"
                + hadNote
                + "  层片应沿路径排布；步⑤ 组合后将启用等轴测三维场景。\r\n"
                + "  厚度由双轨「厚度」停靠点控制，可加大中间停靠点厚度以增强体积感。";
        }

        internal static string Step5_GroupSlices(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (!EnsureSession(out var err))
                return Fail(err);
            // The plan is not refreshed here. Grouping uses the slices and plan left by the last
            // step that ran.
            if (_session.CreatedSlices.Count == 0)
                return Fail("尚无层片，请先执行步②或步④。");

            // n is the layer count reported by the assembly. A null group means failure, whatever
            // the value of n.
            int n = CurveSweepBuilder.FinalizeSweepAssembly(
                _session.Slide,
                _session.CreatedSlices,
                groupAfter: true,
                out var assembledGroup,
                _session.Plan);

            if (assembledGroup == null)
                return Fail("组合失败。");

            // Setting AssembledGroup makes the suggested next step become a session reset.
            _session.AssembledGroup = assembledGroup;
            CurveSweepBuilder.FocusResult(app, _session.Slide, assembledGroup);
            return $"步⑤ 完成：已组合 {n} 层并启用三维场景（对标曲线车削积分）。可取消组合继续编辑单层。";
        }

        internal static string ResetSession()
        {
            // Only the reference is dropped. Shapes already placed on the slide are left as they
            // are.
            _session = null;
            return "已重置分步会话。";
        }

        /// <summary>引导菜单「下一步」（可跳过当前已完成阶段）。</summary>
        internal static string DescribeSuggestedNextStep()
        {
            // Branches are checked in order. For a plan with 20 stations, 1 slice after step ②
            // gives 1 < 20, so step ④ is suggested. Once the count reaches 20 or more without a
            // group, step ⑤ is suggested.
            if (_session == null || !_session.IsInitialized)
                return "执行建议下一步：① 识别路径+截面";
            if (_session.CreatedSlices.Count == 0)
                return "执行建议下一步：② 路径起点放一层";
            if (_session.AssembledGroup == null && _session.CreatedSlices.Count < _session.Plan.Stations.Count)
                return "执行建议下一步：④ 生成全部层片";
            if (_session.AssembledGroup == null)
                return "执行建议下一步：⑤ 组合层片";
            return "执行：重置会话（重新开始）";
        }

        /// <summary>按引导建议执行下一步（与「下一步」菜单一致）。</summary>
        internal static string RunSuggestedNextStep(Microsoft.Office.Interop.PowerPoint.Application app, CurveSweepOptions options)
        {
            // This mirrors DescribeSuggestedNextStep branch by branch, so both must change
            // together. Step ③ is never chosen here.
            if (_session == null || !_session.IsInitialized)
                return Step1_RecognizePathAndProfile(app, options);
            if (_session.CreatedSlices.Count == 0)
                return Step2_PlaceStartSlice(app);
            if (_session.AssembledGroup == null && _session.CreatedSlices.Count < _session.Plan.Stations.Count)
                return Step4_PlaceAllSlices(app);
            if (_session.AssembledGroup == null)
                return Step5_GroupSlices(app);
            return ResetSession();
        }

        private static bool EnsureSession(out string error)
        {
            error = null;
            // This returns true only when a session exists and IsInitialized holds.
            if (_session?.IsInitialized == true)
                return true;
            error = "请先执行步①。";
            return false;
        }

        /// <summary>步②起按选中路径/截面 Id 更新 Plan；成功后清除调试路径覆盖。</summary>
        private static string TryRefreshSessionPlan(
            Microsoft.Office.Interop.PowerPoint.Application app,
            out string error)
        {
            error = null;
            if (_session?.Slide == null || _session.Options == null)
            {
                error = "请先执行步①。";
                return null;
            }

            // A non-null hint means the selection changed the bound Ids, so the updated options
            // are saved.
            string hint = CurveSweepBindingService.TrySyncBindingsFromSelection(app, _session.Options);
            if (hint != null)
                CurveSweepOptionsStore.Save(_session.Options);

            // Shapes are looked up by their stored source Ids, so a null result means the bound
            // shape is no longer on the slide.
            _session.PathShape = CurveSweepBindingService.TryFindShapeById(_session.Slide, _session.Options.PathSourceShapeId);
            _session.ProfileShape = CurveSweepBindingService.TryFindShapeById(_session.Slide, _session.Options.ProfileSourceShapeId);
            if (_session.PathShape == null)
            {
                error = "绑定路径已从幻灯片删除，请重新选取路径。";
                return hint;
            }

            if (_session.ProfileShape == null)
            {
                error = "绑定截面已从幻灯片删除，请重新选取截面。";
                return hint;
            }

            // When TryPreparePlan fails, it sets error and the previous Plan is kept.
            if (!CurveSweepBuilder.TryPreparePlan(_session.Slide, _session.PathShape, _session.ProfileShape, _session.Options, out var plan, out error))
            {
                return hint;
            }

            _session.Plan = plan;
            // The overlay is cleared only after a new plan has been stored. Step ② then inserts a
            // fresh overlay for that plan.
            TryClearDebugPathOverlay();
            return hint;
        }

        private static void TryClearDebugPathOverlay()
        {
            if (_session?.DebugPathOverlay == null)
                return;

            // Deletion errors are swallowed, and the reference is still removed below.
            try { ShapeThreeDFormatHelper.TryDeleteShape(_session.DebugPathOverlay); }
            catch { }

            _session.DebugMarkers.Remove(_session.DebugPathOverlay);
            _session.DebugPathOverlay = null;
        }

        private static string Fail(string message)
        {
            // A blank message becomes a generic unknown-error text.
            return "【失败】" + (string.IsNullOrWhiteSpace(message) ? "未知错误" : message);
        }

        private static string SafeName(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            // Any exception while reading Name, or a blank name, yields the generic label instead.
            try { return string.IsNullOrWhiteSpace(shape.Name) ? "形状" : shape.Name; }
            catch { return "形状"; }
        }
    }
}
