/*
 * Shows a borderless, never-activated floating toolbar whose icon buttons pass command ids to a
 * supplied invoker, and rebuilds its rows whenever the selection snapshot, presentation mode or
 * user settings change. ApplyContext compares a cache key built from those inputs. Only when the
 * key changes does it tear down the old rows and flyouts, emit the banner, pinned commands,
 * spacing caption and category groups into a vertical flow panel, then call FitClientToContent to
 * size the scroll host and window against the screen's work area. Multi-command groups become an
 * anchor button whose hover shows a flyout parented to the form, and one shared timer hides
 * flyouts after the cursor leaves. Hit tests outside the toolbar and visible flyouts return
 * transparent, so the color-keyed rest of the window takes no mouse input.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using EVNERIA.Services;
namespace EVNERIA.UI
{
    /// <summary>
    /// 浮动工具条：按当前选区显示上下文图标；外壳与各层使用同一透明色键并开启 DoubleBuffered。
    /// 多项图标组以锚点按钮加悬停弹层展开，移出后经 <see cref="_flyoutHideDelay"/> 延迟收起；NC 命中测试只在工具条与可见弹层范围内生效。
    /// 布局尺寸按设计像素经 DeviceDpi 换算。
    /// </summary>
    internal sealed class FloatingToolPanelForm : Form
    {
        /// <summary>
        /// Receives the command id of every icon click and of the add-commands and settings menu
        /// items. The constructor and SetCommandInvoker both throw on null, so it is non-null once
        /// either has run.
        /// </summary>
        private Action<string> _invoke;
        /// <summary>
        /// Called only after an unpin succeeds, right after the layout cache key is cleared, so the
        /// host's next ApplyContext rebuilds the rows even for an unchanged snapshot.
        /// </summary>
        private Action _requestForceRefresh;
        /// <summary>
        /// Invoked after every icon click, including when the command itself threw, because the
        /// click handler wraps the two calls in separate try blocks.
        /// </summary>
        private Action _requestRestoreHostFocus;

        /// <summary>收藏命令变更后用于请求宿主强制刷新布局。</summary>
        internal void SetLayoutRefreshRequest(Action requestForceRefresh) => _requestForceRefresh = requestForceRefresh;

        internal void SetRestoreHostFocusRequest(Action restoreHostFocus) => _requestRestoreHostFocus = restoreHostFocus;
        /// <summary>
        /// Auto-scrolling viewport that holds _flow. Its screen rectangle is the main hit-testable
        /// area, and FitClientToContent recomputes its size and location on every rebuild.
        /// </summary>
        private readonly NoScrollbarDockPanel _scrollHost;
        private const int WmMousewheel = 0x020A;
        private const int WmNcHittest = 0x0084;
        private const int WmMouseActivate = 0x0021;
        /// <summary>
        /// Returned for WM_MOUSEACTIVATE so that clicking a button runs its command without
        /// activating this form, matching ShowWithoutActivation.
        /// </summary>
        private const int MaNoActivate = 3;
        /// <summary>
        /// Answering a hit test with HTTRANSPARENT makes the system treat the point as not
        /// belonging to this window, which keeps the color-keyed margins from catching clicks.
        /// </summary>
        private const int HtTransparent = -1;
        private const int HtClient = 1;

        /// <summary>
        /// Used only to forward wheel messages from the form to the scroll host's handle.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// The content width always reserves this many icon columns, even though each row holds a
        /// single anchor button. At 96 DPI that is 6 × (48 + 12) = 360 px before padding, which
        /// keeps the bar from collapsing to one narrow column.
        /// </summary>
        private const int ToolbarIconColumnCount = 6;
        /// <summary>
        /// Button size in raw pixels. Unlike margins and gaps it is not passed through ScaleUiPx,
        /// so icons keep the same pixel size at every DPI.
        /// </summary>
        private const int IconButtonSize = 48;

        private readonly FlowLayoutPanel _flow;
        private readonly ToolTip _tip;
        /// <summary>
        /// Key of the layout currently built. Null forces the next ApplyContext to rebuild even
        /// when the key it computes matches the old one.
        /// </summary>
        private string _contextLayoutCacheKey;
        /// <summary>
        /// Kept so the spacing text can change in place without a rebuild. It is null when the
        /// current layout has no caption or while a rebuild is in progress.
        /// </summary>
        private Label _twoShapeSpacingLabel;
        /// <summary>
        /// Lets UpdateContextBanner change the banner text without a rebuild. It stays null for the
        /// empty-selection layout, which has no banner.
        /// </summary>
        private Label _contextBannerLabel;
        /// <summary>
        /// Every panel, label and button background is set to this color. Because it equals the
        /// form's TransparencyKey, those pixels are see-through and only text and icon pixels
        /// remain visible.
        /// </summary>
        private readonly Color _shellTransparencyKey = Color.FromArgb(255, 0, 255);

        /// <summary>
        /// Grace period after the cursor leaves an anchor or flyout. It lets the cursor cross the 3
        /// px gap between them before FlyoutHideDelayOnTick decides what to hide.
        /// </summary>
        private readonly Timer _flyoutHideDelay = new Timer { Interval = 110 };
        /// <summary>
        /// One entry per multi-command group in the current layout. The flyouts are children of the
        /// form rather than of _flow, so they must be removed through this list on every rebuild
        /// and on dispose.
        /// </summary>
        private readonly List<(Button anchor, Panel flyout)> _activeFlyouts = new List<(Button anchor, Panel flyout)>();

        protected override CreateParams CreateParams
        {
            get
            {
                // WS_EX_TOOLWINDOW keeps the borderless window out of the taskbar and the Alt+Tab
                // list, alongside ShowInTaskbar = false.
                const int wsExToolWindow = 0x00000080;
                CreateParams cp = base.CreateParams;
                cp.ExStyle = cp.ExStyle | wsExToolWindow;
                return cp;
            }
        }

        /// <summary>显示时不激活窗体，配合 <see cref="WmMouseActivate"/> 返回 MA_NOACTIVATE。</summary>
        protected override bool ShowWithoutActivation => true;

        internal FloatingToolPanelForm(Action<string> invoke)
        {
            // Fails fast on null, so click handlers can invoke the command without first checking
            // that an invoker exists.
            _invoke = invoke ?? throw new ArgumentNullException(nameof(invoke));

            Text = string.Empty;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ShowIcon = false;
            DoubleBuffered = true;
            // Placeholder minimum and client size until the first ApplyContext. That call replaces
            // MinimumSize, and FitClientToContent replaces ClientSize.
            MinimumSize = new Size(120, 80);
            Font = UiTheme.DefaultUiFont;
            ClientSize = new Size(320, 280);
            StartPosition = FormStartPosition.Manual;
            // BackColor equal to TransparencyKey makes the whole form surface transparent, so only
            // child-control pixels of other colors are drawn.
            BackColor = _shellTransparencyKey;
            TransparencyKey = _shellTransparencyKey;

            // InitialDelay also sets the per-button hover timer in BindIconButtonTooltip to 380
            // ms, and AutoPopDelay is the duration passed to each explicit Show.
            _tip = new ToolTip
            {
                ShowAlways = true,
                AutoPopDelay = 12000,
                InitialDelay = 380,
                ReshowDelay = 120,
                UseAnimation = false,
                UseFading = false
            };

            _flyoutHideDelay.Tick += FlyoutHideDelayOnTick;

            // Location and size here are only starting values. FitClientToContent moves the host
            // to a DPI-scaled 8 px margin and sizes it to the content.
            _scrollHost = new NoScrollbarDockPanel
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                AutoScroll = true,
                BackColor = _shellTransparencyKey,
                Location = new Point(12, 12),
                Padding = Padding.Empty,
                Size = new Size(348, 420)
            };
            // Flyouts are positioned in form coordinates beside their anchors, which live inside
            // the scrolling host. When the host scrolls or resizes, anchors move but flyouts do
            // not, so visible flyouts must be re-placed.
            _scrollHost.Scroll += (_, __) => RepositionVisibleFlyouts();
            _scrollHost.SizeChanged += (_, __) => RepositionVisibleFlyouts();
            // Vertical stack with one child row per item and no wrapping. Its width is set
            // explicitly by FitClientToContent, and AutoSize then lets the height follow its rows.
            _flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Width = 330,
                Margin = Padding.Empty,
                Padding = new Padding(3, 4, 3, 6),
                BackColor = _shellTransparencyKey
            };

            _scrollHost.Controls.Add(_flow);
            Controls.Add(_scrollHost);
        }

        /// <summary>
        /// Wheel input reaching the form while the cursor is over the toolbar is re-sent to the
        /// scroll host. Otherwise the host would not scroll, because the form is never activated
        /// and does not hand the message down.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            Point clientMouse = PointToClient(Control.MousePosition);
            if (_scrollHost.Bounds.Contains(clientMouse))
            {
                Point scr = _scrollHost.PointToClient(Control.MousePosition);
                // WM_MOUSEWHEEL carries the signed delta in the high word of wParam with the
                // modifier-key bits left zero. For example, a delta of 120 becomes 0x00780000, and
                // a delta of -120 becomes the sign-extended high word 0xFF88.
                nint wParam = unchecked((nint)(long)((e.Delta << 16)));
                // Packs the cursor position, converted to the scroll host's client coordinates,
                // with Y in the high word and X masked into the low word.
                nint lp = unchecked((nint)(long)((scr.Y << 16) | (scr.X & 0xffff)));
                SendMessage(_scrollHost.Handle, WmMousewheel, wParam, lp);
                return;
            }

            base.OnMouseWheel(e);
        }

        protected override void WndProc(ref Message m)
        {
            // Answering WM_MOUSEACTIVATE here, without calling base, is what keeps button clicks
            // from activating the form.
            if (m.Msg == WmMouseActivate)
            {
                m.Result = (IntPtr)MaNoActivate;
                return;
            }

            // Every non-client hit test is answered here and never reaches base. The window
            // therefore reports only client or transparent areas, with no caption or sizing edges.
            if (m.Msg == WmNcHittest)
            {
                Point screenMouse = DecodeNcHitScreenPoint(m.LParam);
                if (!ScreenPointInToolbarOrFlyoutsBoundingRegion(screenMouse))
                {
                    m.Result = (IntPtr)HtTransparent;
                    return;
                }

                m.Result = (IntPtr)HtClient;
                return;
            }

            base.WndProc(ref m);
        }

        /// <summary>外层 <see cref="NoScrollbarDockPanel"/> 与各可见弹层矩形的并集（用于命中测试）。</summary>
        private bool ScreenPointInToolbarOrFlyoutsBoundingRegion(Point screenPt)
        {
            // Checking Visible first skips a hidden host. The try/catch covers rectangle
            // conversions on controls whose handles may already be gone, in which case the point
            // simply does not match that area.
            if (_scrollHost.Visible)
            {
                try
                {
                    Rectangle hostScr = _scrollHost.RectangleToScreen(_scrollHost.ClientRectangle);
                    // The 2 px inflation on the toolbar, and 3 px on flyouts, lets hits land just
                    // outside the drawn edges. The flyout margin also covers part of the 3 px gap
                    // beside its anchor.
                    hostScr.Inflate(2, 2);
                    if (hostScr.Contains(screenPt))
                        return true;
                }
                catch
                {
                }
            }

            // Hidden flyouts are skipped, so a collapsed group adds no clickable area. Only
            // flyouts listed in _activeFlyouts for the current layout are considered.
            foreach (var pair in _activeFlyouts)
            {
                Panel fl = pair.flyout;
                if (!fl.Visible)
                    continue;
                try
                {
                    Rectangle flScr = fl.RectangleToScreen(fl.ClientRectangle);
                    flScr.Inflate(3, 3);
                    if (flScr.Contains(screenPt))
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        /// <summary>
        /// The hit-test lParam holds screen X in the low word and Y in the high word, each a signed
        /// 16-bit value. For example, low 32 bits 0x0064FFF6 decode to X = -10 and Y = 100, which
        /// happens on a monitor to the left of the primary one.
        /// </summary>
        private static Point DecodeNcHitScreenPoint(IntPtr lParam)
        {
            // 低 32 位打包了带符号的屏幕坐标 X / Y
            long v = lParam.ToInt64() & 0xffffffff;

            int x = (short)(ushort)(v & 0xffff);
            int y = (short)(ushort)((int)((v >> 16) & 0xffff));
            return new Point(x, y);
        }

        /// <summary>
        /// 主题应用后恢复无边框外壳、前景色、置顶与透明色键。
        /// </summary>
        internal void ApplyShellThemeAfterUiThemeApplied()
        {
            // Sets TopMost to true unconditionally. SyncTopmostWithHostPresence can later clear it
            // when its argument is false.
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            ShowIcon = false;
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            Text = string.Empty;
            ForeColor = UiTheme.TextPrimary;
            TopMost = true;
            BackColor = _shellTransparencyKey;
            TransparencyKey = _shellTransparencyKey;
        }

        /// <summary>
        /// 宿主进程在前台时置顶，否则取消置顶。
        /// </summary>
        internal void SyncTopmostWithHostPresence(bool powerPointHostingProcessForeground)
        {
            // Writes TopMost only when it differs from the boolean argument, so repeated calls
            // with the same state do not reassign the property.
            if (TopMost != powerPointHostingProcessForeground)
                TopMost = powerPointHostingProcessForeground;
        }

        /// <summary>滚动宿主在客户区中的矩形。</summary>
        internal Rectangle GetToolbarOpaqueClientRect()
            => new Rectangle(_scrollHost.Left, _scrollHost.Top, _scrollHost.Width, _scrollHost.Height);

        /// <summary>
        /// 根据选区边界计算条左上角屏幕坐标：优先放在选区右侧，其次左侧，并限制在工作区内。
        /// </summary>
        internal Point ComputeIdealFormLocationBesideSelection(
            int selectionRightEdgeScreenX,
            int selectionLeftEdgeScreenX,
            int selectionCenterYScreen,
            Rectangle workingArea)
        {
            // padY equals the inner margin FitClientToContent puts around the scroll host.
            // Subtracting it from the target puts the visible bar, not the transparent form edge,
            // at the computed point.
            int padY = ScaleUiPx(8);
            int gapX = ScaleUiPx(10);
            int barW = Math.Max(1, _scrollHost.Width);
            int barH = Math.Max(1, _scrollHost.Height);

            // Example at 96 DPI with a 300×200 bar, a work area of 0,0–1920×1040, and a selection
            // spanning 1200–1500 with center Y 500: the target is 1510, and the right side fits
            // because 1810 ≤ 1916. For a selection ending at 1800 the right side fails, and the
            // left position 1200 − 10 − 300 = 890 is used.
            double targetX = selectionRightEdgeScreenX + gapX;
            double targetY;

            bool rightSideFits = targetX + barW <= workingArea.Right - 4d;
            bool leftSideFits =
                selectionLeftEdgeScreenX - gapX - barW >= workingArea.Left + 4d
                && selectionLeftEdgeScreenX - gapX - barW + barW <= workingArea.Right - 4d;

            // Preference order is right of the selection, then left of it, then a position clamped
            // to lie 4 px inside the work area. The clamped position can overlap the selection.
            if (rightSideFits)
                targetX = selectionRightEdgeScreenX + gapX;
            else if (leftSideFits)
                targetX = selectionLeftEdgeScreenX - gapX - barW;
            else
                targetX = Math.Max(workingArea.Left + 4d, Math.Min((double)selectionRightEdgeScreenX + gapX, workingArea.Right - 4d - barW));

            // Centers the bar vertically on the selection, clamped 4 px inside the work area. In
            // the example, 500 − 100 = 400 lies within 4–836. When the bar is taller than the work
            // area, minTop exceeds maxTop and the bar pins to the top.
            double vertCenterTarget = selectionCenterYScreen - barH / 2d;
            double minTop = workingArea.Top + 4d;
            double maxTop = workingArea.Bottom - 4d - barH;
            if (minTop <= maxTop)
                targetY = Math.Max(minTop, Math.Min(vertCenterTarget, maxTop));
            else
                targetY = minTop;

            // Continuing the example gives (1502, 392). The second clamp uses the whole form's
            // Width and Height, margins included, so the form itself stays inside the work area
            // even if that moves the bar slightly off target.
            double xTopLeft = targetX - padY;
            double yTopLeft = targetY - padY;
            xTopLeft = Math.Max(workingArea.Left + 4d, Math.Min(xTopLeft, workingArea.Right - Width - 4d));
            yTopLeft = Math.Max(workingArea.Top + 4d, Math.Min(yTopLeft, workingArea.Bottom - Height - 4d));

            return new Point((int)Math.Round(xTopLeft), (int)Math.Round(yTopLeft));
        }

        /// <summary>
        /// Swaps the click target for later clicks. Buttons already built read _invoke at click
        /// time, so they pick up the new invoker as well.
        /// </summary>
        internal void SetCommandInvoker(Action<string> invoke) => _invoke = invoke ?? throw new ArgumentNullException(nameof(invoke));

        private static string BuildLayoutCacheKey(FloatingSelectionSnapshot snap, FloatingPanelPresentationMode mode, FloatingToolPanelUserSettings settings)
        {
            // Every empty or null selection shares the key "empty", so repeated empty snapshots
            // keep the hint layout without a rebuild.
            if (snap == null || snap.ShapeCount == 0)
                return "empty";
            // Without settings, the key covers only mode and category, so changes in shape count
            // do not force a rebuild.
            if (settings == null)
                return "no-settings|" + mode + "|" + snap.Category;

            // Each group order is joined in its given order, so reordering groups in settings
            // changes the key and triggers a rebuild.
            string sp = settings.SinglePictureGroupOrder != null ? string.Join(",", settings.SinglePictureGroupOrder) : string.Empty;
            string ss = settings.SingleShapeGroupOrder != null ? string.Join(",", settings.SingleShapeGroupOrder) : string.Empty;
            string bt = settings.BatchGroupOrder != null ? string.Join(",", settings.BatchGroupOrder) : string.Empty;
            string s3d = settings.SingleThreeDGroupOrder != null ? string.Join(",", settings.SingleThreeDGroupOrder) : string.Empty;
            // Pins contribute id and visibility pairs after skipping null or blank ids, so
            // pinning, unpinning or changing a pin's visibility all change the key.
            string pinned = settings.PinnedCommands != null
                ? string.Join(",", settings.PinnedCommands
                    .Where(p => p != null && !string.IsNullOrEmpty(p.CmdId))
                    .Select(p => p.CmdId + ":" + p.VisibleIn.GetValueOrDefault()))
                : string.Empty;

            // The key has the shape "dyn|mode|category|shapeCount|threeDCount|orders…|pins". The
            // two-shape spacing text is deliberately absent, so a spacing change alone takes the
            // cache-hit path and only updates the caption.
            return (settings.SmartDynamicSwitch ? "dyn" : "fixed") + "|" + mode + "|" + snap.Category + "|"
                + snap.ShapeCount + "|" + snap.ThreeDCount + "|" + sp + "|" + ss + "|" + s3d + "|" + bt + "|" + pinned;
        }

        /// <summary>
        /// Clearing the key guarantees the next ApplyContext rebuilds, because no computed key
        /// compares equal to null.
        /// </summary>
        internal void InvalidateContextCache() => _contextLayoutCacheKey = null;

        /// <summary>
        /// 只更新顶条文本，不重建布局。
        /// </summary>
        internal void UpdateContextBanner(FloatingSelectionSnapshot snap, FloatingPanelPresentationMode mode)
        {
            // A no-op when no banner exists, for example under the empty-selection layout, or
            // after a rebuild has disposed the old label.
            if (_contextBannerLabel == null || _contextBannerLabel.IsDisposed)
                return;

            string bannerNext = FormatContextBanner(snap, mode);
            // Comparing before assigning avoids resetting identical text, which would make the
            // auto-sized label re-layout and repaint.
            if (!string.Equals(_contextBannerLabel.Text, bannerNext, StringComparison.Ordinal))
                _contextBannerLabel.Text = bannerNext;
        }

        internal void ApplyContext(FloatingSelectionSnapshot snap, FloatingPanelPresentationMode mode, FloatingToolPanelUserSettings settings)
        {
            string cacheKey = BuildLayoutCacheKey(snap, mode, settings);
            // On a cache hit nothing is rebuilt. For a two-shape selection the spacing caption is
            // still refreshed, because its text is not part of the key.
            if (string.Equals(_contextLayoutCacheKey, cacheKey, StringComparison.Ordinal))
            {
                if (snap != null && snap.ShapeCount == 2)
                    UpdateTwoShapeSpacingCaption(snap.TwoShapeSpacingLine);
                return;
            }

            _contextLayoutCacheKey = cacheKey;

            // Each banner and caption label was given its own new Font. Those fonts are captured
            // before the labels are disposed, then disposed explicitly after the old rows are
            // gone.
            Font staleBannerFont = _contextBannerLabel?.Font;
            Font staleSpacingFont = _twoShapeSpacingLabel?.Font;

            // Flyouts are parented to the form, not to _flow, so clearing _flow would leave them
            // behind. They are disposed first, along with their pending hide timer.
            HideAndDisposeAllFlyouts();

            // Dropping these references before building makes the in-place update methods skip
            // until fresh labels are created. In layouts without a banner or caption they stay
            // null.
            _twoShapeSpacingLabel = null;
            _contextBannerLabel = null;

            // Layout is suspended on the form, the scroll host and the flow together so the many
            // row additions below cause no intermediate layouts. The finally block resumes them in
            // reverse order.
            SuspendLayout();
            _scrollHost.SuspendLayout();
            _flow.SuspendLayout();
            try
            {
                // The rows are copied to an array before Clear so they can be disposed after
                // detaching. Disposing a control while it is still in the live collection would
                // alter the collection being enumerated.
                Control[] staleRows = _flow.Controls.Cast<Control>().ToArray();
                _flow.Controls.Clear();
                foreach (Control staleRow in staleRows)
                    DisposeToolbarControlTree(staleRow);
                staleBannerFont?.Dispose();
                staleSpacingFont?.Dispose();

                // The empty-selection path adds only the hint row. Returning here still runs the
                // finally block's ResumeLayout calls but skips FitClientToContent and the refresh,
                // so the client size is not refitted to the hint.
                if (snap == null || snap.ShapeCount == 0)
                {
                    Text = string.Empty;
                    MinimumSize = new Size(200, 96);
                    AddHintLabel(
                        "无选区",
                        "请选中幻灯片上的形状或图片后可使用图示命令；浮动种类与顺序可在功能区「智能悬浮」→「设置」中调整。");
                    return;
                }

                MinimumSize = new Size(44, 72);

                Text = string.Empty;

                // Row order is banner, pinned commands, the optional two-shape spacing caption,
                // then the mode's groups. Pins therefore always sit above the category groups.
                AddContextBanner(snap, mode);

                EmitPinnedCommandsSection(settings, snap.Category);
                if (snap.ShapeCount == 2 && !string.IsNullOrEmpty(snap.TwoShapeSpacingLine))
                {
                    AddTwoShapeSpacingCaption(snap.TwoShapeSpacingLine);
                }

                // SingleFine specializes by category, MultiBatch always uses the batch layout, and
                // any other enum value gets a hint row.
                switch (mode)
                {
                    case FloatingPanelPresentationMode.SingleFine:
                        BuildSingle(snap.Category, settings, true);
                        break;
                    case FloatingPanelPresentationMode.MultiBatch:
                        BuildBatchToolbar(snap.Category, settings);
                        break;
                    case FloatingPanelPresentationMode.FixedGeneric:
                        // In fixed mode one shape gets the generic single layout and any larger
                        // count gets the batch layout.
                        if (snap.ShapeCount == 1)
                            BuildSingle(snap.Category, settings, false);
                        else
                            BuildBatchToolbar(snap.Category, settings);

                        break;
                    default:
                        AddHintLabel("无模式", "当前无可用模式。");
                        break;
                }
            }
            finally
            {
                try
                {
                    // Layout is resumed without performing it, because FitClientToContent below
                    // runs explicit layouts. If resuming throws, a second attempt resumes with
                    // layout so the controls are not left suspended.
                    _flow.ResumeLayout(performLayout: false);
                    _scrollHost.ResumeLayout(performLayout: false);
                    ResumeLayout(performLayout: false);
                }
                catch
                {
                    try
                    {
                        _flow.ResumeLayout(performLayout: true);
                        _scrollHost.ResumeLayout(performLayout: true);
                        ResumeLayout(performLayout: true);
                    }
                    catch
                    {
                    }
                }
            }

            // Runs after layout is resumed, so the measurements inside FitClientToContent see the
            // new rows.
            FitClientToContent();

            try
            {
                // Forces an immediate repaint of the rebuilt rows rather than waiting for queued
                // paint messages. Any failure is ignored.
                _flow.Refresh();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposes depth-first: children first, then the control. It removes each control's
        /// tooltip registration so the shared ToolTip no longer holds it, and detaches and disposes
        /// the per-button context menu created by BindIconButtonContextMenu.
        /// </summary>
        private void DisposeToolbarControlTree(Control c)
        {
            foreach (Control child in c.Controls.Cast<Control>().ToArray())
                DisposeToolbarControlTree(child);
            _tip.SetToolTip(c, null);
            ContextMenuStrip menu = c.ContextMenuStrip;
            c.ContextMenuStrip = null;
            menu?.Dispose();
            c.Dispose();
        }

        private void AddContextBanner(FloatingSelectionSnapshot snap, FloatingPanelPresentationMode mode)
        {
            int gapUnderBanner = ScaleUiPx(2);
            int maxBannerTextWidth = ScaleUiPx(324);
            // MaximumSize with height 0 lets the auto-sized banner wrap at 324 scaled px while
            // growing in height. Its font is a bold 95 % of the UI font with a 7.5 pt floor; for
            // example, a 9 pt UI font gives 8.55 pt.
            Label banner = new Label
            {
                Text = FormatContextBanner(snap, mode),
                AutoSize = true,
                MaximumSize = new Size(maxBannerTextWidth, 0),
                Margin = new Padding(ScaleUiPx(4), ScaleUiPx(2), ScaleUiPx(4), ScaleUiPx(2)),
                BackColor = _shellTransparencyKey,
                ForeColor = UiTheme.Accent,
                Font = new Font(
                    UiTheme.DefaultUiFont.FontFamily,
                    Math.Max(7.5f, UiTheme.DefaultUiFont.Size * 0.95f),
                    FontStyle.Bold)
            };
            _contextBannerLabel = banner;
            var row = CreateToolbarGroupRow();
            row.Margin = new Padding(0, 0, 0, gapUnderBanner);
            row.Controls.Add(banner);
            _flow.Controls.Add(row);
        }

        private static string FormatContextBanner(FloatingSelectionSnapshot snap, FloatingPanelPresentationMode mode)
        {
            if (snap == null || snap.ShapeCount <= 0)
                return T("无选区", "No selection");
            // The multi labels apply when the mode is MultiBatch or more than one shape is
            // selected. A single shape in MultiBatch mode, or several shapes in FixedGeneric mode,
            // therefore still gets a "Multi ·" banner.
            if (mode == FloatingPanelPresentationMode.MultiBatch || snap.ShapeCount > 1)
                switch (snap.Category)
                {
                    case FloatingSelectionCategory.MultiPicturesOnly:
                        return T("多选 · 图片", "Multi · pictures");
                    case FloatingSelectionCategory.MultiThreeD:
                        return T("多选 · 三维", "Multi · 3D");
                    case FloatingSelectionCategory.MultiShapesNoPicture:
                        return T("多选 · 形状", "Multi · shapes");
                    case FloatingSelectionCategory.MixedElements:
                        return T("多选 · 混合", "Multi · mixed");
                    default:
                        return T("多选 · 批处理", "Multi · batch");
                }
            // Any single-selection category without its own case, including a non-picture shape,
            // falls back to the shape label.
            switch (snap.Category)
            {
                case FloatingSelectionCategory.SinglePicture:
                    return T("单选 · 图片", "Single · picture");
                case FloatingSelectionCategory.SingleThreeD:
                    return T("单选 · 三维", "Single · 3D");
                case FloatingSelectionCategory.SingleTextOrMixed:
                    return T("单选 · 文本", "Single · text");
                default:
                    return T("单选 · 形状", "Single · shape");
            }
        }

        internal void UpdateTwoShapeSpacingCaption(string text)
        {
            if (_twoShapeSpacingLabel == null || _twoShapeSpacingLabel.IsDisposed)
                return;

            // Null text becomes an empty caption rather than leaving the previous spacing text
            // visible.
            string nextText = text ?? string.Empty;
            if (string.Equals(_twoShapeSpacingLabel.Text, nextText, StringComparison.Ordinal))
                return;

            _twoShapeSpacingLabel.Text = nextText;
        }

        private FlowLayoutPanel CreateToolbarGroupRow()
        {
            // Every row is a non-wrapping horizontal auto-size panel with a DPI-scaled 4 px bottom
            // gap. Callers override the margin for banner and caption rows.
            var row = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, ScaleUiPx(4)),
                Padding = Padding.Empty,
                BackColor = _shellTransparencyKey
            };
            return row;
        }

        private void AddTwoShapeSpacingCaption(string text)
        {
            // Same wrapping rule as the banner, at 92 % of the UI font size with a 7 pt floor,
            // keeping the UI font's own style.
            Label cap = new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(ScaleUiPx(324), 0),
                Margin = new Padding(ScaleUiPx(4), ScaleUiPx(2), ScaleUiPx(4), ScaleUiPx(4)),
                BackColor = _shellTransparencyKey,
                ForeColor = UiTheme.TextSecondary,
                Font = new Font(
                    UiTheme.DefaultUiFont.FontFamily,
                    Math.Max(7.0f, UiTheme.DefaultUiFont.Size * 0.92f),
                    UiTheme.DefaultUiFont.Style)
            };
            _twoShapeSpacingLabel = cap;
            var row = CreateToolbarGroupRow();
            row.Margin = new Padding(0, ScaleUiPx(2), 0, 0);
            row.Controls.Add(cap);
            _flow.Controls.Add(row);
        }

        private void AddHintLabel(string title, string fullMessage)
        {
            // The hint label has a fixed 188×64 size in unscaled pixels and shows only the short
            // title. The full guidance appears in its tooltip.
            Label lb = new Label
            {
                Text = title,
                AutoSize = false,
                Width = 188,
                Height = 64,
                Margin = new Padding(4, 6, 4, 2),
                BackColor = _shellTransparencyKey,
                ForeColor = UiTheme.TextPrimary,
                Font = UiTheme.DefaultUiFont
            };

            _tip.SetToolTip(lb, fullMessage);

            FlowLayoutPanel row = CreateToolbarGroupRow();
            row.Controls.Add(lb);
            _flow.Controls.Add(row);
        }

        /// <summary>
        /// 图标组：单项时直接成行；多项时以 leaderCmdId 对应项为锚点按钮，整组命令收进悬停弹层。
        /// </summary>
        private void AddIconGroup(
            string leaderCmdId,
            IReadOnlyList<(string Tip, string CmdId)> entries)
        {
            // Null or empty groups add nothing. A one-command group becomes a plain icon row with
            // no flyout and no entry in _activeFlyouts.
            if (entries == null || entries.Count == 0) return;

            if (entries.Count == 1)
            {
                AddIconRow(entries[0].Tip, entries[0].CmdId);
                return;
            }

            // If no entry matches leaderCmdId, the first entry becomes the anchor. For "sp_border"
            // the leader is the second entry, so the anchor shows the border-color button while
            // the flyout lists all four.
            int leaderIdx = 0;
            for (int i = 0; i < entries.Count; i++)
            {
                if (entries[i].CmdId == leaderCmdId)
                {
                    leaderIdx = i;
                    break;
                }
            }

            var row = CreateToolbarGroupRow();

            // The anchor is a working button for the leader command, and the same command appears
            // again inside the flyout among the group's entries.
            var anchor = CreateIconButton(entries[leaderIdx].Tip, entries[leaderIdx].CmdId, true);
            row.Controls.Add(anchor);
            _flow.Controls.Add(row);

            // 弹层直接挂在窗体上（初始隐藏）；展开时 ExpandShellToIncludeFlyout 按其 Right/Bottom 扩大外壳
            var flyout = CreateFlyoutPanel(entries);
            // The flyout starts hidden and is brought above the scroll host, because it is
            // positioned over form space that may overlap the toolbar.
            flyout.Visible = false;
            Controls.Add(flyout);
            flyout.BringToFront();

            _activeFlyouts.Add((anchor, flyout));

            // Hovering an anchor cancels any pending hide and hides every other flyout, so at most
            // one flyout is opened by hover. The flyout is made visible before PerformLayout so
            // its auto-size is measured, then placed beside the anchor, and finally the shell
            // grows to contain it.
            anchor.MouseEnter += (_, __) =>
            {
                _flyoutHideDelay.Stop();

                foreach (var pair in _activeFlyouts)
                {
                    Panel otherFlyout = pair.flyout;
                    if (!ReferenceEquals(otherFlyout, flyout))
                        otherFlyout.Visible = false;
                }

                flyout.Visible = true;
                flyout.PerformLayout();
                PositionFlyout(anchor, flyout);
                ExpandShellToIncludeFlyout(flyout);
                flyout.BringToFront();
            };
            // Leaving either the anchor or its flyout restarts the 110 ms countdown, and entering
            // the flyout cancels it. Moving from the anchor into its flyout therefore keeps the
            // flyout open.
            anchor.MouseLeave += (_, __) => { _flyoutHideDelay.Stop(); _flyoutHideDelay.Start(); };
            flyout.MouseEnter += (_, __) => { _flyoutHideDelay.Stop(); };
            flyout.MouseLeave += (_, __) => { _flyoutHideDelay.Stop(); _flyoutHideDelay.Start(); };
        }

        private void FlyoutHideDelayOnTick(object sender, EventArgs e)
        {
            // Stopping first makes each countdown fire once. The handlers above restart it on the
            // next leave.
            _flyoutHideDelay.Stop();

            foreach (var pair in _activeFlyouts)
            {
                Button anchor = pair.anchor;
                Panel flyout = pair.flyout;
                if (!flyout.Visible)
                    continue;
                // A flyout is hidden only when the cursor is over neither its anchor nor the
                // flyout itself, so lingering on the anchor keeps it open even after the timer
                // fires.
                if (!BoundsContainCursor(anchor) && !BoundsContainCursor(flyout))
                    flyout.Visible = false;
            }

            // 所有弹层收起后把外壳截回内容尺寸
            if (!_activeFlyouts.Exists(pair => pair.flyout.Visible))
                FitClientToContent();
        }

        /// <summary>
        /// Invisible controls never count as containing the cursor. The test uses the control's
        /// screen origin and full size, not a client rectangle.
        /// </summary>
        private static bool BoundsContainCursor(Control c)
        {
            if (!c.Visible)
                return false;

            Point m = Control.MousePosition;
            var rect = new Rectangle(c.PointToScreen(Point.Empty), c.Size);
            return rect.Contains(m);
        }

        private void RepositionVisibleFlyouts()
        {
            foreach (var pair in _activeFlyouts)
            {
                Button anchor = pair.anchor;
                Panel flyout = pair.flyout;
                if (flyout.Visible)
                    PositionFlyout(anchor, flyout);
            }
        }

        /// <summary>
        /// Skips anchors without a handle, because their screen position is not yet meaningful. The
        /// flyout is laid out first so its Width and Height reflect its buttons.
        /// </summary>
        private void PositionFlyout(Control anchor, Control flyout)
        {
            if (anchor == null || flyout == null || !anchor.IsHandleCreated)
                return;
            flyout.PerformLayout();
            Point anchorScr = anchor.PointToScreen(Point.Empty);
            Point formScr = PointToScreen(Point.Empty);
            int w = flyout.Width;
            int h = flyout.Height;
            // Coordinates are in form client space: the default spot is 3 px right of the anchor,
            // top-aligned. For example, an anchor at screen X 1000 with width 48 on a form whose
            // client origin is at 900 gives x = 151.
            int x = anchorScr.X + anchor.Width + 3 - formScr.X;
            int y = anchorScr.Y - formScr.Y;
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            Rectangle formRect = RectangleToScreen(ClientRectangle);
            // When the flyout would pass 8 px inside the work area's right edge, it flips to 3 px
            // left of the anchor.
            if (formRect.X + x + w > wa.Right - 8)
                x = anchorScr.X - formScr.X - w - 3;
            // The bottom clamp runs first and the top clamp second, so for a flyout taller than
            // the work area the top edge wins.
            if (formRect.Y + y + h > wa.Bottom - 8)
                y = (wa.Bottom - 8) - formRect.Y - h;
            if (formRect.Y + y < wa.Top + 8)
                y = (wa.Top + 8) - formRect.Y;
            flyout.Location = new Point(x, y);
        }

        private void ExpandShellToIncludeFlyout(Control flyout)
        {
            if (flyout == null || !flyout.Visible)
                return;
            // The shell only grows, never shrinks here, and keeps a 10 px margin past the flyout.
            // For example, a 400×300 client with a flyout reaching Right 450 and Bottom 200
            // becomes 460×300. FlyoutHideDelayOnTick refits the shell once all flyouts are hidden.
            int w = Math.Max(ClientSize.Width, flyout.Right + 10);
            int h = Math.Max(ClientSize.Height, flyout.Bottom + 10);
            // An unchanged size is not reassigned, so hovering an anchor whose flyout already fits
            // causes no resize.
            if (w == ClientSize.Width && h == ClientSize.Height)
                return;
            ClientSize = new Size(w, h);
        }

        /// <summary>弹层含组内全部命令；超过 6 项时限宽换行。</summary>
        private Panel CreateFlyoutPanel(IReadOnlyList<(string Tip, string CmdId)> entries)
        {
            // An outer padded panel wraps an inner flow of buttons. The flyout's size comes
            // entirely from auto-sizing around those buttons.
            var border = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(3, 3, 3, 3),
                BackColor = _shellTransparencyKey,
                BorderStyle = BorderStyle.None
            };

            // More than six entries switch on wrapping at a 268 px limit. If buttons keep the 2 px
            // side margins set in CreateIconButton, each takes 52 px, so eight entries wrap into
            // rows of 5 and 3, while exactly six stay in one 312 px row.
            bool wrapFlyout = entries != null && entries.Count > 6;
            int flyMaxW = wrapFlyout ? 268 : 0;

            var inner = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = wrapFlyout,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty,
                Padding = Padding.Empty,
                BackColor = _shellTransparencyKey,
                MaximumSize = wrapFlyout ? new Size(flyMaxW, 0) : Size.Empty
            };

            if (entries != null)
            {
                foreach (var e in entries)
                {
                    string tip = e.Tip;
                    string cid = e.CmdId;
                    inner.Controls.Add(CreateIconButton(tip, cid, false));
                }
            }

            border.Controls.Add(inner);
            return border;
        }

        private void HideAndDisposeAllFlyouts()
        {
            try
            {
                // The timer is stopped first so a pending tick cannot walk the list while flyouts
                // are being disposed.
                _flyoutHideDelay.Stop();
            }
            catch
            {
            }

            // Each flyout is removed from the form before disposal. Failures are swallowed per
            // flyout so the remaining ones are still cleaned up.
            foreach (var pair in _activeFlyouts)
            {
                Panel flyout = pair.flyout;
                try
                {
                    Controls.Remove(flyout);
                    flyout.Dispose();
                }
                catch
                {
                }
            }

            // Clearing the list stops hit testing, hover handling and repositioning from touching
            // the disposed panels.
            _activeFlyouts.Clear();
        }

        /// <summary>
        /// Scales a 96-DPI design value. For example, 10 at 144 DPI gives round(15.0) = 15, and the
        /// result is at least 1. A DPI of 96, or a non-positive reading, returns the input
        /// unchanged, as does any exception from reading DeviceDpi.
        /// </summary>
        private int ScaleUiPx(int designPx)
        {
            try
            {
                int dpi = ReadDeviceDpi();
                if (dpi <= 0 || dpi == 96)
                    return designPx;
                return Math.Max(1, (int)Math.Round(designPx * (dpi / 96.0)));
            }
            catch
            {
                return designPx;
            }

            // Read in its own method so that a runtime without DeviceDpi (Mono) throws inside the try.
            int ReadDeviceDpi() => DeviceDpi;
        }

        /// <summary>
        /// 当前条上各行（含 Margin）的最大外宽。
        /// </summary>
        private int MeasureWidestToolbarRowOuterWidthPx()
        {
            // Starts from one icon column, 48 + 12 = 60 px at 96 DPI, so even an empty flow yields
            // a positive width.
            int w = IconButtonSize + ScaleUiPx(12);
            foreach (Control ch in _flow.Controls)
            {
                if (ch == null || ch.IsDisposed)
                    continue;
                // Rows are laid out before measuring. Row panels report PreferredSize, which
                // reflects their current children even if their AutoSize width has not caught up;
                // other controls use their actual width.
                ch.PerformLayout();
                if (ch is FlowLayoutPanel fr)
                {
                    int outer = fr.PreferredSize.Width + fr.Margin.Horizontal;
                    w = Math.Max(w, outer);
                }
                else
                {
                    w = Math.Max(w, ch.Width + ch.Margin.Horizontal);
                }
            }

            return w;
        }

        /// <summary>
        /// 内容宽度取六列图标的设计宽度与实测最宽行两者中的较大值（均含水平内边距）。
        /// </summary>
        private int ComputeToolbarGridContentWidthPx()
        {
            // At 96 DPI the icon estimate is 6 × 60 + 6 + 12 = 378. A banner row capped at 324 + 8
            // margin measures 6 + 332 + 12 = 350, so the six-column width wins unless some row is
            // wider than the icon grid.
            int needIcons = ToolbarIconColumnCount * (IconButtonSize + ScaleUiPx(12)) + _flow.Padding.Horizontal + ScaleUiPx(12);
            int fromRows = _flow.Padding.Horizontal + MeasureWidestToolbarRowOuterWidthPx() + ScaleUiPx(12);
            return Math.Max(needIcons, fromRows);
        }

        /// <summary>
        /// Fitting runs in a fixed order. First the flow width is found from the icon grid and the
        /// rows, then the scroll host is sized against the screen's work area and widened until no
        /// horizontal clipping is left, and finally the client size wraps the host with a margin.
        /// </summary>
        private void FitClientToContent()
        {
            _flow.PerformLayout();
            _scrollHost.PerformLayout();

            PerformLayout();

            // Falls back to the primary screen until a handle exists, then uses the screen holding
            // the window. If both lookups fail, the fixed-cap branch below is used.
            Screen workArea = null;
            try
            {
                workArea = Screen.PrimaryScreen;
                if (IsHandleCreated)
                    workArea = Screen.FromHandle(Handle);
            }
            catch
            {
            }

            // With no rows there is nothing to measure, so the previous sizes are kept.
            if (_flow.Controls.Count == 0)
                return;

            _scrollHost.SuspendLayout();
            _flow.SuspendLayout();

            // Applies a floor of 288 + 36 = 324 px at 96 DPI. Width is measured twice because
            // setting the flow width can re-wrap auto-size labels and change the widest row.
            int contentWidth = Math.Max(ComputeToolbarGridContentWidthPx(), 288 + ScaleUiPx(36));
            _flow.Width = contentWidth;
            _flow.PerformLayout();
            contentWidth = Math.Max(contentWidth, ComputeToolbarGridContentWidthPx());
            _flow.Width = contentWidth;
            _flow.PerformLayout();

            Size preferred = _flow.GetPreferredSize(new Size(contentWidth, int.MaxValue));
            // Height adds a 12 px pad plus at least one icon height of slack. For example, a
            // preferred height of 400 at 96 DPI gives 400 + 0 + 12 + 48 = 460.
            int contentHeight = preferred.Height + _flow.Margin.Vertical + ScaleUiPx(12) + Math.Max(IconButtonSize, ScaleUiPx(40));

            // The scroll extent covers the whole content plus 6 px, so the host scrolls instead of
            // clipping once its view is capped below the content size.
            _scrollHost.AutoScrollMinSize = new Size(
                contentWidth + ScaleUiPx(6),
                contentHeight);

            _flow.ResumeLayout(performLayout: true);

            // Without a screen the view is capped at 380 scaled px. Scrollbar width is reserved
            // only when the content is taller than that cap.
            if (workArea == null)
            {
                int guessMaxHeight = ScaleUiPx(380);
                int scrollBarAllowance = contentHeight > guessMaxHeight
                    ? SystemInformation.VerticalScrollBarWidth
                    : 0;
                int unconstrainedScrollWidth = contentWidth + scrollBarAllowance + ScaleUiPx(16);
                int initialW = Math.Max(MinimumSize.Width + ScaleUiPx(8), unconstrainedScrollWidth);
                int initialH = Math.Min(
                    Math.Max(MinimumSize.Height, contentHeight),
                    guessMaxHeight);

                _scrollHost.Width = initialW;
                _scrollHost.Height = initialH;

                _scrollHost.ResumeLayout(performLayout: true);

                int innerMargin = ScaleUiPx(8);
                _scrollHost.Location = new Point(innerMargin, innerMargin);

                ClientSize = new Size(
                    Math.Max(MinimumSize.Width, _scrollHost.Width + innerMargin * 2),
                    Math.Max(MinimumSize.Height, _scrollHost.Height + innerMargin * 2));

                PerformLayout();

                try
                {
                    _scrollHost.AutoScrollPosition = new Point(0, 0);
                }
                catch
                {
                }

                return;
            }

            // Caps the view to the work area minus 32 px in width, and in height to the smaller of
            // 560 scaled px and 58 % of the work height. On a 1040 px tall area, 58 % is 603, so
            // 560 is used, and 460 px of content then needs no scrollbar allowance.
            Rectangle wa = workArea.WorkingArea;
            int maxWidth = Math.Max(200, wa.Width - ScaleUiPx(32));
            int maxHeight = Math.Max(
                MinimumSize.Height + ScaleUiPx(28),
                Math.Min(ScaleUiPx(560), (int)(wa.Height * 0.58)));

            int clampHeight = Math.Max(120, maxHeight);
            int scrollBarAllowance2 = contentHeight > clampHeight
                ? SystemInformation.VerticalScrollBarWidth
                : 0;
            int unconstrainedScrollWidth2 = contentWidth + scrollBarAllowance2 + ScaleUiPx(16);

            // Width is the content plus any scrollbar allowance plus 16, between the
            // minimum-derived floor and maxWidth. In the example that is 378 + 0 + 16 = 394.
            int scrollFitWidth = Math.Max(MinimumSize.Width + ScaleUiPx(8),
                Math.Min(unconstrainedScrollWidth2, maxWidth));

            int viewH = Math.Min(
                Math.Max(MinimumSize.Height, contentHeight),
                clampHeight);

            _scrollHost.Width = scrollFitWidth;
            _scrollHost.Height = viewH;

            PerformLayout();

            int displayedW = _scrollHost.Width;
            // DisplayRectangle narrows when a scrollbar appears, so the host is widened in up to
            // five passes until its display width covers the flow within a few pixels. The loop
            // also stops when maxWidth blocks further growth.
            for (int iter = 0; iter < 5; iter++)
            {
                int rw = _scrollHost.DisplayRectangle.Width;
                if (rw <= 0)
                    break;

                int fitEps = Math.Max(1, ScaleUiPx(4));
                if (_flow.Width <= rw + fitEps)
                    break;

                int deficit = _flow.Width - rw + fitEps + ScaleUiPx(14);
                int targetW = Math.Min(displayedW + deficit, maxWidth);

                if (targetW <= displayedW)
                    break;

                _scrollHost.Width = targetW;
                displayedW = targetW;
                PerformLayout();
                _scrollHost.PerformLayout();
            }

            // An extra pass for a visible vertical scrollbar keeps 6 px of headroom beyond the
            // flow width, again limited to maxWidth.
            if (_scrollHost.VerticalScroll.Visible)
            {
                int rw = _scrollHost.DisplayRectangle.Width;

                if (rw > 0 && _flow.Width + ScaleUiPx(6) > rw)
                {
                    int deficit = _flow.Width + ScaleUiPx(6) - rw + ScaleUiPx(10);
                    int targetW = Math.Min(_scrollHost.Width + deficit, maxWidth);

                    if (targetW > _scrollHost.Width)
                    {
                        _scrollHost.Width = targetW;
                        PerformLayout();
                        _scrollHost.PerformLayout();
                    }
                }
            }

            _scrollHost.ResumeLayout(performLayout: true);

            // This margin matches padY in ComputeIdealFormLocationBesideSelection, which is what
            // lets that method aim the scroll host rather than the form edge.
            int margin = ScaleUiPx(8);
            _scrollHost.Location = new Point(margin, margin);

            ClientSize = new Size(
                Math.Max(MinimumSize.Width, _scrollHost.Width + margin * 2),
                Math.Max(MinimumSize.Height, _scrollHost.Height + margin * 2));

            PerformLayout();

            try
            {
                // Each refit scrolls back to the top, so a rebuilt layout never opens scrolled
                // partway down.
                _scrollHost.AutoScrollPosition = new Point(0, 0);
            }
            catch
            {
            }
        }

        private Button CreateIconButton(string tooltipText, string cmdId, bool isAnchor)
        {
            // Tag holds the command id, and TabStop is off because the form is never activated for
            // keyboard focus. Anchor-style buttons get wider margins than flyout buttons.
            Button btn = new Button
            {
                Width = IconButtonSize,
                Height = IconButtonSize,
                Margin = isAnchor ? new Padding(4, 2, 4, 2) : new Padding(2, 0, 2, 0),
                Tag = cmdId,
                TabStop = false
            };

            try
            {
                // A failed image lookup leaves an image-less button that still invokes its
                // command.
                btn.Image = RibbonImageProvider.GetBitmapForFloatingCommand(cmdId);
                btn.ImageAlign = ContentAlignment.MiddleCenter;
            }
            catch
            {
            }

            UiTheme.StyleFloatingToolbarIconButtonForShellTransparent(btn, _shellTransparencyKey);
            // Padding and AutoSize are set after the theme styling call, so these values are the
            // ones that remain, whatever that call set.
            btn.Padding = new Padding(4);
            btn.AutoSize = false;
            // The invoker and the focus callback are guarded separately, so a command that throws
            // still triggers the host focus request. The command id is captured per button.
            btn.Click += (_, __) =>
            {
                try
                {
                    _invoke?.Invoke(cmdId);
                }
                catch
                {
                }
                try
                {
                    _requestRestoreHostFocus?.Invoke();
                }
                catch
                {
                }
            };

            BindIconButtonTooltip(btn, tooltipText, cmdId);
            BindIconButtonContextMenu(btn, tooltipText, cmdId);
            return btn;
        }

        /// <summary>悬浮条收藏区：排在其它图标组之前。</summary>
        private void EmitPinnedCommandsSection(FloatingToolPanelUserSettings settings, FloatingSelectionCategory category)
        {
            // Each visible pin becomes its own single-icon row. Pins with null or blank ids, or
            // not visible for the current category, are skipped. A pinned command that also
            // belongs to a category group appears in both places.
            List<PinnedFloatingCommand> pins = settings?.PinnedCommands;
            if (pins == null || pins.Count == 0)
                return;

            foreach (var p in pins)
            {
                if (p == null || string.IsNullOrWhiteSpace(p.CmdId))
                    continue;
                if (!p.IsVisibleFor(category))
                    continue;
                // A blank tooltip falls back to the raw command id, so the button still gets a
                // tooltip and an accessible name.
                string tip = string.IsNullOrWhiteSpace(p.Tooltip) ? p.CmdId : p.Tooltip;
                AddIconRow(tip, p.CmdId);
            }
        }

        /// <summary>
        /// 右键菜单：添加功能区命令、从悬浮条移除等；不影响左键执行。
        /// </summary>
        private void BindIconButtonContextMenu(Button btn, string tooltipText, string cmdId)
        {
            // Buttons without a command id get no menu. Each button owns its own ContextMenuStrip,
            // which DisposeToolbarControlTree disposes.
            if (btn == null || string.IsNullOrWhiteSpace(cmdId))
                return;

            var menu = new ContextMenuStrip();

            // Rebuilding reloads settings from the store on every open, so the remove item appears
            // only while the command is currently pinned, even after changes made elsewhere.
            void RebuildMenu()
            {
                menu.Items.Clear();
                var settings = FloatingToolPanelSettingsStore.Load();
                bool pinned = FloatingPinnedCommandsService.IsPinned(settings, cmdId);
                if (pinned)
                {
                    var unpin = new ToolStripMenuItem(T("从悬浮条移除", "Remove from floating bar"));
                    unpin.Click += (___, ____) =>
                    {
                        // The layout refresh is requested only when Unpin reports success, so a
                        // failed unpin leaves the cache key and layout untouched.
                        bool ok = FloatingPinnedCommandsService.Unpin(cmdId);
                        if (ok)
                            RequestFloatingLayoutRefresh();
                    };
                    menu.Items.Add(unpin);
                    menu.Items.Add(new ToolStripSeparator());
                }

                var add = new ToolStripMenuItem(T("添加功能区命令…", "Add Ribbon commands…"));
                add.Click += (___, ____) =>
                {
                    // Menu actions travel as command ids through the same invoker as the icons, so
                    // the host handles them like any other floating command.
                    try { _invoke?.Invoke("floating_add_commands"); }
                    catch { }
                };
                menu.Items.Add(add);

                var settingsItem = new ToolStripMenuItem(T("悬浮栏设置…", "Floating bar settings…"));
                settingsItem.Click += (___, ____) =>
                {
                    try { _invoke?.Invoke("floating_settings"); }
                    catch { }
                };
                menu.Items.Add(settingsItem);
            }

            menu.Opening += (_, __) => RebuildMenu();
            btn.ContextMenuStrip = menu;

            // A right-button release hides the hover tooltip, rebuilds the menu and shows it at
            // the click point inside the button.
            btn.MouseUp += (_, e) =>
            {
                if (e.Button != MouseButtons.Right)
                    return;
                try
                {
                    _tip.Hide(btn);
                }
                catch
                {
                }

                RebuildMenu();
                menu.Show(btn, e.Location);
            };
        }

        /// <summary>
        /// 收藏变更后清除布局缓存并请求宿主强制刷新。
        /// </summary>
        private void RequestFloatingLayoutRefresh()
        {
            // The key is cleared before the host is called, so the host's follow-up ApplyContext
            // cannot hit the cache. Errors from the host callback are swallowed.
            InvalidateContextCache();
            try
            {
                _requestForceRefresh?.Invoke();
            }
            catch
            {
            }
        }

        private void BindIconButtonTooltip(Button btn, string tooltipText, string cmdId)
        {
            if (btn == null)
                return;

            // Uses the trimmed tooltip, falling back to the command id and then to empty.
            // AccessibleName is set even when the text is empty; in that case no tooltip or hover
            // timer is attached.
            string text = string.IsNullOrWhiteSpace(tooltipText)
                ? cmdId ?? string.Empty
                : tooltipText.Trim();

            btn.AccessibleName = text;

            if (string.IsNullOrEmpty(text))
                return;

            _tip.SetToolTip(btn, text);

            // One hover timer per button, shared by the closures below. Each enter replaces it,
            // and leave, tick and button disposal all stop and dispose it, so at most one is alive
            // per button.
            Timer hoverDelay = null;

            void CancelHoverDelay()
            {
                if (hoverDelay == null)
                    return;

                try
                {
                    hoverDelay.Stop();
                    hoverDelay.Dispose();
                }
                catch
                {
                }

                hoverDelay = null;
            }

            btn.MouseEnter += (_, __) =>
            {
                CancelHoverDelay();
                // Waits max(200, InitialDelay), 380 ms with the settings above, then shows the tip
                // explicitly only if the button still exists and the cursor is still over it.
                hoverDelay = new Timer { Interval = Math.Max(200, _tip.InitialDelay) };
                hoverDelay.Tick += (s, e) =>
                {
                    CancelHoverDelay();

                    if (btn.IsDisposed || !btn.IsHandleCreated || !BoundsContainCursor(btn))
                        return;

                    try
                    {
                        _tip.Hide(btn);
                        // The tip is placed below the button, offset to its horizontal center; for
                        // a 48 px button that is (24, 52) in button coordinates.
                        _tip.Show(text, btn, new Point(btn.Width / 2, btn.Height + 4), _tip.AutoPopDelay);
                    }
                    catch
                    {
                    }
                };
                hoverDelay.Start();
            };

            btn.MouseLeave += (_, __) =>
            {
                CancelHoverDelay();

                try
                {
                    _tip.Hide(btn);
                }
                catch
                {
                }
            };

            btn.Disposed += (_, __) => CancelHoverDelay();
        }

        private void AddIconRow(string tooltipText, string cmdId)
        {
            // Single commands use anchor margins, so pinned rows and one-entry groups line up with
            // group anchors.
            var row = CreateToolbarGroupRow();

            row.Controls.Add(CreateIconButton(tooltipText, cmdId, true));
            _flow.Controls.Add(row);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Flyouts are disposed explicitly because, as form children tracked in the list,
                // they also hold hover handlers tied to the shared timer.
                HideAndDisposeAllFlyouts();

                _flyoutHideDelay?.Dispose();

                _tip?.Dispose();
            }

            base.Dispose(disposing);
        }

        // 工具方法

        private static string T(string zh, string en) => UiLanguageStore.UiText(zh, en);

        // 各类别
        private void EmitSinglePictureGroup(string groupId)
        {
            // Maps one group id to its icon group. Unknown ids, and ids with no case here such as
            // "sp_lock", emit nothing, so settings may list them without effect.
            switch (groupId)
            {
                case "sp_arrange":
                    // One-entry groups like this take AddIconGroup's single-row path and get no
                    // flyout.
                    AddIconGroup("arrange", new[] { (T("网格排列（与功能区参数一致）", "Grid arrange (same as Ribbon)"), "arrange") });
                    break;
                case "sp_export":
                    AddIconGroup("export_fig", new[]
                    {
                        (T("选区导出（图+标题外包）", "Crop export (fig + titles block)"), "export_fig"),
                        (T("整页导出", "Whole slide"), "export_slide"),
                        (T("复制高清 PNG 到剪贴板", "Copy HD PNG to clipboard"), "copy_hd")
                    });
                    break;
                case "sp_sem_apply":
                    AddIconGroup("sem_apply", new[]
                    {
                        (T("插入比例尺…", "Insert scale bar…"), "sem_add_scale"),
                        (T("套用标尺到本图", "Apply scale to picture"), "sem_apply")
                    });
                    break;
                case "sp_bright":
                    AddIconGroup("bright_p", new[]
                    {
                        (T("亮度 +", "Brightness +"), "bright_p"),
                        (T("亮度 −", "Brightness −"), "bright_m")
                    });
                    break;
                case "sp_contrast":
                    AddIconGroup("contrast_p", new[]
                    {
                        (T("对比度 +", "Contrast +"), "contrast_p"),
                        (T("对比度 −", "Contrast −"), "contrast_m")
                    });
                    break;
                case "sp_flip":
                    AddIconGroup("flip_h", new[]
                    {
                        (T("逆时针等效：水平翻转", "Horizontal flip"), "flip_h"),
                        (T("垂直翻转", "Vertical flip"), "flip_v")
                    });
                    break;
                case "sp_rotate":
                    AddIconGroup("rot90", new[]
                    {
                        (T("顺时针旋转 90°", "Rotate 90° clockwise"), "rot90")
                    });
                    break;
                case "sp_schematic":
                    AddIconGroup("ribbon:btnSchematicBlur", new[]
                    {
                        (T("高斯模糊", "Gaussian blur"), "ribbon:btnSchematicBlur"),
                        (T("素材库", "Asset library"), "ribbon:btnSchematicArrowLibrary"),
                        (T("外置放大", "External zoom"), "ribbon:btnSchematicInset")
                    });
                    break;
                case "sp_label":
                    AddIconGroup("add_label", new[]
                    {
                        (T("添加角标标签", "Add panel caption"), "add_label"),
                        (T("图文同缩（组合）", "Group for unified scale"), "group_scale")
                    });
                    break;
                case "sp_color":
                    // The color and format groups are shared helpers, so all single-selection
                    // categories show identical commands for them.
                    EmitColorSchemeGroup();
                    break;
                case "sp_format":
                    EmitShapeFormatGroup(includePictureCorrections: true);
                    break;
                /* sp_lock：条面板不显示锁定图标。 */
                case "sp_border":
                    AddIconGroup("pic_border_color", new[]
                    {
                        (T("无边框", "No border"), "pic_border_none"),
                        (T("边框颜色", "Border color"), "pic_border_color"),
                        (T("线宽…", "Weight…"), "pic_border_weight"),
                        (T("虚线…", "Dashes…"), "pic_border_dash")
                    });
                    break;
                case "sp_z_order":
                    AddIconGroup("z_front", new[]
                    {
                        (T("置顶", "Bring to front"), "z_front"),
                        (T("置底", "Send to back"), "z_back")
                    });
                    break;
                case "sp_placeholder_future":
                    AddIconGroup("soon_image_clean", new[]
                    {
                        (T("图像整理（去边 / 重置裁剪）", "Image cleanup (trim / crop)"), "soon_image_clean")
                    });
                    break;
            }
        }

        private void EmitSingleShapeGroup(string groupId)
        {
            // Same shape as EmitSinglePictureGroup for non-picture single selections. "sns_text"
            // is only reached when BuildSingle lets it through for text selections.
            switch (groupId)
            {
                case "sns_rotate":
                    AddIconGroup("rot90_shape", new[]
                    {
                        (T("顺时针旋转 90°", "Rotate 90° clockwise"), "rot90_shape"),
                        (T("逆时针旋转 90°", "Rotate 90° counter-clockwise"), "dock_rot90_ccw"),
                        (T("微调 +1°", "Nudge +1°"), "dock_rot1_cw"),
                        (T("微调 −1°", "Nudge −1°"), "dock_rot1_ccw")
                    });
                    break;
                case "sns_flip":
                    AddIconGroup("dock_flip_h", new[]
                    {
                        (T("水平翻转", "Flip horizontal"), "dock_flip_h"),
                        (T("垂直翻转", "Flip vertical"), "dock_flip_v")
                    });
                    break;
                case "sns_z_order":
                    AddIconGroup("z_front", new[]
                    {
                        (T("置顶", "Bring to front"), "z_front"),
                        (T("置底", "Send to back"), "z_back"),
                        (T("上移一层", "Bring forward"), "dock_z_forward"),
                        (T("下移一层", "Send backward"), "dock_z_backward")
                    });
                    break;
                case "sns_arrange":
                    AddIconGroup("arrange", new[]
                    {
                        (T("网格排列", "Grid arrange"), "arrange")
                    });
                    break;
                case "sns_label":
                    AddIconGroup("add_label", new[]
                    {
                        (T("添加角标标签", "Add panel caption"), "add_label")
                    });
                    break;
                case "sns_color":
                    EmitColorSchemeGroup();
                    break;
                /* sns_lock：条面板不显示锁定图标。 */
                case "sns_format":
                    EmitShapeFormatGroup(includePictureCorrections: false);
                    break;
                case "sns_text":
                    // Six entries stay at the non-wrapping flyout width, since wrapping starts
                    // only above six.
                    AddIconGroup("dock_mso_FontDialog", new[]
                    {
                        (T("字体…", "Font…"), "dock_mso_FontDialog"),
                        (T("字体颜色…", "Font color…"), "dock_mso_FontColorMoreColorsDialogPowerPoint"),
                        (T("增大字号", "Increase font"), "dock_mso_FontSizeIncrease"),
                        (T("减小字号", "Decrease font"), "dock_mso_FontSizeDecrease"),
                        (T("加粗", "Bold"), "dock_mso_Bold"),
                        (T("斜体", "Italic"), "dock_mso_Italic")
                    });
                    break;
                case "sns_schematic":
                    AddIconGroup("ribbon:btnSchematicArrowLibrary", new[]
                    {
                        (T("素材库", "Asset library"), "ribbon:btnSchematicArrowLibrary"),
                        (T("智能连接", "Connector"), "ribbon:btnSchematicConnector"),
                        (T("模块框", "Module cards"), "ribbon:btnSchematicModuleFrame"),
                        (T("步骤序号", "Step badges"), "ribbon:btnSchematicStepBadge")
                    });
                    break;
            }
        }

        /// <summary>
        /// 单选三维对象的图标组；颜色组见 <see cref="EmitColorSchemeGroup"/>。
        /// </summary>
        private void EmitSingleThreeDGroup(string groupId)
        {
            // Groups for a single 3D object. "s3d_rotate" has six entries, so its flyout is one
            // unwrapped row.
            switch (groupId)
            {
                case "s3d_view":
                    AddIconGroup("threed_view_iso", new[]
                    {
                        (T("等轴测", "Isometric"), "threed_view_iso"),
                        (T("顶视", "Top"), "threed_view_top"),
                        (T("正视", "Front"), "threed_view_front"),
                        (T("左视", "Left"), "threed_view_left")
                    });
                    break;
                case "s3d_rotate":
                    AddIconGroup("threed_rot_z_plus", new[]
                    {
                        (T("绕 Z +", "Rotate Z +"), "threed_rot_z_plus"),
                        (T("绕 Z −", "Rotate Z −"), "threed_rot_z_minus"),
                        (T("绕 X +", "Rotate X +"), "threed_rot_x_plus"),
                        (T("绕 X −", "Rotate X −"), "threed_rot_x_minus"),
                        (T("绕 Y +", "Rotate Y +"), "threed_rot_y_plus"),
                        (T("绕 Y −", "Rotate Y −"), "threed_rot_y_minus")
                    });
                    break;
                case "s3d_z":
                    AddIconGroup("threed_z_up", new[]
                    {
                        (T("底边升高", "Raise Z"), "threed_z_up"),
                        (T("底边降低", "Lower Z"), "threed_z_down")
                    });
                    break;
                case "s3d_depth":
                    AddIconGroup("threed_depth_plus", new[]
                    {
                        (T("加深", "Deeper"), "threed_depth_plus"),
                        (T("减浅", "Shallower"), "threed_depth_minus")
                    });
                    break;
                case "s3d_scale":
                    AddIconGroup("threed_scale_enlarge", new[]
                    {
                        (T("超级缩放 · 放大", "Super scale enlarge"), "threed_scale_enlarge"),
                        (T("超级缩放 · 缩小", "Super scale shrink"), "threed_scale_shrink")
                    });
                    break;
                /* s3d_lock：条面板不显示锁定图标。 */
                case "s3d_color":
                    EmitColorSchemeGroup();
                    break;
                case "s3d_z_order":
                    AddIconGroup("z_front", new[]
                    {
                        (T("置顶", "Bring to front"), "z_front"),
                        (T("置底", "Send to back"), "z_back")
                    });
                    break;
            }
        }

        /// <summary>
        /// Shared by the picture, shape, 3D and batch group ids, so its anchor and entries are
        /// identical in every layout.
        /// </summary>
        private void EmitColorSchemeGroup()
        {
            AddIconGroup("color_scheme", new[]
            {
                (T("打开配色系统", "Open color scheme"), "color_scheme"),
                (T("用上次色卡应用到选区", "Apply last palette to selection"), "color_apply")
            });
        }

        /// <summary>设置格式与大小位置；图片另含图片更正选项。</summary>
        private void EmitShapeFormatGroup(bool includePictureCorrections)
        {
            // The picture variant adds a third, corrections entry. Both variants anchor on the
            // format dialog command.
            if (includePictureCorrections)
            {
                AddIconGroup("dock_mso_ObjectFormatDialog", new[]
                {
                    (T("设置形状格式…", "Format shape…"), "dock_mso_ObjectFormatDialog"),
                    (T("大小和位置…", "Size and position…"), "dock_mso_ObjectSizeAndPositionDialog"),
                    (T("图片更正选项…", "Picture corrections…"), "dock_mso_PictureCorrectionsDialog")
                });
                return;
            }

            AddIconGroup("dock_mso_ObjectFormatDialog", new[]
            {
                (T("设置形状格式…", "Format shape…"), "dock_mso_ObjectFormatDialog"),
                (T("大小和位置…", "Size and position…"), "dock_mso_ObjectSizeAndPositionDialog")
            });
        }

        // 多选 / 批处理

        private void EmitBatchSegment(FloatingSelectionCategory catHint, string groupId)
        {
            // One ordered group list serves every multi-selection category. Segments tied to a
            // category return without adding a row when catHint differs, so they take no space
            // elsewhere.
            switch (groupId)
            {
                case "batch_arrange":
                    AddIconGroup("arrange", new[]
                    {
                        (T("网格排列", "Grid arrange"), "arrange")
                    });
                    break;
                case "batch_align_dispatch":
                    // Eight entries exceed six, so this flyout wraps at its capped width.
                    AddIconGroup("align_left", new[]
                    {
                        (T("对齐 · 左", "Align left"), "align_left"),
                        (T("对齐 · 右", "Align right"), "align_right"),
                        (T("对齐 · 顶", "Align top"), "align_top"),
                        (T("对齐 · 底", "Align bottom"), "align_bottom"),
                        (T("对齐 · 左右居中", "Align vertical center"), "align_center_v"),
                        (T("对齐 · 上下居中", "Align horizontal center"), "align_center_h"),
                        (T("横向等距分布(≥3)", "Distribute horizontally (≥3)"), "dist_h"),
                        (T("纵向等距分布(≥3)", "Distribute vertically (≥3)"), "dist_v")
                    });
                    break;
                case "batch_uniform":
                    AddIconGroup("uniform_w", new[]
                    {
                        (T("统一宽度（保比例）", "Uniform width"), "uniform_w"),
                        (T("统一高度（保比例）", "Uniform height"), "uniform_h")
                    });
                    break;
                case "batch_group_scale":
                    AddIconGroup("group_scale", new[]
                    {
                        (T("图文同缩（组合）", "Group for unified scale"), "group_scale")
                    });
                    break;
                case "batch_export":
                    AddIconGroup("export_fig", new[]
                    {
                        (T("选区导出", "Export selection"), "export_fig"),
                        (T("整页导出", "Whole slide"), "export_slide"),
                        (T("复制高清 PNG", "Copy HD PNG"), "copy_hd")
                    });
                    break;
                case "batch_color":
                    EmitColorSchemeGroup();
                    break;
                case "batch_label_placeholder":
                    if (catHint != FloatingSelectionCategory.MultiPicturesOnly)
                        return;
                    AddIconGroup("soon_many_labels", new[]
                    {
                        (T("为选中图加角标（当前样式·重编号）", "Caption selection (ribbon style · renumber)"), "soon_many_labels"),
                        (T("序号标注 (1)(2)…（不用期刊模板）", "Serial (1)(2)… (no journal override)"), "soon_serial")
                    });
                    break;
                case "batch_sem_multi_pictures_only":
                    if (catHint != FloatingSelectionCategory.MultiPicturesOnly)
                        return;
                    AddIconGroup("sem_apply", new[]
                    {
                        (T("套用标尺到选中图（批量）", "Apply scale (batch)"), "sem_apply"),
                        (T("互换两图位置（需恰好 2 张图）", "Swap two pictures (exactly 2)"), "swap_two")
                    });
                    break;
                case "batch_shapes_only_extra":
                    if (catHint != FloatingSelectionCategory.MultiShapesNoPicture)
                        return;
                    AddIconGroup("dock_mso_ShapesUnion", new[]
                    {
                        (T("联合", "Union"), "dock_mso_ShapesUnion"),
                        (T("组合", "Combine"), "dock_mso_ShapesCombine"),
                        (T("拆分", "Fragment"), "dock_mso_ShapesFragment"),
                        (T("相交", "Intersect"), "dock_mso_ShapesIntersect"),
                        (T("剪除", "Subtract"), "dock_mso_ShapesSubtract")
                    });
                    break;
                case "batch_threed_extra":
                    if (catHint != FloatingSelectionCategory.MultiThreeD)
                        return;
                    AddIconGroup("threed_stack_z", new[]
                    {
                        (T("顶底相接堆叠", "Stack Z"), "threed_stack_z"),
                        (T("三维中心对齐", "Center XYZ"), "threed_center_xyz"),
                        (T("等轴测（批）", "Isometric (batch)"), "threed_view_iso"),
                        (T("超级缩放 · 放大", "Super scale +"), "threed_scale_enlarge"),
                        (T("超级缩放 · 缩小", "Super scale −"), "threed_scale_shrink")
                    });
                    break;
                case "batch_mixed_selection_tip":
                    if (catHint != FloatingSelectionCategory.MixedElements)
                        return;
                    // The mixed-selection note is rendered as an icon row with a pseudo command
                    // id. Hovering shows the guidance, and clicking sends that id to the invoker
                    // like any command.
                    AddIconRow(T("混合选区：对齐/编组/导出优先；三维/图片精细调节请单选。", "Mixed selection: align/group/export first; tune 3D/pictures after single-select."), "floating_mixed_tip");
                    break;
            }
        }

        // 各场景

        private void BuildSingle(FloatingSelectionCategory cat, FloatingToolPanelUserSettings settings, bool specializeByCategory)
        {
            // FixedGeneric mode passes false, which forces the generic shape category. Picture and
            // 3D selections then get the plain shape groups.
            if (!specializeByCategory)
                cat = FloatingSelectionCategory.SingleShapeNonPicture;

            if (cat == FloatingSelectionCategory.SinglePicture)
            {
                // The stored order is merged with the category's default list before emitting, and
                // each resulting id goes through the category's switch.
                foreach (string gid in FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(settings.SinglePictureGroupOrder, FloatingToolbarGroupIds.Defaults.SinglePicture))
                    EmitSinglePictureGroup(gid);
                return;
            }

            if (cat == FloatingSelectionCategory.SingleThreeD)
            {
                foreach (string gid in FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(settings.SingleThreeDGroupOrder, FloatingToolbarGroupIds.Defaults.SingleThreeD))
                    EmitSingleThreeDGroup(gid);
                return;
            }

            // Text selections use the SingleText defaults but read the same stored
            // SingleShapeGroupOrder, then move "sns_text" to the front. For non-text shapes that
            // group is skipped inside the loop.
            bool textish = cat == FloatingSelectionCategory.SingleTextOrMixed;
            var defs = textish ? FloatingToolbarGroupIds.Defaults.SingleText : FloatingToolbarGroupIds.Defaults.SingleShape;
            List<string> order = FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(settings.SingleShapeGroupOrder, defs);
            if (textish)
                PrioritizeGroup(order, "sns_text");
            foreach (string gid in order)
            {
                if (gid == "sns_text" && !textish)
                    continue;
                EmitSingleShapeGroup(gid);
            }
        }

        /// <summary>
        /// Moves one id to the front in place. An index of -1 (absent) or 0 (already first) changes
        /// nothing. For example, ["sns_rotate", "sns_text", "sns_flip"] becomes ["sns_text",
        /// "sns_rotate", "sns_flip"].
        /// </summary>
        private static void PrioritizeGroup(List<string> order, string groupId)
        {
            if (order == null || string.IsNullOrEmpty(groupId))
                return;
            int idx = order.IndexOf(groupId);
            if (idx <= 0)
                return;
            order.RemoveAt(idx);
            order.Insert(0, groupId);
        }

        private void BuildBatchToolbar(FloatingSelectionCategory catHint, FloatingToolPanelUserSettings settings)
        {
            // The merged batch order is walked in full. EmitBatchSegment decides per id whether
            // the category hint allows that segment.
            List<string> seq = FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(settings.BatchGroupOrder, FloatingToolbarGroupIds.Defaults.Batch);
            foreach (string gid in seq)
                EmitBatchSegment(catHint, gid);
        }
    }
}
