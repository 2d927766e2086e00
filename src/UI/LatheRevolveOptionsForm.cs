/*
 * Shows a single modeless PowerPoint dialog that binds a profile shape, a vertical axis line and
 * an optional ring template from the current slide, then collects slicing and section settings for
 * a revolve run. Open creates or re-activates the one live instance, and the constructor tries a
 * silent auto-bind as soon as the controls exist. Binding IDs live in the working copy _state,
 * while the numeric and checkbox settings are read from the controls only by ReadOptions. Template
 * picking hands control to a pick bar whose callbacks restore the dialog and capture the
 * selection. A successful Run persists the options, and OnFormClosed then passes Options and
 * Action to the caller's callback.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI
{
    /// <summary>
    /// 旋转赋型选项：绑定截面、旋转轴与环模板，设置精细度与剖面后一键赋型。
    /// </summary>
    internal sealed class LatheRevolveOptionsForm : Form
    {
        /// <summary>
        /// Passed as the MessageBoxOptions argument of the message box that ShowInfo raises.
        /// </summary>
        private const MessageBoxOptions MessageBoxTopMost = (MessageBoxOptions)0x40000;

        private readonly NumericUpDown _bandHeightCm;
        private readonly NumericUpDown _maxSliceCount;
        private readonly ComboBox _integralMode;
        private readonly CheckBox _enableSection;
        private readonly NumericUpDown _sectionStartDeg;
        private readonly NumericUpDown _sectionEndDeg;
        private readonly CheckBox _useTemplateRing;
        private readonly Label _revolveStatus;
        private readonly Label _profileStatus;
        private readonly Label _revolveBadgeHost;
        private readonly Label _profileBadgeHost;
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        private readonly Action<LatheRevolveMeasureOptions, LatheRevolveDialogAction> _onComplete;
        /// <summary>
        /// Working copy that receives every capture from the binding service; the caller's object
        /// is never written because the constructor clones it.
        /// </summary>
        private LatheRevolveMeasureOptions _state;
        /// <summary>
        /// Pick bar currently shown for template selection, or null when no pick is in progress.
        /// </summary>
        private LatheSlidePickBarForm _pickBar;

        /// <summary>
        /// Single live dialog, so Open re-activates it instead of creating a second one; cleared in
        /// OnFormClosed only when it still points at this form.
        /// </summary>
        private static LatheRevolveOptionsForm _openInstance;

        /// <summary>
        /// Set only by Commit and PersistDraftOptions, so it stays null unless Run passes
        /// validation.
        /// </summary>
        public LatheRevolveMeasureOptions Options { get; private set; }

        public LatheRevolveDialogAction Action { get; private set; }

        private LatheRevolveOptionsForm(
            Microsoft.Office.Interop.PowerPoint.Application app,
            LatheRevolveMeasureOptions initial,
            Action<LatheRevolveMeasureOptions, LatheRevolveDialogAction> onComplete)
        {
            _app = app;
            _onComplete = onComplete;
            // A null input becomes a default options object, and a second clone keeps _state
            // separate from the values used to seed the controls.
            initial = initial?.Clone() ?? new LatheRevolveMeasureOptions();
            _state = initial.Clone();

            Text = "旋转赋型";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            MinimumSize = new Size(560, 0);
            Padding = new Padding(20, 16, 20, 16);

            // Minimum and Maximum are set before Value in each initializer, because NumericUpDown
            // throws if Value falls outside the range in force when it is assigned; for example a
            // slice count of 300 would fail against the default maximum of 100.
            float boundBand = LatheProfileShapeSlicer.SanitizeMeasureBandHeightCm(initial.MeasureBandHeightCm);
            _bandHeightCm = new NumericUpDown
            {
                Minimum = 0.005M,
                Maximum = 0.5M,
                DecimalPlaces = 3,
                Increment = 0.005M,
                Width = 80,
                Value = (decimal)boundBand
            };

            int boundMaxSlice = LatheRevolveOptions.SanitizeMaxSliceCount(initial.MaxSliceCount);
            _maxSliceCount = new NumericUpDown
            {
                Minimum = 20M,
                Maximum = 600M,
                DecimalPlaces = 0,
                Increment = 10,
                Width = 80,
                Value = boundMaxSlice
            };

            _integralMode = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 200
            };
            _integralMode.Items.Add("简单（等厚横条）");
            _integralMode.Items.Add("精细（曲率自适应）");
            // Only an exact, case-sensitive "Fine" selects the fine mode; null, "fine" or any
            // other text falls back to the simple mode at index 0.
            _integralMode.SelectedIndex = string.Equals(initial.IntegralMode, "Fine", StringComparison.Ordinal) ? 1 : 0;

            _enableSection = new CheckBox
            {
                Text = "启用剖面扇区",
                AutoSize = true,
                Checked = initial.EnableSection
            };

            // Angles outside 0 to 360 fall back to 180 for the start and 0 for the end, which
            // gives the clockwise 180→0 sweep named in the end-angle suffix.
            _sectionStartDeg = CreateAngle((decimal)initial.SectionStartAngleDeg, 180M);
            _sectionEndDeg = CreateAngle((decimal)initial.SectionEndAngleDeg, 0M);
            // Keeps the two angle editors enabled only while sectioning is checked; the
            // constructor calls the same method once so the initial state matches.
            _enableSection.CheckedChanged += (_, __) => UpdateSectionEditorsEnabled();

            _useTemplateRing = new CheckBox
            {
                Text = "使用环截面模板（替代圆环）",
                AutoSize = true,
                Checked = initial.UseTemplateRing,
                Margin = new Padding(0, 8, 0, 0)
            };

            _revolveStatus = CreateMutedStatusLabel();
            _profileStatus = CreateMutedStatusLabel();
            _revolveBadgeHost = new Label { AutoSize = true };
            _profileBadgeHost = new Label { AutoSize = true };

            var btnRevolveTemplate = new Button { Text = "选取环模板…", Width = 120, Height = 32 };
            btnRevolveTemplate.Click += (_, __) => BeginPickTemplate();

            var btnProfileBind = new Button { Text = "重新识别截面+轴", Width = 148, Height = 32 };
            // Unlike the silent auto-bind at startup, this button reports a failure to the user.
            btnProfileBind.Click += (_, __) => TryAutoBindProfileAndAxis(showError: true);

            var bindingHeader = new Panel { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0, 0, 0, 12) };
            bindingHeader.Controls.Add(new Label
            {
                Text = "一次绑定，多次赋型",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 28,
                Font = new System.Drawing.Font(UiTheme.DefaultUiFont.FontFamily, 13F, FontStyle.Bold),
                ForeColor = UiTheme.TextPrimary
            });
            bindingHeader.Controls.Add(new Label
            {
                Text = "打开时自动识别本页截面与旋转轴；环模板（顶视形状）可单独选取。",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 36,
                ForeColor = UiTheme.TextSecondary
            });

            var templateCard = BuildBindingCard(
                "环模板",
                "每层顶视形状（如五角星）；单独选取",
                _revolveBadgeHost,
                _revolveStatus,
                new[] { btnRevolveTemplate },
                "只选环模板，勿选截面或旋转轴");

            var profileCard = BuildBindingCard(
                "截面 + 旋转轴",
                "填充截面 + 竖直线（测距、厚度、旋转中心）",
                _profileBadgeHost,
                _profileStatus,
                new[] { btnProfileBind },
                "自动识别本页；也可先选中截面/轴再点「重新识别」");

            var sliceGrid = MakeFormGrid();
            AddFormRow(sliceGrid, "测距横条", _bandHeightCm, "cm");
            AddFormRow(sliceGrid, "最大层数", _maxSliceCount, "层");
            AddFormRow(sliceGrid, "积分模式", _integralMode);

            var sectionGrid = MakeFormGrid();
            var sectionToggle = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            sectionToggle.Controls.Add(_enableSection);
            // An empty caption puts the control in column 0, and a span of 2 lets the checkbox use
            // the full row width.
            AddFormRow(sectionGrid, string.Empty, sectionToggle, null, 2);
            AddFormRow(sectionGrid, string.Empty, _useTemplateRing, null, 2);
            AddFormRow(sectionGrid, "起始角", _sectionStartDeg, "°");
            AddFormRow(sectionGrid, "终止角", _sectionEndDeg, "° 顺时针 180→0");

            var moreCard = UiTheme.CreateModernCard(addContentPadding: true);
            var moreStack = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            moreStack.Controls.Add(UiTheme.CreateSectionTitle("高级选项"));
            moreStack.Controls.Add(WrapGroup("精细度", sliceGrid));
            moreStack.Controls.Add(WrapGroup("剖面", sectionGrid));
            moreCard.Controls.Add(moreStack);

            var btnRun = new Button { Text = "一键赋型", Width = 108, Height = 36 };
            // Cancel leaves DialogResult other than OK, so OnFormClosed skips the completion
            // callback.
            var btnCancel = new Button { Text = "取消", Width = 88, Height = 36, DialogResult = DialogResult.Cancel };
            AcceptButton = btnRun;
            CancelButton = btnCancel;
            btnCancel.Click += (_, __) => Close();

            // The dialog stays open when validation fails; on success the options are saved, and
            // setting DialogResult to OK before Close is what makes OnFormClosed fire the
            // callback.
            btnRun.Click += (_, __) =>
            {
                if (!TryCommitRun())
                {
                    return;
                }

                PersistDraftOptions();
                DialogResult = DialogResult.OK;
                Close();
            };

            var buttons = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 12, 0, 0),
                WrapContents = false,
                Margin = new Padding(0, 4, 0, 0)
            };
            buttons.Controls.Add(btnCancel);
            buttons.Controls.Add(btnRun);

            var stack = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            bindingHeader.Dock = DockStyle.Top;
            templateCard.Dock = DockStyle.Top;
            profileCard.Dock = DockStyle.Top;
            moreCard.Dock = DockStyle.Top;

            // Rows stack top to bottom in this order: header, template card, profile card,
            // advanced options, buttons.
            stack.Controls.Add(bindingHeader);
            stack.Controls.Add(templateCard);
            stack.Controls.Add(profileCard);
            stack.Controls.Add(moreCard);
            stack.Controls.Add(buttons);
            Controls.Add(stack);

            UiTheme.StylePrimaryButton(btnRun);
            UiTheme.StyleSecondaryButton(btnCancel);
            UiTheme.StyleSecondaryButton(btnRevolveTemplate);
            UiTheme.StyleSecondaryButton(btnProfileBind);
            UiTheme.FormatDialogButton(btnRun);
            UiTheme.FormatDialogButton(btnCancel);
            UiTheme.FormatDialogButton(btnRevolveTemplate);
            UiTheme.FormatDialogButton(btnProfileBind);
            UiTheme.StyleComboBox(_integralMode);
            UiTheme.StyleNumericUpDown(_bandHeightCm);
            UiTheme.StyleNumericUpDown(_maxSliceCount);
            UiTheme.StyleNumericUpDown(_sectionStartDeg);
            UiTheme.StyleNumericUpDown(_sectionEndDeg);
            UiTheme.StyleCheckBox(_enableSection);
            UiTheme.StyleCheckBox(_useTemplateRing);
            // Order matters: the labels are refreshed with whatever _state loaded from storage,
            // then the auto-bind may overwrite the bindings and refresh again on success.
            UpdateSectionEditorsEnabled();
            RefreshBindingLabels();
            TryAutoBindProfileAndAxis(showError: false);
            UiTheme.ApplyFormChrome(this);
        }

        /// <summary>
        /// Closes any open pick bar and leaves pick mode before notifying the caller, so the
        /// caller's callback never runs while the slide-pick UI is still up.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _pickBar?.Close();
            FormSlidePickMode.Exit(this);
            if (DialogResult == DialogResult.OK)
            {
                _onComplete?.Invoke(Options, Action);
            }

            if (ReferenceEquals(_openInstance, this))
            {
                _openInstance = null;
            }

            base.OnFormClosed(e);
        }

        /// <summary>
        /// Asks the binding service to capture the profile and axis into _state. On success the
        /// whole _state is saved; its option fields still hold the values loaded at open, because
        /// control edits reach storage only through PersistDraftOptions. With showError false,
        /// failures stay silent.
        /// </summary>
        private bool TryAutoBindProfileAndAxis(bool showError)
        {
            if (_app == null)
            {
                if (showError)
                {
                    ShowInfo("无法访问 PowerPoint。");
                }

                return false;
            }

            string info;
            if (LatheRevolveBindingService.TryCaptureProfileAndAxisFromSelection(_app, _state, out info))
            {
                LatheRevolveMeasureOptionsStore.Save(_state);
                RefreshBindingLabels();
                return true;
            }

            if (showError)
            {
                // Falls back to a generic message when the service gives no explanation.
                ShowInfo(string.IsNullOrWhiteSpace(info) ? "未能自动识别截面与旋转轴。" : info);
            }

            return false;
        }

        /// <summary>
        /// Starts a pick in which the user selects only the ring template on the slide; the capture
        /// happens later, in the pick bar's completion callback.
        /// </summary>
        private void BeginPickTemplate()
        {
            if (_app == null)
            {
                ShowInfo("无法访问 PowerPoint。");
                return;
            }

            BeginSlidePick(
                "请只选中环截面模板（如五角星），勿选截面或旋转轴。选好后点「完成选取」。",
                CommitTemplateFromSelection);
        }

        /// <summary>
        /// Replaces any pick bar that is still open. The first callback runs when the user finishes
        /// the pick and the second when the pick is abandoned; both check IsDisposed because the
        /// dialog may already be closed by the time the pick bar calls back.
        /// </summary>
        private void BeginSlidePick(string instruction, Action captureAction)
        {
            _pickBar?.Close();
            _pickBar = LatheSlidePickBarForm.BeginPick(
                _app,
                this,
                instruction,
                () =>
                {
                    if (IsDisposed)
                    {
                        return;
                    }

                    // The dialog is restored and its labels refreshed before the capture, so a
                    // capture error shown by ShowInfo appears over a visible dialog.
                    RestoreAfterSlidePick();
                    captureAction();
                },
                () =>
                {
                    if (!IsDisposed)
                    {
                        RestoreAfterSlidePick();
                    }
                });
        }

        /// <summary>
        /// Leaves pick mode, brings the dialog back, refreshes the badges and forgets the pick bar
        /// so a later BeginSlidePick does not close it again.
        /// </summary>
        private void RestoreAfterSlidePick()
        {
            if (IsDisposed)
            {
                return;
            }

            FormSlidePickMode.Exit(this);
            EnsureVisible();
            RefreshBindingLabels();
            _pickBar = null;
        }

        /// <summary>
        /// On a failed capture the service's message is shown and nothing is saved. On success the
        /// template checkbox is ticked to match the new binding. That checkbox has no change
        /// handler, so the labels are refreshed explicitly afterwards.
        /// </summary>
        private void CommitTemplateFromSelection()
        {
            string info;
            if (!LatheRevolveBindingService.TryCaptureTemplateOnlyFromSelection(_app, _state, out info))
            {
                ShowInfo(info);
                return;
            }

            _useTemplateRing.Checked = true;
            LatheRevolveMeasureOptionsStore.Save(_state);
            RefreshBindingLabels();
        }

        /// <summary>
        /// Entry point: it does nothing without an application object and re-activates an existing
        /// undisposed instance instead of opening a second one. Otherwise it builds the dialog from
        /// the stored options and shows it modeless after preparing it for use over Office.
        /// </summary>
        internal static void Open(
            Microsoft.Office.Interop.PowerPoint.Application app,
            Action<LatheRevolveMeasureOptions, LatheRevolveDialogAction> onComplete)
        {
            if (app == null)
            {
                return;
            }

            if (_openInstance != null && !_openInstance.IsDisposed)
            {
                _openInstance.EnsureVisible();
                return;
            }

            LatheRevolveMeasureOptions initial = LatheRevolveMeasureOptionsStore.LoadOrDefault();
            _openInstance = new LatheRevolveOptionsForm(app, initial, onComplete);
            OfficeModalHelper.PrepareWinFormsModal(_openInstance);
            _openInstance.Show();
            _openInstance.EnsureVisible();
        }

        /// <summary>
        /// Any pick-mode state is cleared first, then a minimized or hidden dialog is restored
        /// before it is activated.
        /// </summary>
        private void EnsureVisible()
        {
            FormSlidePickMode.Exit(this);
            if (WindowState == FormWindowState.Minimized)
            {
                WindowState = FormWindowState.Normal;
            }

            if (!Visible)
            {
                Show();
            }

            Activate();
            BringToFront();
        }

        /// <summary>
        /// Reads the controls again instead of trusting Commit's result, saves them, and pushes the
        /// band height into the slicer so later slicing uses it.
        /// </summary>
        private void PersistDraftOptions()
        {
            Options = ReadOptions();
            LatheRevolveMeasureOptionsStore.Save(Options);
            LatheProfileShapeSlicer.ApplyMeasureBandHeightCm(Options.MeasureBandHeightCm);
        }

        /// <summary>
        /// Builds a card with, from top to bottom, a title row with its badge on the right, the
        /// subtitle, the hint, the live status label and the buttons; null entries in bindButtons
        /// are skipped.
        /// </summary>
        private static Panel BuildBindingCard(
            string title,
            string subtitle,
            Label badgeHost,
            Label statusLabel,
            Button[] bindButtons,
            string hint)
        {
            var card = UiTheme.CreateModernCard(addContentPadding: true);
            var stack = new TableLayoutPanel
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
                Margin = new Padding(0, 0, 0, 8)
            };
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The title column takes the remaining width and the badge column fits its content,
            // which keeps the badge at the right edge.
            titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            titleRow.Controls.Add(UiTheme.CreateSectionTitle(title), 0, 0);
            titleRow.Controls.Add(badgeHost, 1, 0);

            var buttonFlow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = true,
                Margin = new Padding(0, 4, 0, 0)
            };
            if (bindButtons != null)
            {
                foreach (var button in bindButtons)
                {
                    if (button != null)
                    {
                        buttonFlow.Controls.Add(button);
                    }
                }
            }

            stack.Controls.Add(titleRow);
            stack.Controls.Add(new Label
            {
                Text = subtitle,
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 4)
            });
            stack.Controls.Add(new Label
            {
                Text = hint,
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 8)
            });
            stack.Controls.Add(statusLabel);
            stack.Controls.Add(buttonFlow);
            card.Controls.Add(stack);
            return card;
        }

        private static Label CreateMutedStatusLabel()
        {
            return new Label
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ForeColor = UiTheme.TextPrimary,
                Padding = new Padding(0, 0, 0, 6),
                Font = new System.Drawing.Font(UiTheme.DefaultUiFont.FontFamily, 9.5F, FontStyle.Regular)
            };
        }

        /// <summary>
        /// Docks the content to the top and wraps it in a titled group box.
        /// </summary>
        private static Control WrapGroup(string title, Control content)
        {
            content.Dock = DockStyle.Top;
            var shell = new GroupBox
            {
                Text = title,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(0, 8, 0, 0),
                ForeColor = UiTheme.TextPrimary
            };
            shell.Controls.Add(content);
            return shell;
        }

        /// <summary>
        /// Recomputes both badges and status lines from _state against the slide shown in the
        /// active window. Any exception while reading the slide leaves it null; the profile then
        /// reads as unbound, and the template reads as unbound whenever the template ring is
        /// checked.
        /// </summary>
        private void RefreshBindingLabels()
        {
            Slide slide = null;
            try
            {
                slide = (_app as _Application)?.ActiveWindow?.View?.Slide as Slide;
            }
            catch
            {
                // ignore
            }

            // When the template ring is unchecked, the template side is ready no matter what is on
            // the slide; when it is checked, a stored capture is not enough, and the template
            // shape must still exist on the current slide.
            bool revolveReady = !_useTemplateRing.Checked
                || (_state.HasStoredTemplateCapture
                    && slide != null
                    && LatheRevolveBindingService.TryFindShapeById(slide, _state.TemplateSourceShapeId) != null);
            SetBadge(_revolveBadgeHost, revolveReady ? "已绑定" : "未绑定", revolveReady);
            _revolveStatus.Text = LatheRevolveBindingService.DescribeRevolveSetupBinding(_state, slide);

            // The profile side needs both bindings, a slide that MatchesProfileSlide accepts, and
            // the bound profile shape still present on that slide.
            bool profileReady = _state.HasBoundProfile
                && _state.HasBoundAxis
                && slide != null
                && _state.MatchesProfileSlide(slide)
                && LatheRevolveBindingService.TryFindShapeById(slide, _state.ProfileSourceShapeId) != null;
            SetBadge(_profileBadgeHost, profileReady ? "已绑定" : "未绑定", profileReady);
            _profileStatus.Text = LatheRevolveBindingService.DescribeProfileBinding(_state, slide);
        }

        /// <summary>
        /// The host label is used as a container: its old badge is removed and a new one is added
        /// on every refresh.
        /// </summary>
        private static void SetBadge(Label host, string text, bool ready)
        {
            host.Controls.Clear();
            var badge = UiTheme.CreateStatusBadge(text, ready);
            host.Controls.Add(badge);
        }

        /// <summary>
        /// First tries a silent auto-bind when either binding is missing, then validates. If
        /// validation fails, it auto-binds once more and validates again before giving up. If that
        /// rebind fails, the user sees the first validation error; if it succeeds but validation
        /// still fails, they see the second.
        /// </summary>
        private bool TryCommitRun()
        {
            if (_app == null)
            {
                ShowInfo("无法访问 PowerPoint。");
                return false;
            }

            if (!_state.HasBoundProfile || !_state.HasBoundAxis)
            {
                TryAutoBindProfileAndAxis(showError: false);
            }

            LatheRevolveMeasureOptions options = ReadOptions();
            string error;
            if (!LatheRevolveBindingService.TryValidateReadyForRun(_app, options, out error))
            {
                if (TryAutoBindProfileAndAxis(showError: false))
                {
                    options = ReadOptions();
                    if (LatheRevolveBindingService.TryValidateReadyForRun(_app, options, out error))
                    {
                        Commit(LatheRevolveDialogAction.Run);
                        return true;
                    }
                }

                ShowInfo(error);
                return false;
            }

            Commit(LatheRevolveDialogAction.Run);
            return true;
        }

        /// <summary>
        /// Does nothing once the dialog is disposed; otherwise it leaves pick mode and raises the
        /// dialog so the message box opens in front with this form as its owner.
        /// </summary>
        private void ShowInfo(string message)
        {
            if (IsDisposed)
            {
                return;
            }

            FormSlidePickMode.Exit(this);
            Activate();
            BringToFront();
            MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxTopMost);
        }

        /// <summary>
        /// Records the chosen action and a snapshot of the control values; PersistDraftOptions
        /// later recomputes Options from the same controls.
        /// </summary>
        private void Commit(LatheRevolveDialogAction action)
        {
            Action = action;
            Options = ReadOptions();
        }

        /// <summary>
        /// Builds the options from the control values, passing band height and slice count through
        /// the same sanitizers used at startup. All binding IDs, template sizes and the axis
        /// position are copied from _state, so the controls cannot change them.
        /// </summary>
        private LatheRevolveMeasureOptions ReadOptions()
        {
            return new LatheRevolveMeasureOptions
            {
                MeasureBandHeightCm = LatheProfileShapeSlicer.SanitizeMeasureBandHeightCm((float)_bandHeightCm.Value),
                MaxSliceCount = LatheRevolveOptions.SanitizeMaxSliceCount((int)_maxSliceCount.Value),
                IntegralMode = _integralMode.SelectedIndex == 1 ? "Fine" : "Simple",
                EnableSection = _enableSection.Checked,
                SectionStartAngleDeg = (float)_sectionStartDeg.Value,
                SectionEndAngleDeg = (float)_sectionEndDeg.Value,
                UseTemplateRing = _useTemplateRing.Checked,
                TemplateSourceShapeId = _state.TemplateSourceShapeId,
                TemplateSourceSlideId = _state.TemplateSourceSlideId,
                TemplateWidthPt = _state.TemplateWidthPt,
                TemplateHeightPt = _state.TemplateHeightPt,
                TemplateReferenceExtentPt = _state.TemplateReferenceExtentPt,
                ProfileSourceShapeId = _state.ProfileSourceShapeId,
                ProfileSourceSlideId = _state.ProfileSourceSlideId,
                AxisSourceShapeId = _state.AxisSourceShapeId,
                AxisSourceSlideId = _state.AxisSourceSlideId,
                BoundAxisXPt = _state.BoundAxisXPt
            };
        }

        private void UpdateSectionEditorsEnabled()
        {
            bool on = _enableSection.Checked;
            _sectionStartDeg.Enabled = on;
            _sectionEndDeg.Enabled = on;
        }

        /// <summary>
        /// Example: a stored start angle of 400 or -30 is out of range and becomes 180, while 90 is
        /// kept.
        /// </summary>
        private static NumericUpDown CreateAngle(decimal value, decimal fallback)
        {
            if (value < 0M || value > 360M)
            {
                value = fallback;
            }

            return new NumericUpDown
            {
                Minimum = 0M,
                Maximum = 360M,
                Width = 64,
                Value = value
            };
        }

        /// <summary>
        /// Two columns: a fixed 72-pixel caption column and a value column that takes the rest of
        /// the width.
        /// </summary>
        private static TableLayoutPanel MakeFormGrid()
        {
            var grid = new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0),
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.Absolute, 72),
                    new ColumnStyle(SizeType.Percent, 100)
                }
            };
            return grid;
        }

        /// <summary>
        /// Appends one auto-sized row: an optional caption label in column 0 and a flow panel
        /// holding the control plus an optional unit label.
        /// </summary>
        private static void AddFormRow(
            TableLayoutPanel grid,
            string caption,
            Control control,
            string suffix = null,
            int columnSpan = 1)
        {
            // The post-increment returns the old count as this row's index; for example the
            // section grid fills rows 0 through 3 in call order.
            int row = grid.RowCount++;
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

            var panel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0, 4, 0, 0)
            };
            control.Margin = new Padding(0, 4, 0, 4);
            panel.Controls.Add(control);

            if (!string.IsNullOrEmpty(suffix))
            {
                panel.Controls.Add(new Label
                {
                    Text = suffix,
                    AutoSize = true,
                    ForeColor = UiTheme.TextSecondary,
                    Padding = new Padding(6, 8, 0, 0)
                });
            }

            // Without a caption the panel goes into column 0, and only then can a column span
            // greater than 1 widen it across the grid.
            grid.Controls.Add(panel, string.IsNullOrEmpty(caption) ? 0 : 1, row);
            if (string.IsNullOrEmpty(caption) && columnSpan > 1)
            {
                grid.SetColumnSpan(panel, columnSpan);
            }
        }
    }
}
