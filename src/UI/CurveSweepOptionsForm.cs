/*
 * Modal WinForms dialog that collects curve-sweep settings for PowerPoint: a sweep mode, the path
 * and profile shapes bound from the current slide, the dual-track profile stops, slicing density
 * and rod diameter. The constructor builds every card, loads a working copy of the options into
 * _state, tries to bind shapes from the selection, then syncs the badges, the visible panels and
 * the stop editor. The stop editor and the three numeric boxes feed each other through event
 * handlers, and _syncingEditor stops those handlers from looping. On OK, TryCommit turns the
 * controls into Options, checks the bindings when in profile mode, and saves; TryShow hands the
 * result to the caller.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using DrawingFont = System.Drawing.Font;
using DrawingFontStyle = System.Drawing.FontStyle;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using WinCheckBox = System.Windows.Forms.CheckBox;
using WinNumericUpDown = System.Windows.Forms.NumericUpDown;
using WinPanel = System.Windows.Forms.Panel;
using WinTableLayoutPanel = System.Windows.Forms.TableLayoutPanel;

namespace EVNERIA.UI
{
    internal sealed class CurveSweepOptionsForm : Form
    {
        /// <summary>
        /// Host application; binding calls read the current selection and active slide through it.
        /// </summary>
        private readonly PowerPoint.Application _app;
        private readonly SegmentedToggleBar _modeToggle;
        private readonly CurveDualTrackStopEditor _dualTrack;
        private readonly NumericUpDown _positionPct;
        private readonly NumericUpDown _thicknessCm;
        private readonly NumericUpDown _scalePct;
        private readonly NumericUpDown _maxSlices;
        private readonly NumericUpDown _samplingDensity;
        private readonly NumericUpDown _rodDiameter;
        private readonly CheckBox _rotateTangent;
        private readonly CheckBox _keepPath;
        private readonly CheckBox _groupAfter;
        private readonly Label _pathStatus;
        private readonly Label _profileStatus;
        private readonly Label _pathBadgeHost;
        private readonly Label _profileBadgeHost;
        private readonly WinPanel _bindingCard;
        private readonly WinPanel _pathBindingColumn;
        private readonly WinPanel _profileBindingColumn;
        private readonly WinTableLayoutPanel _bindingRow;
        private readonly Panel _profileSettingsCard;
        private readonly Panel _rodCard;
        /// <summary>
        /// Working copy that the binding service and the stop editor change while the dialog is
        /// open; it is cloned into Options only when the user commits.
        /// </summary>
        private CurveSweepOptions _state;
        /// <summary>
        /// Reentrancy flag: true while SyncEditorFromStops writes the numeric boxes, so their
        /// ValueChanged handlers don't push the rounded values back into the selected stop.
        /// </summary>
        private bool _syncingEditor;

        /// <summary>
        /// Stays null until ReadOptions runs in TryCommit; TryShow treats null as no result.
        /// </summary>
        public CurveSweepOptions Options { get; private set; }

        private CurveSweepOptionsForm(PowerPoint.Application app, CurveSweepOptions initial)
        {
            _app = app;
            // Clones the caller's options so that editing in the dialog never changes the caller's
            // object; with null it falls back to the stored or default options.
            _state = initial?.Clone() ?? CurveSweepOptionsStore.LoadOrDefault();
            _state.EnsureDefaultStops();

            Text = "曲线扫掠";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(600, 0);
            Padding = new Padding(20, 16, 20, 16);

            // Segment 0 is profile-along-path and segment 1 is rod-only; UpdateModePanels and
            // ReadOptions both rely on this order.
            _modeToggle = new SegmentedToggleBar(new[] { "截面沿路径扫掠", "快速圆棍" }, _state.Mode == CurveSweepMode.RodOnly ? 1 : 0)
            {
                Dock = DockStyle.Top
            };
            _modeToggle.SelectionChanged += (_, __) => UpdateModePanels();

            _pathStatus = CreateStatusLabel();
            _profileStatus = CreateStatusLabel();
            _pathBadgeHost = new Label { AutoSize = true };
            _profileBadgeHost = new Label { AutoSize = true };

            var btnPath = new Button { Text = "选取路径…", Width = 112, Height = 32 };
            btnPath.Click += (_, __) => PickPath();

            var btnProfile = new Button { Text = "选取截面…", Width = 112, Height = 32 };
            btnProfile.Click += (_, __) => PickProfile();

            _dualTrack = new CurveDualTrackStopEditor
            {
                Dock = DockStyle.Top,
                Margin = new Padding(0, 4, 0, 8)
            };
            _dualTrack.SetStops(_state.Stops);
            // Both a change to the stops and a change of selection reload the editor boxes and
            // copy the stops into _state.
            _dualTrack.StopsChanged += (_, __) => SyncEditorFromStops();
            _dualTrack.SelectionChanged += (_, __) => SyncEditorFromStops();

            _positionPct = CreateDecimal(0, 100, 1, 1);
            _thicknessCm = CreateDecimal(0.02m, 2m, 0.01m, 2);
            _scalePct = CreateDecimal(5, 400, 1, 0);
            // Each edit in a box goes straight to the selected stop; during SyncEditorFromStops
            // the guard in ApplyEditorToSelectedStop ignores these events.
            _positionPct.ValueChanged += (_, __) => ApplyEditorToSelectedStop();
            _thicknessCm.ValueChanged += (_, __) => ApplyEditorToSelectedStop();
            _scalePct.ValueChanged += (_, __) => ApplyEditorToSelectedStop();

            var btnAddStop = new Button { Text = "+ 添加停靠点", AutoSize = true, Height = 30 };
            btnAddStop.Click += (_, __) => _dualTrack.AddStopAtMiddle();

            var btnRemoveStop = new Button { Text = "删除停靠点", AutoSize = true, Height = 30 };
            btnRemoveStop.Click += (_, __) => _dualTrack.RemoveSelectedStop();

            // CreateInt clamps the stored count into 20..300 before assigning it, so an
            // out-of-range saved value can't make the setter throw.
            _maxSlices = CreateInt(20, 300, _state.MaxSliceCount);
            _samplingDensity = CreateDecimal(0.5m, 8m, 0.5m, 1);
            // Clamped to the box range before assignment, because NumericUpDown throws when Value
            // falls outside Minimum..Maximum; a stored density of 10 becomes 8 and 0.2 becomes
            // 0.5.
            _samplingDensity.Value = (decimal)Math.Max(0.5f, Math.Min(8f, _state.SliceSamplingDensity));
            _rodDiameter = CreateDecimal(0.8m, 40m, 0.2m, 1);
            _rodDiameter.Value = (decimal)Math.Max(0.8f, _state.RodDiameterPt);
            _rotateTangent = new CheckBox { Text = "沿切线定向三维（截面内角不变）", AutoSize = true, Checked = _state.RotateAlongTangent };
            // Always checked and disabled; ReadOptions forces KeepPath to true whatever this box
            // shows.
            _keepPath = new CheckBox { Text = "保留路径（生成后始终可见）", AutoSize = true, Checked = true, Enabled = false };
            _groupAfter = new CheckBox { Text = "完成后组合", AutoSize = true, Checked = _state.GroupAfter };

            var btnOk = new Button { Text = "生成", Width = 96, Height = 36 };
            // The OK button has no DialogResult of its own, so the dialog stays open when
            // TryCommit fails and closes with OK only after a successful commit.
            btnOk.Click += (_, __) =>
            {
                if (TryCommit())
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
            };

            var btnCancel = new Button { Text = "取消", Width = 88, Height = 36, DialogResult = DialogResult.Cancel };
            // Enter also goes through this handler and its validation; Escape closes the dialog
            // through btnCancel's Cancel result.
            AcceptButton = btnOk;
            CancelButton = btnCancel;

            var header = new Panel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 0, 0, 12)
            };
            header.Controls.Add(new Label
            {
                Text = "开放路径 + 任意截面",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 28,
                Font = new DrawingFont(UiTheme.DefaultUiFont.FontFamily, 13f, DrawingFontStyle.Bold),
                ForeColor = UiTheme.TextPrimary
            });
            header.Controls.Add(new Label
            {
                Text = "双轨停靠点调节厚度与大小；密度越大层数越多、越立体。",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 34,
                ForeColor = UiTheme.TextSecondary
            });

            var modeCard = UiTheme.CreateModernCard(true);
            var modePanel = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            modePanel.Controls.Add(UiTheme.CreateSectionTitle("扫掠模式"));
            modePanel.Controls.Add(_modeToggle);
            modePanel.Controls.Add(new Label
            {
                Text = "截面模式需同时绑定开放路径与填充截面；圆棍模式仅需开放路径。",
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(0, 8, 0, 0),
                MaximumSize = new Size(440, 0)
            });
            modeCard.Controls.Add(modePanel);

            // The returned tuple keeps the card, both columns and the two-column row, so that
            // UpdateModePanels can hide the profile column and widen the path column later.
            var bindingCard = BuildHorizontalBindingCard("绑定",
                BuildBindingColumn("开放路径", "线条或开放自由曲线", _pathBadgeHost, _pathStatus, btnPath, "选中开放路径后点「选取路径…」"),
                BuildBindingColumn("填充截面", "任意填充形状", _profileBadgeHost, _profileStatus, btnProfile, "与路径分开选取；需有可见填充"));
            _bindingCard = bindingCard.Card;
            _pathBindingColumn = bindingCard.PathColumn;
            _profileBindingColumn = bindingCard.ProfileColumn;
            _bindingRow = bindingCard.Row;

            var settingsGrid = MakeFormGrid();
            AddFormRow(settingsGrid, "位置", _positionPct, "%");
            AddFormRow(settingsGrid, "厚度", _thicknessCm, "cm");
            AddFormRow(settingsGrid, "大小", _scalePct, "%");

            var stopButtons = new FlowLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0, 4, 0, 0)
            };
            stopButtons.Controls.Add(btnAddStop);
            stopButtons.Controls.Add(btnRemoveStop);

            var fineGrid = MakeFormGrid();
            AddFormRow(fineGrid, "采样密度", _samplingDensity, "×");
            AddFormRow(fineGrid, "最大层数", _maxSlices, "层");
            // Formula from the hint text, worked: path 20 cm, thickness 0.5 cm, density 2 gives 20
            // ÷ (0.48 ÷ 2) ≈ 83 layers.
            var hintLabel = new Label
            {
                Text = "层数 ≈ 路径长 ÷ (厚度×0.96 ÷ 采样密度)",
                AutoSize = true,
                MaximumSize = new Size(440, 0),
                ForeColor = UiTheme.TextSecondary,
                Dock = DockStyle.Top,
                Margin = new Padding(0, 4, 0, 0)
            };

            var optionsFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                Dock = DockStyle.Top,
                WrapContents = false,
                Padding = new Padding(0, 8, 0, 0)
            };
            optionsFlow.Controls.Add(_rotateTangent);
            optionsFlow.Controls.Add(_keepPath);
            optionsFlow.Controls.Add(_groupAfter);

            _profileSettingsCard = UiTheme.CreateModernCard(true);
            var profilePanel = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            profilePanel.Controls.Add(UiTheme.CreateSectionTitle("双轨轮廓"));
            profilePanel.Controls.Add(_dualTrack);
            profilePanel.Controls.Add(UiTheme.CreateSectionTitle("选中停靠点"));
            profilePanel.Controls.Add(settingsGrid);
            profilePanel.Controls.Add(stopButtons);
            profilePanel.Controls.Add(UiTheme.CreateSectionTitle("精细度"));
            profilePanel.Controls.Add(fineGrid);
            profilePanel.Controls.Add(hintLabel);
            profilePanel.Controls.Add(UiTheme.CreateSectionTitle("生成选项"));
            profilePanel.Controls.Add(optionsFlow);
            _profileSettingsCard.Controls.Add(profilePanel);

            _rodCard = UiTheme.CreateModernCard(true);
            var rodPanel = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            rodPanel.Controls.Add(UiTheme.CreateSectionTitle("快速圆棍"));
            rodPanel.Controls.Add(new Label
            {
                Text = "沿开放路径生成整根三维圆棍，无需截面。",
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                MaximumSize = new Size(440, 0),
                Margin = new Padding(0, 0, 0, 8)
            });
            var rodGrid = MakeFormGrid();
            AddFormRow(rodGrid, "直径", _rodDiameter, "pt");
            rodPanel.Controls.Add(rodGrid);
            _rodCard.Controls.Add(rodPanel);

            var footer = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 12, 0, 0),
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 0)
            };
            footer.Controls.Add(btnCancel);
            footer.Controls.Add(btnOk);

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            // The cards are stacked top-down in a one-column layout; the profile and rod cards
            // share a slot because UpdateModePanels shows only one of them.
            header.Dock = DockStyle.Top;
            modeCard.Dock = DockStyle.Top;
            _bindingCard.Dock = DockStyle.Top;
            _profileSettingsCard.Dock = DockStyle.Top;
            _rodCard.Dock = DockStyle.Top;
            layout.Controls.Add(header);
            layout.Controls.Add(modeCard);
            layout.Controls.Add(_bindingCard);
            layout.Controls.Add(_profileSettingsCard);
            layout.Controls.Add(_rodCard);
            layout.Controls.Add(footer);
            Controls.Add(layout);

            UiTheme.StylePrimaryButton(btnOk);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.StyleSecondaryButton(btnPath);
            UiTheme.StyleSecondaryButton(btnProfile);
            UiTheme.StyleSecondaryButton(btnAddStop);
            UiTheme.StyleSecondaryButton(btnRemoveStop);
            UiTheme.FormatDialogButton(btnOk);
            UiTheme.FormatDialogButton(btnCancel);
            UiTheme.FormatDialogButton(btnPath);
            UiTheme.FormatDialogButton(btnProfile);

            UiTheme.StyleNumericUpDown(_positionPct);
            UiTheme.StyleNumericUpDown(_thicknessCm);
            UiTheme.StyleNumericUpDown(_scalePct);
            UiTheme.StyleNumericUpDown(_maxSlices);
            UiTheme.StyleNumericUpDown(_samplingDensity);
            UiTheme.StyleNumericUpDown(_rodDiameter);
            UiTheme.StyleCheckBox(_rotateTangent);
            UiTheme.StyleCheckBox(_keepPath);
            UiTheme.StyleCheckBox(_groupAfter);

            // Order matters: auto-capture must run before the labels refresh so the badges show
            // what it bound; the mode panels and the editor boxes are then set from the restored
            // state, and the chrome is applied once all controls exist.
            TryAutoCaptureOnOpen();
            RefreshBindingLabels();
            UpdateModePanels();
            SyncEditorFromStops();
            UiTheme.ApplyFormChrome(this);
        }

        /// <summary>
        /// Shows the dialog seeded from the stored options and returns true only when the user
        /// confirmed and an Options object was produced; the form is disposed on every path.
        /// </summary>
        internal static bool TryShow(PowerPoint.Application app, out CurveSweepOptions options)
        {
            options = null;
            if (app == null)
                return false;

            var initial = CurveSweepOptionsStore.LoadOrDefault();
            using (var form = new CurveSweepOptionsForm(app, initial))
            {
                var result = OfficeModalHelper.ShowDialog(form, null);
                if (result != DialogResult.OK)
                    return false;
                options = form.Options;
                return options != null;
            }
        }

        /// <summary>
        /// Runs once at open: when the path or the profile is still unbound, it tries to bind both
        /// from the current selection. Its message is discarded, so a failed capture here stays
        /// silent and leaves the badges showing unbound.
        /// </summary>
        private void TryAutoCaptureOnOpen()
        {
            if (_app == null)
                return;
            if (_state.HasBoundPath && _state.HasBoundProfile)
                return;
            CurveSweepBindingService.TryCapturePathAndProfileFromSelection(_app, _state, out _);
        }

        /// <summary>
        /// Binds the path from the current selection into _state; on failure it shows the service's
        /// message and leaves the labels unchanged.
        /// </summary>
        private void PickPath()
        {
            if (!CurveSweepBindingService.TryCapturePathFromSelection(_app, _state, out var message))
            {
                ShowInfo(message);
                return;
            }
            RefreshBindingLabels();
        }

        /// <summary>
        /// Same flow as PickPath for the profile shape; the two are bound separately, so picking
        /// one never clears the other.
        /// </summary>
        private void PickProfile()
        {
            if (!CurveSweepBindingService.TryCaptureProfileFromSelection(_app, _state, out var message))
            {
                ShowInfo(message);
                return;
            }
            RefreshBindingLabels();
        }

        /// <summary>
        /// A badge counts as bound only when _state holds a binding and a shape with that id still
        /// exists on the active slide, so a deleted shape or a change of slide shows as unbound.
        /// The status texts are described even when slide is null.
        /// </summary>
        private void RefreshBindingLabels()
        {
            PowerPoint.Slide slide = null;
            try
            {
                // Any exception while reading the active window, view or slide is swallowed and
                // leaves slide null, which makes both badges show unbound.
                slide = _app?.ActiveWindow?.View?.Slide as PowerPoint.Slide;
            }
            catch
            {
            }

            var hasPath = _state.HasBoundPath && slide != null
                          && CurveSweepBindingService.TryFindShapeById(slide, _state.PathSourceShapeId) != null;
            SetBadge(_pathBadgeHost, hasPath ? "已绑定" : "未绑定", hasPath);
            _pathStatus.Text = CurveSweepBindingService.DescribePathBinding(_state, slide);

            var hasProfile = _state.HasBoundProfile && slide != null
                             && CurveSweepBindingService.TryFindShapeById(slide, _state.ProfileSourceShapeId) != null;
            SetBadge(_profileBadgeHost, hasProfile ? "已绑定" : "未绑定", hasProfile);
            _profileStatus.Text = CurveSweepBindingService.DescribeProfileBinding(_state, slide);
        }

        /// <summary>
        /// Rod-only hides the profile column and the profile settings card, makes the path column
        /// span both columns of the binding row, and shows the rod card; profile mode reverses all
        /// of this.
        /// </summary>
        private void UpdateModePanels()
        {
            var rodOnly = _modeToggle.SelectedIndex != 0;
            var sectionMode = !rodOnly;
            _profileBindingColumn.Visible = sectionMode;
            // Without the span of 2 the path column would stay at half width next to an empty
            // hidden column.
            _bindingRow.SetColumnSpan(_pathBindingColumn, sectionMode ? 1 : 2);
            _profileSettingsCard.Visible = sectionMode;
            _rodCard.Visible = rodOnly;
            _dualTrack.Enabled = sectionMode;
        }

        /// <summary>
        /// Copies the editor's current stops into _state, then loads the selected stop into the
        /// three boxes. Position is shown as a percentage with one decimal (0.375 becomes 37.5),
        /// thickness with two decimals, scale as a whole number. With no valid selection the boxes
        /// keep their old values.
        /// </summary>
        private void SyncEditorFromStops()
        {
            if (_syncingEditor)
                return;
            _syncingEditor = true;
            var stops = _dualTrack.GetStops();
            _state.Stops = new List<CurveSweepProfileStop>(stops);
            var index = _dualTrack.SelectedIndex;
            if (index >= 0 && index < stops.Count)
            {
                var editing = stops[index];
                _positionPct.Value = (decimal)Math.Round(editing.Position01 * 100f, 1);
                _thicknessCm.Value = (decimal)Math.Round(editing.ThicknessCm, 2);
                _scalePct.Value = (decimal)Math.Round(editing.ScalePercent, 0);
                // The first and last stops pin the ends of the path, so their position box is
                // disabled; only inner stops can be moved.
                var endpoint = index == 0 || index == stops.Count - 1;
                _positionPct.Enabled = !endpoint;
            }
            // The flag is reset outside the selection branch, so it clears even when nothing is
            // selected.
            _syncingEditor = false;
        }

        private void ApplyEditorToSelectedStop()
        {
            if (_syncingEditor)
                return;
            // Turns the percentage back to a 0..1 fraction before writing it to the stop (37.5
            // becomes 0.375); thickness and scale pass through unchanged.
            _dualTrack.UpdateSelectedStop(
                (float)_positionPct.Value / 100f,
                (float)_thicknessCm.Value,
                (float)_scalePct.Value);
        }

        /// <summary>
        /// Rod-only mode saves at once and skips the binding checks, because a rod needs only the
        /// path. Profile mode first re-syncs the bindings from the current selection, then requires
        /// both bindings to be usable; on failure the message is shown, nothing is saved and the
        /// dialog stays open.
        /// </summary>
        private bool TryCommit()
        {
            ReadOptions();
            if (Options.Mode == CurveSweepMode.RodOnly)
            {
                CurveSweepOptionsStore.Save(Options);
                return true;
            }

            CurveSweepBindingService.TrySyncBindingsFromSelection(_app, Options);

            if (!CurveSweepBindingService.TryValidateReadyForProfileSweep(_app, Options, out _, out _, out _, out var message))
            {
                ShowInfo(message);
                return false;
            }

            CurveSweepOptionsStore.Save(Options);
            return true;
        }

        private void ReadOptions()
        {
            // Starts from a clone of _state so that the bound shape ids carry over; the fields
            // below then overwrite it with what the controls show.
            Options = _state.Clone();
            Options.Mode = _modeToggle.SelectedIndex == 1
                ? CurveSweepMode.RodOnly
                : CurveSweepMode.ProfileAlongPath;
            // Read fresh from the editor rather than from _state.Stops, so the last stop edit is
            // included even if no sync ran after it.
            Options.Stops = new List<CurveSweepProfileStop>(_dualTrack.GetStops());
            Options.MaxSliceCount = (int)_maxSlices.Value;
            Options.SliceSamplingDensity = (float)_samplingDensity.Value;
            Options.RodDiameterPt = (float)_rodDiameter.Value;
            Options.RotateAlongTangent = _rotateTangent.Checked;
            // Forced true in line with the locked checkbox.
            Options.KeepPath = true;
            Options.GroupAfter = _groupAfter.Checked;
        }

        /// <summary>
        /// Uses the dialog title as caption and this form as owner, so the message box stays in
        /// front of the modal dialog.
        /// </summary>
        private void ShowInfo(string message)
        {
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds one binding column: a title row with the status badge on the right, a subtitle,
        /// the bind button, the live status label and a fixed hint. Labels wrap at 228 px so two
        /// columns fit side by side.
        /// </summary>
        private static WinPanel BuildBindingColumn(
            string title,
            string subtitle,
            Label badgeHost,
            Label statusLabel,
            Button bindButton,
            string hint)
        {
            var column = new WinPanel
            {
                AutoSize = true,
                Dock = DockStyle.Fill,
                MinimumSize = new Size(200, 0)
            };
            var panel = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                Margin = new Padding(0)
            };

            var titleRow = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 2,
                Margin = new Padding(0, 0, 0, 4)
            };
            // The 100% first column takes the spare width and pushes the auto-sized badge column
            // to the right edge.
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            titleRow.Controls.Add(UiTheme.CreateSectionTitle(title), 0, 0);
            titleRow.Controls.Add(badgeHost, 1, 0);
            panel.Controls.Add(titleRow);

            panel.Controls.Add(new Label
            {
                Text = subtitle,
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 6),
                MaximumSize = new Size(228, 0)
            });

            var actions = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0, 0, 0, 6)
            };
            actions.Controls.Add(bindButton);
            panel.Controls.Add(actions);
            panel.Controls.Add(statusLabel);

            panel.Controls.Add(new Label
            {
                Text = hint,
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 4, 0, 0),
                MaximumSize = new Size(228, 0)
            });

            column.Controls.Add(panel);
            return column;
        }

        /// <summary>
        /// Puts the path and profile columns in a two-column row with equal 50% widths and an 8 px
        /// inner margin on each side of the gap. The row is returned so that its column span can be
        /// changed per mode.
        /// </summary>
        private static (Panel Card, WinPanel PathColumn, WinPanel ProfileColumn, WinTableLayoutPanel Row) BuildHorizontalBindingCard(
            string sectionTitle,
            WinPanel pathColumn,
            WinPanel profileColumn)
        {
            var card = UiTheme.CreateModernCard(true);
            var panel = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1,
                Margin = new Padding(0)
            };
            panel.Controls.Add(UiTheme.CreateSectionTitle(sectionTitle));

            var row = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 2,
                Margin = new Padding(0, 8, 0, 0)
            };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));

            pathColumn.Dock = DockStyle.Fill;
            profileColumn.Dock = DockStyle.Fill;
            pathColumn.Margin = new Padding(0, 0, 8, 0);
            profileColumn.Margin = new Padding(8, 0, 0, 0);

            row.Controls.Add(pathColumn, 0, 0);
            row.Controls.Add(profileColumn, 1, 0);
            panel.Controls.Add(row);
            card.Controls.Add(panel);
            return (card, pathColumn, profileColumn, row);
        }

        private static Label CreateStatusLabel()
        {
            return new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = UiTheme.TextPrimary,
                Padding = new Padding(0, 0, 0, 4),
                Font = new DrawingFont(UiTheme.DefaultUiFont.FontFamily, 9.5f, DrawingFontStyle.Regular),
                MaximumSize = new Size(228, 0)
            };
        }

        /// <summary>
        /// The host label only acts as a container; each refresh removes the previous badge and
        /// adds a new one with the new text and ready state.
        /// </summary>
        private static void SetBadge(Label host, string text, bool ready)
        {
            host.Controls.Clear();
            host.Controls.Add(UiTheme.CreateStatusBadge(text, ready));
        }

        /// <summary>
        /// Three-column grid: a fixed 72 px caption column, then the input control and a unit
        /// suffix, both auto-sized.
        /// </summary>
        private static TableLayoutPanel MakeFormGrid()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 3,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 72f),
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.AutoSize)
                }
            };
        }

        /// <summary>
        /// Adds one auto-sized row per call; a null or empty caption or suffix leaves its cell
        /// empty while the control still goes into column 1.
        /// </summary>
        private static void AddFormRow(TableLayoutPanel grid, string caption, Control control, string suffix = null)
        {
            // Post-increment yields the index of the new row: on an empty grid row is 0 and
            // RowCount becomes 1.
            var row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (!string.IsNullOrEmpty(caption))
            {
                grid.Controls.Add(new Label
                {
                    Text = caption,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    ForeColor = UiTheme.TextPrimary,
                    Margin = new Padding(0, 8, 8, 0)
                }, 0, row);
            }
            grid.Controls.Add(control, 1, row);
            if (!string.IsNullOrEmpty(suffix))
            {
                grid.Controls.Add(new Label
                {
                    Text = suffix,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    ForeColor = UiTheme.TextSecondary,
                    Margin = new Padding(6, 10, 0, 0)
                }, 2, row);
            }
        }

        /// <summary>
        /// Only range, step, precision and width are set here; each caller assigns Value later,
        /// either directly or through SyncEditorFromStops.
        /// </summary>
        private static NumericUpDown CreateDecimal(decimal min, decimal max, decimal increment, int decimals)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = increment,
                DecimalPlaces = decimals,
                Width = 88
            };
        }

        /// <summary>
        /// Whole-number box that steps by 10; the initial value is clamped into range first, so 500
        /// becomes 300 and 5 becomes 20.
        /// </summary>
        private static NumericUpDown CreateInt(int min, int max, int value)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = 0,
                Increment = 10,
                Width = 88,
                Value = Math.Max(min, Math.Min(max, value))
            };
        }
    }
}
