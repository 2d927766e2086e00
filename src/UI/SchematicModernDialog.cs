/*
 * Shared helpers for building illustration dialogs. ApplyShell sets window sizing and chrome.
 * CreateRootLayout stacks a header, a toolbar, a body and a footer in one column, with the body
 * taking the spare height. CreateFooter and CreateToolbar build the flow panels that usually fill
 * the footer and toolbar slots.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 插图对话框共用的现代外壳：标题栏 + 工具条 + 主体 + 底部按钮。
    /// </summary>
    internal static class SchematicModernDialog
    {
        /// <summary>
        /// A null form is ignored.
        /// </summary>
        public static void ApplyShell(Form form, int clientWidth, int clientHeight)
        {
            if (form == null)
            {
                return;
            }

            form.AutoSize = false;
            form.AutoScroll = true;
            form.FormBorderStyle = FormBorderStyle.Sizable;
            form.MinimizeBox = false;
            form.MaximizeBox = true;
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Padding = new Padding(0);
            // MinimumSize applies to the whole window, so adding 16 and 40 to the client size
            // leaves room for the borders and title bar. With a 600×400 client the minimum is
            // 616×440.
            form.MinimumSize = new Size(clientWidth + 16, clientHeight + 40);
            form.ClientSize = new Size(clientWidth, clientHeight);
            // The font is replaced only when its family name differs, compared ordinally, so a
            // form already using the default family keeps its current size and style.
            if (!string.Equals(form.Font?.Name, UiTheme.DefaultUiFont.Name, StringComparison.Ordinal))
            {
                form.Font = UiTheme.DefaultUiFont;
            }

            UiTheme.ApplyFormChrome(form);
            UiTheme.AttachCollapsedDialogGuard(form);
        }

        /// <summary>
        /// Any of the four parts may be null, which leaves its row empty. The auto-size rows then
        /// collapse, while the body row still takes all remaining height. Each part that is passed
        /// in is docked to fill its cell.
        /// </summary>
        public static TableLayoutPanel CreateRootLayout(Control header, Control toolbar, Control body, Control footer)
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(16, 12, 16, 12),
                BackColor = SystemColors.Window,
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            if (header != null)
            {
                header.Dock = DockStyle.Fill;
                root.Controls.Add(header, 0, 0);
            }

            if (toolbar != null)
            {
                toolbar.Dock = DockStyle.Fill;
                root.Controls.Add(toolbar, 0, 1);
            }

            if (body != null)
            {
                body.Dock = DockStyle.Fill;
                root.Controls.Add(body, 0, 2);
            }

            if (footer != null)
            {
                footer.Dock = DockStyle.Fill;
                root.Controls.Add(footer, 0, 3);
            }

            return root;
        }

        /// <summary>
        /// In right-to-left flow, the first child sits at the right edge. Cancel is therefore
        /// rightmost, with OK to its left.
        /// </summary>
        public static FlowLayoutPanel CreateFooter(Button ok, Button cancel)
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 12, 0, 0),
                Margin = new Padding(0),
                Controls = { cancel, ok },
            };
        }

        /// <summary>
        /// Null entries, and a null array, are skipped. The controls wrap onto new lines when the
        /// bar is narrower than their total width.
        /// </summary>
        public static FlowLayoutPanel CreateToolbar(params Control[] controls)
        {
            var bar = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0, 4, 0, 8),
                Margin = new Padding(0),
            };
            if (controls != null)
            {
                foreach (var control in controls)
                {
                    if (control != null)
                    {
                        bar.Controls.Add(control);
                    }
                }
            }

            return bar;
        }
    }
}
