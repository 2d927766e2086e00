/*
 * Watches PowerPoint's selection through a 320 ms debounce timer and a slower 1.6 s watchdog
 * timer, and decides whether the floating tool form is rebuilt, updated in place, shown or hidden.
 * A selection event restarts the debounce, and its tick runs the refresh pipeline. The watchdog
 * compares a string fingerprint of the live selection with the last applied one and calls
 * NotifySelectionChanged when they differ or when a hidden panel should come back. The refresh
 * loads settings, checks that PowerPoint or this process owns the foreground, analyzes the
 * selection and picks a presentation mode. It fully reapplies the form only when category, mode,
 * fingerprint or visibility changed, and otherwise only refreshes the two-shape spacing caption
 * and the position. Both timer paths return early until AttachApplication supplies the
 * application, and the fingerprints "err" and "nil" are never stored as the applied marker.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EVNERIA.UI;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 浮动小工具面板的“宿主控制器”（非 WPF）。
    ///
    /// 职责：
    /// 1) 监听 PowerPoint 选区变化（防抖动；空选区时再分析一次）；
    /// 2) 驱动 FloatingToolPanelForm<br/>
    ///    仅在选区上下文变化时重建面板；其余时刻只更新顶部状态与定位。</summary>
    internal sealed class FloatingToolPanelController : IDisposable
    {
        /// <summary>
        /// Each selection event restarts this timer, so a burst of events produces one refresh 320
        /// ms after the last one; the tick stops the timer first, so it fires only once per burst.
        /// </summary>
        private readonly Timer _debounce = new Timer { Interval = 320 };
        /// <summary>
        /// Polls every 1.6 s to catch selection changes that raised no event, and to hide the panel
        /// when another application takes the foreground.
        /// </summary>
        private readonly Timer _visibleWatchdog = new Timer { Interval = 1600 };
        private EVNERIA.UI.FloatingToolPanelForm? _form;
        private Action<string>? _dispatcher;
        private PowerPoint.Application? _app;

        /// <summary>
        /// Fingerprint of the selection last applied to the form, or last seen empty; a fresh
        /// fingerprint equal to it lets a refresh skip analysis and rebuilding.
        /// </summary>
        private string? _selectionIdentityMarker;
        /// <summary>
        /// Fingerprint recorded when the user closed the panel; while the selection still matches
        /// it, the watchdog does not bring the panel back.
        /// </summary>
        private string? _dismissedSelectionMarker;
        /// <summary>
        /// Category and mode last passed to ApplyContext; an empty selection resets them to
        /// Unknown/None, so the next shape selection always counts as changed.
        /// </summary>
        private FloatingSelectionCategory _lastAppliedCategory = FloatingSelectionCategory.Unknown;
        private FloatingPanelPresentationMode _lastAppliedMode = FloatingPanelPresentationMode.None;
        private int _lastRememberedLeft = int.MinValue;
        private int _lastRememberedTop = int.MinValue;
        /// <summary>
        /// Time of the last positioning pass; MinValue (also what default gives) means "never", so
        /// the next throttled pass runs at once.
        /// </summary>
        private DateTime _lastPositionOnlyPassUtc = DateTime.MinValue;
        private const int PositionThrottleMs = 280;

        internal FloatingToolPanelController(Action<string> commandDispatcher)
        {
            // A null dispatcher is rejected here because EnsureForm passes it to a new form with a
            // null-forgiving operator.
            _dispatcher = commandDispatcher ?? throw new ArgumentNullException(nameof(commandDispatcher));
            _debounce.Tick += (_, _) =>
            {
                try
                {
                    _debounce.Stop();
                    // Passing fromSelectionPollTimer as false allows one re-analysis when the
                    // first one finds no shapes.
                    RunFloatingToolbarRefresh(forceApply: false, fromSelectionPollTimer: false);
                }
                catch
                {
                }
            };

            _visibleWatchdog.Tick += (_, _) =>
            {
                try
                {
                    if (_app == null) return;
                    // Load returns the cached settings instance, so this poll does not read the
                    // file on each tick.
                    var s = FloatingToolPanelSettingsStore.Load();
                    if (!s.EnableFloatingToolbar || !s.AutoShowOnSelection)
                        return;
                    var hostUp = _form != null && !_form.IsDisposed && _form.Visible;
                    var cur = BuildSelectionIdentityFingerprint(_app);
                    // An unreadable fingerprint skips the tick instead of acting on a transient
                    // COM state.
                    if (IsUnstableIdentity(cur)) return;
                    if (!hostUp)
                    {
                        // If the panel is hidden, it comes back only for a real shape selection
                        // while PowerPoint (or this process) owns the foreground, and not for the
                        // selection on which the user closed it.
                        if (_dismissedSelectionMarker != null && !string.Equals(cur, _dismissedSelectionMarker, StringComparison.Ordinal))
                            _dismissedSelectionMarker = null;
                        // Fingerprints starting with 't' (non-shape selections), "n0" and "nil"
                        // count as empty, so only a real shape selection brings the panel back.
                        if (_dismissedSelectionMarker == null && !IsEmptySelectionIdentity(cur) && TryIsForegroundOwnedBySameProcess(_app))
                            NotifySelectionChanged();
                        return;
                    }
                    // The panel is visible but another application is in front: hide it;
                    // HideIfVisible restarts the watchdog, so the panel can return later.
                    if (!TryIsForegroundOwnedBySameProcess(_app))
                    {
                        HideIfVisible();
                        return;
                    }
                    // cur is stable here, so a difference from the applied marker means the
                    // selection really changed.
                    if (!string.Equals(cur, _selectionIdentityMarker, StringComparison.Ordinal))
                        NotifySelectionChanged();
                }
                catch
                {
                }
            };
        }

        /// <summary>
        /// Until this is called, the timer handlers and the refresh return immediately because _app
        /// is null.
        /// </summary>
        internal void AttachApplication(PowerPoint.Application app)
        {
            _app = app;
            StartVisibleWatchdog();
        }

        /// <summary>
        /// The live form gets the new dispatcher at once; a form created later receives it through
        /// EnsureForm.
        /// </summary>
        internal void SetCommandDispatcher(Action<string> dispatcher)
        {
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
            if (_form is not null && !_form.IsDisposed)
                _form.SetCommandInvoker(dispatcher);
        }

        /// <summary>在选区发生变化时调用。</summary>
        internal void NotifySelectionChanged()
        {
            try
            {
                // Stop comes first because Start on a running WinForms timer does not restart its
                // countdown.
                _debounce.Stop();
                _debounce.Start();
            }
            catch
            {
            }
        }

        internal void HideIfVisible()
        {
            // Returns without touching the watchdog when there is no visible form.
            if (_form is null || _form.IsDisposed || !_form.Visible)
                return;
            try
            {
                _form.Hide();
            }
            catch
            {
            }
            // Polling continues after hiding, so a later selection can show the panel again.
            StartVisibleWatchdog();
        }

        internal void ShowAndRefresh()
        {
            // forceApply bypasses the auto-show setting, the foreground check and the
            // unchanged-fingerprint shortcut, and forces a full rebuild and show.
            RunFloatingToolbarRefresh(forceApply: true, fromSelectionPollTimer: false);
        }

        /// <summary>
        /// 选区防抖回调或用户手动触发。
        /// </summary>
        private void RunFloatingToolbarRefresh(bool forceApply, bool fromSelectionPollTimer)
        {
            // Called from timer ticks and form callbacks, so every exception ends here instead of
            // reaching the message loop.
            try
            {
                RunFloatingToolbarRefreshCore(forceApply, fromSelectionPollTimer);
            }
            catch (COMException)
            {
            }
            catch
            {
            }
        }

        private void RunFloatingToolbarRefreshCore(bool forceApply, bool fromSelectionPollTimer)
        {
            if (_app == null)
                return;

            FloatingToolPanelUserSettings s = FloatingToolPanelSettingsStore.Load();
            // Disabling the toolbar also clears the marker, so re-enabling it always counts as a
            // changed selection.
            if (!s.EnableFloatingToolbar)
            {
                HideIfVisible();
                _selectionIdentityMarker = null;
                return;
            }

            var hostVisible = _form != null && !_form.IsDisposed && _form.Visible;
            // When auto-show is off and nothing is visible there is nothing to keep updated, so
            // polling stops; ShowAndRefresh still works through forceApply.
            if (!s.AutoShowOnSelection && !forceApply && !hostVisible)
            {
                StopVisibleWatchdog();
                return;
            }

            StartVisibleWatchdog();

            if (!forceApply && !TryIsForegroundOwnedBySameProcess(_app))
            {
                HideIfVisible();
                return;
            }

            // Read before analysis so that an unchanged selection can take the cheap path below.
            var identityEarly = BuildSelectionIdentityFingerprint(_app);

            // Fast path: the panel is visible and the stable fingerprint equals the applied one,
            // e.g. "s2.257.260" on both passes, so no analysis or rebuild happens.
            if (!forceApply && hostVisible
                && !IsUnstableIdentity(identityEarly)
                && !string.IsNullOrEmpty(_selectionIdentityMarker)
                && string.Equals(identityEarly, _selectionIdentityMarker, StringComparison.Ordinal))
            {
                // The matching fingerprint still describes an empty or non-shape selection (for
                // example "n0" or "t2"), so the panel is hidden.
                if (IsEmptySelectionIdentity(identityEarly))
                {
                    HideIfVisible();
                    return;
                }
                TryRefreshTwoShapeSpacingCaption();
                TryPositionNearSelectionThrottled(s);
                return;
            }

            // Runs a second analysis on an empty result unless the caller came from a poll timer.
            FloatingSelectionSnapshot snap = AnalyzeSelectionAdaptive(_app, !fromSelectionPollTimer);

            // With no shapes the panel hides and the empty fingerprint is remembered; category and
            // mode are reset so the next shape selection rebuilds, and the throttle clock is
            // cleared.
            if (snap.ShapeCount == 0)
            {
                HideIfVisible();
                if (!IsUnstableIdentity(identityEarly))
                    _selectionIdentityMarker = identityEarly;
                _lastAppliedCategory = FloatingSelectionCategory.Unknown;
                _lastAppliedMode = FloatingPanelPresentationMode.None;
                _lastPositionOnlyPassUtc = default;
                return;
            }

            // 分析后重新读取指纹；仅采纳稳定指纹，避免缓存抖动导致重复 ApplyContext。
            var identity = identityEarly;
            // Example: early "s1.5" but a re-read of "err" gives "snap.1.<category>.<3D count>",
            // built from the snapshot.
            if (!IsUnstableIdentity(identity))
            {
                identity = BuildSelectionIdentityFingerprint(_app);
                if (IsUnstableIdentity(identity))
                    identity = BuildIdentityFromSnapshot(snap);
            }
            else
            {
                // 宿主不可读指纹时，用快照生成稳定记号，避免误按「无变化」复用上一轮 ApplyContext。
                identity = BuildIdentityFromSnapshot(snap);
            }

            // With SmartDynamicSwitch off the mode is always FixedGeneric; with it on, one shape
            // gives SingleObject and two or more give Multiple (zero shapes already returned
            // above).
            var mode = !s.SmartDynamicSwitch
                ? FloatingPanelPresentationMode.FixedGeneric
                : snap.ShapeCount == 1
                    ? FloatingPanelPresentationMode.SingleObject
                    : FloatingPanelPresentationMode.Multiple;

            // After this, _form is non-null and not disposed, which the null-forgiving use below
            // relies on.
            EnsureForm();

            var categoryChanged = _lastAppliedCategory != snap.Category;
            var modeChanged = _lastAppliedMode != mode;
            // Only null or empty can be stored as an unstable marker, and both count as different,
            // so the first pass after a reset always reapplies.
            var identityDifferent =
                IsUnstableIdentity(_selectionIdentityMarker) || !string.Equals(identity, _selectionIdentityMarker, StringComparison.Ordinal);

            // A heavy rebuild also drops the form's context cache; a change in fingerprint alone
            // reapplies with the cache kept.
            var heavyRebuild = forceApply || categoryChanged || modeChanged || !_form!.Visible;

            if (heavyRebuild || identityDifferent)
            {
                if (heavyRebuild)
                    _form.InvalidateContextCache();
                _form.ApplyContext(snap, mode, s);
                _lastAppliedCategory = snap.Category;
                _lastAppliedMode = mode;
            }
            else if (snap.ShapeCount == 2)
            {
                // 上下文未变时只刷新「间距一侧」副标题，不要整表 Clear+重建（避免复选框锁、同步回调影响 UI）。
                _form.UpdateTwoShapeSpacingCaption(snap.TwoShapeSpacingLine);
            }

            // Runs on every pass that reaches here, whether or not the context was reapplied.
            _form.UpdateContextBanner(snap, mode);

            if (!_form.Visible)
            {
                // Showing clears the dismissed marker, so a later user close records a fresh one.
                if (forceApply || s.AutoShowOnSelection)
                {
                    try
                    {
                        _dismissedSelectionMarker = null;
                        _form.Show();
                    }
                    catch
                    {
                    }
                }
                else
                {
                    // Auto-show is off and nothing was forced: the form is prepared but stays
                    // hidden, and the fingerprint is still recorded so the same selection is not
                    // reanalyzed.
                    if (!IsUnstableIdentity(identity))
                        _selectionIdentityMarker = identity;
                    return;
                }
            }

            try
            {
                _form.SyncTopmostWithHostPresence(true);
            }
            catch
            {
            }

            // Position first, then clamp into the working area; the timestamp makes the fast path
            // wait 280 ms before positioning again.
            PositionNearSelection(s);
            ClampFormIntoWorkingArea();
            _lastPositionOnlyPassUtc = DateTime.UtcNow;

            if (!IsUnstableIdentity(identity))
                _selectionIdentityMarker = identity;
            StartVisibleWatchdog();
        }

        /// <summary>
        /// Example: working area 0–1920 wide, pad 8, form width 300 give maxX = 1612, so X 1800
        /// becomes 1612 and X −50 becomes 8; widths under 40 are treated as 40.
        /// </summary>
        private void ClampFormIntoWorkingArea()
        {
            if (_form is null || _form.IsDisposed) return;
            try
            {
                var screen = Screen.FromControl(_form).WorkingArea;
                // An empty working area falls back to the primary screen, then to the system
                // working area.
                if (screen.Width <= 0 || screen.Height <= 0)
                    screen = Screen.PrimaryScreen?.WorkingArea ?? SystemInformation.WorkingArea;
                var pad = 8;
                var loc = _form.Location;
                var sz = _form.Size;
                var maxX = Math.Max(screen.Left + pad, screen.Right - pad - Math.Max(40, sz.Width));
                var maxY = Math.Max(screen.Top + pad, screen.Bottom - pad - Math.Max(40, sz.Height));
                var clampedX = Math.Max(screen.Left + pad, Math.Min(loc.X, maxX));
                var clampedY = Math.Max(screen.Top + pad, Math.Min(loc.Y, maxY));
                if (clampedX != loc.X || clampedY != loc.Y)
                    _form.Location = new System.Drawing.Point(clampedX, clampedY);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null, empty, "err" and "nil" mean the COM selection could not be read yet.
        /// </summary>
        private static bool IsUnstableIdentity(string? identity)
            => string.IsNullOrEmpty(identity) || identity is "err" or "nil";

        /// <summary>
        /// Besides the unstable values this also covers "n0" (a shape selection with no shapes) and
        /// any "t…" fingerprint (a selection that is not of shapes).
        /// </summary>
        private static bool IsEmptySelectionIdentity(string? identity)
            => string.IsNullOrEmpty(identity) || identity is "nil" or "n0" or "err" || (identity.Length > 0 && identity[0] == 't');

        /// <summary>
        /// 用 PowerPoint.Selection（COM 读）组合指纹；宿主尚未反映画布选区时可能短暂为 err/nil。
        /// </summary>
        private static string BuildSelectionIdentityFingerprint(PowerPoint.Application? app)
        {
            if (app == null)
                return "nil";
            try
            {
                var win = app.ActiveWindow;
                if (win == null)
                    return "nil";
                PowerPoint.Selection sel;
                try
                {
                    sel = win.Selection;
                }
                catch
                {
                    // Reading Selection can throw while the window is busy; "err" marks the result
                    // as unstable, so callers skip it.
                    return "err";
                }
                if (sel == null)
                    return "nil";
                var t = sel.Type;
                if (t != PowerPoint.PpSelectionType.ppSelectionShapes)
                    return "t" + ((int)t).ToString();
                var n = sel.ShapeRange.Count;
                if (n <= 0)
                    return "n0";
                // Capacity is a rough estimate of about eight characters per shape.
                var sb = new System.Text.StringBuilder(n * 8 + 8);
                sb.Append('s').Append(n);
                for (var i = 1; i <= n; i++)
                {
                    try
                    {
                        sb.Append('.').Append(sel.ShapeRange[i].Id);
                    }
                    catch
                    {
                        sb.Append(".?");
                    }
                }
                return sb.ToString();
            }
            catch
            {
                return "err";
            }
        }

        /// <summary>
        /// Coarser than the COM fingerprint: it encodes only count, category and 3D count, e.g.
        /// "snap.2.&lt;category&gt;.0", so two selections sharing those values get the same marker.
        /// </summary>
        private static string BuildIdentityFromSnapshot(FloatingSelectionSnapshot snap)
        {
            if (snap is null || snap.ShapeCount <= 0)
                return "n0";
            return "snap." + snap.ShapeCount.ToString() + "." + ((int)snap.Category).ToString() + "." + snap.ThreeDCount.ToString();
        }

        private void StartVisibleWatchdog()
        {
            try
            {
                // The Enabled check keeps a running watchdog's interval from being disturbed.
                if (!_visibleWatchdog.Enabled)
                    _visibleWatchdog.Start();
            }
            catch
            {
            }
        }

        private void StopVisibleWatchdog()
        {
            try
            {
                _visibleWatchdog.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Recomputes the spacing caption from COM for exactly two selected shapes (ShapeRange is
        /// 1-based); the second output of the helper is discarded.
        /// </summary>
        private void TryRefreshTwoShapeSpacingCaption()
        {
            if (_form is null || _form.IsDisposed || _app == null)
                return;
            try
            {
                var win = _app.ActiveWindow;
                var sel = win?.Selection;
                if (sel == null || sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count != 2)
                    return;
                if (ShapeSpacingHelper.TryDescribeTwoShapeSpacing(sel.ShapeRange[1], sel.ShapeRange[2], out var line, out _))
                    _form.UpdateTwoShapeSpacingCaption(line);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: last pass at time t, a call at t + 200 ms is skipped and a call at t + 300 ms
        /// positions the form.
        /// </summary>
        private void TryPositionNearSelectionThrottled(FloatingToolPanelUserSettings settings)
        {
            var now = DateTime.UtcNow;
            if (_lastPositionOnlyPassUtc != DateTime.MinValue
                && (now - _lastPositionOnlyPassUtc).TotalMilliseconds < PositionThrottleMs)
                return;
            PositionNearSelection(settings);
            _lastPositionOnlyPassUtc = now;
        }

        /// <summary>
        /// On an empty result, when retries are allowed, the analysis runs once more, because the
        /// COM selection can briefly lag behind the canvas.
        /// </summary>
        private static FloatingSelectionSnapshot AnalyzeSelectionAdaptive(PowerPoint.Application app, bool allowLatencyRetries)
        {
            var s = SelectionContextAnalyzer.Analyze(app);
            if (allowLatencyRetries && s.ShapeCount == 0)
                s = SelectionContextAnalyzer.Analyze(app);

            return s;
        }

        /// <summary>
        /// Foreground check: true when the foreground window belongs to this process or to the
        /// process of PowerPoint's main window; a missing window or a zero process id gives false.
        /// </summary>
        private static bool TryIsForegroundOwnedBySameProcess(PowerPoint.Application? app)
        {
            if (app == null) return false;

            var fg = GetForegroundWindow();
            if (fg == IntPtr.Zero) return false;

            _ = GetWindowThreadProcessId(fg, out var fgPid);
            if (fgPid == 0) return false;

            try
            {
                // Matching the current process covers this add-in's own windows, including the
                // panel itself.
                var self = (uint)Process.GetCurrentProcess().Id;
                if (fgPid == self) return true;
            }
            catch
            {
            }

            // Otherwise the foreground process is compared with the process owning PowerPoint's
            // main window handle.
            if (!OfficeHostRuntime.TryGetMainWindowHandle(app, out var mainHwnd) || mainHwnd == IntPtr.Zero)
                return false;

            _ = GetWindowThreadProcessId(mainHwnd, out var mainPid);
            return mainPid != 0 && fgPid == mainPid;
        }

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        /// <summary>
        /// An existing form is reused with a refreshed dispatcher; otherwise a new one is created,
        /// themed and wired with callbacks.
        /// </summary>
        private void EnsureForm()
        {
            if (_form is not null && !_form.IsDisposed)
            {
                _form.SetCommandInvoker(_dispatcher);
                return;
            }

            _form = new EVNERIA.UI.FloatingToolPanelForm(_dispatcher!);
            EVNERIA.UI.UiTheme.ApplyFloatingToolbarForm(_form);
            // The form's layout request runs a forced refresh, i.e. a full rebuild and show.
            _form.SetLayoutRefreshRequest(() => RunFloatingToolbarRefresh(forceApply: true, fromSelectionPollTimer: false));
            _form.SetRestoreHostFocusRequest(() =>
            {
                try
                {
                    PowerPointFocusHelper.TryActivateApplication(_app);
                }
                catch
                {
                }
            });
            // Manual placement is needed so the Location set by PositionNearSelection is kept.
            _form.StartPosition = FormStartPosition.Manual;
            // A user close becomes a hide, and the current fingerprint is recorded so the watchdog
            // does not reopen the panel for the same selection; any other close reason goes ahead.
            _form.FormClosing += (_, e) =>
            {
                if (e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true;
                    _dismissedSelectionMarker = BuildSelectionIdentityFingerprint(_app);
                    _form.Hide();
                }
            };
        }

        /// <summary>
        /// Builds the bounding box of all selected shapes in slide points, converts its edges and
        /// vertical midpoint to screen pixels through the window's PointsToScreenPixelsX/Y, and
        /// asks the form for a location beside it.
        /// </summary>
        private void PositionNearSelection(FloatingToolPanelUserSettings settings)
        {
            if (_form is null || _form.IsDisposed || _app == null)
                return;

            try
            {
                PowerPoint.DocumentWindow? win;
                try
                {
                    win = _app.ActiveWindow;
                }
                catch (COMException)
                {
                    return;
                }

                if (win is null)
                    return;

                PowerPoint.Selection? sel;
                try
                {
                    sel = win.Selection;
                }
                catch (COMException)
                {
                    return;
                }

                if (sel is null)
                    return;

                if (sel.Type != PowerPoint.PpSelectionType.ppSelectionShapes || sel.ShapeRange.Count < 1)
                    return;

                // The box starts from the first shape; the loop below widens it with the rest.
                var minL = sel.ShapeRange[1].Left;
                var minT = sel.ShapeRange[1].Top;
                var maxR = minL + sel.ShapeRange[1].Width;
                var maxB = minT + sel.ShapeRange[1].Height;
                for (var i = 2; i <= sel.ShapeRange.Count; i++)
                {
                    var sh = sel.ShapeRange[i];
                    var left = sh.Left;
                    var top = sh.Top;
                    var right = left + sh.Width;
                    var bottom = top + sh.Height;
                    // Example: shapes at (10,10) sized 100×50 and at (200,40) sized 80×30 give a
                    // box from 10 to 280 across and 10 to 70 down, with a midpoint of 40.
                    if (left < minL) minL = left;
                    if (top < minT) minT = top;
                    if (right > maxR) maxR = right;
                    if (bottom > maxB) maxB = bottom;
                }

                var winUi = ShapePictureHelper.TryGetUiDocumentWindow(_app);
                if (winUi is null)
                {
                    ClampFormIntoWorkingArea();
                    return;
                }

                // PointsToScreenPixelsX/Y are called late-bound on the window object returned by
                // the helper.
                dynamic winDynamic = winUi;
                var midUnitsY = (minT + maxB) * 0.5f;
                int rightPx;
                int leftPx;
                int yMidPx;
                try
                {
                    rightPx = (int)winDynamic.PointsToScreenPixelsX((float)maxR);
                    leftPx = (int)winDynamic.PointsToScreenPixelsX((float)minL);
                    yMidPx = (int)winDynamic.PointsToScreenPixelsY(midUnitsY);
                }
                catch
                {
                    ClampFormIntoWorkingArea();
                    return;
                }

                // The monitor is chosen by the box's right edge at mid height, so the panel lands
                // on the screen that holds that side of the selection.
                var screen = Screen.FromPoint(new System.Drawing.Point(rightPx, yMidPx)).WorkingArea;
                if (screen.Width <= 0 || screen.Height <= 0)
                    screen = Screen.PrimaryScreen?.WorkingArea ?? SystemInformation.WorkingArea;

                var pt = _form.ComputeIdealFormLocationBesideSelection(rightPx, leftPx, yMidPx, screen);
                if (_form.Location != pt)
                    _form.Location = pt;

                // Callers pass the instance returned by the settings store's Load, so a later Save
                // persists these coordinates.
                settings.LastWindowLeft = pt.X;
                settings.LastWindowTop = pt.Y;
                _lastRememberedLeft = pt.X;
                _lastRememberedTop = pt.Y;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Timers are stopped and disposed before the form, so no tick runs against a disposed
        /// form; the application reference is dropped last.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _visibleWatchdog.Stop();
                _visibleWatchdog.Dispose();
            }
            catch
            {
            }

            try
            {
                _debounce.Stop();
                _debounce.Dispose();
            }
            catch
            {
            }

            if (_form is not null && !_form.IsDisposed)
            {
                _form.Dispose();
                _form = null;
            }

            _app = null;
        }
    }
}
