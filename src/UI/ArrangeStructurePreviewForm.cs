/*
 * Shows a resizable dialog where the user checks and corrects an image-arrangement plan for a list
 * of PowerPoint shapes before it is accepted. The form holds one mutable plan in _plan. The top
 * three candidates become clickable cards and any further candidates fill an owner-drawn combo
 * box; picking either rebuilds _plan from the same shapes, row tolerance and column hint, carrying
 * over the candidate list and insets. RefreshView is the shared redraw step after each change to
 * the plan. Span-cell edits first force the plan into SpanGrid form through
 * EnsureSpanGridEditable. Only the OK button copies _plan into ConfirmedPlan.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using Font = System.Drawing.Font;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 排图结构预览：自动匹配 + 可手选模板。
    /// </summary>
    internal sealed class ArrangeStructurePreviewForm : Form
    {
        /// <summary>
        /// Shapes every rebuild and the rough-align step work on; the fallback grid in
        /// EnsureSpanGridEditable places cells in this list's order.
        /// </summary>
        private readonly IReadOnlyList<Shape> _shapes;
        /// <summary>
        /// Row-band tolerance passed unchanged to each Rebuild call; RoughAlignRowTopsAndRematch
        /// substitutes 0.10 for its own calls when this is at or below 1e-6, but never writes the
        /// substitute back here.
        /// </summary>
        private readonly double _rowTol;
        /// <summary>
        /// Column hint, raised to at least 1 in the constructor, so a 0 or negative argument
        /// becomes 1.
        /// </summary>
        private readonly int _columnsHint;
        /// <summary>
        /// Plan currently shown. Template switches, span conversion and rematching replace it
        /// wholesale, copying Candidates and Insets onto the new object; span-cell edits change it
        /// in place.
        /// </summary>
        private ArrangeStructurePlan _plan;

        private readonly Label _lblMatch;
        private readonly PictureBox _picSchematic;
        private readonly ComboBox _cmbTemplate;
        private readonly Label _lblHint;
        private readonly ListBox _listRows;
        private readonly Button _btnMarkFooter;
        /// <summary>
        /// Cards for the top three candidates; RebuildChoiceCards disposes and refills them, while
        /// a selection change only repaints them.
        /// </summary>
        private readonly List<Panel> _choiceCards = new List<Panel>();
        private readonly TableLayoutPanel _choiceHost;
        private Panel _spanEditPanel;
        private NumericUpDown _numRow;
        private NumericUpDown _numCol;
        private NumericUpDown _numRowSpan;
        private NumericUpDown _numColSpan;
        private NumericUpDown _numGridRows;
        private NumericUpDown _numGridCols;
        private Label _lblEditStatus;
        private Label _lblSpanEditTitle;
        private Button _btnSpanPromote;
        private Button _btnSpanResizeGrid;
        /// <summary>
        /// Controls toggled together by UpdateSpanEditAvailability. The promote and grid-resize
        /// buttons are not in this list, because their handlers convert the plan to SpanGrid first
        /// and so stay usable for every template.
        /// </summary>
        private readonly List<Control> _spanCellEditControls = new List<Control>();
        /// <summary>
        /// Raised while BindCandidates refills the combo box, so the programmatic item changes and
        /// SelectedIndex reset do not trigger a rebuild through CmbTemplate_OnSelectedIndexChanged.
        /// </summary>
        private bool _suppressTemplateChange;
        /// <summary>
        /// Raised while the list is refilled or while the numeric boxes are loaded from a
        /// selection, so ListRows_OnSelectedIndexChanged ignores those programmatic selection
        /// changes.
        /// </summary>
        private bool _suppressSpanEdit;

        /// <summary>用户确认的排列结果（取消时为 null）。</summary>
        public ArrangeStructurePlan ConfirmedPlan { get; private set; }

        /// <summary>
        /// Builds the whole layout only; binding waits for Load, so no card or schematic exists
        /// until the form is shown. A null plan or shapes list throws ArgumentNullException.
        /// </summary>
        public ArrangeStructurePreviewForm(ArrangeStructurePlan initialPlan, IReadOnlyList<Shape> shapes, double rowBandRelativeTolerance, int columnsHint)
        {
            _plan = initialPlan ?? throw new ArgumentNullException(nameof(initialPlan));
            _shapes = shapes ?? throw new ArgumentNullException(nameof(shapes));
            _rowTol = rowBandRelativeTolerance;
            _columnsHint = Math.Max(1, columnsHint);

            Text = "FireLorvara · 结构预览";
            Font = UiTheme.DefaultUiFont;
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = false;
            MaximizeBox = true;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1080, 820);
            MinimumSize = new Size(980, 720);
            BackColor = Color.FromArgb(248, 250, 252);
            Padding = new Padding(18);

            // Root rows: 72 px header, 220 px card strip, body takes the remaining height, 56 px
            // footer.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(4)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));

            var choiceHeader = new Panel { Dock = DockStyle.Fill };
            var lblChoiceTitle = new Label
            {
                Text = "智能匹配 · 选一种排法",
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 30,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 14F, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary
            };
            var lblChoiceSubtitle = new Label
            {
                Text = "点选一种排法；认错时可在右侧改跨格锚点/跨度，或设为主图。确认后再写入幻灯片。",
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = UiTheme.TextSecondary
            };
            // The Fill subtitle is added before the Top title because WinForms docks controls in
            // reverse z-order; the title takes its 30 px first and the subtitle fills the rest.
            // Swapping the adds would let the subtitle cover the title.
            choiceHeader.Controls.Add(lblChoiceSubtitle);
            choiceHeader.Controls.Add(lblChoiceTitle);

            // Three equal columns, one per top candidate; RebuildChoiceCards puts blank panels in
            // unused columns.
            _choiceHost = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0, 4, 0, 4)
            };
            _choiceHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            _choiceHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            _choiceHost.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));

            // Body: fixed 248 px left column for the schematic and extra templates, right column
            // for the match summary, row list, span editor and row-marking buttons.
            var body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0, 4, 0, 4)
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 248));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4
            };
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 148));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            left.Controls.Add(new Label
            {
                Text = "版式示意",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextSecondary
            }, 0, 0);

            _picSchematic = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.CenterImage,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 0, 8)
            };
            left.Controls.Add(_picSchematic, 0, 1);

            left.Controls.Add(new Label
            {
                Text = "其它模板",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextPrimary
            }, 0, 2);

            var tplPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            tplPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
            tplPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            // Owner-drawn 56 px items so each entry can show a thumbnail beside its name and
            // score; DropDownList stops the user from typing a value.
            _cmbTemplate = new ComboBox
            {
                Dock = DockStyle.Fill,
                DropDownStyle = ComboBoxStyle.DropDownList,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = 56,
                IntegralHeight = false
            };
            _cmbTemplate.DrawItem += CmbTemplate_OnDrawItem;
            _cmbTemplate.SelectedIndexChanged += CmbTemplate_OnSelectedIndexChanged;
            tplPanel.Controls.Add(_cmbTemplate, 0, 0);

            _lblHint = new Label
            {
                Dock = DockStyle.Fill,
                ForeColor = UiTheme.TextSecondary,
                AutoSize = false
            };
            tplPanel.Controls.Add(_lblHint, 0, 1);
            left.Controls.Add(tplPanel, 0, 3);

            var right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
                Padding = new Padding(12, 0, 0, 0)
            };
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 56));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 168));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 72));

            _lblMatch = new Label
            {
                Dock = DockStyle.Fill,
                AutoSize = false,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10F, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary
            };
            right.Controls.Add(_lblMatch, 0, 0);

            _listRows = new ListBox
            {
                Dock = DockStyle.Fill,
                IntegralHeight = false,
                HorizontalScrollbar = true,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10F),
                BorderStyle = BorderStyle.FixedSingle
            };
            _listRows.SelectedIndexChanged += ListRows_OnSelectedIndexChanged;
            right.Controls.Add(_listRows, 0, 1);

            _spanEditPanel = BuildSpanEditPanel();
            right.Controls.Add(_spanEditPanel, 0, 2);

            _btnMarkFooter = new Button
            {
                Text = "末行设为通栏底",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 0)
            };
            UiTheme.StyleSecondaryButton(_btnMarkFooter);
            // Changes the current plan in place and redraws; cards are not rebuilt, so their
            // thumbnails keep the layout they were made with.
            _btnMarkFooter.Click += (_, __) =>
            {
                ArrangeStructureMatcher.MarkLastRowAsFooter(_plan);
                RefreshView();
            };

            var btnMarkHeader = new Button
            {
                Text = "首行设为通栏顶",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 0)
            };
            UiTheme.StyleSecondaryButton(btnMarkHeader);
            // Same pattern as the footer button, applied to the first row of the current plan.
            btnMarkHeader.Click += (_, __) =>
            {
                ArrangeStructureMatcher.MarkFirstRowAsHeader(_plan);
                RefreshView();
            };

            var btnRough = new Button
            {
                Text = "粗对齐同行 Top（推荐摆乱时先点）",
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 0, 0)
            };
            UiTheme.StyleSecondaryButton(btnRough);
            // Unlike the other buttons, this one moves shapes on the slide before rematching.
            btnRough.Click += (_, __) => RoughAlignRowTopsAndRematch();

            var markPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0)
            };
            markPanel.Controls.Add(btnMarkHeader);
            markPanel.Controls.Add(_btnMarkFooter);
            markPanel.Controls.Add(btnRough);
            right.Controls.Add(markPanel, 0, 3);

            body.Controls.Add(left, 0, 0);
            body.Controls.Add(right, 1, 0);

            // Right-to-left flow puts the first-added OK button at the far right with Cancel to
            // its left.
            var footer = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0)
            };
            var btnOk = new Button
            {
                Text = "确认排列",
                Width = 120,
                Height = 32,
                Margin = new Padding(0, 0, 0, 0)
            };
            UiTheme.StylePrimaryButton(btnOk);
            // Closes only when there is no low-confidence warning or the user answers Yes;
            // answering No leaves the dialog open with the plan untouched. ConfirmedPlan is set
            // nowhere else, so Cancel or closing the window leaves it null.
            btnOk.Click += (_, __) =>
            {
                var warn = ArrangeStructureMatcher.TryDescribeLowConfidence(_plan, _shapes?.Count ?? 0);
                if (!string.IsNullOrEmpty(warn)
                    && MessageBox.Show(
                        this,
                        warn + "\r\n\r\n仍要按当前结构确认排列吗？",
                        "FireLorvara",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                ConfirmedPlan = _plan;
                DialogResult = DialogResult.OK;
                Close();
            };
            var btnCancel = new Button
            {
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Width = 96,
                Height = 32,
                Margin = new Padding(0, 0, 10, 0)
            };
            UiTheme.StyleSecondaryButton(btnCancel);
            footer.Controls.Add(btnOk);
            footer.Controls.Add(btnCancel);
            // Esc routes to Cancel, whose DialogResult closes a modal dialog; Enter routes through
            // the same OK handler, warning prompt included.
            CancelButton = btnCancel;
            AcceptButton = btnOk;

            root.Controls.Add(choiceHeader, 0, 0);
            root.Controls.Add(_choiceHost, 0, 1);
            root.Controls.Add(body, 0, 2);
            root.Controls.Add(footer, 0, 3);
            Controls.Add(root);

            // BindCandidates runs first because it creates the cards that RefreshView repaints
            // through HighlightChoiceCards.
            Load += (_, __) =>
            {
                BindCandidates();
                RefreshView();
            };
            // The large schematic bitmap is created by this form, so it is detached from the
            // PictureBox and then disposed on close; card thumbnails are released by each card's
            // own Disposed handler.
            FormClosed += (_, __) =>
            {
                if (_picSchematic.Image != null)
                {
                    var im = _picSchematic.Image;
                    _picSchematic.Image = null;
                    im.Dispose();
                }
            };
        }

        /// <summary>
        /// Splits the candidate list: indexes 0 to 2 become cards and index 3 onward go into the
        /// combo box, so no candidate appears in both. With 5 candidates there are 3 cards and 2
        /// combo items; with 3 or fewer the combo is disabled and the hint says so. A null
        /// Candidates list is treated as empty.
        /// </summary>
        private void BindCandidates()
        {
            _suppressTemplateChange = true;
            RebuildChoiceCards();
            _cmbTemplate.Items.Clear();
            foreach (var c in (_plan.Candidates ?? new List<ArrangeStructureCandidate>()).Skip(3))
            {
                _cmbTemplate.Items.Add(c);
            }

            if (_cmbTemplate.Items.Count == 0)
            {
                _cmbTemplate.Enabled = false;
                _lblHint.Text = "以上为推荐的三种排法；点卡片即可切换。";
            }
            else
            {
                _cmbTemplate.Enabled = true;
                _lblHint.Text = "更多模板见下拉；或点击上方卡片三选一。";
                // Leaving the combo with no selection lets the first pick of any item fire
                // SelectedIndexChanged; the suppress flag keeps this reset from rebuilding the
                // plan.
                _cmbTemplate.SelectedIndex = -1;
            }
            _suppressTemplateChange = false;
        }

        /// <summary>
        /// Disposing the old cards fires their Disposed handlers, which free each thumbnail bitmap,
        /// before the host's controls are cleared and refilled.
        /// </summary>
        private void RebuildChoiceCards()
        {
            foreach (var card in _choiceCards)
            {
                card.Dispose();
            }
            _choiceCards.Clear();
            _choiceHost.Controls.Clear();

            var top = (_plan.Candidates ?? new List<ArrangeStructureCandidate>()).Take(3).ToList();
            // With no candidates at all, one synthetic card describing the current plan is shown
            // so the strip always offers at least the active layout.
            if (top.Count == 0)
            {
                top.Add(new ArrangeStructureCandidate
                {
                    Kind = _plan.TemplateKind,
                    DisplayName = _plan.TemplateDisplayName,
                    Score = _plan.Score,
                    Reason = "当前匹配结果"
                });
            }

            for (var i = 0; i < 3; i++)
            {
                if (i >= top.Count)
                {
                    var empty = new Panel { Dock = DockStyle.Fill, Margin = new Padding(4) };
                    _choiceHost.Controls.Add(empty, i, 0);
                    continue;
                }

                var cand = top[i];
                // Only the first card is labelled as recommended, so the ranking order of
                // Candidates decides which one gets the prefix.
                var card = CreateChoiceCard(cand, i == 0);
                _choiceCards.Add(card);
                _choiceHost.Controls.Add(card, i, 0);
            }

            HighlightChoiceCards();
        }

        private Panel CreateChoiceCard(ArrangeStructureCandidate cand, bool recommended)
        {
            var card = new Panel
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(4),
                Padding = new Padding(10),
                BackColor = Color.White,
                Cursor = Cursors.Hand,
                Tag = cand
            };
            // The border is worked out at paint time from _plan.TemplateKind, so invalidating the
            // cards is enough to move the highlight after a switch: the active kind gets a 2.5 px
            // orange pen, the others 1 px grey. The rectangle is inset 1 px and shrunk by 3 so the
            // thick pen stays inside the panel.
            card.Paint += (s, e) =>
            {
                var selected = cand.Kind == _plan.TemplateKind;
                using (var pen = new Pen(
                    selected
                        ? ColorTranslator.FromHtml("#ED7D31")
                        : Color.FromArgb(226, 232, 240),
                    selected ? 2.5F : 1F))
                {
                    e.Graphics.DrawRectangle(pen, 1, 1, card.Width - 3, card.Height - 3);
                }
            };

            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                Padding = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            var pic = new PictureBox
            {
                Size = new Size(104, 64),
                Dock = DockStyle.Top,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.CenterImage,
                BackColor = Color.White,
                Margin = new Padding(0, 0, 8, 0)
            };
            // The thumbnail shows the user's own shapes laid out in that candidate's kind, not a
            // generic picture; for the active kind it is the live plan.
            var previewPlan = PreviewPlanForCandidate(cand);
            pic.Image = ArrangeStructureSchematicGdi.Render(previewPlan, 104, 64);
            // The picture spans the title and score rows; the reason label later spans both
            // columns in the third row.
            layout.SetRowSpan(pic, 2);
            layout.Controls.Add(pic, 0, 0);

            var title = recommended
                ? $"推荐 · {cand.DisplayName}"
                : cand.DisplayName;
            var lblTitle = new Label
            {
                Text = title,
                Dock = DockStyle.Fill,
                AutoSize = false,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5F, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary,
                Margin = new Padding(0, 0, 0, 2)
            };
            layout.Controls.Add(lblTitle, 1, 0);

            // Score is multiplied by 100 and printed with no decimals, so 0.874 shows as 87%.
            var lblScore = new Label
            {
                Text = $"匹配度 {cand.Score * 100.0:0}%",
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 4)
            };
            layout.Controls.Add(lblScore, 1, 1);

            var lblReason = new Label
            {
                Text = string.IsNullOrWhiteSpace(cand.Reason) ? cand.Hint ?? string.Empty : cand.Reason,
                Dock = DockStyle.Fill,
                AutoSize = false,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 4, 0, 0)
            };
            layout.SetColumnSpan(lblReason, 2);
            layout.Controls.Add(lblReason, 0, 2);

            // The same handler is attached to every child because clicks on child controls do not
            // reach the parent panel in WinForms; without this only the card's padding would
            // respond.
            void select(object s, EventArgs e) => SelectCandidate(cand);
            card.Click += select;
            layout.Click += select;
            pic.Click += select;
            lblTitle.Click += select;
            lblScore.Click += select;
            lblReason.Click += select;
            card.Controls.Add(layout);
            // The card owns its thumbnail bitmap, so RebuildChoiceCards only has to dispose the
            // cards.
            card.Disposed += (_, __) =>
            {
                if (pic.Image != null)
                {
                    var im = pic.Image;
                    pic.Image = null;
                    im.Dispose();
                }
            };
            return card;
        }

        /// <summary>
        /// For the active kind the live plan is returned so manual edits show in its card.
        /// Otherwise a throwaway plan is built with the current insets; any exception falls back to
        /// the live plan so one failing kind cannot break the card strip.
        /// </summary>
        private ArrangeStructurePlan PreviewPlanForCandidate(ArrangeStructureCandidate cand)
        {
            if (cand.Kind == _plan.TemplateKind)
            {
                return _plan;
            }

            try
            {
                var preview = ArrangeStructureMatcher.Rebuild(_shapes, cand.Kind, _rowTol, _columnsHint, _plan.Candidates);
                // Copies the live insets before the count step runs so the preview leaves out the
                // same inset shapes as the live plan.
                preview.Insets = _plan.Insets;
                ArrangeInsetNestingService.ApplyInsetCountsToPlan(preview);
                return preview;
            }
            catch
            {
                return _plan;
            }
        }

        /// <summary>
        /// Clicking the active kind only repaints, which keeps any span edits in the current plan.
        /// Switching builds a fresh plan from the shapes, so manual edits are dropped while
        /// candidates and insets are carried over.
        /// </summary>
        private void SelectCandidate(ArrangeStructureCandidate cand)
        {
            if (cand == null || cand.Kind == _plan.TemplateKind)
            {
                HighlightChoiceCards();
                return;
            }

            var savedCandidates = _plan.Candidates;
            var savedInsets = _plan.Insets;
            _plan = ArrangeStructureMatcher.Rebuild(_shapes, cand.Kind, _rowTol, _columnsHint, savedCandidates);
            // Candidates are reassigned even though the same list was passed to Rebuild, so the
            // cards and combo stay tied to the original ranking whatever Rebuild stores there.
            _plan.Candidates = savedCandidates;
            _plan.Insets = savedInsets;
            // Runs after Insets is restored, so the count step sees the same insets as before the
            // switch.
            ArrangeInsetNestingService.ApplyInsetCountsToPlan(_plan);
            HighlightChoiceCards();
            RefreshView();
        }

        /// <summary>
        /// Invalidate makes each card's Paint handler rerun and read the current
        /// _plan.TemplateKind.
        /// </summary>
        private void HighlightChoiceCards()
        {
            foreach (var card in _choiceCards)
            {
                card.Invalidate();
            }
        }

        /// <summary>
        /// Controls are placed at fixed positions in three label/box pairs at x 0/60, 140/200 and
        /// 280/340, on two rows near y 22 and 46, with the buttons at y 78 and the status label at
        /// y 112. Grid-size boxes range 2 to 8; anchor and span boxes range 1 to 8 and are
        /// one-based for display.
        /// </summary>
        private Panel BuildSpanEditPanel()
        {
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 6, 0, 0)
            };

            _lblSpanEditTitle = new Label
            {
                Text = "跨格微调（认错时可改）",
                Location = new Point(0, 0),
                Size = new Size(320, 20),
                ForeColor = UiTheme.TextPrimary,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9F, FontStyle.Bold)
            };

            // The minimum of 2 matches the Math.Max(2, ...) used whenever these boxes are filled
            // from the plan.
            _numGridRows = MakeNud(2, 8, 60, 22);
            _numGridCols = MakeNud(2, 8, 60, 46);
            _numRow = MakeNud(1, 8, 200, 22);
            _numCol = MakeNud(1, 8, 200, 46);
            _numRowSpan = MakeNud(1, 8, 340, 22);
            _numColSpan = MakeNud(1, 8, 340, 46);

            panel.Controls.Add(_lblSpanEditTitle);
            panel.Controls.Add(MakeLabel("网格行", 0, 24));
            panel.Controls.Add(_numGridRows);
            panel.Controls.Add(MakeLabel("网格列", 0, 48));
            panel.Controls.Add(_numGridCols);
            panel.Controls.Add(MakeLabel("锚点行", 140, 24));
            panel.Controls.Add(_numRow);
            panel.Controls.Add(MakeLabel("锚点列", 140, 48));
            panel.Controls.Add(_numCol);
            panel.Controls.Add(MakeLabel("跨行", 280, 24));
            panel.Controls.Add(_numRowSpan);
            panel.Controls.Add(MakeLabel("跨列", 280, 48));
            panel.Controls.Add(_numColSpan);

            var btnApply = new Button
            {
                Text = "应用",
                Location = new Point(0, 78),
                Size = new Size(64, 28)
            };
            _btnSpanPromote = new Button
            {
                Text = "设为主图≥2×2",
                Location = new Point(70, 78),
                Size = new Size(110, 28)
            };
            var btnReset = new Button
            {
                Text = "重置1×1",
                Location = new Point(186, 78),
                Size = new Size(72, 28)
            };
            _btnSpanResizeGrid = new Button
            {
                Text = "改网格",
                Location = new Point(264, 78),
                Size = new Size(64, 28)
            };
            UiTheme.StyleSecondaryButton(btnApply);
            UiTheme.StyleSecondaryButton(_btnSpanPromote);
            UiTheme.StyleSecondaryButton(btnReset);
            UiTheme.StyleSecondaryButton(_btnSpanResizeGrid);

            btnApply.Click += (_, __) => ApplySpanCellEdit();
            _btnSpanPromote.Click += (_, __) => PromoteSpanMain();
            btnReset.Click += (_, __) => ResetSpanUnit();
            _btnSpanResizeGrid.Click += (_, __) => ApplyGridResize();

            _lblEditStatus = new Label
            {
                Location = new Point(0, 112),
                Size = new Size(520, 48),
                ForeColor = UiTheme.TextSecondary,
                AutoSize = false,
                Text = "选中上方列表中的跨格单元后可改锚点与跨度。"
            };

            // Apply and Reset need a selected cell, so they belong with the cell controls; the
            // anchor and span boxes are read only by ApplySpanCellEdit.
            _spanCellEditControls.Clear();
            _spanCellEditControls.Add(_numGridRows);
            _spanCellEditControls.Add(_numGridCols);
            _spanCellEditControls.Add(_numRow);
            _spanCellEditControls.Add(_numCol);
            _spanCellEditControls.Add(_numRowSpan);
            _spanCellEditControls.Add(_numColSpan);
            _spanCellEditControls.Add(btnApply);
            _spanCellEditControls.Add(btnReset);

            panel.Controls.Add(btnApply);
            panel.Controls.Add(_btnSpanPromote);
            panel.Controls.Add(btnReset);
            panel.Controls.Add(_btnSpanResizeGrid);
            panel.Controls.Add(_lblEditStatus);
            return panel;
        }

        /// <summary>
        /// Cell editing is enabled only for SpanGrid plans, while promote and resize stay enabled
        /// because their handlers convert the plan first. For other kinds the title turns grey and
        /// the status text explains this, though the non-span branches of RefreshView then write
        /// their own status text after this call.
        /// </summary>
        private void UpdateSpanEditAvailability()
        {
            var canEditSpan = _plan != null && _plan.TemplateKind == ArrangeStructureTemplateKind.SpanGrid;
            foreach (var c in _spanCellEditControls)
            {
                if (c != null)
                {
                    c.Enabled = canEditSpan;
                }
            }

            if (_btnSpanPromote != null)
            {
                _btnSpanPromote.Enabled = true;
            }

            if (_btnSpanResizeGrid != null)
            {
                _btnSpanResizeGrid.Enabled = true;
            }

            if (_lblSpanEditTitle != null)
            {
                _lblSpanEditTitle.ForeColor = canEditSpan ? UiTheme.TextPrimary : UiTheme.TextSecondary;
                _lblSpanEditTitle.Text = canEditSpan
                    ? "跨格微调（认错时可改）"
                    : "跨格微调（当前非跨格 · 灰显；可先转跨格）";
            }

            if (!canEditSpan && _lblEditStatus != null)
            {
                _lblEditStatus.Text = "当前不是跨格模板。点「设为主图」或「改网格」将先转为跨格再微调。";
            }
        }

        /// <summary>
        /// Fixed 52×22 size so each label lines up with the numeric box on the same row.
        /// </summary>
        private static Label MakeLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(52, 22),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextSecondary
            };
        }

        /// <summary>
        /// Value starts at the minimum so every box holds an in-range value before any cell is
        /// selected.
        /// </summary>
        private static NumericUpDown MakeNud(int min, int max, int x, int y)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = min,
                Location = new Point(x, y),
                Size = new Size(52, 22),
                Width = 52
            };
        }

        /// <summary>
        /// Only SpanListItem rows load the editor; header and name lines are plain strings and are
        /// ignored, leaving the boxes as they were. Grid sizes below 2 are shown as 2.
        /// </summary>
        private void ListRows_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressSpanEdit)
            {
                return;
            }

            if (!(_listRows.SelectedItem is ArrangeStructureSpanEditHelper.SpanListItem item) || item.Cell == null)
            {
                return;
            }

            _suppressSpanEdit = true;
            try
            {
                var gr = Math.Max(2, _plan.SpanGridRows);
                var gc = Math.Max(2, _plan.SpanGridCols);
                _numGridRows.Value = ClampNud(_numGridRows, gr);
                _numGridCols.Value = ClampNud(_numGridCols, gc);
                // Maximums are set before the values, because NumericUpDown throws
                // ArgumentOutOfRangeException when Value is assigned outside Minimum..Maximum.
                _numRow.Maximum = gr;
                _numCol.Maximum = gc;
                _numRowSpan.Maximum = gr;
                _numColSpan.Maximum = gc;
                // Cell coordinates are zero-based and shown one-based: on a 3×4 grid, a cell at
                // GridRow 2, GridCol 3 with RowSpan 0 shows row 3, column 4, row span 1.
                _numRow.Value = ClampNud(_numRow, item.Cell.GridRow + 1);
                _numCol.Value = ClampNud(_numCol, item.Cell.GridCol + 1);
                _numRowSpan.Value = ClampNud(_numRowSpan, Math.Max(1, item.Cell.RowSpan));
                _numColSpan.Value = ClampNud(_numColSpan, Math.Max(1, item.Cell.ColSpan));
                _lblEditStatus.Text = "已选中：" + item;
            }
            finally
            {
                _suppressSpanEdit = false;
            }
        }

        /// <summary>
        /// Clamps into the box's current range: with Maximum 3, a value of 5 returns 3; with
        /// Minimum 1, a value of 0 returns 1.
        /// </summary>
        private static decimal ClampNud(NumericUpDown nud, int value)
        {
            var v = (decimal)value;
            if (v < nud.Minimum)
            {
                return nud.Minimum;
            }

            return v > nud.Maximum ? nud.Maximum : v;
        }

        /// <summary>
        /// Returns the cell's position in _plan.SpanCells rather than the list row, because the
        /// list is sorted by grid position and mixed with header text. Null when nothing or a text
        /// row is selected.
        /// </summary>
        private int? SelectedSpanIndex()
        {
            if (_listRows.SelectedItem is ArrangeStructureSpanEditHelper.SpanListItem item)
            {
                return item.Index;
            }

            return null;
        }

        /// <summary>
        /// After a conversion from a non-span plan the list still holds the old text rows, so no
        /// index is found. RefreshView then lists the new cells, and the prompt is written after it
        /// because RefreshView can overwrite the status label.
        /// </summary>
        private void ApplySpanCellEdit()
        {
            EnsureSpanGridEditable();
            var idx = SelectedSpanIndex();
            if (!idx.HasValue)
            {
                RefreshView();
                _lblEditStatus.Text = "请先在列表中选中一张跨格单元。";
                return;
            }

            // Box values are turned back into zero-based anchors, so row box 2 becomes row index
            // 1; spans are passed as shown. On failure the helper's error, or a generic message,
            // is shown and no redraw happens.
            if (!ArrangeStructureSpanEditHelper.TryApplyCellEdit(
                    _plan,
                    idx.Value,
                    (int)_numRow.Value - 1,
                    (int)_numCol.Value - 1,
                    (int)_numRowSpan.Value,
                    (int)_numColSpan.Value,
                    out var error))
            {
                _lblEditStatus.Text = error ?? "应用失败";
                return;
            }

            // Inset counts are recomputed after the cell layout changes and before redrawing.
            ArrangeInsetNestingService.ApplyInsetCountsToPlan(_plan);
            _lblEditStatus.Text = "已应用跨度/锚点。";
            RefreshView();
        }

        /// <summary>
        /// Same selection and conversion pattern as ApplySpanCellEdit; the helper gets only the
        /// cell's index.
        /// </summary>
        private void PromoteSpanMain()
        {
            EnsureSpanGridEditable();
            var idx = SelectedSpanIndex();
            if (!idx.HasValue)
            {
                RefreshView();
                _lblEditStatus.Text = "请先选中要设为主图的单元。";
                return;
            }

            if (!ArrangeStructureSpanEditHelper.TryPromoteAsMain(_plan, idx.Value, out var error))
            {
                _lblEditStatus.Text = error ?? "设为主图失败";
                return;
            }

            ArrangeInsetNestingService.ApplyInsetCountsToPlan(_plan);
            _lblEditStatus.Text = "已设为主图（≥2×2）。";
            RefreshView();
        }

        /// <summary>
        /// Same pattern as PromoteSpanMain, asking the helper to shrink the selected cell back to
        /// one slot.
        /// </summary>
        private void ResetSpanUnit()
        {
            EnsureSpanGridEditable();
            var idx = SelectedSpanIndex();
            if (!idx.HasValue)
            {
                RefreshView();
                _lblEditStatus.Text = "请先选中单元。";
                return;
            }

            if (!ArrangeStructureSpanEditHelper.TryResetToUnit(_plan, idx.Value, out var error))
            {
                _lblEditStatus.Text = error ?? "重置失败";
                return;
            }

            ArrangeInsetNestingService.ApplyInsetCountsToPlan(_plan);
            _lblEditStatus.Text = "已重置为 1×1。";
            RefreshView();
        }

        /// <summary>
        /// Needs no selected cell. The grid boxes are not refreshed by the conversion step, so they
        /// hold whatever a list selection or RefreshView last wrote, or 2×2 if nothing has.
        /// </summary>
        private void ApplyGridResize()
        {
            EnsureSpanGridEditable();
            if (!ArrangeStructureSpanEditHelper.TryResizeGrid(
                    _plan,
                    (int)_numGridRows.Value,
                    (int)_numGridCols.Value,
                    out var error))
            {
                _lblEditStatus.Text = error ?? "改网格失败";
                return;
            }

            ArrangeInsetNestingService.ApplyInsetCountsToPlan(_plan);
            // Reports the plan's size after the call rather than the box values.
            _lblEditStatus.Text = $"网格已改为 {_plan.SpanGridRows}×{_plan.SpanGridCols}。";
            RefreshView();
        }

        /// <summary>
        /// 其它模板或非跨格确认前，先按跨格重建一份可编辑结构（保留候选列表与图中图绑定）。
        /// </summary>
        private void EnsureSpanGridEditable()
        {
            // A SpanGrid plan counts as editable only with at least one cell; a SpanGrid plan with
            // no cells is rebuilt as well.
            if (_plan.TemplateKind == ArrangeStructureTemplateKind.SpanGrid
                && _plan.SpanCells != null
                && _plan.SpanCells.Count > 0)
            {
                return;
            }

            var savedCandidates = _plan.Candidates;
            var savedInsets = _plan.Insets;
            var rebuilt = ArrangeStructureMatcher.Rebuild(
                _shapes,
                ArrangeStructureTemplateKind.SpanGrid,
                _rowTol,
                _columnsHint,
                savedCandidates);
            // Fallback when Rebuild gives no cells: columns = ceil(sqrt(n)) kept within 2 to 8,
            // rows = ceil(n / columns) with a floor of 2, both capped at 8. For 5 shapes that is 3
            // columns and 2 rows; for 1 shape, 2×2; for 0 shapes, 2×2 with no cells.
            if (rebuilt.SpanCells == null || rebuilt.SpanCells.Count == 0)
            {
                var n = _shapes.Count;
                var c = Math.Max(2, Math.Min(8, (int)Math.Ceiling(Math.Sqrt(n))));
                var r = Math.Max(2, (int)Math.Ceiling(n / (double)c));
                rebuilt.TemplateKind = ArrangeStructureTemplateKind.SpanGrid;
                rebuilt.SpanGridRows = Math.Min(8, r);
                rebuilt.SpanGridCols = Math.Min(8, c);
                // Cells follow shape order across rows: index i goes to row i / columns and column
                // i % columns, so with 3 columns the fifth shape (i = 4) lands at row 1, column 1.
                rebuilt.SpanCells = _shapes.Select((s, i) => new ArrangeFigureRef
                {
                    ShapeId = s.Id,
                    DisplayName = s.Name,
                    GridRow = i / rebuilt.SpanGridCols,
                    GridCol = i % rebuilt.SpanGridCols,
                    RowSpan = 1,
                    ColSpan = 1,
                    Role = ArrangeFigureRole.Normal
                }).ToList();
                // Called after all cells are placed so it works from the final grid.
                ArrangeStructureSpanEditHelper.SyncRowsFromSpanCells(rebuilt);
                rebuilt.TemplateDisplayName = $"跨格网格 {rebuilt.SpanGridRows}×{rebuilt.SpanGridCols}（手动）";
            }

            // Candidates and insets are carried over as in a template switch, and inset counts are
            // recomputed before the new plan replaces _plan.
            rebuilt.Candidates = savedCandidates;
            rebuilt.Insets = savedInsets;
            ArrangeInsetNestingService.ApplyInsetCountsToPlan(rebuilt);
            _plan = rebuilt;
            // Callers that then find no selected cell overwrite this message with their own
            // prompt.
            _lblEditStatus.Text = "已切换到跨格模式，可微调。";
        }

        /// <summary>
        /// Moves the real shapes, then runs a fresh Match instead of Rebuild, so candidates and
        /// cards are regenerated and any chosen template or manual edit is dropped; only insets
        /// carry over. An exception before _plan is assigned keeps the previous plan and is
        /// reported in a warning box.
        /// </summary>
        private void RoughAlignRowTopsAndRematch()
        {
            try
            {
                // A tolerance of 0 or any value at or below 1e-6 becomes 0.10 for both the
                // alignment and the following Match call.
                var opts = new ArrangeOptions
                {
                    RowBandRelativeTolerance = _rowTol > 1e-6 ? _rowTol : 0.10,
                    AdaptiveRowBandTolerance = true,
                    Columns = _columnsHint
                };
                var moved = ImageArrangeService.RoughAlignRowTops(_shapes, opts);
                var saved = _plan?.Insets;
                var next = ArrangeStructureMatcher.Match(_shapes, opts.RowBandRelativeTolerance, _columnsHint, true);
                next.Insets = saved;
                ArrangeInsetNestingService.ApplyInsetCountsToPlan(next);
                _plan = next;
                RebuildChoiceCards();
                RefreshView();
                // This hint is written after RefreshView, so it replaces any hint RefreshView just
                // set.
                _lblHint.Text = moved > 0
                    ? $"已粗对齐 {moved} 张图的同行 Top，并重新匹配。"
                    : "同行已较齐，已重新匹配。";
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "粗对齐失败：" + (ex.Message ?? ex.GetType().Name), "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shared redraw after each plan change: match summary, schematic, row/cell list in one of
        /// three formats (span cells, stacked bands, plain rows), then the hint text and repaints.
        /// </summary>
        private void RefreshView()
        {
            var warn = ArrangeStructureMatcher.TryDescribeLowConfidence(_plan, _shapes?.Count ?? 0);
            _lblMatch.Text = $"当前：{_plan.TemplateDisplayName}\r\n匹配度 {_plan.Score * 100.0:0}%\u3000结构 {_plan.ToDisplaySummary()}"
                             + (string.IsNullOrEmpty(warn) ? string.Empty : "\r\n⚠ " + warn);

            // The new bitmap is assigned before the old one is disposed, so the PictureBox never
            // holds a disposed image.
            var oldImg = _picSchematic.Image;
            _picSchematic.Image = ArrangeStructureSchematicGdi.Render(_plan, 196, 116);
            oldImg?.Dispose();

            UpdateSpanEditAvailability();
            // Clearing and refilling the list fires SelectedIndexChanged, so the editor is muted
            // first; the finally block releases the flag even if listing throws.
            _suppressSpanEdit = true;
            _listRows.Items.Clear();
            try
            {
                // The inset note, when present, is always the first list line.
                if (_plan.Insets != null && _plan.Insets.Count > 0)
                {
                    _listRows.Items.Add($"已自动忽略图中图 {_plan.Insets.Count} 张（确认后贴回宿主）");
                }

                if (_plan.TemplateKind == ArrangeStructureTemplateKind.SpanGrid
                    && _plan.SpanCells != null
                    && _plan.SpanCells.Count > 0)
                {
                    _listRows.Items.Add($"跨格网格 {_plan.SpanGridRows}×{_plan.SpanGridCols}（共 {_plan.SpanCells.Count} 张）— 槽内等比，行内高度可能不齐");
                    // Listed in reading order by grid row then column, while each item keeps its
                    // original SpanCells index so edits reach the right cell. Cells stored as
                    // [(1,0),(0,1),(0,0)] list as (0,0) index 2, (0,1) index 1, (1,0) index 0.
                    var withIdx = _plan.SpanCells
                        .Select((c, i) => new { Cell = c, Index = i })
                        .OrderBy(x => x.Cell.GridRow)
                        .ThenBy(x => x.Cell.GridCol);
                    foreach (var x in withIdx)
                    {
                        _listRows.Items.Add(new ArrangeStructureSpanEditHelper.SpanListItem
                        {
                            Index = x.Index,
                            Cell = x.Cell
                        });
                    }

                    // Keeps the grid boxes in step with the plan, so a later resize starts from
                    // the current size.
                    _numGridRows.Value = ClampNud(_numGridRows, Math.Max(2, _plan.SpanGridRows));
                    _numGridCols.Value = ClampNud(_numGridCols, Math.Max(2, _plan.SpanGridCols));
                    _spanEditPanel.Enabled = true;
                }
                else if (_plan.HasStackedBands)
                {
                    // Stacked plans list each band as either a full-width layer or a layer with a
                    // side pillar and partner rows.
                    _spanEditPanel.Enabled = true;
                    if (_lblEditStatus != null)
                    {
                        _lblEditStatus.Text = "通栏组合：顶/底满宽行 + 中间局部侧柱。点「设为主图」将先转为跨格再微调。";
                    }

                    var seq = 0;
                    foreach (var band in _plan.Bands)
                    {
                        // seq increments before the null check, so layer numbers match positions
                        // in Bands even when a band is null.
                        seq++;
                        if (band == null)
                        {
                            continue;
                        }

                        if (band.Kind == ArrangeLayoutBandKind.FullWidth)
                        {
                            var cnt = band.Figures?.Count ?? 0;
                            // Header or footer wording is used only when the band holds exactly
                            // one figure with that role; any other band is labelled as a plain
                            // full-width layer.
                            var label = cnt == 1 && band.Figures != null && band.Figures[0].Role == ArrangeFigureRole.FullBleedHeader
                                ? "顶栏通栏"
                                : cnt == 1 && band.Figures != null && band.Figures[0].Role == ArrangeFigureRole.FullBleedFooter
                                    ? "底栏通栏"
                                    : "通栏";
                            _listRows.Items.Add($"{label} · 第 {seq} 层（{cnt}）");
                            if (cnt > 0)
                            {
                                _listRows.Items.Add("    " + string.Join(" · ", band.Figures.Select(f => f.DisplayName)));
                            }
                        }
                        else
                        {
                            if (band.SidePillar != null)
                            {
                                // A centre pillar has partners on both sides; a left or right
                                // pillar has partners on the opposite side. A missing DisplayName
                                // falls back to the prefix plus ShapeId.
                                if (band.SidePillarSlot == ArrangeSidePillarSlot.Center)
                                {
                                    _listRows.Items.Add("局部中通高：" + (band.SidePillar.DisplayName ?? "图" + band.SidePillar.ShapeId));
                                }
                                else
                                {
                                    _listRows.Items.Add((band.SidePillarOnLeft ? "局部左侧大图：" : "局部右侧大图：")
                                                        + (band.SidePillar.DisplayName ?? "图" + band.SidePillar.ShapeId));
                                }
                            }

                            if (band.SidePillarSlot == ArrangeSidePillarSlot.Center)
                            {
                                var left = band.LeftPartnerRows ?? new List<ArrangeStructureRow>();
                                var right = band.RightPartnerRows ?? new List<ArrangeStructureRow>();
                                AppendCenterPartnerList("左侧", left);
                                AppendCenterPartnerList("右侧", right);
                            }
                            else
                            {
                                // Empty partner rows are skipped but numbering uses the original
                                // index, so if the first row is empty the next one still shows as
                                // row 2.
                                var partners = band.PartnerRows ?? new List<ArrangeStructureRow>();
                                for (var j = 0; j < partners.Count; j++)
                                {
                                    var row = partners[j];
                                    if (row?.Figures == null || row.Figures.Count == 0)
                                    {
                                        continue;
                                    }

                                    var sideLabel = band.SidePillarOnLeft ? "右侧" : "左侧";
                                    _listRows.Items.Add($"{sideLabel}伙伴 · 第 {j + 1} 行（{row.Figures.Count}）");
                                    _listRows.Items.Add("    " + string.Join(" · ", row.Figures.Select(f => f.DisplayName)));
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Plain-row plans: the pillar line comes first when a pillar exists.
                    if (_plan.SidePillar != null)
                    {
                        _listRows.Items.Add((_plan.SidePillarOnLeft ? "左侧大图（跨行）：" : "右侧大图（跨行）：")
                                            + (_plan.SidePillar.DisplayName ?? "图" + _plan.SidePillar.ShapeId));
                    }

                    // The first SidePillarSpanRows rows sit beside the pillar and later rows are
                    // bottom rows; a negative span counts as 0. With a left pillar spanning 2 of 3
                    // rows, rows 1 and 2 read as right-side partners and row 3 as the bottom row.
                    // Without a pillar, only a row holding a footer-role figure is labelled
                    // bottom.
                    var partnerRowCount = Math.Max(0, _plan.SidePillarSpanRows);
                    for (var i = 0; i < _plan.Rows.Count; i++)
                    {
                        var r = _plan.Rows[i];
                        string label;
                        if (_plan.SidePillar != null && i < partnerRowCount)
                        {
                            var sideLabel = _plan.SidePillarOnLeft ? "右侧" : "左侧";
                            label = $"{sideLabel}伙伴 · 第 {i + 1} 行（{r.Figures.Count}）";
                        }
                        else if (r.Figures.Any(f => f.Role == ArrangeFigureRole.FullBleedFooter)
                                 || (_plan.SidePillar != null && i >= partnerRowCount))
                        {
                            label = $"底行（{r.Figures.Count}）";
                        }
                        else
                        {
                            label = $"第 {i + 1} 行（{r.Figures.Count}）";
                        }

                        _listRows.Items.Add(label);
                        _listRows.Items.Add("    " + string.Join(" · ", r.Figures.Select(f => f.DisplayName)));
                    }

                    // The panel is enabled in every branch; individual cell controls are still
                    // governed by UpdateSpanEditAvailability.
                    _spanEditPanel.Enabled = true;
                    if (_lblEditStatus != null)
                    {
                        _lblEditStatus.Text = "非跨格模板：点「设为主图」或「改网格」将先转为跨格再微调。";
                    }
                }
            }
            finally
            {
                _suppressSpanEdit = false;
            }

            // Hint for the active kind: the Reason of the first candidate of that kind, or its
            // Hint if Reason is null.
            var selected = _plan.Candidates?.FirstOrDefault(c => c.Kind == _plan.TemplateKind)?.Reason
                           ?? _plan.Candidates?.FirstOrDefault(c => c.Kind == _plan.TemplateKind)?.Hint;
            // For a SpanGrid plan this advice replaces the candidate text whenever a VaryingRows
            // candidate exists, whatever its rank.
            if (_plan.TemplateKind == ArrangeStructureTemplateKind.SpanGrid
                && _plan.Candidates != null
                && _plan.Candidates.Any(c => c.Kind == ArrangeStructureTemplateKind.VaryingRows))
            {
                selected = "跨格按格子等比适配，同一行高度常不齐。要行内等高、底边齐：请改选上方「推荐 · 变行列」再确认排列。";
            }

            // The hint is written only when the combo box is empty, so it does not replace the
            // drop-down instructions set by BindCandidates.
            if (!string.IsNullOrWhiteSpace(selected) && _cmbTemplate.Items.Count == 0)
            {
                _lblHint.Text = selected;
            }

            HighlightChoiceCards();
            // The combo box is repainted because its thumbnail for the active kind is drawn from
            // the live plan.
            _cmbTemplate.Invalidate();
        }

        /// <summary>
        /// Same rebuild as SelectCandidate, carrying over candidates and insets; picking the active
        /// kind does nothing. Card highlights are updated through RefreshView.
        /// </summary>
        private void CmbTemplate_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            if (_suppressTemplateChange || !(_cmbTemplate.SelectedItem is ArrangeStructureCandidate cand))
            {
                return;
            }

            if (cand.Kind == _plan.TemplateKind)
            {
                return;
            }

            var savedCandidates = _plan.Candidates;
            var savedInsets = _plan.Insets;
            _plan = ArrangeStructureMatcher.Rebuild(_shapes, cand.Kind, _rowTol, _columnsHint, savedCandidates);
            _plan.Candidates = savedCandidates;
            _plan.Insets = savedInsets;
            ArrangeInsetNestingService.ApplyInsetCountsToPlan(_plan);
            RefreshView();
        }

        /// <summary>
        /// Each item gets a fresh 72×44 thumbnail at offset (4,4) with text from x + 84. The active
        /// kind is drawn from the live plan, SpanGrid from a demo grid, and other kinds from sample
        /// row counts.
        /// </summary>
        private void CmbTemplate_OnDrawItem(object sender, DrawItemEventArgs e)
        {
            // Background is drawn first so the selection colour sits under the thumbnail; an Index
            // of -1 arrives when the edit area is drawn with nothing selected.
            e.DrawBackground();
            if (e.Index < 0 || e.Index >= _cmbTemplate.Items.Count)
            {
                return;
            }

            if (!(_cmbTemplate.Items[e.Index] is ArrangeStructureCandidate cand))
            {
                return;
            }

            var thumbRect = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 4, 72, 44);
            Bitmap thumb;
            if (cand.Kind == _plan.TemplateKind)
            {
                thumb = ArrangeStructureSchematicGdi.Render(_plan, 72, 44);
            }
            else if (cand.Kind == ArrangeStructureTemplateKind.SpanGrid)
            {
                thumb = ArrangeStructureSchematicGdi.RenderDemoSpanGrid(72, 44);
            }
            else
            {
                thumb = ArrangeStructureSchematicGdi.RenderKind(
                    cand.Kind,
                    ResolveCounts(cand),
                    cand.Kind == ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom
                    || cand.Kind == ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom
                        ? Math.Max(1, _plan.SidePillarSpanRows > 0 ? _plan.SidePillarSpanRows : 2)
                        : 0,
                    72,
                    44);
            }

            // Thumbnails are made on every paint, so each one is disposed straight after drawing.
            using (thumb)
            {
                e.Graphics.DrawImage(thumb, thumbRect);
            }

            using (var border = new Pen(Color.FromArgb(226, 232, 240)))
            {
                e.Graphics.DrawRectangle(border, thumbRect);
            }

            var label = $"{cand.DisplayName}  ({cand.Score * 100.0:0}%)";
            // Text sits right of the thumbnail, word-wrapped and vertically centred; NoPrefix
            // keeps an ampersand in a name from being drawn as a mnemonic underline.
            var textRect = new Rectangle(e.Bounds.X + 84, e.Bounds.Y + 12, e.Bounds.Width - 90, e.Bounds.Height - 16);
            TextRenderer.DrawText(
                e.Graphics,
                label,
                Font,
                textRect,
                e.ForeColor,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Row counts for a schematic, tried in order: the candidate's own RowCounts; the live
        /// plan's rows when the kinds match, each at least 1 (rows with 3, 0 and 2 figures give 3,
        /// 1, 2); then fixed sample counts per kind, [2, 2] for any other kind. From
        /// CmbTemplate_OnDrawItem the kinds never match, so only the first and last steps apply
        /// there.
        /// </summary>
        private IReadOnlyList<int> ResolveCounts(ArrangeStructureCandidate c)
        {
            if (c?.RowCounts != null && c.RowCounts.Count > 0)
            {
                return c.RowCounts;
            }

            if (_plan.TemplateKind == c.Kind && _plan.Rows != null && _plan.Rows.Count > 0)
            {
                return _plan.Rows.Select(r => Math.Max(1, r.Figures?.Count ?? 0)).ToList();
            }

            return c.Kind switch
            {
                ArrangeStructureTemplateKind.LeftPillarPartnersPlusBottom => new[] { 3, 3, 2 },
                ArrangeStructureTemplateKind.RightPillarPartnersPlusBottom => new[] { 3, 3 },
                ArrangeStructureTemplateKind.SpanGrid => new[] { 3, 3, 3 },
                ArrangeStructureTemplateKind.OnePlusThree => new[] { 1, 3 },
                ArrangeStructureTemplateKind.VaryingRows => new[] { 2, 3 },
                ArrangeStructureTemplateKind.GridPlusFooter => new[] { 3, 3, 1 },
                ArrangeStructureTemplateKind.StackedBands => new[] { 3, 6, 2, 2, 1 },
                _ => new[] { 2, 2 }
            };
        }

        /// <summary>
        /// Null and empty rows are dropped and the rest numbered after filtering, unlike the
        /// PartnerRows loop in RefreshView. Rows [[A], []] show as a single full-height column with
        /// A; rows [[A, B], [C]] show as partner rows 1 and 2; no figures at all adds nothing.
        /// </summary>
        private void AppendCenterPartnerList(string sideLabel, IList<ArrangeStructureRow> rows)
        {
            rows = rows ?? new List<ArrangeStructureRow>();
            var nonEmpty = rows
                .Where(r => r?.Figures != null && r.Figures.Count > 0)
                .ToList();
            var all = nonEmpty.SelectMany(r => r.Figures).Where(f => f != null).ToList();
            if (all.Count == 0)
            {
                return;
            }

            if (all.Count == 1)
            {
                _listRows.Items.Add(sideLabel + "通高主列（1）");
                _listRows.Items.Add("    " + (all[0].DisplayName ?? "图" + all[0].ShapeId));
                return;
            }

            for (var j = 0; j < nonEmpty.Count; j++)
            {
                var row = nonEmpty[j];
                _listRows.Items.Add($"{sideLabel}伙伴 · 第 {j + 1} 行（{row.Figures.Count}）");
                _listRows.Items.Add("    " + string.Join(" · ", row.Figures.Select(f => f.DisplayName)));
            }
        }
    }
}
