/*
 * Lets the user edit a SchematicSmartArrowOptions set in a dialog. The left column holds controls
 * for path, head, tail, width, ring and colour settings, and the right side holds a preview panel
 * whose handles can also be dragged to change values. The constructor clones and normalizes the
 * incoming options, loads every control from them, wires change events, and then lays out the
 * window. Most edits go through OnParamChanged, which switches the preset combo to custom,
 * re-enables controls for the chosen path and pushes a fresh ReadOptions result into the preview;
 * preview drags flow the other way through ApplyOptionsToUi. The _suppressPreset and
 * _suppressPreview flags keep these two directions from feeding back into each other, and the
 * Generate button stores ReadOptions in ConfirmedOptions.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>智能箭头：环形弧段 / 环形循环（等分 + 中心空洞）+ 常规路径组合。</summary>
    internal sealed class SchematicSmartArrowForm : Form
    {
        /// <summary>
        /// Stays null unless the Generate button is clicked, when it receives the normalized object
        /// built by ReadOptions; a cancelled dialog leaves it null.
        /// </summary>
        public SchematicSmartArrowOptions ConfirmedOptions { get; private set; }

        /// <summary>
        /// Null when the one-argument constructor is used; RefreshSelectionSpine then leaves
        /// _selectionSpine null.
        /// </summary>
        private readonly global::Microsoft.Office.Interop.PowerPoint.Application _app;

        // —— 常规 ——
        private readonly ComboBox _cboPreset;
        private readonly ComboBox _cboPath;
        private readonly ComboBox _cboHead;
        private readonly ComboBox _cboTail;
        /// <summary>
        /// The constructor gives each numeric box its range and step through Nud; values loaded
        /// from options are clamped to those ranges, not rejected.
        /// </summary>
        private readonly NumericUpDown _numLen;
        private readonly NumericUpDown _numBend;
        private readonly NumericUpDown _numSweep;
        private readonly NumericUpDown _numThick;
        private readonly NumericUpDown _numHeadScale;
        private readonly NumericUpDown _numTailScale;
        private readonly NumericUpDown _numTaper;
        // 花样箭头磅宽
        private readonly CheckBox _chkAbsWidth;
        /// <summary>
        /// Whole-point sliders for the absolute-width style; SyncEnabled enables them only while
        /// _chkAbsWidth is checked, and each one has a label showing its value.
        /// </summary>
        private readonly UiModernSlider _trkStartW;
        private readonly UiModernSlider _trkEndW;
        private readonly UiModernSlider _trkWiden;
        private readonly UiModernSlider _trkFineness;
        private readonly Label _lblStartW;
        private readonly Label _lblEndW;
        private readonly Label _lblWiden;
        private readonly Label _lblFineness;
        /// <summary>
        /// Only _rbDirRtl is read back: ReverseDirection is true exactly when right-to-left is
        /// checked.
        /// </summary>
        private readonly RadioButton _rbDirLtr;
        private readonly RadioButton _rbDirRtl;
        /// <summary>
        /// Always shows the inverse of _chkSmooth; the two boxes mirror each other through their
        /// handlers, and ReadOptions takes SmoothCorners from this one.
        /// </summary>
        private readonly CheckBox _chkKeepCorners;
        private readonly FlowLayoutPanel _colorPresets;
        /// <summary>
        /// Enabled only for Polyline, CubicBezier and the two ring paths respectively, as decided
        /// in SyncEnabled.
        /// </summary>
        private readonly NumericUpDown _numSegments;
        private readonly NumericUpDown _numBias;
        private readonly NumericUpDown _numRotation;

        // —— 环形 ——
        private readonly NumericUpDown _numRingDiv;
        private readonly NumericUpDown _numHole;
        private readonly NumericUpDown _numGap;

        // —— 通用 ——
        private readonly CheckBox _chkFlow;
        private readonly CheckBox _chkDouble;
        /// <summary>
        /// Has no change handler, so toggling it neither marks the preset as custom nor redraws;
        /// its value is only picked up by ReadOptions.
        /// </summary>
        private readonly CheckBox _chkGroup;
        private readonly CheckBox _chkSmooth;
        private readonly CheckBox _chkClassicRing;
        private readonly ComboBox _cboGradient;
        private readonly Button _btnColor;
        /// <summary>
        /// The form and this panel exchange whole options objects: the form assigns Options to
        /// redraw it, and the panel raises OptionsChanged after a handle drag.
        /// </summary>
        private readonly SchematicSmartArrowPreviewPanel _preview;

        /// <summary>
        /// Fill colour as an OLE RGB integer; the colour dialog, the swatches and ApplyOptionsToUi
        /// write it, and ReadOptions copies it into every result.
        /// </summary>
        private int _fillOle;
        /// <summary>
        /// Holds the initial options or the last object passed to ApplyOptionsToUi, from a preset
        /// or from the preview; ReadOptions reads its control-less values here.
        /// </summary>
        private SchematicSmartArrowOptions _cornerSource;
        /// <summary>
        /// Null when no application is given or the lookup throws; otherwise whatever
        /// TryGetSelectionSpine returns through its out argument. DrawPreview hands it to the
        /// preview on every redraw.
        /// </summary>
        private List<PointF> _selectionSpine;
        /// <summary>
        /// While true, MarkCustomPreset does nothing, the preset handler ignores selection changes,
        /// and the corner checkbox pair stops mirroring; code that sets controls itself raises it
        /// around those changes.
        /// </summary>
        private bool _suppressPreset;
        /// <summary>
        /// While true, DrawPreview returns at once and the preview's OptionsChanged handler ignores
        /// re-entry, so values coming from the preview are not pushed back into it.
        /// </summary>
        private bool _suppressPreview;

        /// <summary>
        /// Pairs a boxed enum value with its display text; the ComboBox shows ToString, and
        /// ReadOptions and SyncEnabled cast Value back to the enum type.
        /// </summary>
        private sealed class EnumItem
        {
            private readonly string _label;
            public object Value { get; }
            public EnumItem(object value, string label)
            {
                Value = value;
                _label = label;
            }

            public override string ToString() => _label;
        }

        /// <summary>
        /// A named options set for the preset combo; the custom entry carries null Options, which
        /// the selection handler skips.
        /// </summary>
        private sealed class PresetItem
        {
            public string Label { get; }
            public SchematicSmartArrowOptions Options { get; }
            public PresetItem(string label, SchematicSmartArrowOptions options)
            {
                Label = label;
                Options = options;
            }

            public override string ToString() => Label;
        }

        /// <summary>
        /// Opens in new-arrow mode with no PowerPoint application, so no selection spine is read.
        /// </summary>
        public SchematicSmartArrowForm(SchematicSmartArrowOptions initial)
            : this(initial, null, false)
        {
        }

        public SchematicSmartArrowForm(SchematicSmartArrowOptions initial,
            global::Microsoft.Office.Interop.PowerPoint.Application app)
            : this(initial, app, false)
        {
        }

        /// <summary>
        /// editingExisting only changes the title, header and hint texts; all values still come
        /// from initial.
        /// </summary>
        public SchematicSmartArrowForm(SchematicSmartArrowOptions initial,
            global::Microsoft.Office.Interop.PowerPoint.Application app, bool editingExisting)
        {
            _app = app;
            // A null initial starts from default options; the clone is what gets normalized and
            // loaded into the controls.
            var o = (initial ?? new SchematicSmartArrowOptions()).Clone();
            o.Normalize();
            _fillOle = o.FillOleRgb;
            _cornerSource = o;
            // Uses only _app, so it can run before any control exists.
            RefreshSelectionSpine();

            Text = "FireLorvara" + (editingExisting ? " · 智能箭头（再编辑）" : " · 智能箭头");
            MinimumSize = new Size(1020, 760);
            ClientSize = new Size(1080, 820);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "ring_arrow");
            UiTheme.ConfigureStandardDialog(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;

            // Index 0 is the custom entry. It is selected before the handler is attached, so
            // building the form never applies a preset.
            _cboPreset = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
            foreach (var p in BuildPresets())
                _cboPreset.Items.Add(p);
            _cboPreset.SelectedIndex = 0;
            _cboPreset.SelectedIndexChanged += (_, __) =>
            {
                // Skips the programmatic reselection done by MarkCustomPreset and skips the custom
                // entry, whose Options is null.
                if (_suppressPreset || !(_cboPreset.SelectedItem is PresetItem pi) || pi.Options == null)
                    return;
                // ApplyOptionsToUi raises _suppressPreset itself, so the control changes it causes
                // do not flip the combo straight back to custom.
                ApplyOptionsToUi(pi.Options);
                SyncEnabled();
                DrawPreview();
            };

            // MakeEnumCombo selects the value from the options, or the first item when that value
            // is not in the enum.
            _cboPath = MakeEnumCombo(typeof(SmartArrowPathKind), o.PathKind, PathLabel);
            _cboHead = MakeEnumCombo(typeof(SmartArrowHeadKind), o.HeadKind, HeadLabel);
            _cboTail = MakeEnumCombo(typeof(SmartArrowTailKind), o.TailKind, TailLabel);
            // Nud shows no decimals here because the 0.5 step is not below 1 (only the step
            // decides); a LengthCm of 40 would load as 30, the top of the range.
            _numLen = Nud(1.5m, 30m, 0.5m, (decimal)o.LengthCm);
            _numBend = Nud(0.4m, 20m, 0.2m, (decimal)o.BendCm);
            _numSweep = Nud(30, 270, 5, (decimal)o.SweepDeg);
            _numThick = Nud(6, 36, 1, (decimal)o.ThicknessPct);
            // The 0.05 step is below 1, so this box shows two decimals, for example 1.10.
            _numHeadScale = Nud(0.5m, 2.5m, 0.05m, (decimal)o.HeadScale);
            _numTailScale = Nud(0.5m, 2.5m, 0.05m, (decimal)o.TailScale);
            _numTaper = Nud(0.4m, 2.2m, 0.05m, (decimal)o.Taper);
            _chkAbsWidth = new CheckBox { Text = "花样磅宽（起始→末端，可针尖）", AutoSize = true, Checked = o.UseAbsoluteWidth };
            _trkStartW = MakeTrack(0, 40, (int)Math.Round(o.StartWidthPt));
            // The slider's minimum is 1, and the value is raised to at least 1 before rounding: an
            // EndWidthPt of 0.3 loads as 1.
            _trkEndW = MakeTrack(1, 60, (int)Math.Round(Math.Max(1f, o.EndWidthPt)));
            _trkWiden = MakeTrack(0, 40, (int)Math.Round(o.ArrowWidenPt));
            // PathFineness is already an integer; MakeTrack clamps it to 4–40.
            _trkFineness = MakeTrack(4, 40, o.PathFineness);
            _lblStartW = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary };
            _lblEndW = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary };
            _lblWiden = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary };
            _lblFineness = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary };
            // Needs both the sliders and their labels, so it runs only after all eight exist.
            SyncAbsLabels();
            _rbDirLtr = new RadioButton { Text = "左→右", AutoSize = true, Checked = !o.ReverseDirection };
            _rbDirRtl = new RadioButton { Text = "右→左", AutoSize = true, Checked = o.ReverseDirection };
            // Both corner boxes are set from SmoothCorners before their handlers are attached, so
            // they start as inverses with no mirroring needed.
            _chkKeepCorners = new CheckBox { Text = "保留折角", AutoSize = true, Checked = !o.SmoothCorners };
            _colorPresets = BuildColorPresets();
            _numSegments = Nud(2, 12, 1, o.PathSegments);
            // The ±1 range with a 0.1 step gives two decimals.
            _numBias = Nud(-1m, 1m, 0.1m, (decimal)o.ControlBias);
            _numRotation = Nud(-180, 180, 5, (decimal)o.RotationDeg);

            // Ring divisions take whole numbers from 2 to 12.
            _numRingDiv = Nud(2, 12, 1, o.RingDivisions);
            _numHole = Nud(5, 85, 1, (decimal)o.CenterHolePct);
            _numGap = Nud(0, 80, 1, (decimal)o.GapWidthPt);

            _chkFlow = new CheckBox { Text = "流转三停渐变", AutoSize = true, Checked = o.FlowGradient };
            _chkDouble = new CheckBox { Text = "双向箭头", AutoSize = true, Checked = o.DoubleHeaded };
            _chkGroup = new CheckBox { Text = "多段时组合", AutoSize = true, Checked = o.GroupResult };
            _chkSmooth = new CheckBox { Text = "折角光顺", AutoSize = true, Checked = o.SmoothCorners };
            _chkClassicRing = new CheckBox { Text = "经典环带（对齐环形箭头）", AutoSize = true, Checked = o.ClassicRingStyle };
            _cboGradient = MakeEnumCombo(typeof(SmartArrowGradientKind), o.GradientKind, GradientLabel);

            // RefreshColor needs this button, so the colour is applied right after it is created.
            _btnColor = new Button { Text = "填充色…", Width = 110, Height = 30 };
            RefreshColor();
            _btnColor.Click += (_, __) =>
            {
                // The dialog opens on the current fill; only an OK result changes _fillOle and the
                // button colours.
                using (var dlg = new ColorDialog { Color = SchematicAssetHueRecolorService.ColorFromOle(_fillOle) })
                {
                    if (dlg.ShowDialog(this) == DialogResult.OK)
                    {
                        _fillOle = SchematicAssetHueRecolorService.ColorToOle(dlg.Color);
                        RefreshColor();
                        MarkCustomPreset();
                        DrawPreview();
                    }
                }
            };

            // The preview is created after all controls so that the closing DrawPreview calls can
            // read every one of them.
            _preview = new SchematicSmartArrowPreviewPanel();
            _preview.OptionsChanged += () =>
            {
                // The guard stops re-entry. While _suppressPreview is set, every DrawPreview
                // triggered by the control updates returns early, so the dragged values are not
                // replaced by a rebuilt options object.
                if (_suppressPreview)
                    return;
                _suppressPreview = true;
                try
                {
                    ApplyOptionsToUi(_preview.Options, fromPreview: true);
                    // Runs after ApplyOptionsToUi has cleared _suppressPreset, so a drag always
                    // switches the preset combo to custom.
                    MarkCustomPreset();
                }
                finally
                {
                    _suppressPreview = false;
                }
            };

            // Handlers are attached only after every control holds its initial value, so building
            // the form never runs OnParamChanged.
            _cboPath.SelectedIndexChanged += (s, e) => OnParamChanged(s, e);
            _cboHead.SelectedIndexChanged += (s, e) => OnParamChanged(s, e);
            _cboTail.SelectedIndexChanged += (s, e) => OnParamChanged(s, e);
            _numLen.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numBend.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numSweep.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numThick.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numHeadScale.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numTailScale.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numTaper.ValueChanged += (s, e) => OnParamChanged(s, e);
            _chkAbsWidth.CheckedChanged += (s, e) => OnParamChanged(s, e);
            // The sliders do not use OnParamChanged: they refresh their labels, mark the preset
            // custom and redraw, but do not re-run SyncEnabled or re-read the selection.
            _trkStartW.ValueChanged += (_, __) =>
            {
                SyncAbsLabels();
                MarkCustomPreset();
                DrawPreview();
            };
            _trkEndW.ValueChanged += (_, __) =>
            {
                SyncAbsLabels();
                MarkCustomPreset();
                DrawPreview();
            };
            _trkWiden.ValueChanged += (_, __) =>
            {
                SyncAbsLabels();
                MarkCustomPreset();
                DrawPreview();
            };
            _trkFineness.ValueChanged += (_, __) =>
            {
                SyncAbsLabels();
                MarkCustomPreset();
                DrawPreview();
            };
            _rbDirLtr.CheckedChanged += (s, e) => OnParamChanged(s, e);
            _rbDirRtl.CheckedChanged += (s, e) => OnParamChanged(s, e);
            // The flag stops the mirrored change from bouncing back, and OnParamChanged then runs
            // once, for the box the user clicked. While ApplyOptionsToUi holds the flag, this
            // handler returns at once, which is why that method sets both boxes itself.
            _chkKeepCorners.CheckedChanged += (_, __) =>
            {
                if (_suppressPreset)
                    return;
                _suppressPreset = true;
                try
                {
                    _chkSmooth.Checked = !_chkKeepCorners.Checked;
                }
                finally
                {
                    _suppressPreset = false;
                }

                OnParamChanged(_chkKeepCorners, EventArgs.Empty);
            };
            // Same mirroring in the other direction; the handler for the box being set
            // programmatically returns early because the flag is already raised.
            _chkSmooth.CheckedChanged += (_, __) =>
            {
                if (_suppressPreset)
                    return;
                _suppressPreset = true;
                try
                {
                    _chkKeepCorners.Checked = !_chkSmooth.Checked;
                }
                finally
                {
                    _suppressPreset = false;
                }

                OnParamChanged(_chkSmooth, EventArgs.Empty);
            };
            _numSegments.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numBias.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numRotation.ValueChanged += (s, e) => OnParamChanged(s, e);
            // Ring settings redraw like any other parameter even while disabled for the current
            // path.
            _numRingDiv.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numHole.ValueChanged += (s, e) => OnParamChanged(s, e);
            _numGap.ValueChanged += (s, e) => OnParamChanged(s, e);
            _chkFlow.CheckedChanged += (s, e) => OnParamChanged(s, e);
            _chkDouble.CheckedChanged += (s, e) => OnParamChanged(s, e);
            // Toggling the classic ring style also goes through the common handler.
            _chkClassicRing.CheckedChanged += (s, e) => OnParamChanged(s, e);
            _cboGradient.SelectedIndexChanged += (s, e) => OnParamChanged(s, e);

            // The row order here is the on-screen order of the free-combination section.
            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "常用预设", _cboPreset);
            UiTheme.AddFormGridRow(grid, "路径走向", _cboPath);
            UiTheme.AddFormGridRow(grid, "头部形状", _cboHead);
            UiTheme.AddFormGridRow(grid, "尾部形状", _cboTail);
            UiTheme.AddFormGridRow(grid, "跨度/直径 cm", _numLen);
            UiTheme.AddFormGridRow(grid, "弯曲 cm", _numBend);
            UiTheme.AddFormGridRow(grid, "扫角 °", _numSweep);
            UiTheme.AddFormGridRow(grid, "粗细 %", _numThick);
            UiTheme.AddFormGridRow(grid, "头比例", _numHeadScale);
            UiTheme.AddFormGridRow(grid, "尾比例", _numTailScale);
            UiTheme.AddFormGridRow(grid, "锥度", _numTaper);
            UiTheme.AddFormGridRow(grid, "折线段", _numSegments);
            UiTheme.AddFormGridRow(grid, "控制偏置", _numBias);
            UiTheme.AddFormGridRow(grid, "旋转 °", _numRotation);
            UiTheme.AddFormGridRow(grid, "环等分", _numRingDiv);
            UiTheme.AddFormGridRow(grid, "中心空洞 %", _numHole);
            UiTheme.AddFormGridRow(grid, "间隙磅", _numGap);
            UiTheme.AddFormGridRow(grid, "渐变模式", _cboGradient);
            UiTheme.AddFormGridRow(grid, "颜色", _btnColor);

            // The absolute-width section comes first in the left column, above the general grid.
            var widthGrid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(widthGrid, "启用", _chkAbsWidth);
            UiTheme.AddFormGridRow(widthGrid, "起始宽度 (pt)", WrapTrack(_trkStartW, _lblStartW));
            UiTheme.AddFormGridRow(widthGrid, "末端宽度 (pt)", WrapTrack(_trkEndW, _lblEndW));
            UiTheme.AddFormGridRow(widthGrid, "箭头加宽 (pt)", WrapTrack(_trkWiden, _lblWiden));
            UiTheme.AddFormGridRow(widthGrid, "路径精细度", WrapTrack(_trkFineness, _lblFineness));
            var dirPanel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            dirPanel.Controls.Add(_rbDirLtr);
            dirPanel.Controls.Add(_rbDirRtl);
            UiTheme.AddFormGridRow(widthGrid, "方向", dirPanel);
            UiTheme.AddFormGridRow(widthGrid, "折角", _chkKeepCorners);
            UiTheme.AddFormGridRow(widthGrid, "色板", _colorPresets);

            // The long control column scrolls inside its card, so all of it stays reachable in a
            // short window.
            var leftCard = UiTheme.CreateFillCard();
            var leftInner = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top,
                Padding = new Padding(4)
            };
            leftInner.Controls.Add(UiTheme.CreateSectionTitle("花样箭头（磅宽锥尖）"));
            leftInner.Controls.Add(widthGrid);
            leftInner.Controls.Add(UiTheme.CreateSectionTitle("自由组合"));
            leftInner.Controls.Add(grid);
            leftInner.Controls.Add(_chkFlow);
            leftInner.Controls.Add(_chkDouble);
            leftInner.Controls.Add(_chkSmooth);
            leftInner.Controls.Add(_chkClassicRing);
            leftInner.Controls.Add(_chkGroup);
            // The hint text differs in re-edit mode; MaximumSize wraps it at 520 pixels.
            leftInner.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(520, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = editingExisting
                    ? "正在再编辑选中箭头：确定后将在原位置重建。右侧圆点可拖调跨度/弯曲/粗细/扫角。勾选「花样磅宽」可做针尖渐粗。"
                    : "勾选「花样磅宽」可对齐花样箭头：起始→末端磅宽 + 箭头加宽。也可先选中波浪线再选「从选区」。「从选区」会按贝塞尔密采样，贴合原路径曲线。",
            });
            var leftScroll = new Panel
            {
                AutoScroll = true,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
            };
            leftScroll.Controls.Add(leftInner);
            leftCard.Controls.Add(leftScroll);
            leftCard.MinimumSize = new Size(520, 0);

            var previewCard = UiTheme.CreateFillCard();
            previewCard.MinimumSize = new Size(400, 0);
            // The title row sizes to its content, and the preview takes all the remaining height.
            var previewStack = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(4),
                AutoSize = false,
            };
            previewStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _preview.Dock = DockStyle.Fill;
            _preview.MinimumSize = new Size(360, 360);
            previewStack.Controls.Add(UiTheme.CreateSectionTitle("预览（拖圆点）"), 0, 0);
            previewStack.Controls.Add(_preview, 0, 1);
            previewCard.Controls.Add(previewStack);

            // The left column takes 56% of the width and the preview 44%.
            var split = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
                MinimumSize = new Size(960, 560),
            };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            split.Controls.Add(leftCard, 0, 0);
            split.Controls.Add(previewCard, 1, 0);

            var btnOk = new Button { Text = "生成", Width = 110, Height = 36 };
            // Cancelling only sets DialogResult through this property and CancelButton;
            // ConfirmedOptions stays null.
            var btnCancel = new Button { Text = "取消", Width = 96, Height = 36, DialogResult = DialogResult.Cancel };
            btnOk.Click += (_, __) =>
            {
                // Options are read before Close, while the controls still hold the user's values.
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
                Close();
            };

            var content = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Header texts also depend on editingExisting.
            content.Controls.Add(UiTheme.CreateTextDialogHeader(
                editingExisting ? "智能箭头 · 再编辑" : "智能箭头",
                editingExisting
                    ? "参数来自选中形状 Tags；确定后删旧重建，位置保持。"
                    : "任意走向 + 可换头尾；预览拖点调参；选中曲线可「从选区」密采样贴合。"), 0, 0);
            content.Controls.Add(split, 0, 1);
            content.Controls.Add(UiTheme.CreateDialogButtonBar(btnOk, btnCancel), 0, 2);

            Controls.Add(content);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            // All thirteen numeric boxes get the same theme styling.
            foreach (var n in new[] { _numLen, _numBend, _numSweep, _numThick, _numHeadScale, _numTailScale, _numTaper,
                         _numSegments, _numBias, _numRotation, _numRingDiv, _numHole, _numGap })
                UiTheme.StyleNumericUpDown(n);
            UiTheme.StyleCheckBox(_chkFlow);
            UiTheme.StyleCheckBox(_chkDouble);
            UiTheme.StyleCheckBox(_chkSmooth);
            UiTheme.StyleCheckBox(_chkClassicRing);
            UiTheme.StyleCheckBox(_chkGroup);
            UiTheme.StyleCheckBox(_chkAbsWidth);
            UiTheme.StyleCheckBox(_chkKeepCorners);

            // After the window appears it is moved near the right edge of the working area and
            // centred vertically. Example: with a 1920×1040 area and an 1100×840 window, Left =
            // max(20, 1920−1100−36) = 784 and Top = max(40, 0 + (1040−840)/2) = 100. Positioning
            // errors are swallowed so that the selection, enable state and preview are still
            // refreshed.
            Shown += (_, __) =>
            {
                try
                {
                    var wa = Screen.FromControl(this).WorkingArea;
                    Left = Math.Max(20, wa.Right - Width - 36);
                    Top = Math.Max(40, wa.Top + Math.Max(0, (wa.Height - Height) / 2));
                }
                catch
                {
                }

                // Reads the selection again when the window is shown, then redraws so the preview
                // uses it.
                RefreshSelectionSpine();
                SyncEnabled();
                DrawPreview();
            };

            // Enable state and the first preview are set before the window is shown; the Shown
            // handler repeats both with a fresh selection.
            SyncEnabled();
            DrawPreview();
        }

        /// <summary>
        /// Resets the spine first, so a missing application or a failed lookup never leaves an
        /// older spine in place.
        /// </summary>
        private void RefreshSelectionSpine()
        {
            _selectionSpine = null;
            if (_app == null)
                return;
            try
            {
                // The second out value is discarded; exceptions are caught and leave the spine
                // null.
                SchematicSmartArrowService.TryGetSelectionSpine(_app, out _selectionSpine, out _);
            }
            catch
            {
                _selectionSpine = null;
            }
        }

        /// <summary>
        /// Switches the preset combo back to custom without running the preset handler's apply
        /// logic; it does nothing while the flag is already raised or the combo is empty.
        /// </summary>
        private void MarkCustomPreset()
        {
            if (_suppressPreset || _cboPreset.Items.Count == 0)
                return;
            _suppressPreset = true;
            try
            {
                _cboPreset.SelectedIndex = 0;
            }
            finally
            {
                _suppressPreset = false;
            }
        }

        /// <summary>
        /// Loads every control from o while _suppressPreset is held. Outside a preview drag, each
        /// changed control still runs OnParamChanged, which skips the preset reset but redraws with
        /// the partly updated controls, so the DrawPreview at the end shows the complete set.
        /// </summary>
        private void ApplyOptionsToUi(SchematicSmartArrowOptions o, bool fromPreview = false)
        {
            // Set first, so any ReadOptions run during the control updates already uses the new
            // corner values.
            _cornerSource = o;
            _suppressPreset = true;
            try
            {
                SelectEnum(_cboPath, o.PathKind);
                SelectEnum(_cboHead, o.HeadKind);
                SelectEnum(_cboTail, o.TailKind);
                SelectEnum(_cboGradient, o.GradientKind);
                // ClampDec keeps each value inside the box's range, so out-of-range preset or
                // shape values load at the nearest limit instead of making the NumericUpDown Value
                // setter throw.
                _numLen.Value = ClampDec(_numLen, (decimal)o.LengthCm);
                _numBend.Value = ClampDec(_numBend, (decimal)o.BendCm);
                _numSweep.Value = ClampDec(_numSweep, (decimal)o.SweepDeg);
                _numThick.Value = ClampDec(_numThick, (decimal)o.ThicknessPct);
                _numHeadScale.Value = ClampDec(_numHeadScale, (decimal)o.HeadScale);
                _numTailScale.Value = ClampDec(_numTailScale, (decimal)o.TailScale);
                _numTaper.Value = ClampDec(_numTaper, (decimal)o.Taper);
                _chkAbsWidth.Checked = o.UseAbsoluteWidth;
                // Point values are rounded to whole sliders and clamped to their ranges, so 10.6
                // pt loads as 11.
                _trkStartW.Value = ClampTrack(_trkStartW, (int)Math.Round(o.StartWidthPt));
                // Same 1-point floor as in the constructor.
                _trkEndW.Value = ClampTrack(_trkEndW, (int)Math.Round(Math.Max(1f, o.EndWidthPt)));
                _trkWiden.Value = ClampTrack(_trkWiden, (int)Math.Round(o.ArrowWidenPt));
                _trkFineness.Value = ClampTrack(_trkFineness, o.PathFineness);
                SyncAbsLabels();
                _rbDirLtr.Checked = !o.ReverseDirection;
                _rbDirRtl.Checked = o.ReverseDirection;
                // Both corner boxes are set here because their mirroring handlers return early
                // while _suppressPreset is raised.
                _chkKeepCorners.Checked = !o.SmoothCorners;
                _numSegments.Value = ClampDec(_numSegments, o.PathSegments);
                _numBias.Value = ClampDec(_numBias, (decimal)o.ControlBias);
                _numRotation.Value = ClampDec(_numRotation, (decimal)o.RotationDeg);
                _numRingDiv.Value = ClampDec(_numRingDiv, o.RingDivisions);
                _numHole.Value = ClampDec(_numHole, (decimal)o.CenterHolePct);
                _numGap.Value = ClampDec(_numGap, (decimal)o.GapWidthPt);
                _chkFlow.Checked = o.FlowGradient;
                _chkDouble.Checked = o.DoubleHeaded;
                _chkGroup.Checked = o.GroupResult;
                // Must agree with the keep-corners line above; otherwise the two boxes would
                // disagree until the next user click.
                _chkSmooth.Checked = o.SmoothCorners;
                _chkClassicRing.Checked = o.ClassicRingStyle;
                // The colour follows the options too, so a preset also changes the fill and the
                // button colours.
                _fillOle = o.FillOleRgb;
                RefreshColor();
                // From the preview the panel already shows these values, so the redraw is skipped.
                if (!fromPreview)
                    DrawPreview();
            }
            finally
            {
                _suppressPreset = false;
            }
        }

        /// <summary>
        /// This builds a fresh options object from the current controls. Options that have no
        /// control here, such as RingCornerRadiusPt and CornerFilletPct, are taken from the last
        /// options applied to the dialog, so a preset's or shape's values for them are kept.
        /// </summary>
        private SchematicSmartArrowOptions ReadOptions()
        {
            // Each combo must have a selected item, which MakeEnumCombo ensures for non-empty
            // enums; numeric boxes convert decimal to float, and sliders give whole points.
            var o = new SchematicSmartArrowOptions
            {
                PathKind = (SmartArrowPathKind)((EnumItem)_cboPath.SelectedItem).Value,
                HeadKind = (SmartArrowHeadKind)((EnumItem)_cboHead.SelectedItem).Value,
                TailKind = (SmartArrowTailKind)((EnumItem)_cboTail.SelectedItem).Value,
                LengthCm = (float)(decimal)_numLen.Value,
                BendCm = (float)(decimal)_numBend.Value,
                SweepDeg = (float)(decimal)_numSweep.Value,
                ThicknessPct = (float)(decimal)_numThick.Value,
                HeadScale = (float)(decimal)_numHeadScale.Value,
                TailScale = (float)(decimal)_numTailScale.Value,
                Taper = (float)(decimal)_numTaper.Value,
                UseAbsoluteWidth = _chkAbsWidth.Checked,
                StartWidthPt = _trkStartW.Value,
                EndWidthPt = _trkEndW.Value,
                ArrowWidenPt = _trkWiden.Value,
                PathFineness = _trkFineness.Value,
                ReverseDirection = _rbDirRtl.Checked,
                PathSegments = (int)_numSegments.Value,
                ControlBias = (float)(decimal)_numBias.Value,
                RotationDeg = (float)(decimal)_numRotation.Value,
                RingDivisions = (int)_numRingDiv.Value,
                CenterHolePct = (float)(decimal)_numHole.Value,
                GapWidthPt = (float)(decimal)_numGap.Value,
                FillOleRgb = _fillOle,
                FlowGradient = _chkFlow.Checked,
                DoubleHeaded = _chkDouble.Checked,
                SmoothCorners = !_chkKeepCorners.Checked,
                ClassicRingStyle = _chkClassicRing.Checked,
                GradientKind = (SmartArrowGradientKind)((EnumItem)_cboGradient.SelectedItem).Value,
                GroupResult = _chkGroup.Checked,
                RingCornerRadiusPt = _cornerSource.RingCornerRadiusPt,
                CornerFilletPct = _cornerSource.CornerFilletPct,
            };
            // Normalizing last means the preview and ConfirmedOptions both receive normalized
            // values, while the controls keep showing the raw ones.
            o.Normalize();
            return o;
        }

        /// <summary>
        /// Enables only the controls the selected path uses. Example: for RingCycle, sweep and bend
        /// are disabled, while rotation, ring divisions, hole, gap and the classic ring box are
        /// enabled.
        /// </summary>
        private void SyncEnabled()
        {
            var path = (SmartArrowPathKind)((EnumItem)_cboPath.SelectedItem).Value;
            var isRingCycle = path == SmartArrowPathKind.RingCycle;
            var absW = _chkAbsWidth.Checked;
            // Sweep angle applies only to Arc and RingArc.
            _numSweep.Enabled = path == SmartArrowPathKind.Arc || path == SmartArrowPathKind.RingArc;
            // Bend is disabled for Straight, FromSelection, RingArc and RingCycle.
            _numBend.Enabled = path != SmartArrowPathKind.Straight
                               && path != SmartArrowPathKind.FromSelection
                               && path != SmartArrowPathKind.RingArc
                               && !isRingCycle;
            // Length is disabled only when the path comes from the selection.
            _numLen.Enabled = path != SmartArrowPathKind.FromSelection;
            // Relative thickness and taper are the inverse of the four absolute-width sliders:
            // exactly one group is enabled.
            _numThick.Enabled = !absW;
            _numTaper.Enabled = !absW;
            _trkStartW.Enabled = absW;
            _trkEndW.Enabled = absW;
            _trkWiden.Enabled = absW;
            _trkFineness.Enabled = absW;
            _numSegments.Enabled = path == SmartArrowPathKind.Polyline;
            _numBias.Enabled = path == SmartArrowPathKind.CubicBezier;
            _numRotation.Enabled = path == SmartArrowPathKind.RingArc || isRingCycle;
            _numRingDiv.Enabled = isRingCycle;
            _numHole.Enabled = isRingCycle;
            _numGap.Enabled = isRingCycle;
            _chkClassicRing.Enabled = isRingCycle;
            // With double heads the tail shape is disabled, whatever the path.
            _cboTail.Enabled = !_chkDouble.Checked;
        }

        /// <summary>
        /// Builds a fresh options object on every call; during a preview drag it returns before
        /// touching the panel.
        /// </summary>
        private void DrawPreview()
        {
            if (_suppressPreview)
                return;
            var o = ReadOptions();
            _preview.SelectionSpine = _selectionSpine;
            _preview.Options = o;
        }

        /// <summary>
        /// Chooses the button text colour from integer luminance. Example: fill (59, 76, 192) gives
        /// (17641 + 44612 + 21888) / 1000 = 84, below 140, so the text is white.
        /// </summary>
        private void RefreshColor()
        {
            var c = SchematicAssetHueRecolorService.ColorFromOle(_fillOle);
            _btnColor.BackColor = c;
            var lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
            _btnColor.ForeColor = lum < 140 ? Color.White : Color.Black;
        }

        private static List<PresetItem> BuildPresets()
        {
            // The custom entry must stay first, because MarkCustomPreset selects index 0. Each
            // preset sets only the listed fields and keeps defaults for the rest; nothing
            // normalizes them here, but ApplyOptionsToUi clamps them to the control ranges.
            return new List<PresetItem>
            {
                new PresetItem("（自定义）", null),
                new PresetItem("花样锥尖（波浪）", new SchematicSmartArrowOptions
                {
                    PathKind = SmartArrowPathKind.SCurve,
                    HeadKind = SmartArrowHeadKind.Triangle,
                    TailKind = SmartArrowTailKind.Flat,
                    BendCm = 2.8f,
                    LengthCm = 10f,
                    UseAbsoluteWidth = true,
                    StartWidthPt = 0f,
                    EndWidthPt = 10f,
                    ArrowWidenPt = 11f,
                    PathFineness = 14,
                    SmoothCorners = false,
                    HeadScale = 1.1f,
                    FillOleRgb = SchematicAssetHueRecolorService.ColorToOle(Color.FromArgb(59, 76, 192)),
                    FlowGradient = false,
                    GradientKind = SmartArrowGradientKind.LinearAngle,
                }),
                new PresetItem("细线流程弧", new SchematicSmartArrowOptions
                {
                    PathKind = SmartArrowPathKind.Arc,
                    HeadKind = SmartArrowHeadKind.Triangle,
                    TailKind = SmartArrowTailKind.Notch,
                    ThicknessPct = 8f,
                    SweepDeg = 120f,
                    GradientKind = SmartArrowGradientKind.AlongPath,
                }),
                new PresetItem("S 形流转", new SchematicSmartArrowOptions
                {
                    PathKind = SmartArrowPathKind.SCurve,
                    HeadKind = SmartArrowHeadKind.Triangle,
                    TailKind = SmartArrowTailKind.Notch,
                    ThicknessPct = 8f,
                    BendCm = 3.2f,
                    GradientKind = SmartArrowGradientKind.AlongPath,
                }),
                new PresetItem("双向对比", new SchematicSmartArrowOptions
                {
                    PathKind = SmartArrowPathKind.Straight,
                    HeadKind = SmartArrowHeadKind.Triangle,
                    DoubleHeaded = true,
                    ThicknessPct = 8f,
                    GradientKind = SmartArrowGradientKind.AlongPath,
                }),
                new PresetItem("跑道循环", new SchematicSmartArrowOptions
                {
                    PathKind = SmartArrowPathKind.StadiumCycle,
                    HeadKind = SmartArrowHeadKind.Triangle,
                    TailKind = SmartArrowTailKind.Notch,
                    ThicknessPct = 8f,
                    GroupResult = true,
                    GradientKind = SmartArrowGradientKind.LinearAngle,
                }),
                new PresetItem("四等分环形", new SchematicSmartArrowOptions
                {
                    PathKind = SmartArrowPathKind.RingCycle,
                    HeadKind = SmartArrowHeadKind.Triangle,
                    TailKind = SmartArrowTailKind.Notch,
                    LengthCm = 9f,
                    RingDivisions = 4,
                    CenterHolePct = 55f,
                    GapWidthPt = 14f,
                    ThicknessPct = 8f,
                    ClassicRingStyle = true,
                    RingCornerRadiusPt = 28f,
                    GroupResult = true,
                    GradientKind = SmartArrowGradientKind.AlongPath,
                }),
                new PresetItem("折线强调", new SchematicSmartArrowOptions
                {
                    PathKind = SmartArrowPathKind.Polyline,
                    HeadKind = SmartArrowHeadKind.Chevron,
                    TailKind = SmartArrowTailKind.Flat,
                    PathSegments = 5,
                    ThicknessPct = 8f,
                    SmoothCorners = true,
                    CornerFilletPct = 70f,
                    GradientKind = SmartArrowGradientKind.AlongPath,
                }),
            };
        }

        /// <summary>
        /// Picks the first item whose boxed value equals value; if none matches, the current
        /// selection stays unchanged.
        /// </summary>
        private static void SelectEnum(ComboBox cbo, object value)
        {
            foreach (EnumItem it in cbo.Items)
            {
                if (Equals(it.Value, value))
                {
                    cbo.SelectedItem = it;
                    return;
                }
            }
        }

        /// <summary>
        /// Refreshes all four slider labels together; the width labels carry a pt suffix, fineness
        /// does not.
        /// </summary>
        private void SyncAbsLabels()
        {
            _lblStartW.Text = _trkStartW.Value + " pt";
            _lblEndW.Text = _trkEndW.Value + " pt";
            _lblWiden.Text = _trkWiden.Value + " pt";
            _lblFineness.Text = _trkFineness.Value.ToString();
        }

        /// <summary>
        /// The initial value is clamped, so an out-of-range load lands on the nearest end.
        /// </summary>
        private static UiModernSlider MakeTrack(int min, int max, int value)
        {
            return new UiModernSlider
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 180,
                Height = 22,
                Margin = new Padding(0, 2, 6, 2),
            };
        }

        /// <summary>
        /// Keeps a value within the slider's own Minimum and Maximum before it is assigned.
        /// </summary>
        private static int ClampTrack(UiModernSlider trk, int v)
        {
            return Math.Max(trk.Minimum, Math.Min(trk.Maximum, v));
        }

        /// <summary>
        /// The slider takes the stretchable column and the label the auto-sized one, so the label
        /// stays readable as the column narrows.
        /// </summary>
        private static Control WrapTrack(UiModernSlider trk, Label lbl)
        {
            var p = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Percent, 100f),
                    new ColumnStyle(SizeType.AutoSize),
                },
            };
            trk.Dock = DockStyle.Fill;
            trk.MinimumSize = new Size(120, 22);
            lbl.Anchor = AnchorStyles.Left;
            lbl.Margin = new Padding(4, 4, 0, 0);
            p.Controls.Add(trk, 0, 0);
            p.Controls.Add(lbl, 1, 0);
            p.MinimumSize = new Size(200, 26);
            return p;
        }

        /// <summary>
        /// Builds seven flat colour buttons; a click sets the fill, updates the colour button,
        /// marks the preset custom and redraws.
        /// </summary>
        private FlowLayoutPanel BuildColorPresets()
        {
            var panel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                MaximumSize = new Size(220, 0),
            };
            var swatches = new[]
            {
                Color.FromArgb(192, 57, 43),
                Color.FromArgb(230, 126, 34),
                Color.FromArgb(241, 196, 15),
                Color.FromArgb(39, 174, 96),
                Color.FromArgb(22, 160, 133),
                Color.FromArgb(59, 76, 192),
                Color.FromArgb(142, 68, 173),
            };
            foreach (var c in swatches)
            {
                // Each handler captures its own swatch colour.
                var swatch = c;
                var b = new Button
                {
                    Width = 22,
                    Height = 22,
                    Margin = new Padding(2),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = swatch,
                    Cursor = Cursors.Hand,
                };
                b.FlatAppearance.BorderColor = Color.FromArgb(120, 120, 120);
                b.Click += (_, __) =>
                {
                    _fillOle = SchematicAssetHueRecolorService.ColorToOle(swatch);
                    RefreshColor();
                    MarkCustomPreset();
                    DrawPreview();
                };
                panel.Controls.Add(b);
            }

            return panel;
        }

        /// <summary>
        /// Decimal version of ClampTrack, using the box's Minimum and Maximum.
        /// </summary>
        private static decimal ClampDec(NumericUpDown nud, decimal v)
        {
            return Math.Max(nud.Minimum, Math.Min(nud.Maximum, v));
        }

        /// <summary>
        /// Lists every value of enumType with its label and selects the one equal to selected, or
        /// the first item when none matches.
        /// </summary>
        private static ComboBox MakeEnumCombo(Type enumType, object selected, Func<object, string> label)
        {
            var cbo = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 240
            };
            EnumItem fallback = null;
            foreach (var v in Enum.GetValues(enumType))
            {
                var it = new EnumItem(v, label(v));
                cbo.Items.Add(it);
                if (Equals(v, selected))
                    fallback = it;
            }

            if (fallback != null)
                cbo.SelectedItem = fallback;
            else if (cbo.Items.Count > 0)
                cbo.SelectedIndex = 0;
            return cbo;
        }

        /// <summary>
        /// Display names for path kinds; a value with no case shows its enum name.
        /// </summary>
        private static string PathLabel(object v)
        {
            switch ((SmartArrowPathKind)v)
            {
                case SmartArrowPathKind.Straight: return "直线";
                case SmartArrowPathKind.Arc: return "圆弧";
                case SmartArrowPathKind.SCurve: return "S 曲线";
                case SmartArrowPathKind.Elbow: return "肘形折线";
                case SmartArrowPathKind.StadiumHalf: return "跑道半环";
                case SmartArrowPathKind.StadiumCycle: return "跑道循环（双段）";
                case SmartArrowPathKind.FromSelection: return "从选区路径";
                case SmartArrowPathKind.Polyline: return "折线";
                case SmartArrowPathKind.CubicBezier: return "三次贝塞尔";
                case SmartArrowPathKind.RingArc: return "环形弧段";
                case SmartArrowPathKind.RingCycle: return "环形循环（等分）";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Display names for gradient kinds, with the same enum-name fallback.
        /// </summary>
        private static string GradientLabel(object v)
        {
            switch ((SmartArrowGradientKind)v)
            {
                case SmartArrowGradientKind.LinearAngle: return "固定角度";
                case SmartArrowGradientKind.AlongPath: return "沿路径";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Display names for head kinds, with the same fallback.
        /// </summary>
        private static string HeadLabel(object v)
        {
            switch ((SmartArrowHeadKind)v)
            {
                case SmartArrowHeadKind.None: return "无头";
                case SmartArrowHeadKind.Triangle: return "三角";
                case SmartArrowHeadKind.Chevron: return "燕尾尖";
                case SmartArrowHeadKind.Barbed: return "倒刺";
                case SmartArrowHeadKind.Diamond: return "菱形";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Display names for tail kinds, with the same fallback.
        /// </summary>
        private static string TailLabel(object v)
        {
            switch ((SmartArrowTailKind)v)
            {
                case SmartArrowTailKind.Flat: return "平切";
                case SmartArrowTailKind.Notch: return "燕尾凹";
                case SmartArrowTailKind.Round: return "圆钝";
                case SmartArrowTailKind.Flare: return "喇叭口";
                case SmartArrowTailKind.None: return "无";
                default: return v.ToString();
            }
        }

        /// <summary>
        /// Steps below 1 give two decimals and others none; the start value is clamped, so Nud(2,
        /// 12, 1, 20) starts at 12.
        /// </summary>
        private static NumericUpDown Nud(decimal min, decimal max, decimal inc, decimal val)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = inc,
                DecimalPlaces = inc < 1 ? 2 : 0,
                Value = Math.Max(min, Math.Min(max, val)),
                Width = 110
            };
        }

        /// <summary>
        /// Common handler for parameter controls: the preset switches to custom first, then the
        /// enable state follows the current path, and the redraw comes last so it sees both.
        /// </summary>
        private void OnParamChanged(object s, EventArgs e)
        {
            MarkCustomPreset();
            SyncEnabled();
            // Only a path change re-reads the PowerPoint selection, so choosing the from-selection
            // path picks up whatever is selected at that moment.
            if (s == _cboPath)
                RefreshSelectionSpine();
            DrawPreview();
        }
    }
}
