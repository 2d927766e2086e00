/*
 * Lets the user choose which library commands are pinned to the floating bar, and for each pin
 * which selection types show it. The constructor loads the saved pins into a working list of
 * clones, and every later edit changes only that list. The left list is rebuilt from the catalog
 * search and hides commands that are already pinned; the right list and the checkbox panel show
 * the working pins. Checkbox edits are written into the pin held in _sceneEditPin. Nothing is
 * saved until CommitToStore writes the normalised list back to the settings store.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 用于管理悬浮条自定义快捷；功能区无法右键添加，故在此显式添加。
    /// 每项可勾选在哪些选区类型下显示（默认全部）。
    /// </summary>
    internal sealed class FloatingAddCommandPickerForm : Form
    {
        /// <summary>
        /// Upper bound on _working, enforced only in AddSelected; a loaded configuration with more
        /// entries is not trimmed.
        /// </summary>
        private const int MaxPinned = 20;

        private readonly ListView _available;
        private readonly ListView _pinned;
        private readonly TextBox _search;
        private readonly ComboBox _kindFilter;
        private readonly List<PinnedFloatingCommand> _working;
        private readonly Label _countHint;
        private readonly Panel _scenePanel;
        private readonly CheckBox[] _sceneChecks;
        /// <summary>
        /// Parallel to _sceneChecks and to the label array in the constructor: checkbox i edits bit
        /// _sceneBits[i], so all three must keep the same order and length.
        /// </summary>
        private readonly PinnedFloatingVisibleContexts[] _sceneBits;
        /// <summary>
        /// Set while code assigns Checked itself, so the CheckedChanged handlers do not write a
        /// half-updated set of boxes back into the pin.
        /// </summary>
        private bool _suppressSceneUi;
        /// <summary>当前正在编辑显示场景的已固定项（列表暂时无选中时仍能保存勾选）。</summary>
        private PinnedFloatingCommand _sceneEditPin;

        internal FloatingAddCommandPickerForm()
        {
            var cfg = FloatingToolPanelSettingsStore.Load();
            // Entries that are null or have a blank CmdId are dropped, and the rest are edited
            // only through their Clone() results, so the loaded config objects are not touched
            // before commit.
            _working = (cfg.PinnedCommands ?? new List<PinnedFloatingCommand>())
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.CmdId))
                .Select(p => p.Clone())
                .ToList();

            Text = UiLanguageStore.UiText("添加到悬浮条", "Add to floating bar");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(980, 620);
            AutoScaleMode = AutoScaleMode.Dpi;

            var hint = new Label
            {
                Dock = DockStyle.Top,
                Height = 44,
                Padding = new Padding(12, 8, 12, 2),
                Text = UiLanguageStore.UiText(
                    "可搜索全部命令；右侧勾选该快捷在哪些选区类型下显示（默认全部）。功能区无法右键添加。",
                    "Search commands; on the right, choose which selection types show each pin (default: all)."),
                ForeColor = UiTheme.TextPrimary
            };

            _search = new TextBox { Width = 280, Height = 28, Margin = new Padding(0, 4, 8, 4) };
            // Every keystroke rebuilds the available list through a new catalog search.
            _search.TextChanged += (_, __) => FillAvailable();

            _kindFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(0, 4, 8, 4) };
            _kindFilter.Items.Add(UiLanguageStore.UiText("全部", "All"));
            _kindFilter.Items.Add(UiLanguageStore.UiText("仅插件", "Plugin only"));
            _kindFilter.Items.Add(UiLanguageStore.UiText("仅原生", "Built-in only"));
            // Index 0 means no kind filter; FillAvailable reads indexes 1 and 2 as plugin-only and
            // built-in-only.
            _kindFilter.SelectedIndex = 0;
            _kindFilter.SelectedIndexChanged += (_, __) => FillAvailable();

            _countHint = new Label { AutoSize = true, Margin = new Padding(8, 8, 0, 4), ForeColor = UiTheme.TextPrimary };

            var filterRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(12, 2, 12, 2),
                WrapContents = false
            };
            filterRow.Controls.Add(new Label { Text = UiLanguageStore.UiText("搜索：", "Search:"), AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            filterRow.Controls.Add(_search);
            filterRow.Controls.Add(_kindFilter);
            filterRow.Controls.Add(_countHint);

            // Several available commands can be added at once, but the pinned list allows one
            // selection because the scene panel edits one pin at a time.
            _available = MakeList(multi: true);
            _pinned = MakeList(multi: false);
            _available.Columns.Clear();
            _available.Columns.Add(UiLanguageStore.UiText("命令", "Command"), 200);
            _available.Columns.Add(UiLanguageStore.UiText("分类", "Category"), 110);
            _available.Columns.Add(UiLanguageStore.UiText("类型", "Type"), 56);
            _pinned.Columns.Clear();
            _pinned.Columns.Add(UiLanguageStore.UiText("命令", "Command"), 150);
            _pinned.Columns.Add(UiLanguageStore.UiText("类型", "Type"), 52);
            _pinned.Columns.Add(UiLanguageStore.UiText("显示于", "Shown in"), 140);
            // Selection in the pinned list drives the scene panel: it loads the pin's mask into
            // the checkboxes and enables or disables them.
            _pinned.SelectedIndexChanged += (_, __) => SyncScenePanelFromSelection();

            _sceneBits = new[]
            {
                PinnedFloatingVisibleContexts.SinglePicture,
                PinnedFloatingVisibleContexts.SingleShape,
                PinnedFloatingVisibleContexts.SingleText,
                PinnedFloatingVisibleContexts.SingleThreeD,
                PinnedFloatingVisibleContexts.MultiPictures,
                PinnedFloatingVisibleContexts.MultiShapes,
                PinnedFloatingVisibleContexts.MultiThreeD,
                PinnedFloatingVisibleContexts.Mixed
            };
            var sceneLabels = new[]
            {
                UiLanguageStore.UiText("单张图", "Single picture"),
                UiLanguageStore.UiText("单形状", "Single shape"),
                UiLanguageStore.UiText("单文本", "Single text"),
                UiLanguageStore.UiText("单个三维", "Single 3D"),
                UiLanguageStore.UiText("多张图", "Multi pictures"),
                UiLanguageStore.UiText("多个形状", "Multi shapes"),
                UiLanguageStore.UiText("多个三维", "Multi 3D"),
                UiLanguageStore.UiText("混合", "Mixed")
            };
            // The array must exist before BuildScenePanel fills it. _scenePanel must be assigned
            // before RefreshPinnedList, because that call ends in SyncScenePanelFromSelection,
            // which reads _scenePanel.Tag.
            _sceneChecks = new CheckBox[_sceneBits.Length];
            _scenePanel = BuildScenePanel(sceneLabels);
            FillAvailable();
            RefreshPinnedList();
            SyncScenePanelFromSelection();

            var btnAdd = new Button { Text = UiLanguageStore.UiText("添加 →", "Add →"), Width = 100, Height = 32 };
            var btnRemove = new Button { Text = UiLanguageStore.UiText("← 移除", "← Remove"), Width = 100, Height = 32 };
            UiTheme.FormatDialogButton(btnAdd);
            UiTheme.FormatDialogButton(btnRemove);
            btnAdd.Click += (_, __) => AddSelected();
            btnRemove.Click += (_, __) => RemoveSelected();
            // Double-clicking does the same as the arrow buttons, so the left list adds and the
            // right list removes.
            _available.DoubleClick += (_, __) => AddSelected();
            _pinned.DoubleClick += (_, __) => RemoveSelected();

            var mid = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                Width = 120,
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 100, 8, 8),
                WrapContents = false
            };
            mid.Controls.Add(btnAdd);
            mid.Controls.Add(btnRemove);

            var leftWrap = WrapList(
                UiLanguageStore.UiText("已在悬浮条", "On floating bar"),
                _pinned);
            leftWrap.Dock = DockStyle.Fill;

            // The fill child is added before the bottom-docked scene panel; WinForms docks the
            // last-added control first, so the panel claims its 210 pixels and the list takes the
            // rest.
            _scenePanel.Dock = DockStyle.Bottom;
            _scenePanel.Height = 210;
            var rightCol = new Panel { Dock = DockStyle.Fill };
            rightCol.Controls.Add(leftWrap);
            rightCol.Controls.Add(_scenePanel);

            var lists = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(12, 4, 12, 4)
            };
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48f));
            // The middle column is fixed at the button strip's width; the two lists share the
            // remaining width 48 to 52.
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52f));
            lists.Controls.Add(WrapList(
                UiLanguageStore.UiText("可添加（可搜索）", "Available (searchable)"),
                _available), 0, 0);
            lists.Controls.Add(mid, 1, 0);
            lists.Controls.Add(rightCol, 2, 0);

            var ok = new Button { Text = UiLanguageStore.UiText("确定", "OK"), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = UiLanguageStore.UiText("取消", "Cancel"), DialogResult = DialogResult.Cancel };
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                Height = 52,
                Padding = new Padding(8, 10, 8, 8)
            };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            // Added in reverse visual order: hint docks first at the very top, filterRow below it,
            // buttons at the bottom, and lists fills what is left.
            Controls.Add(lists);
            Controls.Add(buttons);
            Controls.Add(filterRow);
            Controls.Add(hint);
            // The OK and Cancel buttons close the dialog through their DialogResult, so Enter and
            // Esc also close it; this form does not save on OK by itself.
            AcceptButton = ok;
            CancelButton = cancel;
            Shown += (_, __) => _search.Focus();
        }

        /// <summary>
        /// Writes the working pins into a freshly loaded config, so other settings in the store are
        /// kept. The checkbox state is applied first so an edit still shown only in the panel is
        /// not lost. Each pin is trimmed, a blank tooltip falls back to the command id, and a mask
        /// equal to All is stored as null. For example, a pin whose resolved mask is All gets
        /// VisibleIn null, while SingleText alone is stored as its integer value.
        /// </summary>
        internal void CommitToStore()
        {
            ApplyScenePanelToSelection();
            var cfg = FloatingToolPanelSettingsStore.Load();
            cfg.PinnedCommands = _working
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.CmdId))
                .Select(p =>
                {
                    var c = p.Clone();
                    c.CmdId = c.CmdId.Trim();
                    c.Tooltip = string.IsNullOrWhiteSpace(c.Tooltip) ? c.CmdId : c.Tooltip.Trim();
                    var mask = c.ResolvedVisibleIn;
                    c.VisibleIn = mask == PinnedFloatingVisibleContexts.All ? (int?)null : (int)mask;
                    return c;
                })
                .ToList();
            FloatingToolPanelSettingsStore.Save(cfg);
        }

        /// <summary>
        /// Builds the checkbox grid and the All/None row. The returned panel's Tag holds that row
        /// so other methods can enable or disable its buttons.
        /// </summary>
        private Panel BuildScenePanel(string[] labels)
        {
            var outer = new Panel
            {
                Padding = new Padding(0, 6, 0, 0),
                BackColor = SystemColors.Control
            };
            var title = new Label
            {
                Text = UiLanguageStore.UiText("选中项 · 显示于选区类型", "Selected · show for"),
                Dock = DockStyle.Top,
                Height = 22,
                ForeColor = UiTheme.TextPrimary
            };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = new Padding(4, 2, 4, 2)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            for (int r = 0; r < 4; r++)
                grid.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));

            for (int i = 0; i < _sceneBits.Length; i++)
            {
                // Checkboxes start disabled; SyncScenePanelFromSelection enables them only when
                // there is a pin to edit.
                var chk = new CheckBox
                {
                    Text = labels[i],
                    AutoSize = true,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(4, 2, 4, 2),
                    Enabled = false
                };
                // A user click writes the whole set of boxes into the pin and rebuilds the pinned
                // list so its "Shown in" column shows the new summary.
                chk.CheckedChanged += (_, __) =>
                {
                    if (_suppressSceneUi) return;
                    ApplyScenePanelToSelection();
                    RefreshPinnedListKeepSelection();
                };
                _sceneChecks[i] = chk;
                // Two columns, filled row by row: index 5 goes to column 1, row 2.
                grid.Controls.Add(chk, i % 2, i / 2);
            }

            var fill = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 32,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(4, 2, 4, 2)
            };
            var btnAll = new Button { Text = UiLanguageStore.UiText("全选", "All"), Width = 64, Height = 26, Enabled = false };
            var btnNone = new Button { Text = UiLanguageStore.UiText("全不选", "None"), Width = 72, Height = 26, Enabled = false };
            UiTheme.FormatDialogButton(btnAll);
            UiTheme.FormatDialogButton(btnNone);
            btnAll.Click += (_, __) => SetAllSceneChecks(true);
            btnNone.Click += (_, __) => SetAllSceneChecks(false);
            btnAll.Tag = "sceneTool";
            btnNone.Tag = "sceneTool";
            fill.Controls.Add(btnAll);
            fill.Controls.Add(btnNone);
            outer.Tag = fill;

            // The fill-docked grid is added first so the bottom button row and the top title dock
            // before it.
            outer.Controls.Add(grid);
            outer.Controls.Add(fill);
            outer.Controls.Add(title);
            return outer;
        }

        /// <summary>
        /// Sets all eight boxes in one step. Events are suppressed during the loop so the mask is
        /// applied and the list rebuilt once, not after each box. Does nothing when no pin is being
        /// edited.
        /// </summary>
        private void SetAllSceneChecks(bool on)
        {
            EnsureSceneEditPinFromList();
            if (_sceneEditPin == null)
                return;
            _suppressSceneUi = true;
            try
            {
                foreach (var chk in _sceneChecks)
                {
                    chk.Enabled = true;
                    chk.Checked = on;
                }

                // Re-enables the All/None buttons along with the boxes, matching the enabled state
                // SyncScenePanelFromSelection would give.
                if (_scenePanel.Tag is FlowLayoutPanel fill)
                {
                    foreach (Control c in fill.Controls)
                        c.Enabled = true;
                }
            }
            finally
            {
                _suppressSceneUi = false;
            }

            ApplyScenePanelToSelection();
            RefreshPinnedListKeepSelection();
        }

        /// <summary>
        /// Changes _sceneEditPin only when exactly one pinned row with a pin tag is selected; with
        /// no selection it keeps the pin it already held.
        /// </summary>
        private void EnsureSceneEditPinFromList()
        {
            if (_pinned.SelectedItems.Count == 1 && _pinned.SelectedItems[0].Tag is PinnedFloatingCommand pin)
                _sceneEditPin = pin;
        }

        /// <summary>
        /// Handles three cases. With no selection, the remembered pin stays editable. With a single
        /// pin row selected, that pin is edited. Any other selection clears the remembered pin and
        /// disables the panel. Box i is then checked when the pin's resolved mask has bit
        /// _sceneBits[i]; for SingleText plus Mixed, boxes 2 and 7 are checked.
        /// </summary>
        private void SyncScenePanelFromSelection()
        {
            EnsureSceneEditPinFromList();
            bool enable = _sceneEditPin != null;
            if (_pinned.SelectedItems.Count == 0)
            {
                enable = _sceneEditPin != null;
            }
            else if (_pinned.SelectedItems.Count != 1 || !(_pinned.SelectedItems[0].Tag is PinnedFloatingCommand))
            {
                _sceneEditPin = null;
                enable = false;
            }

            _suppressSceneUi = true;
            try
            {
                foreach (var chk in _sceneChecks)
                    chk.Enabled = enable;
                if (_scenePanel.Tag is FlowLayoutPanel fill)
                {
                    foreach (Control c in fill.Controls)
                        c.Enabled = enable;
                }

                // A disabled panel shows every box unchecked, so no earlier pin's mask stays
                // visible.
                if (!enable || _sceneEditPin == null)
                {
                    foreach (var chk in _sceneChecks)
                        chk.Checked = false;
                    return;
                }

                var mask = _sceneEditPin.ResolvedVisibleIn;
                for (int i = 0; i < _sceneChecks.Length; i++)
                    _sceneChecks[i].Checked = (mask & _sceneBits[i]) != 0;
            }
            finally
            {
                _suppressSceneUi = false;
            }
        }

        /// <summary>
        /// Rebuilds the mask by OR-ing the bits of the checked boxes and stores it on the edited
        /// pin. For example, boxes 0 and 4 give SinglePicture and MultiPictures. With no box
        /// checked, None is stored as 0; a mask equal to All is stored as null, the same form
        /// CommitToStore writes.
        /// </summary>
        private void ApplyScenePanelToSelection()
        {
            EnsureSceneEditPinFromList();
            var pin = _sceneEditPin;
            if (pin == null)
                return;
            var mask = PinnedFloatingVisibleContexts.None;
            for (int i = 0; i < _sceneChecks.Length; i++)
            {
                if (_sceneChecks[i].Checked)
                    mask |= _sceneBits[i];
            }

            pin.VisibleIn = mask == PinnedFloatingVisibleContexts.All ? (int?)null : (int)mask;
        }

        /// <summary>
        /// Rebuilds the available list from a catalog search with the current text and kind filter.
        /// Commands whose id is empty or already in _working are skipped, so a command appears in
        /// only one of the two lists.
        /// </summary>
        private void FillAvailable()
        {
            _available.BeginUpdate();
            try
            {
                _available.Items.Clear();
                // Ids are compared ordinally and untrimmed, so they must match exactly the ids
                // AddSelected copies into _working.
                var pinnedIds = new HashSet<string>(_working.Select(p => p.CmdId), StringComparer.Ordinal);
                bool pluginOnly = _kindFilter.SelectedIndex == 1;
                bool builtInOnly = _kindFilter.SelectedIndex == 2;
                var rows = FloatingCommandLibraryCatalog.Search(_search.Text, pluginOnly, builtInOnly);
                int shown = 0;
                foreach (var row in rows)
                {
                    var id = row.FloatingCmdId;
                    if (string.IsNullOrEmpty(id) || pinnedIds.Contains(id))
                        continue;
                    // Kind is Built-in for OfficeMso commands, Ribbon for ids with the "ribbon:"
                    // prefix, and Plugin otherwise.
                    var kindLabel = row.Command.Kind == DockedQuickPanelCommandKind.OfficeMso
                        ? UiLanguageStore.UiText("原生", "Built-in")
                        : (id != null && id.StartsWith("ribbon:", StringComparison.Ordinal)
                            ? UiLanguageStore.UiText("功能区", "Ribbon")
                            : UiLanguageStore.UiText("插件", "Plugin"));
                    // The row's tag is only a template; AddSelected copies its id and tooltip into
                    // a new pin instead of adding this object.
                    var pin = new PinnedFloatingCommand
                    {
                        CmdId = id,
                        Tooltip = UiLanguageStore.UiText(row.Command.LabelZh, row.Command.LabelEn),
                        VisibleIn = null
                    };
                    var item = new ListViewItem(new[]
                    {
                        UiLanguageStore.UiText(row.Command.LabelZh, row.Command.LabelEn),
                        UiLanguageStore.UiText(row.CategoryZh, row.CategoryEn),
                        kindLabel
                    })
                    {
                        Tag = pin
                    };
                    _available.Items.Add(item);
                    shown++;
                }

                // Shows how many rows passed the search and pin filters next to the catalog's
                // total count.
                _countHint.Text = string.Format(
                    System.Globalization.CultureInfo.CurrentCulture,
                    UiLanguageStore.UiText("显示 {0} 项 · 库共 {1} 项", "Showing {0} · library {1}"),
                    shown, FloatingCommandLibraryCatalog.GetAll().Count);
            }
            finally
            {
                _available.EndUpdate();
            }
        }

        /// <summary>
        /// The rows are recreated on refresh, so the single selection is captured by CmdId and
        /// restored by matching that id.
        /// </summary>
        private void RefreshPinnedList()
        {
            var selectId = _pinned.SelectedItems.Count == 1
                && _pinned.SelectedItems[0].Tag is PinnedFloatingCommand p ? p.CmdId : null;
            RefreshPinnedListCore(selectId);
        }

        private void RefreshPinnedListKeepSelection()
        {
            var selectId = _pinned.SelectedItems.Count == 1
                && _pinned.SelectedItems[0].Tag is PinnedFloatingCommand p ? p.CmdId : null;
            RefreshPinnedListCore(selectId);
        }

        /// <summary>
        /// Rebuilds the pinned rows in _working order and selects the row whose CmdId equals
        /// selectCmdId; a null id leaves nothing selected. Kind is taken from the id prefix here
        /// ("dock_mso_" or "ribbon:"), not from catalog data as in FillAvailable.
        /// </summary>
        private void RefreshPinnedListCore(string selectCmdId)
        {
            _pinned.BeginUpdate();
            try
            {
                _pinned.Items.Clear();
                foreach (var pin in _working)
                {
                    var label = string.IsNullOrWhiteSpace(pin.Tooltip) ? pin.CmdId : pin.Tooltip;
                    var kind = pin.CmdId != null && pin.CmdId.StartsWith("dock_mso_", StringComparison.Ordinal)
                        ? UiLanguageStore.UiText("原生", "Built-in")
                        : (pin.CmdId != null && pin.CmdId.StartsWith("ribbon:", StringComparison.Ordinal)
                            ? UiLanguageStore.UiText("功能区", "Ribbon")
                            : UiLanguageStore.UiText("插件", "Plugin"));
                    var scenes = FormatSceneSummary(pin.ResolvedVisibleIn);
                    var item = new ListViewItem(new[] { label, kind, scenes })
                    {
                        Tag = pin
                    };
                    _pinned.Items.Add(item);
                    if (selectCmdId != null && string.Equals(pin.CmdId, selectCmdId, StringComparison.Ordinal))
                    {
                        item.Selected = true;
                        item.Focused = true;
                    }
                }
            }
            finally
            {
                _pinned.EndUpdate();
            }

            // Brings the scene panel in line with whatever selection the rebuild produced.
            SyncScenePanelFromSelection();
        }

        /// <summary>
        /// Short label for the "Shown in" column. All and 0 get words of their own; any other mask
        /// lists its set bits in fixed order joined by "/". For example, SingleShape plus Mixed
        /// gives "1 shp/mix" in English.
        /// </summary>
        private static string FormatSceneSummary(PinnedFloatingVisibleContexts mask)
        {
            if (mask == PinnedFloatingVisibleContexts.All)
                return UiLanguageStore.UiText("全部", "All");
            if (mask == 0)
                return UiLanguageStore.UiText("无", "None");
            var parts = new List<string>(8);
            void Add(PinnedFloatingVisibleContexts bit, string zh, string en)
            {
                if ((mask & bit) != 0)
                    parts.Add(UiLanguageStore.UiText(zh, en));
            }

            Add(PinnedFloatingVisibleContexts.SinglePicture, "单图", "1 pic");
            Add(PinnedFloatingVisibleContexts.SingleShape, "单形", "1 shp");
            Add(PinnedFloatingVisibleContexts.SingleText, "单文", "1 txt");
            Add(PinnedFloatingVisibleContexts.SingleThreeD, "单3D", "1 3D");
            Add(PinnedFloatingVisibleContexts.MultiPictures, "多图", "N pic");
            Add(PinnedFloatingVisibleContexts.MultiShapes, "多形", "N shp");
            Add(PinnedFloatingVisibleContexts.MultiThreeD, "多3D", "N 3D");
            Add(PinnedFloatingVisibleContexts.Mixed, "混合", "mix");
            // A nonzero mask with none of the eight listed bits set still reads as "None".
            return parts.Count == 0 ? UiLanguageStore.UiText("无", "None") : string.Join("/", parts);
        }

        /// <summary>
        /// Adds each selected available command that is not already pinned, as a new pin with
        /// VisibleIn null, which means shown everywhere. When the cap is reached a message is shown
        /// and the loop stops, but pins added before that stay. For example, with 19 pinned and 3
        /// selected, one is added and then the message appears.
        /// </summary>
        private void AddSelected()
        {
            if (_available.SelectedItems.Count == 0)
                return;

            string lastCmdId = null;
            foreach (ListViewItem lvi in _available.SelectedItems)
            {
                if (lvi.Tag is PinnedFloatingCommand pin && !_working.Any(p =>
                        string.Equals(p.CmdId, pin.CmdId, StringComparison.Ordinal)))
                {
                    if (_working.Count >= MaxPinned)
                    {
                        MessageBox.Show(
                            string.Format(
                                System.Globalization.CultureInfo.CurrentCulture,
                                UiLanguageStore.UiText("最多添加 {0} 个自定义快捷。", "At most {0} custom shortcuts."),
                                MaxPinned),
                            "FireLorvara",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                        break;
                    }

                    var newPin = new PinnedFloatingCommand
                    {
                        CmdId = pin.CmdId,
                        Tooltip = pin.Tooltip,
                        VisibleIn = null
                    };
                    _working.Add(newPin);
                    // The last added id is selected after the refresh, so the scene panel opens on
                    // it.
                    lastCmdId = newPin.CmdId;
                }
            }

            // The available list is rebuilt so the newly pinned commands drop out of it.
            FillAvailable();
            RefreshPinnedListCore(lastCmdId);
        }

        private void RemoveSelected()
        {
            if (_pinned.SelectedItems.Count == 0)
                return;

            // The panel state is written first, so a pending checkbox edit is not lost.
            ApplyScenePanelToSelection();
            var remove = _pinned.SelectedItems.Cast<ListViewItem>()
                .Select(i => i.Tag as PinnedFloatingCommand)
                .Where(p => p != null)
                .Select(p => p.CmdId)
                .ToList();
            // Removes every working entry with a matching id, including duplicates loaded from the
            // store; removed commands come back in the available list if they match the current
            // search.
            _working.RemoveAll(p => remove.Contains(p.CmdId));
            FillAvailable();
            RefreshPinnedListCore(null);
        }

        /// <summary>
        /// HideSelection is false so the selected pin stays highlighted while focus is in the
        /// checkbox panel; headers cannot be clicked, so row order stays the list's own order.
        /// </summary>
        private static ListView MakeList(bool multi)
        {
            return new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                MultiSelect = multi,
                HeaderStyle = ColumnHeaderStyle.Nonclickable
            };
        }

        /// <summary>
        /// The list is added before its title label so the top-docked label docks first and the
        /// list fills the remaining space.
        /// </summary>
        private static Panel WrapList(string title, ListView lv)
        {
            var wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
            var lab = new Label { Text = title, Dock = DockStyle.Top, Height = 22, ForeColor = UiTheme.TextPrimary };
            wrap.Controls.Add(lv);
            wrap.Controls.Add(lab);
            return wrap;
        }
    }
}
