/*
 * A modal settings dialog for the floating toolbar. The constructor reads the stored settings once
 * and merges each of the four selection scenes' saved group orders with that scene's defaults into
 * private working lists. It then builds a General tab of three checkboxes, one ordering tab per
 * scene and a custom-commands tab. The ordering tabs edit those working lists in place through
 * closures, and nothing reaches the settings store until CommitToStore runs. The OK and Cancel
 * buttons only set DialogResult, and this class never calls CommitToStore itself; only the
 * custom-commands picker saves on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    internal sealed class FloatingToolbarSettingsForm : Form
    {
        /// <summary>
        /// Client area size in pixels before DPI scaling; AutoScaleMode.Dpi can enlarge the real
        /// window on high-DPI screens.
        /// </summary>
        private const int FormClientWidth = 760;
        private const int FormClientHeight = 620;
        /// <summary>
        /// Not readonly because MakeGeneralTab assigns these checkboxes, and C# allows readonly
        /// fields to be set only inside a constructor or initializer.
        /// </summary>
        private CheckBox _chkEnable;
        private CheckBox _chkDyn;
        private CheckBox _chkFollow;
        private readonly Button _ok;
        private readonly Button _cancel;
        /// <summary>
        /// Working copies of the group order for each scene. MakeTab receives each list by
        /// reference and its buttons reorder, add to and remove from it directly; CommitToStore
        /// later copies the final contents.
        /// </summary>
        private readonly List<string> _singlePictureOrder = new List<string>();
        private readonly List<string> _singleShapeOrder = new List<string>();
        private readonly List<string> _singleThreeDOrder = new List<string>();
        private readonly List<string> _batchOrder = new List<string>();

        internal FloatingToolbarSettingsForm()
        {
            // Read once here to seed the checkboxes and the four orders; CommitToStore loads again
            // when saving.
            var stored = FloatingToolPanelSettingsStore.Load();
            Text = UiLanguageStore.UiText("智能悬浮设置", "Floating bar settings");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = false;
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            ClientSize = new Size(FormClientWidth, FormClientHeight);
            // MinimumSize is the outer window size, so 16 and 40 pixels are added to the client
            // size to leave room for the frame and title bar.
            MinimumSize = new Size(FormClientWidth + 16, FormClientHeight + 40);
            // The lists must be filled before the MakeTab calls below, because each MakeTab calls
            // RefreshUi at once and builds its list view from the list it is given.
            CopyOrder(FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(stored.SinglePictureGroupOrder, FloatingToolbarGroupIds.Defaults.SinglePicture), _singlePictureOrder);
            CopyOrder(FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(stored.SingleShapeGroupOrder, FloatingToolbarGroupIds.Defaults.SingleShape), _singleShapeOrder);
            CopyOrder(FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(stored.SingleThreeDGroupOrder, FloatingToolbarGroupIds.Defaults.SingleThreeD), _singleThreeDOrder);
            CopyOrder(FloatingToolbarGroupOrderNormalizer.MergeWithDefaults(stored.BatchGroupOrder, FloatingToolbarGroupIds.Defaults.Batch), _batchOrder);

            var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(10, 6) };
            // MakeGeneralTab is what assigns the three checkbox fields that CommitToStore reads.
            tabs.TabPages.Add(MakeGeneralTab(stored));
            tabs.TabPages.Add(MakeTab("单张图片", "仅当选中单张位图时：含标尺、亮度对比、图片边框、形状格式等；顺序可在左侧调整。", FloatingToolbarGroupIds.Defaults.SinglePicture, _singlePictureOrder));
            tabs.TabPages.Add(MakeTab("非纯图形状", "单选线条、矩形、文本框等：含「形状格式」窗格；文本框额外显示「文字格式」。", FloatingToolbarGroupIds.Defaults.SingleShape, _singleShapeOrder));
            tabs.TabPages.Add(MakeTab("三维对象", "单选已启用三维格式的对象时：视角、旋转、深度、超级缩放等。", FloatingToolbarGroupIds.Defaults.SingleThreeD, _singleThreeDOrder));
            tabs.TabPages.Add(MakeTab("多选", "默认含对齐/分布、统一宽高、网格排列等；末尾分段仅在「多图 / 多形状 / 多三维 / 混合」时出现。", FloatingToolbarGroupIds.Defaults.Batch, _batchOrder));
            tabs.TabPages.Add(MakeCustomCommandsTab());

            // Each button's DialogResult closes the modal dialog and sets the form's result when
            // clicked, with no handler needed.
            _ok = new Button { Text = "确定", DialogResult = DialogResult.OK };
            _cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            var bottom = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Bottom,
                Height = 52,
                Padding = new Padding(0, 10, 4, 8),
                WrapContents = false,
                AutoSize = false,
            };
            // With RightToLeft flow the first control added sits at the right edge, so Cancel ends
            // up rightmost and OK to its left.
            bottom.Controls.Add(_cancel);
            bottom.Controls.Add(_ok);
            var bodyWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 10, 12, 0) };
            bodyWrap.Controls.Add(tabs);
            // The fill panel is added before the bottom-docked panel. Docking runs from the last
            // control added, so the bottom strip is reserved first and the tabs fill what remains.
            Controls.Add(bodyWrap);
            Controls.Add(bottom);
            AcceptButton = _ok;
            CancelButton = _cancel;
            UiTheme.ApplyFormChrome(this);
            UiTheme.StyleTabControl(tabs);
            // Set after StyleTabControl so these tab header values are the ones left in place.
            // With Normal sizing, an ItemSize width of 0 lets each header fit its text, and 30
            // fixes the header height.
            tabs.SizeMode = TabSizeMode.Normal;
            tabs.ItemSize = new Size(0, 30);
            UiTheme.StylePrimaryButton(_ok);
            UiTheme.StyleSecondaryButton(_cancel);
            UiTheme.FormatDialogButton(_ok);
            UiTheme.FormatDialogButton(_cancel);
        }

        private TabPage MakeGeneralTab(FloatingToolPanelUserSettings stored)
        {
            var p = new TabPage(UiLanguageStore.UiText("常规", "General"))
            {
                BackColor = UiTheme.FormBack,
                Padding = new Padding(16, 14, 16, 14),
                UseVisualStyleBackColor = false,
            };
            var stack = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(4),
            };
            stack.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(680, 0),
                Margin = new Padding(0, 0, 0, 12),
                ForeColor = UiTheme.TextPrimary,
                Text = UiLanguageStore.UiText(
                    "在此统一管理智能悬浮条：开关、行为，以及各选区场景的分组顺序与自定义快捷。",
                    "Manage the floating bar here: on/off, behavior, group order, and custom shortcuts.")
            });
            _chkEnable = new CheckBox
            {
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 8),
                Text = UiLanguageStore.UiText("启用浮动图标", "Enable floating bar"),
                Checked = stored.EnableFloatingToolbar,
                ForeColor = UiTheme.TextPrimary
            };
            _chkDyn = new CheckBox
            {
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 8),
                Text = UiLanguageStore.UiText("细分图 / 形 / 三维（单选按类型切换工具）", "Specialize by picture / shape / 3D"),
                Checked = stored.SmartDynamicSwitch,
                ForeColor = UiTheme.TextPrimary
            };
            _chkFollow = new CheckBox
            {
                AutoSize = true,
                Margin = new Padding(0, 4, 0, 8),
                Text = UiLanguageStore.UiText("随选区弹出", "Follow selection"),
                Checked = stored.AutoShowOnSelection,
                ForeColor = UiTheme.TextPrimary
            };
            stack.Controls.Add(_chkEnable);
            stack.Controls.Add(_chkDyn);
            stack.Controls.Add(_chkFollow);
            p.Controls.Add(stack);
            return p;
        }

        /// <summary>
        /// Clears the destination first, so the list holds exactly the merged order even if called
        /// again. The source is enumerated once.
        /// </summary>
        private static void CopyOrder(IEnumerable<string> src, List<string> dest)
        {
            dest.Clear();
            foreach (var s in src) dest.Add(s);
        }

        /// <summary>
        /// Item type for the add combo box. The combo's DisplayMember names Display, which shows
        /// the group's display name followed by its id in parentheses, and the Add handler reads Id
        /// back from the selected item.
        /// </summary>
        private sealed class IdTitleRow
        {
            internal IdTitleRow(string id) { Id = id; }
            internal string Id { get; }
            public string Display => FloatingToolbarGroupDisplayNames.Get(Id) + "  (" + Id + ")";
        }

        /// <summary>
        /// Builds one ordering tab. catalogue holds the ids this scene may offer, and order is the
        /// shared working list edited in place. The local functions and click handlers all close
        /// over order, the list view, its image list and the combo box, so every change goes
        /// through order and then RefreshUi redraws from it.
        /// </summary>
        private TabPage MakeTab(string title, string contextHint, string[] catalogue, IList<string> order)
        {
            Button MakeToolBtn(string text)
            {
                var b = new Button
                {
                    Text = text,
                    AutoSize = true,
                    Margin = new Padding(0, 0, 8, 0),
                    MinimumSize = new Size(72, 28),
                };
                UiTheme.StyleSecondaryButton(b);
                return b;
            }

            var p = new TabPage(title)
            {
                BackColor = UiTheme.FormBack,
                Padding = new Padding(12, 8, 12, 8),
                UseVisualStyleBackColor = false,
            };
            // Four rows: the context hint (36), the caption with its accent bar (52), the two
            // button rows (72), and the list, which takes all remaining height.
            var main = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(0),
            };
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
            main.RowStyles.Add(new RowStyle(SizeType.Absolute, 72f));
            main.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var hint = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = UiTheme.TextPrimary,
                Text = contextHint,
                TextAlign = ContentAlignment.MiddleLeft,
            };
            var hintWrap = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 0, 0, 4),
            };
            // A 4-pixel column holds the accent-colored panel, drawn as a thin vertical bar to the
            // left of the caption.
            hintWrap.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 4f));
            hintWrap.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            hintWrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var hintAccent = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Accent,
                Margin = new Padding(0, 2, 6, 2),
            };
            var hintCaption = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = UiTheme.TextSecondary,
                Text = "「待添加分组」= 尚未出现在列表中的种类；下拉为空表示已全部在列表中，可先「移除选中」再添加。 左侧图标与浮动条该分组首领一致。总开关与行为见「常规」页。",
            };
            hintWrap.Controls.Add(hintAccent, 0, 0);
            hintWrap.Controls.Add(hintCaption, 1, 0);

            // One image per list row, added in the same order as the rows, so an item's image
            // index equals its row position.
            var il = new ImageList
            {
                ColorDepth = ColorDepth.Depth32Bit,
                ImageSize = new Size(28, 28),
                TransparentColor = Color.Transparent
            };
            var lv = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HideSelection = false,
                GridLines = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = UiTheme.Surface,
                ForeColor = UiTheme.TextPrimary,
                SmallImageList = il,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
            };
            lv.Columns.Add("浮动分组（图标为预览）", 360);
            lv.Columns.Add("内部 Id", 200);
            var listWrap = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(1),
                BackColor = UiTheme.BorderSubtle,
                Margin = new Padding(0, 4, 0, 0),
                MinimumSize = new Size(0, 180),
            };
            listWrap.Controls.Add(lv);

            var cb = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                DropDownHeight = 280,
                BackColor = UiTheme.Surface,
                ForeColor = UiTheme.TextPrimary,
            };
            var lblNoAdd = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = UiTheme.Accent,
                Visible = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "（已齐：本页可用种类均在列表中，下拉无可再选项。）"
            };

            // Rebuilds every row from order. The image list is cleared first, so Images.Count - 1
            // after each Add is the index of the bitmap just added, which keeps images and rows
            // aligned.
            void RefreshList()
            {
                il.Images.Clear();
                lv.BeginUpdate();
                lv.Items.Clear();
                foreach (var id in order)
                {
                    var leader = FloatingToolbarGroupPreviewCommands.GetLeaderCommandId(id);
                    Bitmap bmp;
                    try
                    {
                        // Scales the leader command's ribbon bitmap to the 28×28 image size. If
                        // fetching or scaling throws, the catch adds a blank surface-colored
                        // bitmap instead, so that row still gets its own image and the indices
                        // stay aligned.
                        bmp = new Bitmap(RibbonImageProvider.GetBitmapForFloatingCommand(leader), il.ImageSize.Width, il.ImageSize.Height);
                    }
                    catch
                    {
                        bmp = new Bitmap(il.ImageSize.Width, il.ImageSize.Height);
                        using (var g = Graphics.FromImage(bmp))
                            g.Clear(UiTheme.Surface);
                    }
                    il.Images.Add(bmp);
                    var idx = il.Images.Count - 1;
                    // The first column shows the display name with the preview icon, and the
                    // sub-item shows the raw id.
                    var it = new ListViewItem(FloatingToolbarGroupDisplayNames.Get(id), idx);
                    it.SubItems.Add(id);
                    lv.Items.Add(it);
                }

                lv.EndUpdate();
            }

            // Offers only the catalogue ids not already in order, keeping catalogue order. For
            // example, catalogue [A, B, C] with order [C, A] gives [B]. When nothing is left, the
            // first entry is not selected, the combo is disabled and the "all present" label is
            // shown.
            void RefreshAddBox()
            {
                var avail = catalogue.Where(id => !order.Contains(id)).ToArray();
                cb.BeginUpdate();
                cb.Items.Clear();
                foreach (var id in avail) cb.Items.Add(new IdTitleRow(id));
                cb.DisplayMember = "Display";
                cb.ValueMember = "Id";
                cb.SelectedIndex = avail.Length > 0 ? 0 : -1;
                cb.Enabled = avail.Length > 0;
                lblNoAdd.Visible = avail.Length == 0;
                cb.EndUpdate();
            }

            // The list and the add choices are complementary views of order, so both are refreshed
            // after every change.
            void RefreshUi()
            {
                RefreshList();
                RefreshAddBox();
            }

            var orderBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = false,
                Margin = new Padding(0),
            };
            var up = MakeToolBtn("上移 ↑");
            var down = MakeToolBtn("下移 ↓");
            var del = MakeToolBtn("移除选中");
            orderBtns.Controls.Add(up);
            orderBtns.Controls.Add(down);
            orderBtns.Controls.Add(del);

            var addRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 1,
                Margin = new Padding(0),
            };
            // Column widths: 88 for the label, the rest for the combo box, 72 for the Add button.
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88f));
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
            addRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0f));
            addRow.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            var lblAdd = new Label { Text = "待添加分组：", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            var btnAdd = MakeToolBtn("添加");
            btnAdd.Dock = DockStyle.Fill;
            btnAdd.Margin = new Padding(8, 0, 0, 0);
            addRow.Controls.Add(lblAdd, 0, 0);
            addRow.Controls.Add(cb, 1, 0);
            addRow.Controls.Add(btnAdd, 2, 0);

            // lblNoAdd was first set up to fill a cell. Here it is switched to auto-size with no
            // docking and placed in the button flow row, so its notice appears beside the move and
            // remove buttons.
            lblNoAdd.AutoSize = true;
            lblNoAdd.Dock = DockStyle.None;
            lblNoAdd.Height = 28;
            lblNoAdd.Margin = new Padding(12, 4, 0, 0);
            orderBtns.Controls.Add(lblNoAdd);

            var rowPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
            };
            rowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            rowPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            rowPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            rowPanel.Controls.Add(orderBtns, 0, 0);
            rowPanel.Controls.Add(addRow, 0, 1);

            // Works only with exactly one selected row; the top row cannot move up. RefreshUi
            // recreates every item, which drops the selection, so the moved item is selected again
            // at its new index. For example, at i = 2, entries 1 and 2 are swapped and row 1 ends
            // up selected.
            up.Click += (_, __) =>
            {
                if (lv.SelectedIndices.Count != 1) return;
                var i = lv.SelectedIndices[0];
                if (i <= 0) return;
                var t = order[i];
                order[i] = order[i - 1];
                order[i - 1] = t;
                RefreshUi();
                if (lv.Items.Count > 0 && i - 1 < lv.Items.Count)
                {
                    lv.Items[i - 1].Selected = true;
                    lv.Items[i - 1].Focused = true;
                }
            };
            down.Click += (_, __) =>
            {
                if (lv.SelectedIndices.Count != 1) return;
                var i = lv.SelectedIndices[0];
                // The last row, at index order.Count - 1, cannot move down, so the swap with i + 1
                // always stays in range.
                if (i < 0 || i >= order.Count - 1) return;
                var t = order[i];
                order[i] = order[i + 1];
                order[i + 1] = t;
                RefreshUi();
                if (lv.Items.Count > 0 && i + 1 < lv.Items.Count)
                {
                    lv.Items[i + 1].Selected = true;
                    lv.Items[i + 1].Focused = true;
                }
            };
            // After removal the selection stays at the same index, or moves to the new last row if
            // the last row was removed. For example, with three rows and i = 2, ni = Math.Min(2,
            // 1) = 1. The removed id comes back into the combo because RefreshAddBox recomputes
            // what is available.
            del.Click += (_, __) =>
            {
                if (lv.SelectedIndices.Count != 1) return;
                var i = lv.SelectedIndices[0];
                order.RemoveAt(i);
                RefreshUi();
                if (lv.Items.Count > 0)
                {
                    var ni = Math.Min(i, lv.Items.Count - 1);
                    lv.Items[ni].Selected = true;
                    lv.Items[ni].Focused = true;
                }
            };
            // Guards against a disabled combo, no selected entry and an id already in order, so
            // order never holds duplicates through this path. New ids are appended at the end, and
            // that last row is selected.
            btnAdd.Click += (_, __) =>
            {
                if (!cb.Enabled) return;
                if (!(cb.SelectedItem is IdTitleRow row)) return;
                var newId = row.Id;
                if (order.Contains(newId)) return;
                order.Add(newId);
                RefreshUi();
                if (lv.Items.Count > 0)
                {
                    var last = lv.Items.Count - 1;
                    lv.Items[last].Selected = true;
                    lv.Items[last].Focused = true;
                }
            };
            main.Controls.Add(hint, 0, 0);
            main.Controls.Add(hintWrap, 0, 1);
            main.Controls.Add(rowPanel, 0, 2);
            main.Controls.Add(listWrap, 0, 3);

            p.Controls.Add(main);
            // Fills the list and the combo once at build time, before the tab is first shown.
            RefreshUi();
            // Gives column 0 whatever width is left after column 1, a vertical scrollbar's width
            // and 8 pixels, with a floor of 220. For example, with a client width of 700 and a
            // 17-pixel scrollbar: 700 − 200 − 17 − 8 = 475. Until the first resize, the column
            // keeps its initial width of 360.
            lv.Resize += (_, __) =>
            {
                if (lv.Columns.Count < 2) return;
                var w = lv.ClientSize.Width - lv.Columns[1].Width - System.Windows.Forms.SystemInformation.VerticalScrollBarWidth - 8;
                lv.Columns[0].Width = Math.Max(220, w);
            };
            return p;
        }

        /// <summary>
        /// Builds the tab that opens the command picker. Unlike the other tabs, it edits no state
        /// of this form.
        /// </summary>
        private TabPage MakeCustomCommandsTab()
        {
            var p = new TabPage(UiLanguageStore.UiText("自定义快捷", "Custom shortcuts"));
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(12, 10, 12, 10),
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            var hint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(680, 0),
                Text = UiLanguageStore.UiText(
                    "PowerPoint 功能区（插件与原生按钮）不支持「右键添加到悬浮条」。请用下方按钮从目录选择命令；选中后会出现在悬浮条顶部，各选区场景共用。",
                    "The PowerPoint Ribbon cannot add commands via right-click. Use the button below to pick plugin or built-in commands; they appear at the top of the floating bar."),
                ForeColor = UiTheme.TextPrimary
            };
            var btnPick = new Button
            {
                Text = UiLanguageStore.UiText("选择要添加的命令…", "Choose commands…"),
                AutoSize = true,
                Margin = new Padding(0, 12, 0, 0)
            };
            UiTheme.FormatDialogButton(btnPick);
            btnPick.Click += (_, __) =>
            {
                // The picker is disposed when the using block ends. It commits its own choice as
                // soon as it returns OK, so that choice is saved even if this dialog is later
                // cancelled.
                using (var dlg = new FloatingAddCommandPickerForm())
                {
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                        return;
                    dlg.CommitToStore();
                }
            };
            layout.Controls.Add(hint, 0, 0);
            layout.Controls.Add(btnPick, 0, 1);
            p.Controls.Add(layout);
            return p;
        }

        /// <summary>
        /// Writes this dialog's edits back to the settings store.
        /// </summary>
        internal void CommitToStore()
        {
            // Loads again rather than reusing the settings read in the constructor. Everything the
            // store holds now is kept, and only the three flags and the four orders are
            // overwritten.
            var cur = FloatingToolPanelSettingsStore.Load();
            // The checkboxes exist only once MakeGeneralTab has run; each guard leaves the stored
            // flag unchanged otherwise.
            if (_chkEnable != null)
                cur.EnableFloatingToolbar = _chkEnable.Checked;
            if (_chkDyn != null)
                cur.SmartDynamicSwitch = _chkDyn.Checked;
            if (_chkFollow != null)
                cur.AutoShowOnSelection = _chkFollow.Checked;
            // Saves new lists rather than the form's working lists, so later edits to those lists
            // cannot change the saved settings object.
            cur.SinglePictureGroupOrder = new List<string>(_singlePictureOrder);
            cur.SingleShapeGroupOrder = new List<string>(_singleShapeOrder);
            cur.SingleThreeDGroupOrder = new List<string>(_singleThreeDOrder);
            cur.BatchGroupOrder = new List<string>(_batchOrder);
            FloatingToolPanelSettingsStore.Save(cur);
        }
    }
}
