/*
 * Shows a modal WinForms dialog that edits a PlaneSubdivideOptions object for a PowerPoint
 * plane-subdivision command and previews what it would generate. The constructor starts a private
 * working copy from the caller's options or from PlaneSubdivideStyleStore, fills the controls from
 * it and builds the layout. Every wired control change runs RefreshUi. RefreshUi copies the
 * controls into the working copy, builds a preview mesh to show vertex, face, triangle and sphere
 * counts, and enables or disables dependent inputs. Pressing OK runs TryCommit, which re-syncs and
 * validates; UserOptions is replaced only when it succeeds.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.PlaneSubdivide;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Font = System.Drawing.Font;

namespace EVNERIA.UI
{
    internal sealed class PlaneSubdivideOptionsForm : Form
    {
        /// <summary>
        /// Optional PowerPoint host. When it is null, selected-shape mode cannot read a selection:
        /// the preview falls back to the rectangle case and TryCommit rejects that mode.
        /// </summary>
        private readonly Application _app;

        private readonly ComboBox _source = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 120
        };

        private readonly ComboBox _algorithm = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 120
        };

        /// <summary>
        /// Numeric inputs are assigned in the constructor through MakeInt or MakeDecimal, because
        /// their starting values come from _working.
        /// </summary>
        private readonly NumericUpDown _width;
        private readonly NumericUpDown _height;
        private readonly NumericUpDown _segX;
        private readonly NumericUpDown _segY;
        private readonly NumericUpDown _subdiv;
        private readonly ComboBox _placement = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 160
        };

        private readonly NumericUpDown _faceGrid;
        private readonly NumericUpDown _edgeSpacing;
        private readonly NumericUpDown _poissonPerFace;
        private readonly NumericUpDown _seed;
        private readonly NumericUpDown _sphere;
        private readonly NumericUpDown _rod;
        private readonly CheckBox _wireframe = new CheckBox
        {
            Text = "显示网格线",
            AutoSize = true
        };

        private readonly CheckBox _spheres = new CheckBox
        {
            Text = "分布小球",
            AutoSize = true
        };

        private readonly CheckBox _threeD = new CheckBox
        {
            Text = "立体球棍",
            AutoSize = true
        };

        private readonly CheckBox _faceFill = new CheckBox
        {
            Text = "填充面片（实心曲面）",
            AutoSize = true
        };

        private readonly NumericUpDown _faceAlpha;
        private readonly ComboBox _heightMode = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 120
        };

        private readonly NumericUpDown _amplitude;
        private readonly NumericUpDown _waveX;
        private readonly NumericUpDown _waveY;
        private readonly NumericUpDown _noiseScale;
        private readonly NumericUpDown _noiseMix;
        /// <summary>
        /// A height of 0 in MaximumSize leaves height unbounded, so with AutoSize the estimate text
        /// wraps at 540 pixels instead of widening the dialog.
        /// </summary>
        private readonly Label _estimate = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(540, 0),
            Padding = new Padding(0, 6, 0, 6)
        };

        /// <summary>
        /// Live copy that SyncFromControls overwrites on every change; callers only ever see a
        /// Clone of it through UserOptions.
        /// </summary>
        private PlaneSubdivideOptions _working;

        /// <summary>用户点击「生成」后的参数（已 Normalize）。</summary>
        public PlaneSubdivideOptions UserOptions { get; private set; }

        public PlaneSubdivideOptionsForm(PlaneSubdivideOptions initial, Application app = null)
        {
            _app = app;
            // Works on initial.Clone() rather than on initial itself; a null initial falls back to
            // whatever PlaneSubdivideStyleStore.LoadOrDefault returns.
            _working = initial != null
                ? initial.Clone()
                : PlaneSubdivideStyleStore.LoadOrDefault();
            _working.Normalize();
            // UserOptions is seeded before any control exists, so a cancelled dialog still exposes
            // the normalized starting options rather than null.
            UserOptions = _working.Clone();

            Text = "平面细分";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);
            Font = new Font("Microsoft YaHei UI", 9F);

            _source.Items.AddRange(PlaneSubdivideSourceNames.All);
            // The enum value is clamped into the valid item range before selection, so a stored
            // value past the list maps to the last item. For example, 5 with three names selects
            // index 2, and a negative value selects index 0.
            _source.SelectedIndex = Math.Max(0, Math.Min(
                (int)PlaneSubdivideSourceNames.All.Length - 1, (int)_working.SourceMode));

            _algorithm.Items.AddRange(PlaneSubdivideAlgorithmNames.All);
            _algorithm.SelectedIndex = Math.Max(0, Math.Min(
                (int)PlaneSubdivideAlgorithmNames.All.Length - 1, (int)_working.Algorithm));

            // MakeInt clamps after rounding, so a WidthPt of 900.4 rounds to 900 and is shown as
            // 800.
            _width = MakeInt(40, 800, (int)Math.Round(_working.WidthPt));
            _height = MakeInt(40, 800, (int)Math.Round(_working.HeightPt));
            _segX = MakeInt(1, 32, _working.SegmentsX);
            _segY = MakeInt(1, 32, _working.SegmentsY);
            _subdiv = MakeInt(0, 3, _working.SubdivideLevels);

            _placement.Items.AddRange(PlaneSubdividePlacementNames.All);
            _placement.SelectedIndex = Math.Max(0, Math.Min(
                (int)PlaneSubdividePlacementNames.All.Length - 1, (int)_working.Placement));

            _faceGrid = MakeInt(1, 6, _working.FaceGridDivisions);
            _edgeSpacing = MakeInt(6, 120, (int)Math.Round(_working.EdgeSampleSpacingPt));
            _poissonPerFace = MakeInt(0, 8, _working.FacePoissonMinPerFace);
            _seed = MakeInt(0, 9999, _working.RandomSeed);

            _sphere = MakeInt(2, 40, (int)Math.Round(_working.SphereRadiusPt));
            _rod = MakeInt(1, 12, (int)Math.Round(_working.RodWidthPt));
            _wireframe.Checked = _working.KeepWireframe;
            _spheres.Checked = _working.KeepSpheres;
            _threeD.Checked = _working.UseThreeD;
            _faceFill.Checked = _working.KeepFaceFill;
            _faceAlpha = MakeInt(0, 90, _working.FaceFillTransparency);

            _heightMode.Items.AddRange(PlaneSubdivideHeightModeNames.All);
            _heightMode.SelectedIndex = Math.Max(0, Math.Min(
                (int)PlaneSubdivideHeightModeNames.All.Length - 1, (int)_working.HeightMode));

            _amplitude = MakeDecimal(0, 120, 1, (decimal)_working.AmplitudePt);
            _waveX = MakeDecimal(0.5m, 12, 0.5m, (decimal)_working.WaveCyclesX);
            _waveY = MakeDecimal(0.5m, 12, 0.5m, (decimal)_working.WaveCyclesY);
            _noiseScale = MakeDecimal(0.5m, 24, 0.5m, (decimal)_working.NoiseScale);
            _noiseMix = MakeInt(0, 100, _working.NoiseMixPercent);

            var hint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(540, 0),
                ForeColor = Color.FromArgb(100, 116, 139),
                Text = "支持矩形/选中形状（含自由曲线）：四顶点按双线性面片，多边形自动裁剪；可选 Catmull-Clark 平滑细分、面内 Poisson 布球，以及水波/随机起伏高度场（需立体球棍）。"
            };

            // Three label/control pairs per row: label columns size to their text, and control
            // columns are fixed at 72 pixels to match the Width given in MakeInt and MakeDecimal.
            var grid = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 6,
                RowCount = 7,
                Padding = new Padding(0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));

            AddRow(grid, 0, "平面源", _source, "算法", _algorithm, "细分级", _subdiv);
            AddRow(grid, 1, "宽 (pt)", _width, "高 (pt)", _height, "分布", _placement);
            AddRow(grid, 2, "X 分段", _segX, "Y 分段", _segY, "面内格", _faceGrid);
            AddRow(grid, 3, "边距 (pt)", _edgeSpacing, "Poisson/面", _poissonPerFace, "随机种子", _seed);
            // Row 4 has only two pairs; AddRow skips the null third pair and leaves its cells
            // empty.
            AddRow(grid, 4, "球径 (pt)", _sphere, "线宽 (pt)", _rod, null, null);
            AddRow(grid, 5, "高度场", _heightMode, "振幅 (pt)", _amplitude, "噪波混合%", _noiseMix);
            AddRow(grid, 6, "X 波数", _waveX, "Y 波数", _waveY, "噪波尺度", _noiseScale);

            var checks = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 8, 0, 0)
            };
            checks.Controls.Add(_wireframe);
            checks.Controls.Add(_spheres);
            checks.Controls.Add(_faceFill);
            checks.Controls.Add(new Label
            {
                Text = "面透明度%",
                AutoSize = true,
                Padding = new Padding(8, 4, 4, 0)
            });
            checks.Controls.Add(_faceAlpha);
            checks.Controls.Add(_threeD);

            // Because the OK button carries DialogResult.OK, clicking it would close the dialog
            // unless the Click handler resets the result.
            var ok = new Button { Text = "生成", DialogResult = DialogResult.OK, AutoSize = true };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, AutoSize = true };
            ok.Click += (_, __) =>
            {
                if (!TryCommit())
                {
                    // WinForms assigns the button's DialogResult to the form before raising Click,
                    // so setting None here keeps the dialog open after a failed validation.
                    DialogResult = DialogResult.None;
                }
            };

            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(0, 12, 0, 0)
            };
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);

            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            stack.Controls.Add(hint);
            stack.Controls.Add(grid);
            stack.Controls.Add(_estimate);
            stack.Controls.Add(checks);
            stack.Controls.Add(buttons);
            Controls.Add(stack);

            // Enter goes through the same OK button and its Click handler, so keyboard
            // confirmation is validated too.
            AcceptButton = ok;
            CancelButton = cancel;

            // Handlers are attached only after every initial value is set, so building the form
            // does not fire RefreshUi once per control.
            foreach (var numeric in new[] { _width, _height, _segX, _segY, _subdiv, _faceGrid,
                         _edgeSpacing, _poissonPerFace, _seed, _sphere, _rod, _amplitude, _waveX, _waveY,
                         _noiseScale, _noiseMix, _faceAlpha })
            {
                numeric.ValueChanged += (_, __) => RefreshUi();
            }

            _source.SelectedIndexChanged += (_, __) => RefreshUi();
            _algorithm.SelectedIndexChanged += (_, __) => RefreshUi();
            _placement.SelectedIndexChanged += (_, __) => RefreshUi();
            _wireframe.CheckedChanged += (_, __) => RefreshUi();
            _spheres.CheckedChanged += (_, __) => RefreshUi();
            _faceFill.CheckedChanged += (_, __) => RefreshUi();
            _heightMode.SelectedIndexChanged += (_, __) => RefreshUi();

            UiTheme.ApplyFormChrome(this);
            UiTheme.StyleComboBox(_source);
            UiTheme.StyleComboBox(_algorithm);
            UiTheme.StyleComboBox(_placement);
            UiTheme.StyleComboBox(_heightMode);

            foreach (var numeric in new[] { _width, _height, _segX, _segY, _subdiv, _faceGrid,
                         _edgeSpacing, _poissonPerFace, _seed, _sphere, _rod, _amplitude, _waveX, _waveY,
                         _noiseScale, _noiseMix, _faceAlpha })
            {
                UiTheme.StyleNumericUpDown(numeric);
            }

            UiTheme.StyleCheckBox(_wireframe);
            UiTheme.StyleCheckBox(_spheres);
            UiTheme.StyleCheckBox(_faceFill);
            UiTheme.StyleCheckBox(_threeD);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);

            // First explicit pass that fills the estimate and sets the enabled states, since no
            // event has fired yet.
            RefreshUi();
        }

        private void RefreshUi()
        {
            // Syncing first makes the preview and enable rules below reflect the controls as they
            // are now, not the last committed options.
            SyncFromControls();
            var isShape = _working.SourceMode == PlaneSubdivideSourceMode.SelectedShape;
            // In shape mode the size comes from the selection outline, so the manual width and
            // height inputs are disabled.
            _width.Enabled = _height.Enabled = !isShape;

            PlaneSubdivideSelectionInfo sel = null;
            if (isShape && _app != null)
            {
                // The boolean result is ignored; only whether sel ends up non-null decides which
                // Build overload runs below.
                PlaneSubdivideShapeReader.TryRead(_app, out sel);
            }

            // Without a readable selection, the preview mesh is built with null selection info and
            // fixed 360 by 270 size arguments.
            var mesh = sel != null
                ? PlaneSubdivideGeometry.Build(_working, sel, null, null)
                : PlaneSubdivideGeometry.Build(_working, null, 360f, 270f);
            var nVert = mesh.Vertices.Count;
            var nQuad = mesh.Quads.Count;
            // The triangle figure is derived as two per quad. For example, 16 quads give 32
            // triangles when face fill is on and 0 when it is off.
            var nTri = _working.KeepFaceFill ? nQuad * 2 : 0;
            // Placement points are collected only when spheres are enabled, which skips that work
            // otherwise.
            var nSph = _working.KeepSpheres
                ? PlaneSubdivideGeometry.CollectPlacementPoints(mesh, _working).Count
                : 0;

            _faceAlpha.Enabled = _working.KeepFaceFill;
            _faceGrid.Enabled = _working.Placement == PlaneSubdividePlacementMode.FaceGrid;
            _edgeSpacing.Enabled = _working.Placement == PlaneSubdividePlacementMode.EdgeUniform;
            // Poisson count and random seed apply only to FacePoisson placement, so both are
            // enabled together.
            _poissonPerFace.Enabled = _seed.Enabled = _working.Placement == PlaneSubdividePlacementMode.FacePoisson;
            RefreshHeightControls();

            var src = isShape ? (sel != null ? "已读取选区轮廓" : "未选中有效形状") : "居中矩形";
            _estimate.Text = string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                "{0} · 约 {1} 顶点 / {2} 面 / {3} 三角面片 / {4} 小球",
                src,
                nVert,
                mesh.Quads.Count,
                nTri,
                nSph);
        }

        /// <summary>
        /// Casting SelectedIndex straight to each enum depends on every *Names.All array being
        /// ordered like its enum's values.
        /// </summary>
        private void SyncFromControls()
        {
            _working.SourceMode = (PlaneSubdivideSourceMode)_source.SelectedIndex;
            _working.Algorithm = (PlaneSubdivideAlgorithm)_algorithm.SelectedIndex;
            _working.WidthPt = (float)_width.Value;
            _working.HeightPt = (float)_height.Value;
            _working.SegmentsX = (int)_segX.Value;
            _working.SegmentsY = (int)_segY.Value;
            _working.SubdivideLevels = (int)_subdiv.Value;
            _working.Placement = (PlaneSubdividePlacementMode)_placement.SelectedIndex;
            _working.FaceGridDivisions = (int)_faceGrid.Value;
            _working.EdgeSampleSpacingPt = (float)_edgeSpacing.Value;
            _working.FacePoissonMinPerFace = (int)_poissonPerFace.Value;
            _working.RandomSeed = (int)_seed.Value;
            _working.SphereRadiusPt = (float)_sphere.Value;
            _working.RodWidthPt = (float)_rod.Value;
            _working.KeepWireframe = _wireframe.Checked;
            _working.KeepSpheres = _spheres.Checked;
            _working.KeepFaceFill = _faceFill.Checked;
            _working.FaceFillTransparency = (int)_faceAlpha.Value;
            _working.UseThreeD = _threeD.Checked;
            _working.HeightMode = (PlaneSubdivideHeightMode)_heightMode.SelectedIndex;
            _working.AmplitudePt = (float)_amplitude.Value;
            _working.WaveCyclesX = (float)_waveX.Value;
            _working.WaveCyclesY = (float)_waveY.Value;
            _working.NoiseScale = (float)_noiseScale.Value;
            _working.NoiseMixPercent = (int)_noiseMix.Value;
            // Normalize runs after every field is assigned, so UsesHeightDisplacement below is
            // read from the normalized values.
            _working.Normalize();

            if (_working.UsesHeightDisplacement)
            {
                // Height displacement needs the 3D ball-and-rod style, so the box is forced on.
                // _threeD has no CheckedChanged handler, so this does not re-enter RefreshUi.
                _threeD.Checked = true;
            }
        }

        /// <summary>
        /// Reads the height mode from the combo box itself and derives which wave and noise inputs
        /// are relevant to it.
        /// </summary>
        private void RefreshHeightControls()
        {
            var mode = (PlaneSubdivideHeightMode)_heightMode.SelectedIndex;
            var flat = mode == PlaneSubdivideHeightMode.Flat;
            _amplitude.Enabled = !flat;
            var wave = mode == PlaneSubdivideHeightMode.WaterWave || mode == PlaneSubdivideHeightMode.WaveAndNoise;
            var noise = mode == PlaneSubdivideHeightMode.RandomNoise || mode == PlaneSubdivideHeightMode.WaveAndNoise;
            _waveX.Enabled = _waveY.Enabled = wave && !flat;
            _noiseScale.Enabled = noise && !flat;
            _noiseMix.Enabled = mode == PlaneSubdivideHeightMode.WaveAndNoise && !flat;
            // A non-flat height field forces face fill on. Setting Checked raises CheckedChanged,
            // which runs a nested RefreshUi and SyncFromControls; that nesting ends because the
            // box is already checked on the second pass.
            if (!flat && !_faceFill.Checked)
            {
                _faceFill.Checked = true;
            }

            // The 3D box is locked while displacement is in use, matching SyncFromControls, which
            // forces it checked in that case.
            if (_working.UsesHeightDisplacement)
            {
                _threeD.Enabled = false;
            }
            else
            {
                _threeD.Enabled = true;
            }
        }

        /// <summary>
        /// Returns false after warning the user and leaves UserOptions untouched; on success it
        /// publishes a Clone of the synced working copy.
        /// </summary>
        private bool TryCommit()
        {
            SyncFromControls();
            // At least one output kind must stay enabled: wireframe, spheres or face fill.
            if (!_working.KeepWireframe && !_working.KeepSpheres && !_working.KeepFaceFill)
            {
                MessageBox.Show(this, "请至少启用网格线、填充面片或分布小球之一。", Text, MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return false;
            }

            if (_working.SourceMode == PlaneSubdivideSourceMode.SelectedShape)
            {
                // The selection is read again at commit time because it may have changed since the
                // last preview refresh.
                if (_app == null || !PlaneSubdivideShapeReader.TryRead(_app, out _))
                {
                    MessageBox.Show(this, "「选中形状」模式需要先选中一个矩形或封闭自由曲线。",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }

            UserOptions = _working.Clone();
            return true;
        }

        /// <summary>
        /// Minimum and Maximum are set before Value in the initializer, and Value is clamped first,
        /// because NumericUpDown throws ArgumentOutOfRangeException for a Value outside its range.
        /// </summary>
        private static NumericUpDown MakeInt(int min, int max, int value)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 72
            };
        }

        /// <summary>
        /// One decimal place is shown when the step is below 1: a step of 0.5 displays values like
        /// 2.5, and a step of 1 displays whole numbers.
        /// </summary>
        private static NumericUpDown MakeDecimal(decimal min, decimal max, decimal increment, decimal value)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = increment,
                DecimalPlaces = increment < 1 ? 1 : 0,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 72
            };
        }

        /// <summary>
        /// col advances only for pairs that are present, so a skipped pair shifts later pairs left;
        /// if l1 is empty, l2 lands in column 0. The first label has no left margin, and later
        /// labels get 12 pixels to separate the pairs.
        /// </summary>
        private static void AddRow(TableLayoutPanel grid, int row,
            string l1, Control c1, string l2, Control c2, string l3, Control c3)
        {
            var col = 0;
            if (!string.IsNullOrEmpty(l1) && c1 != null)
            {
                grid.Controls.Add(new Label { Text = l1, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 6) }, col++, row);
                grid.Controls.Add(c1, col++, row);
            }

            if (!string.IsNullOrEmpty(l2) && c2 != null)
            {
                grid.Controls.Add(new Label { Text = l2, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(12, 6, 8, 6) }, col++, row);
                grid.Controls.Add(c2, col++, row);
            }

            if (!string.IsNullOrEmpty(l3) && c3 != null)
            {
                grid.Controls.Add(new Label { Text = l3, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(12, 6, 8, 6) }, col++, row);
                grid.Controls.Add(c3, col, row);
            }
        }
    }
}
