/*
 * Shows a modal options dialog for exporting a growth animation of spike shapes collected around a
 * host sphere in PowerPoint, then returns and stores the chosen settings. TryShow first gathers
 * the ordered spikes from the application, stopping with a message when there are none. It then
 * passes their count into the private constructor, which builds the controls from stored options.
 * While the user edits, SyncModePanels swaps the per-mode fields, RefreshHint recomputes the frame
 * estimate, and SyncEnabled disables output settings that do not apply. On confirmation
 * ReadOptions copies the controls into a new options object, which TryShow reads after the dialog
 * closes and saves.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI
{
    /// <summary>
    /// Can only be created through TryShow, because the constructor is private; callers read the
    /// result from Options after a confirmed close.
    /// </summary>
    internal sealed class SphereSpikeGrowthExportForm : Form
    {
        /// <summary>
        /// Used both for the window icon and for the dialog header, so the two always show the same
        /// asset.
        /// </summary>
        private const string IconAssetKey = "growth_anim";

        private readonly SegmentedToggleBar _modeToggle;
        private readonly NumericUpDown _perFrame;
        private readonly CheckBox _startEmpty;
        private readonly NumericUpDown _elongateFrames;
        private readonly NumericUpDown _startPct;
        private readonly NumericUpDown _endPct;
        private readonly CheckBox _restore;
        private readonly CheckBox _createSlides;
        private readonly CheckBox _exportPng;
        private readonly CheckBox _exportGif;
        private readonly CheckBox _exportMp4;
        private readonly NumericUpDown _dpi;
        private readonly CheckBox _pngTransparent;
        private readonly CheckBox _autoAdvance;
        private readonly NumericUpDown _advanceSec;
        private readonly Label _hint;
        private readonly Panel _appearPanel;
        private readonly Panel _elongatePanel;
        /// <summary>
        /// Number of spikes found by TryShow, clamped to zero or more; the dialog uses it only to
        /// build the hint text.
        /// </summary>
        private readonly int _spikeCount;

        /// <summary>
        /// Holds the initial options until OK is accepted; ReadOptions then replaces it with a new
        /// object built from the controls, so a cancelled dialog leaves the initial instance in
        /// place.
        /// </summary>
        internal SphereSpikeGrowthExportOptions Options { get; private set; }

        private SphereSpikeGrowthExportForm(SphereSpikeGrowthExportOptions initial, int spikeCount)
        {
            // A null argument falls back to the stored or default options, so the controls below
            // always have a source to read from.
            if (initial == null)
            {
                initial = SphereSpikeGrowthExportOptionsStore.LoadOrDefault();
            }

            Options = initial;
            // A negative count is treated as zero, which keeps the ceiling division in RefreshHint
            // from producing a negative frame count.
            _spikeCount = Math.Max(0, spikeCount);

            Text = "生长动画";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = true;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            MinimumSize = new Size(560, 0);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            DialogIconHelper.TryApplyFormIcon(this, IconAssetKey);

            // The segment order must match ReadOptions: 0 is Appear, 1 is Elongate and 2 is
            // RadialFade. Any other stored mode opens on segment 0.
            int initialModeIndex = initial.Mode == SphereSpikeGrowthMode.RadialFade
                ? 2
                : initial.Mode == SphereSpikeGrowthMode.Elongate ? 1 : 0;
            _modeToggle = new SegmentedToggleBar(
                new string[] { "逐个显现", "全体变长", "径向生长" },
                initialModeIndex);
            // The lower bounds applied with Math.Max here, plus the clamping inside CreateInt and
            // CreateDecimal, keep out-of-range stored values from reaching NumericUpDown.Value,
            // which would throw. For example, a stored DPI of 0 becomes 72, and 900 becomes 600.
            _perFrame = CreateInt(1, 50, Math.Max(1, initial.SpikesPerFrame));
            _startEmpty = new CheckBox
            {
                Text = "首帧仅中心球（空壳起步）",
                AutoSize = true,
                Checked = initial.StartFromEmpty
            };

            _elongateFrames = CreateInt(2, 360, Math.Max(2, initial.ElongateFrameCount));
            _startPct = CreateDecimal(0m, 100m, 0, (decimal)Math.Max(0f, initial.StartLengthPercent));
            _endPct = CreateDecimal(1m, 300m, 0, (decimal)Math.Max(1f, initial.EndLengthPercent));
            _restore = new CheckBox
            {
                Text = "结束后恢复原页状态",
                AutoSize = true,
                Checked = initial.RestoreVisibility
            };

            _createSlides = new CheckBox
            {
                Text = "生成多页幻灯片（每页一帧）",
                AutoSize = true,
                Checked = initial.CreateSlides
            };
            _exportPng = new CheckBox
            {
                Text = "导出 PNG 序列",
                AutoSize = true,
                Checked = initial.ExportPngSequence
            };
            _exportGif = new CheckBox
            {
                Text = "直接合成 GIF",
                AutoSize = true,
                Checked = initial.ExportGif
            };
            _exportMp4 = new CheckBox
            {
                Text = "直接合成 MP4",
                AutoSize = true,
                Checked = initial.ExportMp4
            };
            _dpi = CreateInt(72, 600, Math.Max(72, initial.PngDpi));
            _pngTransparent = new CheckBox
            {
                Text = "PNG 透明背景",
                AutoSize = true,
                Checked = initial.PngTransparentBackground
            };
            _autoAdvance = new CheckBox
            {
                Text = "幻灯片自动换页",
                AutoSize = true,
                Checked = initial.ApplyAutoAdvance
            };
            _advanceSec = CreateDecimal(0.03m, 5m, 2, (decimal)Math.Max(0.03f, initial.AdvanceSeconds));
            // A zero maximum height with a 420-pixel maximum width lets the hint wrap onto more
            // lines instead of widening the dialog.
            _hint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(420, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 4, 0, 0)
            };

            // This panel and _elongatePanel share the same spot in the mode card; SyncModePanels
            // shows only one of them at a time.
            _appearPanel = new Panel { AutoSize = true, Dock = DockStyle.Top };
            TableLayoutPanel appearGrid = CreateFormGrid();
            AddFormRow(appearGrid, "每帧新增", _perFrame);
            TableLayoutPanel appearHolder = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1
            };
            appearHolder.Controls.Add(appearGrid);
            appearHolder.Controls.Add(_startEmpty);
            _appearPanel.Controls.Add(appearHolder);

            _elongatePanel = new Panel { AutoSize = true, Dock = DockStyle.Top };
            TableLayoutPanel elongateGrid = CreateFormGrid();
            // The "起始 %" label text is also matched literally in SyncModePanels to hide this row
            // in radial mode, so the two strings must stay identical.
            AddFormRow(elongateGrid, "帧数", _elongateFrames);
            AddFormRow(elongateGrid, "起始 %", _startPct);
            AddFormRow(elongateGrid, "结束 %", _endPct);
            _elongatePanel.Controls.Add(elongateGrid);

            // The handlers are attached after every control's initial value is set, so they do not
            // fire during construction; the three sync calls at the end of the constructor bring
            // the first state up to date instead.
            _modeToggle.SelectionChanged += delegate
            {
                SyncModePanels();
                RefreshHint();
            };
            _perFrame.ValueChanged += delegate { RefreshHint(); };
            _startEmpty.CheckedChanged += delegate { RefreshHint(); };
            _elongateFrames.ValueChanged += delegate { RefreshHint(); };
            _startPct.ValueChanged += delegate { RefreshHint(); };
            _endPct.ValueChanged += delegate { RefreshHint(); };
            // Output checkboxes only change which settings are enabled; they do not affect the
            // frame hint.
            _createSlides.CheckedChanged += delegate { SyncEnabled(); };
            _exportPng.CheckedChanged += delegate { SyncEnabled(); };
            _exportGif.CheckedChanged += delegate { SyncEnabled(); };
            _exportMp4.CheckedChanged += delegate { SyncEnabled(); };
            _autoAdvance.CheckedChanged += delegate { SyncEnabled(); };

            Panel modeCard = UiTheme.CreateModernCard(true);
            TableLayoutPanel mode = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            mode.Controls.Add(UiTheme.CreateSectionTitle("生长"));
            TableLayoutPanel modeGrid = CreateFormGrid();
            AddFormRow(modeGrid, "模式", _modeToggle);
            mode.Controls.Add(modeGrid);
            mode.Controls.Add(_appearPanel);
            mode.Controls.Add(_elongatePanel);
            mode.Controls.Add(_restore);
            mode.Controls.Add(_hint);
            modeCard.Controls.Add(mode);

            Panel outputCard = UiTheme.CreateModernCard(true);
            TableLayoutPanel output = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            output.Controls.Add(UiTheme.CreateSectionTitle("输出"));
            output.Controls.Add(_createSlides);
            output.Controls.Add(_autoAdvance);
            FlowLayoutPanel advancePanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(20, 0, 0, 4)
            };
            advancePanel.Controls.Add(new Label
            {
                Text = "帧间隔",
                AutoSize = true,
                Margin = new Padding(0, 8, 6, 0)
            });
            advancePanel.Controls.Add(_advanceSec);
            advancePanel.Controls.Add(new Label
            {
                Text = "秒",
                AutoSize = true,
                Margin = new Padding(4, 8, 0, 0),
                ForeColor = UiTheme.TextSecondary
            });
            output.Controls.Add(advancePanel);
            output.Controls.Add(_exportPng);
            output.Controls.Add(_exportGif);
            output.Controls.Add(_exportMp4);
            FlowLayoutPanel dpiPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                Margin = new Padding(20, 0, 0, 4)
            };
            dpiPanel.Controls.Add(new Label
            {
                Text = "DPI",
                AutoSize = true,
                Margin = new Padding(0, 8, 6, 0)
            });
            dpiPanel.Controls.Add(_dpi);
            output.Controls.Add(dpiPanel);
            output.Controls.Add(_pngTransparent);
            outputCard.Controls.Add(output);

            // The OK button has no DialogResult of its own, so the dialog stays open when
            // validation fails; its Click handler sets OK only after the checks pass.
            Button ok = new Button { Text = "开始", Width = 96, Height = 36 };
            Button cancel = new Button
            {
                Text = "取消",
                Width = 88,
                Height = 36,
                DialogResult = DialogResult.Cancel
            };
            AcceptButton = ok;
            CancelButton = cancel;

            ok.Click += delegate
            {
                // At least one of slides, PNG, GIF or MP4 must be chosen, otherwise the export
                // would produce nothing.
                if (!_createSlides.Checked && !_exportPng.Checked && !_exportGif.Checked && !_exportMp4.Checked)
                {
                    MessageBox.Show(this, "请至少勾选一种输出方式。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The percentage check runs for both the elongate and radial modes (index 1 and
                // 2), since both use the elongate panel's fields.
                if (_modeToggle.SelectedIndex >= 1 && _endPct.Value < _startPct.Value)
                {
                    MessageBox.Show(this, "结束百分比不能小于起始。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Options are read before DialogResult is set, so TryShow always sees the
                // confirmed values once ShowDialog returns OK.
                ReadOptions();
                DialogResult = DialogResult.OK;
                Close();
            };

            // With right-to-left flow, the first control added (cancel) sits at the far right and
            // OK sits to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 0)
            };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            TableLayoutPanel root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            root.Controls.Add(UiTheme.CreateDialogHeader(
                "生长动画",
                "逐个显现、全体变长，或径向生长；可导出幻灯片 / GIF / MP4。",
                IconAssetKey));
            root.Controls.Add(modeCard);
            root.Controls.Add(outputCard);
            root.Controls.Add(buttons);
            Controls.Add(root);

            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            NumericUpDown[] nums =
            {
                _perFrame,
                _elongateFrames,
                _startPct,
                _endPct,
                _dpi,
                _advanceSec
            };
            foreach (NumericUpDown n in nums)
            {
                UiTheme.StyleNumericUpDown(n);
            }

            CheckBox[] checks =
            {
                _startEmpty,
                _restore,
                _createSlides,
                _exportPng,
                _exportGif,
                _exportMp4,
                _pngTransparent,
                _autoAdvance
            };
            foreach (CheckBox c in checks)
            {
                UiTheme.StyleCheckBox(c);
            }

            // These are needed once here because the change handlers only react to later edits.
            SyncModePanels();
            RefreshHint();
            SyncEnabled();
        }

        /// <summary>
        /// Returns true only when spikes were found and the user confirmed. In that case options
        /// holds the new settings and they have already been saved; every other path leaves options
        /// null.
        /// </summary>
        internal static bool TryShow(
            IWin32Window owner,
            Microsoft.Office.Interop.PowerPoint.Application app,
            out SphereSpikeGrowthExportOptions options)
        {
            options = null;
            if (app == null)
            {
                return false;
            }

            Shape hostSphere;
            System.Collections.Generic.List<Shape> ordered;
            // Short-circuit evaluation means ordered.Count is read only when collection succeeded.
            // An empty result is rejected just like a failed lookup.
            if (!SpikeMeshOrbitSync.TryCollectOrderedSpikes(app, out hostSphere, out ordered) ||
                ordered.Count == 0)
            {
                MessageBox.Show(
                    owner,
                    "请先选中绑球刺突结构（中心大球或任一刺突）。\n需先用「球形阵列」并勾选绑到大球。",
                    "生长动画",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }

            using (SphereSpikeGrowthExportForm form = new SphereSpikeGrowthExportForm(
                       SphereSpikeGrowthExportOptionsStore.LoadOrDefault(),
                       ordered.Count))
            {
                // The dialog is shown through OfficeModalHelper with the caller's owner window
                // rather than through a plain ShowDialog call.
                DialogResult dr = OfficeModalHelper.ShowDialog(form, owner);
                if (dr != DialogResult.OK)
                {
                    return false;
                }

                options = form.Options;
                // Saving happens only on OK, so a cancelled dialog leaves the stored options
                // unchanged.
                SphereSpikeGrowthExportOptionsStore.Save(options);
                return true;
            }
        }

        /// <summary>
        /// The switch reverses the mapping used in the constructor; any index outside 1 and 2 falls
        /// back to Appear. Every field is read regardless of mode, so settings for the hidden mode
        /// and disabled controls are still carried over.
        /// </summary>
        private void ReadOptions()
        {
            SphereSpikeGrowthMode mode;
            switch (_modeToggle.SelectedIndex)
            {
                case 1:
                    mode = SphereSpikeGrowthMode.Elongate;
                    break;
                case 2:
                    mode = SphereSpikeGrowthMode.RadialFade;
                    break;
                default:
                    mode = SphereSpikeGrowthMode.Appear;
                    break;
            }

            Options = new SphereSpikeGrowthExportOptions
            {
                Mode = mode,
                SpikesPerFrame = (int)_perFrame.Value,
                StartFromEmpty = _startEmpty.Checked,
                ElongateFrameCount = (int)_elongateFrames.Value,
                StartLengthPercent = (float)_startPct.Value,
                EndLengthPercent = (float)_endPct.Value,
                RestoreVisibility = _restore.Checked,
                CreateSlides = _createSlides.Checked,
                ExportPngSequence = _exportPng.Checked,
                ExportGif = _exportGif.Checked,
                ExportMp4 = _exportMp4.Checked,
                PngDpi = (int)_dpi.Value,
                PngTransparentBackground = _pngTransparent.Checked,
                ApplyAutoAdvance = _autoAdvance.Checked,
                AdvanceSeconds = (float)_advanceSec.Value
            };
        }

        private void SyncModePanels()
        {
            // Index 1 and 2 both show the elongate panel; the radial mode then hides only the
            // start-percentage row below.
            bool elongate = _modeToggle.SelectedIndex >= 1;
            _appearPanel.Visible = !elongate;
            _elongatePanel.Visible = elongate;
            bool radial = _modeToggle.SelectedIndex == 2;
            // The rows are found by scanning the grid for the label text rather than by holding a
            // field for the label. Renaming that label would silently leave the row visible in
            // radial mode.
            foreach (Control c in _elongatePanel.Controls)
            {
                TableLayoutPanel g = c as TableLayoutPanel;
                if (g == null)
                {
                    continue;
                }

                for (int row = 0; row < g.RowCount; row++)
                {
                    Label lab = g.GetControlFromPosition(0, row) as Label;
                    Control editor = g.GetControlFromPosition(1, row);
                    if (lab != null && editor != null && lab.Text == "起始 %")
                    {
                        lab.Visible = !radial;
                        editor.Visible = !radial;
                    }
                }
            }
        }

        private void RefreshHint()
        {
            // Elongate mode shows the spike count, the frame count and the start and end lengths
            // straight from the controls, with no further calculation.
            if (_modeToggle.SelectedIndex == 1)
            {
                _hint.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    "已识别 {0} 个刺突 → {1} 帧，长度从 {2:0}% 同步拉到 {3:0}%（优先改三维深度）。",
                    _spikeCount,
                    (int)_elongateFrames.Value,
                    _startPct.Value,
                    _endPct.Value);
                return;
            }

            // The radial hint leaves out the start percentage because that row is hidden in this
            // mode.
            if (_modeToggle.SelectedIndex == 2)
            {
                _hint.Text = string.Format(
                    CultureInfo.CurrentCulture,
                    "已识别 {0} 个刺突 → {1} 帧：首帧仅中心球，再按深度长到 {2:0}%（不改填充颜色）。",
                    _spikeCount,
                    (int)_elongateFrames.Value,
                    _endPct.Value);
                return;
            }

            // Ceiling division gives the frames needed to reveal every spike. For example, 25
            // spikes at 4 per frame gives (25 + 3) / 4 = 7 frames. An empty first frame adds one
            // more, making 8.
            int per = Math.Max(1, (int)_perFrame.Value);
            int spikeFrames = _spikeCount <= 0
                ? 0
                : (_spikeCount + per - 1) / per;
            int total = _startEmpty.Checked ? spikeFrames + 1 : spikeFrames;
            // With zero spikes the total is 0, or 1 with an empty first frame. Math.Max makes the
            // hint report at least one frame in either case.
            _hint.Text = string.Format(
                CultureInfo.CurrentCulture,
                "已识别 {0} 个刺突 → 约 {1} 帧（自北极向南逐个显现）。",
                _spikeCount,
                Math.Max(1, total));
        }

        private void SyncEnabled()
        {
            // wantAny covers only the file outputs, so the DPI setting is disabled when slides are
            // the only output.
            bool wantSlides = _createSlides.Checked;
            bool wantAny = _exportPng.Checked || _exportGif.Checked || _exportMp4.Checked;
            _autoAdvance.Enabled = wantSlides;
            // The frame interval stays editable for slides with auto advance and also whenever GIF
            // or MP4 output is chosen, even without slides.
            _advanceSec.Enabled = (wantSlides && _autoAdvance.Checked) || _exportGif.Checked || _exportMp4.Checked;
            _dpi.Enabled = wantAny;
            // The transparent-background option is enabled only when PNG is the sole file output;
            // choosing GIF or MP4 as well disables it.
            _pngTransparent.Enabled = _exportPng.Checked && !_exportGif.Checked && !_exportMp4.Checked;
        }

        private static NumericUpDown CreateInt(int min, int max, int value)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Value = Math.Max(min, Math.Min(max, value)),
                Width = 80
            };
        }

        private static NumericUpDown CreateDecimal(decimal min, decimal max, int decimals, decimal value)
        {
            value = Math.Max(min, Math.Min(max, value));
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = decimals > 0 ? 0.01m : 1m,
                Value = value,
                Width = 80
            };
        }

        /// <summary>
        /// Two-column layout: a fixed 88-pixel label column, with the editor column taking the
        /// remaining width.
        /// </summary>
        private static TableLayoutPanel CreateFormGrid()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 88F),
                    new ColumnStyle(SizeType.Percent, 100F)
                }
            };
        }

        private static void AddFormRow(TableLayoutPanel grid, string label, Control editor)
        {
            // The post-increment returns the old row count as the new row's index and grows the
            // grid by one row. For example, the first call uses row 0 and leaves RowCount at 1.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.Controls.Add(new Label
            {
                Text = label,
                AutoSize = true,
                Anchor = AnchorStyles.Left,
                Margin = new Padding(0, 8, 8, 4),
                ForeColor = UiTheme.TextPrimary
            }, 0, row);
            // The editor's top margin of 4 against the label's 8 roughly lines up the label text
            // with the editor's text.
            editor.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(editor, 1, row);
        }
    }
}
