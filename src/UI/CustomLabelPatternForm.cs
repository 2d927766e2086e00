/*
 * Runs a fixed dialog that collects a display name and a label pattern string. When the user
 * confirms, OnFormClosing trims and validates both fields. Any failed check cancels the close and
 * shows a message, so the dialog stays open for correction. On success the values are exposed
 * through PatternName and PatternText; on any other outcome both properties are null. Callers read
 * the two properties after the dialog closes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    internal sealed class CustomLabelPatternForm : Form
    {
        private readonly TextBox _nameBox;
        private readonly TextBox _patternBox;
        private readonly Button _ok;
        private readonly Button _cancel;

        /// <summary>
        /// Set only in OnFormClosing: the trimmed values after a successful OK, and null for every
        /// other result.
        /// </summary>
        public string PatternName { get; private set; }
        public string PatternText { get; private set; }

        public CustomLabelPatternForm()
        {
            Text = "添加自定义标签模板";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(0),
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            var hint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                Text = "占位符：{n} 数字  {A}/{a} 字母  {R} 罗马(I II)  {o} ①–⑳(超出为数字)。示例：Fig.{n}、({A})、Panel-{a}",
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 12),
            };

            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 2,
                Padding = new Padding(0),
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var lbl1 = new Label
            {
                Text = "显示名称：",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 8),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            // Prefilled defaults, so an untouched dialog passes every check.
            _nameBox = new TextBox { Text = "我的格式", Width = 320, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 8) };

            var lbl2 = new Label
            {
                Text = "格式：",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 8),
            };
            _patternBox = new TextBox { Text = "Fig.{n}", Width = 320, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 0, 0) };

            grid.Controls.Add(lbl1, 0, 0);
            grid.Controls.Add(_nameBox, 1, 0);
            grid.Controls.Add(lbl2, 0, 1);
            grid.Controls.Add(_patternBox, 1, 1);

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 16, 0, 0),
            };
            // The buttons' DialogResult sets the form's result and closes it, and that result is
            // what OnFormClosing inspects.
            _ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 84 };
            _cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 84 };
            // In a right-to-left flow, the first control added sits rightmost, so Cancel appears
            // to the right of OK.
            buttons.Controls.Add(_cancel);
            buttons.Controls.Add(_ok);

            root.Controls.Add(hint, 0, 0);
            root.Controls.Add(grid, 0, 1);
            root.Controls.Add(buttons, 0, 2);

            // Enter confirms through OK and Esc closes through Cancel.
            AcceptButton = _ok;
            CancelButton = _cancel;

            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(_ok);
            UiTheme.StyleSecondaryButton(_cancel);
            UiTheme.StyleTextBox(_nameBox);
            UiTheme.StyleTextBox(_patternBox);
            UiTheme.FormatDialogButton(_ok);
            UiTheme.FormatDialogButton(_cancel);

            Controls.Add(root);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _patternBox.Focus();
            // Selecting the default pattern lets typing replace it directly.
            _patternBox.SelectAll();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing with the title-bar button leaves a non-OK result, so it takes the null
            // branch.
            if (DialogResult == DialogResult.OK)
            {
                // Null is treated as empty, and both fields are trimmed before the length checks,
                // so surrounding spaces neither count nor get stored.
                var n = (_nameBox.Text ?? string.Empty).Trim();
                var p = (_patternBox.Text ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(n))
                {
                    e.Cancel = true;
                    MessageBox.Show(this, "请输入显示名称。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Length counts UTF-16 chars; the message reports the current count, for example
                // 45.
                if (n.Length > 40)
                {
                    e.Cancel = true;
                    MessageBox.Show(
                        this,
                        string.Format(CultureInfo.CurrentCulture, "名称过长（最多 40 字符），当前 {0}。", n.Length),
                        "FireLorvara",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }
                if (string.IsNullOrEmpty(p))
                {
                    e.Cancel = true;
                    MessageBox.Show(this, "请输入格式串。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (p.Length > 120)
                {
                    e.Cancel = true;
                    MessageBox.Show(this, "格式串过长（最多 120 字符）。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Ordinal matching is case-sensitive: "{N}" is not accepted, while "{A}" and "{a}"
                // are separate tokens. Only the presence of at least one token is checked.
                // "Fig.{n}" passes, "Fig.{x}" fails.
                var tokens = new[] { "{n}", "{A}", "{a}", "{R}", "{o}" };
                if (!tokens.Any(t => p.IndexOf(t, StringComparison.Ordinal) >= 0))
                {
                    e.Cancel = true;
                    MessageBox.Show(this, "格式串中请至少包含一种占位符：{n}、{A}、{a}、{R}、{o}。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                PatternName = n;
                PatternText = p;
            }
            else
            {
                PatternName = null;
                PatternText = null;
            }

            // Reached only when no check cancelled the close, so FormClosing subscribers never see
            // a rejected attempt.
            base.OnFormClosing(e);
        }
    }
}
