/*
 * Edits a journal figure template as a modal dialog with two tabs, one of common form fields and
 * one of the whole template as raw JSON. The constructor loads the given template, or a new one
 * with defaults, into _base and serializes it into _initialJson, which seeds the JSON tab and is
 * the baseline for _jsonDirty. On OK, changed JSON text is parsed and the form fields are ignored;
 * otherwise the fields are copied onto _base.DeepClone(). Both paths then require a non-empty name
 * and store the outcome in ResultEntry. Any failed check sets DialogResult to None, so the dialog
 * stays open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// 可编辑期刊作图规范（内置模板从此打开时“另存”为用户自定义条目）。
    /// </summary>
    internal sealed class JournalTemplateEditorForm : Form
    {
        /// <summary>
        /// Starting template that the dialog reads and never assigns; OK clones it and Preview
        /// shows it when the JSON is unchanged.
        /// </summary>
        private readonly JournalTemplate _base;
        /// <summary>
        /// Indented JSON of _base with nulls omitted; it is both the JSON tab's initial text and
        /// the reference that decides _jsonDirty.
        /// </summary>
        private readonly string _initialJson;
        private readonly TabControl _tabs;
        private readonly TextBox _json;
        /// <summary>
        /// True only while the JSON text differs from _initialJson; typing the text back to its
        /// original clears it again.
        /// </summary>
        private bool _jsonDirty;
        private readonly TextBox _name;
        private readonly TextBox _publisher;
        private readonly NumericUpDown _singleCm;
        private readonly NumericUpDown _doubleCm;
        private readonly NumericUpDown _columnGapMm;
        private readonly NumericUpDown _rowGapMm;
        private readonly NumericUpDown _lineDpi;
        private readonly NumericUpDown _colorDpi;
        private readonly ComboBox _labelCase;
        private readonly TextBox _labelPrefix;
        private readonly TextBox _labelSuffix;
        private readonly TextBox _figurePrefix;
        private readonly TextBox _guideUrl;
        private readonly Label _builtinHint;
        private readonly Button _ok;
        private readonly Button _btnPreview;
        private readonly Button _cancel;

        /// <summary>
        /// Set only by a successful OK; it stays null after Cancel or any rejected input.
        /// </summary>
        public JournalTemplate ResultEntry { get; private set; }
        public bool SourceWasBuiltIn { get; }

        public JournalTemplateEditorForm(JournalTemplate existing, bool sourceWasBuiltIn = false)
        {
            SourceWasBuiltIn = sourceWasBuiltIn;
            // A null template means "create new", so _base is never null and every field below can
            // read it without null checks.
            _base = existing != null ? existing.DeepClone() : CreateNewTemplate();
            _initialJson = JsonConvert.SerializeObject(_base, JsonWrite);

            Text = existing == null
                ? "新建期刊模板"
                : (sourceWasBuiltIn ? "期刊作图规范（来自内置/合并）" : "编辑期刊模板");
            FormBorderStyle = FormBorderStyle.Sizable;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            ShowInTaskbar = false;
            Size = new Size(720, 560);
            MinimumSize = new Size(500, 400);

            // —— 常用项 ——
            _name = NewText(420, _base.TemplateName ?? "我的期刊");
            _publisher = NewText(420, _base.Publisher ?? string.Empty);
            // A stored width of zero or less falls back to the defaults 8.3 and 17.1 cm, the same
            // values CreateNewTemplate uses.
            _singleCm = NewCm(_base.SingleColumnCm > 0 ? _base.SingleColumnCm : 8.3);
            _doubleCm = NewCm(_base.DoubleColumnCm > 0 ? _base.DoubleColumnCm : 17.1);
            // Each gap is resolved from its own per-direction field, then the single mm field,
            // then the cm field, so older templates still show a value.
            _columnGapMm = NewSubfigureGapMm(ResolveSubfigureGapMmForField(_base, columnField: true));
            _rowGapMm = NewSubfigureGapMm(ResolveSubfigureGapMmForField(_base, columnField: false));
            _lineDpi = NewDpi(_base.LineArtDpi > 0 ? _base.LineArtDpi : 1200);
            _colorDpi = NewDpi(_base.ColorImageDpi > 0 ? _base.ColorImageDpi : 300);
            _labelCase = NewLabelCaseCombo(_base.LabelCase ?? "Lower");
            _labelPrefix = NewText(80, _base.LabelPrefix ?? string.Empty);
            _labelSuffix = NewText(80, _base.LabelSuffix ?? string.Empty);
            _figurePrefix = NewText(120, _base.CaptionPrefix ?? "Figure");
            _guideUrl = NewText(420, _base.OfficialGuideUrl ?? string.Empty);
            _builtinHint = new Label
            {
                AutoSize = true, ForeColor = Color.DarkSlateGray,
                Text = sourceWasBuiltIn
                    ? "此模板来自内置资源，保存时将以新条目写入用户库（可改名）。"
                    : string.Empty
            };
            // The hint is also placed in the layout only for built-in sources; hiding it keeps the
            // empty label out of view otherwise.
            if (!sourceWasBuiltIn) { _builtinHint.Visible = false; }

            var tCommon = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(0, 0, 0, 4) };
            tCommon.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            tCommon.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            if (sourceWasBuiltIn)
            {
                // RowCount++ returns the old count, which is the zero-based index of the row just
                // appended; AddRow uses the same idiom.
                int rowH = tCommon.RowCount++;
                tCommon.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                tCommon.Controls.Add(_builtinHint, 0, rowH);
                tCommon.SetColumnSpan(_builtinHint, 2);
            }
            AddRow(tCommon, "期刊名称 *", _name);
            AddRow(tCommon, "出版社", _publisher);
            AddRow(tCommon, "单栏宽 cm", _singleCm);
            AddRow(tCommon, "双栏宽 cm", _doubleCm);
            AddRow(tCommon, "列间距 mm", _columnGapMm);
            AddRow(tCommon, "行间距 mm", _rowGapMm);
            AddRow(tCommon, "线稿 DPI", _lineDpi);
            AddRow(tCommon, "彩图 DPI", _colorDpi);
            AddRow(tCommon, "角标大小写", _labelCase);
            AddRow(tCommon, "角标前缀", _labelPrefix);
            AddRow(tCommon, "角标后缀", _labelSuffix);
            AddRow(tCommon, "图题前缀", _figurePrefix);
            AddRow(tCommon, "规范链接", _guideUrl);
            var commonPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(4) };
            commonPanel.Controls.Add(tCommon);

            // —— JSON ——
            _tabs = new TabControl { Dock = DockStyle.Fill };
            _tabs.TabPages.Add("常用");
            _tabs.TabPages[0].Controls.Add(commonPanel);
            _tabs.TabPages.Add("全部 (JSON)");
            _json = new TextBox
            {
                Multiline = true, ReadOnly = false, WordWrap = false, ScrollBars = ScrollBars.Both,
                Dock = DockStyle.Fill,
                // 使用英文 Consolas; UI 窗体上中文为默认字体+字号(见 UiTheme)
                Font = new Font("Consolas", 9.25f),
                Text = _initialJson
            };
            // The comparison is against the exact serialized text, so even whitespace-only edits
            // count as dirty and switch OK to the JSON path.
            _json.TextChanged += (_, __) => { _jsonDirty = (_json.Text != _initialJson); };
            _tabs.TabPages[1].Controls.Add(_json);

            // The button's DialogResult closes the dialog on click unless OnOkClick resets the
            // form's DialogResult to None.
            _ok = new Button { Text = "确定", AutoSize = true, DialogResult = DialogResult.OK };
            _btnPreview = new Button { Text = "预览只读", AutoSize = true };
            _btnPreview.Click += OnPreview;
            _cancel = new Button { Text = "取消", AutoSize = true, DialogResult = DialogResult.Cancel };

            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, AutoSize = true, Dock = DockStyle.Bottom, Padding = new Padding(0, 6, 0, 0) };
            buttons.Controls.Add(_ok);
            buttons.Controls.Add(_btnPreview);
            buttons.Controls.Add(_cancel);

            var root = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(_tabs, 0, 0);
            root.Controls.Add(buttons, 0, 1);
            Controls.Add(root);

            _tabs.Dock = DockStyle.Fill;
            AcceptButton = _ok;
            CancelButton = _cancel;

            _ok.Click += OnOkClick;
            ApplyJournalEditorChrome();
        }

        /// <summary>与主界面/预览一致：使用 <see cref="UiTheme"/> 的配色、正文与按钮样式。</summary>
        private void ApplyJournalEditorChrome()
        {
            // Theme styling runs after all controls exist, so it must stay at the end of the
            // constructor.
            UiTheme.ApplyFormChrome(this);
            UiTheme.StyleTabControl(_tabs);
            UiTheme.StylePrimaryButton(_ok);
            UiTheme.StyleSecondaryButton(_btnPreview);
            UiTheme.StyleSecondaryButton(_cancel);
            UiTheme.FormatDialogButton(_ok);
            UiTheme.FormatDialogButton(_btnPreview);
            UiTheme.FormatDialogButton(_cancel);
            UiTheme.StyleTextBox(_name);
            UiTheme.StyleTextBox(_publisher);
            UiTheme.StyleNumericUpDown(_singleCm);
            UiTheme.StyleNumericUpDown(_doubleCm);
            UiTheme.StyleNumericUpDown(_columnGapMm);
            UiTheme.StyleNumericUpDown(_rowGapMm);
            UiTheme.StyleNumericUpDown(_lineDpi);
            UiTheme.StyleNumericUpDown(_colorDpi);
            UiTheme.StyleComboBox(_labelCase);
            UiTheme.StyleTextBox(_labelPrefix);
            UiTheme.StyleTextBox(_labelSuffix);
            UiTheme.StyleTextBox(_figurePrefix);
            UiTheme.StyleTextBox(_guideUrl);
            UiTheme.StyleTextBox(_json);
            // JSON 区用英文 Consolas 等宽
            _json.Font = new Font("Consolas", 9.25f, FontStyle.Regular, GraphicsUnit.Point);
            _json.BackColor = UiTheme.Surface;
            _builtinHint.ForeColor = UiTheme.TextSecondary;
            Padding = new Padding(12);
        }

        private void OnPreview(object sender, EventArgs e)
        {
            // When the JSON is unchanged, the preview shows _base as loaded, not any unsaved edits
            // in the common tab.
            var temp = _base;
            if (_jsonDirty)
            {
                try
                {
                    // The null-conditional on the next line covers text such as "null" that
                    // deserializes to no object; that null is passed on to BuildDetailText.
                    temp = JsonConvert.DeserializeObject<JournalTemplate>(_json.Text, JsonRead);
                    temp?.ApplyDefaultsAfterLoad();
                }
                catch (Exception ex)
                {
                    // A parse failure only shows a message and returns, leaving the editor and its
                    // text untouched.
                    MessageBox.Show("JSON 无法解析，无法预览：\n" + ex.Message, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }
            using (var f = new Form())
            {
                f.Text = "只读预览";
                f.Size = new Size(560, 500);
                f.StartPosition = FormStartPosition.CenterParent;
                f.Font = UiTheme.DefaultUiFont;
                var t = new TextBox
                {
                    ReadOnly = true, Multiline = true, WordWrap = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
                    Text = JournalTemplateDisplayText.BuildDetailText(temp)
                };
                f.Controls.Add(t);
                f.ShowDialog();
            }
        }

        /// <summary>
        /// Changed JSON wins over the form: edits made in the common tab are dropped whenever
        /// _jsonDirty is true.
        /// </summary>
        private void OnOkClick(object sender, EventArgs e)
        {
            JournalTemplate r;
            if (_jsonDirty)
            {
                try
                {
                    // JsonRead sets MetadataPropertyHandling.Ignore, so properties such as $type
                    // or $ref are treated as ordinary properties and not read as serializer
                    // metadata.
                    r = JsonConvert.DeserializeObject<JournalTemplate>(_json.Text, JsonRead);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("JSON 格式无效：\n" + ex.Message, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // Setting None cancels the close that the OK button's DialogResult would
                    // otherwise cause.
                    DialogResult = DialogResult.None; return;
                }
                if (r == null)
                {
                    MessageBox.Show("JSON 反序列化结果为空。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None; return;
                }
            }
            else
            {
                // The name is checked here only for the form path; the JSON path relies on the
                // shared check after ApplyDefaultsAfterLoad.
                var n = (_name.Text ?? string.Empty).Trim();
                if (n.Length == 0)
                {
                    MessageBox.Show("请填写期刊名称（或在 JSON 中填写 JournalName）。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    DialogResult = DialogResult.None; return;
                }
                r = _base.DeepClone();
                r.TemplateName = n;
                // Blank optional text becomes null, which JsonWrite omits on later serialization;
                // the label prefix and suffix are kept exactly as typed, spaces included.
                r.Publisher = string.IsNullOrWhiteSpace(_publisher.Text) ? null : _publisher.Text.Trim();
                r.SingleColumnCm = (double)_singleCm.Value;
                r.DoubleColumnCm = (double)_doubleCm.Value;
                r.SubFigureColumnGapMm = (double)_columnGapMm.Value;
                r.SubFigureRowGapMm = (double)_rowGapMm.Value;
                // 统一旧字段：清零旧的 cm 间距，并折算回 SubFigureGapMm。
                r.SubFigureGapCm = 0;
                SyncLegacySubFigureGapMm(r);
                r.LineArtDpi = (int)_lineDpi.Value;
                r.ColorImageDpi = (int)_colorDpi.Value;
                r.LabelCase = GetSelectedLabelCase(_labelCase);
                r.LabelPrefix = _labelPrefix.Text;
                r.LabelSuffix = _labelSuffix.Text;
                r.CaptionPrefix = string.IsNullOrWhiteSpace(_figurePrefix.Text) ? null : _figurePrefix.Text.Trim();
                r.OfficialGuideUrl = string.IsNullOrWhiteSpace(_guideUrl.Text) ? null : _guideUrl.Text.Trim();
            }
            // Both paths pass through the defaults before validation, so the name check sees the
            // template as it will be stored.
            r.ApplyDefaultsAfterLoad();
            var name = (r.TemplateName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                MessageBox.Show("模板名称（JournalName）不能为空。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                DialogResult = DialogResult.None; return;
            }
            r.TemplateName = name;
            // A template opened from a built-in source leaves with no Id and is no longer flagged
            // built-in, matching the hint that it is saved as a new entry.
            if (SourceWasBuiltIn)
            {
                r.Id = null;
                r.IsFromBuiltIn = false;
            }
            // Every accepted result is flagged custom, whichever path produced it.
            r.IsCustomTemplate = true;
            ResultEntry = r;
        }

        /// <summary>
        /// ApplyDefaultsAfterLoad runs first, so the explicit assignments that follow override
        /// whatever it set for these fields.
        /// </summary>
        private static JournalTemplate CreateNewTemplate()
        {
            var s = new JournalTemplate();
            s.ApplyDefaultsAfterLoad();
            s.TemplateName = "我的期刊";
            s.LineArtDpi = 1200;
            s.ColorImageDpi = 300;
            s.LabelCase = "Lower";
            s.CaptionPrefix = "Figure";
            s.SingleColumnCm = 8.3;
            s.DoubleColumnCm = 17.1;
            s.SubFigureGapMm = 2;
            s.SubFigureColumnGapMm = 2;
            s.SubFigureRowGapMm = 2;
            s.SubFigureGapCm = 0;
            s.IsCustomTemplate = true;
            return s;
        }

        /// <summary>
        /// Zero or less counts as unset, with 1e-9 as the threshold. Example: column gap 0,
        /// SubFigureGapMm 0 and SubFigureGapCm 0.25 give 2.5 mm; if all three are unset the result
        /// is 0.
        /// </summary>
        private static double ResolveSubfigureGapMmForField(JournalTemplate t, bool columnField)
        {
            if (t == null) { return 0; }
            double d = columnField ? t.SubFigureColumnGapMm : t.SubFigureRowGapMm;
            if (d > 1e-9) { return d; }
            if (t.SubFigureGapMm > 1e-9) { return t.SubFigureGapMm; }
            if (t.SubFigureGapCm > 1e-9) { return t.SubFigureGapCm * 10.0; }
            return 0;
        }

        /// <summary>把列/行字段折算回旧 SubFigureGapMm，保证读旧字段的代码读到的仍是单一间距。</summary>
        private static void SyncLegacySubFigureGapMm(JournalTemplate r)
        {
            if (r == null) { return; }
            double c = r.SubFigureColumnGapMm;
            double row = r.SubFigureRowGapMm;
            // If both gaps are zero or less, the single field becomes 0.
            if (c <= 1e-9 && row <= 1e-9) { r.SubFigureGapMm = 0; return; }
            // Equal gaps are copied through. Example: column 2 and row 2 give 2.
            if (Math.Abs(c - row) < 1e-6) { r.SubFigureGapMm = c > 1e-9 ? c : row; return; }
            // Unequal gaps are averaged with negatives treated as 0. Example: column 2 and row 3
            // give 2.5; column 0 and row 4 give 2.
            r.SubFigureGapMm = (Math.Max(c, 0.0) + Math.Max(row, 0.0)) / 2.0;
        }

        /// <summary>
        /// The value is rounded to the nearest half millimetre to match Increment, then clamped to
        /// 0–100, because assigning a Value outside Minimum–Maximum throws
        /// ArgumentOutOfRangeException. Example: 2.3 becomes 4.6, rounds to 5 and yields 2.5; 2.25
        /// becomes 4.5, rounds away from zero to 5 and also yields 2.5.
        /// </summary>
        private static NumericUpDown NewSubfigureGapMm(double valueMm)
        {
            return new NumericUpDown
            {
                DecimalPlaces = 1, Minimum = 0, Maximum = 100, Increment = 0.5m, Width = 100,
                Value = (decimal)Math.Max(0, Math.Min(100, Math.Round(valueMm * 2, MidpointRounding.AwayFromZero) / 2.0))
            };
        }

        private static TextBox NewText(int width, string text)
        {
            return new TextBox { Width = width, Text = text ?? string.Empty };
        }

        /// <summary>
        /// DropDownList keeps the value limited to the two options, so GetSelectedLabelCase only
        /// ever returns "Upper" or "Lower".
        /// </summary>
        private static ComboBox NewLabelCaseCombo(string labelCase)
        {
            var combo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 120,
                Items =
                {
                    new LabelCaseOption("Upper", "大写 (Upper)"),
                    new LabelCaseOption("Lower", "小写 (Lower)")
                }
            };
            SetLabelCaseSelection(combo, labelCase);
            return combo;
        }

        private static void SetLabelCaseSelection(ComboBox combo, string labelCase)
        {
            // Only "lower", trimmed and in any letter case, maps to Lower; anything else,
            // including null or empty text, maps to Upper.
            string normalized = string.Equals((labelCase ?? string.Empty).Trim(), "lower", StringComparison.OrdinalIgnoreCase) ? "Lower" : "Upper";
            foreach (var item in combo.Items)
            {
                if (item is LabelCaseOption option && string.Equals(option.Value, normalized, StringComparison.Ordinal))
                {
                    combo.SelectedItem = option;
                    return;
                }
            }
            // If no item matches, the first item, Upper, is selected so the combo never stays
            // empty.
            combo.SelectedIndex = 0;
        }

        private static string GetSelectedLabelCase(ComboBox combo)
        {
            // With no selection the result is "Lower", the same default the constructor and
            // CreateNewTemplate use.
            return combo.SelectedItem is LabelCaseOption option ? option.Value : "Lower";
        }

        /// <summary>
        /// The value is clamped to 0.1–50 before it is assigned, for the same reason as the gap
        /// spinner. Example: 0.05 cm shows as 0.10.
        /// </summary>
        private static NumericUpDown NewCm(double value)
        {
            return new NumericUpDown { DecimalPlaces = 2, Minimum = 0.1m, Maximum = 50, Increment = 0.1m, Width = 100, Value = (decimal)Math.Max(0.1, Math.Min(50, value)) };
        }

        /// <summary>
        /// The DPI is clamped to 48–12000, so an out-of-range stored DPI is changed when OK saves
        /// the form.
        /// </summary>
        private static NumericUpDown NewDpi(int value)
        {
            return new NumericUpDown { Minimum = 48, Maximum = 12000, Increment = 1, Width = 100, Value = Math.Max(48, Math.Min(12000, value)) };
        }

        private static void AddRow(TableLayoutPanel t, string labelText, Control field)
        {
            int r = t.RowCount++;
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            t.Controls.Add(new Label { Text = labelText, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 4, 8, 4), ForeColor = UiTheme.TextPrimary }, 0, r);
            t.Controls.Add(field, 1, r);
            // The field margin is set after the control is added, which overrides the default
            // margin for this cell.
            field.Margin = new Padding(0, 2, 0, 2);
        }

        private static readonly JsonSerializerSettings JsonRead = new JsonSerializerSettings
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore
        };
        /// <summary>
        /// Ignoring nulls keeps unset optional properties out of the JSON tab; deserializing then
        /// leaves them at their property defaults.
        /// </summary>
        private static readonly JsonSerializerSettings JsonWrite = new JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore
        };
        /// <summary>
        /// Pairs the stored label-case value with the text shown in the combo; ToString supplies
        /// that text because the combo has no DisplayMember.
        /// </summary>
        private sealed class LabelCaseOption
        {
            internal LabelCaseOption(string value, string display)
            {
                Value = value;
                Display = display;
            }

            internal string Value { get; }

            internal string Display { get; }

            public override string ToString()
            {
                return Display;
            }
        }
    }
}
