/*
 * Builds a topmost, non-activating tool window for PowerPoint with icon buttons for z-order and
 * alignment commands, plus editors for the selection's position, rotation, fill opacity, picture
 * brightness and line weight. Icon clicks go straight to the injected command callback. Editor
 * changes are queued on two WinForms timers and written through DockToolbarSelectionBinder when a
 * timer fires or the editor gets mouse-up or loses focus. SyncFromSelection reads values back,
 * discards queued edits and raises _syncSuppress so its own writes do not echo to PowerPoint.
 * Resize events compute one inner column width and push it to every section.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Font = System.Drawing.Font;

namespace EVNERIA.UI
{
    /// <summary>
    /// Independent floating utility panel (single column: icon toolbar → quick align → position & style sliders).
    /// Width comes from <see cref="DockedQuickPanelUserSettings"/>.
    /// </summary>
    internal sealed class DockedQuickPanelForm : Form
    {
        /// <summary>
        /// Invoked with the command reference of the icon button that was clicked; any exception it
        /// throws is shown in a message box by the button's click handler.
        /// </summary>
        private readonly Action<DockedQuickPanelCommandRef> _onCommand;
        /// <summary>
        /// Receives the form's outer Width each time a user resize ends; exceptions from it are
        /// swallowed.
        /// </summary>
        private readonly Action<int> _onWidthCommitted;
        private readonly Action _onOpenSettingsDialog;
        /// <summary>
        /// Called by the header close button and also when a title-bar close is cancelled in
        /// OnFormClosing, so both routes share one dismiss path.
        /// </summary>
        private readonly Action _onUserDismissClose;
        /// <summary>
        /// Invoked at each commit, so edits go to whatever application the getter returns at that
        /// moment; a null result turns the commit into a no-op.
        /// </summary>
        private readonly Func<Application> _getApp;

        private readonly Panel _header;
        private readonly Panel _scrollShell;
        /// <summary>
        /// Top-down, non-wrapping column that holds the three sections; it is not docked, so its
        /// position and width are set by code from the scroll shell.
        /// </summary>
        private readonly FlowLayoutPanel _sidebarColumn;

        /// <summary>
        /// Re-entrancy guard shared by every ValueChanged handler: while it is set, a value change
        /// is neither mirrored into the paired control nor queued as a write to PowerPoint.
        /// </summary>
        private bool _syncSuppress;

        private NumericUpDown _numLeft;
        private NumericUpDown _numTop;
        private NumericUpDown _numRot;
        private TrackBar _tbOpacity;
        private NumericUpDown _numOpacity;
        private TrackBar _tbBrightness;
        private NumericUpDown _numBrightness;
        private TrackBar _tbLineWeight;
        private NumericUpDown _numLineWeight;

        /// <summary>
        /// Bit flags OR'd into _pendingPropertyMask, one per slider row, so one timer tick can
        /// apply several properties. For example, moving opacity and then brightness within one
        /// interval leaves mask 3, and both are written.
        /// </summary>
        private const uint PptPropOpacity = 1u;
        private const uint PptPropBrightness = 2u;
        private const uint PptPropLineWeight = 4u;
        /// <summary>
        /// Property bits waiting to be written; cleared when the write runs or when
        /// SyncFromSelection discards pending edits.
        /// </summary>
        private uint _pendingPropertyMask;

        /// <summary>
        /// Set when X, Y or rotation changed since the last geometry write; the timer tick and the
        /// flush both check and clear it, so one edit is written at most once.
        /// </summary>
        private bool _geometryDirty;

        private readonly ToolTip _tip = new ToolTip
        {
            ShowAlways = true,
            InitialDelay = 80,
            ReshowDelay = 60,
            AutoPopDelay = 14000,
        };

        /// <summary>
        /// int.MinValue means no layout pass has run yet, so RelayoutSidebarWidths skips its
        /// small-change shortcut and always applies widths.
        /// </summary>
        private int _lastRelayoutSidebarInner = int.MinValue;

        /// <summary>Batched IPC — avoids flooding PowerPoint as users drag sliders / numeric spinners.</summary>
        private readonly Timer _pptPropertyTimer = new Timer { Interval = 55 };
        /// <summary>
        /// Separate debounce for position and rotation, which are written together in one binder
        /// call.
        /// </summary>
        private readonly Timer _pptGeometryTimer = new Timer { Interval = 72 };

        internal DockedQuickPanelForm(
            Action<DockedQuickPanelCommandRef> onCommand,
            Action<int> onWidthCommitted,
            Action onOpenSettingsDialog,
            Action onUserDismissClose,
            Func<Application> getApp)
        {
            // Every callback is required; a null argument throws before any control is built.
            _onCommand = onCommand ?? throw new ArgumentNullException(nameof(onCommand));
            _onWidthCommitted = onWidthCommitted ?? throw new ArgumentNullException(nameof(onWidthCommitted));
            _onOpenSettingsDialog = onOpenSettingsDialog ?? throw new ArgumentNullException(nameof(onOpenSettingsDialog));
            _onUserDismissClose = onUserDismissClose ?? throw new ArgumentNullException(nameof(onUserDismissClose));
            _getApp = getApp ?? throw new ArgumentNullException(nameof(getApp));

            Text = UiLanguageStore.UiText("快捷工具", "Shortcut tools");

            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowIcon = false;
            ShowInTaskbar = false;

            // The 218 px minimum width is also the lower bound that ApplySettingsSnapshot clamps
            // the stored width to.
            MinimumSize = new Size(218, 300);
            StartPosition = FormStartPosition.Manual;

            Font = UiTheme.DefaultUiFont;
            // TopMost, together with ShowWithoutActivation, keeps the panel above ordinary windows
            // without taking focus when it is shown.
            TopMost = true;
            DoubleBuffered = false;

            _header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 40,
                BackColor = UiTheme.Surface,
                Padding = new Padding(0, 0, 8, 0),
            };

            // A 4 px accent strip sits on the header's left edge, and the 1 px bottom rule
            // separates the header from the scroll area.
            var strip = new Panel
            {
                Width = 4,
                Dock = DockStyle.Left,
                BackColor = UiTheme.DockedSectionTitle,
            };
            var bottomRule = new Panel { Height = 1, Dock = DockStyle.Bottom, BackColor = UiTheme.BorderSubtle };
            _header.Controls.Add(bottomRule);
            _header.Controls.Add(strip);

            var title = new Label
            {
                AutoSize = true,
                Text = UiLanguageStore.UiText("快捷工具", "Shortcut tools"),
                Font = new Font(Font.FontFamily, 10, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = UiTheme.TextPrimary,
                BackColor = UiTheme.Surface,
                Location = new Point(10, 10),
            };

            var btnDismiss = new Button
            {
                Text = "✕",
                Size = new Size(28, 24),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TabStop = true,
            };
            UiTheme.StyleSecondaryButton(btnDismiss);
            btnDismiss.FlatStyle = FlatStyle.Flat;
            // The header close button uses the same dismiss callback as a title-bar close.
            btnDismiss.Click += (_, __) => _onUserDismissClose();

            var btnSettings = new Button
            {
                Text = UiLanguageStore.UiText("设置…", "Settings"),
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TabStop = true,
            };
            UiTheme.StyleSecondaryButton(btnSettings);
            btnSettings.Click += (_, __) => _onOpenSettingsDialog();

            // Fills the area below the header and scrolls when the sections are taller than the
            // window. Its horizontal padding (8 left, 10 right, 18 in total) is subtracted when
            // the inner column width is computed.
            _scrollShell = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.DockedPanelScrollBack,
                Padding = new Padding(8, 8, 10, 10),
                AutoScroll = true,
            };

            _sidebarColumn = new FlowLayoutPanel
            {
                Dock = DockStyle.None,
            };
            // Placed by hand at the padding origin because the column is not docked. GrowAndShrink
            // auto-sizing lets its height follow the sections, while its width is forced by the
            // sync and relayout methods.
            _sidebarColumn.Location = new Point(_scrollShell.Padding.Left, _scrollShell.Padding.Top);
            _sidebarColumn.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            _sidebarColumn.AutoSize = true;
            _sidebarColumn.FlowDirection = FlowDirection.TopDown;
            _sidebarColumn.WrapContents = false;
            _sidebarColumn.Padding = Padding.Empty;
            _sidebarColumn.Margin = Padding.Empty;
            _sidebarColumn.BackColor = UiTheme.DockedPanelScrollBack;

            _scrollShell.Controls.Add(_sidebarColumn);
            _scrollShell.Resize += ScrollShellOnResize;

            // The sections must exist before ApplySettingsSnapshot runs, because it calls
            // SyncFromSelection, which uses the slider and spinner fields directly.
            BuildFixedToolbarSections();

            // The header buttons are anchored right, but their positions are recomputed on every
            // header resize. They are also placed once right after being added, when they first
            // have a parent.
            _header.Resize += (_, __) => LayoutHeaderChrome(title, btnDismiss, btnSettings);

            _header.Controls.Add(title);
            _header.Controls.Add(btnSettings);
            _header.Controls.Add(btnDismiss);
            LayoutHeaderChrome(title, btnDismiss, btnSettings);

            // The fill shell is added before the top-docked header because WinForms docks the
            // last-added control first. This order lets the header take the top 40 px and the
            // shell take the rest.
            Controls.Add(_scrollShell);
            Controls.Add(_header);

            // At load the shell has its real client size, so the widths computed during
            // construction are recalculated.
            Load += (_, __) =>
            {
                SyncSidebarColumnWidthToScrollShell();
                RelayoutSidebarWidths();
            };
            // ResizeEnd fires once after the user finishes a drag-resize, so the width is
            // committed once rather than at every intermediate size.
            ResizeEnd += (_, __) =>
            {
                try
                {
                    _onWidthCommitted(Width);
                }
                catch
                {
                    /* ignore */
                }
            };

            // BackColor is assigned after ApplyFormChrome, so the scroll background colour is the
            // one left on the form.
            UiTheme.ApplyFormChrome(this);
            BackColor = UiTheme.DockedPanelScrollBack;

            // Applies the stored width and reads the current selection. _syncSuppress is raised
            // during that read, and the timer ticks are wired only afterwards, so nothing is
            // queued at startup.
            ApplySettingsSnapshot(DockedQuickPanelSettingsStore.Load());

            _pptPropertyTimer.Tick += OnPptPropertyCommitTick;
            _pptGeometryTimer.Tick += OnPptGeometryCommitTick;
            SyncSidebarColumnWidthToScrollShell();
        }

        /// <summary>
        /// Keeps the column width and every section width in step with the scroll shell's client
        /// area.
        /// </summary>
        private void ScrollShellOnResize(object sender, EventArgs e)
        {
            SyncSidebarColumnWidthToScrollShell();
            RelayoutSidebarWidths();
        }

        /// <summary>
        /// Positions the column at the shell padding and sets its width. A shell narrower than 32
        /// px, as before the first layout, falls back to the form client width minus 18 px of
        /// padding and 8 px more. The result never drops below 180; for example, a 260 px shell
        /// gives 242.
        /// </summary>
        private void SyncSidebarColumnWidthToScrollShell()
        {
            // Covers calls that arrive before the constructor has assigned these fields.
            if (_scrollShell == null || _sidebarColumn == null)
                return;

            var pad = _scrollShell.Padding;
            var W = _scrollShell.ClientSize.Width;
            if (W < 32)
                W = Math.Max(32, ClientSize.Width - pad.Horizontal - 8);

            var innerW = Math.Max(180, W - pad.Horizontal);
            _sidebarColumn.Left = pad.Left;
            _sidebarColumn.Top = pad.Top;
            _sidebarColumn.Width = innerW;
        }

        /// <summary>
        /// Timers are stopped before they are disposed, so no further tick reaches handlers that
        /// read the editors.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try { _pptPropertyTimer.Stop(); } catch { /* ignore */ }
                try { _pptGeometryTimer.Stop(); } catch { /* ignore */ }
                _pptPropertyTimer.Dispose();
                _pptGeometryTimer.Dispose();
                _tip.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shown without activation, so opening or refreshing the panel leaves keyboard focus in
        /// the window that had it.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        /// <summary>
        /// Copies position, rotation, brightness, opacity and line weight from the current
        /// selection into the editors. Each group is enabled only when its binder read succeeds;
        /// otherwise it is disabled and keeps its previous values on screen.
        /// </summary>
        internal void SyncFromSelection(Application app)
        {
            if (app == null)
                return;

            // Raised for the whole refresh, so value changes made here are not mirrored or
            // scheduled as writes back to PowerPoint.
            _syncSuppress = true;
            try
            {
                try
                {
                    // Pending edits are dropped rather than flushed, because the selection may
                    // have changed and a queued value would otherwise land on the newly selected
                    // shapes.
                    _pptPropertyTimer.Stop();
                    _pendingPropertyMask = 0;
                    _pptGeometryTimer.Stop();
                    _geometryDirty = false;
                }
                catch
                {
                    /* ignore */
                }

                SuspendLayout();
                try
                {
                    // The three geometry spinners share one enabled state because
                    // ExecuteGeometryCommit writes them together.
                    bool hasGeo = DockToolbarSelectionBinder.TryReadPrimaryGeometry(
                        app, out var left, out var top, out var rot);
                    if (hasGeo)
                    {
                        _numLeft.Enabled = _numTop.Enabled = _numRot.Enabled = true;
                        // Read values outside the spinner ranges are clamped; for example, a
                        // rotation read as 360 shows as 359.9.
                        ApplyNumericIfChanged(_numLeft, (decimal)left);
                        ApplyNumericIfChanged(_numTop, (decimal)top);
                        ApplyNumericIfChanged(_numRot, (decimal)rot);
                    }
                    else
                    {
                        _numLeft.Enabled = _numTop.Enabled = _numRot.Enabled = false;
                    }

                    if (DockToolbarSelectionBinder.TryReadPictureBrightnessUi(app, out var bri))
                    {
                        _tbBrightness.Enabled = _numBrightness.Enabled = true;
                        ApplyTrackIfChanged(_tbBrightness, bri);
                        // The spinner copies the trackbar value after it has been clamped to
                        // 0–100, so both show the same number.
                        ApplyNumericIfChanged(_numBrightness, _tbBrightness.Value);
                    }
                    else
                    {
                        _tbBrightness.Enabled = _numBrightness.Enabled = false;
                    }

                    if (DockToolbarSelectionBinder.TryReadFillOpaquePercent(app, out var opa))
                    {
                        _tbOpacity.Enabled = _numOpacity.Enabled = true;
                        ApplyTrackIfChanged(_tbOpacity, opa);
                        ApplyNumericIfChanged(_numOpacity, _tbOpacity.Value);
                    }
                    else
                    {
                        _tbOpacity.Enabled = _numOpacity.Enabled = false;
                    }

                    if (DockToolbarSelectionBinder.TryReadLineWeightPt(app, out var lw))
                    {
                        // The line-weight slider counts tenths of a point (0–240 ticks = 0–24 pt).
                        // Example: 1.25 pt × 10 = 12.5, which rounds away from zero to tick 13,
                        // while the spinner keeps the exact 1.25.
                        var tick = (int)Math.Round(lw * 10m, MidpointRounding.AwayFromZero);
                        tick = ClampInt(tick, _tbLineWeight.Minimum, _tbLineWeight.Maximum);
                        _tbLineWeight.Enabled = _numLineWeight.Enabled = true;
                        ApplyTrackIfChanged(_tbLineWeight, tick);
                        ApplyNumericIfChanged(_numLineWeight, ClampDec(lw, _numLineWeight.Minimum, _numLineWeight.Maximum));
                    }
                    else
                    {
                        _tbLineWeight.Enabled = _numLineWeight.Enabled = false;
                    }
                }
                finally
                {
                    // performLayout is false because only values and enabled states changed, so no
                    // layout pass is forced here.
                    ResumeLayout(performLayout: false);
                }
            }
            finally
            {
                _syncSuppress = false;
            }
        }

        /// <summary>
        /// Clamps the stored width to between MinimumSize.Width and 520, using 246 when the stored
        /// value is zero or negative (600 → 520, 100 → 218, 0 → 246). It then resizes the sections
        /// and refreshes the editors from the selection. Null settings change nothing.
        /// </summary>
        internal void ApplySettingsSnapshot(DockedQuickPanelUserSettings s)
        {
            if (s == null)
                return;

            Width = Math.Max(MinimumSize.Width, Math.Min(520, s.PanelWidthPx <= 0 ? 246 : s.PanelWidthPx));
            _lastRelayoutSidebarInner = int.MinValue; /* force relayout after width change */
            RelayoutSidebarWidths();
            SyncFromSelection(_getApp());
        }

        /// <summary>
        /// Both size overrides lay the sections out again; the 3 px threshold in
        /// RelayoutSidebarWidths makes the repeated calls cheap.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            RelayoutSidebarWidths();
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            RelayoutSidebarWidths();
            base.OnClientSizeChanged(e);
        }

        /// <summary>
        /// A close reported as UserClosing is cancelled and handed to the dismiss callback, so the
        /// form stays alive and the callback decides what happens next. A close with any other
        /// reason goes through normally.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                _onUserDismissClose();
                return;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Adds the three fixed sections to the column in display order: z-order icons, quick-align
        /// icons, then the geometry and slider panel.
        /// </summary>
        private void BuildFixedToolbarSections()
        {
            // The z-order grid has four commands in 2 columns, so it has 2 rows.
            _sidebarColumn.Controls.Add(
                MakeToolbarSectionOuter(UiLanguageStore.UiText("调整图层", "Z-order"),
                    MakeIconGrid(
                        new[]
                        {
                            DockedQuickPanelCatalog.MakePluginShortcut("z_front", "置于顶层", "Bring to front"),
                            DockedQuickPanelCatalog.MakePluginShortcut("z_back", "置于底层", "Send to back"),
                            DockedQuickPanelCatalog.MakePluginShortcut("dock_z_forward", "上移一层", "Bring forward"),
                            DockedQuickPanelCatalog.MakePluginShortcut("dock_z_backward", "下移一层", "Send backward"),
                        },
                        columns: 2,
                        minWidthPx: 182)));

            // Twelve commands in row-major order for a 4-column grid. Row 0 holds horizontal
            // alignment and distribution, row 1 vertical alignment and distribution, and row 2
            // sizing, lock and the mixed-selection tip.
            var alignCmds = new[]
            {
                DockedQuickPanelCatalog.MakePluginShortcut("align_left", "左对齐", "Align left"),
                DockedQuickPanelCatalog.MakePluginShortcut("align_center_v", "水平居中", "Center H"),
                DockedQuickPanelCatalog.MakePluginShortcut("align_right", "右对齐", "Align right"),
                DockedQuickPanelCatalog.MakePluginShortcut("dist_h", "横向分布", "Distribute H"),
                DockedQuickPanelCatalog.MakePluginShortcut("align_top", "顶端对齐", "Align top"),
                DockedQuickPanelCatalog.MakePluginShortcut("align_center_h", "垂直居中", "Center V"),
                DockedQuickPanelCatalog.MakePluginShortcut("align_bottom", "底端对齐", "Align bottom"),
                DockedQuickPanelCatalog.MakePluginShortcut("dist_v", "纵向分布", "Distribute V"),
                DockedQuickPanelCatalog.MakePluginShortcut("uniform_w", "统一宽度", "Uniform width"),
                DockedQuickPanelCatalog.MakePluginShortcut("uniform_h", "统一高度", "Uniform height"),
                DockedQuickPanelCatalog.MakePluginShortcut("lock_toggle", "锁定/解锁", "Lock toggle"),
                DockedQuickPanelCatalog.MakePluginShortcut("floating_mixed_tip", "混合选区说明", "Mixed selection tip"),
            };

            _sidebarColumn.Controls.Add(
                MakeToolbarSectionOuter(
                    UiLanguageStore.UiText("快速对齐", "Quick align"),
                    MakeIconGrid(alignCmds, columns: 4, minWidthPx: 246)));

            // Added directly rather than through MakeToolbarSectionOuter, so this panel has no
            // title and its holder has a single child.
            _sidebarColumn.Controls.Add(MakeGeometryAndSlidersPanel());
        }

        /// <summary>
        /// Builds a bordered two-column table with three label and spinner rows for X, Y and
        /// rotation, then three full-width slider rows from AddSliderRow, each tied to its own
        /// property bit.
        /// </summary>
        private Panel MakeGeometryAndSlidersPanel()
        {
            var root = new Panel
            {
                AutoSize = true,
                Margin = new Padding(0, 10, 0, 0),
                BackColor = UiTheme.Surface,
                Padding = new Padding(10, 10, 12, 12),
                BorderStyle = BorderStyle.FixedSingle,
            };

            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 7,
                BackColor = UiTheme.Surface,
                Padding = Padding.Empty,
            };
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            // r advances with each row added, including inside AddSliderRow through ref, so rows
            // 0–2 hold geometry and rows 3–5 hold the sliders.
            int r = 0;
            _numLeft = MakeCoordNumeric();
            _numTop = MakeCoordNumeric();
            // Rotation runs from 0 to 359.9 in 0.5° steps.
            _numRot = new NumericUpDown
            {
                DecimalPlaces = 1, Increment = 0.5m, Minimum = 0, Maximum = 359.9m,
                Width = 120,
            };
            stack.Controls.Add(MakePropLabel(UiLanguageStore.UiText("X (pt)", "X (pt)")), 0, r);
            stack.Controls.Add(_numLeft, 1, r++);
            stack.Controls.Add(MakePropLabel(UiLanguageStore.UiText("Y (pt)", "Y (pt)")), 0, r);
            stack.Controls.Add(_numTop, 1, r++);
            stack.Controls.Add(MakePropLabel(UiLanguageStore.UiText("旋转 (°)", "Rotation (°)")), 0, r);
            stack.Controls.Add(_numRot, 1, r++);

            // The geometry spinners use a debounce separate from the sliders because position and
            // rotation are applied in one binder call.
            WireGeometryApply(_numLeft);
            WireGeometryApply(_numTop);
            WireGeometryApply(_numRot);

            _tbOpacity = new TrackBar
            {
                Minimum = 0, Maximum = 100,
                TickStyle = TickStyle.None, AutoSize = false, Height = 28,
                Dock = DockStyle.Fill, Margin = new Padding(0, 2, 0, 2),
                BackColor = UiTheme.Surface,
            };
            _numOpacity = MakePercentNumeric();

            _tbBrightness = new TrackBar
            {
                Minimum = 0, Maximum = 100,
                TickStyle = TickStyle.None, Height = 28, Dock = DockStyle.Fill,
                Margin = new Padding(0, 2, 0, 2),
                BackColor = UiTheme.Surface,
            };
            _numBrightness = MakePercentNumeric();

            // 240 ticks in tenths of a point mirror the 0–24 pt spinner, and LargeChange 10 moves
            // one whole point.
            _tbLineWeight = new TrackBar
            {
                Minimum = 0, Maximum = 240,
                TickStyle = TickStyle.None, Height = 28, Dock = DockStyle.Fill,
                LargeChange = 10, SmallChange = 1,
                Margin = new Padding(0, 2, 0, 2),
                BackColor = UiTheme.Surface,
            };
            _numLineWeight = new NumericUpDown
            {
                DecimalPlaces = 2, Increment = 0.05m, Minimum = 0, Maximum = 24,
                Width = 64,
            };

            AddSliderRow(stack, ref r, UiLanguageStore.UiText("不透明度", "Opacity"), _tbOpacity, _numOpacity, PptPropOpacity);
            AddSliderRow(stack, ref r, UiLanguageStore.UiText("亮度", "Brightness"), _tbBrightness, _numBrightness, PptPropBrightness);
            AddSliderRow(stack, ref r, UiLanguageStore.UiText("线宽 (pt)", "Line (pt)"), _tbLineWeight, _numLineWeight, PptPropLineWeight);

            UiTheme.StyleNumericUpDown(_numLeft);
            UiTheme.StyleNumericUpDown(_numTop);
            UiTheme.StyleNumericUpDown(_numRot);
            UiTheme.StyleNumericUpDown(_numOpacity);
            UiTheme.StyleNumericUpDown(_numBrightness);
            UiTheme.StyleNumericUpDown(_numLineWeight);

            root.Controls.Add(stack);
            return root;
        }

        /// <summary>
        /// Coordinates are in points with two decimals; ±50000 bounds both what the user can enter
        /// and what read values are clamped to.
        /// </summary>
        private static NumericUpDown MakeCoordNumeric() => new NumericUpDown
        {
            DecimalPlaces = 2,
            Minimum = -50000, Maximum = 50000,
            Increment = 1,
            Width = 120,
        };

        /// <summary>
        /// A whole-number 0–100 spinner that matches the opacity and brightness trackbars one to
        /// one.
        /// </summary>
        private static NumericUpDown MakePercentNumeric() => new NumericUpDown
        {
            Minimum = 0, Maximum = 100,
            Width = 52,
        };

        /// <summary>
        /// Puts the label, trackbar and spinner in one nested row that spans both columns of stack,
        /// then advances row. It also wires two-way sync between trackbar and spinner, and
        /// debounced commits tagged with pptPropertyMask.
        /// </summary>
        private void AddSliderRow(
            TableLayoutPanel stack,
            ref int row,
            string label,
            TrackBar tb,
            NumericUpDown num,
            uint pptPropertyMask)
        {
            var wrap = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 3,
                RowCount = 1,
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Surface,
                Margin = new Padding(0, 2, 0, 2),
            };
            wrap.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            wrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            wrap.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            wrap.Controls.Add(MakePropLabel(label), 0, 0);
            wrap.Controls.Add(tb, 1, 0);
            wrap.Controls.Add(num, 2, 0);
            stack.SetColumnSpan(wrap, 2);
            stack.Controls.Add(wrap, 0, row++);

            // Mouse-up or focus loss on either control writes pending changes at once instead of
            // waiting for the timer.
            tb.MouseUp += (_, __) => FlushPptPropertyCommits();
            tb.Leave += (_, __) => FlushPptPropertyCommits();
            num.MouseUp += (_, __) => FlushPptPropertyCommits();
            num.Leave += (_, __) => FlushPptPropertyCommits();

            // Trackbar to spinner: the guard stops the spinner's own ValueChanged from echoing
            // back. For line weight the tick is divided by 10, so tick 13 becomes 1.3 pt.
            tb.ValueChanged += (_, __) =>
            {
                if (_syncSuppress)
                    return;
                _syncSuppress = true;
                try
                {
                    num.Value = ClampDec(ReferenceEquals(tb, _tbLineWeight) ? tb.Value / 10m : tb.Value, num.Minimum, num.Maximum);
                }
                finally
                {
                    _syncSuppress = false;
                }
                // Called after the guard is lowered, because SchedulePptPropertyCommit ignores
                // calls made while it is raised. During SyncFromSelection the early return above
                // means nothing is scheduled.
                SchedulePptPropertyCommit(pptPropertyMask);
            };
            // Spinner to trackbar: line weight is multiplied by 10 and rounded away from zero
            // (0.25 pt → 2.5 → tick 3). Percent rows round to the nearest whole number, with
            // halves going away from zero. The result is then clamped to the trackbar range.
            num.ValueChanged += (_, __) =>
            {
                if (_syncSuppress)
                    return;
                _syncSuppress = true;
                try
                {
                    if (ReferenceEquals(tb, _tbLineWeight))
                        tb.Value = ClampInt(
                            (int)Math.Round(num.Value * 10m, MidpointRounding.AwayFromZero),
                            tb.Minimum,
                            tb.Maximum);
                    else
                        tb.Value = ClampInt((int)Math.Round(num.Value, MidpointRounding.AwayFromZero), tb.Minimum, tb.Maximum);
                }
                finally
                {
                    _syncSuppress = false;
                }
                SchedulePptPropertyCommit(pptPropertyMask);
            };
        }

        /// <summary>
        /// Adds the property bit and restarts the timer, so continuous changes keep postponing the
        /// write until 55 ms pass with no change.
        /// </summary>
        private void SchedulePptPropertyCommit(uint mask)
        {
            if (_syncSuppress)
                return;
            _pendingPropertyMask |= mask;
            _pptPropertyTimer.Stop();
            _pptPropertyTimer.Start();
        }

        /// <summary>
        /// Writes at once if any bits are pending; otherwise it only cancels the timer.
        /// </summary>
        private void FlushPptPropertyCommits()
        {
            _pptPropertyTimer.Stop();
            if (_pendingPropertyMask != 0)
                ExecutePendingPptPropertyCommits();
        }

        /// <summary>
        /// The repeating timer is stopped on its first tick, so it fires once per burst of changes.
        /// </summary>
        private void OnPptPropertyCommitTick(object sender, EventArgs e)
        {
            _pptPropertyTimer.Stop();
            ExecutePendingPptPropertyCommits();
        }

        /// <summary>
        /// The mask is copied and cleared before the writes, so the bits are consumed even if the
        /// application getter returns null or a binder call throws.
        /// </summary>
        private void ExecutePendingPptPropertyCommits()
        {
            if (_syncSuppress)
                return;

            var mask = _pendingPropertyMask;
            _pendingPropertyMask = 0;
            if (mask == 0)
                return;

            var app = _getApp();
            if (app == null)
                return;
            // One try wraps all three writes, so an exception from one binder call is swallowed
            // and skips the writes after it in the same mask.
            try
            {
                // Opacity and brightness are sent as trackbar integers, while line weight uses the
                // spinner value so its 0.05 pt precision reaches the binder.
                if ((mask & PptPropOpacity) != 0)
                    DockToolbarSelectionBinder.TryApplyFillOpaquePercent(app, _tbOpacity.Value);
                if ((mask & PptPropBrightness) != 0)
                    DockToolbarSelectionBinder.ApplyPictureBrightnessUiToSelection(app, _tbBrightness.Value);
                if ((mask & PptPropLineWeight) != 0)
                    DockToolbarSelectionBinder.TryApplyLineWeightPt(app, _numLineWeight.Value);
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// The geometry spinners share one dirty flag. Each value change restarts the 72 ms timer,
        /// and mouse-up or focus loss writes at once.
        /// </summary>
        private void WireGeometryApply(NumericUpDown nud)
        {
            nud.ValueChanged += (_, __) =>
            {
                if (_syncSuppress)
                    return;
                ScheduleGeometryCommit();
            };

            nud.MouseUp += (_, __) => FlushGeometryCommit();
            nud.Leave += (_, __) => FlushGeometryCommit();
        }

        /// <summary>
        /// Marks geometry dirty and restarts the timer, so a burst of spin clicks leads to a single
        /// write of the last values.
        /// </summary>
        private void ScheduleGeometryCommit()
        {
            if (_syncSuppress)
                return;
            _geometryDirty = true;
            _pptGeometryTimer.Stop();
            _pptGeometryTimer.Start();
        }

        /// <summary>
        /// The flag is cleared before writing, so a second flush for the same edit, such as
        /// mouse-up followed by focus loss, does nothing.
        /// </summary>
        private void FlushGeometryCommit()
        {
            _pptGeometryTimer.Stop();
            if (!_geometryDirty)
                return;
            _geometryDirty = false;
            ExecuteGeometryCommit();
        }

        /// <summary>
        /// Timer-driven counterpart of FlushGeometryCommit; both paths clear _geometryDirty, so
        /// whichever runs first does the write.
        /// </summary>
        private void OnPptGeometryCommitTick(object sender, EventArgs e)
        {
            _pptGeometryTimer.Stop();
            if (!_geometryDirty)
                return;
            _geometryDirty = false;
            ExecuteGeometryCommit();
        }

        /// <summary>
        /// Writes X, Y and rotation together, converted to double and float for the binder. A null
        /// application or any binder exception leaves the selection unchanged.
        /// </summary>
        private void ExecuteGeometryCommit()
        {
            if (_syncSuppress)
                return;
            var app = _getApp();
            if (app == null)
                return;
            try
            {
                DockToolbarSelectionBinder.TryApplyPrimaryGeometry(
                    app, (double)_numLeft.Value, (double)_numTop.Value, (float)_numRot.Value);
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// The 92 px minimum width lines up the value column across the geometry rows and the
        /// slider rows.
        /// </summary>
        private static Label MakePropLabel(string text) => new Label
        {
            Text = text,
            AutoSize = true,
            ForeColor = UiTheme.TextSecondary,
            Margin = new Padding(4, 6, 10, 0),
            Padding = Padding.Empty,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            MinimumSize = new Size(92, 0),
        };

        /// <summary>
        /// Wraps a body under a bold title and a 2 px rule. Children are added in the order title,
        /// rule, body, and ResizeSectionHolder relies on that order to find them by index.
        /// </summary>
        private Panel MakeToolbarSectionOuter(string sectionTitleZh, Control body)
        {
            var holder = new Panel
            {
                AutoSize = true,
                Margin = new Padding(0, 8, 0, 0),
                BackColor = UiTheme.DockedPanelScrollBack,
                Padding = new Padding(0, 0, 0, 2),
            };

            var head = new Label
            {
                Text = sectionTitleZh,
                AutoSize = true,
                Margin = new Padding(6, 0, 6, 6),
                ForeColor = UiTheme.DockedSectionTitle,
                Font = new Font(Font.FontFamily, 10, FontStyle.Bold, GraphicsUnit.Point),
            };
            head.Location = new Point(0, 0);

            var sectionRule = new Panel
            {
                Height = 2,
                BackColor = UiTheme.DockedSectionRuleLine,
                Margin = Padding.Empty,
            };

            // Initial position only; Relayout below moves the body under the rule.
            body.Location = new Point(0, head.Bottom + 2);
            body.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            holder.Controls.Add(head);
            holder.Controls.Add(sectionRule);
            holder.Controls.Add(body);

            // Stacks the title, the rule 4 px below it and the body 8 px below the rule, at a
            // width of at least 164. It then sizes the holder to the body's bottom plus its 2 px
            // bottom padding.
            void Relayout()
            {
                var inner = Math.Max(164, InnerColumnWidthPx());
                sectionRule.Left = 0;
                sectionRule.Top = head.Bottom + 4;
                sectionRule.Width = inner;
                body.Left = 0;
                body.Top = sectionRule.Bottom + 8;
                body.Width = inner;
                holder.Height = body.Bottom + holder.Padding.Vertical;
            }

            // Runs again whenever the holder itself is resized, for example when
            // RelayoutSidebarWidths sets its width.
            holder.Resize += (_, __) => Relayout();
            Relayout();
            return holder;
        }

        /// <summary>
        /// Places command buttons row by row in an equal-width table inside a bordered, auto-sizing
        /// flow panel; ResizeSectionHolder later expects this flow-panel-around-table nesting.
        /// </summary>
        private FlowLayoutPanel MakeIconGrid(IReadOnlyList<DockedQuickPanelCommandRef> cmds, int columns, int minWidthPx)
        {
            var table = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = columns,
                RowCount = (cmds.Count + columns - 1) / columns,
                Margin = Padding.Empty,
                Padding = new Padding(4, 2, 4, 4),
                BackColor = UiTheme.Surface,
                MinimumSize = new Size(minWidthPx, 0),
            };
            for (int c = 0; c < columns; c++)
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (int r = 0; r < cmds.Count; r++)
                table.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            int idx = 0;
            foreach (var cmd in cmds)
            {
                // Index 5 in a 4-column grid lands at row 1, column 1.
                int row = idx / columns;
                int col = idx % columns;
                table.Controls.Add(MakeIconButton(cmd), col, row);
                idx++;
            }

            var wrap = new FlowLayoutPanel
            {
                WrapContents = false,
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(8, 8, 8, 10),
                BackColor = UiTheme.Surface,
                BorderStyle = BorderStyle.FixedSingle,
            };
            wrap.Controls.Add(table);
            return wrap;
        }

        /// <summary>
        /// Gives every section the inner column width. The pass is skipped when the width changed
        /// by less than 3 px since the last one, unless _lastRelayoutSidebarInner still holds its
        /// int.MinValue marker.
        /// </summary>
        private void RelayoutSidebarWidths()
        {
            var inner = InnerColumnWidthPx();
            if (Math.Abs(inner - _lastRelayoutSidebarInner) < 3 && _lastRelayoutSidebarInner != int.MinValue)
                return;
            _lastRelayoutSidebarInner = inner;

            foreach (Control c in _sidebarColumn.Controls)
            {
                c.Width = inner;
                // A child that is not a Panel becomes null, and ResizeSectionHolder ignores it.
                ResizeSectionHolder(c as Panel, inner);
            }

            try
            {
                _sidebarColumn.Width = inner;
            }
            catch
            {
                /* ignore */
            }
        }

        /// <summary>
        /// Identifies a section by the order and types of its children. Titled sections (label,
        /// rule, then a flow panel wrapping a table) take the first branch. The geometry panel's
        /// holder contains only its table, so it returns at the first check and keeps just the
        /// width set by the caller.
        /// </summary>
        private void ResizeSectionHolder(Panel holder, int inner)
        {
            if (holder == null || holder.Controls.Count < 2)
                return;

            if (holder.Controls.Count >= 3)
            {
                if (holder.Controls[0] is Label head && holder.Controls[1] is Panel sectionRule && holder.Controls[2] is FlowLayoutPanel flow2
                    && flow2.Controls.Count > 0)
                {
                    if (!(flow2.Controls[0] is TableLayoutPanel tl2))
                        return;

                    // The table's minimum width makes its percent columns stretch across the
                    // column, with at least 164 px.
                    tl2.MinimumSize = new Size(Math.Max(164, inner), 0);

                    sectionRule.Left = 0;
                    sectionRule.Top = head.Bottom + 4;
                    sectionRule.Width = inner;
                    flow2.Left = 0;
                    flow2.Top = sectionRule.Bottom + 8;
                    flow2.Width = inner;
                    holder.Height = flow2.Bottom + holder.Padding.Vertical;
                    return;
                }
            }

            if (holder.Controls.Count >= 2)
            {
                if (holder.Controls[0] is Label head
                    && holder.Controls[1] is FlowLayoutPanel flow
                    && flow.Controls.Count > 0)
                {
                    if (!(flow.Controls[0] is TableLayoutPanel tl))
                        return;

                    tl.MinimumSize = new Size(Math.Max(164, inner), 0);
                    flow.Width = inner;
                    flow.Left = 0;
                    flow.Top = head.Bottom + 2;
                    holder.Height = flow.Bottom + holder.Padding.Vertical + head.Height;
                    return;
                }
            }

            if (holder.Controls.Count >= 2 && holder.Controls[1] is TableLayoutPanel root)
            {
                root.Width = inner;
                holder.Height = root.Bottom + holder.Padding.Vertical + holder.Controls[0].Height + 8;
                return;
            }

            if (holder.Controls.Count >= 1 && holder.Controls[0] is TableLayoutPanel tl0)
            {
                tl0.Width = inner - holder.Padding.Horizontal;
                holder.Height = tl0.Bottom + holder.Padding.Vertical + 8;
            }
        }

        /// <summary>
        /// Returns the scroll shell's client width minus its 18 px horizontal padding. While the
        /// shell is 24 px or narrower, the form's client width minus 32 is used instead. The result
        /// is never below 180; for example, a 260 px shell gives 242.
        /// </summary>
        private int InnerColumnWidthPx()
        {
            var pad = _scrollShell?.Padding ?? Padding.Empty;
            int w = _scrollShell != null && _scrollShell.ClientSize.Width > 24
                ? _scrollShell.ClientSize.Width - pad.Horizontal
                : Math.Max(180, this.ClientSize.Width - 32);
            return Math.Max(180, w);
        }

        /// <summary>
        /// Builds a 36×36 image-only button whose accessible name and tooltip use the command label
        /// in the current UI language.
        /// </summary>
        private Button MakeIconButton(DockedQuickPanelCommandRef cmd)
        {
            var source = RibbonImageProvider.GetBitmapForDockedCommand(cmd);
            Bitmap bmp = null;
            if (source != null)
            {
                try
                {
                    // Uses a clone of the provider's bitmap; if cloning throws, the provider's
                    // instance is used as it is.
                    bmp = (Bitmap)source.Clone();
                }
                catch
                {
                    bmp = source;
                }
            }

            var btn = new Button
            {
                Size = new Size(36, 36),
                Image = bmp,
                ImageAlign = ContentAlignment.MiddleCenter,
                Margin = new Padding(2, 2, 3, 2),
                TabStop = true,
                Text = string.Empty,
                AccessibleName = UiLanguageStore.UiText(cmd.LabelZh, cmd.LabelEn),
            };
            var tipTxt = UiLanguageStore.UiText(cmd.LabelZh, cmd.LabelEn);
            _tip.SetToolTip(btn, tipTxt);
            // Command exceptions are shown in a message box instead of escaping the click event.
            btn.Click += (_, __) =>
            {
                try
                {
                    _onCommand(cmd);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "FireLorvara");
                }
            };
            UiTheme.StyleDockedSidebarIconButton(btn);
            return btn;
        }

        /// <summary>
        /// Puts the dismiss button 4 px from the header's right edge and the settings button 4 px
        /// to its left, and centres all three vertically. For example, a 40 px header and a 24 px
        /// button give a top of 8. Nothing moves while the buttons have no parent.
        /// </summary>
        private static void LayoutHeaderChrome(Label title, Button btnDismiss, Button btnSettings)
        {
            var parent = btnDismiss.Parent;
            int headH = parent?.Height ?? 32;
            if (parent == null)
                return;
            btnDismiss.Left = parent.Width - btnDismiss.Width - 4;
            btnDismiss.Top = (headH - btnDismiss.Height) / 2;
            btnSettings.Left = btnDismiss.Left - btnSettings.Width - 4;
            btnSettings.Top = (headH - btnSettings.Height) / 2;
            title.Left = 10;
            title.Top = (headH - title.Height + 2) / 2;
        }

        /// <summary>
        /// If lo exceeds hi, lo is returned because it is checked first; ClampDec behaves the same
        /// way.
        /// </summary>
        private static int ClampInt(int v, int lo, int hi)
        {
            if (v < lo)
                return lo;
            return v > hi ? hi : v;
        }

        private static decimal ClampDec(decimal v, decimal lo, decimal hi)
        {
            if (v < lo)
                return lo;
            return v > hi ? hi : v;
        }

        /// <summary>
        /// Clamping avoids the ArgumentOutOfRangeException NumericUpDown throws outside
        /// Minimum–Maximum. Assigning only when the value differs avoids raising ValueChanged for a
        /// refresh that changes nothing.
        /// </summary>
        private void ApplyNumericIfChanged(NumericUpDown n, decimal value)
        {
            var clamped = ClampDec(value, n.Minimum, n.Maximum);
            if (n.Value != clamped)
                n.Value = clamped;
        }

        /// <summary>
        /// TrackBar.Value also throws outside Minimum–Maximum, so the value is clamped first and
        /// assigned only when it differs.
        /// </summary>
        private static void ApplyTrackIfChanged(TrackBar t, int value)
        {
            int clamped = ClampInt(value, t.Minimum, t.Maximum);
            if (t.Value != clamped)
                t.Value = clamped;
        }
    }
}
