/*
 * A modal dialog for distributing copies of template shapes over, inside or in shells around a
 * reference shape on the active PowerPoint slide. TryShow loads stored options, shows the form
 * and, on OK, turns the controls into a MeshDistributionOptions and saves it. While the dialog is
 * open, the pick, swap and prefill paths write the shared ids (_slideId, _referenceShapeId,
 * _templateShapeIds) and refresh the labels. RefreshPreview and UpdateSuggestion read those ids
 * and the control values through BuildOptions to draw the preview and to cap the copy count.
 * ValidateBeforeOk keeps the dialog open until both a template and a reference are set.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using EVNERIA.Services.Shape3D.Mesh;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    /// <summary>
    /// Created only through TryShow, because the constructor is private; one instance serves one
    /// dialog session and is disposed when TryShow returns.
    /// </summary>
    internal sealed class Shape3DMeshDistributionForm : Form
    {
        /// <summary>
        /// Asset key shared by the window icon and the dialog header.
        /// </summary>
        private const string IconAssetKey = "sphere_distrib";

        private readonly Application _app;
        /// <summary>
        /// Working copy of the starting options; it only seeds the initial control values and is
        /// not written back.
        /// </summary>
        private readonly MeshDistributionOptions _defaults;

        private readonly Label _templateLabel;
        private readonly Label _referenceLabel;
        private readonly ComboBox _referenceKind;
        private readonly TextBox _externalPath;
        private readonly Button _browseExternal;
        private readonly RadioButton _modeSurface;
        private readonly RadioButton _modeVolume;
        private readonly RadioButton _modeShell;
        private readonly ComboBox _pattern;
        private readonly ComboBox _region;
        private readonly NumericUpDown _count;
        private readonly NumericUpDown _shellLayers;
        private readonly NumericUpDown _capLatitude;
        private readonly TrackBar _densityBias;
        private readonly Label _densityLabel;
        private readonly CheckBox _groupAfter;
        private readonly CheckBox _includeReference;
        private readonly CheckBox _includeTemplate;
        private readonly CheckBox _allowOverlap;
        private readonly CheckBox _partialSuccess;
        private readonly ComboBox _templateAlignment;
        private readonly CheckBox _surfaceOffset;
        private readonly CheckBox _useSeed;
        private readonly NumericUpDown _seed;
        private readonly PictureBox _preview;
        private readonly Label _suggestLabel;

        /// <summary>
        /// Slide id recorded by the prefill and apply paths and passed on through BuildOptions;
        /// shape lookups themselves always go through the active slide from TryGetSlide.
        /// </summary>
        private int _slideId;
        /// <summary>
        /// Id of the chosen reference shape; zero or below means none is chosen, which is what the
        /// &lt;= 0 checks throughout the form test for.
        /// </summary>
        private int _referenceShapeId;
        /// <summary>
        /// Ids of the chosen template shapes, in selection order; ApplyTemplateSelection rebuilds
        /// the list and leaves out the current reference id.
        /// </summary>
        private readonly List<int> _templateShapeIds = new List<int>();

        private Shape3DMeshDistributionForm(Application app, MeshDistributionOptions defaults, MeshDistributionMode initialMode)
        {
            _app = app ?? throw new ArgumentNullException("app");
            // A null argument falls back to a fresh MeshDistributionOptions, so the control
            // initialisers below can read _defaults without null checks.
            _defaults = defaults != null ? defaults.Clone() : new MeshDistributionOptions();
            this.Text = "球体分布";
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MinimizeBox = false;
            this.MaximizeBox = true;
            this.ShowInTaskbar = false;
            this.ShowIcon = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Font = UiTheme.DefaultUiFont;
            this.MinimumSize = new Size(760, 620);
            this.ClientSize = new Size(820, 680);
            this.Padding = new Padding(16);
            DialogIconHelper.TryApplyFormIcon(this, IconAssetKey);

            Panel header = UiTheme.CreateDialogHeader(
                "球体分布",
                "在幻灯片中选中对象后点「读取」。支持球 / 椭球 / 盒 / 球棍 / OBJ；可选表面、内部或球壳分布。",
                IconAssetKey);

            _templateLabel = MakeInfoLabel("模板：未选取");
            Button btnPickTemplate = new Button { Text = "读取模板", Width = 96, Height = 28 };
            btnPickTemplate.Click += delegate { PickTemplateFromSlide(); };

            _referenceLabel = MakeInfoLabel("参考体：未选取");
            Button btnPickReference = new Button { Text = "读取参考体", Width = 96, Height = 28 };
            btnPickReference.Click += delegate { PickReferenceFromSlide(); };

            Button btnSwap = new Button { Text = "交换", Width = 72, Height = 28 };
            btnSwap.Click += delegate { SwapTemplateAndReference(); };

            _referenceKind = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            // Item order has to match the numeric values of ReferenceGeometryKind, because the
            // index is cast to that enum here, in BuildOptions, in ValidateBeforeOk and after
            // DetectKind.
            _referenceKind.Items.AddRange(new object[] { "自动识别", "球体", "椭球", "长方体", "球棍分子", "外部 OBJ" });
            // Unlike the pattern and region lists, this index is not clamped, so the stored kind
            // must fall within the six items (0 to 5).
            _referenceKind.SelectedIndex = (int)_defaults.ReferenceKind;

            _externalPath = new TextBox
            {
                Width = 200,
                Anchor = AnchorStyles.Left | AnchorStyles.Right,
                Text = _defaults.ExternalMeshPath ?? string.Empty
            };
            _browseExternal = new Button { Text = "浏览…", Width = 72, Height = 28 };
            _browseExternal.Click += delegate { BrowseExternalMesh(); };

            // The radio buttons start from initialMode; if it matches none of the three, all stay
            // unchecked and BuildOptions reports Surface.
            _modeSurface = new RadioButton { Text = "表面", AutoSize = true, Checked = initialMode == MeshDistributionMode.Surface };
            _modeVolume = new RadioButton { Text = "内部", AutoSize = true, Checked = initialMode == MeshDistributionMode.Volume };
            _modeShell = new RadioButton { Text = "多层球壳", AutoSize = true, Checked = initialMode == MeshDistributionMode.Shell };

            _pattern = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            _pattern.Items.AddRange(new object[] { "均匀", "随机", "Poisson 盘", "经纬网格" });
            // Clamped to 0..3 to match the four items; for example, a stored value of 7 shows the
            // last item. Item order must follow MeshDistributionPattern because BuildOptions casts
            // the index back.
            _pattern.SelectedIndex = Math.Max(0, Math.Min(3, (int)_defaults.Pattern));

            _region = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            _region.Items.AddRange(new object[] { "整球", "上半球", "下半球", "球冠" });
            // Same clamp as the pattern list, and the item order must follow
            // MeshDistributionRegion for the same reason.
            _region.SelectedIndex = Math.Max(0, Math.Min(3, (int)_defaults.Region));

            // The 1..500 range is only the starting range; UpdateSuggestion later replaces Maximum
            // with the estimated number of copies that fit.
            _count = new NumericUpDown { Minimum = 1, Maximum = 500, Value = Math.Max(1, Math.Min(500, _defaults.Count)), Width = 72 };
            // A new count changes both the suggestion text and the sampled points, so both are
            // refreshed.
            _count.ValueChanged += delegate { UpdateSuggestion(); RefreshPreview(); };

            // NumericUpDown throws when Value falls outside Minimum..Maximum, so the stored layer
            // count must lie in 1..8 and, below, the cap latitude in 5..89 and the seed in
            // 0..999999.
            _shellLayers = new NumericUpDown { Minimum = 1, Maximum = 8, Value = _defaults.ShellLayers, Width = 72 };
            _capLatitude = new NumericUpDown { Minimum = 5, Maximum = 89, Value = (decimal)_defaults.CapLatitudeDeg, Width = 72 };

            // The 0..1 bias maps onto a 0..100 track by truncation; for example, 0.555 becomes 55
            // and BuildOptions reads it back as 0.55.
            _densityBias = new TrackBar { Minimum = 0, Maximum = 100, Width = 160, TickFrequency = 25, Value = (int)(_defaults.DensityBias * 100f) };
            _densityLabel = new Label { AutoSize = true, Text = "均匀", MinimumSize = new Size(48, 0) };
            // The handler is attached after Value is set, so the label is filled by the explicit
            // UpdateDensityLabel call near the end of the constructor.
            _densityBias.ValueChanged += delegate { UpdateDensityLabel(); };

            _groupAfter = new CheckBox { Text = "完成后组合（仅副本）", AutoSize = true, Checked = _defaults.GroupAfter };
            _includeReference = new CheckBox { Text = "组合含参考体", AutoSize = true, Checked = _defaults.IncludeReferenceInGroup };
            _includeTemplate = new CheckBox { Text = "组合含模板", AutoSize = true, Checked = _defaults.IncludeTemplateInGroup };
            _allowOverlap = new CheckBox { Text = "允许小球交叉", AutoSize = true, Checked = _defaults.AllowOverlap };
            _partialSuccess = new CheckBox { Text = "放不下时部分成功", AutoSize = true, Checked = _defaults.PartialSuccess };
            _templateAlignment = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200,
                Anchor = AnchorStyles.Left | AnchorStyles.Right
            };
            _templateAlignment.Items.AddRange(new object[] { "保持模板方向", "法线朝向", "棍径向辐射" });
            // Clamped to the three items; the index order must match MeshTemplateAlignmentMode
            // because BuildOptions casts it back.
            _templateAlignment.SelectedIndex = Math.Max(0, Math.Min(2, (int)_defaults.TemplateAlignment));
            // When AlignToNormal is false but the stored alignment is FaceNormal, the first item
            // (keep orientation) wins. This matches BuildOptions, which derives AlignToNormal as
            // index != 0, so the two fields agree after the next save.
            if (!_defaults.AlignToNormal && _defaults.TemplateAlignment == MeshTemplateAlignmentMode.FaceNormal)
            {
                _templateAlignment.SelectedIndex = 0;
            }
            _surfaceOffset = new CheckBox { Text = "贴面偏移", AutoSize = true, Checked = _defaults.SurfaceOffset };
            _useSeed = new CheckBox { Text = "固定随机种子", AutoSize = true, Checked = _defaults.UseRandomSeed };
            _seed = new NumericUpDown { Minimum = 0, Maximum = 999999, Value = _defaults.RandomSeed, Width = 88 };
            _suggestLabel = new Label { AutoSize = true, MaximumSize = new Size(420, 0), ForeColor = UiTheme.TextSecondary, Text = "份数建议：—" };

            _preview = new PictureBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.FromArgb(248, 250, 252)
            };
            Label previewHint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(300, 0),
                Dock = DockStyle.Top,
                Padding = new Padding(0, 0, 0, 6),
                Text = "蓝点=接触点 · 橙线=棍心/偏移 · 径向=长轴沿法线"
            };
            Button btnPreview = new Button
            {
                Text = "刷新预览",
                Width = 88,
                Height = 28,
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            btnPreview.Click += delegate { RefreshPreview(); };

            // Two equal-width columns hold the template and reference pick blocks, and an
            // auto-sized third column holds the swap button.
            TableLayoutPanel triple = new TableLayoutPanel
            {
                ColumnCount = 3,
                AutoSize = true,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 0, 0, 4)
            };
            triple.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            triple.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            triple.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            triple.Controls.Add(WrapPickBlock("模板", _templateLabel, btnPickTemplate), 0, 0);
            triple.Controls.Add(WrapPickBlock("参考体", _referenceLabel, btnPickReference), 1, 0);
            triple.Controls.Add(btnSwap, 2, 0);
            // The top margin pushes the swap button down, away from the block titles and toward
            // the pick buttons beside it.
            btnSwap.Margin = new Padding(8, 28, 0, 0);

            Panel pickGroup = MakeGroup("对象选取", triple);

            TableLayoutPanel refGrid = MakeFormGrid(1);
            AddFormRow(refGrid, "参考类型", _referenceKind);
            AddFormRow(refGrid, "OBJ 路径", MakeFlow(_externalPath, _browseExternal));
            Panel refGroup = MakeGroup("参考体", refGrid);

            TableLayoutPanel distGrid = MakeFormGrid(1);
            AddFormRow(distGrid, "分布位置", MakeFlow(_modeSurface, _modeVolume, _modeShell));
            AddFormRow(distGrid, "分布算法", _pattern);
            AddFormRow(distGrid, "采样区域", _region);
            AddFormRow(distGrid, "副本份数", MakeFlow(_count, new Label
            {
                Text = "（不含模板）",
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(6, 6, 0, 0)
            }));
            AddFormRow(distGrid, "份数建议", _suggestLabel);
            AddFormRow(distGrid, "模板朝向", _templateAlignment);
            Panel distGroup = MakeGroup("分布参数", distGrid);

            TableLayoutPanel shellGrid = MakeFormGrid(1);
            AddFormRow(shellGrid, "球壳层数", _shellLayers);
            AddFormRow(shellGrid, "球冠纬度°", _capLatitude);
            AddFormRow(shellGrid, "密度偏向", MakeFlow(_densityBias, _densityLabel));
            AddFormRow(shellGrid, "随机种子", MakeFlow(_useSeed, _seed));
            Panel shellGroup = MakeGroup("高级", shellGrid);

            TableLayoutPanel optGrid = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top
            };
            optGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            optGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            Control[] checks = new Control[] { _groupAfter, _includeReference, _includeTemplate, _allowOverlap, _partialSuccess, _surfaceOffset };
            // Lays the six option checkboxes out two per row: row = i / 2 and column = i % 2, so i
            // = 4 lands in row 2, column 0. A row style is added only when the grid first needs
            // that row.
            for (int i = 0; i < checks.Length; i++)
            {
                int row = i / 2;
                if (optGrid.RowCount <= row)
                {
                    optGrid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                    optGrid.RowCount++;
                }
                checks[i].Margin = new Padding(0, 2, 8, 2);
                optGrid.Controls.Add(checks[i], i % 2, row);
            }
            Panel optGroup = MakeGroup("选项", optGrid);

            // Slightly wider than the 440-wide cards from MakeGroup, so the cards fit inside the
            // column.
            TableLayoutPanel leftColumn = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                Dock = DockStyle.Top,
                Width = 460
            };
            leftColumn.Controls.Add(pickGroup);
            leftColumn.Controls.Add(refGroup);
            leftColumn.Controls.Add(distGroup);
            leftColumn.Controls.Add(shellGroup);
            leftColumn.Controls.Add(optGroup);

            // Scrolls the left settings when the window is shorter than the stacked cards.
            Panel leftScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(0, 0, 8, 0) };
            leftScroll.Controls.Add(leftColumn);

            Panel previewHeader = new Panel { Height = 36, Dock = DockStyle.Top };
            Label previewTitle = UiTheme.CreateSectionTitle("预览");
            previewTitle.Location = new Point(0, 6);
            btnPreview.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The fixed location is only a starting point; the Resize handler below keeps the
            // button flush with the right edge, and Math.Max keeps it from going negative on a
            // very narrow header.
            btnPreview.Location = new Point(228, 4);
            previewHeader.Controls.Add(previewTitle);
            previewHeader.Controls.Add(btnPreview);
            previewHeader.Resize += delegate
            {
                btnPreview.Left = Math.Max(0, previewHeader.Width - btnPreview.Width);
            };

            Panel previewWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 4, 0, 0) };
            // WinForms docks the last-added control first, so the hint is added after the Fill
            // preview; the hint then takes the bottom strip and the image fills the rest.
            // rightColumn uses the same ordering for its header and preview area.
            previewHint.Dock = DockStyle.Bottom;
            previewWrap.Controls.Add(_preview);
            previewWrap.Controls.Add(previewHint);

            Panel rightColumn = new Panel { Dock = DockStyle.Fill, MinimumSize = new Size(300, 0), Padding = new Padding(12, 0, 0, 0) };
            rightColumn.Controls.Add(previewWrap);
            rightColumn.Controls.Add(previewHeader);

            TableLayoutPanel body = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(0)
            };
            // The settings get 58% of the body width and the preview gets 42%, with rightColumn's
            // minimum width of 300 as a floor.
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58f));
            body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42f));
            body.Controls.Add(leftScroll, 0, 0);
            body.Controls.Add(rightColumn, 1, 0);

            Button btnOk = new Button { Text = "确定", DialogResult = DialogResult.OK, Width = 88, Height = 30 };
            Button btnCancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Width = 88, Height = 30 };
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;

            // With right-to-left flow, OK is added first and ends up rightmost, and Cancel sits to
            // its left.
            FlowLayoutPanel buttonRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                Dock = DockStyle.Fill,
                AutoSize = true,
                Padding = new Padding(0, 10, 0, 0)
            };
            buttonRow.Controls.Add(btnOk);
            buttonRow.Controls.Add(btnCancel);

            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            // The header and button rows size to their content, and the body takes all remaining
            // height.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(header, 0, 0);
            root.Controls.Add(body, 0, 1);
            root.Controls.Add(buttonRow, 0, 2);

            this.Controls.Add(root);

            // The preview bitmap is rendered at the PictureBox's current client size, so a resize
            // redraws it at the new dimensions.
            rightColumn.Resize += delegate { RefreshPreview(); };
            // btnOk has DialogResult.OK, so the button sets the form's result before raising
            // Click. Setting it back to None here is what keeps the dialog open when validation
            // fails.
            btnOk.Click += delegate
            {
                if (!ValidateBeforeOk())
                {
                    this.DialogResult = DialogResult.None;
                }
            };

            // These handlers are attached only after every initial SelectedIndex and Checked value
            // is set, so construction does not trigger previews. Changes to the layers, cap
            // latitude, density, seed, overlap and reference-kind controls reach the preview only
            // through the refresh button or a later listed change.
            _pattern.SelectedIndexChanged += delegate { RefreshPreview(); };
            _region.SelectedIndexChanged += delegate { RefreshPreview(); };
            _modeSurface.CheckedChanged += delegate { RefreshPreview(); };
            _modeVolume.CheckedChanged += delegate { RefreshPreview(); };
            _modeShell.CheckedChanged += delegate { RefreshPreview(); };
            _surfaceOffset.CheckedChanged += delegate { RefreshPreview(); };
            _templateAlignment.SelectedIndexChanged += delegate { RefreshPreview(); };

            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.StyleSecondaryButton(btnPreview);
            UiTheme.StyleSecondaryButton(btnPickTemplate);
            UiTheme.StyleSecondaryButton(btnPickReference);
            UiTheme.StyleSecondaryButton(btnSwap);
            UiTheme.StyleSecondaryButton(_browseExternal);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            UiTheme.FormatDialogButton(btnPreview);
            UiTheme.FormatDialogButton(btnPickTemplate);
            UiTheme.FormatDialogButton(btnPickReference);
            UiTheme.FormatDialogButton(btnSwap);
            UiTheme.FormatDialogButton(_browseExternal);
            UiTheme.StyleComboBox(_referenceKind);
            UiTheme.StyleComboBox(_pattern);
            UiTheme.StyleComboBox(_region);
            UiTheme.StyleComboBox(_templateAlignment);
            UiTheme.StyleNumericUpDown(_count);
            UiTheme.StyleNumericUpDown(_shellLayers);
            UiTheme.StyleNumericUpDown(_capLatitude);
            UiTheme.StyleNumericUpDown(_seed);
            StyleOptionChecks();
            // Called once because the density handler was attached after the track value was set.
            UpdateDensityLabel();

            // Prefill, suggestion and preview wait until the form is shown, so the preview is
            // rendered at the real on-screen PictureBox size.
            this.Shown += delegate
            {
                TryPrefillFromCurrentSelection();
                UpdateSuggestion();
                RefreshPreview();
            };
        }

        /// <summary>
        /// Returns true only when the user confirmed and the built options hold at least one
        /// template id and a positive reference id; only then are the options saved. result is null
        /// when app is null or the dialog is cancelled, but it may be set while the method still
        /// returns false, so callers should go by the return value.
        /// </summary>
        internal static bool TryShow(IWin32Window owner, Application app, MeshDistributionMode initialMode, int initialCount, out MeshDistributionOptions result)
        {
            result = null;
            if (app == null)
            {
                return false;
            }

            MeshDistributionOptions seed = MeshDistributionOptionsStore.LoadOrDefault();
            // The count passed in overrides the stored count after clamping to 2..80; for example,
            // 1 becomes 2 and 200 becomes 80.
            seed.Count = Math.Max(2, Math.Min(80, initialCount));

            using (Shape3DMeshDistributionForm form = new Shape3DMeshDistributionForm(app, seed, initialMode))
            {
                DialogResult dr = OfficeModalHelper.ShowDialog(form, owner);
                if (dr != DialogResult.OK)
                {
                    return false;
                }

                result = form.BuildOptions();
                // A second check after the dialog closes, repeating the id checks ValidateBeforeOk
                // already made on OK.
                if (result.TemplateShapeIds.Count == 0 || result.ReferenceShapeId <= 0)
                {
                    return false;
                }

                MeshDistributionOptionsStore.Save(result);
                return true;
            }
        }

        /// <summary>
        /// Snapshots the controls and shared ids into a new options object, copying the template id
        /// list so later picks cannot change it. RefreshPreview and UpdateSuggestion call it on
        /// every update, so it must not have side effects.
        /// </summary>
        private MeshDistributionOptions BuildOptions()
        {
            return new MeshDistributionOptions
            {
                SlideId = _slideId,
                TemplateShapeIds = new List<int>(_templateShapeIds),
                ReferenceShapeId = _referenceShapeId,
                ReferenceKind = (ReferenceGeometryKind)_referenceKind.SelectedIndex,
                ExternalMeshPath = _externalPath.Text != null ? _externalPath.Text.Trim() : string.Empty,
                Mode = _modeShell.Checked ? MeshDistributionMode.Shell : (_modeVolume.Checked ? MeshDistributionMode.Volume : MeshDistributionMode.Surface),
                Pattern = (MeshDistributionPattern)_pattern.SelectedIndex,
                Region = (MeshDistributionRegion)_region.SelectedIndex,
                Count = (int)_count.Value,
                ShellLayers = (int)_shellLayers.Value,
                CapLatitudeDeg = (float)_capLatitude.Value,
                DensityBias = _densityBias.Value / 100f,
                AllowOverlap = _allowOverlap.Checked,
                PartialSuccess = _partialSuccess.Checked,
                TemplateAlignment = (MeshTemplateAlignmentMode)_templateAlignment.SelectedIndex,
                AlignToNormal = _templateAlignment.SelectedIndex != 0,
                SurfaceOffset = _surfaceOffset.Checked,
                GroupAfter = _groupAfter.Checked,
                IncludeReferenceInGroup = _includeReference.Checked,
                IncludeTemplateInGroup = _includeTemplate.Checked,
                UseRandomSeed = _useSeed.Checked,
                RandomSeed = (int)_seed.Value
            };
        }

        /// <summary>
        /// Resolves the reference geometry for the current settings, samples points from it and
        /// renders them. Without an active slide, without a reference, or when resolution fails, it
        /// renders with null inputs instead. The preview request always allows overlap regardless
        /// of the checkbox. The template shapes decide whether rod drawing is used: any rod-like
        /// template is enough. They also supply the radius and half-length passed to the renderer.
        /// Surface and Shell modes are both drawn as surface-like.
        /// </summary>
        private void RefreshPreview()
        {
            Slide slide = TryGetSlide();
            MeshDistributionOptions options = BuildOptions();
            if (slide == null || options.ReferenceShapeId <= 0)
            {
                SetPreview(null, null, null);
                return;
            }

            ReferenceGeometryDescriptor descriptor;
            if (!ReferenceGeometryResolver.TryResolve(slide, options, out descriptor))
            {
                SetPreview(null, null, null);
                return;
            }

            MeshDistributionSampleRequest request = new MeshDistributionSampleRequest
            {
                Geometry = descriptor,
                Mode = options.Mode,
                Pattern = options.Pattern,
                Region = options.Region,
                Count = options.Count,
                ShellLayers = options.ShellLayers,
                CapLatitudeDeg = options.CapLatitudeDeg,
                DensityBias = options.DensityBias,
                AllowOverlap = true,
                Seed = options.ResolveSeed()
            };
            List<MeshDistributionSamplePoint> samples = MeshDistributionSampler.SamplePreview(request, 120);

            List<Shape> templates = ResolveTemplateShapes(slide);
            bool isRod = templates.Any(delegate (Shape t) { return Shape3DRodRotationHelper.IsRodLike(t); });
            MeshDistributionPreviewRenderer.PreviewOptions previewOptions = new MeshDistributionPreviewRenderer.PreviewOptions
            {
                IsSurfaceLike = options.Mode == MeshDistributionMode.Surface || options.Mode == MeshDistributionMode.Shell,
                SurfaceOffset = options.SurfaceOffset,
                Alignment = options.ResolveAlignment(),
                IsRodTemplate = isRod,
                TemplateRadiusPt = Shape3DMeshDistributionService.ComputeTemplateRadius(templates),
                TemplateHalfLengthPt = Shape3DMeshDistributionService.ComputeTemplateHalfLength(templates)
            };

            SetPreview(descriptor, samples, previewOptions);
        }

        /// <summary>
        /// Assigns the new image before disposing the old one, so the PictureBox never holds a
        /// disposed image. Each side is at least 120, so a collapsed 0x0 box still gets a 120x120
        /// render.
        /// </summary>
        private void SetPreview(ReferenceGeometryDescriptor geometry, IList<MeshDistributionSamplePoint> samples, MeshDistributionPreviewRenderer.PreviewOptions previewOptions)
        {
            Image previous = _preview.Image;
            _preview.Image = MeshDistributionPreviewRenderer.Render(geometry, samples, previewOptions, Math.Max(120, _preview.ClientSize.Width), Math.Max(120, _preview.ClientSize.Height));
            if (previous != null)
            {
                previous.Dispose();
            }
        }

        /// <summary>
        /// Estimates how many copies fit on the reference and uses that estimate as the new maximum
        /// for the count box. When overlap is not allowed, the minimum separation is 2% more than
        /// the largest template side. When overlap is allowed, the separation is 0.
        /// </summary>
        private void UpdateSuggestion()
        {
            Slide slide = TryGetSlide();
            if (slide == null || _referenceShapeId <= 0)
            {
                _suggestLabel.Text = "份数建议：—";
                return;
            }

            MeshDistributionOptions options = BuildOptions();
            ReferenceGeometryDescriptor descriptor;
            if (!ReferenceGeometryResolver.TryResolve(slide, options, out descriptor))
            {
                _suggestLabel.Text = "份数建议：—";
                return;
            }

            List<Shape> templates = ResolveTemplateShapes(slide);
            float minSep = _allowOverlap.Checked ? 0f : ComputeTemplateMinSeparation(templates);
            int maxFit = ReferenceGeometryResolver.EstimateMaxCount(descriptor, minSep);
            // Lowering Maximum below the current Value makes NumericUpDown move Value down and
            // raise ValueChanged. That re-enters this method once; the second pass computes the
            // same maximum, so it stops there and also refreshes the preview.
            _count.Maximum = Math.Max(1, maxFit);
            if (!_allowOverlap.Checked && _count.Value > _count.Maximum)
            {
                _count.Value = _count.Maximum;
            }

            // The divisor shown in the text is the separation when it exceeds 0.01. Otherwise it
            // is a tenth of the reference radius with a floor of 1. For example, a radius of 50
            // with overlap allowed shows 5, and a radius of 5 shows 1.
            float r0 = minSep > 0.01f ? minSep : Math.Max(1f, descriptor.PrimaryRadius * 0.1f);
            _suggestLabel.Text = string.Format("份数建议：≤ {0}（参考 R≈{1:0.#} pt ÷ 模板 {2:0.#} pt）", maxFit, descriptor.PrimaryRadius, r0);
        }

        /// <summary>
        /// The label reads off the 0..1 bias with a neutral band from 0.45 to 0.55. For example, 40
        /// shows center-dense, 50 shows uniform and 60 shows surface-dense.
        /// </summary>
        private void UpdateDensityLabel()
        {
            float v = _densityBias.Value / 100f;
            if (v < 0.45f)
            {
                _densityLabel.Text = "中心密";
            }
            else if (v > 0.55f)
            {
                _densityLabel.Text = "表面密";
            }
            else
            {
                _densityLabel.Text = "均匀";
            }
        }

        /// <summary>
        /// Needs both a template and a reference. The old reference becomes the only template, and
        /// only the first old template becomes the new reference; any other templates are dropped.
        /// The reference id is set before ApplyTemplateSelection runs, because that method filters
        /// by the current reference id. If the new reference shape is no longer on the slide, its
        /// id is still stored but its label and kind are not updated.
        /// </summary>
        private void SwapTemplateAndReference()
        {
            if (_templateShapeIds.Count == 0 || _referenceShapeId <= 0)
            {
                MessageBox.Show(this, "请先分别读取模板与参考体。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Slide slide = TryGetSlide();
            if (slide == null)
            {
                return;
            }

            List<int> oldTemplates = new List<int>(_templateShapeIds);
            int oldReference = _referenceShapeId;
            _templateShapeIds.Clear();
            _templateShapeIds.Add(oldReference);
            _referenceShapeId = oldTemplates[0];

            int newRefId = _referenceShapeId;
            Shape newReference = ShapePictureHelper.FindShapeById(slide, newRefId);
            List<Shape> newTemplates = _templateShapeIds
                .Select(delegate (int id) { return ShapePictureHelper.FindShapeById(slide, id); })
                .Where(delegate (Shape s) { return s != null; })
                .ToList();

            ApplyTemplateSelection(slide, newTemplates);
            if (newReference != null)
            {
                ApplyReferenceSelection(slide, newReference);
                _referenceKind.SelectedIndex = (int)ReferenceGeometryResolver.DetectKind(newReference);
            }

            RefreshPreview();
            UpdateSuggestion();
        }

        /// <summary>
        /// Choosing a file also switches the reference kind to ExternalMesh, so the path is used
        /// and passes the OK check.
        /// </summary>
        private void BrowseExternalMesh()
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Filter = "Wavefront OBJ|*.obj|所有文件|*.*";
                dlg.Title = "选择参考 mesh";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _externalPath.Text = dlg.FileName;
                    _referenceKind.SelectedIndex = (int)ReferenceGeometryKind.ExternalMesh;
                    RefreshPreview();
                }
            }
        }

        /// <summary>
        /// Runs once when the form is shown. It first tries to split the current selection into
        /// templates and a reference. If that fails and exactly one shape is selected that does not
        /// look like a template, that shape becomes the reference. Otherwise the whole selection
        /// becomes templates. The slide id is recorded even when nothing is selected.
        /// </summary>
        private void TryPrefillFromCurrentSelection()
        {
            Slide slide = TryGetSlide();
            if (slide == null)
            {
                return;
            }

            _slideId = slide.SlideID;
            List<Shape> selection = Shape3DMeshDistributionService.NormalizeMeshTemplateSelection(_app);
            if (selection.Count == 0)
            {
                return;
            }

            List<Shape> templates;
            OneClickSphereDescriptor split;
            MeshData ignoreRef;
            if (Shape3DMeshDistributionService.TrySplitTemplatesAndReference(selection, out templates, out split, out ignoreRef))
            {
                ApplyTemplateSelection(slide, templates);
                ApplyReferenceSelection(slide, split.SourceShape);
                _referenceKind.SelectedIndex = (int)ReferenceGeometryResolver.DetectKind(split.SourceShape);
                return;
            }

            Shape largest = null;
            float maxSpan = 0f;
            foreach (Shape shape in selection)
            {
                // Keeps the shape with the largest width or height. The comparison is strict, so
                // ties keep the earlier shape, and shapes with no positive size are never chosen.
                // The result matters only in the single-selection case below.
                float span = Math.Max(shape.Width, shape.Height);
                if (span > maxSpan)
                {
                    maxSpan = span;
                    largest = shape;
                }
            }

            if (largest != null && selection.Count == 1 && !Shape3DMeshDistributionService.LooksLikeMeshTemplate(largest))
            {
                ApplyReferenceSelection(slide, largest);
                _referenceKind.SelectedIndex = (int)ReferenceGeometryResolver.DetectKind(largest);
                return;
            }

            ApplyTemplateSelection(slide, selection);
        }

        /// <summary>
        /// RequireSlide signals a missing slide with InvalidOperationException, and its message is
        /// shown to the user here. When a reference is set, it is removed from the selection first,
        /// so a selection holding only the reference is rejected. Only the suggestion is refreshed
        /// directly; the preview follows when that changes the count, or through the refresh
        /// button.
        /// </summary>
        private void PickTemplateFromSlide()
        {
            Slide slide;
            try
            {
                slide = RequireSlide();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(this, ex.Message, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            List<Shape> selection = Shape3DMeshDistributionService.NormalizeMeshTemplateSelection(_app);
            if (selection.Count == 0)
            {
                MessageBox.Show(this, "请先在幻灯片中选中模板对象。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (_referenceShapeId > 0)
            {
                selection = selection.Where(delegate (Shape s) { return s.Id != _referenceShapeId; }).ToList();
                if (selection.Count == 0)
                {
                    MessageBox.Show(this, "当前选区只有参考体；请另选模板。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            ApplyTemplateSelection(slide, selection);
            UpdateSuggestion();
        }

        /// <summary>
        /// Uses the plain selection expanded to its leaf shapes, not the template normalizer, and
        /// takes the shape with the largest width or height as the reference. For example, shapes
        /// of 100x40 and 60x80 have spans of 100 and 80, so the first wins. When every shape has
        /// zero size, nothing is chosen and a warning is shown.
        /// </summary>
        private void PickReferenceFromSlide()
        {
            Slide slide;
            try
            {
                slide = RequireSlide();
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(this, ex.Message, "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            List<Shape> selection = ShapePictureHelper.CollectSelectedShapes(_app);
            selection = Shape3DMeshDistributionService.ExpandSelectedLeaves(selection);
            if (selection.Count == 0)
            {
                MessageBox.Show(this, "请先在幻灯片中选中参考体。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Shape largest = null;
            float maxSpan = 0f;
            foreach (Shape shape in selection)
            {
                float span = Math.Max(shape.Width, shape.Height);
                if (span > maxSpan)
                {
                    maxSpan = span;
                    largest = shape;
                }
            }

            if (largest == null)
            {
                MessageBox.Show(this, "未识别到参考体。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            ApplyReferenceSelection(slide, largest);
            // If the new reference was also a template, the templates are re-applied; the
            // reference id is now set, so the filter in ApplyTemplateSelection drops that shape.
            if (_templateShapeIds.Contains(largest.Id))
            {
                ApplyTemplateSelection(slide, ResolveTemplateShapes(slide));
            }
            _referenceKind.SelectedIndex = (int)ReferenceGeometryResolver.DetectKind(largest);
            RefreshPreview();
            UpdateSuggestion();
        }

        /// <summary>
        /// Rebuilds the template id list from the given shapes and skips the current reference. The
        /// label shows the count and at most three names, with an ellipsis beyond three; for
        /// example, five templates show three names followed by the ellipsis. When nothing remains
        /// after filtering, the label returns to its grey unpicked state.
        /// </summary>
        private void ApplyTemplateSelection(Slide slide, IList<Shape> shapes)
        {
            _slideId = slide.SlideID;
            _templateShapeIds.Clear();
            foreach (Shape shape in shapes)
            {
                if (shape.Id == _referenceShapeId)
                {
                    continue;
                }

                _templateShapeIds.Add(shape.Id);
            }

            if (_templateShapeIds.Count == 0)
            {
                _templateLabel.Text = "模板：未选取";
                _templateLabel.ForeColor = UiTheme.TextSecondary;
                return;
            }

            string[] names = shapes
                .Where(delegate (Shape s) { return s.Id != _referenceShapeId; })
                .Take(3)
                .Select(delegate (Shape s) { return s.Name; })
                .ToArray();
            string namesSuffix = _templateShapeIds.Count > 3 ? "…" : string.Empty;

            _templateLabel.Text = string.Format("模板：{0} 个（{1}{2}）", _templateShapeIds.Count, string.Join("、", names), namesSuffix);
            _templateLabel.ForeColor = UiTheme.TextPrimary;
        }

        /// <summary>
        /// Sets the reference id and label. The shown radius is half the larger side; for example,
        /// a 120x80 shape gives R≈60. The reference-kind list is left to the caller.
        /// </summary>
        private void ApplyReferenceSelection(Slide slide, Shape shape)
        {
            _slideId = slide.SlideID;
            _referenceShapeId = shape.Id;
            ReferenceGeometryKind kind = ReferenceGeometryResolver.DetectKind(shape);
            float r = Math.Max(shape.Width, shape.Height) * 0.5f;
            _referenceLabel.Text = string.Format("参考体：{0}（{1}，R≈{2:0.#} pt）", shape.Name, KindLabel(kind), r);
            _referenceLabel.ForeColor = UiTheme.TextPrimary;
        }

        /// <summary>
        /// Any kind not listed, including the sphere kind and the automatic kind, gets the sphere
        /// label.
        /// </summary>
        private static string KindLabel(ReferenceGeometryKind kind)
        {
            switch (kind)
            {
                case ReferenceGeometryKind.Ellipsoid:
                    return "椭球";
                case ReferenceGeometryKind.Box:
                    return "盒";
                case ReferenceGeometryKind.BallStick:
                    return "球棍";
                case ReferenceGeometryKind.ExternalMesh:
                    return "OBJ";
                default:
                    return "球";
            }
        }

        /// <summary>
        /// The checks run in order: template, reference, then a non-blank OBJ path when the
        /// external kind is selected. The first failure shows its warning and stops the OK.
        /// </summary>
        private bool ValidateBeforeOk()
        {
            if (_templateShapeIds.Count == 0)
            {
                MessageBox.Show(this, "请先读取模板。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if (_referenceShapeId <= 0)
            {
                MessageBox.Show(this, "请先读取参考体。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            if ((ReferenceGeometryKind)_referenceKind.SelectedIndex == ReferenceGeometryKind.ExternalMesh &&
                string.IsNullOrWhiteSpace(_externalPath.Text))
            {
                MessageBox.Show(this, "请选择外部 OBJ 文件。", "FireLorvara", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Maps the template ids back to shapes on the given slide, keeping their order and
        /// skipping ids no longer found; an empty id list gives an empty list.
        /// </summary>
        private List<Shape> ResolveTemplateShapes(Slide slide)
        {
            List<Shape> list = new List<Shape>();
            foreach (int id in _templateShapeIds)
            {
                Shape shape = ShapePictureHelper.FindShapeById(slide, id);
                if (shape != null)
                {
                    list.Add(shape);
                }
            }

            return list;
        }

        /// <summary>
        /// Largest width or height across all templates, plus 2%. For example, templates of 20x30
        /// and 25x10 give 30 × 1.02 = 30.6, and an empty list gives 0.
        /// </summary>
        private static float ComputeTemplateMinSeparation(IList<Shape> templates)
        {
            float maxSpan = 0f;
            foreach (Shape shape in templates)
            {
                maxSpan = Math.Max(maxSpan, Math.Max(shape.Width, shape.Height));
            }

            return Math.Max(0f, maxSpan * 1.02f);
        }

        /// <summary>
        /// Any failure in the COM chain is swallowed and returns null, as are a missing window or
        /// view and a view whose Slide is not a Slide, so callers only need a null check.
        /// </summary>
        private Slide TryGetSlide()
        {
            try
            {
                return _app?.ActiveWindow?.View?.Slide as Slide;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Throws InvalidOperationException instead of returning null; both pick handlers catch it
        /// and show its message.
        /// </summary>
        private Slide RequireSlide()
        {
            Slide slide = TryGetSlide();
            if (slide == null)
            {
                throw new InvalidOperationException("请先打开幻灯片。");
            }

            return slide;
        }

        private static Label MakeInfoLabel(string text)
        {
            return new Label
            {
                AutoSize = true,
                MaximumSize = new Size(280, 0),
                Text = text,
                ForeColor = UiTheme.TextSecondary
            };
        }

        /// <summary>
        /// Forces the content to dock to the top and stacks the section title above it inside a
        /// 440-wide card.
        /// </summary>
        private static Panel MakeGroup(string title, Control content)
        {
            content.Dock = DockStyle.Top;
            Panel card = UiTheme.CreateModernCard(true);
            card.Width = 440;
            TableLayoutPanel layout = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            layout.Controls.Add(UiTheme.CreateSectionTitle(title));
            layout.Controls.Add(content);
            card.Controls.Add(layout);
            return card;
        }

        /// <summary>
        /// Each logical column becomes a pair: a fixed 88-wide caption column and a percentage
        /// field column. With columns = 1, that is two grid columns, the second at 100%.
        /// </summary>
        private static TableLayoutPanel MakeFormGrid(int columns)
        {
            TableLayoutPanel grid = new TableLayoutPanel
            {
                ColumnCount = columns * 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0)
            };
            for (int c = 0; c < columns; c++)
            {
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88f));
                grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            }

            return grid;
        }

        /// <summary>
        /// The row index is taken from RowCount before it is incremented, so the first call on an
        /// empty grid uses row 0. columnIndex selects the caption/field pair, so index 1 writes to
        /// grid columns 2 and 3. An empty caption leaves the caption cell blank. The control's
        /// Margin and Anchor are overwritten.
        /// </summary>
        private static void AddFormRow(TableLayoutPanel grid, string caption, Control control, int columnIndex = 0)
        {
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            int col = columnIndex * 2;
            if (!string.IsNullOrEmpty(caption))
            {
                grid.Controls.Add(new Label
                {
                    Text = caption,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 8, 6, 4)
                }, col, row);
            }

            control.Margin = new Padding(0, 4, 8, 4);
            control.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            grid.Controls.Add(control, col + 1, row);
        }

        /// <summary>
        /// The collection initializer calls Controls.Add(control, column, row), placing the title,
        /// info label and button in rows 0, 1 and 2 of one column.
        /// </summary>
        private static Control WrapPickBlock(string title, Label info, Button button)
        {
            TableLayoutPanel block = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 0),
                Controls =
                {
                    { new Label { Text = title, AutoSize = true, Margin = new Padding(0, 0, 0, 4) }, 0, 0 },
                    { info, 0, 1 },
                    { button, 0, 2 }
                }
            };
            return block;
        }

        private void StyleOptionChecks()
        {
            // Includes the seed checkbox, which lives in the advanced grid rather than in the
            // options grid.
            CheckBox[] boxes = new CheckBox[] { _groupAfter, _includeReference, _includeTemplate, _allowOverlap, _partialSuccess, _surfaceOffset, _useSeed };
            foreach (CheckBox box in boxes)
            {
                UiTheme.StyleCheckBox(box);
            }

            UiTheme.StyleRadioButton(_modeSurface);
            UiTheme.StyleRadioButton(_modeVolume);
            UiTheme.StyleRadioButton(_modeShell);
        }

        /// <summary>
        /// Wrapping is off, so the controls stay on one line in argument order from left to right.
        /// </summary>
        private static FlowLayoutPanel MakeFlow(params Control[] controls)
        {
            FlowLayoutPanel flow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            foreach (Control control in controls)
            {
                flow.Controls.Add(control);
            }

            return flow;
        }
    }
}
