/*
 * Runs a modal PowerPoint dialog that turns a compound query into a chemical formula, a 2D
 * circle-stick drawing, a skeletal drawing or a 3D ball-and-stick model on the current slide. The
 * user first picks a type on the main page. ShowPage then swaps in that type's option panel and
 * records the choice in _page, which OnActionClick later switches on. The compound is fetched once
 * and cached in _compound, which both the connection test and the action button write, so a later
 * insert can reuse an earlier fetch. Both handlers run through RunBusy, which uses _busy to turn
 * away re-entrant clicks and shows any exception as a warning instead of letting it escape.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.PubChem;
using Font = System.Drawing.Font;

namespace EVNERIA.UI
{
    /// <summary>
    /// 结构导入弹窗：先选类型（三主按钮 + 化学式），再进入对应子页设置；二/三/键线式均插到当前幻灯片。
    /// </summary>
    internal sealed class PubChemStructureImportForm : Form
    {
        /// <summary>
        /// Identifies which panel is showing: Main is the type picker, and each other value has its
        /// own options panel and its own branch in OnActionClick.
        /// </summary>
        private enum ImportPage
        {
            Main = 0,
            Formula = 1,
            Circle2D = 2,
            Skeletal = 3,
            ThreeD = 4
        }

        /// <summary>
        /// PowerPoint application handed to every PubChemStructureService insert call; the dialog
        /// itself never reads slides from it.
        /// </summary>
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        private readonly TextBox _queryBox;
        private readonly Panel _pageMain;
        private readonly Panel _pageFormula;
        private readonly Panel _pageCircle2D;
        private readonly Panel _pageSkeletal;
        private readonly Panel _pageThreeD;
        private readonly Button _btnAction;
        private readonly Label _settingsTitle;

        /// <summary>
        /// These option controls are created inside the Build*Page methods rather than in the
        /// constructor body, so they cannot be readonly, and they stay null until those methods
        /// have run.
        /// </summary>
        private CheckBox _chkFormulaQuery;
        private CheckBox _chkFormulaIupac;
        private ComboBox _cmbCircleAtomColor;
        private ComboBox _cmbCircleBondColor;
        private CheckBox _chkCircleHideC;
        private CheckBox _chkCircleHideH;
        private CheckBox _chkCircleCaption;
        private NumericUpDown _numCircleSize;
        private ComboBox _cmbSkelAtomColor;
        private ComboBox _cmbSkelBondColor;
        private CheckBox _chkSkelHideC;
        private CheckBox _chkSkelHideH;
        private CheckBox _chkSkelCaption;
        private NumericUpDown _numSkelSize;
        private CheckBox _chk3dHideC;
        private CheckBox _chk3dHideH;
        private CheckBox _chk3dCaption;
        private NumericUpDown _num3dSizeCm;

        /// <summary>
        /// Current page, written only by ShowPage and read by OnActionClick to choose which insert
        /// to perform.
        /// </summary>
        private ImportPage _page;
        private readonly Button _btnBack;
        /// <summary>
        /// Last fetched compound, reused by EnsureCompound while the query text still matches and
        /// cleared when the connection test's fetch fails.
        /// </summary>
        private PubChemCompoundInfo _compound;
        /// <summary>
        /// True while RunBusy is executing an action; both click handlers return at once while it
        /// is set.
        /// </summary>
        private bool _busy;

        private PubChemStructureImportForm(Microsoft.Office.Interop.PowerPoint.Application app, string initialQuery)
        {
            _app = app;
            Text = "化学结构导入";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // A minimum height of 0 puts no floor on height, so AutoSize can shrink the form to
            // the visible page, while width never drops below 480.
            MinimumSize = new Size(480, 0);
            Padding = new Padding(16);

            _queryBox = new TextBox { Width = 280, Text = initialQuery ?? string.Empty };
            UiTheme.StyleTextBox(_queryBox);
            var btnTest = new Button { Text = "连接测试", AutoSize = true };
            UiTheme.StyleSecondaryButton(btnTest);
            UiTheme.FormatDialogButton(btnTest);
            btnTest.Click += OnConnectionTestClick;
            var inputRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0, 0, 0, 8) };
            inputRow.Controls.Add(_queryBox);
            inputRow.Controls.Add(btnTest);

            _settingsTitle = new Label { Text = string.Empty, AutoSize = true, Font = new Font(UiTheme.DefaultUiFont, FontStyle.Bold), Margin = new Padding(0, 8, 0, 8) };

            // All five page panels must exist before ShowPage runs at the end of the constructor,
            // because it sets Visible on each of them.
            _pageMain = BuildMainPage();
            _pageFormula = BuildFormulaPage();
            _pageCircle2D = BuildCircle2DPage();
            _pageSkeletal = BuildSkeletalPage();
            _pageThreeD = BuildThreeDPage();

            _btnAction = new Button { Text = "生成", Width = 200, Height = 36, Margin = new Padding(0, 8, 0, 0) };
            UiTheme.StyleSuccessButton(_btnAction);
            UiTheme.FormatDialogButton(_btnAction);
            _btnAction.Click += OnActionClick;

            _btnBack = new Button { Text = "返回", Width = 88, Height = 32, Margin = new Padding(0, 0, 0, 6) };
            UiTheme.StyleSecondaryButton(_btnBack);
            UiTheme.FormatDialogButton(_btnBack);
            // Going back only changes the visible page, so option values and the cached compound
            // survive a round trip to the main page.
            _btnBack.Click += (_, __) => ShowPage(ImportPage.Main);

            // DialogResult.Cancel closes the modal form when clicked, and assigning it to
            // CancelButton below also binds the Escape key to it.
            var btnCancel = new Button { Text = "取消", Width = 88, Height = 32, DialogResult = DialogResult.Cancel };
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnCancel);
            var footerRight = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            footerRight.Controls.Add(_btnBack);
            footerRight.Controls.Add(btnCancel);

            var hint = new Label
            {
                Text = "先选择要插入的类型，再进入对应设置。二维用 PPT 原生形状；三维球棍为可编辑形状（圆→球、键→棍，含平行双键，可改色/拆开）。",
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                ForeColor = UiTheme.TextSecondary,
                BackColor = Color.FromArgb(241, 245, 249),
                Padding = new Padding(10),
                Margin = new Padding(0, 8, 0, 0),
                Dock = DockStyle.Top
            };

            // All five pages are docked to the top of this one host; only one is visible at a
            // time, so only that page takes up space. Taller pages scroll once the host reaches
            // its 360-pixel height cap.
            var pagesHost = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                AutoScroll = true,
                MinimumSize = new Size(0, 140),
                MaximumSize = new Size(448, 360)
            };
            pagesHost.Controls.Add(_pageMain);
            pagesHost.Controls.Add(_pageFormula);
            pagesHost.Controls.Add(_pageCircle2D);
            pagesHost.Controls.Add(_pageSkeletal);
            pagesHost.Controls.Add(_pageThreeD);

            var buttonBar = new Panel { AutoSize = true, Dock = DockStyle.Top, MinimumSize = new Size(0, 52), Padding = new Padding(0, 4, 0, 0) };
            buttonBar.Controls.Add(_btnAction);
            buttonBar.Controls.Add(footerRight);
            // The action button keeps its default position on the left, while the back/cancel
            // column is placed by hand against the right edge on every resize.
            buttonBar.Resize += (_, __) => LayoutButtonBar(buttonBar, footerRight);

            // Six auto-sized rows from top to bottom: field label, query row, settings title, page
            // host, hint and button bar.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                ColumnCount = 1,
                RowCount = 6
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(MakeFieldLabel("CID / 英文名称 / CAS号"), 0, 0);
            root.Controls.Add(inputRow, 0, 1);
            root.Controls.Add(_settingsTitle, 0, 2);
            root.Controls.Add(pagesHost, 0, 3);
            root.Controls.Add(hint, 0, 4);
            root.Controls.Add(buttonBar, 0, 5);
            Controls.Add(root);
            CancelButton = btnCancel;
            UiTheme.ApplyFormChrome(this);
            // Called once directly so the right-hand buttons start in place even before any Resize
            // event fires.
            LayoutButtonBar(buttonBar, footerRight);
            ShowPage(ImportPage.Main);
        }

        /// <summary>
        /// Right-aligns footerRight inside bar. Example: a 448-pixel-wide bar and an 88-pixel-wide
        /// footer give x = 360. If the bar is narrower than the footer, Math.Max clamps x to 0 so
        /// the buttons never move off the left edge.
        /// </summary>
        private static void LayoutButtonBar(Panel bar, Control footerRight)
        {
            if (bar == null || footerRight == null) return;
            footerRight.Location = new Point(Math.Max(0, bar.ClientSize.Width - footerRight.Width), 0);
        }

        /// <summary>
        /// Opens the dialog modally and disposes it when it closes. The caller gets no result back,
        /// since any insert has already happened inside the dialog.
        /// </summary>
        internal static void ShowDialog(Microsoft.Office.Interop.PowerPoint.Application app, string initialQuery = null)
        {
            using (var form = new PubChemStructureImportForm(app, initialQuery))
                form.ShowDialog();
        }

        /// <summary>
        /// Builds the type picker: a 2×2 grid of equal 50% columns and fixed 64-pixel rows, one
        /// button per insert type.
        /// </summary>
        private Panel BuildMainPage()
        {
            var page = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 2,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Width = 420,
                MinimumSize = new Size(420, 136)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));

            grid.Controls.Add(MakeFormatButton("化学式", ImportPage.Formula), 0, 0);
            grid.Controls.Add(MakeFormatButton("二维格式", ImportPage.Circle2D), 1, 0);
            grid.Controls.Add(MakeFormatButton("键线式", ImportPage.Skeletal), 0, 1);
            grid.Controls.Add(MakeFormatButton("三维格式", ImportPage.ThreeD), 1, 1);

            page.Controls.Add(grid);
            return page;
        }

        /// <summary>
        /// Each button captures its own target page in the lambda, so clicking it just switches the
        /// dialog to that settings page.
        /// </summary>
        private Button MakeFormatButton(string text, ImportPage target)
        {
            var btn = new Button { Text = text, Height = 56, Dock = DockStyle.Fill, Margin = new Padding(4) };
            UiTheme.StyleSuccessButton(btn);
            btn.Click += (_, __) => ShowPage(target);
            return btn;
        }

        /// <summary>
        /// Both formula options start checked; like every page except Main, the panel starts hidden
        /// until ShowPage reveals it.
        /// </summary>
        private Panel BuildFormulaPage()
        {
            _chkFormulaQuery = new CheckBox { Text = "包含名称", Checked = true, AutoSize = true };
            _chkFormulaIupac = new CheckBox { Text = "包含 IUPAC 名称", Checked = true, AutoSize = true };
            var page = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false };
            var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Top };
            stack.Controls.Add(_chkFormulaQuery);
            stack.Controls.Add(_chkFormulaIupac);
            page.Controls.Add(stack);
            return page;
        }

        /// <summary>
        /// Hydrogen starts hidden here but not on the skeletal page; atom colors default to element
        /// colors and bond colors to the first bond-combo entry.
        /// </summary>
        private Panel BuildCircle2DPage()
        {
            _cmbCircleAtomColor = CreateColorCombo(elementDefault: true);
            _cmbCircleBondColor = CreateBondColorCombo();
            _chkCircleHideC = new CheckBox { Text = "隐藏 C 原子", AutoSize = true };
            _chkCircleHideH = new CheckBox { Text = "隐藏 H 原子", Checked = true, AutoSize = true };
            _chkCircleCaption = new CheckBox { Text = "单独插入名称和信息", AutoSize = true };
            // 205 lies inside CreateSizeNumeric's 80–400 range, which NumericUpDown requires of
            // Value.
            _numCircleSize = CreateSizeNumeric(205);

            var page = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false };
            // The casts to Control[] give every tuple the same (string, Control[]) type; without
            // them, a ComboBox[] row and a NumericUpDown[] row would leave new[] with no common
            // element type.
            page.Controls.Add(BuildOptionsGrid(new[]
            {
                ("结构样式", (Control[])new[] { MakeReadonlyCombo("平面圆棍") }),
                ("原子颜色", (Control[])new[] { _cmbCircleAtomColor }),
                ("键颜色", (Control[])new[] { _cmbCircleBondColor }),
                ("整体大小 (pt)", (Control[])new[] { _numCircleSize })
            }, new Control[] { _chkCircleHideC, _chkCircleHideH, _chkCircleCaption }));
            return page;
        }

        private Panel BuildSkeletalPage()
        {
            _cmbSkelAtomColor = CreateColorCombo(elementDefault: true);
            _cmbSkelBondColor = CreateBondColorCombo();
            _chkSkelHideC = new CheckBox { Text = "隐藏 C 原子", AutoSize = true };
            _chkSkelHideH = new CheckBox { Text = "隐藏 H 原子", AutoSize = true };
            _chkSkelCaption = new CheckBox { Text = "单独插入名称和信息", AutoSize = true };
            _numSkelSize = CreateSizeNumeric(205);

            var page = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false };
            page.Controls.Add(BuildOptionsGrid(new[]
            {
                ("原子颜色", (Control[])new[] { _cmbSkelAtomColor }),
                ("键颜色", (Control[])new[] { _cmbSkelBondColor }),
                ("整体大小 (pt)", (Control[])new[] { _numSkelSize })
            }, new Control[] { _chkSkelHideC, _chkSkelHideH, _chkSkelCaption }));
            return page;
        }

        /// <summary>
        /// The 3D size is in centimetres rather than points: 4 to 24 in 0.5 steps with one decimal
        /// place, starting at 10.
        /// </summary>
        private Panel BuildThreeDPage()
        {
            _chk3dHideC = new CheckBox { Text = "隐藏 C 原子", AutoSize = true };
            _chk3dHideH = new CheckBox { Text = "隐藏 H 原子", AutoSize = true };
            _chk3dCaption = new CheckBox { Text = "单独插入名称说明文字", AutoSize = true };
            _num3dSizeCm = new NumericUpDown
            {
                Minimum = 4, Maximum = 24, DecimalPlaces = 1, Increment = 0.5m, Value = 10, Width = 72
            };

            var page = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false };
            page.Controls.Add(BuildOptionsGrid(new[]
            {
                ("材质预设", (Control[])new[] { MakeReadonlyCombo("哑光科研") }),
                ("光源", (Control[])new[] { MakeReadonlyCombo("柔和光源") }),
                ("整体大小 (cm)", (Control[])new[] { _num3dSizeCm })
            }, new Control[] { _chk3dHideC, _chk3dHideH, _chk3dCaption }));
            return page;
        }

        /// <summary>
        /// Lays out one row per tuple, with its label in a fixed 110-pixel column and its controls
        /// side by side in the stretching column, then stacks the check boxes in a separate flow
        /// panel. Row indexes follow array order, so the first tuple lands in row 0.
        /// </summary>
        private static Control BuildOptionsGrid((string label, Control[] controls)[] rows, Control[] checks)
        {
            var grid = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            int r = 0;
            foreach (var row in rows)
            {
                grid.Controls.Add(new Label { Text = row.label, AutoSize = true, Margin = new Padding(0, 6, 8, 6) }, 0, r);
                var host = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
                foreach (var c in row.controls) host.Controls.Add(c);
                grid.Controls.Add(host, 1, r);
                r++;
            }
            var checkHost = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Top, Margin = new Padding(0, 12, 0, 0) };
            foreach (var c in checks) checkHost.Controls.Add(c);
            return new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                AutoScroll = false,
                Controls = { grid, checkHost }
            };
        }

        private static Label MakeFieldLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(0, 0, 0, 4) };
        }

        /// <summary>
        /// Index 0 is element colors and index 1 is the single gray, and BuildCircleOptions and
        /// BuildSkeletalOptions test SelectedIndex == 0 to mean element colors. Reordering these
        /// items would invert that setting.
        /// </summary>
        private static ComboBox CreateColorCombo(bool elementDefault)
        {
            var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            UiTheme.StyleComboBox(cmb);
            cmb.Items.Add("元素配色");
            cmb.Items.Add("单色深灰");
            cmb.SelectedIndex = elementDefault ? 0 : 1;
            return cmb;
        }

        /// <summary>
        /// The item order is the reverse of CreateColorCombo, so here index 0 is the single gray
        /// rather than element colors.
        /// </summary>
        private static ComboBox CreateBondColorCombo()
        {
            var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            UiTheme.StyleComboBox(cmb);
            cmb.Items.Add("单色深灰");
            cmb.Items.Add("元素配色");
            cmb.SelectedIndex = 0;
            return cmb;
        }

        /// <summary>
        /// Builds a drop-down holding exactly one preselected entry, so the user sees the fixed
        /// choice but cannot pick anything else.
        /// </summary>
        private static ComboBox MakeReadonlyCombo(string text)
        {
            var cmb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            UiTheme.StyleComboBox(cmb);
            cmb.Items.Add(text);
            cmb.SelectedIndex = 0;
            return cmb;
        }

        /// <summary>
        /// The object initializer runs in order, so Minimum and Maximum are set before Value. With
        /// NumericUpDown's default maximum of 100, assigning 205 first would throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static NumericUpDown CreateSizeNumeric(decimal value)
        {
            return new NumericUpDown
            {
                Minimum = 80,
                Maximum = 400,
                Value = value,
                Width = 72,
                Increment = 5
            };
        }

        /// <summary>
        /// Exactly one panel ends up visible. On Main the action and back buttons are hidden, so
        /// OnActionClick can only be reached from a settings page. The formula page labels the
        /// action button differently from the three drawing pages.
        /// </summary>
        private void ShowPage(ImportPage page)
        {
            _page = page;
            _pageMain.Visible = page == ImportPage.Main;
            _pageFormula.Visible = page == ImportPage.Formula;
            _pageCircle2D.Visible = page == ImportPage.Circle2D;
            _pageSkeletal.Visible = page == ImportPage.Skeletal;
            _pageThreeD.Visible = page == ImportPage.ThreeD;

            switch (page)
            {
                case ImportPage.Main:
                    _settingsTitle.Text = string.Empty;
                    _settingsTitle.Visible = false;
                    _btnAction.Visible = false;
                    _btnBack.Visible = false;
                    break;
                case ImportPage.Formula:
                    _settingsTitle.Visible = true;
                    _settingsTitle.Text = "化学式设置";
                    _btnAction.Text = "生成";
                    _btnAction.Visible = true;
                    _btnBack.Visible = true;
                    break;
                case ImportPage.Circle2D:
                    _settingsTitle.Visible = true;
                    _settingsTitle.Text = "二维格式设置";
                    _btnAction.Text = "生成到PPT";
                    _btnAction.Visible = true;
                    _btnBack.Visible = true;
                    break;
                case ImportPage.Skeletal:
                    _settingsTitle.Visible = true;
                    _settingsTitle.Text = "化学键线式设置";
                    _btnAction.Text = "生成到PPT";
                    _btnAction.Visible = true;
                    _btnBack.Visible = true;
                    break;
                case ImportPage.ThreeD:
                    _settingsTitle.Visible = true;
                    _settingsTitle.Text = "三维格式设置";
                    _btnAction.Text = "生成到PPT";
                    _btnAction.Visible = true;
                    _btnBack.Visible = true;
                    break;
            }
        }

        /// <summary>
        /// Runs the diagnostic report and a real fetch on the UI thread while the form shows the
        /// wait cursor.
        /// </summary>
        private void OnConnectionTestClick(object sender, EventArgs e)
        {
            if (_busy) return;
            RunBusy(() =>
            {
                var report = PubChemClient.BuildConnectionTestReport(_queryBox.Text);
                // Clipboard access can throw when another process holds the clipboard; a failed
                // copy is ignored so the report is still shown.
                try { Clipboard.SetText(report); } catch { }
                PubChemCompoundInfo c = null;
                // A successful fetch primes the cache for the next insert, and a failed one clears
                // it so a stale compound is not reused. The local c then chooses the message icon:
                // information on success, warning on failure.
                try { c = PubChemClient.Fetch(_queryBox.Text); _compound = c; } catch { _compound = null; }
                MessageBox.Show(
                    report + Environment.NewLine + Environment.NewLine + "诊断报告已复制到剪贴板。",
                    "PubChem 连接测试",
                    MessageBoxButtons.OK,
                    c != null ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            });
        }

        /// <summary>
        /// If fetching or inserting throws, RunBusy shows the exception message and the success box
        /// is skipped, so that box appears only after an insert call returns normally.
        /// </summary>
        private void OnActionClick(object sender, EventArgs e)
        {
            if (_busy) return;
            RunBusy(() =>
            {
                var compound = EnsureCompound();
                switch (_page)
                {
                    case ImportPage.Formula:
                        PubChemStructureService.InsertFormula(_app, compound, _chkFormulaQuery.Checked, _chkFormulaIupac.Checked);
                        break;
                    case ImportPage.Circle2D:
                        PubChemStructureService.InsertCircle2D(_app, compound, BuildCircleOptions());
                        break;
                    case ImportPage.Skeletal:
                        PubChemStructureService.InsertSkeletal2D(_app, compound, BuildSkeletalOptions());
                        break;
                    case ImportPage.ThreeD:
                        PubChemStructureService.InsertBallStick3D(
                            _app,
                            compound,
                            _chk3dHideC.Checked,
                            _chk3dHideH.Checked,
                            _chk3dCaption.Checked,
                            (float)_num3dSizeCm.Value);
                        break;
                    // Reached only with _page == Main; it leaves without inserting anything or
                    // showing the success message.
                    default:
                        return;
                }
                MessageBox.Show("已生成到当前幻灯片。", "化学结构导入", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
        }

        /// <summary>
        /// Reuses the cache only when its Query equals the box text after trimming, ignoring case.
        /// For example, a cached "Aspirin" matches a box holding " aspirin ". Otherwise it fetches
        /// again with the untrimmed text and overwrites the cache; if Fetch throws, the old cache
        /// is kept and the exception reaches RunBusy.
        /// </summary>
        private PubChemCompoundInfo EnsureCompound()
        {
            if (_compound != null &&
                string.Equals(_compound.Query, (_queryBox.Text ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                return _compound;
            _compound = PubChemClient.Fetch(_queryBox.Text);
            return _compound;
        }

        /// <summary>
        /// Maps the circle-stick page's controls onto render options, with element coloring on
        /// exactly when the atom combo is at index 0.
        /// </summary>
        private global::EVNERIA.Services.Mol.Mol2DRenderOptions BuildCircleOptions()
        {
            return new global::EVNERIA.Services.Mol.Mol2DRenderOptions
            {
                Mode = global::EVNERIA.Services.Mol.Mol2DRenderMode.CircleStick,
                HideCarbon = _chkCircleHideC.Checked,
                HideHydrogen = _chkCircleHideH.Checked,
                InsertCaptionSeparately = _chkCircleCaption.Checked,
                UseElementColors = _cmbCircleAtomColor.SelectedIndex == 0,
                BondOleRgb = _cmbCircleBondColor.SelectedIndex == 0 ? 0x2D2D2D : 0x2D2D2D,
                OverallSizePt = (float)_numCircleSize.Value
            };
        }

        /// <summary>
        /// Unlike the circle options, this also sets explicit FontScale and BondScale values, so
        /// the skeletal drawing does not rely on the option type's defaults for them.
        /// </summary>
        private global::EVNERIA.Services.Mol.Mol2DRenderOptions BuildSkeletalOptions()
        {
            return new global::EVNERIA.Services.Mol.Mol2DRenderOptions
            {
                Mode = global::EVNERIA.Services.Mol.Mol2DRenderMode.Skeletal,
                HideCarbon = _chkSkelHideC.Checked,
                HideHydrogen = _chkSkelHideH.Checked,
                InsertCaptionSeparately = _chkSkelCaption.Checked,
                UseElementColors = _cmbSkelAtomColor.SelectedIndex == 0,
                BondOleRgb = 0x2D2D2D,
                OverallSizePt = (float)_numSkelSize.Value,
                FontScale = 1.0f,
                BondScale = 1.1f
            };
        }

        /// <summary>
        /// Runs action synchronously on the UI thread with the action button disabled and the wait
        /// cursor shown. The finally block restores the button's saved text and state and clears
        /// _busy even when action throws, so the dialog stays usable for another try.
        /// </summary>
        private void RunBusy(Action action)
        {
            _busy = true;
            // Saved because the text differs per page; restoring it keeps "请等待" from sticking
            // after the action finishes.
            var oldText = _btnAction.Text;
            _btnAction.Text = "请等待";
            _btnAction.Enabled = false;
            UseWaitCursor = true;
            try
            {
                action();
            }
            catch (Exception ex)
            {
                // Every failure, whether fetching, inserting or anything else, ends up here as a
                // warning box with only the exception message, and the dialog stays open.
                MessageBox.Show(ex.Message, "化学结构导入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                _btnAction.Text = oldText;
                _btnAction.Enabled = true;
                UseWaitCursor = false;
                _busy = false;
            }
        }
    }
}
