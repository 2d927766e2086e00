/*
 * A fixed dialog that picks PowerPoint shapes by a 3D volume, with five tabs that each hold the
 * parameters of one filter mode and three buttons that select, invert or delete. When the form is
 * first shown, it captures a candidate list through Shape3DVolumeSelectionService and fills every
 * spin box with defaults derived from that list. Each action turns the active tab into a
 * VolumeSelectionOptions, passes the candidates to the service, and keeps the returned matches in
 * _lastAppliedSelection. The invert and delete actions then work from that stored list. The _busy
 * flag wraps each action, and closing the form asks the service to clear the contrast highlight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services.Shape3D;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.UI
{
    /// <summary>图形体积选择窗口（球体 / 中心高度 / 角度 / 立方体 / 四面体）。</summary>
    internal sealed class VolumeSelectionForm : Form
    {
        /// <summary>
        /// The same asset key sets the window icon and the icon in the dialog header built in the
        /// constructor.
        /// </summary>
        private const string IconAssetKey = "volume_select";
        /// <summary>
        /// Shared width for the tab control and for the wrap limit of the status label.
        /// </summary>
        private const int ContentWidth = 640;
        private const int TabContentHeight = 360;

        private readonly PowerPoint.Application _app;
        private readonly TabControl _tabs;
        private readonly NumericUpDown _sphereX, _sphereY, _sphereZ, _outerRadius, _innerRadius;
        private readonly NumericUpDown _heightMin, _heightMax;
        private readonly CheckBox _chkRx, _chkRy, _chkRz;
        private readonly NumericUpDown _rxMin, _rxMax, _ryMin, _ryMax, _rzMin, _rzMax;
        private readonly NumericUpDown _cubeX, _cubeY, _cubeZ, _cubeSizeX, _cubeSizeY, _cubeSizeZ;
        private readonly NumericUpDown _tetraX, _tetraY, _tetraZ, _tetraRadius;
        private readonly Label _lblStatus;
        /// <summary>
        /// True while one of the three actions runs, so BeginBusy refuses a second action until
        /// EndBusy resets it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Shapes captured from PowerPoint when the form is shown. EnsureCandidates captures them
        /// again whenever this list is null or empty.
        /// </summary>
        private List<VolumeSelectionSample> _candidates = new List<VolumeSelectionSample>();
        /// <summary>
        /// Matches from the last Select or Invert, kept non-null. Invert flips from this list,
        /// Delete removes it, and Delete then resets it to empty.
        /// </summary>
        private List<PowerPoint.Shape> _lastAppliedSelection = new List<PowerPoint.Shape>();

        public VolumeSelectionForm(PowerPoint.Application app)
        {
            // Candidates come only from this application object, so a null one fails at
            // construction rather than at the first action.
            _app = app ?? throw new ArgumentNullException(nameof(app));
            Text = "体积选择";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = true;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(680, 0);
            Padding = new Padding(24, 18, 24, 18);
            DialogIconHelper.TryApplyFormIcon(this, IconAssetKey);

            // The spins are created before the tab pages because the Build*Page methods place
            // these same instances. The values here are placeholders that RefreshCandidates
            // overwrites once the form is shown.
            _sphereX = CreateSpin();
            _sphereY = CreateSpin();
            _sphereZ = CreateSpin();
            _outerRadius = CreateSpin(0, 20000, 100);
            _innerRadius = CreateSpin(0, 20000, 0);
            _heightMin = CreateSpin();
            _heightMax = CreateSpin(-20000, 20000, 100);
            // Only the X axis starts checked, so the default angle filter enables X rotation
            // alone.
            _chkRx = CreateAxisCheck("X", true);
            _chkRy = CreateAxisCheck("Y", false);
            _chkRz = CreateAxisCheck("Z", false);
            // Angle spins accept -360 through 720 degrees, wider than one turn, and SetSpin clamps
            // any filled-in default into that range.
            _rxMin = CreateSpin(-360, 720, 0);
            _rxMax = CreateSpin(-360, 720, 360);
            _ryMin = CreateSpin(-360, 720, 0);
            _ryMax = CreateSpin(-360, 720, 360);
            _rzMin = CreateSpin(-360, 720, 0);
            _rzMax = CreateSpin(-360, 720, 360);
            _cubeX = CreateSpin();
            _cubeY = CreateSpin();
            _cubeZ = CreateSpin();
            _cubeSizeX = CreateSpin(0, 20000, 100);
            _cubeSizeY = CreateSpin(0, 20000, 100);
            _cubeSizeZ = CreateSpin(0, 20000, 100);
            _tetraX = CreateSpin();
            _tetraY = CreateSpin();
            _tetraZ = CreateSpin();
            _tetraRadius = CreateSpin(0, 20000, 100);

            _tabs = new TabControl
            {
                Width = ContentWidth,
                Height = 402,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f, FontStyle.Regular),
                Padding = new Point(16, 8),
                ItemSize = new Size(112, 36),
                SizeMode = TabSizeMode.Fixed,
                Margin = new Padding(0, 0, 0, 12)
            };
            // The order of these calls fixes SelectedIndex as 0 sphere, 1 height, 2 angle, 3 cube
            // and 4 tetrahedron, which BuildOptions maps to modes, so reordering them changes
            // which options get built.
            _tabs.TabPages.Add(BuildSpherePage());
            _tabs.TabPages.Add(BuildHeightPage());
            _tabs.TabPages.Add(BuildAnglePage());
            _tabs.TabPages.Add(BuildCubePage());
            _tabs.TabPages.Add(BuildTetraPage());

            // One status line serves every action: secondary gray for information, primary for
            // results, and red 185, 28, 28 for errors. A MaximumSize height of 0 lets AutoSize
            // wrap the text at ContentWidth instead of growing wider.
            _lblStatus = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(ContentWidth, 0),
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = UiTheme.TextSecondary,
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 9.5f),
                Margin = new Padding(0, 4, 0, 10),
                Text = "打开前请先选中阵列对象。"
            };

            var btnSelect = CreateBottomButton("选择");
            // Select always passes false, because the flag only changes the status wording and
            // inversion goes through RunInvert instead.
            btnSelect.Click += (_, _) => RunSelect(false);
            var btnInvert = CreateBottomButton("反选");
            btnInvert.Click += (_, _) => RunInvert();
            var btnDelete = CreateBottomButton("删除");
            btnDelete.Click += (_, _) => RunDelete();

            var actionRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 0)
            };
            actionRow.Controls.Add(btnSelect);
            actionRow.Controls.Add(btnInvert);
            actionRow.Controls.Add(btnDelete);

            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            root.Controls.Add(UiTheme.CreateDialogHeader("体积选择", "按球体 / 中心高度 / 角度 / 立方体 / 四面体筛选；选中对象描边高亮，未选中轻微淡化。", IconAssetKey));
            root.Controls.Add(_tabs);
            root.Controls.Add(_lblStatus);
            root.Controls.Add(actionRow);
            Controls.Add(root);
            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(btnSelect);
            UiTheme.StyleSecondaryButton(btnInvert);
            UiTheme.StyleSecondaryButton(btnDelete);
            UiTheme.FormatDialogButton(btnSelect);
            UiTheme.FormatDialogButton(btnInvert);
            UiTheme.FormatDialogButton(btnDelete);
            // Spins are styled through EnumerateSpins, so a new spin field must also be added
            // there to match the others.
            foreach (var spin in EnumerateSpins())
                UiTheme.StyleNumericUpDown(spin);
            foreach (var chk in new[] { _chkRx, _chkRy, _chkRz })
                UiTheme.StyleCheckBox(chk);

            // Exceptions from clearing the highlight are swallowed so that a PowerPoint failure
            // never stops the dialog from closing.
            FormClosing += (_, _) =>
            {
                try { Shape3DVolumeSelectionService.ClearContrastHighlight(_app); } catch { }
            };

            // Capture runs on Shown, after the window is visible, so a failure appears in the red
            // status line instead of preventing the form from opening.
            Shown += (_, _) =>
            {
                try { RefreshCandidates(); }
                catch (Exception ex)
                {
                    _lblStatus.ForeColor = Color.FromArgb(185, 28, 28);
                    _lblStatus.Text = ex.Message;
                }
            };
        }

        private TabPage BuildSpherePage()
        {
            var page = CreateTabPage("球体");
            // An inner radius above zero turns the sphere into a shell, and BuildOptions passes it
            // through as InnerRadius next to the outer radius in Size.
            page.Controls.Add(BuildPageStack(
                CreateParamCard("体心坐标 / 磅", "选框中心 + 距底边高度（Z）。", CreateXyzRow(_sphereX, _sphereY, _sphereZ)),
                CreateParamCard("球体尺寸 / 磅", "外半径为实心球；内半径 > 0 时筛球壳。", CreateFieldRow("外半径", _outerRadius), CreateFieldRow("内半径", _innerRadius))));
            return page;
        }

        private TabPage BuildHeightPage()
        {
            var page = CreateTabPage("中心高度");
            page.Controls.Add(BuildPageStack(
                CreateParamCard("中心高度范围 / 磅", "按体心 Z（距底边高度）区间筛选。", CreateFieldRow("最小", _heightMin), CreateFieldRow("最大", _heightMax))));
            return page;
        }

        private TabPage BuildAnglePage()
        {
            var page = CreateTabPage("角度");
            page.Controls.Add(BuildPageStack(
                CreateParamCard("三维旋转角度 / °", "勾选轴后按最小～最大范围筛选。",
                    CreateAngleRow(_chkRx, _rxMin, _rxMax),
                    CreateAngleRow(_chkRy, _ryMin, _ryMax),
                    CreateAngleRow(_chkRz, _rzMin, _rzMax))));
            return page;
        }

        private TabPage BuildCubePage()
        {
            var page = CreateTabPage("立方体");
            // Cube sizes are full edge lengths, sent as SizeX, SizeY and SizeZ. The null hint
            // makes CreateParamCard skip the hint label.
            page.Controls.Add(BuildPageStack(
                CreateParamCard("体心坐标 / 磅", null, CreateXyzRow(_cubeX, _cubeY, _cubeZ)),
                CreateParamCard("立方体尺寸 / 磅", "长宽高为全边长。", CreateFieldRow("长", _cubeSizeX), CreateFieldRow("宽", _cubeSizeY), CreateFieldRow("高", _cubeSizeZ))));
            return page;
        }

        private TabPage BuildTetraPage()
        {
            var page = CreateTabPage("四面体");
            // A single radius spin drives the tetrahedron, and it is sent as Size just like the
            // sphere's outer radius.
            page.Controls.Add(BuildPageStack(
                CreateParamCard("体心坐标 / 磅", null, CreateXyzRow(_tetraX, _tetraY, _tetraZ)),
                CreateParamCard("四面体尺寸 / 磅", "外接球半径（体心到顶点）。", CreateFieldRow("外接球半径", _tetraRadius))));
            return page;
        }

        /// <summary>
        /// Captures the candidates again and rewrites all 23 spins from the defaults that
        /// FillDefaultsFromSamples writes into a fresh options object. One center feeds the sphere,
        /// cube and tetrahedron tabs, and Size feeds both radii. The inner radius is reset to 0, so
        /// a shell setting never survives a refresh.
        /// </summary>
        private void RefreshCandidates()
        {
            _candidates = Shape3DVolumeSelectionService.CaptureCandidates(_app);
            var bounds = new VolumeSelectionOptions();
            Shape3DVolumeSelectionService.FillDefaultsFromSamples(_candidates, bounds);

            SetSpin(_sphereX, bounds.CenterX);
            SetSpin(_sphereY, bounds.CenterY);
            SetSpin(_sphereZ, bounds.CenterZ);
            SetSpin(_outerRadius, bounds.Size);
            SetSpin(_innerRadius, 0f);

            SetSpin(_cubeX, bounds.CenterX);
            SetSpin(_cubeY, bounds.CenterY);
            SetSpin(_cubeZ, bounds.CenterZ);
            SetSpin(_cubeSizeX, bounds.SizeX);
            SetSpin(_cubeSizeY, bounds.SizeY);
            SetSpin(_cubeSizeZ, bounds.SizeZ);

            SetSpin(_tetraX, bounds.CenterX);
            SetSpin(_tetraY, bounds.CenterY);
            SetSpin(_tetraZ, bounds.CenterZ);
            SetSpin(_tetraRadius, bounds.Size);

            // The height and angle ranges come from the same filled options, so those tabs start
            // from the ZMin to ZMax span and the per-axis limits.
            SetSpin(_heightMin, bounds.ZMin);
            SetSpin(_heightMax, bounds.ZMax);

            SetSpin(_rxMin, bounds.RxMin);
            SetSpin(_rxMax, bounds.RxMax);
            SetSpin(_ryMin, bounds.RyMin);
            SetSpin(_ryMax, bounds.RyMax);
            SetSpin(_rzMin, bounds.RzMin);
            SetSpin(_rzMax, bounds.RzMax);

            // The color is reset here because an earlier failure may have left the label red.
            _lblStatus.ForeColor = UiTheme.TextSecondary;
            _lblStatus.Text = $"候选 {_candidates.Count} 个对象 · 已填入体心与默认尺寸";
        }

        /// <summary>
        /// Captures lazily when nothing is held yet. Because RefreshCandidates rewrites every spin,
        /// any values typed before this point are replaced before BuildOptions reads them.
        /// </summary>
        private void EnsureCandidates()
        {
            if (_candidates == null || _candidates.Count == 0)
                RefreshCandidates();
        }

        /// <summary>
        /// Builds options from the active tab, lets the service select within the candidates,
        /// stores the matched shapes and highlights them against the rest. The count shown is
        /// ApplySelection's return value.
        /// </summary>
        private void RunSelect(bool invert)
        {
            if (!BeginBusy()) return;
            try
            {
                EnsureCandidates();
                var options = BuildOptions();
                var count = Shape3DVolumeSelectionService.ApplySelection(_app, _candidates, options, invert, out var matched);
                // A null out list becomes empty so that Invert and Delete never receive null.
                _lastAppliedSelection = matched ?? new List<PowerPoint.Shape>();
                Shape3DVolumeSelectionService.ApplyContrastHighlight(_app, _candidates, _lastAppliedSelection);
                _lblStatus.ForeColor = UiTheme.TextPrimary;
                _lblStatus.Text = invert
                    ? $"已选中体积外 {count} 个（选中已描边高亮）"
                    : $"已选中体积内 {count} 个（选中已描边高亮）";
                // Brings the dialog back to the front after PowerPoint has been driven, on success
                // and on error alike.
                KeepDialogForeground();
            }
            catch (Exception ex)
            {
                _lblStatus.ForeColor = Color.FromArgb(185, 28, 28);
                _lblStatus.Text = ex.Message;
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                KeepDialogForeground();
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Ignores the tabs and spins entirely: it hands the last stored match to
        /// InvertWithinCandidates and replaces it with the new match, so two Invert clicks in a row
        /// feed each result back in.
        /// </summary>
        private void RunInvert()
        {
            if (!BeginBusy()) return;
            try
            {
                EnsureCandidates();
                var count = Shape3DVolumeSelectionService.InvertWithinCandidates(
                    _app, _candidates, _lastAppliedSelection, out var matched);
                _lastAppliedSelection = matched ?? new List<PowerPoint.Shape>();
                Shape3DVolumeSelectionService.ApplyContrastHighlight(_app, _candidates, _lastAppliedSelection);
                _lblStatus.ForeColor = UiTheme.TextPrimary;
                _lblStatus.Text = $"已反选，当前选中 {count} 个（选中已描边高亮）";
                KeepDialogForeground();
            }
            catch (Exception ex)
            {
                _lblStatus.ForeColor = Color.FromArgb(185, 28, 28);
                _lblStatus.Text = ex.Message;
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                KeepDialogForeground();
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Deletes based on the stored match list rather than the current tab, then empties that
        /// list so a repeated Delete passes an empty list. The status text reads _candidates.Count
        /// after the service returns.
        /// </summary>
        private void RunDelete()
        {
            if (!BeginBusy()) return;
            try
            {
                EnsureCandidates();
                var count = Shape3DVolumeSelectionService.DeleteCurrentSelection(_app, _candidates, _lastAppliedSelection);
                _lastAppliedSelection = new List<PowerPoint.Shape>();
                _lblStatus.ForeColor = UiTheme.TextPrimary;
                _lblStatus.Text = $"已删除 {count} 个对象 · 候选剩余 {_candidates.Count}";
                // A zero count, for example Delete before any Select, gets an explicit prompt in
                // addition to the status text.
                if (count == 0)
                    MessageBox.Show(this, "没有可删除的选中对象。请先点「选择」或「反选」。",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                KeepDialogForeground();
            }
            catch (Exception ex)
            {
                _lblStatus.ForeColor = Color.FromArgb(185, 28, 28);
                _lblStatus.Text = ex.Message;
                // Errors here use a warning icon, while Select and Invert report errors with an
                // information icon.
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                KeepDialogForeground();
            }
            finally
            {
                EndBusy();
            }
        }

        /// <summary>
        /// Returns false and changes nothing when an action is already running. Otherwise it sets
        /// the flag and switches both the form's wait cursor and the current cursor.
        /// </summary>
        private bool BeginBusy()
        {
            if (_busy) return false;
            _busy = true;
            UseWaitCursor = true;
            Cursor.Current = Cursors.WaitCursor;
            return true;
        }

        /// <summary>
        /// Called from each action's finally block, so the flag and cursors are restored even after
        /// an exception.
        /// </summary>
        private void EndBusy()
        {
            _busy = false;
            UseWaitCursor = false;
            Cursor.Current = Cursors.Default;
        }

        private void KeepDialogForeground()
        {
            try
            {
                // Show on a disposed form throws ObjectDisposedException, so this returns early
                // once the dialog is gone.
                if (IsDisposed) return;
                Show();
                BringToFront();
                Activate();
            }
            catch
            {
                // 当前对话框被操作 PowerPoint 时可能失焦。
            }
        }

        /// <summary>
        /// Each tab fills only the fields of its own mode, and the other fields keep the
        /// VolumeSelectionOptions defaults. Spin values are cast from decimal to float.
        /// </summary>
        private VolumeSelectionOptions BuildOptions()
        {
            var tag = _tabs.SelectedIndex;
            // The default arm covers index 0 and any index outside 1 to 4, so the sphere is the
            // fallback mode.
            return tag switch
            {
                1 => new VolumeSelectionOptions
                {
                    Mode = VolumeSelectionMode.BottomZ,
                    ZMin = (float)_heightMin.Value,
                    ZMax = (float)_heightMax.Value
                },
                2 => new VolumeSelectionOptions
                {
                    Mode = VolumeSelectionMode.Rotation,
                    UseRotationX = _chkRx.Checked,
                    UseRotationY = _chkRy.Checked,
                    UseRotationZ = _chkRz.Checked,
                    RxMin = (float)_rxMin.Value,
                    RxMax = (float)_rxMax.Value,
                    RyMin = (float)_ryMin.Value,
                    RyMax = (float)_ryMax.Value,
                    RzMin = (float)_rzMin.Value,
                    RzMax = (float)_rzMax.Value
                },
                3 => new VolumeSelectionOptions
                {
                    Mode = VolumeSelectionMode.Cube,
                    CenterX = (float)_cubeX.Value,
                    CenterY = (float)_cubeY.Value,
                    CenterZ = (float)_cubeZ.Value,
                    SizeX = (float)_cubeSizeX.Value,
                    SizeY = (float)_cubeSizeY.Value,
                    SizeZ = (float)_cubeSizeZ.Value
                },
                4 => new VolumeSelectionOptions
                {
                    Mode = VolumeSelectionMode.Tetrahedron,
                    CenterX = (float)_tetraX.Value,
                    CenterY = (float)_tetraY.Value,
                    CenterZ = (float)_tetraZ.Value,
                    Size = (float)_tetraRadius.Value
                },
                _ => new VolumeSelectionOptions
                {
                    Mode = VolumeSelectionMode.Sphere,
                    CenterX = (float)_sphereX.Value,
                    CenterY = (float)_sphereY.Value,
                    CenterZ = (float)_sphereZ.Value,
                    Size = (float)_outerRadius.Value,
                    InnerRadius = (float)_innerRadius.Value
                }
            };
        }

        /// <summary>
        /// Yields all 23 spin fields once each, in tab order; the constructor uses this only for
        /// styling.
        /// </summary>
        private IEnumerable<NumericUpDown> EnumerateSpins()
        {
            yield return _sphereX; yield return _sphereY; yield return _sphereZ;
            yield return _outerRadius; yield return _innerRadius;
            yield return _heightMin; yield return _heightMax;
            yield return _rxMin; yield return _rxMax; yield return _ryMin; yield return _ryMax; yield return _rzMin; yield return _rzMax;
            yield return _cubeX; yield return _cubeY; yield return _cubeZ; yield return _cubeSizeX; yield return _cubeSizeY; yield return _cubeSizeZ;
            yield return _tetraX; yield return _tetraY; yield return _tetraZ; yield return _tetraRadius;
        }

        private static TabPage CreateTabPage(string title)
        {
            return new TabPage(title)
            {
                BackColor = UiTheme.FormBack,
                Padding = new Padding(12, 14, 12, 12),
                UseVisualStyleBackColor = false
            };
        }

        /// <summary>
        /// Stacks the cards in a single column that fills the tab page. Scrolling is off, so the
        /// cards must fit within the page height.
        /// </summary>
        private static TableLayoutPanel BuildPageStack(params Control[] cards)
        {
            var stack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                AutoScroll = false,
                Padding = new Padding(4, 4, 4, 4),
                BackColor = UiTheme.FormBack
            };
            foreach (var c in cards)
                stack.Controls.Add(c);
            return stack;
        }

        /// <summary>
        /// Builds a titled card: a section title, then a hint label only when the hint is not
        /// blank, then the given rows in order.
        /// </summary>
        private static Panel CreateParamCard(string title, string hint, params Control[] rows)
        {
            var card = UiTheme.CreateModernCard(true);
            card.Dock = DockStyle.Top;
            card.Margin = new Padding(0, 0, 0, 12);
            var inner = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                Padding = new Padding(6, 6, 6, 6)
            };
            inner.Controls.Add(UiTheme.CreateSectionTitle(title));
            if (!string.IsNullOrWhiteSpace(hint))
            {
                inner.Controls.Add(new Label
                {
                    Text = hint,
                    AutoSize = true,
                    MaximumSize = new Size(560, 0),
                    ForeColor = UiTheme.TextSecondary,
                    Margin = new Padding(0, 0, 0, 10)
                });
            }
            foreach (var row in rows)
                inner.Controls.Add(row);
            card.Controls.Add(inner);
            return card;
        }

        private static FlowLayoutPanel CreateXyzRow(NumericUpDown x, NumericUpDown y, NumericUpDown z)
        {
            // Wrapping lets the three label and spin pairs break onto new lines if the card is
            // narrower than one row.
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0, 2, 0, 4),
                Controls = { CreateInlineLabel("X"), x, CreateInlineLabel("Y"), y, CreateInlineLabel("Z"), z }
            };
        }

        private static FlowLayoutPanel CreateFieldRow(string label, NumericUpDown spin)
        {
            // The fixed 120-pixel label width lines up the spins of stacked rows within a card.
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 4),
                Controls =
                {
                    new Label
                    {
                        Text = label,
                        AutoSize = false,
                        Width = 120,
                        Height = 28,
                        TextAlign = ContentAlignment.MiddleLeft,
                        ForeColor = UiTheme.TextPrimary,
                        Margin = new Padding(0, 0, 12, 0)
                    },
                    spin
                }
            };
        }

        private static FlowLayoutPanel CreateAngleRow(CheckBox axis, NumericUpDown min, NumericUpDown max)
        {
            // The checkbox comes first, and BuildOptions copies its Checked state into the
            // UseRotation flag for that axis.
            return new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.LeftToRight,
                AutoSize = true,
                WrapContents = true,
                Margin = new Padding(0, 4, 0, 4),
                Controls = { axis, CreateInlineLabel("最小"), min, CreateInlineLabel("最大"), max }
            };
        }

        private static Label CreateInlineLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = false,
                Width = 28,
                Height = 28,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 0, 6, 0),
                ForeColor = UiTheme.TextPrimary
            };
        }

        private static CheckBox CreateAxisCheck(string axis, bool @checked)
        {
            return new CheckBox
            {
                Text = axis,
                AutoSize = true,
                Checked = @checked,
                Margin = new Padding(0, 4, 12, 0),
                ForeColor = UiTheme.TextPrimary
            };
        }

        private static Button CreateBottomButton(string text)
            => new Button { Text = text, Width = 128, Height = 40, Margin = new Padding(0, 0, 12, 0) };

        /// <summary>
        /// Minimum and Maximum are assigned before Value, and the value is clamped, because
        /// NumericUpDown rejects a Value outside its range. For example, CreateSpin(0, 20000, -5)
        /// starts at 0. Values show two decimal places and step by 1.
        /// </summary>
        private static NumericUpDown CreateSpin(decimal min = -20000, decimal max = 20000, decimal value = 0)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                DecimalPlaces = 2,
                Increment = 1,
                Width = 120,
                Height = 28,
                Margin = new Padding(0, 0, 14, 0),
                Font = new Font(UiTheme.DefaultUiFont.FontFamily, 10f)
            };
        }

        /// <summary>
        /// Converts the float to decimal and clamps it into the box's range before assigning it.
        /// For example, 25000 on a 0 to 20000 radius box becomes 20000, and -400 on an angle box
        /// becomes -360.
        /// </summary>
        private static void SetSpin(NumericUpDown box, float value)
        {
            decimal v = (decimal)value;
            if (v < box.Minimum) v = box.Minimum;
            if (v > box.Maximum) v = box.Maximum;
            box.Value = v;
        }
    }
}
