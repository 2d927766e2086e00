/*
 * Connects PowerPoint host events, UI-thread polling timers and floating-panel commands in the
 * add-in's connect class to the service layer. Three WinForms timers are each kept in a field, so
 * starting twice does nothing and shutdown can clear the field for a later restart. They poll the
 * follow and sync services, drain the material import queue and prefetch calibration for new
 * pictures; the Start methods need a thread with a message loop. Resize and selection events fan
 * out to services and then post coalesced UI refreshes through the current SynchronizationContext,
 * using sequence counters so only the newest posted callback does work. Floating-panel ids and
 * ribbon callbacks both run through SafeExecute into the services.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.Tools.Native;
using EVNERIA.Services;
using EVNERIA.Services.SemParticleLab;
using EVNERIA.Services.Shape3D;

namespace EVNERIA
{
    public partial class Connect : IDTExtensibility2
    {
        /// <summary>
        /// Starts one 155 ms timer that drives all the geometry, decor and font follow services.
        /// The field check makes repeated calls a no-op, and a null Application skips startup so a
        /// later call can try again.
        /// </summary>
        private void TryStartInsetManualGeometryFollowPoll()
        {
            if (_insetManualGeometryFollowPoll != null || Application == null)
                return;
            try
            {
                // A System.Windows.Forms.Timer raises Tick on the thread whose message loop
                // created it, so the services below reach PowerPoint COM from that UI thread and
                // not from a pool thread.
                var timer = new System.Windows.Forms.Timer { Interval = 155 };
                timer.Tick += (_, __) =>
                {
                    // Each service has its own try/catch so an exception in one poll does not stop
                    // the later ones in the same tick; the order here is the order they run on
                    // every tick.
                    try
                    {
                        InsetFigureManualGeometryFollowService.Poll(Application);
                    }
                    catch
                    {
                    }

                    try
                    {
                        QuickScaleBarPictureFollowService.Poll(Application);
                    }
                    catch
                    {
                    }

                    try
                    {
                        InsetFigureDecorFollowService.Poll(Application);
                    }
                    catch
                    {
                    }

                    try
                    {
                        QuickScaleCalBarAutoRelengthService.Poll(Application);
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Group font sync polls last, after the inset, scale-bar, decor and
                        // calibration-bar services have had their turn in this tick.
                        GroupScaleFontSyncService.Poll(Application);
                    }
                    catch
                    {
                    }
                };
                // The field is set only after Start succeeds; if construction or Start throws, the
                // outer catch leaves it null and a later call will retry.
                timer.Start();
                _insetManualGeometryFollowPoll = timer;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops and disposes the follow timer. The finally clears the field even when Stop or
        /// Dispose throws, so TryStartInsetManualGeometryFollowPoll can create a fresh timer
        /// afterwards.
        /// </summary>
        private void ShutdownInsetManualGeometryFollowPoll()
        {
            if (_insetManualGeometryFollowPoll == null)
                return;
            try
            {
                _insetManualGeometryFollowPoll.Stop();
                _insetManualGeometryFollowPoll.Dispose();
            }
            catch
            {
            }
            finally
            {
                _insetManualGeometryFollowPoll = null;
            }
        }

        /// <summary>素材网 / TEM 异步图入队后宿主主线程排空；避免后台线程直接操作 PowerPoint COM。</summary>
        private void TryStartMaterialWebImportPoll()
        {
            // Same guard as the follow poll: at most one timer, and none without a host
            // Application.
            if (_materialWebImportPoll != null || Application == null)
                return;
            try
            {
                // Ticks every 2 s. Draining happens here on the UI thread, which keeps PowerPoint
                // COM calls off the threads that enqueue images.
                var timer = new System.Windows.Forms.Timer { Interval = 2000 };
                timer.Tick += (_, __) =>
                {
                    try
                    {
                        // An empty queue skips ProcessPendingOnUiThread entirely, so idle ticks
                        // cost only the HasPending check.
                        if (!MaterialWebImportQueue.HasPending())
                            return;
                        MaterialWebImportQueue.ProcessPendingOnUiThread(Application);
                    }
                    catch
                    {
                    }
                };
                timer.Start();
                _materialWebImportPoll = timer;
                // Drains once right away so items queued before the timer existed do not wait up
                // to a full 2 s for the first tick. A failure here is swallowed and the timer
                // stays registered.
                try
                {
                    if (MaterialWebImportQueue.HasPending())
                        MaterialWebImportQueue.ProcessPendingOnUiThread(Application);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mirrors the other shutdown methods: the finally nulls the field so a later start is
        /// allowed.
        /// </summary>
        private void ShutdownMaterialWebImportPoll()
        {
            if (_materialWebImportPoll == null)
                return;
            try
            {
                _materialWebImportPoll.Stop();
                _materialWebImportPoll.Dispose();
            }
            catch
            {
            }
            finally
            {
                _materialWebImportPoll = null;
            }
        }

        /// <summary>
        /// Starts a 1.5 s UI-thread timer that asks SemCloudCalibPrefetch to check the current
        /// slide for new pictures. It then schedules the current slide once immediately.
        /// </summary>
        private void TryStartSemCloudCalibPrefetchPoll()
        {
            if (_semCloudCalibPrefetchPoll != null || Application == null)
                return;
            try
            {
                var timer = new System.Windows.Forms.Timer { Interval = 1500 };
                timer.Tick += (_, __) =>
                {
                    try
                    {
                        // Each tick only polls; SemCloudCalibPrefetch decides what counts as a new
                        // picture and whether anything is scheduled.
                        SemCloudCalibPrefetch.PollForNewPicturesOnCurrentSlide(Application);
                    }
                    catch
                    {
                    }
                };
                timer.Start();
                _semCloudCalibPrefetchPoll = timer;
                // The immediate schedule runs after the field is set, so even if it throws the
                // poll is already registered and keeps running.
                try
                {
                    SemCloudCalibPrefetch.TryScheduleForCurrentSlide(Application);
                }
                catch
                {
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same stop, dispose and null pattern as the other pollers, so
        /// TryStartSemCloudCalibPrefetchPoll can start again afterwards.
        /// </summary>
        private void ShutdownSemCloudCalibPrefetchPoll()
        {
            if (_semCloudCalibPrefetchPoll == null)
                return;
            try
            {
                _semCloudCalibPrefetchPoll.Stop();
                _semCloudCalibPrefetchPoll.Dispose();
            }
            catch
            {
            }
            finally
            {
                _semCloudCalibPrefetchPoll = null;
            }
        }

        /// <summary>
        /// Fans a PowerPoint resize event out to four follow services, each isolated so one failure
        /// does not skip the rest. Only then does it queue the floating-panel refresh, so the panel
        /// sees the geometry those services have just adjusted.
        /// </summary>
        private void Application_AfterShapeSizeChange(Shape shp)
        {
            try
            {
                InsetFigureManualGeometryFollowService.HandleAfterShapeSizeChange(shp);
            }
            catch
            {
            }

            try
            {
                QuickScaleBarPictureFollowService.HandleAfterShapeSizeChange(shp);
            }
            catch
            {
            }

            try
            {
                InsetFigureDecorFollowService.HandleAfterShapeSizeChange(shp);
            }
            catch
            {
            }

            try
            {
                // Font sync reacts last, after the inset, scale-bar and decor services have
                // responded to the new size.
                GroupScaleFontSyncService.HandleAfterShapeSizeChange(shp);
            }
            catch
            {
            }

            try
            {
                // The panel update is posted to the message loop (see
                // PostFloatingPanelNotifySelectionDeferred) instead of running inside the resize
                // callback.
                PostFloatingPanelNotifySelectionDeferred();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Handles every selection change; any exception is swallowed so the host event never sees
        /// a failure from the add-in.
        /// </summary>
        private void Application_WindowSelectionChange(Selection a)
        {
            try
            {
                // The two-shape gap label reads the selection, so the ribbon re-reads it; Office
                // itself defers that re-read.
                RibbonUi?.InvalidateControl("lblTwoShapeGap");
                // Label and calibration work is posted and coalesced instead of run here, so a
                // burst of selection changes costs one refresh.
                PostSelectionRelatedUiWork(Application);
            }
            catch
            {
            }
        }

        /// <summary>
        /// 选区变化时合并一次「标签/快捷条/环境标注」的刷新；有同步上下文时 Post 到消息泵，
        /// 仅执行最后一次排入的工作，否则直接执行。
        /// </summary>
        private void PostSelectionRelatedUiWork(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
                return;
            // Each call bumps a shared counter and keeps its own value; the posted callback
            // compares the two when it finally runs. Example: three quick selection changes post
            // callbacks with mySeq 1, 2 and 3. By the time the loop runs them the field is 3, so
            // the first two return at once and only the third does the refresh.
            int mySeq = Interlocked.Increment(ref _selectionRelatedUiScheduleSeq);
            // Captured on the calling thread; when a UI context exists, the work runs later on
            // that thread's message loop.
            SynchronizationContext ctx = SynchronizationContext.Current;
            if (ctx != null)
                ctx.Post(
                    _ =>
                    {
                        // Volatile.Read pairs with Interlocked.Increment so the callback sees the
                        // newest counter value written by any caller.
                        if (mySeq != Volatile.Read(ref _selectionRelatedUiScheduleSeq))
                            return;
                        try
                        {
                            // The three steps run in this order in both branches: refresh the
                            // existing decor labels first, then try to attach the environment and
                            // the quick-scale calibration labels.
                            InsetFigureDecorFollowService.RefreshDecorLabelsAfterShapeSizeChange(app);
                        }
                        catch
                        {
                        }

                        try
                        {
                            InsetFigureDecorFollowService.TryAttachEnvironmentCalibrationLabelAfterSelectionChange(app);
                        }
                        catch
                        {
                        }

                        try
                        {
                            QuickScaleBarPictureFollowService.TryAttachCalibrationLabelAfterQuickScaleSelectionChange(app);
                        }
                        catch
                        {
                        }
                    },
                    null);
            else
            {
                // With no synchronization context there is nothing to post to, so the work runs
                // synchronously and nothing is coalesced.
                try
                {
                    InsetFigureDecorFollowService.RefreshDecorLabelsAfterShapeSizeChange(app);
                }
                catch
                {
                }

                try
                {
                    InsetFigureDecorFollowService.TryAttachEnvironmentCalibrationLabelAfterSelectionChange(app);
                }
                catch
                {
                }

                try
                {
                    QuickScaleBarPictureFollowService.TryAttachCalibrationLabelAfterQuickScaleSelectionChange(app);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 勿在 <c>AfterShapeSizeChange</c> 回调内直接刷新浮动面板。
        /// 合并一次后在下一轮消息处理中再通知面板。
        /// </summary>
        private void PostFloatingPanelNotifySelectionDeferred()
        {
            // Reads Application once so the posted callback uses the same instance even if the
            // property changes before it runs; a null host means there is nothing to notify.
            Microsoft.Office.Interop.PowerPoint.Application app = Application;
            if (app == null)
                return;
            // Uses its own counter, separate from the selection-work counter, so resize-driven
            // panel notifications cancel only each other and not selection refreshes.
            int mySeq = Interlocked.Increment(ref _floatingPanelNotifyDeferredSeq);
            SynchronizationContext ctx = SynchronizationContext.Current;
            if (ctx != null)
                ctx.Post(
                    _ =>
                    {
                        if (mySeq != Volatile.Read(ref _floatingPanelNotifyDeferredSeq))
                            return;
                        try
                        {
                            // Wrapped separately because the posted callback runs outside
                            // SafeExecute, and an exception here would otherwise escape the
                            // callback.
                            FloatingPanelNotifySelectionCore(app);
                        }
                        catch
                        {
                        }
                    },
                    null);
            else
            {
                try
                {
                    // Without a context the panel is notified synchronously, inside the resize
                    // callback itself.
                    FloatingPanelNotifySelectionCore(app);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// True only for the two RPC HResults treated as "host busy or call rejected"; every other
        /// COM error is not retried.
        /// </summary>
        private static bool IsPowerPointComBusyError(int errorCode)
        {
            return errorCode == HResultRpcServercallRetryLater
                || errorCode == HResultRpcCallRejected;
        }

        /// <summary>
        /// Runs action now. When PowerPoint reports it is busy, the method reposts itself to the
        /// current synchronization context with attempt + 1. The filter stops matching once attempt
        /// reaches 16, so a call started at 0 gets its first try plus up to 16 retries, and then
        /// the busy COMException propagates. Non-COM exceptions and other COM codes propagate on
        /// the first failure.
        /// </summary>
        private void PostComWorkRetryIfBusy(Action action, int attempt)
        {
            try
            {
                action();
            }
            catch (System.Runtime.InteropServices.COMException ex)
                when (IsPowerPointComBusyError(ex.ErrorCode) && attempt < 16)
            {
                // Without a context there is no message loop to retry on, so the busy failure is
                // dropped silently and the action does not run.
                SynchronizationContext ctx = SynchronizationContext.Current;
                if (ctx == null)
                    return;
                int next = attempt + 1;
                // Posting instead of looping lets the host process messages and leave its busy
                // state between attempts.
                ctx.Post(_ => PostComWorkRetryIfBusy(action, next), null);
            }
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }

        /// <summary>
        /// Ribbon callback that returns the ribbon XML; it records the host from the current
        /// process before reading anything.
        /// </summary>
        public string GetCustomUI(string ribbonId)
        {
            OfficeHostRuntime.NoteHostFromCurrentProcess();
            // The XML is an embedded manifest resource; if the resource is missing, the method
            // returns an empty string instead of throwing.
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("EVNERIA.RibbonEvneRia.xml"))
            {
                if (stream == null)
                    return string.Empty;

                // UTF-8 with BOM detection enabled, so a resource saved with a byte-order mark for
                // another Unicode encoding is still decoded by that mark.
                using (StreamReader streamReader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    string xml = streamReader.ReadToEnd();
                    // Only under WPS is the XML compacted according to the stored module settings;
                    // the compacted text is what TryDump receives and what the method returns.
                    if (OfficeHostRuntime.PeekIsWpsProcess())
                    {
                        xml = RibbonXmlWpsCompactor.Compact(xml, RibbonModuleSettingsStore.Load());
                        RibbonXmlWpsCompactor.TryDump(xml);
                    }

                    return xml;
                }
            }
        }

        /// <summary>
        /// Starts a new undo entry and then opens the DNA helix dialog; both steps run inside
        /// SafeExecute with its error dialog enabled.
        /// </summary>
        public void On3DGenDnaClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                EVNERIA.Services.Dna.DnaHelixBuilderService.RunWithDialog(Application);
            }, showErrorDialog: true);
        }

        #region 内嵌侧栏

        /// <summary>停靠侧栏已下线，该入口为空操作。</summary>
        internal void DockedQuickPanelEnsure()
        {
        }

        /// <summary>
        /// Disposes the docked panel if one exists. The finally nulls the field even when Dispose
        /// throws, and that exception still reaches the caller.
        /// </summary>
        internal void DockedQuickPanelShutdown()
        {
            try
            {
                _dockedQuickPanel?.Dispose();
            }
            finally
            {
                _dockedQuickPanel = null;
            }
        }

        /// <summary>停靠侧栏已下线：将旧版用户保存的启用值改写为关闭，并卸载已有面板。</summary>
        internal void DockedQuickPanelSyncFromStoreAfterLoad()
        {
            // The inner try swallows settings-store failures so DockedQuickPanelShutdown still
            // runs afterwards. The stored flag is rewritten only when it is currently true, so
            // already-disabled settings are not saved again on every load.
            SafeExecute(() =>
            {
                try
                {
                    DockedQuickPanelUserSettings s = DockedQuickPanelSettingsStore.Load();
                    if (s.EnableDockedQuickPanel)
                    {
                        s.EnableDockedQuickPanel = false;
                        DockedQuickPanelSettingsStore.Save(s);
                    }
                }
                catch
                {
                }
                DockedQuickPanelShutdown();
            }, showErrorDialog: true);
        }
        #endregion

        /// <summary>WPS 下不启用浮动工具条。</summary>
        private static bool IsFloatingToolbarUiEnabled()
        {
            // Every floating-panel entry point below checks this first, so under WPS they all
            // return without creating a controller.
            return !OfficeHostRuntime.IsWps;
        }

        /// <summary>
        /// Creates the floating controller lazily on first use and wires its button callback to
        /// DispatchFloatingPanelCommand. Once it exists, later calls only re-attach it to the
        /// current Application. With no controller and a null Application nothing is created, and
        /// callers must cope with _floatingUi staying null.
        /// </summary>
        internal void FloatingPanelEnsure()
        {
            if (!IsFloatingToolbarUiEnabled())
                return;
            if (_floatingUi == null && Application != null)
            {
                // The controller holds this lambda, so panel buttons call back into this instance
                // for as long as the controller lives.
                _floatingUi = new FloatingToolPanelController(id => DispatchFloatingPanelCommand(id));
                _floatingUi.AttachApplication(Application);
            }
            else
                _floatingUi?.AttachApplication(Application);
        }

        /// <summary>
        /// Disposes the controller if present; the finally guarantees the field is cleared, so the
        /// next FloatingPanelEnsure builds a new one.
        /// </summary>
        internal void FloatingPanelShutdown()
        {
            try
            {
                _floatingUi?.Dispose();
            }
            finally
            {
                _floatingUi = null;
            }
        }

        /// <summary>通知浮动面板选区已变化；出错时忽略，不影响功能区。</summary>
        internal void FloatingPanelNotifySelection(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            // Wrapper that swallows every error from the Core method so a panel failure cannot
            // affect the ribbon or the caller.
            try
            {
                FloatingPanelNotifySelectionCore(app);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ensures the controller exists, attaches it to the given app (or this.Application when
        /// app is null), then notifies it. The null-conditional calls cover the case where
        /// FloatingPanelEnsure could not create a controller.
        /// </summary>
        private void FloatingPanelNotifySelectionCore(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (!IsFloatingToolbarUiEnabled())
                return;
            FloatingPanelEnsure();
            _floatingUi?.AttachApplication(app ?? Application);
            _floatingUi?.NotifySelectionChanged();
        }

        /// <summary>收起可见的悬浮工具条。</summary>
        internal void FloatingPanelHideIfVisible()
        {
            // Creating the controller just to hide it keeps the call valid before the panel has
            // ever been shown.
            if (!IsFloatingToolbarUiEnabled())
                return;
            FloatingPanelEnsure();
            _floatingUi?.HideIfVisible();
        }

        /// <summary>
        /// Shows the panel and refreshes it at once, creating the controller first if needed; does
        /// nothing under WPS.
        /// </summary>
        internal void FloatingPanelShowNow()
        {
            if (!IsFloatingToolbarUiEnabled())
                return;
            FloatingPanelEnsure();
            _floatingUi?.ShowAndRefresh();
        }

        /// <summary>悬浮条与侧栏按钮：按命令 id 调用已有 Ribbon 实现。</summary>
        internal void DispatchFloatingPanelCommand(string id)
        {
            // Panel button clicks arrive here from the controller callback. SafeExecute with the
            // error dialog wraps the whole dispatch, including the dialogs the handlers open.
            SafeExecute(
                () => DispatchFloatingPanelCommandCore(id),
                showErrorDialog: true);
        }

        /// <summary>
        /// Routes a command id in three stages: FloatingRibbonCommandBridge first, then
        /// DockSideToolbarVerbService, then the switch below. An id handled by an earlier stage
        /// never reaches a later one, so a case added here has no effect for an id the bridge or
        /// verb service already accepts.
        /// </summary>
        private void DispatchFloatingPanelCommandCore(string id)
        {
            if (FloatingRibbonCommandBridge.TryDispatch(this, id))
                return;
            if (DockSideToolbarVerbService.TryExecute(Application, id))
                return;

            switch (id)
                {
                    // Ribbon-backed commands reuse the ribbon handlers directly with a null
                    // control, so those handlers must work without one.
                    case "arrange": OnArrangeClick(null); break;
                    case "export_fig": OnExportOrigClick(null); break;
                    case "export_slide": OnExportSlideClick(null); break;
                    case "copy_hd": OnCopyLargeClick(null); break;
                    case "sem_add_scale": OnSemAddScaleBarClick(null); break;
                    case "sem_apply": OnSemScaleApplyClick(null); break;
                    // Brightness and contrast buttons step by a fixed ±0.1 per click; only the
                    // sign selects the direction.
                    case "bright_p": PictureFineTuneService.AdjustBrightness(Application, 0.1f); break;
                    case "bright_m": PictureFineTuneService.AdjustBrightness(Application, -0.1f); break;
                    case "contrast_p": PictureFineTuneService.AdjustContrast(Application, 0.1f); break;
                    case "contrast_m": PictureFineTuneService.AdjustContrast(Application, -0.1f); break;
                    case "pic_border_none":
                        PictureBorderService.ClearBorder(Application);
                        break;
                    case "pic_border_color":
                        RunFloatingPanelPictureBorderColorPicker();
                        break;
                    case "pic_border_weight":
                        RunFloatingPanelPictureBorderWeightPicker();
                        break;
                    case "pic_border_dash":
                        RunFloatingPanelPictureBorderDashPicker();
                        break;
                    case "pic_border_thin":
                        // The three presets apply solid borders of 0.75, 1.5 and 2.25 pt, all with
                        // 0 as the second argument; the picker cases above let the user choose
                        // color, weight and dash instead.
                        PictureBorderService.ApplySolidBorder(Application, 0.75f, 0);
                        break;
                    case "pic_border_medium":
                        PictureBorderService.ApplySolidBorder(Application, 1.5f, 0);
                        break;
                    case "pic_border_thick":
                        PictureBorderService.ApplySolidBorder(Application, 2.25f, 0);
                        break;
                    case "flip_h":
                        PictureFineTuneService.ToggleFlipHorizontal(Application);
                        break;
                    case "flip_v":
                        PictureFineTuneService.ToggleFlipVertical(Application);
                        break;
                    case "rot90":
                        PictureFineTuneService.Rotate90(Application);
                        break;
                    case "rot90_shape":
                        PictureFineTuneService.RotateSingleShapeDelta(Application, 90f);
                        break;
                    case "group_scale":
                        OnGroupScaleClick(null);
                        break;
                    case "add_label":
                        OnAddLabelClick(null);
                        break;
                    case "swap_two":
                        OnSwapPicturesClick(null);
                        break;
                    case "align_left":
                        // Each alignment button passes a fixed integer code to
                        // AlignCurrentSelection, and the two distribute buttons pass 0 or 1. These
                        // codes must stay in step with how ShapeRangeLayoutService numbers its
                        // modes.
                        ShapeRangeLayoutService.AlignCurrentSelection(Application, 0);
                        break;
                    case "align_right":
                        ShapeRangeLayoutService.AlignCurrentSelection(Application, 2);
                        break;
                    case "align_top":
                        ShapeRangeLayoutService.AlignCurrentSelection(Application, 3);
                        break;
                    case "align_bottom":
                        ShapeRangeLayoutService.AlignCurrentSelection(Application, 5);
                        break;
                    case "align_center_v":
                        ShapeRangeLayoutService.AlignCurrentSelection(Application, 1);
                        break;
                    case "align_center_h":
                        ShapeRangeLayoutService.AlignCurrentSelection(Application, 4);
                        break;
                    case "dist_h":
                        ShapeRangeLayoutService.DistributeCurrentSelection(Application, 0);
                        break;
                    case "dist_v":
                        ShapeRangeLayoutService.DistributeCurrentSelection(Application, 1);
                        break;
                    case "uniform_w":
                        ShapeUniformSizeService.UniformWidthPreserveAspect(Application);
                        break;
                    case "uniform_h":
                        ShapeUniformSizeService.UniformHeightPreserveAspect(Application);
                        break;
                    case "z_front":
                        ShapeSelectionChromeService.BringSelectionToFront(Application);
                        break;
                    case "z_back":
                        ShapeSelectionChromeService.SendSelectionToBack(Application);
                        break;
                    case "lock_toggle":
                        ShapeSelectionChromeService.ToggleLockedForSelection(Application);
                        break;
                    case "soon_image_clean":
                        // The cleanup options form is disposed by the using once the modal dialog
                        // closes.
                        using (var pcf = new UI.PictureCleanupOptionsForm(Application))
                            UI.OfficeModalHelper.ShowDialog(pcf);
                        break;
                    case "soon_batch_template":
                        // The confirmation is shown whenever the copy returns without throwing.
                        PictureFineTuneService.CopyBrightnessContrastFromFirstSelectedPicture(Application);
                        MessageBox.Show(
                            UiLanguageStore.UiText(
                                "已将第一张选中图的亮度与对比度应用到其余选中图。",
                                "Applied brightness and contrast from the first selected picture to the others."),
                            "FireLorvara",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        break;
                    case "floating_mixed_tip":
                        MessageBox.Show(
                            "混合选区：请优先使用对齐、编组与导出等跨对象操作；若要逐张调节亮度、对比度等，请单击单张图片后再使用单图面板。",
                            "FireLorvara",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        break;
            case "floating_settings":
                OnFloatPanelSettingsClick(null);
                break;
            case "floating_add_commands":
                OnFloatAddCommandClick(null);
                break;
            case "soon_many_labels":
                RunFloatingPanelBatchLabelsSameStyle();
                break;
            case "soon_serial":
                RunFloatingPanelSerialLabels();
                break;
            case "color_scheme":
                EVNERIA.Services.ColorScheme.ColorSchemeService.RunWithDialog(Application);
                break;
            case "color_apply":
                RunFloatingPanelApplyColorScheme();
                break;
            case "threed_view_iso":
                Shape3DEulerViewPresets.Apply(Application, Shape3DEulerViewPresetId.Isometric);
                break;
            case "threed_view_top":
                Shape3DRotationService.ApplyStandardView(Application, Shape3DStandardView.Top);
                break;
            case "threed_view_front":
                Shape3DRotationService.ApplyStandardView(Application, Shape3DStandardView.Front);
                break;
            case "threed_view_left":
                Shape3DRotationService.ApplyStandardView(Application, Shape3DStandardView.Left);
                break;
            case "threed_rot_x_plus":
                // Rotation steps come from GetAxisRotationStep for each axis, and the minus
                // buttons negate that same step, so a plus click and a minus click cancel exactly.
                // Only the argument for the chosen axis is non-zero.
                Shape3DRotationService.IncrementRotation(Application, GetAxisRotationStep(RotationAxis.X), 0f, 0f);
                break;
            case "threed_rot_x_minus":
                Shape3DRotationService.IncrementRotation(Application, GetAxisRotationStep(RotationAxis.X) * -1f, 0f, 0f);
                break;
            case "threed_rot_y_plus":
                Shape3DRotationService.IncrementRotation(Application, 0f, GetAxisRotationStep(RotationAxis.Y), 0f);
                break;
            case "threed_rot_y_minus":
                Shape3DRotationService.IncrementRotation(Application, 0f, GetAxisRotationStep(RotationAxis.Y) * -1f, 0f);
                break;
            case "threed_rot_z_plus":
                Shape3DRotationService.IncrementRotation(Application, 0f, 0f, GetAxisRotationStep(RotationAxis.Z));
                break;
            case "threed_rot_z_minus":
                Shape3DRotationService.IncrementRotation(Application, 0f, 0f, GetAxisRotationStep(RotationAxis.Z) * -1f);
                break;
            case "threed_z_up":
                // Z offset and depth each use their own configured step, negated for the down and
                // minus buttons.
                Shape3DTransformService.OffsetZ(Application, GetZStep());
                break;
            case "threed_z_down":
                Shape3DTransformService.OffsetZ(Application, -GetZStep());
                break;
            case "threed_depth_plus":
                Shape3DTransformService.OffsetDepth(Application, GetDepthStep());
                break;
            case "threed_depth_minus":
                Shape3DTransformService.OffsetDepth(Application, -GetDepthStep());
                break;
            case "threed_scale_enlarge":
            {
                // Enlarge passes the stored factor unchanged.
                var opt = Shape3DSuperScaleSettingsStore.LoadOrDefault();
                Shape3DTransformService.SuperScale(Application, opt.Factor, null);
                break;
            }
            case "threed_scale_shrink":
            {
                // Shrink divides by the stored factor. A factor below 1.01 is replaced by 1.10 so
                // the reciprocal is a real reduction. Example: a stored 1.0 becomes 1.10 and
                // scales by about 0.909; a stored 1.25 scales by 0.8.
                var opt = Shape3DSuperScaleSettingsStore.LoadOrDefault();
                float f = opt.Factor;
                if (f < 1.01f)
                    f = 1.10f;
                Shape3DTransformService.SuperScale(Application, 1f / f, null);
                break;
            }
            case "threed_stack_z":
                Shape3DTransformService.StackTopToBottom(Application);
                break;
            case "threed_center_xyz":
                Shape3DCenterAlignService.AlignToReference(Application, Shape3DCenterAlignService.AlignAxes.Xyz);
                break;
            default:
                // Any id not matched by the bridge, the verb service or a case here shows a
                // warning that names the id.
                MessageBox.Show($"未知命令：{id}", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                break;
            }
        }

        /// <summary>浮动工具条「应用色卡」：取配色系统保存的当前色卡并着色选中形状。</summary>
        private void RunFloatingPanelApplyColorScheme()
        {
            // Uses the palette saved by the color scheme system; a null options object and an
            // empty favorites list both count as an empty palette.
            EVNERIA.Services.ColorScheme.ColorSchemeOptions opt =
                EVNERIA.Services.ColorScheme.ColorSchemeStore.LoadOrDefault();
            System.Collections.Generic.List<string> cols = opt?.Favorites;
            if (cols == null || cols.Count == 0)
            {
                // With an empty palette the user is told, the color scheme dialog opens, and the
                // method returns without coloring anything on this click.
                MessageBox.Show(
                    UiLanguageStore.UiText("当前色卡为空。请先打开配色系统生成色卡。", "Palette is empty. Open Color scheme to generate colors first."),
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                EVNERIA.Services.ColorScheme.ColorSchemeService.RunWithDialog(Application);
                return;
            }

            // The stored apply mode decides both how colors are applied and which verb the summary
            // message uses.
            EVNERIA.Services.ColorScheme.ColorSchemeApplyMode mode = opt.ApplyMode;
            // 只对当前选中形状着色，不保存为默认。
            int n = EVNERIA.Services.ColorScheme.ColorSchemeApplier.ApplyToSelection(
                Application, cols, applyLine: false, mode: mode);
            // Example: 3 shapes in HueShiftPreserveGradient mode give "hue-shifted 3 shape(s)." in
            // English, because the English template puts the verb ({1}) before the count ({0}).
            string verb = mode == EVNERIA.Services.ColorScheme.ColorSchemeApplyMode.HueShiftPreserveGradient
                ? UiLanguageStore.UiText("旋色相", "hue-shifted")
                : UiLanguageStore.UiText("应用配色", "recolored");
            MessageBox.Show(
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                    UiLanguageStore.UiText("已为 {0} 个形状{1}。", "{1} {0} shape(s)."), n, verb),
                "FireLorvara",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Seeds the picker with the OLE RGB color of the first readable border, or 0 when none can
        /// be read; the color is applied only when the dialog closes with OK.
        /// </summary>
        private void RunFloatingPanelPictureBorderColorPicker()
        {
            int ole;
            if (!PictureBorderService.TryReadFirstBorderColor(Application, out ole))
                ole = 0;
            using (var f = new UI.OfficeLikeColorPickerForm(Application, ole))
            {
                f.Text = UiLanguageStore.UiText("边框颜色", "Border color");
                if (UI.OfficeModalHelper.ShowDialog(f) != DialogResult.OK)
                    return;
                PictureBorderService.ApplyColor(Application, f.SelectedOleRgb);
            }
        }

        private void RunFloatingPanelPictureBorderWeightPicker()
        {
            float cur;
            // Falls back to 1.5 pt when no border weight can be read; Cancel leaves the borders
            // unchanged.
            if (!PictureBorderService.TryReadFirstBorderWeight(Application, out cur))
                cur = 1.5f;
            using (var f = new UI.PictureBorderWeightPickerForm(cur))
            {
                if (UI.OfficeModalHelper.ShowDialog(f) != DialogResult.OK)
                    return;
                PictureBorderService.ApplyWeight(Application, f.SelectedWeightPt);
            }
        }

        private void RunFloatingPanelPictureBorderDashPicker()
        {
            int cur;
            // The dash value falls back to 1 when none can be read; the chosen value goes to
            // ApplyDashStyle only on OK.
            if (!PictureBorderService.TryReadFirstBorderDash(Application, out cur))
                cur = 1;
            using (var f = new UI.PictureBorderDashPickerForm(cur))
            {
                if (UI.OfficeModalHelper.ShowDialog(f) != DialogResult.OK)
                    return;
                PictureBorderService.ApplyDashStyle(Application, f.SelectedMsoDashStyle);
            }
        }

        #region 绘图荧光色

        /// <summary>打开荧光伪彩对话框。</summary>
        public void OnFluorPseudoColorClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            // Starts a new undo entry before opening the pseudo-color dialog, like the other
            // imaging and modelling commands here.
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                EVNERIA.Services.Fluorescence.FluorescenceImagingService.RunPseudoColorDialog(Application);
            }, showErrorDialog: true);
        }

        /// <summary>打开荧光多通道合成对话框。</summary>
        public void OnFluorChannelCompositeClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            // Same pattern for the channel-composite dialog: a new undo entry, then the dialog,
            // inside SafeExecute.
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                EVNERIA.Services.Fluorescence.FluorescenceImagingService.RunChannelCompositeDialog(Application);
            }, showErrorDialog: true);
        }

        #endregion

        #region 3D建模操作
        /// <summary>石墨烯 3D 建模对话框。</summary>
        public void On3DGenGrapheneClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            // Graphene builder dialog, preceded by a new undo entry.
            SafeExecute(() =>
            {
                GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(Application);
                EVNERIA.Services.Graphene.GrapheneBuilderService.RunWithDialog(Application);
            }, showErrorDialog: true);
        }

        /// <summary>二维晶格 3D 建模对话框。</summary>
        public void On3DGenLatticeClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // This handler opens the lattice dialog without the
                // TryStartNewUndoEntryBeforeRibbonOperation call that the neighbouring handlers
                // make.
                EVNERIA.Services.Lattice.LatticeBuilderService.RunWithDialog(Application);
            }, showErrorDialog: true);
        }

        #endregion
        #region 图层排序按钮

        public void OnLayerReorderApplyClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Z_Position takes a shortcut: a quick reorder by depth coordinate, a count
                // message, then return, so none of the step settings below are read.
                LayerReorderMode mode = Shape3DEditService.ReadLayerReorderMode();
                if (mode == LayerReorderMode.Z_Position)
                {
                    int z1 = LayerReorderService.ApplyQuickReorder(
                        Application,
                        LayerReorderQuickMode.DepthCoordinate);
                    ShowCount(
                        LayerReorderService.DescribeQuickMode(
                            LayerReorderQuickMode.DepthCoordinate),
                        z1);
                    return;
                }
                Shape3DTransformStepOptions transform = Shape3DTransformStepOptionsStore.LoadOrDefault();
                // The other modes need a Z step and a rotation angle; a stored Z step of zero or
                // less falls back to 1 pt.
                float zStep = transform.ZStepPt > 0f ? transform.ZStepPt : 1f;
                Shape3DRotationStepSettings rot = Shape3DRotationStepSettingsStore.LoadOrDefault();
                // RotationY uses the Y-axis step and every other mode uses the X-axis step; a
                // non-positive angle falls back to 15 degrees. Example: with StepXDeg stored as 0
                // and a non-Y mode, rotAngle becomes 15.
                float rotAngle = mode == LayerReorderMode.RotationY ? rot.StepYDeg : rot.StepXDeg;
                if (rotAngle <= 0f) rotAngle = 15f;

                // The count that ReorderLayers returns is shown together with the mode's
                // description.
                int count = Shape3DEditService.ReorderLayers(Application, zStep, rotAngle, mode);
                ShowCount(Shape3DEditService.DescribeLayerReorderMode(mode), count);
            }, showErrorDialog: true);
        }

        /// <summary>按图层顺序快速重排（LayerOrder）。</summary>
        public void OnLayerReorderByOrderClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Quick reorder by layer order; the returned count is shown with the quick mode's
                // description.
                int count = LayerReorderService.ApplyQuickReorder(
                    Application,
                    LayerReorderQuickMode.LayerOrder);
                ShowCount(
                    LayerReorderService.DescribeQuickMode(
                        LayerReorderQuickMode.LayerOrder),
                    count);
            }, showErrorDialog: true);
        }

        /// <summary>按深度坐标逆序快速重排（DepthCoordinateInverted）。</summary>
        public void OnLayerReorderInvertClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // Same flow as the layer-order button, but with the inverted depth-coordinate
                // mode.
                int count = LayerReorderService.ApplyQuickReorder(
                    Application,
                    LayerReorderQuickMode.DepthCoordinateInverted);
                ShowCount(
                    LayerReorderService.DescribeQuickMode(
                        LayerReorderQuickMode.DepthCoordinateInverted),
                    count);
            }, showErrorDialog: true);
        }

        /// <summary>置于顶层：把选中对象移到最上层。</summary>
        public void OnLayerBringToFrontClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // The label passed to ShowCount is a fixed escaped string literal; each of the
                // four z-order buttons passes its own.
                int count = LayerReorderService.BringSelectionToFront(Application);
                ShowCount("\u7f6e\u4e8e\u9876\u5c42", count);
            }, showErrorDialog: true);
        }

        /// <summary>置于底层：把选中对象移到最下层。</summary>
        public void OnLayerSendToBackClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                int count = LayerReorderService.SendSelectionToBack(Application);
                ShowCount("\u7f6e\u4e8e\u5e95\u5c42", count);
            }, showErrorDialog: true);
        }

        /// <summary>上移一层。</summary>
        public void OnLayerBringForwardClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                int count = LayerReorderService.BringSelectionForward(Application);
                ShowCount("\u4e0a\u79fb\u4e00\u5c42", count);
            }, showErrorDialog: true);
        }

        /// <summary>下移一层。</summary>
        public void OnLayerSendBackwardClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                int count = LayerReorderService.SendSelectionBackward(Application);
                ShowCount("\u4e0b\u79fb\u4e00\u5c42", count);
            }, showErrorDialog: true);
        }

        /// <summary>按控件 id 映射智能重排模式后执行。</summary>
        public void OnLayerReorderSmartClick(NetOffice.OfficeApi.IRibbonControl control)
        {
            SafeExecute(() =>
            {
                // A null control or an id that does not map to a smart mode returns silently, with
                // no message and no reorder.
                if (!TryMapLayerReorderSmartMode(control?.Id, out var mode))
                    return;
                // ApplySmartReorder returns the count that is shown next to the smart mode's
                // description.
                int count = LayerReorderService.ApplySmartReorder(Application, mode);
                ShowCount(LayerReorderService.DescribeSmartMode(mode), count);
            }, showErrorDialog: true);
        }
        #endregion
    }
}
