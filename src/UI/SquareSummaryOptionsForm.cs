/*
 * Shows a resizable dialog for editing the options of a square summary diagram: a 2×2 grid of
 * rounded blocks around a central ring made of one to three concentric layers of arrow-shaped
 * segments. The constructor copies the incoming options into the controls and into a private list
 * of per-layer settings. One set of layer controls edits whichever layer is picked in the layer
 * combo. Changes are written back to that list when another layer is picked, when the layer count
 * changes, and on every preview redraw. DrawPreview rebuilds the full options through ReadOptions
 * and renders an approximate bitmap of the diagram. ConfirmedOptions is set only when the generate
 * button is clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>
    /// Modal-style options dialog whose result callers read from ConfirmedOptions after the form
    /// closes with DialogResult.OK.
    /// </summary>
    internal sealed class SquareSummaryOptionsForm : Form
    {
        private readonly NumericUpDown _numW;
        private readonly NumericUpDown _numH;
        private readonly NumericUpDown _numSpacing;
        private readonly NumericUpDown _numCorner;
        private readonly NumericUpDown _numCenter;
        private readonly NumericUpDown _numThickness;
        private readonly NumericUpDown _numGap;
        private readonly NumericUpDown _numRotation;
        private readonly NumericUpDown _numLayers;
        private readonly NumericUpDown _numLayerGap;
        private readonly ComboBox _cbScheme;
        private readonly ComboBox _cboEditLayer;
        private readonly NumericUpDown _numLayerThick;
        private readonly NumericUpDown _numLayerAngle;
        private readonly TextBox _txtBlock;
        private readonly TextBox _txtLayerRing;
        private readonly CheckBox _chkRoundCaps;
        private readonly CheckBox _chkGroup;
        private readonly Label _lblPaletteHint;
        private readonly PictureBox _preview;
        /// <summary>
        /// Working copies of every ring layer, index 0 being the outermost, kept between one and
        /// three entries by EnsureLayerCount.
        /// </summary>
        private readonly List<SquareSummaryLayerOptions> _layers;
        /// <summary>
        /// Palette loaded from the stored summary-diagram style, or null when the built-in scheme
        /// is used; it is carried into the options as a copy.
        /// </summary>
        private List<string> _customPaletteHex;
        /// <summary>
        /// While true, preview redraws and the layer and scheme handlers do nothing, so
        /// programmatic control updates are not flushed back into _layers half-applied.
        /// </summary>
        private bool _suppressLayerUi;
        /// <summary>
        /// Index into _layers that the layer controls currently show; FlushLayerAt writes to this
        /// slot before the selection moves.
        /// </summary>
        private int _editLayerIndex;

        /// <summary>
        /// Stays null unless the generate button was clicked; it then holds a normalized copy built
        /// by ReadOptions.
        /// </summary>
        public SquareSummaryOptions ConfirmedOptions { get; private set; }

        public SquareSummaryOptionsForm(SquareSummaryOptions initial)
        {
            // Works on a clone so edits never touch the caller's object until the dialog confirms;
            // layers are cloned again so _layers does not share instances with opts.
            var opts = (initial ?? new SquareSummaryOptions()).Clone();
            opts.Normalize();
            _layers = new List<SquareSummaryLayerOptions>();
            foreach (var layer in opts.Layers)
                _layers.Add(layer.Clone());

            Text = "FireLorvara · 方形综述图";
            MinimumSize = new Size(980, 640);
            ClientSize = new Size(1040, 700);
            Padding = new Padding(16);
            Font = UiTheme.DefaultUiFont;
            ShowInTaskbar = true;
            DialogIconHelper.TryApplyFormIcon(this, "summary_diagram");
            UiTheme.ConfigureStandardDialog(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimizeBox = false;

            _numW = CreateDec(120, 1200, 10, (decimal)opts.WidthPt);
            _numH = CreateDec(100, 900, 10, (decimal)opts.HeightPt);
            _numSpacing = CreateDec(4, 80, 1, (decimal)opts.SpacingPt);
            _numCorner = CreateDec(0, 60, 1, (decimal)opts.CornerRadiusPt);
            _numCenter = CreateDec(40, 400, 2, (decimal)opts.CenterSizePt);
            _numThickness = CreateDec(8, 120, 1, (decimal)opts.RingThicknessPt);
            _numGap = CreateDec(0, 40, 1, (decimal)opts.GapWidthPt);
            _numRotation = CreateDec(-180, 180, 1, (decimal)opts.RotationDeg);
            _numLayers = CreateDec(1, 3, 1, opts.RingLayers);
            _numLayerGap = CreateDec(2, 40, 1, (decimal)opts.RingLayerGapPt);
            _cbScheme = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 220
            };
            _cbScheme.Items.AddRange(SummaryDiagramColorSchemeNames.All);
            var schemeIdx = (int)opts.ColorScheme;
            // The combo index is treated as the numeric value of SummaryDiagramColorScheme, so the
            // item order must match the enum; an out-of-range value falls back to the first item.
            _cbScheme.SelectedIndex = schemeIdx >= 0 && schemeIdx < _cbScheme.Items.Count ? schemeIdx : 0;

            _txtBlock = new TextBox
            {
                Text = opts.BlockText,
                Width = 220
            };
            _cboEditLayer = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 220
            };
            _numLayerThick = CreateDec(10, 100, 5, _layers[0].ThicknessPct);
            _numLayerAngle = CreateDec(-180, 180, 1, (decimal)_layers[0].AngleOffsetDeg);
            _txtLayerRing = new TextBox
            {
                Text = _layers[0].RingTexts,
                Width = 220
            };
            _chkRoundCaps = new CheckBox
            {
                Text = "环段圆钝头尾",
                AutoSize = true,
                Checked = opts.RoundedRingCaps
            };
            _chkGroup = new CheckBox
            {
                Text = "生成后组合",
                AutoSize = true,
                Checked = opts.GroupResult
            };
            // Copied so later edits to this list cannot change the incoming options.
            _customPaletteHex = opts.CustomPaletteHex != null
                ? new List<string>(opts.CustomPaletteHex)
                : null;
            _lblPaletteHint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 4, 0, 0),
                Text = FormatPaletteHint()
            };

            var btnLoadPalette = new Button
            {
                Text = "载入综述图色板",
                AutoSize = true,
                Margin = new Padding(0, 4, 8, 4)
            };
            btnLoadPalette.Click += (_, __) =>
            {
                // A missing store or a style without a custom palette leaves the current palette
                // and scheme untouched.
                var o = SummaryDiagramStyleStore.LoadOrDefault();
                if (o == null || !o.HasCustomPalette)
                {
                    MessageBox.Show(this, "圆形综述图尚无自定义色板。请先在配色系统点「写入综述图」。",
                        "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                _customPaletteHex = new List<string>(o.CustomPaletteHex);
                // Suppression keeps the scheme combo's own handler from clearing the palette that
                // was just loaded and skips the intermediate redraw; the preview is redrawn
                // explicitly once the label is updated.
                _suppressLayerUi = true;
                try
                {
                    _cbScheme.SelectedIndex = Math.Max(0, Math.Min(_cbScheme.Items.Count - 1, (int)o.ColorScheme));
                }
                finally
                {
                    _suppressLayerUi = false;
                }
                _lblPaletteHint.Text = FormatPaletteHint();
                DrawPreview();
            };

            _preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = System.Drawing.Color.FromArgb(250, 250, 252),
                Margin = new Padding(0),
                SizeMode = PictureBoxSizeMode.Zoom
            };

            // Every listed control redraws the preview on change; _numLayers and _txtLayerRing get
            // their own handlers below because they need extra work or a different event.
            void Refresh(object _, EventArgs __) => DrawPreview();
            foreach (Control c in new Control[]
            {
                _numW, _numH, _numSpacing, _numCorner, _numCenter, _numThickness,
                _numGap, _numRotation, _numLayerGap, _numLayerThick, _numLayerAngle,
                _cbScheme, _chkRoundCaps
            })
            {
                if (c is NumericUpDown nu)
                    nu.ValueChanged += Refresh;
                else if (c is ComboBox cb)
                    cb.SelectedIndexChanged += Refresh;
                else if (c is CheckBox ck)
                    ck.CheckedChanged += Refresh;
            }

            // Choosing a scheme by hand drops any loaded custom palette, so the preview and output
            // fall back to the built-in colors.
            _cbScheme.SelectedIndexChanged += (_, __) =>
            {
                if (_suppressLayerUi)
                    return;
                _customPaletteHex = null;
                _lblPaletteHint.Text = FormatPaletteHint();
            };

            // The edited layer is saved before the list is resized, so shrinking keeps the outer
            // layers' edits and new inner layers start from defaults.
            _numLayers.ValueChanged += (_, __) =>
            {
                FlushLayerAt(_editLayerIndex);
                EnsureLayerCount((int)_numLayers.Value);
                RebuildLayerCombo();
                DrawPreview();
            };
            // Selection changes raised by RebuildLayerCombo are ignored here because that method
            // already loads the layer itself.
            _cboEditLayer.SelectedIndexChanged += (_, __) =>
            {
                if (_suppressLayerUi)
                    return;
                FlushLayerAt(_editLayerIndex);
                _editLayerIndex = _cboEditLayer.SelectedIndex;
                LoadLayerUi(_editLayerIndex);
                DrawPreview();
            };
            // Typing in the ring text redraws the preview, which in turn flushes the text into the
            // current layer through ReadOptions.
            _txtLayerRing.TextChanged += (_, __) => DrawPreview();

            var gridLeftTop = CreateFormGrid();
            AddRow(gridLeftTop, "宽度（磅）", _numW);
            AddRow(gridLeftTop, "高度（磅）", _numH);
            AddRow(gridLeftTop, "块间距（磅）", _numSpacing);
            AddRow(gridLeftTop, "块圆角（磅）", _numCorner);
            AddRow(gridLeftTop, "中心环外径（磅）", _numCenter);
            AddRow(gridLeftTop, "环厚度基准（磅）", _numThickness);
            AddRow(gridLeftTop, "环层数", _numLayers);
            AddRow(gridLeftTop, "层间隙（磅）", _numLayerGap);
            AddRow(gridLeftTop, "环间隙（磅）", _numGap);
            AddRow(gridLeftTop, "环旋转 °", _numRotation);
            AddRow(gridLeftTop, "配色方案", _cbScheme);
            AddRow(gridLeftTop, "块内文字", _txtBlock);

            var gridLeftBottom = CreateFormGrid();
            AddRow(gridLeftBottom, "编辑环层", _cboEditLayer);
            AddRow(gridLeftBottom, "本层厚度 %", _numLayerThick);
            AddRow(gridLeftBottom, "本层角度偏移 °", _numLayerAngle);
            AddRow(gridLeftBottom, "本层文字(;分隔)", _txtLayerRing);

            var leftStack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Top,
                Padding = new Padding(4)
            };
            leftStack.Controls.Add(UiTheme.CreateSectionTitle("结构参数"));
            leftStack.Controls.Add(gridLeftTop);
            leftStack.Controls.Add(UiTheme.CreateSectionTitle("分层参数（同综述图）"));
            leftStack.Controls.Add(gridLeftBottom);
            leftStack.Controls.Add(_lblPaletteHint);
            leftStack.Controls.Add(btnLoadPalette);
            leftStack.Controls.Add(_chkRoundCaps);
            leftStack.Controls.Add(_chkGroup);
            leftStack.Controls.Add(new Label
            {
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0),
                Text = "多层默认开口对齐。若要错开，调「本层角度偏移」。环间隙按最外层换算等角，内外开口一致。"
            });
            // Fills the layer combo and loads layer 0 into the layer controls; it must run after
            // those controls exist.
            RebuildLayerCombo();

            var leftScroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(0),
                BackColor = System.Drawing.Color.Transparent
            };
            leftScroll.Controls.Add(leftStack);

            var leftCard = UiTheme.CreateFillCard();
            leftCard.Margin = new Padding(0, 0, 8, 0);
            leftCard.Controls.Add(leftScroll);

            var previewCard = UiTheme.CreateFillCard();
            previewCard.Margin = new Padding(8, 0, 0, 0);
            var previewStack = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(4),
                Margin = new Padding(0)
            };
            previewStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            previewStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            previewStack.Controls.Add(UiTheme.CreateSectionTitle("预览"), 0, 0);
            previewStack.Controls.Add(_preview, 0, 1);
            previewCard.Controls.Add(previewStack);

            var body = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 440));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            body.Controls.Add(leftCard, 0, 0);
            body.Controls.Add(previewCard, 1, 0);

            var btnOk = new Button { Text = "生成", Width = 110, Height = 36 };
            var btnCancel = new Button
            {
                Text = "取消",
                Width = 96,
                Height = 36,
                DialogResult = DialogResult.Cancel
            };
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            // Reads the options before setting DialogResult, because setting it to OK closes the
            // form.
            btnOk.Click += (_, __) =>
            {
                ConfirmedOptions = ReadOptions();
                DialogResult = DialogResult.OK;
            };

            var buttonRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 8, 0, 0)
            };
            buttonRow.Controls.Add(btnCancel);
            buttonRow.Controls.Add(btnOk);

            var shell = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            shell.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            shell.Controls.Add(UiTheme.CreateTextDialogHeader(
                "方形综述图",
                "2×2 圆角块围中心分割环箭头；可设多层同心环。"), 0, 0);
            shell.Controls.Add(body, 0, 1);
            shell.Controls.Add(buttonRow, 0, 2);
            Controls.Add(shell);

            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);

            foreach (var nup in new[]
            {
                _numW, _numH, _numSpacing, _numCorner, _numCenter, _numThickness,
                _numGap, _numRotation, _numLayers, _numLayerGap, _numLayerThick, _numLayerAngle
            })
                UiTheme.StyleNumericUpDown(nup);
            UiTheme.StyleComboBox(_cbScheme);
            UiTheme.StyleComboBox(_cboEditLayer);
            UiTheme.StyleCheckBox(_chkRoundCaps);
            UiTheme.StyleCheckBox(_chkGroup);

            StartPosition = FormStartPosition.CenterScreen;
            // Deferred with BeginInvoke so the first preview is drawn after the form is shown and
            // the picture box has its handle and final layout.
            Shown += (_, __) => BeginInvoke(new Action(DrawPreview));
            ResizeEnd += (_, __) => DrawPreview();
            // Redraws while resizing only once the preview area is at least 80×80 pixels.
            _preview.SizeChanged += (_, __) =>
            {
                if (_preview.ClientSize.Width >= 80 && _preview.ClientSize.Height >= 80)
                    DrawPreview();
            };
        }

        /// <summary>
        /// Copies the layer controls into _layers[idx]; an out-of-range index does nothing.
        /// </summary>
        private void FlushLayerAt(int idx)
        {
            if (idx < 0 || idx >= _layers.Count)
                return;
            _layers[idx].ThicknessPct = (int)_numLayerThick.Value;
            _layers[idx].AngleOffsetDeg = (float)_numLayerAngle.Value;
            // Blank ring text becomes four placeholder entries separated by semicolons; other text
            // is stored trimmed.
            _layers[idx].RingTexts = string.IsNullOrWhiteSpace(_txtLayerRing.Text)
                ? "ADD TEXT;ADD TEXT;ADD TEXT;ADD TEXT"
                : _txtLayerRing.Text.Trim();
        }

        /// <summary>
        /// Uses the tracked edit index, falling back to the combo selection when the index is
        /// negative.
        /// </summary>
        private void FlushCurrentLayer() => FlushLayerAt(_editLayerIndex >= 0 ? _editLayerIndex : _cboEditLayer.SelectedIndex);

        /// <summary>
        /// Clamps to 1..3, appends default layers at the inner end or removes layers from the inner
        /// end; for example going from 3 to 2 drops _layers[2].
        /// </summary>
        private void EnsureLayerCount(int count)
        {
            count = Math.Max(1, Math.Min(3, count));
            while (_layers.Count < count)
                _layers.Add(new SquareSummaryLayerOptions());
            while (_layers.Count > count)
                _layers.RemoveAt(_layers.Count - 1);
        }

        /// <summary>
        /// Refills the layer combo with one entry per layer, tagged outer for index 0, inner for
        /// the last and middle otherwise, then reselects the earlier index clamped to the new
        /// count.
        /// </summary>
        private void RebuildLayerCombo()
        {
            _suppressLayerUi = true;
            try
            {
                // No selection (-1) is treated as 0 so the first layer is chosen after a rebuild.
                var prev = Math.Max(0, _cboEditLayer.SelectedIndex);
                _cboEditLayer.Items.Clear();
                for (var i = 0; i < _layers.Count; i++)
                {
                    // With a single layer the outer tag wins because index 0 is tested first.
                    var tag = i == 0 ? "外" : i == _layers.Count - 1 ? "内" : "中";
                    _cboEditLayer.Items.Add("第 " + (i + 1) + " 层（" + tag + "）");
                }

                if (_cboEditLayer.Items.Count == 0)
                    return;
                // Shrinking from 3 layers while editing layer 3 selects layer 2; the selection
                // change is ignored by the combo handler, so the layer is loaded here.
                _cboEditLayer.SelectedIndex = Math.Min(prev, _cboEditLayer.Items.Count - 1);
                _editLayerIndex = _cboEditLayer.SelectedIndex;
                LoadLayerUi(_editLayerIndex);
            }
            finally
            {
                _suppressLayerUi = false;
            }
        }

        /// <summary>
        /// Shows _layers[idx] in the layer controls while redraws are suppressed, so the
        /// value-changed events cannot flush a mix of old and new values.
        /// </summary>
        private void LoadLayerUi(int idx)
        {
            if (idx < 0 || idx >= _layers.Count)
                return;
            _suppressLayerUi = true;
            try
            {
                var layer = _layers[idx];
                // Stored values are clamped into each control's range, because NumericUpDown
                // throws when Value is set outside Minimum..Maximum; a stored 150 % shows as 100.
                _numLayerThick.Value = Math.Max(_numLayerThick.Minimum, Math.Min(_numLayerThick.Maximum, layer.ThicknessPct));
                _numLayerAngle.Value = Math.Max(_numLayerAngle.Minimum, Math.Min(_numLayerAngle.Maximum, (decimal)layer.AngleOffsetDeg));
                _txtLayerRing.Text = layer.RingTexts ?? string.Empty;
            }
            finally
            {
                _suppressLayerUi = false;
            }
        }

        /// <summary>
        /// Builds a new options object from every control and the layer list and normalizes it. It
        /// also flushes the current layer and resizes _layers, so calling it changes the form's
        /// state as well.
        /// </summary>
        private SquareSummaryOptions ReadOptions()
        {
            FlushCurrentLayer();
            EnsureLayerCount((int)_numLayers.Value);
            var o = new SquareSummaryOptions
            {
                WidthPt = (float)_numW.Value,
                HeightPt = (float)_numH.Value,
                SpacingPt = (float)_numSpacing.Value,
                CornerRadiusPt = (float)_numCorner.Value,
                CenterSizePt = (float)_numCenter.Value,
                RingThicknessPt = (float)_numThickness.Value,
                GapWidthPt = (float)_numGap.Value,
                RotationDeg = (float)_numRotation.Value,
                RingLayers = (int)_numLayers.Value,
                RingLayerGapPt = (float)_numLayerGap.Value,
                RoundedRingCaps = _chkRoundCaps.Checked,
                GroupResult = _chkGroup.Checked,
                BlockText = _txtBlock.Text,
                ColorScheme = (SummaryDiagramColorScheme)(_cbScheme.SelectedIndex >= 0 ? _cbScheme.SelectedIndex : 0),
                CustomPaletteHex = _customPaletteHex != null ? new List<string>(_customPaletteHex) : null,
                Layers = new List<SquareSummaryLayerOptions>()
            };
            foreach (var layer in _layers)
                o.Layers.Add(layer.Clone());
            // Normalize runs last so the returned object follows the same rules as the options the
            // form was opened with.
            o.Normalize();
            return o;
        }

        /// <summary>
        /// Describes either the custom palette with its color count or the built-in scheme.
        /// </summary>
        private string FormatPaletteHint()
        {
            if (_customPaletteHex != null && _customPaletteHex.Count > 0)
                return "自定义色板 " + _customPaletteHex.Count + " 色：同角位同色相，环层外亮内暗。";
            return "当前为内置配色。可用「载入综述图色板」或配色系统「写入综述图」。";
        }

        /// <summary>
        /// Renders a 520-pixel-wide approximation of the diagram into a new bitmap, replaces the
        /// picture box image and disposes the previous image. It runs only when the preview handle
        /// exists and redraws are not suppressed.
        /// </summary>
        private void DrawPreview()
        {
            if (_preview == null || !_preview.IsHandleCreated || _suppressLayerUi)
                return;
            // Going through ReadOptions means the preview always uses the same normalized values
            // that the generate button would return.
            var o = ReadOptions();
            // Bitmap height follows the diagram's aspect ratio, limited to 0.35..2.5; for example
            // 400×300 pt gives 0.75 and a 390-pixel height, with at least 200 pixels.
            var aspect = Math.Max(0.35f, Math.Min(2.5f, o.HeightPt / Math.Max(1f, o.WidthPt)));
            const int pw = 520;
            var ph = Math.Max(200, (int)Math.Round(pw * aspect));
            var bmp = new Bitmap(pw, ph);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(250, 250, 252));
                g.SmoothingMode = SmoothingMode.AntiAlias;
                const float pad = 18f;
                var cw = pw - pad * 2;
                var ch = ph - pad * 2;
                // Uniform fit inside an 18-pixel margin; for 400×300 pt on 520×390 pixels this is
                // min(484/400, 354/300) ≈ 1.18 pixels per point.
                var scale = Math.Min(cw / Math.Max(1f, o.WidthPt), ch / Math.Max(1f, o.HeightPt));
                var w = o.WidthPt * scale;
                var h = o.HeightPt * scale;
                var x0 = (pw - w) * 0.5f;
                var y0 = (ph - h) * 0.5f;
                var sp = o.SpacingPt * scale;
                // Each block takes half of what is left after one spacing gap across and one down.
                var bw = (w - sp) * 0.5f;
                var bh = (h - sp) * 0.5f;
                var radius = Math.Max(0f, o.CornerRadiusPt * scale);
                var cx = x0 + w * 0.5f;
                var cy = y0 + h * 0.5f;
                var centerR = o.CenterSizePt * 0.5f * scale;
                // The blocks are cut by a circle larger than the center ring by three quarters of
                // the spacing, with at least 4 pixels of clearance.
                var hole = Math.Max(4f, sp * 0.75f);
                var cut = centerR + hole;

                // Block colors come from the innermost ring layer's sector colors, block index b
                // matching sector b.
                var block = new Color[4];
                var innerMost = Math.Max(0, o.RingLayers - 1);
                for (var b = 0; b < 4; b++)
                    block[b] = o.ResolveSectorColor(b, innerMost);

                // Order is top-left, top-right, bottom-left, bottom-right.
                var corners = new[]
                {
                    (x: x0, y: y0),
                    (x: x0 + bw + sp, y: y0),
                    (x: x0, y: y0 + bh + sp),
                    (x: x0 + bw + sp, y: y0 + bh + sp)
                };
                // Each block is filled as its rounded rectangle minus the central circle, so
                // blocks stop short of the ring.
                using (var hercHole = new GraphicsPath())
                {
                    hercHole.AddEllipse(cx - cut, cy - cut, cut * 2f, cut * 2f);
                    for (var bi = 0; bi < 4; bi++)
                    {
                        var (bx, by) = corners[bi];
                        using (var p = RoundedRectPath(bx, by, bw, bh, radius))
                        {
                            using (var region = new Region(p))
                            {
                                region.Exclude(hercHole);
                                using (var brush = new SolidBrush(block[bi]))
                                    g.FillRegion(brush, region);
                            }
                        }
                    }
                }

                o.EnsureLayers();
                // The first layer's outer radius is the center radius; each later layer starts
                // inside the previous one's inner edge minus the layer gap.
                var innerFloor = centerR;
                float? prevMid = null;
                for (var layerIdx = 0; layerIdx < o.RingLayers; layerIdx++)
                {
                    var layer = o.Layers[layerIdx];
                    // Layers stop once the outer radius drops below 8 pixels, so small centers
                    // show fewer layers than requested.
                    var outerR = innerFloor;
                    if (outerR < 8f)
                        break;
                    // Band width is the base thickness scaled by the layer percentage, clamped to
                    // 4 pixels up to 42 % of the outer radius; 30 pt × 1.18 × 100 % ≈ 35.4 pixels,
                    // under the 39.6 limit of a 94.4-pixel outer radius.
                    var bandBase = o.RingThicknessPt * scale * (layer.ThicknessPct / 100f);
                    bandBase = Math.Max(4f, Math.Min(bandBase, outerR * 0.42f));
                    var innerR = Math.Max(2f, outerR - bandBase);
                    // prevMid keeps the first (outermost) layer's middle radius for every later
                    // layer.
                    var rMid = (innerR + outerR) * 0.5f;
                    if (prevMid == null)
                        prevMid = rMid;
                    // The linear gap shrinks in proportion to the layer's middle radius, which
                    // keeps the angular gap equal on every layer and lines up the openings.
                    var gapPx = o.GapWidthPt * scale;
                    if (prevMid.Value > 1f)
                        gapPx *= rMid / prevMid.Value;

                    var ringWidth = Math.Max(2f, outerR - innerR);
                    var secSpan = 360f / 4f;
                    // Gap width turned into degrees at the middle radius and capped at 55 % of a
                    // 90° quarter; 10 pixels at a radius of 100 gives about 5.73°. Each segment is
                    // trimmed by half of it at both ends.
                    var halfDeg = (float)(gapPx / Math.Max(1.0, rMid) * 180.0 / Math.PI);
                    halfDeg = Math.Min(Math.Max(0f, halfDeg), secSpan * 0.55f);
                    var baseHalf = halfDeg * 0.5f;
                    var secDeg = secSpan;
                    var roundR = o.RoundedRingCaps
                        ? Math.Max(2f, bandBase * 0.55f)
                        : 0f;

                    // With rounded caps, the trim is reduced by about half the cap's angular
                    // reach, so segments start and end closer to the quarter boundaries.
                    if (o.RoundedRingCaps)
                    {
                        var roundDeg = (float)(ringWidth * 0.5 / Math.Max(6.0, rMid) * 180.0 / Math.PI);
                        roundDeg = Math.Max(1f, Math.Min(roundDeg * 1.08f, secDeg * 0.32f));
                        var roundScale = Math.Max(0.55f, Math.Min(1f, roundR / Math.Max(6f, ringWidth * 0.22f)));
                        baseHalf -= roundDeg * roundScale * 0.5f;
                    }

                    // Angular depth of the arrow tip and tail notch; with halfDeg 5.73° it is
                    // about 3.29°.
                    var wingEnd = Math.Max(halfDeg * 0.55f, halfDeg * 0.5f * 1.15f);
                    // Global rotation plus this layer's own offset; every segment of the layer is
                    // shifted by it.
                    var trimmedGap = o.RotationDeg + layer.AngleOffsetDeg;
                    for (var i = 0; i < 4; i++)
                    {
                        // Segment i covers quarter i minus the trim at both ends; segments shorter
                        // than 1° and empty chevrons are skipped.
                        var a0 = trimmedGap + i * secDeg + baseHalf;
                        var a1 = trimmedGap + (i + 1) * secDeg - baseHalf;
                        if (a1 - a0 < 1f)
                            continue;
                        var pts = BuildPreviewChevron(cx, cy, innerR, outerR, rMid, a0, a1, wingEnd, roundR);
                        if (pts.Length < 3)
                            continue;
                        using (var brush = new SolidBrush(o.ResolveSectorColor(i, layerIdx)))
                            g.FillPolygon(brush, pts);
                    }
                    // The next layer's outer radius sits one layer gap inside this layer's inner
                    // radius.
                    innerFloor = innerR - o.RingLayerGapPt * scale;
                }
            }

            // The old image is disposed only after it has been replaced, so the picture box never
            // holds a disposed bitmap.
            var old = _preview.Image;
            _preview.Image = bmp;
            old?.Dispose();
        }

        /// <summary>
        /// Builds a rectangle with four quarter-circle corners; the radius is limited to half the
        /// shorter side, and below half a pixel a plain rectangle is returned.
        /// </summary>
        private static GraphicsPath RoundedRectPath(float x, float y, float w, float h, float r)
        {
            var path = new GraphicsPath();
            r = Math.Max(0f, Math.Min(r, Math.Min(w, h) * 0.5f));
            if (r < 0.5f)
            {
                path.AddRectangle(new RectangleF(x, y, w, h));
                return path;
            }

            // Corners are drawn clockwise from top-left, each arc in a box twice the radius wide.
            var d = r * 2f;
            path.AddArc(x, y, d, d, 180f, 90f);
            path.AddArc(x + w - d, y, d, d, 270f, 90f);
            path.AddArc(x + w - d, y + h - d, d, d, 0f, 90f);
            path.AddArc(x, y + h - d, d, d, 90f, 90f);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Returns the outline of one ring segment as an arrow. The tail at a0 has a notch pointing
        /// into the segment at the middle radius, and the head comes to a point at a1 on the middle
        /// radius. Outer and inner edges are each sampled with 17 points between the notch and head
        /// angles. When roundRadius is at least 0.8, the head and notch become arcs built by
        /// AppendCap.
        /// </summary>
        private static PointF[] BuildPreviewChevron(
            float cx,
            float cy,
            float rIn,
            float rOut,
            float rMid,
            float a0,
            float a1,
            float tip,
            float roundRadius)
        {
            var pts = new List<(float x, float y)>();
            var span = a1 - a0;
            var ring = Math.Max(2f, rOut - rIn);
            var round = roundRadius >= 0.8f;
            var looseTargetDeg = (float)(ring * 0.5 / Math.Max(6.0, rMid) * 180.0 / Math.PI);
            // Rounded reach is half the band width turned into degrees at the middle radius,
            // raised by 8 %, capped at 32 % of the span and never below tip.
            looseTargetDeg = Math.Max(tip, Math.Min(looseTargetDeg * 1.08f, span * 0.32f));

            var roundScale = round
                ? Math.Max(0.55f, Math.Min(1f, roundRadius / Math.Max(6f, ring * 0.22f)))
                : 0f;
            var blend = round ? roundScale : 0f;
            // Blends from the plain tip depth toward the rounded reach by roundScale, which is
            // 0.55..1; without rounding the reach is just tip.
            var sqReachDeg = tip + (looseTargetDeg - tip) * blend;
            var looseReachDeg = round ? sqReachDeg : tip;
            float end = a1 - looseReachDeg;
            var start = a0 + looseReachDeg;
            // If the head and notch reach would overlap, or leave less than half a degree between
            // them, no polygon is returned and the caller skips the segment.
            if (end <= start + 0.5f)
                return Array.Empty<PointF>();

            // The outline starts at the outer corner of the tail and runs along the outer edge
            // toward the head.
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rOut, a0, out var ox0, out var oy0);
            pts.Add((ox0, oy0));
            for (var i = 0; i <= 16; i++)
            {
                var aa = start + (end - start) * i / 16f;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rOut, aa, out var ox, out var oy);
                pts.Add((ox, oy));
            }

            // Head points: outer wing at end, apex on the middle radius at a1, inner wing at end.
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rOut, end, out var mxOut, out var myOut);
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rMid, a1, out var tx, out var ty);
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rIn, end, out var mxIn, out var myIn);
            // The rounded head replaces the apex with an arc from the outer wing to the inner wing
            // that bulges toward a1; the first arc point is skipped because the outer edge loop
            // already added that wing.
            if (round)
            {
                var roundness = blend;
                AppendCap(pts, (mxOut, myOut), (tx, ty), (mxIn, myIn), roundness, true);
            }
            else
            {
                pts.Add((tx, ty));
                pts.Add((mxIn, myIn));
            }

            // The inner edge is walked backwards so the polygon outline does not cross itself.
            for (var i = 16; i >= 0; i--)
            {
                var aa = start + (end - start) * i / 16f;
                SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rIn, aa, out var ox, out var oy);
                pts.Add((ox, oy));
            }

            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rIn, a0, out var ix0, out var iy0);
            pts.Add((ix0, iy0));

            // The tail notch apex lies on the middle radius at the start angle, inside the
            // segment's a0 edge.
            SummaryDiagramGeometry.PolarFromClockwiseTop(cx, cy, rMid, start, out var cxS, out var cyS);
            if (round)
            {
                var roundness = blend;
                // The tail arc runs from the inner a0 corner to the first point of the outline,
                // which closes the shape with a rounded notch.
                AppendCap(pts, (ix0, iy0), (cxS, cyS), pts[0], roundness, true);
            }
            else
            {
                pts.Add((cxS, cyS));
            }

            var result = new PointF[pts.Count];
            for (var i = 0; i < pts.Count; i++)
                result[i] = new PointF(pts[i].x, pts[i].y);
            return result;
        }

        /// <summary>
        /// Appends points of a circular arc from wingA to wingB on the apex side of the chord
        /// between them, using 14 steps. Wings closer together than one pixel fall back to the
        /// straight apex.
        /// </summary>
        private static void AppendCap(
            List<(float x, float y)> dest,
            (float x, float y) wingA,
            (float x, float y) apex,
            (float x, float y) wingB,
            float roundness,
            bool skipFirst)
        {
            var dx = wingB.x - wingA.x;
            var dy = wingB.y - wingA.y;
            var chord = Math.Sqrt(dx * dx + dy * dy);
            if (chord < 1.0)
            {
                if (!skipFirst)
                    dest.Add(wingA);
                dest.Add(apex);
                dest.Add(wingB);
                return;
            }

            // Perpendicular unit vector of the chord, flipped when needed so that it points toward
            // the apex.
            var halfChord = (float)(chord * 0.5);
            var chordMidX = (wingA.x + wingB.x) * 0.5f;
            var chordMidY = (wingA.y + wingB.y) * 0.5f;
            var perpX = (float)(-dy / chord);
            var perpY = (float)(dx / chord);
            var toApexX = apex.x - chordMidX;
            var toApexY = apex.y - chordMidY;
            if (perpX * toApexX + perpY * toApexY < 0f)
            {
                perpX = -perpX;
                perpY = -perpY;
            }

            // Arc angle runs from 0.7π at roundness 0 to π at roundness 1. At π the radius equals
            // half the chord and the center is the chord midpoint, giving a semicircle. At 0.7π
            // the radius is about 1.12 × half the chord and the center sits about 0.51 × half the
            // chord behind the chord.
            var stay = Math.PI * (0.7 + 0.3 * Math.Max(0f, Math.Min(1f, roundness)));
            var half = stay * 0.5;
            var sinHalf = Math.Sin(half);
            if (sinHalf < 1e-4)
            {
                dest.Add(wingB);
                return;
            }

            // Radius and center follow from the chord subtending the chosen arc angle; the center
            // is placed on the side away from the apex.
            var radius = halfChord / (float)sinHalf;
            var offset = radius * (float)Math.Cos(half);
            var cx = chordMidX - perpX * offset;
            var cy = chordMidY - perpY * offset;
            var startAng = Math.Atan2(wingA.y - cy, wingA.x - cx);
            var endAng = Math.Atan2(wingB.y - cy, wingB.x - cx);
            var apexAng = Math.Atan2(apex.y - cy, apex.x - cx);

            // Sweep is first normalized into (-π, π] to take the short way round.
            var sweep = endAng - startAng;
            while (sweep <= -Math.PI)
                sweep += 2.0 * Math.PI;
            while (sweep > Math.PI)
                sweep -= 2.0 * Math.PI;
            var arcMid = startAng + sweep * 0.5;
            // If the opposite sweep has its midpoint closer to the apex direction, it is used
            // instead, so the arc always bulges toward the apex.
            var altSweep = sweep > 0 ? sweep - 2 * Math.PI : sweep + 2 * Math.PI;
            if (Math.Abs(Norm(startAng + altSweep * 0.5 - apexAng)) < Math.Abs(Norm(arcMid - apexAng)))
                sweep = altSweep;

            const int steps = 14;
            // With skipFirst the starting point is left out because the caller has already added
            // wingA.
            for (var i = skipFirst ? 1 : 0; i <= steps; i++)
            {
                var u = i / (double)steps;
                var ang = startAng + sweep * u;
                dest.Add((cx + (float)(radius * Math.Cos(ang)), cy + (float)(radius * Math.Sin(ang))));
            }
        }

        /// <summary>
        /// Wraps an angle in radians into (-π, π].
        /// </summary>
        private static double Norm(double a)
        {
            while (a <= -Math.PI)
                a += 2.0 * Math.PI;
            while (a > Math.PI)
                a -= 2.0 * Math.PI;
            return a;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value, and the value is clamped, so an out-of-range
        /// initial value cannot throw; one decimal place is shown only for increments below 1.
        /// </summary>
        private static NumericUpDown CreateDec(decimal min, decimal max, decimal inc, decimal value)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = inc,
                DecimalPlaces = inc < 1 ? 1 : 0,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 100
            };
        }

        /// <summary>
        /// Two-column grid: labels sized to their text, editors filling the rest.
        /// </summary>
        private static TableLayoutPanel CreateFormGrid()
        {
            return new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 2,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 4),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
        }

        private static void AddRow(TableLayoutPanel grid, string label, Control editor)
        {
            // RowCount++ yields the old count, which is the index of the row being added.
            var row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 12, 4)
            }, 0, row);
            editor.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(editor, 1, row);
        }
    }
}
