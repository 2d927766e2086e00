/*
 * Runs a dialog that edits a private copy of CoreShellOptions and shows a rendered preview that
 * follows each change. The constructor builds paired slider and number controls, a scrolling
 * settings column and a preview column, then wires events only after every control holds its
 * starting value. Every edit goes through SyncFromUi, which copies all control values into
 * _working in one pass, and then RefreshPreview renders _working again. The _suspend flag is
 * raised whenever code itself writes to controls, so their change handlers return early instead of
 * syncing half-updated values. UserOptions keeps the starting clone unless the generate button is
 * clicked, which replaces it with a clone of the current state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services.CoreShell;

namespace EVNERIA.UI
{
    internal sealed class CoreShellOptionsForm : Form
    {
        /// <summary>
        /// The options being edited live; it never refers to the caller's object, because it is
        /// either a clone of the initial value or a new default.
        /// </summary>
        private readonly CoreShellOptions _working;
        private readonly PictureBox _preview;
        private readonly Panel _previewHost;
        private readonly RadioButton _styleQuarter, _styleEighth, _styleConvex;
        private readonly RadioButton _contentShellOnly, _contentShellAndCore;
        /// <summary>
        /// Each TrackBar is paired with the NumericUpDown of the same name, and BindTrack keeps
        /// each pair in step; _outline holds tenths of a point.
        /// </summary>
        private TrackBar _outerDia, _layers, _thickness, _opening, _aperture, _coreSize, _depth, _outline;
        private NumericUpDown _outerDiaNum, _layersNum, _thicknessNum, _openingNum, _apertureNum, _coreSizeNum, _depthNum, _outlineNum;
        private TrackBar _vEllW, _vEllH, _hEllW, _hEllH, _vOff, _hOff;
        private NumericUpDown _vEllWNum, _vEllHNum, _hEllWNum, _hEllHNum, _vOffNum, _hOffNum;
        private Button _outerColor, _wallColor, _coreColor;
        private CheckBox _showOutline, _groupAfter;
        /// <summary>
        /// Kept in fields so RefreshCoreVisibility can hide or show the core-only rows.
        /// </summary>
        private Control _coreSizeRow, _coreColorRow;
        /// <summary>
        /// True while code is writing to controls; each change handler returns at once when it is
        /// set, which stops one programmatic write from triggering a sync and a re-render.
        /// </summary>
        private bool _suspend;

        /// <summary>
        /// Starts as a normalized clone of the initial options, so a cancelled dialog still returns
        /// usable values; only the generate button overwrites it.
        /// </summary>
        public CoreShellOptions UserOptions { get; private set; }

        public CoreShellOptionsForm(CoreShellOptions initial)
        {
            // A null argument falls back to the store's defaults; cloning keeps the caller's
            // object untouched by edits made in the dialog.
            _working = initial != null ? initial.Clone() : CoreShellStyleStore.CreateDefault();
            _working.Normalize();
            // A separate clone, so later edits to _working do not leak into UserOptions before the
            // user confirms.
            UserOptions = _working.Clone();

            Text = "核壳结构";
            UiTheme.ConfigureStandardDialog(this, false);
            FormBorderStyle = FormBorderStyle.Sizable;
            MaximizeBox = true;
            Width = 1080;
            Height = 760;
            MinimumSize = new Size(960, 680);

            _preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(250, 250, 248)
            };
            _previewHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 4, 0, 8),
                MinimumSize = new Size(420, 420)
            };
            _previewHost.Controls.Add(_preview);

            // Quarter is created checked here, but ApplyStyleToRadios below sets the real state
            // from _working.
            _styleQuarter = MakeRadio("1/4 球壳", true);
            _styleEighth = MakeRadio("1/8 球壳", false);
            _styleConvex = MakeRadio("凸面壳层", false);
            ApplyStyleToRadios(_working.Style);

            _contentShellOnly = MakeRadio("只显示球壳", false);
            _contentShellAndCore = MakeRadio("球壳和球", false);
            ApplyContentToRadios(_working.Content);

            // MakeTrack clamps each starting value into the slider range, and the int casts
            // truncate, so 120.7 pt starts as 120.
            MakeTrack(out _outerDia, out _outerDiaNum, 40, 600, (int)_working.OuterDiameterPt);
            MakeTrack(out _layers, out _layersNum, 1, 4, _working.ShellLayerCount);
            MakeTrack(out _thickness, out _thicknessNum, 4, 45, (int)_working.TotalShellThicknessPercent);
            MakeTrack(out _opening, out _openingNum, 0, 359, (int)_working.OpeningDirectionDeg);
            // The aperture has no field of its own in the options; its starting value is resolved
            // from _working and rounded, and SyncFromUi turns it back into the two ellipse
            // rotations.
            MakeTrack(out _aperture, out _apertureNum, 28, 150, (int)Math.Round(CoreShellGeometry.ResolveApertureDeg(_working)));
            MakeTrack(out _coreSize, out _coreSizeNum, 10, 85, (int)_working.InnerCoreSizePercent);
            MakeTrack(out _depth, out _depthNum, 0, 100, (int)_working.DepthFeelPercent);
            // The slider works in tenths of a point, so 0.5 pt becomes 5 and the 0..60 range
            // covers 0 to 6.0 pt; SyncFromUi divides by 10 again.
            MakeTrack(out _outline, out _outlineNum, 0, 60, (int)Math.Round(_working.OutlineWeightPt * 10));

            MakeTrack(out _vEllW, out _vEllWNum, 10, 95, (int)_working.VertEllipseWidthPercent);
            MakeTrack(out _vEllH, out _vEllHNum, 10, 95, (int)_working.VertEllipseHeightPercent);
            MakeTrack(out _hEllW, out _hEllWNum, 10, 95, (int)_working.HorizEllipseWidthPercent);
            MakeTrack(out _hEllH, out _hEllHNum, 10, 95, (int)_working.HorizEllipseHeightPercent);
            MakeTrack(out _vOff, out _vOffNum, 0, 90, (int)_working.VertSectorOffsetPercent);
            MakeTrack(out _hOff, out _hOffNum, 0, 90, (int)_working.HorizSectorOffsetPercent);

            // Each color button keeps its hex string in Tag, and SyncFromUi reads Tag rather than
            // BackColor.
            _outerColor = MakeColorButton(_working.OuterShellHex);
            _wallColor = MakeColorButton(_working.InnerWallHex);
            _coreColor = MakeColorButton(_working.CoreHex);
            _showOutline = new CheckBox { Text = "显示轮廓", AutoSize = true, Checked = _working.ShowOutline };
            _groupAfter = new CheckBox { Text = "生成后组合", AutoSize = true, Checked = _working.GroupAfterGenerate };
            UiTheme.StyleCheckBox(_showOutline);
            UiTheme.StyleCheckBox(_groupAfter);

            // The settings table sizes itself to its content, and this panel scrolls when the
            // table is taller than the window.
            var scroll = new Panel { AutoScroll = true, Dock = DockStyle.Fill, Padding = new Padding(4, 0, 12, 0) };
            var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Padding = new Padding(2), Width = 460 };
            panel.Controls.Add(SectionLabel("结构样式"));
            panel.Controls.Add(RadioRow(_styleQuarter, _styleEighth, _styleConvex));
            panel.Controls.Add(HintLabel("决定基准开口大小：1/4≈90°，1/8≈45°，凸面≈120°。"));

            panel.Controls.Add(SectionLabel("显示内容"));
            panel.Controls.Add(RadioRow(_contentShellOnly, _contentShellAndCore));
            panel.Controls.Add(HintLabel("球壳含外壳+切面+内壁；「球壳和球」额外生成内核圆。"));

            panel.Controls.Add(SectionLabel("基本尺寸"));
            panel.Controls.Add(Row("外径 (pt)", _outerDia, _outerDiaNum));
            panel.Controls.Add(Row("壳层数量", _layers, _layersNum));
            panel.Controls.Add(Row("总壳厚度 %", _thickness, _thicknessNum));
            panel.Controls.Add(HintLabel("厚度↑ → 内壁（橙色）缩小；16% 对齐大可导出件。"));
            panel.Controls.Add(Row("开口方向 °", _opening, _openingNum));
            panel.Controls.Add(HintLabel("整体旋转，不改变开口张角。"));
            panel.Controls.Add(Row("开口张角 °", _aperture, _apertureNum));
            panel.Controls.Add(HintLabel("决口张开角度；决定两条切射线夹角，切面装在切边上。"));
            panel.Controls.Add(Row("立体深度 %", _depth, _depthNum));
            panel.Controls.Add(HintLabel("切面沿开口径向的假三维纵深。"));

            panel.Controls.Add(SectionLabel("咬口轴长 / 扇区偏移"));
            panel.Controls.Add(Row("纵切面宽度 %", _vEllW, _vEllWNum));
            panel.Controls.Add(Row("纵切面高度 %", _vEllH, _vEllHNum));
            panel.Controls.Add(Row("横切面宽度 %", _hEllW, _hEllWNum));
            panel.Controls.Add(Row("横切面高度 %", _hEllH, _hEllHNum));
            panel.Controls.Add(Row("纵向扇形偏移 %", _vOff, _vOffNum));
            panel.Controls.Add(Row("横向扇形偏移 %", _hOff, _hOffNum));

            // The core size row is built before it is added so the field can be used by
            // RefreshCoreVisibility.
            _coreSizeRow = Row("内球大小 %", _coreSize, _coreSizeNum);
            panel.Controls.Add(SectionLabel("内核与外观"));
            panel.Controls.Add(_coreSizeRow);
            panel.Controls.Add(Row("轮廓×0.1pt", _outline, _outlineNum));
            panel.Controls.Add(ColorRow("外壳颜色", _outerColor));
            panel.Controls.Add(ColorRow("内壁颜色", _wallColor));
            _coreColorRow = ColorRow("内球颜色", _coreColor);
            panel.Controls.Add(_coreColorRow);
            panel.Controls.Add(_showOutline);
            panel.Controls.Add(_groupAfter);
            scroll.Controls.Add(panel);

            // DialogResult.None stops the button from closing the form by itself, so the click
            // handler can sync and clone first; cancel closes with UserOptions left at the
            // starting clone.
            var ok = new Button { Text = "生成", DialogResult = DialogResult.None };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            ok.Click += delegate
            {
                // Syncing again right before the clone makes the returned options match the
                // controls exactly as they stand.
                SyncFromUi();
                UserOptions = _working.Clone();
                DialogResult = DialogResult.OK;
                Close();
            };
            var bottom = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Dock = DockStyle.Bottom,
                Padding = new Padding(0, 4, 0, 0)
            };
            bottom.Controls.Add(ok);
            bottom.Controls.Add(cancel);

            // Three rows: the section title, the preview taking all remaining height, and the
            // button bar.
            var right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(4, 0, 0, 0)
            };
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            right.Controls.Add(SectionLabel("最终效果预览"), 0, 0);
            right.Controls.Add(_previewHost, 0, 1);
            right.Controls.Add(bottom, 0, 2);

            var main = new TableLayoutPanel
            {
                ColumnCount = 2,
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 4, 10, 8)
            };
            // The settings column has a fixed width and the preview column takes the rest.
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 480f));
            main.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            main.Controls.Add(scroll, 0, 0);
            main.Controls.Add(right, 1, 0);

            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            outer.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            outer.Controls.Add(
                UiTheme.CreateTextDialogHeader("核壳结构", "大可布尔四件套：纵/横切面刚体装到两条切射线，外壳与内壁随张角参数化；开口方向即切边朝向。"),
                0, 0);
            outer.Controls.Add(main, 0, 1);
            Controls.Add(outer);
            CancelButton = cancel;

            // Wired only now, so that setting starting values above raised no handlers that would
            // sync or render early.
            WireEvents();
            RefreshCoreVisibility();
            // The first render waits for Shown, when _previewHost has its laid-out size; after
            // that it renders again only once a resize ends, not during the drag.
            Shown += delegate { RefreshPreview(); };
            ResizeEnd += delegate { RefreshPreview(); };
        }

        /// <summary>
        /// Builds two shared handlers, one general and one for the style radios, and attaches them
        /// to every control; color buttons get their own click handler.
        /// </summary>
        private void WireEvents()
        {
            // Used by every control except the style radios and color buttons: sync all values,
            // update which core rows are shown, re-render.
            EventHandler onAny = delegate
            {
                if (_suspend)
                    return;
                SyncFromUi();
                RefreshCoreVisibility();
                RefreshPreview();
            };
            // CheckedChanged fires both on the radio that becomes unchecked and on the one that
            // becomes checked; the Checked test lets only the second run the update.
            EventHandler onStyle = delegate(object sender, EventArgs _)
            {
                if (_suspend)
                    return;
                var r = sender as RadioButton;
                if (r == null || !r.Checked)
                    return;

                // The previous style is read before syncing so the code can tell when the user has
                // just switched into Eighth.
                CoreShellStyleKind prevStyle = _working.Style;
                SyncFromUi();
                if (_working.Style == CoreShellStyleKind.Eighth
                    && prevStyle != CoreShellStyleKind.Eighth)
                {
                    // Entering Eighth lets _working change its own values; PushAdvancedToUi then
                    // copies the ellipse, offset and thickness fields back into the controls, with
                    // _suspend raised so their events don't write old control values back.
                    _working.ApplyEighthDefaultsIfNeeded();
                    _suspend = true;
                    PushAdvancedToUi();
                    _suspend = false;
                }

                _suspend = true;
                // Any style change resets the aperture to that style's base aperture, rounded and
                // clamped to the slider's 28..150 range.
                int baseAp = (int)Math.Round(CoreShellGeometry.GetBaseApertureDeg(_working.Style));
                _aperture.Value = Math.Max(_aperture.Minimum, Math.Min(_aperture.Maximum, baseAp));
                _apertureNum.Value = _aperture.Value;
                _suspend = false;
                // Syncing again writes the new aperture into the ellipse rotations for the new
                // style.
                SyncFromUi();
                RefreshCoreVisibility();
                RefreshPreview();
            };
            _styleQuarter.CheckedChanged += onStyle;
            _styleEighth.CheckedChanged += onStyle;
            _styleConvex.CheckedChanged += onStyle;
            _contentShellOnly.CheckedChanged += onAny;
            _contentShellAndCore.CheckedChanged += onAny;

            BindTrack(_outerDia, _outerDiaNum, onAny);
            BindTrack(_layers, _layersNum, onAny);
            BindTrack(_thickness, _thicknessNum, onAny);
            BindTrack(_opening, _openingNum, onAny);
            BindTrack(_aperture, _apertureNum, onAny);
            BindTrack(_coreSize, _coreSizeNum, onAny);
            BindTrack(_depth, _depthNum, onAny);
            BindTrack(_outline, _outlineNum, onAny);
            BindTrack(_vEllW, _vEllWNum, onAny);
            BindTrack(_vEllH, _vEllHNum, onAny);
            BindTrack(_hEllW, _hEllWNum, onAny);
            BindTrack(_hEllH, _hEllHNum, onAny);
            BindTrack(_vOff, _vOffNum, onAny);
            BindTrack(_hOff, _hOffNum, onAny);
            _showOutline.CheckedChanged += onAny;
            _groupAfter.CheckedChanged += onAny;

            // Color buttons go through PickColor, which does its own sync and render.
            _outerColor.Click += delegate { PickColor(_outerColor); };
            _wallColor.Click += delegate { PickColor(_wallColor); };
            _coreColor.Click += delegate { PickColor(_coreColor); };
        }

        /// <summary>
        /// The core size and core color rows are shown only for shell-and-core content; their
        /// values are still synced into _working while hidden.
        /// </summary>
        private void RefreshCoreVisibility()
        {
            bool showCore = _contentShellAndCore.Checked;
            _coreSizeRow.Visible = showCore;
            _coreColorRow.Visible = showCore;
        }

        /// <summary>
        /// Keeps a slider and its number box in step. Each side writes the other under _suspend, so
        /// the partner's handler returns early, and then calls onAny once with _suspend cleared.
        /// Scroll fires only on user input, so programmatic writes to a slider's Value do not
        /// re-enter here.
        /// </summary>
        private void BindTrack(TrackBar bar, NumericUpDown num, EventHandler onAny)
        {
            bar.Scroll += delegate
            {
                if (_suspend)
                    return;
                _suspend = true;
                // Both controls share the range given in MakeTrack, so this clamp normally leaves
                // the value as it is.
                num.Value = (decimal)Math.Max((double)num.Minimum, Math.Min((double)num.Maximum, bar.Value));
                _suspend = false;
                onAny(bar, EventArgs.Empty);
            };
            num.ValueChanged += delegate
            {
                if (_suspend)
                    return;
                _suspend = true;
                // The decimal is clamped to the slider range before the int cast, which truncates
                // any fraction.
                bar.Value = (int)Math.Max(bar.Minimum, Math.Min(bar.Maximum, num.Value));
                _suspend = false;
                onAny(num, EventArgs.Empty);
            };
        }

        /// <summary>
        /// Copies every control into _working in one pass, whatever changed, so the order of
        /// handlers never leaves a field stale.
        /// </summary>
        private void SyncFromUi()
        {
            _working.Style = ReadStyleFromRadios();
            _working.Content = _contentShellAndCore.Checked
                ? CoreShellContentKind.ShellAndCore
                : CoreShellContentKind.ShellOnly;
            _working.OuterDiameterPt = _outerDia.Value;
            _working.ShellLayerCount = _layers.Value;
            _working.TotalShellThicknessPercent = _thickness.Value;
            _working.OpeningDirectionDeg = _opening.Value;
            _working.InnerCoreSizePercent = _coreSize.Value;
            _working.DepthFeelPercent = _depth.Value;
            _working.OutlineWeightPt = _outline.Value / 10f;
            _working.VertEllipseWidthPercent = _vEllW.Value;
            _working.VertEllipseHeightPercent = _vEllH.Value;
            _working.HorizEllipseWidthPercent = _hEllW.Value;
            _working.HorizEllipseHeightPercent = _hEllH.Value;
            _working.VertSectorOffsetPercent = _vOff.Value;
            _working.HorizSectorOffsetPercent = _hOff.Value;
            // Must run after Style is set above, because the conversion depends on the base
            // aperture of the current style.
            WriteApertureToEllipseRotations(_aperture.Value, _working.Style);
            _working.OuterShellHex = (string)_outerColor.Tag;
            _working.InnerWallHex = (string)_wallColor.Tag;
            _working.CoreHex = (string)_coreColor.Tag;
            _working.ShowOutline = _showOutline.Checked;
            _working.GroupAfterGenerate = _groupAfter.Checked;
            _working.Normalize();
        }

        /// <summary>
        /// Maps the aperture to mirrored ellipse rotations: k is the aperture divided by the
        /// style's base (divisor floored at 1), linked is k times 38 clamped to 12..75. With base
        /// 90 and aperture 90, k is 1 and linked is 38, giving -38 and 38; with base 45 and
        /// aperture 150, 126.7 clamps to 75; with base 120 and aperture 28, 8.9 clamps to 12.
        /// </summary>
        private void WriteApertureToEllipseRotations(int apertureDeg, CoreShellStyleKind style)
        {
            float baseAp = CoreShellGeometry.GetBaseApertureDeg(style);
            float k = apertureDeg / Math.Max(1f, baseAp);
            float linked = k * 38f;
            linked = Math.Max(12f, Math.Min(75f, linked));
            _working.VertEllipseRotationDeg = -linked;
            _working.HorizEllipseRotationDeg = linked;
        }

        /// <summary>
        /// Callers hold _suspend while this runs. Each value must fall inside its slider range
        /// (10..95 for ellipse sizes, 0..90 for offsets, 4..45 for thickness), since TrackBar.Value
        /// rejects out-of-range values; the int casts truncate fractions.
        /// </summary>
        private void PushAdvancedToUi()
        {
            _vEllW.Value = (int)_working.VertEllipseWidthPercent; _vEllWNum.Value = _vEllW.Value;
            _vEllH.Value = (int)_working.VertEllipseHeightPercent; _vEllHNum.Value = _vEllH.Value;
            _hEllW.Value = (int)_working.HorizEllipseWidthPercent; _hEllWNum.Value = _hEllW.Value;
            _hEllH.Value = (int)_working.HorizEllipseHeightPercent; _hEllHNum.Value = _hEllH.Value;
            _vOff.Value = (int)_working.VertSectorOffsetPercent; _vOffNum.Value = _vOff.Value;
            _hOff.Value = (int)_working.HorizSectorOffsetPercent; _hOffNum.Value = _hOff.Value;
            _thickness.Value = (int)_working.TotalShellThicknessPercent; _thicknessNum.Value = _thickness.Value;
        }

        /// <summary>
        /// Renders a square image whose side is the smaller client dimension minus 8, floored at
        /// 360; a 600 by 500 host gives 592 and 492, so the side is 492.
        /// </summary>
        private void RefreshPreview()
        {
            try
            {
                int renderWidth = Math.Max(360, _previewHost.ClientSize.Width - 8);
                int renderHeight = Math.Max(360, _previewHost.ClientSize.Height - 8);
                int side = Math.Max(360, Math.Min(renderWidth, renderHeight));
                // The old image is disposed only after the new one is in place, so the PictureBox
                // never shows a disposed image; if rendering throws, the old image is not touched.
                Image old = _preview.Image;
                _preview.Image = CoreShellPreviewRenderer.Render(_working, side, side);
                old?.Dispose();
            }
            catch
            {
                // 预览失败时保留旧图，不影响最终生成。
            }
        }

        /// <summary>
        /// The dialog opens on the button's current color; cancelling changes nothing, including
        /// the Tag.
        /// </summary>
        private void PickColor(Button btn)
        {
            using (var d = new ColorDialog())
            {
                d.Color = btn.BackColor;
                if (d.ShowDialog(this) != DialogResult.OK)
                    return;
                btn.BackColor = d.Color;
                // Stores the color as uppercase #RRGGBB, e.g. R 255, G 128, B 0 gives "#FF8000";
                // the alpha channel is dropped.
                btn.Tag = "#" + d.Color.R.ToString("X2") + d.Color.G.ToString("X2") + d.Color.B.ToString("X2");
                SyncFromUi();
                RefreshPreview();
            }
        }

        /// <summary>
        /// Eighth is tested first, then Convex; any other state, including none checked, reads as
        /// Quarter.
        /// </summary>
        private CoreShellStyleKind ReadStyleFromRadios()
        {
            if (_styleEighth.Checked)
                return CoreShellStyleKind.Eighth;
            if (_styleConvex.Checked)
                return CoreShellStyleKind.Convex;
            return CoreShellStyleKind.Quarter;
        }

        /// <summary>
        /// A style matching none of the three radios falls back to Quarter, so one radio is always
        /// checked.
        /// </summary>
        private void ApplyStyleToRadios(CoreShellStyleKind style)
        {
            _styleQuarter.Checked = style == CoreShellStyleKind.Quarter;
            _styleEighth.Checked = style == CoreShellStyleKind.Eighth;
            _styleConvex.Checked = style == CoreShellStyleKind.Convex;
            if (!_styleQuarter.Checked && !_styleEighth.Checked && !_styleConvex.Checked)
                _styleQuarter.Checked = true;
        }

        /// <summary>
        /// Content matching neither radio falls back to shell-and-core.
        /// </summary>
        private void ApplyContentToRadios(CoreShellContentKind content)
        {
            _contentShellOnly.Checked = content == CoreShellContentKind.ShellOnly;
            _contentShellAndCore.Checked = content == CoreShellContentKind.ShellAndCore;
            if (!_contentShellOnly.Checked && !_contentShellAndCore.Checked)
                _contentShellAndCore.Checked = true;
        }

        private static RadioButton MakeRadio(string text, bool isChecked)
        {
            var r = new RadioButton
            {
                Text = text,
                AutoSize = true,
                Checked = isChecked,
                Margin = new Padding(0, 2, 16, 2)
            };
            UiTheme.StyleRadioButton(r);
            return r;
        }

        /// <summary>
        /// The number box gets the same range and the already clamped slider value, so each pair
        /// starts in agreement.
        /// </summary>
        private static void MakeTrack(out TrackBar bar, out NumericUpDown num, int min, int max, int value)
        {
            bar = new TrackBar
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                TickStyle = TickStyle.None,
                Width = 200,
                Height = 28
            };
            num = new NumericUpDown { Minimum = min, Maximum = max, Value = bar.Value, Width = 64 };
            UiTheme.StyleNumericUpDown(num);
        }

        /// <summary>
        /// An unparsable hex shows as SteelBlue, but Tag keeps the original string, so SyncFromUi
        /// writes it back unchanged until the user picks a color.
        /// </summary>
        private static Button MakeColorButton(string hex)
        {
            Color c;
            try { c = ColorTranslator.FromHtml(hex); }
            catch { c = Color.SteelBlue; }
            return new Button { Width = 72, Height = 24, BackColor = c, Tag = hex, FlatStyle = FlatStyle.Flat, Text = string.Empty };
        }

        private static Label SectionLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Font = new Font(UiTheme.DefaultUiFont, FontStyle.Bold),
                Padding = new Padding(0, 12, 0, 4),
                ForeColor = UiTheme.TextPrimary
            };
        }

        /// <summary>
        /// A maximum width of 440 with height 0 makes the auto-sized label wrap at 440 pixels and
        /// grow downward.
        /// </summary>
        private static Label HintLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                ForeColor = Color.FromArgb(100, 116, 139),
                Padding = new Padding(0, 0, 0, 4)
            };
        }

        /// <summary>
        /// Wrapping lets the radios go onto a second line if the column is too narrow for them.
        /// </summary>
        private static Control RadioRow(params RadioButton[] radios)
        {
            var row = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 0, 0, 2)
            };
            foreach (var r in radios)
                row.Controls.Add(r);
            return row;
        }

        /// <summary>
        /// No wrapping, so label, slider and number box always stay on one line.
        /// </summary>
        private static Control Row(string label, TrackBar bar, NumericUpDown num)
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 1, 0, 1),
                Controls =
                {
                    new Label { Text = label, AutoSize = true, Width = 120, Padding = new Padding(0, 6, 0, 0) },
                    bar, num
                }
            };
        }

        private static Control ColorRow(string label, Button btn)
        {
            return new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Controls =
                {
                    new Label { Text = label, AutoSize = true, Width = 120, Padding = new Padding(0, 4, 0, 0) },
                    btn
                }
            };
        }

        /// <summary>
        /// Disposes the image shown last; RefreshPreview disposes only the images it replaces.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _preview.Image?.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
