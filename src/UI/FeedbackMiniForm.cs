/*
 * Collects one piece of feedback, either a bug or a feature wish, in a modal dialog that only
 * licensed users can open, and posts it to the license API. The form gathers an optional module, a
 * title, a description, up to three pasted screenshots and an optional contact handle. Submitting
 * follows a fixed chain: look up similar items, let the user link, heat, create new or cancel in a
 * second dialog, open a session with the license key and machine id, upload each image to get an
 * attachment id, then POST to the bugs or features endpoint. A 409 reply that carries a similar
 * list reopens that choice and sends a second POST. The check-duplicates button runs only the
 * lookup and, if an existing item is picked, the link or heat call. Every request shares one
 * static HttpClient, and the same rounded-painting helpers draw all cards and buttons in both
 * dialogs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 最小反馈提交窗：类型、模块、标题、说明、截图（最多 3 张，可粘贴）、微信可选。
    /// 网络调用使用 await。
    /// </summary>
    sealed class FeedbackMiniForm : Form
    {
        /// <summary>
        /// SubmitAsync and CheckDuplicateOnlyAsync treat index 0 as bug and any other index as
        /// feature. Reordering the items in the constructor therefore changes which endpoint is
        /// called.
        /// </summary>
        readonly ComboBox _type;
        /// <summary>
        /// Index 0 is the "not specified" entry, and SubmitAsync sends null for it instead of its
        /// text.
        /// </summary>
        readonly ComboBox _module;
        readonly TextBox _title, _body, _wechat;
        readonly CheckBox _notify;
        /// <summary>
        /// PNG bytes in paste order. AddImageBytes stops accepting at three entries, nothing in
        /// this class removes any, and SubmitAsync uploads them in this order.
        /// </summary>
        readonly List<byte[]> _images = new List<byte[]>();
        /// <summary>
        /// Holds the preview thumbnails only. Bytes are kept in _images even when a preview cannot
        /// be built, so the count of thumbnails can be lower than the count of images.
        /// </summary>
        readonly FlowLayoutPanel _thumbs;
        /// <summary>
        /// Shared progress and error line, written by pasting, submitting and the duplicate check
        /// alike.
        /// </summary>
        readonly Label _status;
        /// <summary>
        /// Disabled while SubmitAsync runs and re-enabled in its finally block, including after a
        /// cancel or a failure.
        /// </summary>
        readonly Button _btnSubmit;
        /// <summary>
        /// The three identity values are read once in the constructor through the Safe* wrappers,
        /// each falling back to an empty string when its lookup throws. The license key and machine
        /// id form the session request, and all three feed the board URL.
        /// </summary>
        readonly string _version;
        readonly string _machineId;
        readonly string _licenseKey;

        /// <summary>
        /// One client is shared by every instance of the form and by all calls, with a two-minute
        /// timeout and a fixed User-Agent set in CreateHttp.
        /// </summary>
        static readonly HttpClient Http = CreateHttp();

        /// <summary>
        /// Palette shared by the painting helpers; each background colour is paired with a matching
        /// border colour below.
        /// </summary>
        static readonly Color SiteBg = Color.FromArgb(255, 250, 245); // #FFFAF5
        static readonly Color SiteHeroTop = Color.FromArgb(255, 237, 213); // #FFEDD5
        static readonly Color SiteInk = Color.FromArgb(28, 25, 23); // #1C1917
        static readonly Color SiteMuted = Color.FromArgb(120, 113, 108); // #78716C
        static readonly Color SiteBorder = Color.FromArgb(214, 168, 130); // 略加强边框线
        static readonly Color FieldBorder = Color.FromArgb(194, 140, 100); // 模块容器边框（更深橙棕）
        static readonly Color FieldShellBack = Color.FromArgb(255, 252, 248);
        // 类型 / 模块 功能区：浅底 + 单色描边，与输入区分
        static readonly Color TypeShellBack = Color.FromArgb(239, 246, 255);   // 浅蓝
        static readonly Color TypeShellBorder = Color.FromArgb(96, 165, 250); // 蓝
        static readonly Color ModuleShellBack = Color.FromArgb(245, 243, 255); // 浅紫
        static readonly Color ModuleShellBorder = Color.FromArgb(167, 139, 250); // 紫
        /// <summary>
        /// Green fill and border for the badge that shows the unlocked identity line.
        /// </summary>
        static readonly Color SiteUnlockBack = Color.FromArgb(236, 253, 245); // emerald-50
        static readonly Color SiteUnlockBorder = Color.FromArgb(52, 211, 153); // emerald-400

        /// <summary>
        /// Entry point for the host. It checks the license before building any UI; unlicensed users
        /// get an explanation and the public feedback page instead of the form.
        /// </summary>
        internal static void ShowForHost(IWin32Window owner)
        {
            if (!LicensePolicy.IsLicensed())
            {
                MessageBox.Show(
                    owner as Form,
                    "反馈提交仅对已购用户开放。\n可先浏览官网看板，或完成注册激活后再提交。",
                    "FireLorvara",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // Runs only after the user dismisses the message box, because MessageBox.Show
                // blocks until then.
                AppUpdateService.OpenUrlInBrowser(AppSiteSettings.FeedbackPageUrl);
                return;
            }

            // The form is disposed as soon as the modal call returns, whatever the result.
            using (var dlg = new FeedbackMiniForm())
                OfficeModalHelper.ShowDialog(dlg, null);
        }

        /// <summary>
        /// Builds the whole layout in code. The identity fields are read first because the badge
        /// text concatenates _licenseKey and _version.
        /// </summary>
        FeedbackMiniForm()
        {
            // Must come before the badge label is created further down, which reads these values.
            _version = SafeVersion();
            _machineId = SafeMachine();
            _licenseKey = SafeLicense();

            Text = "FireLorvara · 快速反馈";
            UiTheme.ConfigureStandardDialog(this, fixedSize: false);
            // Set after the theme call so these border, colour and size values are the ones that
            // stay, whatever the helper assigned.
            FormBorderStyle = FormBorderStyle.FixedDialog;
            BackColor = SiteBg;
            ForeColor = SiteInk;
            // Starting size is 880x980, and MinimumSize keeps it from shrinking below 840x940.
            ClientSize = new Size(880, 980);
            MinimumSize = new Size(840, 940);
            MaximizeBox = false;
            Padding = new Padding(0);

            var root = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = SiteBg,
                Padding = new Padding(24, 16, 24, 16)
            };

            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 78,
                BackColor = Color.Transparent,
                Padding = new Padding(18, 12, 18, 12)
            };
            // Paints a rounded fill and border, then a 4 px orange strip 5 px above the bottom,
            // inset 12 px on each side. Math.Max keeps the strip width at zero when the header is
            // narrower than 24 px.
            header.Paint += (_, e) =>
            {
                PaintRoundedPanel(e.Graphics, header.ClientRectangle, SiteHeroTop, SiteBorder, radius: 12f, borderWidth: 2f);
                using (var accent = new SolidBrush(Color.FromArgb(249, 115, 22)))
                    e.Graphics.FillRectangle(accent, 12, header.Height - 5, Math.Max(0, header.Width - 24), 4);
            };
            // The region is rebuilt on every resize because the rounded clip depends on the
            // current size; without it the square corners would show outside the painted outline.
            header.Resize += (_, __) => ApplyRoundedRegion(header, 12f);
            header.Controls.Add(new Label
            {
                Text = "自动带用户码与版本 · 建议先查重 · Ctrl+V 可贴截图（最多 3 张）",
                Dock = DockStyle.Bottom,
                Height = 22,
                ForeColor = SiteMuted,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9f),
                AutoSize = false
            });
            header.Controls.Add(new Label
            {
                Text = "快速反馈",
                Dock = DockStyle.Fill,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 18f, FontStyle.Bold),
                ForeColor = SiteInk,
                TextAlign = ContentAlignment.MiddleLeft
            });

            var badge = new Panel
            {
                Dock = DockStyle.Top,
                Height = 44,
                BackColor = Color.Transparent,
                Padding = new Padding(14, 0, 14, 0)
            };
            badge.Paint += (_, e) =>
                PaintRoundedPanel(e.Graphics, badge.ClientRectangle, SiteUnlockBack, SiteUnlockBorder, radius: 10f, borderWidth: 2f);
            badge.Resize += (_, __) => ApplyRoundedRegion(badge, 10f);
            // Tail shows only the last four characters of the key in upper case, or "????" when
            // the key is shorter; for example "ab12cd" becomes "12CD".
            badge.Controls.Add(new Label
            {
                Dock = DockStyle.Fill,
                Text = "购后身份已解锁  ·  用户码 ·" + Tail(_licenseKey) + "  ·  v" + _version,
                ForeColor = Color.FromArgb(4, 120, 87),
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            });

            // The item order matters: index 0 must stay the bug entry (see _type).
            _type = MakeCombo(new object[] { "Bug（确认必修）", "功能愿望（加热）" });
            _module = MakeCombo(new object[] {
                "未指定", "示意图", "图中图/放大", "三维", "素材库", "标尺/标定", "授权/更新", "其他"
            });
            _title = MakeTextBox(false);
            _body  = MakeTextBox(true);
            // Gives the description box a floor of 120 px; FieldShell later raises it to 140
            // because that is the inputMinHeight passed for this field.
            _body.MinimumSize = new Size(100, 120);
            _wechat = MakeTextBox(false);
            // Checked by default, so notifyOptIn is sent as true unless the user unticks it.
            _notify = new CheckBox
            {
                Text = "状态变更时请按微信号通知我（确认 / 开发中 / 已上线）",
                Checked = true,
                AutoSize = true,
                Margin = new Padding(6, 6, 0, 2),
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5f)
            };
            UiTheme.StyleCheckBox(_notify);
            // Re-applied after StyleCheckBox so the site ink colour wins over the theme colour.
            _notify.ForeColor = SiteInk;

            // Thumbnails are 88 px plus 4 px margins; the panel wraps them and scrolls once more
            // fit than it can show.
            _thumbs = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = true,
                BackColor = Color.FromArgb(255, 247, 237),
                Padding = new Padding(10),
                MinimumSize = new Size(100, 80)
            };

            _status = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = Color.FromArgb(194, 65, 12),
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5f, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "填写类型、模块与说明后即可提交。"
            };

            // Puts the type and module pickers side by side in two equal halves of the first row
            // of the fields table.
            var typeRow = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            typeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            typeRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            typeRow.Controls.Add(FieldShell("类型", "反馈归类", _type, TypeShellBack, TypeShellBorder, inputMinHeight: 32), 0, 0);
            typeRow.Controls.Add(FieldShell("模块", "问题所在功能", _module, ModuleShellBack, ModuleShellBorder, inputMinHeight: 32), 1, 0);

            // Seven fixed rows in one column. With the FixedSize grow style, adding a control
            // beyond these cells throws instead of adding a row.
            var fields = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 7,
                BackColor = Color.Transparent,
                Padding = new Padding(2),
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };
            fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            // The absolute rows add up to 108*3+36+140+28 = 528 px, and the percent row for the
            // description takes the rest. For example, an inner height of 796 leaves 268 px for
            // the description.
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 108f));  // 类型+模块
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 108f));  // 标题
            fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));   // 说明
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 108f));  // 微信
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));   // 通知
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 140f));  // 截图
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));   // 状态行
            fields.Controls.Add(typeRow, 0, 0);
            fields.Controls.Add(FieldShell("标题", "一句话概括问题或愿望", _title, FieldShellBack, FieldBorder, inputMinHeight: 36), 0, 1);
            fields.Controls.Add(FieldShell("说明 / 复现与期望", "步骤、现象、期望结果", _body, FieldShellBack, FieldBorder, inputMinHeight: 140), 0, 2);
            fields.Controls.Add(FieldShell("微信号（选填）", "领奖/通知，不公开展示", _wechat, FieldShellBack, FieldBorder, inputMinHeight: 36), 0, 3);
            fields.Controls.Add(_notify, 0, 4);
            // The thumbnail strip gets the same titled shell as the text inputs; FieldShell leaves
            // its own light background unchanged because it is a FlowLayoutPanel.
            fields.Controls.Add(FieldShell("附图（最多 3 张）", "Ctrl+V 或点「从剪贴板贴图」", _thumbs, Color.FromArgb(255, 247, 237), Color.FromArgb(251, 146, 60), inputMinHeight: 72), 0, 5);
            fields.Controls.Add(_status, 0, 6);

            var card = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(18, 14, 18, 10)
            };
            // White rounded card that frames the fields table; the region on resize clips it to
            // the same radius.
            card.Paint += (_, e) =>
                PaintRoundedPanel(e.Graphics, card.ClientRectangle, Color.White, SiteBorder, radius: 14f, borderWidth: 2.5f);
            card.Resize += (_, __) => ApplyRoundedRegion(card, 14f);
            card.Controls.Add(fields);

            _btnSubmit = new Button { Text = "提交", AutoSize = false, Size = new Size(132, 42) };
            var btnBoard = new Button { Text = "打开完整看板", AutoSize = false, Size = new Size(140, 42) };
            var btnDup = new Button { Text = "先查重", AutoSize = false, Size = new Size(110, 42) };
            var btnPaste = new Button { Text = "从剪贴板贴图", AutoSize = false, Size = new Size(148, 42) };
            // The async handlers resume on the UI thread (ConfigureAwait(true)) because both
            // methods update controls after each await, and both catch their own exceptions.
            _btnSubmit.Click += async (_, __) => await SubmitAsync().ConfigureAwait(true);
            btnDup.Click += async (_, __) => await CheckDuplicateOnlyAsync().ConfigureAwait(true);
            // Opens the full board with identity parameters and closes this dialog as OK without
            // submitting anything.
            btnBoard.Click += (_, __) =>
            {
                AppUpdateService.OpenUrlInBrowser(BuildBoardUrl());
                DialogResult = DialogResult.OK;
                Close();
            };
            btnPaste.Click += (_, __) => TryPasteImage();
            // UiTheme styles first, then StyleActionButton, so the flat look, bold font, rounded
            // region and drawn border are applied last and override the theme.
            UiTheme.StylePrimaryButton(_btnSubmit);
            UiTheme.StyleSecondaryButton(btnDup);
            UiTheme.StyleSecondaryButton(btnBoard);
            UiTheme.StyleSecondaryButton(btnPaste);
            StyleActionButton(_btnSubmit, primary: true);
            StyleActionButton(btnDup, primary: false);
            StyleActionButton(btnBoard, primary: false);
            StyleActionButton(btnPaste, primary: false);

            // Right-to-left flow: the first control added sits at the right edge, so the order
            // runs Submit, Check duplicates, Board, then Paste at the far left, with spacers
            // between.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 64,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 14, 0, 0),
                BackColor = Color.Transparent
            };
            footer.Controls.Add(_btnSubmit);
            footer.Controls.Add(Spacer(10));
            footer.Controls.Add(btnDup);
            footer.Controls.Add(Spacer(8));
            footer.Controls.Add(btnBoard);
            footer.Controls.Add(Spacer(8));
            footer.Controls.Add(btnPaste);

            var topSpacer = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Color.Transparent };
            var bottomSpacer = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Color.Transparent };
            // Docking is laid out from the last added control back to the first, so the header,
            // spacers, badge and footer take their edges first and the card, added first, fills
            // what remains.
            root.Controls.Add(card);
            root.Controls.Add(footer);
            root.Controls.Add(bottomSpacer);
            root.Controls.Add(badge);
            root.Controls.Add(topSpacer);
            root.Controls.Add(header);
            Controls.Add(root);

            // KeyPreview lets Ctrl+V reach the form even while a text box has focus. If the
            // clipboard holds text instead of an image, the status line reports that no image was
            // found.
            KeyPreview = true;
            KeyDown += (_, e) =>
            {
                if (e.Control && e.KeyCode == Keys.V)
                    TryPasteImage();
            };
        }

        /// <summary>
        /// DropDownList limits input to the listed items. Selecting the first item means a
        /// non-empty list never starts at index -1, and the user cannot clear it back to -1.
        /// </summary>
        static ComboBox MakeCombo(object[] items)
        {
            var c = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Dock = DockStyle.Fill,
                FlatStyle = FlatStyle.Flat,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10.5f),
                IntegralHeight = false,
                ItemHeight = 22
            };
            c.Items.AddRange(items);
            if (c.Items.Count > 0)
                c.SelectedIndex = 0;
            UiTheme.StyleComboBox(c);
            // Applied after StyleComboBox so the white background stays inside the coloured shell.
            c.BackColor = Color.White;
            return c;
        }

        /// <summary>
        /// Multiline boxes get a vertical scrollbar and take Enter as a newline; single-line boxes
        /// get neither.
        /// </summary>
        static TextBox MakeTextBox(bool multiline)
        {
            var t = new TextBox
            {
                Dock = DockStyle.Fill,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10.5f),
                BorderStyle = BorderStyle.None,
                Multiline = multiline,
                ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
                AcceptsReturn = multiline
            };
            UiTheme.StyleTextBox(t);
            // Border and background are reset after StyleTextBox so the painted rounded shell is
            // the only visible frame.
            t.BorderStyle = BorderStyle.None;
            t.BackColor = Color.White;
            return t;
        }

        /// <summary>
        /// Wraps an input in a titled card. A 2x2 table holds a 28 px header row, with the bold
        /// title in the left 52% and the muted hint right-aligned in the remaining 48%. Below it, a
        /// rounded panel spanning both columns paints its own fill and border around the input. The
        /// returned panel is what callers place into the layout tables.
        /// </summary>
        static Control FieldShell(
            string title,
            string hint,
            Control inner,
            Color back,
            Color border,
            int inputMinHeight)
        {
            var shell = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Margin = new Padding(4, 2, 4, 4),
                Padding = new Padding(2, 0, 2, 2)
            };
            var head = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 2,
                BackColor = Color.Transparent,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52F));
            head.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48F));
            // Row0 固定高 28px；输入槽 Dock=Fill 在 Row1:Span2，由槽铺满卡。
            head.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            head.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            head.Controls.Add(new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f, FontStyle.Bold),
                ForeColor = SiteInk,
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                AutoSize = false,
                Padding = new Padding(4, 0, 4, 0)
            }, 0, 0);
            head.Controls.Add(new Label
            {
                Text = hint,
                Dock = DockStyle.Fill,
                ForeColor = SiteMuted,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 8.5f),
                TextAlign = ContentAlignment.MiddleRight,
                AutoEllipsis = true,
                AutoSize = false,
                Padding = new Padding(4, 0, 4, 0)
            }, 1, 0);

            var innerWrap = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Color.Transparent,
                Padding = new Padding(10, 8, 10, 8),
                MinimumSize = new Size(80, Math.Max(28, inputMinHeight + 16))
            };
            innerWrap.Paint += (_, e) =>
                PaintRoundedPanel(e.Graphics, innerWrap.ClientRectangle, back, border, radius: 10f, borderWidth: 2f);
            innerWrap.Resize += (_, __) => ApplyRoundedRegion(innerWrap, radius: 10f);
            inner.Dock = DockStyle.Fill;
            // Only raises the inner control's minimum height, never lowers it. For example,
            // _body's 100x120 minimum becomes 100x140, and the width is kept at no less than 40.
            if (inner.MinimumSize.Height < inputMinHeight)
                inner.MinimumSize = new Size(Math.Max(inner.MinimumSize.Width, 40), inputMinHeight);
            // Plain inputs get a white face on the tinted shell, while a flow panel keeps the
            // background set when it was created.
            if (!(inner is FlowLayoutPanel))
                inner.BackColor = Color.White;
            innerWrap.Controls.Add(inner);

            head.Controls.Add(innerWrap, 0, 1);
            head.SetColumnSpan(innerWrap, 2);
            shell.Controls.Add(head);
            return shell;
        }

        /// <summary>
        /// Skips drawing when there is no Graphics or a side is under 4 px. The inset is half the
        /// pen width rounded up so the stroke, which is centred on the path, stays inside the
        /// control; the extra -1 keeps the right and bottom edges on visible pixels. Example: a
        /// 200x60 rect with width 2.5 gives inset 2 and a path rect of (2,2,195,55).
        /// </summary>
        static void PaintRoundedPanel(Graphics g, Rectangle bounds, Color fill, Color border, float radius, float borderWidth)
        {
            if (g == null || bounds.Width < 4 || bounds.Height < 4) return;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            int inset = (int)Math.Ceiling(borderWidth / 2f);
            var r = new Rectangle(
                bounds.X + inset,
                bounds.Y + inset,
                Math.Max(1, bounds.Width - inset * 2 - 1),
                Math.Max(1, bounds.Height - inset * 2 - 1));
            using (var path = CreateRoundRectPath(r, radius))
            using (var fillBr = new SolidBrush(fill))
            using (var pen = new Pen(border, borderWidth))
            {
                g.FillPath(fillBr, path);
                g.DrawPath(pen, path);
            }
        }

        /// <summary>
        /// Clips the control to a rounded outline the size of its full client area. The previous
        /// Region is disposed only after the new one is assigned, so the control never points at a
        /// disposed region.
        /// </summary>
        static void ApplyRoundedRegion(Control control, float radius)
        {
            if (control == null || control.Width < 4 || control.Height < 4) return;
            using (var path = CreateRoundRectPath(new Rectangle(0, 0, control.Width, control.Height), radius))
            {
                var old = control.Region;
                control.Region = new Region(path);
                old?.Dispose();
            }
        }

        /// <summary>
        /// The arc diameter is twice the radius, capped at the shorter side and never below 2.
        /// Example: radius 14 on a 300x20 rect gives d = 20, a fully rounded end. The four arcs run
        /// clockwise from top-left (180, 270, 0, 90 degrees), and CloseFigure draws the straight
        /// edges between them. The caller owns and must dispose the path.
        /// </summary>
        static GraphicsPath CreateRoundRectPath(Rectangle bounds, float radius)
        {
            var path = new GraphicsPath();
            float d = Math.Max(2f, Math.Min(radius * 2f, Math.Min(bounds.Width, bounds.Height)));
            var arc = new RectangleF(bounds.X, bounds.Y, d, d);
            path.AddArc(arc, 180, 90);
            arc.X = bounds.Right - d;
            path.AddArc(arc, 270, 90);
            arc.Y = bounds.Bottom - d;
            path.AddArc(arc, 0, 90);
            arc.X = bounds.X;
            path.AddArc(arc, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Primary buttons keep the colours from StylePrimaryButton; other buttons switch to white
        /// with ink text and orange hover and press shades. All get a flat face with no built-in
        /// border.
        /// </summary>
        static void StyleActionButton(Button button, bool primary)
        {
            if (button == null) return;
            button.AutoSize = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f, FontStyle.Bold);
            button.Margin = new Padding(0);
            button.Padding = new Padding(10, 4, 10, 4);
            button.Cursor = Cursors.Hand;
            if (!primary)
            {
                button.BackColor = Color.White;
                button.ForeColor = SiteInk;
                button.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 247, 237);
                button.FlatAppearance.MouseDownBackColor = Color.FromArgb(255, 237, 213);
            }

            // The region needs a real size, so it is applied on each resize and once when the
            // handle exists, or immediately if the handle was already created.
            void Repaint() => ApplyRoundedRegion(button, 10f);
            button.Resize += (_, __) => Repaint();
            if (button.IsHandleCreated) Repaint();
            else button.HandleCreated += (_, __) => Repaint();

            // Draws a 2 px rounded border over the default paint: dark orange for primary buttons,
            // the field border colour otherwise. Radius 9 sits just inside the radius-10 region so
            // the stroke is not clipped.
            button.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                var border = primary
                    ? Color.FromArgb(194, 65, 12)
                    : FieldBorder;
                const int inset = 1;
                using (var path = CreateRoundRectPath(new Rectangle(inset, inset, Math.Max(1, button.Width - inset * 2 - 1), Math.Max(1, button.Height - inset * 2 - 1)), 9f))
                using (var pen = new Pen(border, 2f))
                    e.Graphics.DrawPath(pen, path);
            };
        }

        /// <summary>
        /// A transparent 1 px-high panel that works as a fixed horizontal gap between buttons in
        /// the right-to-left footers.
        /// </summary>
        static Control Spacer(int width)
        {
            return new Panel
            {
                Width = width,
                Height = 1,
                Margin = new Padding(0),
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// Re-encodes any clipboard image as PNG, which matches the image/png type UploadAsync
        /// declares. Clipboard or encoding errors go to the status line instead of propagating.
        /// </summary>
        void TryPasteImage()
        {
            try
            {
                if (!Clipboard.ContainsImage())
                {
                    _status.Text = "剪贴板没有图片。";
                    return;
                }
                using (var img = Clipboard.GetImage())
                {
                    // A null image returns quietly without changing the status line.
                    if (img == null) return;
                    using (var ms = new MemoryStream())
                    {
                        img.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        AddImageBytes(ms.ToArray());
                    }
                }
            }
            catch (Exception ex)
            {
                _status.Text = "粘贴失败：" + ex.Message;
            }
        }

        /// <summary>
        /// The cap is checked first, so a fourth paste is rejected with a message. The bytes are
        /// stored before the preview is built, so a preview failure still leaves the image attached
        /// and counted.
        /// </summary>
        void AddImageBytes(byte[] bytes)
        {
            if (_images.Count >= 3)
            {
                _status.Text = "最多 3 张图。";
                return;
            }
            _images.Add(bytes);
            try
            {
                using (var ms = new MemoryStream(bytes))
                using (var img = Image.FromStream(ms))
                {
                    // The Bitmap constructor draws the decoded image into a new 88x88 bitmap, so
                    // the thumbnail does not depend on the stream that is disposed at the end of
                    // this block.
                    var thumb = new PictureBox
                    {
                        Width = 88,
                        Height = 88,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        BorderStyle = BorderStyle.None,
                        BackColor = Color.FromArgb(245, 245, 244),
                        Margin = new Padding(4),
                        Image = new Bitmap(img, new Size(88, 88))
                    };
                    thumb.Paint += (s, e) =>
                    {
                        using (var pen = new Pen(FieldBorder, 1.5f))
                        {
                            var r = thumb.ClientRectangle;
                            // Shrinks the rectangle by one pixel so the right and bottom border
                            // lines fall inside the control.
                            r.Width -= 1;
                            r.Height -= 1;
                            e.Graphics.DrawRectangle(pen, r);
                        }
                    };
                    _thumbs.Controls.Add(thumb);
                }
            }
            catch { /* ignore preview failure */ }
            // Shows the running count against the limit, for example "2/3".
            _status.Text = "已添加截图 " + _images.Count + "/3";
        }

        /// <summary>
        /// Requires both title and body, then runs the lookup, choice, session, upload and POST
        /// chain. The submit button is disabled for the whole chain. Any exception, including a
        /// JSON parse failure, lands in the catch, which keeps the dialog open so the user can
        /// retry.
        /// </summary>
        async System.Threading.Tasks.Task SubmitAsync()
        {
            var title = (_title.Text ?? "").Trim();
            var body = (_body.Text ?? "").Trim();
            if (title.Length == 0 || body.Length == 0)
            {
                MessageBox.Show(this, "请填写标题与说明。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _btnSubmit.Enabled = false;
            _status.Text = "查重中…";
            try
            {
                bool isBug = _type.SelectedIndex == 0;
                // FetchSimilarAsync turns every failure into an empty array, so an unavailable
                // lookup does not block submission.
                var similar = await FetchSimilarAsync(isBug ? "bug" : "feature", title, body).ConfigureAwait(true);
                // With no similar items, the request goes out as a new item with force set to
                // true.
                bool forceNew = true;
                string linkOrHeatId = null;
                if (similar != null && similar.Count > 0)
                {
                    var choice = AskSimilarAction(isBug, similar, title, body);
                    if (choice.Cancel)
                    {
                        _status.Text = "已取消。";
                        return;
                    }
                    forceNew = choice.ForceNew;
                    linkOrHeatId = choice.ExistingId;
                }

                _status.Text = "提交中…";
                // The session must come before the uploads and the POST, because both send its
                // token.
                var session = await CreateSessionAsync().ConfigureAwait(true);
                var sessionToken = (string)session["sessionToken"];

                var attIds = new List<string>();
                // Uploads run one at a time; the first failure throws and stops the submission
                // before the feedback POST.
                foreach (var bytes in _images)
                    attIds.Add(await UploadAsync(sessionToken, bytes).ConfigureAwait(true));

                string path = isBug ? "/api/v1/feedback/bugs" : "/api/v1/feedback/features";
                var payload = new JObject
                {
                    ["title"] = title,
                    ["body"] = body,
                    ["version"] = _version,
                    ["module"] = _module.SelectedItem != null && _module.SelectedIndex > 0
                        ? _module.SelectedItem.ToString() : null,
                    ["wechat"] = string.IsNullOrWhiteSpace(_wechat.Text) ? null : _wechat.Text.Trim(),
                    ["notifyOptIn"] = _notify.Checked,
                    ["attachments"] = new JArray(attIds),
                    ["force"] = forceNew
                };
                // Bugs are sent with a fixed severity and get linkToId only when the user picked
                // an existing item. A feature heat replaces the whole payload with just the
                // existing id.
                if (isBug)
                {
                    payload["severity"] = "major";
                    if (!forceNew && !string.IsNullOrEmpty(linkOrHeatId))
                        payload["linkToId"] = linkOrHeatId;
                }
                else if (!forceNew && !string.IsNullOrEmpty(linkOrHeatId))
                    payload = new JObject { ["heatExistingId"] = linkOrHeatId };

                using (var req = new HttpRequestMessage(HttpMethod.Post, LicenseApiSettings.BaseUrl + path))
                {
                    // The same session token goes in both the Bearer header and the
                    // X-Feedback-Token header.
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                    req.Headers.TryAddWithoutValidation("X-Feedback-Token", sessionToken);
                    req.Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                    var resp = await Http.SendAsync(req).ConfigureAwait(true);
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                    if (!resp.IsSuccessStatusCode)
                    {
                        // An empty body parses as {}, so err["error"] is null and the message
                        // falls back to "HTTP " plus the numeric status.
                        var err = JObject.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                        bool resubmitted = false;
                        // 服务端兜底查重（409）
                        if (resp.StatusCode == System.Net.HttpStatusCode.Conflict)
                        {
                            if (err["similar"] is JArray dupSim && dupSim.Count > 0)
                            {
                                var choice = AskSimilarAction(isBug, dupSim, title, body);
                                if (choice.Cancel)
                                {
                                    _status.Text = "已取消。";
                                    return;
                                }
                                // The user picked an existing item at this second prompt, so a new
                                // request is built from the link or heat id; on success the dialog
                                // closes here with its own message.
                                if (!choice.ForceNew && !string.IsNullOrEmpty(choice.ExistingId))
                                {
                                    payload = isBug
                                        ? new JObject
                                        {
                                            ["title"] = title,
                                            ["body"] = body,
                                            ["version"] = _version,
                                            ["wechat"] = string.IsNullOrWhiteSpace(_wechat.Text) ? null : _wechat.Text.Trim(),
                                            ["notifyOptIn"] = _notify.Checked,
                                            ["attachments"] = new JArray(attIds),
                                            ["linkToId"] = choice.ExistingId
                                        }
                                        : new JObject { ["heatExistingId"] = choice.ExistingId };
                                    using (var req2 = new HttpRequestMessage(HttpMethod.Post, LicenseApiSettings.BaseUrl + path))
                                    {
                                        req2.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                                        req2.Headers.TryAddWithoutValidation("X-Feedback-Token", sessionToken);
                                        req2.Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                                        var resp2 = await Http.SendAsync(req2).ConfigureAwait(true);
                                        var text2 = await resp2.Content.ReadAsStringAsync().ConfigureAwait(true);
                                        if (!resp2.IsSuccessStatusCode)
                                        {
                                            var err2 = JObject.Parse(string.IsNullOrWhiteSpace(text2) ? "{}" : text2);
                                            throw new InvalidOperationException((string)err2["error"] ?? ("HTTP " + (int)resp2.StatusCode));
                                        }
                                    }
                                    MessageBox.Show(this, isBug ? "已关联到已有 Bug " + choice.ExistingId + "。" : "已为已有愿望 " + choice.ExistingId + " 加热。",
                                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    DialogResult = DialogResult.OK;
                                    Close();
                                    return;
                                }
                                // The user chose to create anyway: the same payload is re-sent
                                // with force set to true and any link or heat key removed.
                                payload["force"] = true;
                                payload.Remove("linkToId");
                                payload.Remove("heatExistingId");
                                using (var req2 = new HttpRequestMessage(HttpMethod.Post, LicenseApiSettings.BaseUrl + path))
                                {
                                    req2.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                                    req2.Headers.TryAddWithoutValidation("X-Feedback-Token", sessionToken);
                                    req2.Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                                    var resp2 = await Http.SendAsync(req2).ConfigureAwait(true);
                                    var text2 = await resp2.Content.ReadAsStringAsync().ConfigureAwait(true);
                                    if (!resp2.IsSuccessStatusCode)
                                    {
                                        var err2 = JObject.Parse(string.IsNullOrWhiteSpace(text2) ? "{}" : text2);
                                        throw new InvalidOperationException((string)err2["error"] ?? ("HTTP " + (int)resp2.StatusCode));
                                    }
                                }
                                // Marks the conflict as resolved so the code falls through to the
                                // normal success message.
                                resubmitted = true;
                            }
                        }
                        if (!resubmitted)
                            throw new InvalidOperationException((string)err["error"] ?? ("HTTP " + (int)resp.StatusCode));
                    }
                }

                // The message is chosen from forceNew and linkOrHeatId as set by the first
                // similar-items choice.
                string doneMsg = !forceNew && !string.IsNullOrEmpty(linkOrHeatId)
                    ? (isBug ? "已关联到已有 Bug " + linkOrHeatId + "，无需重复开单。" : "已为已有愿望 " + linkOrHeatId + " 加热。")
                    : (isBug ? "Bug 已提交。确认后进入修复队列。" : "功能愿望已提交。你是首提人。");
                MessageBox.Show(this, doneMsg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _status.Text = "失败：" + ex.Message;
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs on every exit path, including the early returns after a cancel.
                _btnSubmit.Enabled = true;
            }
        }

        /// <summary>
        /// Needs only a title; the body may be empty. The submit button stays enabled here, and no
        /// images are uploaded or attached on this path.
        /// </summary>
        async System.Threading.Tasks.Task CheckDuplicateOnlyAsync()
        {
            var title = (_title.Text ?? "").Trim();
            var body = (_body.Text ?? "").Trim();
            if (title.Length == 0)
            {
                MessageBox.Show(this, "请先填写标题再查重。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _status.Text = "查重中…";
            try
            {
                bool isBug = _type.SelectedIndex == 0;
                var similar = await FetchSimilarAsync(isBug ? "bug" : "feature", title, body).ConfigureAwait(true);
                // An empty result also covers a lookup that failed, because FetchSimilarAsync
                // returns an empty array in that case.
                if (similar == null || similar.Count == 0)
                {
                    _status.Text = "未发现明显相似条目，可以提交。";
                    MessageBox.Show(this, "未发现明显相似条目，可以提交新反馈。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                var choice = AskSimilarAction(isBug, similar, title, body);
                if (choice.Cancel)
                {
                    _status.Text = "查重完成：发现相似项，已取消。";
                    return;
                }
                // Linking or heating happens right away, with its own session and POST, and then
                // closes the dialog.
                if (!choice.ForceNew && !string.IsNullOrEmpty(choice.ExistingId))
                {
                    _status.Text = "正在处理所选条目…";
                    var session = await CreateSessionAsync().ConfigureAwait(true);
                    var sessionToken = (string)session["sessionToken"];
                    string path = isBug ? "/api/v1/feedback/bugs" : "/api/v1/feedback/features";
                    var payload = isBug
                        ? new JObject
                        {
                            ["title"] = title,
                            ["body"] = string.IsNullOrEmpty(body) ? "关联到已有条目" : body,
                            ["version"] = _version,
                            ["wechat"] = string.IsNullOrWhiteSpace(_wechat.Text) ? null : _wechat.Text.Trim(),
                            ["notifyOptIn"] = _notify.Checked,
                            ["linkToId"] = choice.ExistingId
                        }
                        : new JObject { ["heatExistingId"] = choice.ExistingId };
                    using (var req = new HttpRequestMessage(HttpMethod.Post, LicenseApiSettings.BaseUrl + path))
                    {
                        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", sessionToken);
                        req.Headers.TryAddWithoutValidation("X-Feedback-Token", sessionToken);
                        req.Content = new StringContent(payload.ToString(Newtonsoft.Json.Formatting.None), Encoding.UTF8, "application/json");
                        var resp = await Http.SendAsync(req).ConfigureAwait(true);
                        var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                        if (!resp.IsSuccessStatusCode)
                        {
                            var err = JObject.Parse(string.IsNullOrWhiteSpace(txt) ? "{}" : txt);
                            throw new InvalidOperationException((string)err["error"] ?? ("HTTP " + (int)resp.StatusCode));
                        }
                    }
                    MessageBox.Show(this, isBug ? "已关联到已有 Bug " + choice.ExistingId + "。" : "已为已有愿望 " + choice.ExistingId + " 加热。",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.OK;
                    Close();
                    return;
                }
                // Choosing to create new only updates the status line; the user still has to press
                // Submit, which runs the lookup again.
                _status.Text = "查重完成：可继续新建提交。";
            }
            catch (Exception ex)
            {
                _status.Text = "查重失败：" + ex.Message;
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Sends type, title and body as escaped query parameters and returns the "similar" array.
        /// A non-success status, a parse error, a network error or a missing key all yield an empty
        /// array rather than an exception.
        /// </summary>
        static async System.Threading.Tasks.Task<JArray> FetchSimilarAsync(string type, string title, string body)
        {
            var url = LicenseApiSettings.BaseUrl
                + "/api/v1/feedback/similar?type=" + Uri.EscapeDataString(type)
                + "&title=" + Uri.EscapeDataString(title)
                + "&body=" + Uri.EscapeDataString(body ?? "");
            try
            {
                var resp = await Http.GetAsync(url).ConfigureAwait(true);
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                if (!resp.IsSuccessStatusCode)
                    return new JArray();
                var j = JObject.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                return j["similar"] as JArray ?? new JArray();
            }
            catch
            {
                return new JArray();
            }
        }

        /// <summary>
        /// Holds one of three outcomes: Cancel; ForceNew; or ForceNew false with ExistingId set to
        /// the chosen item.
        /// </summary>
        sealed class SimilarChoice
        {
            public bool Cancel { get; set; }
            public bool ForceNew { get; set; }
            public string ExistingId { get; set; }
        }

        /// <summary>
        /// One row of the similar list, built from the server JSON. Missing strings become empty,
        /// Score becomes 0, and Heat stays null so its label can be left out.
        /// </summary>
        sealed class SimilarListItem
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Body { get; set; }
            public string Status { get; set; }
            public int Score { get; set; }
            public string Who { get; set; }
            public int? Heat { get; set; }
            public string Version { get; set; }

            /// <summary>
            /// Falls back from Title to Id to an empty string for any place the ListBox uses the
            /// item's text.
            /// </summary>
            public override string ToString() => Title ?? Id ?? "";
        }

        /// <summary>
        /// Shows a modal picker: a list of similar items on the left, and on the right the selected
        /// item's full text above the user's own draft for comparison. Entries that are not
        /// objects, or have no id, are skipped; if none remain, the method returns ForceNew without
        /// showing anything. The result starts as Cancel, so closing with the X, Esc or Cancel
        /// returns a cancel.
        /// </summary>
        SimilarChoice AskSimilarAction(bool isBug, JArray similar, string draftTitle, string draftBody)
        {
            using (var dlg = new Form())
            {
                dlg.Text = "FireLorvara · 发现相似反馈";
                UiTheme.ConfigureStandardDialog(dlg, fixedSize: false);
                dlg.BackColor = SiteBg;
                dlg.ForeColor = SiteInk;
                dlg.ClientSize = new Size(920, 680);
                dlg.MinimumSize = new Size(860, 620);
                dlg.Padding = new Padding(20, 16, 20, 16);

                var tipBox = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 64,
                    BackColor = Color.Transparent,
                    Padding = new Padding(14, 10, 14, 10)
                };
                tipBox.Paint += (_, e) => PaintRoundedPanel(
                    e.Graphics,
                    tipBox.ClientRectangle,
                    Color.FromArgb(255, 251, 235),
                    Color.FromArgb(230, 184, 0),
                    radius: 10f,
                    borderWidth: 2f);
                tipBox.Resize += (_, __) => ApplyRoundedRegion(tipBox, 10f);
                tipBox.Controls.Add(new Label
                {
                    Dock = DockStyle.Fill,
                    ForeColor = SiteInk,
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5f),
                    Text = isBug
                        ? "左侧点选一条相似 Bug，右侧可看完整说明并对照你的草稿。确认同类再「关联」；不是同一问题再「仍要新建」。"
                        : "左侧点选一条相似愿望，右侧可看完整说明并对照你的草稿。确认同类再「加热」；不同再「仍要新建」。"
                });

                var items = new List<SimilarListItem>();
                foreach (var tok in similar)
                {
                    if (!(tok is JObject o)) continue;
                    var id = (string)o["id"] ?? "";
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    items.Add(new SimilarListItem
                    {
                        Id = id,
                        Title = (string)o["title"] ?? "",
                        Body = (string)o["body"] ?? "",
                        Status = (string)o["status"] ?? "",
                        Score = o.Value<int?>("score") ?? 0,
                        Who = (string)o["who"] ?? "",
                        Heat = o.Value<int?>("heat"),
                        Version = (string)o["version"] ?? ""
                    });
                }
                // Nothing left to compare with, so the caller proceeds as a new item.
                if (items.Count == 0)
                    return new SimilarChoice { ForceNew = true };

                var list = new ListBox
                {
                    Dock = DockStyle.Fill,
                    IntegralHeight = false,
                    DrawMode = DrawMode.OwnerDrawFixed,
                    ItemHeight = 56,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.White,
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5f)
                };
                // Owner drawing fills each 56 px row with two lines: the bold title (or the id
                // when the title is empty), and a muted meta line. An example meta line is "42 ·
                // 相似度 87% · 热度 5", where status, heat and author appear only when present.
                list.DrawItem += (_, e) =>
                {
                    e.DrawBackground();
                    // DrawItem can be raised with an index of -1, for example on an empty list, so
                    // out-of-range indexes are ignored.
                    if (e.Index < 0 || e.Index >= list.Items.Count) return;
                    var it = list.Items[e.Index] as SimilarListItem;
                    if (it == null) return;
                    var back = (e.State & DrawItemState.Selected) == DrawItemState.Selected
                        ? Color.FromArgb(255, 237, 213)
                        : Color.White;
                    using (var b = new SolidBrush(back))
                        e.Graphics.FillRectangle(b, e.Bounds);
                    var r1 = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 6, e.Bounds.Width - 20, 22);
                    var r2 = new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 30, e.Bounds.Width - 20, 20);
                    TextRenderer.DrawText(e.Graphics, it.Title.Length == 0 ? it.Id : it.Title,
                        new Font(UiTheme.DefaultUiFont.FontFamily, 10f, FontStyle.Bold), r1,
                        SiteInk, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    var line2 = it.Id + "  ·  相似度 " + it.Score + "%"
                        + (string.IsNullOrEmpty(it.Status) ? "" : "  ·  " + it.Status)
                        + (it.Heat.HasValue ? "  ·  热度 " + it.Heat.Value : "")
                        + (string.IsNullOrEmpty(it.Who) ? "" : "  ·  " + it.Who);
                    TextRenderer.DrawText(e.Graphics, line2,
                        new Font(UiTheme.DefaultUiFont.FontFamily, 8.5f), r2,
                        SiteMuted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                    // Thin divider along the bottom of each row, inset 8 px from both sides.
                    using (var pen = new Pen(Color.FromArgb(240, 228, 210)))
                        e.Graphics.DrawLine(pen, e.Bounds.Left + 8, e.Bounds.Bottom - 1, e.Bounds.Right - 8, e.Bounds.Bottom - 1);
                };

                var detailTitle = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 28,
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10.5f, FontStyle.Bold),
                    ForeColor = SiteInk,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = "已有条目正文"
                };
                var detailMeta = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 22,
                    ForeColor = SiteMuted,
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 8.5f),
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = ""
                };
                var detailBody = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.White,
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f),
                    Text = ""
                };
                UiTheme.StyleTextBox(detailBody);
                detailBody.BorderStyle = BorderStyle.None;
                detailBody.BackColor = Color.White;
                detailBody.ReadOnly = true;

                var draftLbl = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 26,
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f, FontStyle.Bold),
                    ForeColor = SiteInk,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Text = "你正在写的（对照）"
                };
                var draftBox = new TextBox
                {
                    Dock = DockStyle.Fill,
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.FromArgb(255, 252, 248),
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5f),
                    Text = BuildDraftCompareText(draftTitle, draftBody)
                };
                UiTheme.StyleTextBox(draftBox);
                draftBox.BorderStyle = BorderStyle.None;
                draftBox.BackColor = Color.FromArgb(255, 252, 248);
                draftBox.ReadOnly = true;

                // Fills the right-hand pane from the current selection, or shows a prompt when
                // nothing is selected. It then moves the caret to the start so a long body opens
                // at its top.
                void ShowSelected()
                {
                    var it = list.SelectedItem as SimilarListItem;
                    if (it == null)
                    {
                        detailTitle.Text = "已有条目正文";
                        detailMeta.Text = "";
                        detailBody.Text = "请在左侧点选一条相似反馈。";
                        return;
                    }
                    detailTitle.Text = string.IsNullOrEmpty(it.Title) ? it.Id : it.Title;
                    detailMeta.Text = it.Id + "  ·  相似度 " + it.Score + "%"
                        + (string.IsNullOrEmpty(it.Status) ? "" : "  ·  状态 " + it.Status)
                        + (string.IsNullOrEmpty(it.Version) ? "" : "  ·  版本 " + it.Version)
                        + (it.Heat.HasValue ? "  ·  热度 " + it.Heat.Value : "")
                        + (string.IsNullOrEmpty(it.Who) ? "" : "  ·  " + it.Who);
                    detailBody.Text = string.IsNullOrWhiteSpace(it.Body)
                        ? "（此条目暂无正文，或服务端尚未返回 body 字段。可点「打开看板」在网页查看。）"
                        : it.Body;
                    detailBody.SelectionStart = 0;
                    detailBody.ScrollToCaret();
                }

                list.SelectedIndexChanged += (_, __) => ShowSelected();

                // Double-click moves focus into the detail text and scrolls it back to the top.
                list.DoubleClick += (_, __) =>
                {
                    detailBody.Focus();
                    detailBody.SelectionStart = 0;
                    detailBody.ScrollToCaret();
                };

                var btnCancel = new Button
                { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = false, Size = new Size(96, 40) };
                var btnDash = new Button { Text = "打开看板", AutoSize = false, Size = new Size(110, 40) };
                var btnNew = new Button { Text = "仍要新建", AutoSize = false, Size = new Size(110, 40) };
                var btnPrimary = new Button
                {
                    Text = isBug ? "关联所选" : "加热所选",
                    AutoSize = false,
                    Size = new Size(120, 40)
                };
                UiTheme.StyleSecondaryButton(btnCancel);
                UiTheme.StyleSecondaryButton(btnDash);
                UiTheme.StyleSecondaryButton(btnNew);
                UiTheme.StylePrimaryButton(btnPrimary);
                StyleActionButton(btnCancel, primary: false);
                StyleActionButton(btnDash, primary: false);
                StyleActionButton(btnNew, primary: false);
                StyleActionButton(btnPrimary, primary: true);

                // Only the two handlers below replace this default, so every other way of closing
                // reports a cancel.
                SimilarChoice result = new SimilarChoice { Cancel = true };
                btnPrimary.Click += (_, __) =>
                {
                    // Linking or heating requires a selected item with an id; otherwise the user
                    // is prompted and the dialog stays open.
                    var it = list.SelectedItem as SimilarListItem;
                    if (it == null || string.IsNullOrEmpty(it.Id))
                    {
                        MessageBox.Show(dlg, "请先点选一条相似反馈，并在右侧确认正文。", dlg.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                    result = new SimilarChoice { ForceNew = false, ExistingId = it.Id };
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                btnNew.Click += (_, __) =>
                {
                    result = new SimilarChoice { ForceNew = true };
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };
                // Opens the public board without closing the picker, so the user can come back and
                // decide.
                btnDash.Click += (_, __) => AppUpdateService.OpenUrlInBrowser(AppSiteSettings.FeedbackPageUrl);

                // Right-to-left order puts Cancel at the right edge, then Create new, then the
                // primary action, with the board button at the far left.
                var footer = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 56,
                    FlowDirection = FlowDirection.RightToLeft,
                    WrapContents = false,
                    Padding = new Padding(0, 12, 0, 0),
                    BackColor = Color.Transparent
                };
                footer.Controls.Add(btnCancel);
                footer.Controls.Add(Spacer(8));
                footer.Controls.Add(btnNew);
                footer.Controls.Add(Spacer(8));
                footer.Controls.Add(btnPrimary);
                footer.Controls.Add(Spacer(8));
                footer.Controls.Add(btnDash);

                var listCard = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.Transparent,
                    Padding = new Padding(10),
                    Margin = new Padding(0, 0, 8, 0)
                };
                listCard.Paint += (_, e) => PaintRoundedPanel(
                    e.Graphics, listCard.ClientRectangle, Color.White, SiteBorder, radius: 12f, borderWidth: 2f);
                listCard.Resize += (_, __) => ApplyRoundedRegion(listCard, 12f);
                var listHead = new Label
                {
                    Dock = DockStyle.Top,
                    Height = 26,
                    Text = "相似条目（点击查看）",
                    Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5f, FontStyle.Bold),
                    ForeColor = SiteInk,
                    TextAlign = ContentAlignment.MiddleLeft
                };
                listCard.Controls.Add(list);
                listCard.Controls.Add(listHead);

                var detailCard = new Panel
                {
                    Dock = DockStyle.Fill,
                    BackColor = Color.Transparent,
                    Padding = new Padding(12, 10, 12, 10)
                };
                detailCard.Paint += (_, e) => PaintRoundedPanel(
                    e.Graphics, detailCard.ClientRectangle, Color.White, FieldBorder, radius: 12f, borderWidth: 2f);
                detailCard.Resize += (_, __) => ApplyRoundedRegion(detailCard, 12f);

                var draftCard = new Panel
                {
                    Dock = DockStyle.Bottom,
                    Height = 150,
                    BackColor = Color.Transparent,
                    Padding = new Padding(12, 8, 12, 10),
                    Margin = new Padding(0, 8, 0, 0)
                };
                draftCard.Paint += (_, e) => PaintRoundedPanel(
                    e.Graphics, draftCard.ClientRectangle, Color.FromArgb(255, 252, 248),
                    Color.FromArgb(226, 210, 190), radius: 12f, borderWidth: 2f);
                draftCard.Resize += (_, __) => ApplyRoundedRegion(draftCard, 12f);
                draftCard.Controls.Add(draftBox);
                draftCard.Controls.Add(draftLbl);

                var detailInner = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
                detailInner.Controls.Add(detailBody);
                detailInner.Controls.Add(detailMeta);
                detailInner.Controls.Add(detailTitle);
                detailCard.Controls.Add(detailInner);
                detailCard.Controls.Add(draftCard);

                var mid = new TableLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                    RowCount = 1,
                    BackColor = Color.Transparent,
                    Padding = new Padding(0, 10, 0, 4)
                };
                mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
                mid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
                mid.Controls.Add(listCard, 0, 0);
                mid.Controls.Add(detailCard, 1, 0);

                var topSpacer = new Panel { Dock = DockStyle.Top, Height = 10, BackColor = Color.Transparent };
                // The middle table is added first so it is docked last and fills the space left
                // between the tip box and the footer.
                dlg.Controls.Add(mid);
                dlg.Controls.Add(footer);
                dlg.Controls.Add(topSpacer);
                dlg.Controls.Add(tipBox);
                // Esc triggers Cancel; that button's DialogResult closes the dialog without
                // changing the result.
                dlg.CancelButton = btnCancel;

                foreach (var it in items)
                    list.Items.Add(it);
                // The try/catch guards the automatic first selection so a failure there does not
                // stop the dialog from opening.
                if (list.Items.Count > 0)
                    try { list.SelectedIndex = 0; } catch { }

                // Called directly as well, so the right pane is filled even if setting the index
                // raised no change event.
                ShowSelected();

                // Modal over the feedback form; the result is read after the dialog closes, and
                // the using block then disposes it.
                dlg.ShowDialog(this);
                return result;
            }
        }

        /// <summary>
        /// Builds the comparison text. Both parts empty gives a single notice; an empty body gives
        /// "标题：x" plus an empty-body notice; otherwise it gives the title line, a blank line and
        /// the body.
        /// </summary>
        static string BuildDraftCompareText(string title, string body)
        {
            var t = (title ?? "").Trim();
            var b = (body ?? "").Trim();
            if (t.Length == 0 && b.Length == 0)
                return "（你还没填标题/说明）";
            if (b.Length == 0)
                return "标题：" + t + "\r\n\r\n（说明为空）";
            return "标题：" + t + "\r\n\r\n" + b;
        }

        /// <summary>
        /// Posts the license key and machine id. It throws unless the status is a success and
        /// "licensed" is true, so a 200 reply with licensed false or missing still fails with the
        /// server's error or a default text. Callers read sessionToken from the returned object.
        /// </summary>
        async System.Threading.Tasks.Task<JObject> CreateSessionAsync()
        {
            var body = Newtonsoft.Json.JsonConvert.SerializeObject(new { licenseKey = _licenseKey, machineId = _machineId });
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            {
                var resp = await Http.PostAsync(LicenseApiSettings.BaseUrl + "/api/v1/feedback/session", content).ConfigureAwait(true);
                var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                var j = JObject.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                if (!resp.IsSuccessStatusCode || !(j.Value<bool?>("licensed") ?? false))
                    throw new InvalidOperationException((string)j["error"] ?? "无法验证已购身份");
                return j;
            }
        }

        /// <summary>
        /// Sends one image as a multipart "file" part named shot.png with type image/png,
        /// authenticated by the session token. It returns the server id, and throws the server
        /// error on failure or "upload_no_id" when the reply has no id.
        /// </summary>
        static async System.Threading.Tasks.Task<string> UploadAsync(string token, byte[] bytes)
        {
            using (var content = new MultipartFormDataContent())
            {
                var file = new ByteArrayContent(bytes);
                file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                content.Add(file, "file", "shot.png");
                using (var req = new HttpRequestMessage(HttpMethod.Post, LicenseApiSettings.BaseUrl + "/api/v1/feedback/upload"))
                {
                    req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    req.Headers.TryAddWithoutValidation("X-Feedback-Token", token);
                    req.Content = content;
                    var resp = await Http.SendAsync(req).ConfigureAwait(true);
                    var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(true);
                    var j = JObject.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text);
                    if (!resp.IsSuccessStatusCode)
                        throw new InvalidOperationException((string)j["error"] ?? "上传失败");
                    return (string)j["id"] ?? throw new InvalidOperationException("upload_no_id");
                }
            }
        }

        string BuildBoardUrl()
        {
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(_version)) parts.Add("version=" + Uri.EscapeDataString(_version));
            if (!string.IsNullOrWhiteSpace(_machineId)) parts.Add("machineId=" + Uri.EscapeDataString(_machineId));
            if (!string.IsNullOrWhiteSpace(_licenseKey)) parts.Add("licenseKey=" + Uri.EscapeDataString(_licenseKey));
            var url = AppSiteSettings.FeedbackPageUrl;
            return parts.Count == 0 ? url : url + "?" + string.Join("&", parts);
        }

        /// <summary>
        /// Built once for the static field; the two-minute timeout applies to every request the
        /// form makes, including uploads.
        /// </summary>
        static HttpClient CreateHttp()
        {
            var h = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
            h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "FireLorvara-Feedback/1.0");
            return h;
        }

        /// <summary>
        /// Uses the version of the assembly that defines Connect; a null version or any exception
        /// gives an empty string.
        /// </summary>
        static string SafeVersion()
        {
            try { var v = typeof(Connect).Assembly
                .GetName().Version; return v == null ? "" : v.ToString(); } catch { return ""; }
        }

        /// <summary>
        /// Any exception or null from the fingerprint lookup becomes an empty string.
        /// </summary>
        static string SafeMachine()
        {
            try { return MachineFingerprint.GetDisplayMachineId() ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Reads the stored registration code and trims it; a load failure or a null code gives an
        /// empty string.
        /// </summary>
        static string SafeLicense()
        {
            try { return (LicenseStateStore.Load().RegistrationCode ?? "").Trim(); } catch { return ""; }
        }

        /// <summary>
        /// Null, empty, or fewer than four characters gives "????"; otherwise the last four
        /// characters in upper case, for example "abcd1234" gives "1234".
        /// </summary>
        static string Tail(string key)
        {
            if (string.IsNullOrEmpty(key) || key.Length < 4) return "????";
            return key.Substring(key.Length - 4).ToUpperInvariant();
        }
    }
}
