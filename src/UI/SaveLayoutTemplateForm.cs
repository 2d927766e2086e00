/*
 * Shows a dialog that asks whether to save the current layout as a new template or to overwrite
 * the selected one, and which name to use. The constructor clamps the selected index, and it
 * disables the overwrite choice when no templates are given. Switching radio buttons rewrites the
 * name box with either the default name or the selected template's name. On an OK close,
 * OnFormClosing validates the trimmed name, keeps the dialog open on failure, and otherwise sets
 * Intent, TemplateName and EntryIdToUpdate for the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>保存「智能排版模板」：新建文件 或 覆盖当前选用的模板条目。</summary>
    internal sealed class SaveLayoutTemplateForm : Form
    {
        private readonly RadioButton _rbNew;
        private readonly RadioButton _rbUpdate;
        private readonly Label _lblName;
        private readonly TextBox _nameBox;
        private readonly Button _ok;
        private readonly Button _cancel;
        /// <summary>
        /// Holds the Id of the clamped selection, or null when there are no templates.
        /// </summary>
        private readonly string? _entryIdToUpdate;
        private readonly bool _canUpdate;

        /// <summary>
        /// Only assigned on a successful OK close; otherwise it keeps its default value.
        /// </summary>
        public LayoutTemplateSaveIntent Intent { get; private set; }

        public string? TemplateName { get; private set; }

        public string? EntryIdToUpdate { get; private set; }

        public SaveLayoutTemplateForm(IReadOnlyList<LayoutTemplateEntry> templates, int selectedIndex)
        {
            Text = "保存排版模板";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            // A null or empty list disables updating.
            _canUpdate = templates != null && templates.Count > 0;
            LayoutTemplateEntry? selected = null;
            if (_canUpdate)
            {
                // Clamping lets any index pick an entry: -1 gives 0, and 10 with three templates
                // gives 2.
                int si = Math.Max(0, Math.Min(selectedIndex, templates.Count - 1));
                selected = templates[si];
                _entryIdToUpdate = selected.Id;
            }
            else
                _entryIdToUpdate = null;

            _rbNew = new RadioButton
            {
                Text = "保存为新模板",
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 4),
                Checked = true
            };

            // The selected name is shortened to 28 characters for the radio label.
            string updateText = _canUpdate && selected != null
                ? string.Format(CultureInfo.CurrentCulture, "更新当前选用的模板（{0}）",
                    EllipsisName(selected.Name, 28))
                : "更新当前选用的模板";
            _rbUpdate = new RadioButton
            {
                Text = updateText,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8),
                Enabled = _canUpdate
            };

            _lblName = new Label
            {
                AutoSize = true,
                Text = "模板名称：",
                Margin = new Padding(0, 4, 8, 8),
                Anchor = AnchorStyles.Left
            };
            _nameBox = new TextBox
            {
                Width = 340,
                Text = "我的排版模板",
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 0, 0, 0)
            };

            var nameRow = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0)
            };
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88f));
            nameRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            nameRow.Controls.Add(_lblName, 0, 0);
            nameRow.Controls.Add(_nameBox, 1, 0);

            // OK's DialogResult closes the dialog, but OnFormClosing can cancel that close when
            // the name is invalid.
            _ok = new Button
            {
                Text = "确定",
                DialogResult = DialogResult.OK,
                Width = 84
            };
            _cancel = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Width = 84
            };
            var flow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 16, 0, 0)
            };
            flow.Controls.Add(_cancel);
            flow.Controls.Add(_ok);

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(0)
            };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            layout.Controls.Add(_rbNew, 0, 0);
            layout.Controls.Add(_rbUpdate, 0, 1);
            layout.Controls.Add(nameRow, 0, 2);
            layout.Controls.Add(flow, 0, 3);

            AcceptButton = _ok;
            CancelButton = _cancel;

            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(_ok);
            UiTheme.StyleSecondaryButton(_cancel);
            UiTheme.StyleTextBox(_nameBox);
            UiTheme.StyleRadioButton(_rbNew);
            UiTheme.StyleRadioButton(_rbUpdate);
            UiTheme.FormatDialogButton(_ok);
            UiTheme.FormatDialogButton(_cancel);

            // Selecting "new" discards any typed text and restores the default name.
            _rbNew.CheckedChanged += (_, _) =>
            {
                if (_rbNew.Checked)
                    _nameBox.Text = "我的排版模板";
            };
            _rbUpdate.CheckedChanged += (_, _) =>
            {
                // Selecting "update" copies in the selected template's name, with a null name
                // becoming empty.
                if (_rbUpdate.Checked && _canUpdate && selected != null)
                    _nameBox.Text = selected.Name ?? string.Empty;
            };

            Controls.Add(layout);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Selecting all the text lets typing replace the prefilled name immediately.
            _nameBox.Focus();
            _nameBox.SelectAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Validation runs only for OK; setting e.Cancel keeps the dialog open so the user can
            // correct the name.
            if (DialogResult == DialogResult.OK)
            {
                string t = (_nameBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(t))
                {
                    e.Cancel = true;
                    MessageBox.Show(this, "请输入模板名称。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The 80-character limit applies to the trimmed text.
                if (t.Length > 80)
                {
                    e.Cancel = true;
                    MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture,
                        "名称过长（最多 80 字符），当前 {0} 字符。", t.Length), "FireLorvara",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Intent and the entry id are decided here at close, not when the radio changes.
                // EntryIdToUpdate is null whenever the intent is CreateNew.
                bool update = _rbUpdate.Checked && _canUpdate;
                Intent = update ? LayoutTemplateSaveIntent.UpdateExisting : LayoutTemplateSaveIntent.CreateNew;
                EntryIdToUpdate = update ? _entryIdToUpdate : null;
                TemplateName = t;
            }
            else
            {
                // Any close other than OK clears the name and the Id, while Intent is left as it
                // was.
                TemplateName = null;
                EntryIdToUpdate = null;
            }

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Blank or null names show a placeholder. Longer names keep maxChars − 1 characters plus
        /// an ellipsis, so a 40-character name with limit 28 becomes 27 characters plus "…".
        /// </summary>
        private static string EllipsisName(string name, int maxChars)
        {
            string n = string.IsNullOrWhiteSpace(name) ? "未命名" : name.Trim();
            if (n.Length <= maxChars)
                return n;
            return n.Substring(0, Math.Max(0, maxChars - 1)) + "…";
        }
    }
}
