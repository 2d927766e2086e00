/*
 * Modal dialog for editing the docked quick panel's settings: which catalogued commands are
 * hidden, the panel width, and whether the panel refreshes live when the selection changes. The
 * constructor flattens the command catalog into _flat and seeds every control from the stored
 * settings. Each command gets one checklist item in the same order. CommitToStore reads the
 * controls back, writes them into freshly loaded settings and saves them. It relies on checklist
 * item i matching _flat[i].
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    internal sealed class DockedQuickPanelSettingsForm : Form
    {
        private readonly CheckedListBox _checks;
        private readonly NumericUpDown _widthNum;
        private readonly CheckBox _liveSyncSelection;
        /// <summary>
        /// Kept in the same order as the checklist items, so an item index maps straight to its
        /// command without parsing the item text.
        /// </summary>
        private readonly List<DockedQuickPanelCommandRef> _flat;

        internal DockedQuickPanelSettingsForm()
        {
            Text = UiLanguageStore.UiText("右侧快捷栏 — 命令与宽度", "Docked quick bar — commands & width");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Keeps the auto-sized dialog 48 px shorter than the primary screen's working area, so
            // a long checklist can't push it off screen.
            MaximumSize = new Size(520, Screen.PrimaryScreen.WorkingArea.Height - 48);
            Padding = new Padding(14);
            Font = UiTheme.DefaultUiFont;

            _flat = DockedQuickPanelCatalog.FlattenAll().ToList();
            var help = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 8),
                Text = UiLanguageStore.UiText(
                    "侧栏固定区为「图层 / 对齐 / 属性」。下方命令勾选为预留配置（当前不展示在侧栏）。宽度 180–480 px。",
                    "Docked bar shows Z-order, align, and properties. The checklist is reserved (not shown in the bar). Width 180–480 px.")
            };

            _liveSyncSelection = new CheckBox
            {
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
                Text = UiLanguageStore.UiText("选区变化时刷新侧栏数值（更跟手但更耗性能）",
                    "Live-update docked panel when selection changes (smoother but heavier)"),
                Checked = DockedQuickPanelSettingsStore.Load().LiveSyncSelectionToDockedPanel
            };

            _checks = new CheckedListBox
            {
                Width = 420,
                Height = 280,
                IntegralHeight = false,
                CheckOnClick = true
            };
            // Ids are matched case-insensitively. A null stored list is treated as empty, so every
            // command starts checked.
            var hidden = new HashSet<string>(DockedQuickPanelSettingsStore.Load().HiddenCommandStableIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var r in _flat)
            {
                // The item text is for display only. The stable id is appended for reference, but
                // CommitToStore finds ids through _flat by index.
                var text = UiLanguageStore.UiText(r.LabelZh, r.LabelEn) + "  —  " + r.StableId;
                var idx = _checks.Items.Add(text);
                // Checked means shown: an item starts unchecked only when its id is in the stored
                // hidden set.
                _checks.SetItemChecked(idx, !hidden.Contains(r.StableId));
            }

            var widthRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 10, 0, 0), Padding = Padding.Empty };
            widthRow.Controls.Add(new Label
            {
                Text = UiLanguageStore.UiText("面板宽度(px)", "Panel width (px)"),
                AutoSize = true,
                Margin = new Padding(0, 10, 12, 0)
            });
            var w0 = DockedQuickPanelSettingsStore.Load().PanelWidthPx;
            // A stored width of zero or less is treated as unset and falls back to 232 px.
            if (w0 <= 0)
                w0 = 232;
            _widthNum = new NumericUpDown
            {
                Minimum = 180,
                Maximum = 480,
                Increment = 8,
                Value = Math.Max(180, Math.Min(480, w0)),
                Width = 88
            };
            UiTheme.StyleNumericUpDown(_widthNum);
            widthRow.Controls.Add(_widthNum);

            // Setting DialogResult on each button makes a click close the dialog with that result.
            var btnOk = new Button { Text = UiLanguageStore.UiText("确定", "OK"), DialogResult = DialogResult.OK, AutoSize = true };
            var btnCancel = new Button { Text = UiLanguageStore.UiText("取消", "Cancel"), DialogResult = DialogResult.Cancel, AutoSize = true };
            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            var actions = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 16, 0, 0)
            };
            actions.Controls.Add(btnOk);
            actions.Controls.Add(btnCancel);

            var layout = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = Padding.Empty
            };
            layout.Controls.Add(help);
            layout.Controls.Add(_liveSyncSelection);
            layout.Controls.Add(_checks);
            layout.Controls.Add(widthRow);
            layout.Controls.Add(actions);
            Controls.Add(layout);

            AcceptButton = btnOk;
            CancelButton = btnCancel;
            UiTheme.ApplyFormChrome(this);
        }

        internal void CommitToStore()
        {
            // Collects the ids of unchecked items. If everything is checked, an empty hidden list
            // is saved.
            var hidden = new List<string>();
            for (int i = 0; i < _checks.Items.Count; i++)
            {
                if (_checks.GetItemChecked(i))
                    continue;
                hidden.Add(_flat[i].StableId);
            }

            // Reloads the current settings so that any stored values this dialog doesn't edit are
            // kept as loaded when saving.
            var s = DockedQuickPanelSettingsStore.Load();
            s.HiddenCommandStableIds = hidden;
            // The control holds a decimal, and the cast drops any fractional part.
            s.PanelWidthPx = (int)_widthNum.Value;
            s.LiveSyncSelectionToDockedPanel = _liveSyncSelection.Checked;
            DockedQuickPanelSettingsStore.Save(s);
        }
    }
}
