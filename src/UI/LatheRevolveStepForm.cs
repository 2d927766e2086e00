/*
 * Shows a single non-modal, resizable window that runs the lathe/revolve procedure one step at a
 * time against a PowerPoint application. Every step button and the suggested-next-step button go
 * through RunStepAndRefresh. It copies the section and template-ring options into the static
 * LatheRevolveStepService, runs the step, and logs the string the step returns with a timestamp. A
 * running flag and disabled controls block a second step from starting while one is still in
 * progress. The form also sets LatheProfileShapeSlicer's merge hooks, so that during a Merge it
 * drops TopMost and activates PowerPoint, and comes back into view afterwards.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.UI
{
    /// <summary>
    /// Only one window is kept alive at a time: the private constructor is reached through Open,
    /// which reuses a live instance instead of creating another.
    /// </summary>
    internal sealed class LatheRevolveStepForm : Form
    {
        private readonly PowerPoint.Application _app;
        private readonly TextBox _log;
        private readonly CheckBox _enableSection;
        private readonly NumericUpDown _sectionStartDeg;
        private readonly NumericUpDown _sectionEndDeg;
        private readonly CheckBox _useTemplateRing;
        private readonly CheckBox _keepMeasureArtifacts;
        private readonly CheckBox _stayOnTop;
        private readonly Button _nextStepButton;
        private readonly SplitContainer _split;
        private readonly Panel _stepsScroll;
        /// <summary>
        /// The live window, or null. FormClosed clears it only if it still points at the closing
        /// form, so a newer window is never cleared by an older one closing.
        /// </summary>
        private static LatheRevolveStepForm _openInstance;
        /// <summary>
        /// Set by PreparePowerPointForMerge and checked by RestoreAfterMerge, so a restore only
        /// acts after a matching prepare. It is reset after every step, which discards a prepare
        /// that had no matching restore.
        /// </summary>
        private bool _mergeUiPrepared;
        /// <summary>
        /// Re-entry guard. PreparePowerPointForMerge and EnsureFormVisible call DoEvents, so clicks
        /// can be dispatched while a step is still on the stack; this flag rejects them with a log
        /// line.
        /// </summary>
        private bool _stepRunning;

        private LatheRevolveStepForm(PowerPoint.Application app)
        {
            _app = app;
            Text = "旋转赋型 · 分步调试";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            MaximizeBox = true;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            BackColor = UiTheme.FormBack;
            MinimumSize = new Size(540, 560);
            Size = new Size(600, 640);
            Padding = new Padding(12, 12, 12, 8);

            var hint = new Label
            {
                Text = "选中截面后从 ① 开始；也可点下方主按钮执行建议的下一步。日志在窗口底部。",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 40,
                ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(0, 0, 0, 6)
            };

            _nextStepButton = new Button
            {
                Text = LatheRevolveStepService.DescribeSuggestedNextStep(),
                Dock = DockStyle.Top,
                Height = 38,
                Margin = new Padding(0, 0, 0, 8),
                TextAlign = ContentAlignment.MiddleCenter
            };
            // Runs whatever step the service currently suggests. The button text is refreshed from
            // DescribeSuggestedNextStep after every step, so the label follows the session state.
            _nextStepButton.Click += (_, __) => RunStepAndRefresh(
                () => LatheRevolveStepService.RunSuggestedNextStep(_app, _keepMeasureArtifacts.Checked),
                "执行建议的下一步…");
            UiTheme.StylePrimaryButton(_nextStepButton);
            UiTheme.FormatDialogButton(_nextStepButton);

            _enableSection = new CheckBox { Text = "启用剖面扇区", AutoSize = true, Checked = false };
            // The defaults 180 and 0 match the hint label's "180→0" and the fallbacks that
            // ApplySectionDefaults uses for out-of-range stored angles.
            _sectionStartDeg = new NumericUpDown { Minimum = 0, Maximum = 360, Value = 180, Width = 64 };
            _sectionEndDeg = new NumericUpDown { Minimum = 0, Maximum = 360, Value = 0, Width = 64 };
            _enableSection.CheckedChanged += (_, __) => UpdateSectionEditorsEnabled();

            _useTemplateRing = new CheckBox
            {
                Text = "环截面模板模式（步③ 用任意形状替代圆环）",
                AutoSize = true,
                Checked = false
            };
            // Pushed to the service immediately, and again before every step by
            // SyncSectionToService.
            _useTemplateRing.CheckedChanged += (_, __) =>
                LatheRevolveStepService.SyncTemplateRingOptions(_useTemplateRing.Checked);

            var templatePanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Dock = DockStyle.Top,
                Padding = new Padding(4, 2, 0, 0)
            };
            templatePanel.Controls.Add(_useTemplateRing);
            templatePanel.Controls.Add(MakeStepButton("读取环模板", (_, __) =>
                RunStepAndRefresh(() => LatheRevolveStepService.CaptureRingTemplateFromSelection(_app), null), 108));
            templatePanel.Controls.Add(new Label
            {
                Text = "同选=临时换形",
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(6, 6, 0, 0)
            });

            var sectionPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Dock = DockStyle.Top,
                Padding = new Padding(4, 0, 0, 0)
            };
            sectionPanel.Controls.Add(_enableSection);
            sectionPanel.Controls.Add(MakeFieldLabel("起始°"));
            sectionPanel.Controls.Add(_sectionStartDeg);
            sectionPanel.Controls.Add(MakeFieldLabel("终止°"));
            sectionPanel.Controls.Add(_sectionEndDeg);
            sectionPanel.Controls.Add(new Label
            {
                Text = "（顺时针自 12 点，默认 180→0）",
                AutoSize = true,
                ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(8, 6, 0, 0)
            });

            _keepMeasureArtifacts = new CheckBox
            {
                Text = "步② 保留测距横条与相交片",
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(4, 4, 0, 0)
            };

            _stayOnTop = new CheckBox
            {
                Text = "窗口置顶",
                AutoSize = true,
                Checked = true,
                Dock = DockStyle.Top,
                Padding = new Padding(4, 2, 0, 4)
            };
            _stayOnTop.CheckedChanged += (_, __) => TopMost = _stayOnTop.Checked;

            // Among Dock=Top siblings, WinForms puts the control added last at the top. So these
            // four appear top to bottom as section, template, keep-artifacts, stay-on-top.
            var optionsInner = new Panel { AutoSize = true, Dock = DockStyle.Top, Padding = new Padding(0) };
            optionsInner.Controls.Add(_stayOnTop);
            optionsInner.Controls.Add(_keepMeasureArtifacts);
            optionsInner.Controls.Add(templatePanel);
            optionsInner.Controls.Add(sectionPanel);
            var optionsPanel = new GroupBox
            {
                Text = "选项",
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(0, 0, 0, 8),
                ForeColor = UiTheme.TextPrimary,
                Controls = { optionsInner }
            };

            var steps = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(4, 4, 4, 8),
                Width = 280
            };
            // Every step button wraps its service call in RunStepAndRefresh, which syncs options,
            // guards re-entry and logs the returned text. Only step ② passes its own hint, because
            // its Merge can take several seconds.
            steps.Controls.Add(MakeStepButton("① 选定截面与旋转轴", (_, __) =>
                RunStepAndRefresh(() => LatheRevolveStepService.Step1_RecognizeProfile(_app), null), 268));
            steps.Controls.Add(MakeStepButton("② 横条测距（当前层）", (_, __) =>
                RunStepAndRefresh(() => LatheRevolveStepService.Step2_MeasureCurrentBand(_keepMeasureArtifacts.Checked),
                    "步② 横条∩截面 Merge 测距中（请勿重复点击）…"), 268));
            steps.Controls.Add(MakeStepButton("②b 跳过当前空层", (_, __) =>
                RunStepAndRefresh(LatheRevolveStepService.Step2_SkipCurrentLayer, null), 268));
            steps.Controls.Add(MakeStepButton("③ 插入圆环/模板环", (_, __) =>
                RunStepAndRefresh(LatheRevolveStepService.Step3_InsertDonutRing, null), 268));
            steps.Controls.Add(MakeStepButton("④ 赋三维深度（正视）", (_, __) =>
                RunStepAndRefresh(LatheRevolveStepService.Step4_ApplyDepth, null), 268));
            steps.Controls.Add(MakeStepButton("⑤ 整组 Y90°（步⑦后）", (_, __) =>
                RunStepAndRefresh(LatheRevolveStepService.Step5_ApplyY270, null), 268));
            steps.Controls.Add(MakeStepButton("⑥ 完成本层 → 下一层", (_, __) =>
                RunStepAndRefresh(LatheRevolveStepService.Step6_CommitLayerAndAdvance, null), 268));
            steps.Controls.Add(MakeStepButton("⑦ 组合 + 整组 Y90°", (_, __) =>
                RunStepAndRefresh(() => LatheRevolveStepService.Step7_GroupAllRings(_app), null), 268));

            var utilityPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(4, 0, 4, 4)
            };
            utilityPanel.Controls.Add(MakeStepButton("重置会话", (_, __) =>
                RunStepAndRefresh(LatheRevolveStepService.ResetSession, null), 120));
            // This does not go through RunStepAndRefresh: it neither syncs options nor logs. The
            // utility panel sits inside the scroll panel, so it is disabled while a step runs.
            utilityPanel.Controls.Add(MakeStepButton("窗口置前", (_, __) =>
            {
                BringToFront();
                RefreshNextStepButton();
            }, 120));

            var stepsStack = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            stepsStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stepsStack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stepsStack.Controls.Add(steps, 0, 0);
            stepsStack.Controls.Add(utilityPanel, 0, 1);

            // The scroll panel is kept in _stepsScroll so SetStepControlsEnabled can disable every
            // step and utility button in one call.
            var scroll = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(0)
            };
            _stepsScroll = scroll;
            scroll.Controls.Add(stepsStack);
            // The stack is placed at the origin and anchored left and right, so it stretches with
            // the panel's width. Its auto-sized rows set the height the scroll panel scrolls over.
            stepsStack.Location = new Point(0, 0);
            stepsStack.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _log = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new Font(FontFamily.GenericMonospace, 9f),
                BorderStyle = BorderStyle.FixedSingle
            };
            UiTheme.StyleMutedReadOnlyTextBox(_log);

            var logHeader = new Label
            {
                Text = "运行日志",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 22,
                ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(0, 0, 0, 4)
            };
            var logPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 4, 0, 0)
            };
            logPanel.Controls.Add(_log);
            logPanel.Controls.Add(logHeader);

            // The steps go in the upper pane and the log in the lower pane. The minimum sizes are
            // set again and the splitter placed in OnFormShown, once the real height is known.
            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Panel1MinSize = 120,
                Panel2MinSize = 100
            };
            _split.Panel1.Controls.Add(scroll);
            _split.Panel2.Controls.Add(logPanel);

            var topPanel = new Panel
            {
                Dock = DockStyle.Top,
                AutoSize = true,
                Padding = new Padding(0, 0, 0, 4)
            };
            topPanel.Controls.Add(_nextStepButton);
            topPanel.Controls.Add(hint);

            // The Fill control is added first and the Top-docked panels after it. With the
            // last-added Top control docked highest, topPanel sits above optionsPanel and the
            // split fills what is left. Inside topPanel, the hint sits above the next-step button
            // for the same reason.
            Controls.Add(_split);
            Controls.Add(optionsPanel);
            Controls.Add(topPanel);

            StyleOptionControls();

            Shown += OnFormShown;
            TopMost = true;
            // These are static hooks, so one form at a time owns them. They are installed here and
            // removed in FormClosed only if they still refer to this instance.
            LatheProfileShapeSlicer.MergeUiPrepare = PreparePowerPointForMerge;
            LatheProfileShapeSlicer.MergeUiRestore = RestoreAfterMerge;
            AppendLog("就绪。请选中截面后点击 ①，或点橙色「执行下一步」。");

            OfficeModalHelper.PrepareWinFormsModal(this);
            UiTheme.ApplyFormChrome(this);
            FormClosed += (_, __) =>
            {
                if (ReferenceEquals(_openInstance, this))
                    _openInstance = null;
                // Two delegates compare equal when they have the same target and method. This
                // check therefore clears the hook only if it still points at this form's method,
                // and leaves a hook set by another instance alone.
                if (LatheProfileShapeSlicer.MergeUiPrepare == new Action(PreparePowerPointForMerge))
                    LatheProfileShapeSlicer.MergeUiPrepare = null;
                if (LatheProfileShapeSlicer.MergeUiRestore == new Action(RestoreAfterMerge))
                    LatheProfileShapeSlicer.MergeUiRestore = null;
            };
        }

        /// <summary>Merge 前仅解除置顶并激活 PPT。</summary>
        private void PreparePowerPointForMerge()
        {
            // Called by LatheProfileShapeSlicer before a Merge; it does nothing once the form is
            // disposed.
            if (IsDisposed)
                return;
            _mergeUiPrepared = true;
            TopMost = false;
            // Pumps messages so the TopMost change is applied before PowerPoint is activated, and
            // pumps again so the activation is processed before control returns to the Merge.
            System.Windows.Forms.Application.DoEvents();
            PowerPointFocusHelper.TryActivateApplication(_app);
            System.Windows.Forms.Application.DoEvents();
        }

        private void RestoreAfterMerge()
        {
            // Repeated calls, or a call with no prior prepare, do nothing, because the flag is
            // cleared on the first restore.
            if (IsDisposed || !_mergeUiPrepared)
                return;
            _mergeUiPrepared = false;
            EnsureFormVisible();
        }

        private void EnsureFormVisible()
        {
            if (IsDisposed)
                return;
            try
            {
                if (!Visible)
                    Show();
                if (WindowState == FormWindowState.Minimized)
                    WindowState = FormWindowState.Normal;
                // Applies the user's stay-on-top choice again, because PreparePowerPointForMerge
                // cleared TopMost unconditionally. Any exception from these window calls is
                // swallowed.
                TopMost = _stayOnTop.Checked;
                BringToFront();
                Activate();
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
                // ignore focus errors
            }
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            // Unsubscribes first, so the splitter is placed only on the first Shown event.
            Shown -= OnFormShown;
            try
            {
                _split.Panel1MinSize = 120;
                _split.Panel2MinSize = 80;
                int total = _split.ClientSize.Height;
                // The splitter is moved only when both panes' minimum heights plus the splitter
                // fit. The target is 55% of the height, capped at 400 and at least 120. Example:
                // total 400 with splitter width 4 gives 400−80−4=316 ≥ 120, and 400×0.55=220, so
                // the distance is 220. With total 900 it is min(400, 495)=400.
                if (total - _split.Panel2MinSize - _split.SplitterWidth >= _split.Panel1MinSize)
                    _split.SplitterDistance = Math.Max(_split.Panel1MinSize, Math.Min(400, (int)(total * 0.55f)));
            }
            catch
            {
                // default split when window small
            }
        }

        internal static void Open(PowerPoint.Application app)
        {
            // A null application is ignored. A live window is brought back into view instead of
            // opening a second one.
            if (app == null)
                return;
            if (_openInstance != null && !_openInstance.IsDisposed)
            {
                _openInstance.EnsureFormVisible();
                return;
            }

            _openInstance = new LatheRevolveStepForm(app);
            // Stored section settings are applied before the first Show, so the editors open with
            // them already filled in.
            LoadSectionDefaultsFromStore(_openInstance);
            _openInstance.Show();
            _openInstance.EnsureFormVisible();
        }

        private static void LoadSectionDefaultsFromStore(LatheRevolveStepForm form)
        {
            if (form == null)
                return;
            LatheRevolveMeasureOptions options = LatheRevolveMeasureOptionsStore.LoadOrDefault();
            form.ApplySectionDefaults(
                options.EnableSection,
                options.SectionStartAngleDeg,
                options.SectionEndAngleDeg);
        }

        /// <summary>
        /// Each angle outside 0–360 is replaced by its own default, not clamped. For example, a
        /// stored start of 400 becomes 180 and an end of −5 becomes 0. The editors' enabled state
        /// is then updated to match the checkbox.
        /// </summary>
        internal void ApplySectionDefaults(bool enableSection, float startDeg, float endDeg)
        {
            _enableSection.Checked = enableSection;
            _sectionStartDeg.Value = ClampAngle(startDeg, 180);
            _sectionEndDeg.Value = ClampAngle(endDeg, 0);
            UpdateSectionEditorsEnabled();
        }

        private void UpdateSectionEditorsEnabled()
        {
            bool on = _enableSection.Checked;
            _sectionStartDeg.Enabled = on;
            _sectionEndDeg.Enabled = on;
        }

        private void StyleOptionControls()
        {
            UiTheme.StyleCheckBox(_enableSection);
            UiTheme.StyleCheckBox(_keepMeasureArtifacts);
            UiTheme.StyleCheckBox(_stayOnTop);
            UiTheme.StyleNumericUpDown(_sectionStartDeg);
            UiTheme.StyleNumericUpDown(_sectionEndDeg);
        }

        private static Label MakeFieldLabel(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = UiTheme.TextPrimary,
                Padding = new Padding(8, 6, 0, 0)
            };
        }

        /// <summary>
        /// Returns the fallback for out-of-range input instead of clamping to the nearest bound:
        /// 361 gives the fallback, while 360 and 0 pass through unchanged.
        /// </summary>
        private static decimal ClampAngle(float deg, decimal fallback)
        {
            if (deg < 0f || deg > 360f)
                return fallback;
            return (decimal)deg;
        }

        /// <summary>
        /// Runs before every step, so the static service always sees the editors' values as they
        /// are at the moment of the click.
        /// </summary>
        private void SyncSectionToService()
        {
            LatheRevolveStepService.SyncSectionOptions(
                _enableSection.Checked,
                (float)_sectionStartDeg.Value,
                (float)_sectionEndDeg.Value);
            LatheRevolveStepService.SyncTemplateRingOptions(_useTemplateRing.Checked);
        }

        /// <summary>
        /// Order of work: guard against re-entry, disable the controls, sync options, log the hint,
        /// run the step. The finally block then restores the cursor, clears the flags, re-enables
        /// the controls, refreshes the suggestion and re-shows the window, even if the step threw.
        /// </summary>
        private void RunStepAndRefresh(Func<string> action, string runningHint = null)
        {
            if (_stepRunning)
            {
                AppendLog(">>> 上一步仍在执行，请稍候（步② Merge 可能需要数秒）…");
                return;
            }

            _stepRunning = true;
            SetStepControlsEnabled(false);
            try
            {
                SyncSectionToService();
                AppendLog(">>> " + (string.IsNullOrWhiteSpace(runningHint) ? "执行中，请稍候…" : runningHint));
                // Forces a repaint so the "running" line is visible before the step blocks the UI
                // thread.
                _log.Refresh();
                Cursor = Cursors.WaitCursor;
                RunStep(action);
            }
            finally
            {
                Cursor = Cursors.Default;
                _stepRunning = false;
                // Clears any prepare left without a matching restore, so a later RestoreAfterMerge
                // with no new prepare does nothing.
                _mergeUiPrepared = false;
                SetStepControlsEnabled(true);
                RefreshNextStepButton();
                try
                {
                    // Posts the re-show so it runs after messages already queued. If posting
                    // throws, for example when no window handle exists, the window is re-shown
                    // directly.
                    BeginInvoke((Action)EnsureFormVisible);
                }
                catch
                {
                    EnsureFormVisible();
                }
            }
        }

        private void SetStepControlsEnabled(bool enabled)
        {
            _nextStepButton.Enabled = enabled;
            // Disabling the scroll panel disables every step and utility button inside it. The
            // option checkboxes and angle editors stay editable.
            if (_stepsScroll != null)
                _stepsScroll.Enabled = enabled;
        }

        private void RefreshNextStepButton()
        {
            if (_nextStepButton == null || _nextStepButton.IsDisposed)
                return;
            _nextStepButton.Text = LatheRevolveStepService.DescribeSuggestedNextStep();
            _nextStepButton.Refresh();
        }

        /// <summary>
        /// Exceptions from the step are turned into a log line prefixed 【异常】 instead of
        /// propagating, so the window stays usable.
        /// </summary>
        private void RunStep(Func<string> action)
        {
            try
            {
                Run(action());
            }
            catch (Exception ex)
            {
                Run("【异常】" + ex.Message);
            }
            finally
            {
                _mergeUiPrepared = false;
            }
        }

        /// <summary>
        /// Each result is followed by a 48-dash separator line. The suggestion is refreshed here as
        /// well as in the caller's finally block.
        /// </summary>
        private void Run(string message)
        {
            AppendLog(message);
            AppendLog(new string('-', 48));
            RefreshNextStepButton();
            BringToFront();
        }

        private void AppendLog(string message)
        {
            // Local time in 24-hour form, for example "[14:05:09] ".
            string ts = DateTime.Now.ToString("HH:mm:ss");
            _log.AppendText("[" + ts + "] " + message + Environment.NewLine);
        }

        /// <summary>
        /// The default width of 268 fits the 280-wide steps panel minus its 4+4 horizontal padding,
        /// which leaves 272.
        /// </summary>
        private static Button MakeStepButton(string text, EventHandler click, int width = 268)
        {
            var button = new Button
            {
                Text = text,
                Width = width,
                Height = 30,
                Margin = new Padding(0, 0, 0, 6),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0)
            };
            button.Click += click;
            UiTheme.StyleSecondaryButton(button);
            return button;
        }
    }
}
