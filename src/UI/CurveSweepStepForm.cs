/*
 * Hosts a non-modal window that drives a curve sweep against a PowerPoint application one step at
 * a time. The suggested-next-step button, the five step buttons and the reset button all go
 * through RunStep. RunStep calls a service function that returns a text message and appends that
 * message to a timestamped log. It then refreshes the suggested button's caption from the service.
 * Only one window exists at a time: Open reuses a live instance held in a static field, and that
 * field is cleared when the same instance closes. The split between the steps and the log is sized
 * once, after the first show, when the client height is known.
 */
using System;
using System.Windows.Forms;
using EVNERIA.Services;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI
{
    /// <summary>
    /// 曲线扫掠分步调试窗口：顶部"推荐下一步"按钮，下方步骤按钮竖排，底部为运行日志。
    /// </summary>
    internal sealed class CurveSweepStepForm : Form
    {
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        private readonly TextBox _log;
        private readonly Button _nextStepButton;
        private readonly SplitContainer _split;
        private readonly CurveSweepOptions _options;
        /// <summary>
        /// Single-instance holder. Open sets it, and the FormClosed handler resets it to null only
        /// if it still points at the form that is closing.
        /// </summary>
        private static CurveSweepStepForm _openInstance;

        private CurveSweepStepForm(Microsoft.Office.Interop.PowerPoint.Application app, CurveSweepOptions options)
        {
            _app = app;
            // Takes a clone of the caller's options, or loads stored or default options when null
            // is passed. This one instance is handed to step ① and to the suggested-next-step
            // action.
            _options = options?.Clone() ?? CurveSweepOptionsStore.LoadOrDefault();

            Text = "曲线扫掠 · 分步调试";
            FormBorderStyle = FormBorderStyle.Sizable;
            MinimizeBox = true;
            MaximizeBox = true;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            BackColor = UiTheme.FormBack;
            MinimumSize = new System.Drawing.Size(480, 480);
            Size = new System.Drawing.Size(520, 560);
            Padding = new Padding(12);
            // The splitter distance is set later, in OnFormShown, because the split has no final
            // height during construction.
            Shown += OnFormShown;

            var hint = new Label
            {
                Text = "先绑定路径+截面，从 ① 开始。步②③ 用橙色层片验证是否落在路径上。",
                Dock = DockStyle.Top,
                Height = 36,
                ForeColor = UiTheme.TextSecondary,
            };

            // The caption starts from the service's suggestion and is rewritten after every step
            // in RunStep.
            _nextStepButton = new Button
            {
                Text = CurveSweepStepService.DescribeSuggestedNextStep(),
                Dock = DockStyle.Top,
                Height = 36,
                Margin = new Padding(0, 0, 0, 8),
            };
            // Wrapped in RunStep, so an exception thrown by the step becomes a log line instead of
            // escaping the click handler.
            _nextStepButton.Click += (_, __) => RunStep(() => CurveSweepStepService.RunSuggestedNextStep(_app, _options));
            UiTheme.StylePrimaryButton(_nextStepButton);

            var stepsPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(4, 4, 4, 4),
                Width = 280,
            };
            // Only step ① receives the options; steps ② to ⑤ take just the application object.
            stepsPanel.Controls.Add(MakeStepButton("① 识别路径+截面",
                () => CurveSweepStepService.Step1_RecognizePathAndProfile(_app, _options), 260));
            stepsPanel.Controls.Add(MakeStepButton("② 路径起点放 1 层",
                () => CurveSweepStepService.Step2_PlaceStartSlice(_app), 260));
            stepsPanel.Controls.Add(MakeStepButton("③ 路径中点放 1 层",
                () => CurveSweepStepService.Step3_PlaceMiddleSlice(_app), 260));
            stepsPanel.Controls.Add(MakeStepButton("④ 生成全部层片（不组合）",
                () => CurveSweepStepService.Step4_PlaceAllSlices(_app), 260));
            stepsPanel.Controls.Add(MakeStepButton("⑤ 组合层片",
                () => CurveSweepStepService.Step5_GroupSlices(_app), 260));

            var footerPanel = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(4, 6, 4, 4),
            };
            // Reset uses the same RunStep path, so its returned message is logged and the
            // suggested-step caption is refreshed afterwards.
            footerPanel.Controls.Add(MakeStepButton("重置会话",
                CurveSweepStepService.ResetSession, 120));

            var stack = new TableLayoutPanel
            {
                ColumnCount = 1,
                Dock = DockStyle.Fill,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(0),
            };
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(stepsPanel, 0, 0);
            stack.Controls.Add(footerPanel, 0, 1);

            var stackHost = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(0),
            };
            stackHost.Controls.Add(stack);
            // Assigning Anchor after Dock drops the Fill docking. The auto-sized stack therefore
            // keeps its own height at the top of the scrolling host, and the host can show a
            // scrollbar when the buttons overflow.
            stack.Location = new System.Drawing.Point(0, 0);
            stack.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;

            _log = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                Font = new System.Drawing.Font(System.Drawing.FontFamily.GenericMonospace, 9F),
                BorderStyle = BorderStyle.FixedSingle,
            };
            UiTheme.StyleMutedReadOnlyTextBox(_log);

            var logLabel = new Label
            {
                Text = "运行日志",
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 22,
                ForeColor = UiTheme.TextSecondary,
                Padding = new Padding(0, 0, 0, 4),
            };

            var logHost = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 4, 0, 0),
            };
            logHost.Controls.Add(_log);
            // The Fill text box is added before the Top label because WinForms docks the
            // last-added control first. The label takes the top strip and the log fills the rest.
            logHost.Controls.Add(logLabel);

            _split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                Panel1MinSize = 80,
                Panel2MinSize = 80,
            };
            _split.Panel1.Controls.Add(stackHost);
            _split.Panel2.Controls.Add(logHost);

            // Same docking order as the log host: the hint docks at the very top, the suggested
            // button sits below it, and the split fills what remains.
            Controls.Add(_split);
            Controls.Add(_nextStepButton);
            Controls.Add(hint);

            UiTheme.ApplyFormChrome(this);
        }

        private void OnFormShown(object sender, EventArgs e)
        {
            // Unsubscribing makes the split sizing run only on the first show.
            Shown -= OnFormShown;
            TryApplySplitDistance();
        }

        private void TryApplySplitDistance()
        {
            try
            {
                _split.Panel1MinSize = 80;
                _split.Panel2MinSize = 80;
                int clientH = _split.ClientSize.Height;
                // The distance is set only when the height fits both 80 px minimums plus the
                // splitter. For example, a height of 400 with a 4 px splitter gives 316 ≥ 80, and
                // the distance becomes max(80, min(280, 208)) = 208.
                if (clientH - _split.Panel2MinSize - _split.SplitterWidth >= _split.Panel1MinSize)
                {
                    _split.SplitterDistance = Math.Max(_split.Panel1MinSize,
                        Math.Min(280, (int)(clientH * 0.52f)));
                }
            }
            catch
            {
                // 布局未就绪时忽略，使用初始值
            }
        }

        internal static void Open(Microsoft.Office.Interop.PowerPoint.Application app, CurveSweepOptions options)
        {
            // With no application object, no window is created.
            if (app == null)
            {
                return;
            }

            // A live window is brought forward instead of opening a second one.
            if (_openInstance != null && !_openInstance.IsDisposed)
            {
                _openInstance.BringToFront();
                return;
            }

            _openInstance = new CurveSweepStepForm(app, options);
            // The reference check keeps a stale handler from clearing a newer instance.
            _openInstance.FormClosed += (s, _) =>
            {
                if (ReferenceEquals(_openInstance, s))
                {
                    _openInstance = null;
                }
            };
            OfficeModalHelper.PrepareWinFormsModal(_openInstance);
            // Show is non-modal, so Open returns while the window stays open.
            _openInstance.Show();
        }

        private Button MakeStepButton(string text, Func<string> action, int width = 260)
        {
            var btn = new Button
            {
                Text = text,
                Width = width,
                Height = 30,
                Margin = new Padding(0, 0, 0, 6),
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 0, 0, 0),
            };
            btn.Click += (_, __) => RunStep(action);
            UiTheme.StyleSecondaryButton(btn);
            return btn;
        }

        private void RunStep(Func<string> action)
        {
            // Clicks that arrive after disposal are ignored.
            if (IsDisposed || _log.IsDisposed)
            {
                return;
            }

            try
            {
                // The step's returned string is logged as-is. On failure only the exception
                // message is logged, with a prefix.
                AppendLog(action());
            }
            catch (Exception ex)
            {
                AppendLog("【异常】" + ex.Message);
            }

            // Checked again because the form may have been disposed while the step ran.
            if (IsDisposed || _log.IsDisposed)
            {
                return;
            }

            // A 40-dash line separates the output of consecutive steps.
            AppendLog(new string('-', 40));
            _nextStepButton.Text = CurveSweepStepService.DescribeSuggestedNextStep();
            BringToFront();
        }

        private void AppendLog(string message)
        {
            if (IsDisposed || _log == null || _log.IsDisposed)
            {
                return;
            }

            // Each entry is prefixed with the local time in 24-hour HH:mm:ss form and ends with a
            // newline.
            _log.AppendText(string.Format("[{0:HH:mm:ss}] {1}{2}", DateTime.Now, message, Environment.NewLine));
        }
    }
}
