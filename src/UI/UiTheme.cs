/*
 * Holds the shared colours and a lazily built default font, and applies them to WinForms forms and
 * controls through static helpers that return early on null and otherwise only set properties. It
 * also builds cards, dialog headers, two-column form grids and button bars from those helpers.
 * ConfigureStandardDialog sets the border and sizing, then calls ApplyFormChrome and
 * AttachCollapsedDialogGuard. That guard runs TryRepairCollapsedDialog once, when the form is
 * first shown. The repair measures the form's top-level children with MeasureDialogContentSize.
 * The button-bar builders pair StylePrimaryButton or StyleSecondaryButton with FormatDialogButton,
 * so buttons get their colours first and then a minimum size based on their text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>主控台与对话框统一配色与样式辅助</summary>
    internal static class UiTheme
    {
        /// <summary>表单与大块浅色底</summary>
        public static readonly Color FormBack = Color.FromArgb(248, 250, 252);

        /// <summary>
        /// Used as the background of inputs, secondary and icon buttons, cards and grid cells, so
        /// changing it restyles all of them together.
        /// </summary>
        public static readonly Color Surface = Color.White;
        public static readonly Color TextPrimary = Color.FromArgb(30, 41, 59);
        public static readonly Color TextSecondary = Color.FromArgb(100, 116, 139);
        /// <summary>
        /// Color is a value type, so these three fields copy the EvneRiaBrandColors values once,
        /// when UiTheme is first initialized; later reads of these fields return that copy.
        /// </summary>
        public static readonly Color Accent = EvneRiaBrandColors.Accent;
        public static readonly Color AccentHover = EvneRiaBrandColors.AccentHover;
        public static readonly Color AccentPressed = EvneRiaBrandColors.AccentPressed;
        /// <summary>
        /// Shared border colour for cards, grid lines and outlined buttons; CreateModernCard swaps
        /// it for Accent while an interactive card is hovered.
        /// </summary>
        public static readonly Color BorderSubtle = Color.FromArgb(226, 232, 240);
        /// <summary>停靠侧栏滚动区底色</summary>
        public static readonly Color DockedPanelScrollBack = EvneRiaBrandColors.DockedPanelScrollBack;
        /// <summary>停靠侧栏分节细线</summary>
        public static readonly Color DockedSectionRuleLine = EvneRiaBrandColors.DockedSectionRuleLine;
        /// <summary>停靠侧栏分节标题</summary>
        public static readonly Color DockedSectionTitle = EvneRiaBrandColors.SectionTitle;
        /// <summary>浮动工具条底色</summary>
        internal static readonly Color FloatingToolbarBackdrop = Color.FromArgb(244, 246, 250);
        /// <summary>
        /// StyleDataGridView also uses this as the header selection colour, so a selected header
        /// cell looks the same as an unselected one.
        /// </summary>
        public static readonly Color DataGridHeaderBack = Color.FromArgb(241, 245, 249);
        public static readonly Color DataGridSelectionBack = Color.FromArgb(219, 234, 254);
        /// <summary>
        /// CreateStatusBadge chooses between these Success and Neutral back/text pairs with its
        /// ready flag.
        /// </summary>
        public static readonly Color SuccessBadgeBack = Color.FromArgb(220, 252, 231);
        public static readonly Color SuccessBadgeText = Color.FromArgb(21, 128, 61);
        public static readonly Color NeutralBadgeBack = Color.FromArgb(241, 245, 249);
        public static readonly Color NeutralBadgeText = Color.FromArgb(100, 116, 139);

        /// <summary>
        /// Cache behind DefaultUiFont. The same Font instance is handed to every form, grid, list
        /// and checkbox styled here, so callers should not dispose it.
        /// </summary>
        private static Font _defaultUiFont;

        /// <summary>
        /// The font is resolved on first read and cached; every later read returns the cached
        /// instance without trying the candidates again.
        /// </summary>
        public static Font DefaultUiFont
        {
            get
            {
                // Cache hit: the candidate probing below runs only while the field is still null.
                if (_defaultUiFont != null)
                {
                    return _defaultUiFont;
                }

                // Names are tried in order at 9 pt. The loop moves on to the next name only when
                // the Font constructor throws ArgumentException, and the first name that
                // constructs is cached.
                string[] candidates = { "Microsoft YaHei UI", "Microsoft YaHei", "微软雅黑" };
                foreach (string name in candidates)
                {
                    try
                    {
                        _defaultUiFont = new Font(name, 9F, FontStyle.Regular, GraphicsUnit.Point);
                        return _defaultUiFont;
                    }
                    catch (ArgumentException)
                    {
                    }
                }

                // Reached only when every candidate threw. A new Font is built from the
                // message-box font's family, point size and style instead of caching the
                // SystemFonts object itself.
                Font fallback = SystemFonts.MessageBoxFont;
                _defaultUiFont = new Font(fallback.FontFamily, fallback.SizeInPoints, fallback.Style, GraphicsUnit.Point);
                return _defaultUiFont;
            }
        }

        /// <summary>
        /// Sets the form's back colour, fore colour and font. Child controls that leave these
        /// ambient properties unset inherit them from the form.
        /// </summary>
        public static void ApplyFormChrome(Form form)
        {
            if (form == null)
            {
                return;
            }

            form.BackColor = FormBack;
            form.ForeColor = TextPrimary;
            form.Font = DefaultUiFont;
        }

        /// <summary>
        /// 无边框浮动工具条统一壳：去掉标题栏与控制框、不显示于任务栏、统一底色。
        /// </summary>
        public static void ApplyFloatingToolbarForm(Form form)
        {
            if (form == null)
            {
                return;
            }

            // Removes the title bar, control box and taskbar entry, and clears the caption, so the
            // form shows only its client area.
            form.FormBorderStyle = FormBorderStyle.None;
            form.ShowInTaskbar = false;
            form.ShowIcon = false;
            form.ControlBox = false;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.Text = string.Empty;

            // A FloatingToolPanelForm applies its own shell colours through its method. Only other
            // forms get the backdrop colour and TopMost, so TopMost is not set here for
            // FloatingToolPanelForm.
            if (form is FloatingToolPanelForm floatingForm)
            {
                floatingForm.ApplyShellThemeAfterUiThemeApplied();
            }
            else
            {
                form.BackColor = FloatingToolbarBackdrop;
                form.ForeColor = TextPrimary;
                form.TopMost = true;
            }
        }

        /// <summary>
        /// Extension method, so callers can write button.StylePrimaryButton(). It gives a filled
        /// accent background with white text and no border, and uses the darker AccentHover and
        /// AccentPressed colours for mouse feedback.
        /// </summary>
        public static void StylePrimaryButton(this Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            // With visual-style back colour turned off, the BackColor and FlatAppearance colours
            // set below are the ones actually painted.
            button.UseVisualStyleBackColor = false;
            button.BackColor = Accent;
            button.ForeColor = Color.White;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.BorderColor = Accent;
            button.FlatAppearance.MouseOverBackColor = AccentHover;
            button.FlatAppearance.MouseDownBackColor = AccentPressed;
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Extension counterpart to the primary style: white fill, a 1 px BorderSubtle outline, and
        /// light grey hover and press fills.
        /// </summary>
        public static void StyleSecondaryButton(this Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = Surface;
            button.ForeColor = TextPrimary;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = BorderSubtle;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 245, 249);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 232, 240);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>成功类操作沿用主按钮样式</summary>
        public static void StyleSuccessButton(Button button)
        {
            StylePrimaryButton(button);
        }

        /// <summary>
        /// Extension method; only the flat style and colours change, and item height and drop-down
        /// behaviour are left alone.
        /// </summary>
        public static void StyleComboBox(this ComboBox comboBox)
        {
            if (comboBox == null)
            {
                return;
            }

            comboBox.FlatStyle = FlatStyle.Flat;
            comboBox.BackColor = Surface;
            comboBox.ForeColor = TextPrimary;
        }

        /// <summary>
        /// Not an extension method, unlike the ComboBox helper, so it must be called as
        /// UiTheme.StyleTextBox(box).
        /// </summary>
        public static void StyleTextBox(TextBox textBox)
        {
            if (textBox == null)
            {
                return;
            }

            textBox.BackColor = Surface;
            textBox.ForeColor = TextPrimary;
            textBox.BorderStyle = BorderStyle.FixedSingle;
        }

        /// <summary>
        /// Only the colours are set here; the border and font keep whatever the control already
        /// has.
        /// </summary>
        public static void StyleNumericUpDown(this NumericUpDown numeric)
        {
            if (numeric == null)
            {
                return;
            }

            numeric.BackColor = Surface;
            numeric.ForeColor = TextPrimary;
        }
        /// <summary>浮动工具条“图标按钮”样式：白底细边、无文字。</summary>
        public static void StyleFloatingIconButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = Surface;
            button.ForeColor = TextPrimary;
            button.Text = string.Empty;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = BorderSubtle;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 245, 249);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 232, 240);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// Unlike the floating icon variants, this keeps the button's Text. Its hover and press
        /// fills are different light tints from those of the other outlined buttons.
        /// </summary>
        public static void StyleDockedSidebarIconButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = Surface;
            button.ForeColor = TextPrimary;
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = BorderSubtle;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(238, 242, 255);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(224, 231, 255);
            button.Cursor = Cursors.Hand;
        }

        /// <param name="shellTransparencyKeyRgb">宿主窗体 <see cref="Form.TransparencyKey"/> 的 RGB；按钮底色、悬停与按下色均取此色。</param>
        public static void StyleFloatingToolbarIconButtonForShellTransparent(Button button, Color shellTransparencyKeyRgb)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = shellTransparencyKeyRgb;
            button.ForeColor = TextPrimary;
            button.Text = string.Empty;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = shellTransparencyKeyRgb;
            button.FlatAppearance.MouseDownBackColor = shellTransparencyKeyRgb;
            button.Cursor = Cursors.Hand;
        }
        /// <summary>
        /// 浮动工具条图标按钮：半透明浅色底、无边框，
        /// 悬停与按下时以更深的浅色反馈。
        /// </summary>
        public static void StyleFloatingToolbarIconButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            // The alpha values rise from 95 at rest to 165 on hover and 190 when pressed, so the
            // background becomes more opaque as interaction goes further.
            button.BackColor = Color.FromArgb(95, 250, 251, 255);
            button.ForeColor = TextPrimary;
            button.Text = string.Empty;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(165, 230, 236, 250);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(190, 210, 224, 245);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>与浮动工具条底色 <see cref="FloatingToolbarBackdrop"/> 一致的图标按钮底色。</summary>
        public static void StyleFloatingToolbarIconButtonOnBackdrop(Button button)
        {
            if (button == null)
            {
                return;
            }

            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = FloatingToolbarBackdrop;
            button.ForeColor = TextPrimary;
            button.Text = string.Empty;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(241, 245, 249);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(226, 232, 240);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>
        /// 现代化数据网格：弱线、灰表头、斑马行、统一字体与选中色。
        /// </summary>
        public static void StyleDataGridView(DataGridView grid)
        {
            if (grid == null)
            {
                return;
            }

            grid.BorderStyle = BorderStyle.None;
            grid.BackgroundColor = Surface;
            grid.GridColor = BorderSubtle;
            // Header visual styles must be off, or the ColumnHeadersDefaultCellStyle colours below
            // are not painted.
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.RowHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            grid.Font = DefaultUiFont;
            grid.DefaultCellStyle.BackColor = Surface;
            grid.DefaultCellStyle.ForeColor = TextPrimary;
            grid.DefaultCellStyle.SelectionBackColor = DataGridSelectionBack;
            grid.DefaultCellStyle.SelectionForeColor = TextPrimary;
            // The cell padding of 6 px left and right and 4 px top and bottom sits inside the 26
            // px row template height set further down.
            grid.DefaultCellStyle.Padding = new Padding(6, 4, 6, 4);
            grid.ColumnHeadersDefaultCellStyle.BackColor = DataGridHeaderBack;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = TextPrimary;
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = DataGridHeaderBack;
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = TextPrimary;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(6, 6, 6, 6);
            grid.ColumnHeadersHeight = 32;
            grid.RowTemplate.Height = 26;
            // Only the back colour alternates; alternate rows keep the default fore colour and the
            // default selection colours.
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(252, 252, 253);
        }

        /// <summary>统一 TabControl 样式。</summary>
        public static void StyleTabControl(TabControl tabs)
        {
            if (tabs == null)
            {
                return;
            }

            tabs.Font = DefaultUiFont;
            tabs.Padding = new Point(14, 6);
            tabs.SizeMode = TabSizeMode.Fixed;
            tabs.ItemSize = new Size(88, 30);
            tabs.Appearance = TabAppearance.Normal;
            tabs.Multiline = false;
            tabs.BackColor = FormBack;
            foreach (TabPage page in tabs.TabPages)
            {
                page.BackColor = FormBack;
                page.Padding = new Padding(4, 8, 4, 4);
                page.UseVisualStyleBackColor = false;
            }
        }

        /// <summary>
        /// IntegralHeight is false so the list can be sized to any height, not only to a whole
        /// number of item rows.
        /// </summary>
        public static void StyleListBox(ListBox listBox)
        {
            if (listBox == null)
            {
                return;
            }

            listBox.BackColor = Surface;
            listBox.ForeColor = TextPrimary;
            listBox.BorderStyle = BorderStyle.FixedSingle;
            listBox.Font = DefaultUiFont;
            listBox.IntegralHeight = false;
        }

        /// <summary>
        /// Extension method. A transparent background lets the parent's colour show behind the box
        /// and text.
        /// </summary>
        public static void StyleCheckBox(this CheckBox checkBox)
        {
            if (checkBox == null)
            {
                return;
            }

            checkBox.ForeColor = TextPrimary;
            checkBox.BackColor = Color.Transparent;
            checkBox.FlatStyle = FlatStyle.Standard;
            checkBox.Font = DefaultUiFont;
        }

        /// <summary>
        /// Same settings as StyleCheckBox, but not an extension method.
        /// </summary>
        public static void StyleRadioButton(RadioButton radioButton)
        {
            if (radioButton == null)
            {
                return;
            }

            radioButton.ForeColor = TextPrimary;
            radioButton.BackColor = Color.Transparent;
            radioButton.FlatStyle = FlatStyle.Standard;
            radioButton.Font = DefaultUiFont;
        }

        /// <summary>对话框底部按钮：按文本宽度自动撑开，避免「关闭」被压缩。</summary>
        public static void FormatDialogButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            Padding pad = button.Padding;
            if (pad.Left < 12 && pad.Right < 12)
            {
                button.Padding = new Padding(18, 6, 18, 6);
            }

            // The text is measured as a single unconstrained line with the button's own font,
            // falling back to DefaultUiFont when Font is null.
            Font font = button.Font ?? DefaultUiFont;
            Size textSize = TextRenderer.MeasureText(
                button.Text ?? string.Empty,
                font,
                Size.Empty,
                TextFormatFlags.SingleLine);
            // Example: text measuring 40×17 with padding 18/6 gives width max(88, 40+36+8) = 88
            // and height max(30, 17+12+4) = 33.
            int width = Math.Max(88, textSize.Width + button.Padding.Horizontal + 8);
            int height = Math.Max(30, textSize.Height + button.Padding.Vertical + 4);
            // GrowAndShrink with this MinimumSize lets the button grow with its content but never
            // become smaller than the measured size. The measurement is not rerun if Text changes
            // later.
            button.AutoSize = true;
            button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            button.MinimumSize = new Size(width, height);
        }

        /// <summary>只读信息框：浅灰底、细边框。</summary>
        public static void StyleMutedReadOnlyTextBox(TextBox textBox)
        {
            if (textBox == null)
            {
                return;
            }

            // Forces read-only and a light grey fill so the box reads as information rather than
            // input; border and font match StyleTextBox and the list styling.
            textBox.ReadOnly = true;
            textBox.BackColor = Color.FromArgb(243, 244, 246);
            textBox.ForeColor = TextPrimary;
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.Font = DefaultUiFont;
        }

        /// <summary>柔和红描边按钮，与实心主按钮区分。</summary>
        public static void StyleDangerOutlineButton(Button button)
        {
            if (button == null)
            {
                return;
            }

            // Outline style in a red tone on white with 1 px border, giving pale red fills on
            // hover and press; it contrasts with the filled accent primary button.
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = Surface;
            button.ForeColor = Color.FromArgb(185, 28, 28);
            button.FlatAppearance.BorderSize = 1;
            button.FlatAppearance.BorderColor = Color.FromArgb(252, 165, 165);
            button.FlatAppearance.MouseOverBackColor = Color.FromArgb(254, 242, 242);
            button.FlatAppearance.MouseDownBackColor = Color.FromArgb(254, 226, 226);
            button.Cursor = Cursors.Hand;
        }

        /// <summary>对话框内容区卡片：白底 + 细边。</summary>
        /// <param name="addContentPadding">同 cardPadding：false 时卡片不留内边距。</param>
        /// <param name="interactive">鼠标在卡片或其直接子控件上时边框改为主色。</param>
        /// <param name="withShadow">右、下两边多画一道浅阴影。</param>
        public static Panel CreateModernCard(bool autoSize = true, bool addContentPadding = true, bool cardPadding = true,
            bool interactive = false, bool withShadow = false)
        {
            // Content padding of 14/12 is applied only when both addContentPadding and cardPadding
            // are true. An auto-sized card docks to the top, and otherwise Dock is None for the
            // caller to set.
            Panel card = new Panel
            {
                AutoSize = autoSize,
                Dock = autoSize ? DockStyle.Top : DockStyle.None,
                BackColor = Surface,
                Padding = addContentPadding && cardPadding ? new Padding(14, 12, 14, 12) : Padding.Empty,
                Margin = new Padding(0, 0, 0, 12)
            };
            // Captured by both the tracking handler and the Paint handler, which chooses the
            // border colour from it. It is false for non-interactive cards, so their border is
            // always BorderSubtle.
            bool hot = false;
            if (interactive)
            {
                // Hover is recomputed from the real cursor position rather than from the event
                // type. Moving from the card onto a child raises MouseLeave while the pointer is
                // still inside the card, and the rectangle test keeps hot true. The card is
                // repainted only when the state actually flips.
                EventHandler track = delegate
                {
                    bool over = card.ClientRectangle.Contains(card.PointToClient(Control.MousePosition));
                    if (over != hot)
                    {
                        hot = over;
                        card.Invalidate();
                    }
                };
                card.MouseEnter += track;
                card.MouseLeave += track;
                // Every control added to the card after this point gets the tracking handlers, but
                // only direct children do; controls nested inside them do not update hot.
                card.ControlAdded += (_, e) =>
                {
                    e.Control.MouseEnter += track;
                    e.Control.MouseLeave += track;
                };
            }

            card.Paint += delegate(object _, PaintEventArgs e)
            {
                // A new pen is created for each paint and disposed when painting finishes.
                using (Pen pen = new Pen(hot ? Accent : BorderSubtle))
                {
                    // DrawRectangle covers Width+1 by Height+1 pixels, so shrinking by 1 keeps the
                    // right and bottom border lines inside the client area.
                    Rectangle rect = card.ClientRectangle;
                    rect.Width -= 1;
                    rect.Height -= 1;
                    if (withShadow)
                    {
                        // The border shrinks by 2 px so a soft shadow fits along the right and bottom edges.
                        rect.Width -= 2;
                        rect.Height -= 2;
                        // Example: a 200×100 client becomes rect 197×97, so Right is 197 and
                        // Bottom is 97. The 2 px shadow then runs down x=198 from y=3 to y=98, and
                        // along y=98 from x=3 to x=198, with the 3 px offset leaving the top-left
                        // corner unshadowed.
                        using (Pen shadow = new Pen(Color.FromArgb(203, 213, 225), 2f))
                        {
                            e.Graphics.DrawLine(shadow, rect.Right + 1, rect.Top + 3, rect.Right + 1, rect.Bottom + 1);
                            e.Graphics.DrawLine(shadow, rect.Left + 3, rect.Bottom + 1, rect.Right + 1, rect.Bottom + 1);
                        }
                    }

                    e.Graphics.DrawRectangle(pen, rect);
                }
            };
            return card;
        }

        public static Panel CreateFillCard()
        {
            // It is built with autoSize false, so the card is not interactive, has no shadow and
            // keeps the content padding. Dock and Margin are then overridden so the card fills its
            // parent flush.
            Panel card = CreateModernCard(autoSize: false);
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0);
            return card;
        }

        /// <summary>
        /// Creates a new 10 pt bold font in the default UI family for each title, with a 4 px
        /// bottom margin to separate it from the content below.
        /// </summary>
        public static Label CreateSectionTitle(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font(DefaultUiFont.FontFamily, 10F, FontStyle.Bold),
                ForeColor = TextPrimary,
                Margin = new Padding(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// ready picks the success colours; otherwise the neutral pair is used. The padding gives
        /// the auto-sized label a pill-like inset around the text.
        /// </summary>
        public static Label CreateStatusBadge(string text, bool ready)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                BackColor = ready ? SuccessBadgeBack : NeutralBadgeBack,
                ForeColor = ready ? SuccessBadgeText : NeutralBadgeText,
                Padding = new Padding(8, 3, 8, 3),
                Margin = new Padding(0, 0, 0, 0),
                TextAlign = ContentAlignment.MiddleCenter
            };
        }

        /// <summary>
        /// A two-by-two table holds the 44 px icon from DialogIconHelper in an auto-width column
        /// spanning both rows. Title and subtitle stack in the stretching second column.
        /// </summary>
        public static Panel CreateDialogHeader(string title, string subtitle, string assetKey)
        {
            Panel host = new Panel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 0, 0, 12),
                Margin = new Padding(0, 0, 0, 4),
                BackColor = Color.Transparent
            };

            TableLayoutPanel layout = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Color.Transparent
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            PictureBox icon = DialogIconHelper.CreateHeaderIcon(assetKey, 44);
            layout.Controls.Add(icon, 0, 0);
            layout.SetRowSpan(icon, 2);

            Label titleLabel = new Label
            {
                Text = title,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Font = new Font(DefaultUiFont.FontFamily, 13F, FontStyle.Bold),
                ForeColor = TextPrimary,
                Margin = new Padding(0, 0, 0, 4)
            };
            layout.Controls.Add(titleLabel, 1, 0);

            // A maximum width of 640 with height 0 wraps long subtitles at 640 px with no height
            // limit; a null subtitle becomes empty text.
            Label subtitleLabel = new Label
            {
                Text = subtitle ?? string.Empty,
                AutoSize = true,
                MaximumSize = new Size(640, 0),
                ForeColor = TextSecondary,
                Margin = new Padding(0, 0, 0, 0)
            };
            layout.Controls.Add(subtitleLabel, 1, 1);

            host.Controls.Add(layout);
            return host;
        }

        /// <summary>
        /// No icon here. When both labels dock to the top, the one added last is laid out first and
        /// takes the top edge. Adding the subtitle before the title therefore puts the title above
        /// it.
        /// </summary>
        public static Panel CreateTextDialogHeader(string title, string subtitle)
        {
            Panel host = new Panel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 0, 0, 12),
                Margin = new Padding(0, 0, 0, 4),
                BackColor = Color.Transparent
            };

            // A null or whitespace subtitle adds no label, so the header then contains only the
            // title.
            if (!string.IsNullOrWhiteSpace(subtitle))
            {
                host.Controls.Add(new Label
                {
                    Text = subtitle,
                    AutoSize = true,
                    MaximumSize = new Size(340, 0),
                    Dock = DockStyle.Top,
                    ForeColor = TextSecondary,
                    Margin = new Padding(0),
                    Padding = new Padding(0, 0, 0, 0)
                });
            }

            host.Controls.Add(new Label
            {
                Text = title,
                AutoSize = true,
                Dock = DockStyle.Top,
                Font = new Font(DefaultUiFont.FontFamily, 13F, FontStyle.Bold),
                ForeColor = TextPrimary,
                Margin = new Padding(0),
                Padding = new Padding(0, 0, 0, 4)
            });

            return host;
        }

        /// <param name="sizable">可拖动改变大小（带最大化按钮）；自动尺寸时只随内容变大、不收缩。</param>
        /// <param name="fixedSize">false 与 sizable: true 相同。</param>
        /// <param name="acceptActivation">显示后主动激活窗口，取得键盘焦点。</param>
        public static void ConfigureStandardDialog(Form form, bool autoSize = true, bool sizable = false, bool fixedSize = true,
            bool showMinimize = false, bool showInTaskbar = false, bool acceptActivation = false)
        {
            if (form == null)
            {
                return;
            }

            // Defaults (sizable false, fixedSize true) give FixedDialog with no maximize box.
            // Either sizable true or fixedSize false gives a sizable border with maximize.
            bool resizable = sizable || !fixedSize;
            form.FormBorderStyle = resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedDialog;
            form.MinimizeBox = showMinimize;
            form.MaximizeBox = resizable;
            form.ShowInTaskbar = showInTaskbar;
            form.StartPosition = FormStartPosition.CenterScreen;

            if (autoSize)
            {
                form.AutoSize = true;
                // When auto-sized, a resizable dialog only grows to fit its content; a fixed one
                // grows or shrinks to fit.
                form.AutoSizeMode = resizable ? AutoSizeMode.GrowOnly : AutoSizeMode.GrowAndShrink;
            }

            if (acceptActivation)
            {
                // Activation happens in Shown, after the window is visible, so the form takes
                // keyboard focus once it appears.
                form.Shown += (_, __) => form.Activate();
            }

            // Padding.All is -1 whenever the sides differ. So only an all-zero padding is
            // replaced, and a padding such as (0,8,0,0) is kept.
            if (form.Padding.All == 0)
            {
                form.Padding = new Padding(16);
            }

            // Colours and font are applied before the guard is attached; the repair runs later,
            // when the form is shown.
            ApplyFormChrome(form);
            AttachCollapsedDialogGuard(form);
        }

        /// <summary>
        /// AutoSize 窗体在部分环境下被算得过矮时，显示后自动修复。
        /// </summary>
        public static void AttachCollapsedDialogGuard(Form form)
        {
            if (form == null)
            {
                return;
            }

            // The handler removes itself before repairing, so the repair check runs only on the
            // first Shown of the form.
            void OnDialogShownRepairLayout(object sender, EventArgs e)
            {
                form.Shown -= OnDialogShownRepairLayout;
                TryRepairCollapsedDialog(form);
            }

            form.Shown -= OnDialogShownRepairLayout;
            form.Shown += OnDialogShownRepairLayout;
        }

        /// <summary>
        /// Returns false and changes nothing for a null or disposed form, or when the client height
        /// is already 100 or more; it returns true after resizing.
        /// </summary>
        public static bool TryRepairCollapsedDialog(Form form)
        {
            if (form == null || form.IsDisposed)
            {
                return false;
            }

            if (form.ClientSize.Height >= 100)
            {
                return false;
            }

            // Layout is forced first so the children report current sizes before they are
            // measured.
            form.PerformLayout();
            Size content = MeasureDialogContentSize(form);
            // Example: client 300×40, content 420×90 and no MinimumSize give width
            // max(max(300,420), max(0,360)) = 420 and height max(max(90,140), 0) = 140.
            int width = Math.Max(Math.Max(form.ClientSize.Width, content.Width), Math.Max(form.MinimumSize.Width, 360));
            int height = Math.Max(Math.Max(content.Height, 140), form.MinimumSize.Height);
            if (height < 140)
            {
                int rows = CountInteractiveControls(form);
                height = Math.Min(720, Math.Max(220, 96 + rows * 32));
            }

            // AutoSize is turned off so the explicit ClientSize below is kept rather than
            // recomputed back to the collapsed size.
            form.AutoSize = false;
            form.ClientSize = new Size(width, height);
            // Raises a minimum height below 160 to 160, and sets the minimum width to at least
            // min(width, 360). For example, a width of 420 gives a minimum width of 360.
            if (form.MinimumSize.Height < 160)
            {
                form.MinimumSize = new Size(Math.Max(form.MinimumSize.Width, Math.Min(width, 360)), Math.Max(form.MinimumSize.Height, 160));
            }

            return true;
        }

        /// <summary>
        /// Measures as if the visible top-level controls were stacked vertically: it keeps the
        /// widest one and sums their heights plus margins. It does not look inside nested
        /// containers, and it adds 8 px of slack at the end.
        /// </summary>
        private static Size MeasureDialogContentSize(Form form)
        {
            int width = form.Padding.Horizontal;
            int height = form.Padding.Vertical;
            // The width offered to each control is at least 400 px, even on a narrower collapsed
            // form.
            int availWidth = Math.Max(form.ClientSize.Width, Math.Max(form.MinimumSize.Width, 400));

            foreach (Control control in form.Controls)
            {
                if (control == null || !control.Visible)
                {
                    continue;
                }

                Size pref;
                try
                {
                    // A height of 0 in the proposed size leaves height unconstrained. If the
                    // control throws, its current Size is used instead.
                    pref = control.GetPreferredSize(new Size(availWidth, 0));
                }
                catch
                {
                    pref = control.Size;
                }

                width = Math.Max(width, pref.Width + form.Padding.Horizontal + control.Margin.Horizontal);
                // The larger of preferred and current height is used, so a control that is already
                // taller than it prefers still counts at its full height.
                height += Math.Max(pref.Height, control.Height) + control.Margin.Vertical;
            }

            return new Size(width, height + 8);
        }

        /// <summary>
        /// Recursively counts Buttons, CheckBoxes, RadioButtons, TextBoxes, NumericUpDowns,
        /// ComboBoxes, TrackBars and Labels at every depth under root. A container counts only if
        /// it is one of those types, but its children are still visited.
        /// </summary>
        private static int CountInteractiveControls(Control root)
        {
            if (root == null)
            {
                return 0;
            }

            int count = 0;
            foreach (Control child in root.Controls)
            {
                if (child is Button || child is CheckBox || child is RadioButton || child is TextBox ||
                    child is NumericUpDown || child is ComboBox || child is TrackBar || child is Label)
                {
                    count++;
                }

                if (child.HasChildren)
                {
                    count += CountInteractiveControls(child);
                }
            }

            return count;
        }

        /// <summary>
        /// Anchored top-left with a 4 px top margin, which roughly lines the text up with the input
        /// in the next column when rows are built by AddFormGridRow.
        /// </summary>
        public static Label CreateFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                ForeColor = TextPrimary,
                Margin = new Padding(0, 4, 8, 4)
            };
        }

        /// <summary>
        /// Column 0 auto-sizes to the widest label and column 1 takes the remaining width;
        /// AddFormGridRow adds rows one at a time.
        /// </summary>
        public static TableLayoutPanel CreateFormGrid()
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                BackColor = Color.Transparent
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            return grid;
        }

        public static void AddFormGridRow(TableLayoutPanel grid, string label, Control control)
        {
            if (grid == null || control == null)
            {
                return;
            }

            // The postfix increment returns the old count as this row's index. For example, a
            // fresh grid places its first pair in row 0 and leaves RowCount at 1.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(CreateFieldLabel(label), 0, row);
            // The control's own margin is replaced by 2 px top and bottom, which overwrites any
            // margin the caller set.
            control.Margin = new Padding(0, 2, 0, 2);
            grid.Controls.Add(control, 1, row);
        }

        /// <summary>
        /// Each button is styled before FormatDialogButton measures it. Because the flow runs right
        /// to left, cancel is added first and sits at the far right, with the primary button to its
        /// left.
        /// </summary>
        public static FlowLayoutPanel CreateDialogButtonBar(Button primary, Button cancel)
        {
            StylePrimaryButton(primary);
            StyleSecondaryButton(cancel);
            FormatDialogButton(primary);
            FormatDialogButton(cancel);

            FlowLayoutPanel bar = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };
            bar.Controls.Add(cancel);
            bar.Controls.Add(primary);
            return bar;
        }

        /// <summary>多按钮底栏：最后一个传入的按钮为主操作。</summary>
        public static FlowLayoutPanel CreateDialogButtonBar(params Button[] buttons)
        {
            FlowLayoutPanel bar = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };

            if (buttons == null)
            {
                return bar;
            }

            for (int i = 0; i < buttons.Length; i++)
            {
                Button button = buttons[i];
                if (button == null)
                {
                    continue;
                }

                if (i == buttons.Length - 1)
                {
                    StylePrimaryButton(button);
                }
                else
                {
                    StyleSecondaryButton(button);
                }

                FormatDialogButton(button);
                bar.Controls.Add(button);
            }

            return bar;
        }
    }
}
