/*
 * Keeps a WinForms side panel pinned inside the right edge of the PowerPoint document area and
 * carries out the commands clicked on it. A 900 ms timer drives TickReposition. TickReposition
 * finds a placement rectangle from the object model, then from window handles, then from the
 * primary screen. It caches that rectangle until it is 2.8 s old or the main window's outer bounds
 * change, clamps the panel to the monitor's working area, and moves it only when it is off by a
 * few pixels. Selection changes restart a 450 ms debounce timer, whose tick posts a sync to the
 * form's thread; a sequence number lets only the newest posted sync run. The form is created
 * lazily, and the settings store is reloaded on each call that needs a switch.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.UI;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Services {
    internal sealed class DockedQuickPanelController : IDisposable {
        /// <summary>
        /// Receives the plugin id of plugin-kind commands; the constructor rejects null.
        /// </summary>
        private readonly Action<string> _pluginDispatch;
        private readonly Func<Application> _getApp;
        /// <summary>
        /// Called after the settings dialog commits or the user closes the panel, so the ribbon
        /// toggle can refresh; a null argument becomes a no-op.
        /// </summary>
        private readonly Action _invalidateDockPanelRibbon;
        /// <summary>
        /// Created lazily by EnsureForm and created again whenever it has been disposed; set to
        /// null by Dispose.
        /// </summary>
        private DockedQuickPanelForm _form;
        /// <summary>Sequence number so only the latest queued selection sync runs.</summary>
        private int _selectionSyncPumpSeq;
        /// <summary>Polls PowerPoint window geometry to keep the panel in place.</summary>
        private readonly Timer _positionTimer = new Timer { Interval = 900 };
        /// <summary>
        /// Restarted by every NotifySelectionChanged, so a burst of selection events produces one
        /// sync 450 ms after the last event; its tick stops it, so it fires once per restart.
        /// </summary>
        private readonly Timer _selectionSyncDebounce = new Timer { Interval = 450 };

        /// <summary>
        /// GetWindowRect returns outer bounds in screen coordinates, including the frame;
        /// GetClientRect returns a client-relative size whose origin is always 0,0.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetWindowRect(IntPtr hWnd, out RECTw lpRect);
        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        /// <summary>Cached placement between geometry refreshes.</summary>
        private DateTime _placementCacheUtc = DateTime.MinValue;
        /// <summary>
        /// Valid only while _placementCacheValid is true; stamped with _placementCacheUtc.
        /// </summary>
        private Rectangle _placementRectCache;
        private bool _placementCacheValid;
        /// <summary>
        /// Outer bounds of the main window seen on the last tick; a change in them expires the
        /// cached placement.
        /// </summary>
        private Rectangle _placementOuterWinLast;
        /// <summary>
        /// False until a baseline for _placementOuterWinLast has been recorded; clearing it makes
        /// the next check only record a new baseline.
        /// </summary>
        private bool _placementOuterWinPrimed;

        internal DockedQuickPanelController(Action<string> pluginDispatch, Func<Application> getApp, Action invalidateDockPanelRibbon) {
            _pluginDispatch = pluginDispatch ?? throw new ArgumentNullException(nameof(pluginDispatch));
            _getApp = getApp ?? throw new ArgumentNullException(nameof(getApp));
            _invalidateDockPanelRibbon = invalidateDockPanelRibbon ?? (() => { });
            // Exceptions are discarded, so a failed reposition leaves the timer running and the
            // next tick tries again.
            _positionTimer.Tick += delegate {
                try {
                    TickReposition();
                } catch {
                }
            };
            _selectionSyncDebounce.Tick += delegate {
                try {
                    _selectionSyncDebounce.Stop();
                    QueueSyncFromSelectionOnWinFormsPump();
                } catch {
                }
            };
        }

        /// <summary>
        /// Queues the selection sync on the panel UI thread via BeginInvoke; only the latest queued request runs.
        /// </summary>
        private void QueueSyncFromSelectionOnWinFormsPump() {
            var f = _form;
            if (f == null || f.IsDisposed) {
                return;
            }
            try {
                // BeginInvoke needs a window handle and throws without one, so the call returns
                // before the counter is touched.
                if (!f.IsHandleCreated) {
                    return;
                }

                // Each request bumps the counter and captures its own value. When a delegate runs,
                // any newer request has moved the counter past it, so it returns. Example:
                // requests 5 and 6 are queued; delegate 5 reads 6 and exits, and only delegate 6
                // syncs.
                var seq = System.Threading.Interlocked.Increment(ref _selectionSyncPumpSeq);
                f.BeginInvoke(new Action(delegate {
                    try {
                        if (seq != System.Threading.Volatile.Read(ref _selectionSyncPumpSeq)) {
                            return;
                        }

                        // The form can be disposed or replaced between queuing and running, so the
                        // field is checked again here.
                        if (_form == null || _form.IsDisposed) {
                            return;
                        }

                        // The application is fetched when the delegate runs, not when it is
                        // queued.
                        _form.SyncFromSelection(_getApp());
                    } catch {
                    }
                }));
            } catch {
            }
        }

        /// <summary>Called when the PowerPoint selection changes.</summary>
        internal void NotifySelectionChanged() {
            try {
                // The store is read on every event, so switching live sync off takes effect
                // without recreating the controller.
                if (!DockedQuickPanelSettingsStore.Load().LiveSyncSelectionToDockedPanel) {
                    return;
                }
                /* Restart the debounce timer. */
                _selectionSyncDebounce.Stop();
                _selectionSyncDebounce.Start();
            } catch {
            }
        }

        /// <summary>
        /// When the panel is disabled, this stops both timers and hides the panel. Otherwise it
        /// pushes a fresh settings snapshot, starts the position timer if it is stopped, and drops
        /// the placement cache. It then shows the form and repositions it at once instead of
        /// waiting up to 900 ms for the next tick.
        /// </summary>
        internal void ShowOrSyncFromStore() {
            var s = DockedQuickPanelSettingsStore.Load();
            if (!s.EnableDockedQuickPanel) {
                StopTickerAndHide();
                return;
            }

            EnsureForm();
            _form.ApplySettingsSnapshot(s);
            try {
                if (!_positionTimer.Enabled) {
                    _positionTimer.Start();
                }
                InvalidatePlacementCache();
                _form.Visible = true;
                _form.Show();
                TickReposition();
            } catch {
            }
        }

        /// <summary>
        /// Leaves the timers running; if the panel is still enabled and PowerPoint is not
        /// minimized, the next TickReposition shows it again.
        /// </summary>
        internal void HideFormOnly() {
            try {
                if (_form == null || _form.IsDisposed) {
                    return;
                }
                _form.Hide();
            } catch {
            }
        }

        /// <summary>Stops the position and selection timers and hides the panel.</summary>
        internal void StopTickerAndHide() {
            // Each timer is stopped in its own try, so a failure on one still lets the other stop
            // and the form hide.
            try {
                _positionTimer.Stop();
            } catch {
            }

            try {
                _selectionSyncDebounce.Stop();
            } catch {
            }

            HideFormOnly();
        }

        public void Dispose() {
            try {
                _positionTimer.Stop();
                _positionTimer.Dispose();
            } catch {
            }

            try {
                _selectionSyncDebounce.Stop();
                _selectionSyncDebounce.Dispose();
            } catch {
            }

            try {
                // The form may never have been created; _form is cleared in finally even if
                // Dispose throws.
                _form?.Dispose();
            } catch {
            } finally {
                _form = null;
            }
        }

        /// <summary>
        /// The form receives five callbacks: command click, width persistence, settings dialog,
        /// title-bar close and the application getter. The settings dialog is modal and owned by
        /// the panel. Cancel leaves the store as it was. OK commits the dialog, then
        /// ShowOrSyncFromStore reapplies the settings and hides everything if the panel was
        /// switched off, and finally the ribbon is refreshed.
        /// </summary>
        private void EnsureForm() {
            if (_form != null && !_form.IsDisposed) {
                return;
            }

            _form = new DockedQuickPanelForm(
                delegate (DockedQuickPanelCommandRef cmd) {
                    HandleCommandClicked(cmd);
                },
                PersistWidthPx,
                delegate {
                    try {
                        using (var dlg = new DockedQuickPanelSettingsForm()) {
                            if (dlg.ShowDialog(_form) != DialogResult.OK) {
                                return;
                            }
                            dlg.CommitToStore();
                        }

                        ShowOrSyncFromStore();
                        _invalidateDockPanelRibbon();
                    } catch {
                    }
                },
                new Action(UserDismissChrome),
                _getApp);
        }

        /// <summary>User closed the title-bar ✕ — turn off the same switch as the ribbon / settings toggle.</summary>
        private void UserDismissChrome() {
            try {
                // The disabled flag is saved before hiding, so ShowOrSyncFromStore and
                // TickReposition, which both read the store, keep the panel hidden afterward.
                var s = DockedQuickPanelSettingsStore.Load();
                s.EnableDockedQuickPanel = false;
                DockedQuickPanelSettingsStore.Save(s);
                StopTickerAndHide();
                _invalidateDockPanelRibbon();
            } catch {
            }
        }

        /// <summary>
        /// Plugin-kind commands go to the dispatcher when they have a non-empty id. Every other
        /// kind is run as a built-in control through TryExecuteMso using MsoControlId. On failure,
        /// an information box owned by the panel shows the returned error, with the text passed in
        /// two language variants to UiText.
        /// </summary>
        private void HandleCommandClicked(DockedQuickPanelCommandRef cmd) {
            if (cmd == null) {
                return;
            }

            // Fetched before the branch, though only the built-in path uses it.
            var app = _getApp();
            if (cmd.Kind == DockedQuickPanelCommandKind.FireLorvaraPlugin) {
                if (!string.IsNullOrEmpty(cmd.PluginId)) {
                    _pluginDispatch(cmd.PluginId);
                }
                return;
            }

            string err;
            if (!OfficeCommandBarsHelper.TryExecuteMso(app, cmd.MsoControlId, out err)) {
                MessageBox.Show(_form,
                    UiLanguageStore.UiText("无法执行此项内置命令（可能与本机 Office 版本或当前选区不兼容）：\n" + err,
                        "Built-in command is unavailable or not applicable:\n" + err),
                    UiLanguageStore.UiText("FireLorvara · 内置命令", "FireLorvara · Built-in"),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Clamps the width to 180–480 before saving: 520 is stored as 480 and 100 as 180. The
        /// settings are loaded, changed and saved, so other fields keep their stored values.
        /// </summary>
        private void PersistWidthPx(int w) {
            var s = DockedQuickPanelSettingsStore.Load();
            s.PanelWidthPx = Math.Max(180, Math.Min(480, w));
            DockedQuickPanelSettingsStore.Save(s);
        }

        private void InvalidatePlacementCache() {
            _placementCacheValid = false;
            _placementOuterWinPrimed = false;
        }

        /// <summary>
        /// Two rules expire the cache: an age above 2.8 s, or a change in the main window's outer
        /// position or size since the last tick. Example: if the window moves from left 0 to left
        /// 100, the cache is dropped and a new rectangle is resolved on the same tick.
        /// </summary>
        private void UpdatePlacementCacheInvalidation(IntPtr mainHwnd) {
            if (_placementCacheValid && (DateTime.UtcNow - _placementCacheUtc).TotalSeconds > 2.8) {
                _placementCacheValid = false;
            }

            // Without a handle or readable bounds, only the age rule applies.
            if (mainHwnd == IntPtr.Zero || !TryGetWindowScreenBounds(mainHwnd, out var wb)) {
                return;
            }

            if (!_placementOuterWinPrimed) {
                _placementOuterWinLast = wb;
                _placementOuterWinPrimed = true;
                return;
            }

            if (wb.Left != _placementOuterWinLast.Left || wb.Top != _placementOuterWinLast.Top ||
                wb.Width != _placementOuterWinLast.Width || wb.Height != _placementOuterWinLast.Height) {
                _placementOuterWinLast = wb;
                _placementCacheValid = false;
            }
        }

        /// <summary>
        /// A hit returns the stored rectangle but reports success only if it is at least 80×80. A
        /// miss resolves a fresh rectangle and stores it with a timestamp; a failed resolve leaves
        /// the cache invalid, so the next tick retries.
        /// </summary>
        private bool TryGetPlacementRectangleCached(Application app, IntPtr mainHwnd, out Rectangle place) {
            place = Rectangle.Empty;
            if (_placementCacheValid) {
                place = _placementRectCache;
                return place.Width >= 80 && place.Height >= 80;
            }

            if (!TryResolvePlacementRectangle(app, mainHwnd, out place)) {
                return false;
            }

            _placementRectCache = place;
            _placementCacheValid = true;
            _placementCacheUtc = DateTime.UtcNow;
            return true;
        }

        /// <summary>Keeps the rail pinned to the PowerPoint document area on every tick.</summary>
        private void TickReposition() {
            // The switch is read each tick; when it is off, the method returns without touching
            // the form.
            if (!DockedQuickPanelSettingsStore.Load().EnableDockedQuickPanel) {
                return;
            }

            EnsureForm();
            var app = _getApp();
            if (app == null) {
                return;
            }

            // The result is ignored; when no handle is found, mainHwnd stays zero, and the later
            // steps handle zero.
            TryGetPowerPointMainWindowHandle(app, out var mainHwnd);

            if (mainHwnd != IntPtr.Zero && IsIconic(mainHwnd)) {
                HideFormOnly();
                return;
            }

            try {
                // Brings the panel back after HideFormOnly, for example after a restore from
                // minimized, and reapplies the stored settings first.
                if (!_form.Visible) {
                    _form.ApplySettingsSnapshot(DockedQuickPanelSettingsStore.Load());
                    _form.Visible = true;
                    _form.Show();
                }

                var w = Math.Max(_form.MinimumSize.Width, _form.Width);

                UpdatePlacementCacheInvalidation(mainHwnd);

                if (!TryGetPlacementRectangleCached(app, mainHwnd, out var place)) {
                    return;
                }

                // Insets the panel 6 px from the right and top of the rectangle and 12 px from its
                // height, with a minimum height of 240. Example: right 1920, width 232, height
                // 1000 gives left 1682 and height 988.
                var left = place.Right - w - 6;
                var top = place.Top + 6;
                var height = Math.Max(240, place.Height - 12);

                Rectangle wa;
                try {
                    wa = mainHwnd != IntPtr.Zero
                        ? Screen.FromHandle(mainHwnd).WorkingArea
                        : Screen.FromRectangle(place).WorkingArea;
                } catch {
                    wa = Screen.FromRectangle(place).WorkingArea;
                }
                // Keeps the panel inside the monitor's working area. Math.Max is applied last, so
                // if the panel is wider or taller than the area, the left or top edge of the area
                // wins.
                left = Math.Max(wa.Left, Math.Min(left, wa.Right - w));
                top = Math.Max(wa.Top, Math.Min(top, wa.Bottom - height));

                var setLeft = left;
                var setTop = top;
                // Tolerances of 2 px for position and width and 4 px for height stop SetBounds
                // from being reissued on every tick when the panel is already in place.
                if (Math.Abs(_form.Left - setLeft) > 2 || Math.Abs(_form.Top - setTop) > 2 ||
                    Math.Abs(_form.Height - height) > 4 || Math.Abs(_form.Width - w) > 2) {
                    ApplyDockedFormBounds(setLeft, setTop, w, height);
                }
            } catch {
            }
        }

        /// <summary>Sets the panel bounds on its own UI thread.</summary>
        private void ApplyDockedFormBounds(int setLeft, int setTop, int width, int height) {
            if (_form == null || _form.IsDisposed) {
                return;
            }

            // The delegate checks IsDisposed again because, when posted with BeginInvoke, it runs
            // later.
            Action apply = delegate {
                if (_form.IsDisposed) {
                    return;
                }
                _form.SetBounds(setLeft, setTop, width, height, BoundsSpecified.All);
            };

            try {
                // Posts the update when called from another thread; otherwise it applies the
                // bounds immediately.
                if (_form.InvokeRequired) {
                    _form.BeginInvoke(apply);
                } else {
                    apply();
                }
            } catch {
            }
        }

        /// <summary>
        /// Tries sources in order. First, object-model bounds of at least 100×100. Next, the main
        /// handle's rectangle if it is at least 200 wide. Then the active window's own handle, when
        /// it differs, also at 200 wide. Then the main handle again, accepting any width above 80.
        /// Last, the primary screen's working area.
        /// </summary>
        private static bool TryResolvePlacementRectangle(Application app, IntPtr mainHwnd, out Rectangle place) {
            place = Rectangle.Empty;

            /* 1) Prefer the PowerPoint DocumentWindow geometry from the object model. */
            if (TryGetActiveWindowScreenBoundsFromObjectModel(app, out var omBounds) && omBounds.Width >= 100 && omBounds.Height >= 100) {
                place = omBounds;
                return true;
            }

            /* 2) Fall back to window handles when the object model geometry is not usable. */
            if (mainHwnd != IntPtr.Zero) {
                if (TryResolvePlacementRectangleForSingleHwnd(mainHwnd, out place) && place.Width >= 200) {
                    return true;
                }

                if (TryGetActiveWindowHwnd(app, out var activeHwnd) && activeHwnd != IntPtr.Zero && activeHwnd != mainHwnd &&
                    TryResolvePlacementRectangleForSingleHwnd(activeHwnd, out var tmp) && tmp.Width >= 200) {
                    place = tmp;
                    return true;
                }

                if (TryResolvePlacementRectangleForSingleHwnd(mainHwnd, out place) && place.Width > 80) {
                    return true;
                }
            }

            try {
                place = Screen.PrimaryScreen.WorkingArea;
                return place.Width > 80 && place.Height > 80;
            } catch {
                return false;
            }
        }

        /// <summary>Converts the active document window's point geometry to screen pixels.</summary>
        private static bool TryGetActiveWindowScreenBoundsFromObjectModel(Application app, out Rectangle bounds) {
            bounds = Rectangle.Empty;
            // ActiveWindow is null when no document window is open.
            if (app?.ActiveWindow == null) {
                return false;
            }

            try {
                var aw = app.ActiveWindow;
                // Office reports these values in points; both corners are converted to screen
                // pixels late-bound, and FromLTRB with Min/Max orders the edges whatever the
                // converted values are.
                var left = Convert.ToDouble(aw.Left);
                var top = Convert.ToDouble(aw.Top);
                var width = Convert.ToDouble(aw.Width);
                var height = Convert.ToDouble(aw.Height);

                /* Late-bound calls to the point-to-pixel conversion methods. */
                var p1 = (int)((dynamic)aw).PointsToScreenPixelsX(left);
                var p2 = (int)((dynamic)aw).PointsToScreenPixelsY(top);
                var p3 = (int)((dynamic)aw).PointsToScreenPixelsX(left + width);
                var p4 = (int)((dynamic)aw).PointsToScreenPixelsY(top + height);

                bounds = Rectangle.FromLTRB(Math.Min(p1, p3), Math.Min(p2, p4), Math.Max(p1, p3), Math.Max(p2, p4));
                return bounds.Width >= 80 && bounds.Height >= 80;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Returns the outer window rectangle if it is at least 200×160, else the client rectangle
        /// at the same size, else the working area of the monitor holding the window when that area
        /// is above 80×80.
        /// </summary>
        private static bool TryResolvePlacementRectangleForSingleHwnd(IntPtr hwnd, out Rectangle place) {
            place = Rectangle.Empty;
            try {
                /* GetWindowRect covers non-client margins; client-only rect often loses a right strip and places
                   our rail relative to that strip (causing drift/overlap). */
                if (TryGetWindowScreenBounds(hwnd, out var winRect) && winRect.Width >= 200 && winRect.Height >= 160) {
                    place = winRect;
                    return true;
                }

                if (TryGetClientScreenBounds(hwnd, out var cli) && cli.Width >= 200 && cli.Height >= 160) {
                    place = cli;
                    return true;
                }
                place = Screen.FromHandle(hwnd).WorkingArea;
                return place.Width > 80 && place.Height > 80;
            } catch {
                return false;
            }
        }

        /// <summary>Reads the active document window's HWND late-bound when Office exposes it.</summary>
        private static bool TryGetActiveWindowHwnd(Application app, out IntPtr hwnd) {
            hwnd = IntPtr.Zero;
            try {
                var w = app?.ActiveWindow;
                if (w == null) {
                    return false;
                }

                // Reads the property as HWND first and Hwnd second; a missing member throws and is
                // caught. Conversion with the invariant culture accepts int or long values, and
                // zero counts as no handle.
                object v = null;
                try {
                    v = ((dynamic)w).HWND;
                } catch {
                    try {
                        v = ((dynamic)w).Hwnd;
                    } catch {
                    }
                }

                if (v == null) {
                    return false;
                }
                var lp = Convert.ToInt64(v, CultureInfo.InvariantCulture);
                if (lp == 0) {
                    return false;
                }
                hwnd = new IntPtr(lp);
                return true;
            } catch {
                return false;
            }
        }

        private static bool TryGetPowerPointMainWindowHandle(Application app, out IntPtr hwnd) {
            return OfficeHostRuntime.TryGetMainWindowHandle(app, out hwnd);
        }

        /// <summary>
        /// GetClientRect gives only a size, so ClientToScreen maps the client origin 0,0 to screen
        /// coordinates to place it.
        /// </summary>
        private static bool TryGetClientScreenBounds(IntPtr hwnd, out Rectangle bounds) {
            bounds = Rectangle.Empty;
            if (!GetClientRect(hwnd, out var rc)) {
                return false;
            }

            var origin = new POINT { X = 0, Y = 0 };
            if (!ClientToScreen(hwnd, ref origin)) {
                return false;
            }

            bounds = new Rectangle(origin.X, origin.Y, rc.Width, rc.Height);
            return bounds.Width > 40 && bounds.Height > 80;
        }

        private static bool TryGetWindowScreenBounds(IntPtr hwnd, out Rectangle bounds) {
            bounds = Rectangle.Empty;
            if (!GetWindowRect(hwnd, out var rc)) {
                return false;
            }

            bounds = Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
            // Sizes of 40 wide or less, or 80 high or less, count as failure even when the API
            // call succeeds.
            return bounds.Width > 40 && bounds.Height > 80;
        }

        /// <summary>
        /// Four ints in Win32 RECT order, as the marshaled buffer requires; Width and Height are
        /// derived from the edges.
        /// </summary>
        private struct RECT {
            public int Left, Top, Right, Bottom;
            public int Width => Right - Left;
            public int Height => Bottom - Top;
        }

        private struct POINT {
            public int X, Y;
        }

        /// <summary>
        /// Same field layout as RECT without the derived sizes; filled by GetWindowRect.
        /// </summary>
        private struct RECTw {
            public int Left, Top, Right, Bottom;
        }
    }
}
