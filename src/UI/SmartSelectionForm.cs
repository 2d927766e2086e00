/*
 * Builds a dialog for selecting PowerPoint shapes in three ways: shapes that match reference
 * shapes on checked attributes, a random pick on the current slide, and quick Origin filters. The
 * constructor builds the whole control tree once and keeps the fourteen criterion check boxes and
 * the count box as fields, because the click handlers read them later. Each handler hides the
 * form, calls a service with the shared Application, and then reports the outcome in a message box
 * or the window title. A finally block shows the form again on every exit path.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
 using EVNERIA.Services;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    internal sealed class SmartSelectionForm : Form
    {
        /// <summary>
        /// The PowerPoint Application passed to every service call; the constructor rejects null,
        /// so handlers never need to check it.
        /// </summary>
        private readonly Application _app;
        private readonly CheckBox _chkShapeType;
        private readonly CheckBox _chkSize;
        private readonly CheckBox _chkWidth;
        private readonly CheckBox _chkHeight;
        private readonly CheckBox _chkSolidFill;
        private readonly CheckBox _chkFillType;
        private readonly CheckBox _chkFillTransparency;
        private readonly CheckBox _chkGradient;
        private readonly CheckBox _chkLineColor;
        private readonly CheckBox _chkLineWeight;
        private readonly CheckBox _chkLineTransparency;
        private readonly CheckBox _chkTextColor;
        private readonly CheckBox _chkBottomHeight;
        private readonly CheckBox _chkThreeDDepth;
        /// <summary>
        /// Sets how many shapes a random pick asks for; the constructor limits it to 1–500 with a
        /// default of 5.
        /// </summary>
        private readonly NumericUpDown _randomCount;

        public SmartSelectionForm(Application app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            Text = UiLanguageStore.UiText("FireLorvara — 智能选择", "FireLorvara — Smart selection");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            // GrowAndShrink autosizing lets the content decide the dialog size, while MinimumSize
            // keeps the width at 520 or more and leaves the height free.
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16, 14, 16, 12);
            MinimumSize = new Size(520, 0);

            // A fixed 480-pixel width with MaximumSize height 0 makes the hint wrap inside that
            // width rather than widen the dialog.
            var hint = new Label
            {
                Text = UiLanguageStore.UiText("先选中参考形状，再勾选下方属性（可多选，需全部匹配）。", "Select reference shape(s), then check attributes (AND match)."),
                AutoSize = false,
                MaximumSize = new Size(480, 0),
                Width = 480,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 10)
            };

            // Only "Same type" and "Same fill" start checked, so a click without changes matches
            // on shape type and solid fill together.
            _chkShapeType = CreateCriterionCheck(UiLanguageStore.UiText("同类形状", "Same type"), true);
            _chkSize = CreateCriterionCheck(UiLanguageStore.UiText("相同大小", "Same size"), false);
            _chkWidth = CreateCriterionCheck(UiLanguageStore.UiText("相同宽度", "Same width"), false);
            _chkHeight = CreateCriterionCheck(UiLanguageStore.UiText("相同高度", "Same height"), false);
            _chkSolidFill = CreateCriterionCheck(UiLanguageStore.UiText("同填充色", "Same fill"), true);
            _chkFillType = CreateCriterionCheck(UiLanguageStore.UiText("同填充类型", "Same fill type"), false);
            _chkFillTransparency = CreateCriterionCheck(UiLanguageStore.UiText("同填充透明", "Same fill opacity"), false);
            _chkGradient = CreateCriterionCheck(UiLanguageStore.UiText("同渐变", "Same gradient"), false);
            _chkLineColor = CreateCriterionCheck(UiLanguageStore.UiText("同轮廓色", "Same outline"), false);
            _chkLineWeight = CreateCriterionCheck(UiLanguageStore.UiText("同线宽", "Same line weight"), false);
            _chkLineTransparency = CreateCriterionCheck(UiLanguageStore.UiText("同线透明", "Same line opacity"), false);
            _chkTextColor = CreateCriterionCheck(UiLanguageStore.UiText("同文字色", "Same text color"), false);
            _chkBottomHeight = CreateCriterionCheck(UiLanguageStore.UiText("同底边高度", "Same bottom Z"), false);
            _chkThreeDDepth = CreateCriterionCheck(UiLanguageStore.UiText("同三维深度", "Same 3D depth"), false);

            var criteriaGrid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 3,
                Margin = new Padding(0, 0, 0, 12)
            };
            // The three percentages add up to exactly 100 (33.33 + 33.33 + 33.34), so the columns
            // share the grid width with no remainder.
            criteriaGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            criteriaGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
            criteriaGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));

            // Row 0 holds the three column headers, and row 1 holds the matching columns of check
            // boxes added below.
            criteriaGrid.Controls.Add(CreateSectionHeader(UiLanguageStore.UiText("形状", "Shape")), 0, 0);
            criteriaGrid.Controls.Add(CreateSectionHeader(UiLanguageStore.UiText("填充 / 轮廓", "Fill / line")), 1, 0);
            criteriaGrid.Controls.Add(CreateSectionHeader(UiLanguageStore.UiText("三维 / 其他", "3D / other")), 2, 0);

            criteriaGrid.Controls.Add(CreateCriterionColumn(_chkShapeType, _chkSize, _chkWidth, _chkHeight), 0, 1);
            criteriaGrid.Controls.Add(
                CreateCriterionColumn(
                    _chkSolidFill, _chkFillType, _chkFillTransparency, _chkGradient, _chkLineColor, _chkLineWeight, _chkLineTransparency),
                1, 1);
            // The third column lists text color after the two 3D criteria, so the on-screen order
            // differs from the styling list and from BuildCriteria.
            criteriaGrid.Controls.Add(
                CreateCriterionColumn(_chkBottomHeight, _chkThreeDDepth, _chkTextColor),
                2, 1);

            var randomCard = UiTheme.CreateModernCard(true);
            var randomRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                Dock = DockStyle.Top,
                Padding = new Padding(4)
            };
            randomRow.Controls.Add(new Label
            {
                Text = UiLanguageStore.UiText("随机选择个数", "Random count"),
                AutoSize = true,
                Margin = new Padding(0, 8, 8, 0),
                ForeColor = UiTheme.TextPrimary
            });
            // Minimum 1 keeps a zero or negative count from reaching the random-select service,
            // and the maximum of 500 means the later cast to int always fits.
            _randomCount = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 500,
                Value = 5,
                Width = 64,
                Margin = new Padding(0, 4, 8, 0)
            };
            var btnRandom = new Button
            {
                Text = UiLanguageStore.UiText("随机选择", "Random select"),
                AutoSize = true,
                MinimumSize = new Size(100, 32),
                Margin = new Padding(0, 2, 0, 0)
            };
            btnRandom.Click += OnRandomClick;
            randomRow.Controls.Add(_randomCount);
            randomRow.Controls.Add(btnRandom);
            randomCard.Controls.Add(randomRow);

            var originHeader = CreateSectionHeader(UiLanguageStore.UiText("Origin 快捷", "Origin quick"));
            originHeader.Margin = new Padding(0, 10, 0, 6);

            var originRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 12)
            };
            originRow.Controls.Add(CreateOriginQuickButton(UiLanguageStore.UiText("仅文字", "Text only"), OriginVectorToolsService.OriginSelectKind.TextOnly));
            originRow.Controls.Add(CreateOriginQuickButton(UiLanguageStore.UiText("仅线条", "Lines only"), OriginVectorToolsService.OriginSelectKind.LinesOnly));
            originRow.Controls.Add(CreateOriginQuickButton(UiLanguageStore.UiText("同填充色", "Same fill"), OriginVectorToolsService.OriginSelectKind.SameFillColor));
            originRow.Controls.Add(CreateOriginQuickButton(UiLanguageStore.UiText("同线条色", "Same line"), OriginVectorToolsService.OriginSelectKind.SameLineColor));

            var btnOk = new Button
            {
                Text = UiLanguageStore.UiText("选中具有同样属性的形状", "Select matching shapes"),
                AutoSize = false,
                Width = 280,
                Height = 40,
                Margin = new Padding(0, 4, 0, 0)
            };
            btnOk.Click += OnApplyClick;

            // This single-column table gets no cell positions, so each control goes into the next
            // row in the order added: hint, criteria, random card, Origin header, Origin buttons,
            // then the apply button.
            var content = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            content.Controls.Add(hint);
            content.Controls.Add(criteriaGrid);
            content.Controls.Add(randomCard);
            content.Controls.Add(originHeader);
            content.Controls.Add(originRow);
            content.Controls.Add(btnOk);
            Controls.Add(content);

            // Theme helpers run after the whole control tree exists, so they act on controls that
            // are already in place.
            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.StyleSecondaryButton(btnRandom);
            UiTheme.FormatDialogButton(btnRandom);
            UiTheme.StyleNumericUpDown(_randomCount);
            // This array has to list every criterion check box, or that box keeps the plain
            // CheckBox look.
            foreach (var cb in new[]
            {
                _chkShapeType, _chkSize, _chkWidth, _chkHeight,
                _chkSolidFill, _chkFillType, _chkFillTransparency, _chkGradient, _chkLineColor, _chkLineWeight, _chkLineTransparency,
                _chkTextColor, _chkBottomHeight, _chkThreeDDepth
            })
            {
                UiTheme.StyleCheckBox(cb);
            }
        }

        /// <summary>
        /// The @ prefix allows the C# keyword checked as a parameter name; it only sets the box's
        /// starting state.
        /// </summary>
        private static CheckBox CreateCriterionCheck(string text, bool @checked)
        {
            return new CheckBox
            {
                Text = text,
                AutoSize = true,
                Checked = @checked,
                Margin = new Padding(0, 2, 0, 6),
                ForeColor = UiTheme.TextPrimary
            };
        }

        private static Label CreateSectionHeader(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 6)
            };
        }

        /// <summary>
        /// The boxes stack top to bottom without wrapping, so a column grows taller with each added
        /// criterion and is never split.
        /// </summary>
        private static FlowLayoutPanel CreateCriterionColumn(params CheckBox[] boxes)
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 10, 0)
            };
            foreach (var box in boxes)
                panel.Controls.Add(box);
            return panel;
        }

        private Button CreateOriginQuickButton(string text, OriginVectorToolsService.OriginSelectKind kind)
        {
            var btn = new Button
            {
                Text = text,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0, 0, 8, 6),
                MinimumSize = new Size(88, 28)
            };
            // The lambda captures the kind passed to this call, so each quick button runs its own
            // filter even though all of them share this one factory.
            btn.Click += (_, __) => RunOriginSelectByKind(kind);
            UiTheme.StyleSecondaryButton(btn);
            UiTheme.FormatDialogButton(btn);
            return btn;
        }

        /// <summary>
        /// Runs a quick Origin filter through OriginVectorToolsService and reports the result; the
        /// dialog stays hidden while the service works.
        /// </summary>
        private void RunOriginSelectByKind(OriginVectorToolsService.OriginSelectKind kind)
        {
            Hide();
            try
            {
                // The return value is the number of shapes selected, and matchedCount reports how
                // many matched in the scope the service searched; the two can differ.
                int selected = OriginVectorToolsService.SelectByKind(_app, kind, out int matchedCount);
                // A result of zero or less counts as "nothing found", so a negative return gets
                // the same message as an empty match.
                if (selected <= 0)
                {
                    MessageBox.Show(this, UiLanguageStore.UiText("当前范围内没有符合条件的形状。", "No matching shapes in the current scope."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The longer message appears only when both counts are known and differ: selected
                // 3 with matchedCount 5 gives "Selected 3 shape(s) (5 matched in scope)." If
                // matchedCount is 0 or equals selected, only the selected count is shown.
                string msg = matchedCount > 0 && matchedCount != selected
                    ? UiLanguageStore.UiText($"已选中 {selected} 个形状（范围内匹配 {matchedCount} 个）。", FormattableString.Invariant($"Selected {selected} shape(s) ({matchedCount} matched in scope)."))
                    : UiLanguageStore.UiText($"已选中 {selected} 个形状。", FormattableString.Invariant($"Selected {selected} shape(s)."));
                MessageBox.Show(this, msg, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any exception from the service appears as a warning with its message, so a
                // failure leaves the dialog open rather than ending it.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Runs after the early return and after exceptions too, so the hidden dialog
                // always comes back.
                Show();
            }
        }

        /// <summary>
        /// Combines one flag for each checked box into a single SmartSelectionCriterion value. With
        /// nothing checked it returns None, and that value still goes to the service.
        /// </summary>
        private SmartSelectionCriterion BuildCriteria()
        {
            var c = SmartSelectionCriterion.None;
            if (_chkShapeType.Checked) c |= SmartSelectionCriterion.ShapeType;
            if (_chkSize.Checked) c |= SmartSelectionCriterion.Size;
            if (_chkWidth.Checked) c |= SmartSelectionCriterion.Width;
            if (_chkHeight.Checked) c |= SmartSelectionCriterion.Height;
            if (_chkSolidFill.Checked) c |= SmartSelectionCriterion.SolidFill;
            if (_chkFillType.Checked) c |= SmartSelectionCriterion.FillType;
            // The "Same fill opacity" box sets the Transparency flag, while the line box sets
            // LineTransparency.
            if (_chkFillTransparency.Checked) c |= SmartSelectionCriterion.Transparency;
            if (_chkGradient.Checked) c |= SmartSelectionCriterion.Gradient;
            if (_chkLineColor.Checked) c |= SmartSelectionCriterion.LineColor;
            if (_chkLineWeight.Checked) c |= SmartSelectionCriterion.LineWeight;
            if (_chkLineTransparency.Checked) c |= SmartSelectionCriterion.LineTransparency;
            if (_chkTextColor.Checked) c |= SmartSelectionCriterion.TextColor;
            if (_chkBottomHeight.Checked) c |= SmartSelectionCriterion.BottomHeight;
            if (_chkThreeDDepth.Checked) c |= SmartSelectionCriterion.ThreeDDepth;
            return c;
        }

        /// <summary>
        /// Asks the service to randomly select up to the chosen count on the current slide. A
        /// success updates the title, not a message box.
        /// </summary>
        private void OnRandomClick(object sender, EventArgs e)
        {
            Hide();
            try
            {
                // DecimalPlaces is left at its default of 0 and the range is 1–500, so this cast
                // gives a whole count in that range.
                int count = (int)_randomCount.Value;
                int selected = SmartSelectionService.SelectRandomOnCurrentSlide(_app, count);
                // A result of zero means the slide had nothing to pick from; the message box
                // reports it, and the finally block still shows the form again.
                if (selected == 0)
                {
                    MessageBox.Show(this, UiLanguageStore.UiText("没有可供随机选择的形状。", "No shapes available for random select."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The title keeps this count until the next update, and later message boxes use
                // Text as their caption, so their caption carries the count too.
                Text = UiLanguageStore.UiText($"FireLorvara — 智能选择（随机 {selected} 个）", FormattableString.Invariant($"FireLorvara — Smart selection (random {selected})"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                Show();
            }
        }

        /// <summary>
        /// Uses the shapes selected now as references and selects the shapes on the current slide
        /// that match them on every checked attribute.
        /// </summary>
        private void OnApplyClick(object sender, EventArgs e)
        {
            // References are gathered before Hide, while PowerPoint's selection is still the
            // user's. Distinct removes repeated Ids, so each reference shape is passed once.
            var referenceIds = ShapePictureHelper.CollectSelectedShapes(_app)
                .Select(s => s.Id)
                .Distinct()
                .ToList();
            // With no reference this returns before Hide, so the dialog stays visible and the user
            // can select shapes and click again.
            if (referenceIds.Count == 0)
            {
                MessageBox.Show(this, UiLanguageStore.UiText("请先在幻灯片上选中一个或多个形状作为参考。", "Select one or more shapes on the slide as reference first."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Hide();
            try
            {
                // The criteria are read at click time, so boxes changed since the last run take
                // effect at once; the return value is the number of shapes now selected.
                int selected = SmartSelectionService.SelectMatchingOnCurrentSlide(_app, BuildCriteria(), referenceIds);
                if (selected == 0)
                {
                    MessageBox.Show(this, UiLanguageStore.UiText("当前页未找到与参考形状在已勾选属性上全部一致的形状。", "No shapes on this slide match all checked attributes."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // A success, as with the random pick, shows the count in the title rather than in
                // a message box.
                Text = UiLanguageStore.UiText($"FireLorvara — 智能选择（已选中 {selected} 个）", FormattableString.Invariant($"FireLorvara — Smart selection ({selected} selected)"));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally
            {
                // Shows the dialog again after a success, a zero-match return or an exception.
                Show();
            }
        }
    }
}
