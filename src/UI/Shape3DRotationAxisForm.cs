/*
 * Builds a per-axis rotation dialog for PowerPoint shapes. It loads the saved rotation step
 * settings and shows a step spinner and a random-range pair for the chosen axis. Quick buttons
 * rotate the current selection immediately. Each quick button first copies the spinners into the
 * shared settings object through SaveSettings, persists it, and then calls Shape3DRotationService
 * for the axis in _axis, so those values stay saved even if the dialog is later cancelled. Closing
 * with OK writes the spinners into the settings again and ShowForAxis saves them; Cancel skips
 * that final save.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI
{
    /// <summary>按轴打开的旋转对话框（X / Y / Z 独立入口）。</summary>
    internal sealed class Shape3DRotationAxisForm : Form
    {
        /// <summary>
        /// PowerPoint application passed to every Shape3DRotationService call; the form uses it for
        /// nothing else.
        /// </summary>
        private readonly Application _app;
        /// <summary>
        /// Fixed for the dialog's life; it selects which step is read and written in the settings
        /// and which delta component is non-zero.
        /// </summary>
        private readonly RotationAxis _axis;
        /// <summary>
        /// Settings object shared with the caller: SaveSettings changes it in place, so ShowForAxis
        /// can persist the same instance after the dialog closes.
        /// </summary>
        private readonly Shape3DRotationStepSettings _settings;
        private readonly NumericUpDown _stepDeg;
        /// <summary>
        /// The random range spinners are also made by CreateStepNumeric, so the range is limited to
        /// 0.1–360 degrees and cannot go negative.
        /// </summary>
        private readonly NumericUpDown _rangeMin;
        private readonly NumericUpDown _rangeMax;

        private Shape3DRotationAxisForm(Application app, RotationAxis axis, Shape3DRotationStepSettings settings)
        {
            _app = app;
            _axis = axis;
            // A null settings argument is replaced with a fresh default so the GetStep and
            // RandomMinDeg reads below have an object to use.
            _settings = settings ?? new Shape3DRotationStepSettings();
            Text = DescribeAxisTitle(axis);
            UiTheme.ConfigureStandardDialog(this, showMinimize: true);
            MinimumSize = new Size(380, 0);

            _stepDeg = CreateStepNumeric(_settings.GetStep(axis));
            _rangeMin = CreateStepNumeric(_settings.RandomMinDeg);
            // Seeds the maximum at least one degree above the minimum: min 30 with max 20 gives
            // 31. CreateStepNumeric still clamps to 360, so a min of 360 shows a max of 360, which
            // SaveSettings later stores as 361.
            _rangeMax = CreateStepNumeric(Math.Max(_settings.RandomMinDeg + 1, _settings.RandomMaxDeg));

            var lead = new Label
            {
                Text = "设置本轴增量步长；下方按钮可立即旋转选中对象。",
                AutoSize = true,
                MaximumSize = new Size(360, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 0, 0, 10)
            };

            var incrementGrid = MakeFormGrid();
            AddFormRow(incrementGrid, "Δ 步长", _stepDeg, "°");

            var randomGrid = MakeFormGrid();
            // The second range row has an empty caption, so AddFormRow puts the maximum spinner in
            // column 0 spanning both columns, below the "° ~" minimum row.
            AddFormRow(randomGrid, "范围", _rangeMin, "° ~");
            AddFormRow(randomGrid, string.Empty, _rangeMax, "°");

            var btnCcw = new Button { Text = "逆时针 −" };
            var btnCw = new Button { Text = "顺时针 +" };
            var btnRandAbs = new Button { Text = "随机自转" };
            var btnRandDelta = new Button { Text = "随机旋转" };
            // OK closes the dialog through its DialogResult; its Click handler below runs
            // SaveSettings before ShowDialog returns.
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
            // Enter triggers OK and Escape triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;

            btnCcw.Click += (_, __) => ApplyIncrement(-1);
            btnCw.Click += (_, __) => ApplyIncrement(1);
            btnRandAbs.Click += (_, __) => ApplyRandomAbsolute();
            btnRandDelta.Click += (_, __) => ApplyRandomDelta();
            // ShowForAxis calls SaveSettings again after OK; the second call writes the same
            // spinner values, so the two calls agree.
            ok.Click += (_, __) => SaveSettings();

            var incrementQuick = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0, 2, 0, 4)
            };
            incrementQuick.Controls.Add(btnCcw);
            incrementQuick.Controls.Add(btnCw);

            var randomQuick = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Padding = new Padding(0, 2, 0, 0)
            };
            randomQuick.Controls.Add(btnRandAbs);
            randomQuick.Controls.Add(btnRandDelta);

            var quickStack = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false
            };
            quickStack.Controls.Add(incrementQuick);
            quickStack.Controls.Add(randomQuick);

            var buttonRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(0, 12, 0, 0)
            };
            buttonRow.Controls.Add(cancel);
            buttonRow.Controls.Add(ok);

            var root = new TableLayoutPanel
            {
                ColumnCount = 1,
                AutoSize = true
            };
            // Rows 0–4 stack top to bottom: lead text, increment group, random group, quick
            // buttons, then the OK/Cancel row.
            root.Controls.Add(lead, 0, 0);
            root.Controls.Add(MakeGroup("增量旋转", incrementGrid), 0, 1);
            root.Controls.Add(MakeGroup("随机", randomGrid), 0, 2);
            root.Controls.Add(MakeGroup("快捷", quickStack), 0, 3);
            root.Controls.Add(buttonRow, 0, 4);

            Controls.Add(root);
            // Styling runs after all buttons have their final captions, because StyleButtons picks
            // the primary style by the OK caption.
            StyleButtons(btnCcw, btnCw, btnRandAbs, btnRandDelta, ok, cancel);
        }

        /// <summary>
        /// Loads persisted settings and shows the dialog modally through OfficeModalHelper. On OK
        /// it copies the spinners into those settings and saves them. A null application returns
        /// without showing anything.
        /// </summary>
        internal static void ShowForAxis(Application app, RotationAxis axis)
        {
            if (app == null)
                return;

            var settings = Shape3DRotationStepSettingsStore.LoadOrDefault();
            using (var form = new Shape3DRotationAxisForm(app, axis, settings))
            {
                if (OfficeModalHelper.ShowDialog(form, null) == DialogResult.OK)
                {
                    // SaveSettings writes into the settings instance handed to the constructor, so
                    // saving `settings` here stores the dialog's values.
                    form.SaveSettings();
                    Shape3DRotationStepSettingsStore.Save(settings);
                }
            }
        }

        /// <summary>
        /// Copies the three spinners into _settings without persisting them; the callers decide
        /// when to call the store. The stored range always has max above min: min 45 with max 45
        /// stores max 46. The spinners themselves are not changed.
        /// </summary>
        private void SaveSettings()
        {
            var step = (float)_stepDeg.Value;
            var min = (float)_rangeMin.Value;
            var max = (float)_rangeMax.Value;
            if (max <= min)
                max = min + 1f;

            _settings.SetStep(_axis, step);
            _settings.RandomMinDeg = min;
            _settings.RandomMaxDeg = max;
        }

        /// <summary>
        /// Persists the current spinners first, then rotates the selection by one step in the given
        /// direction (+1 for the clockwise button, −1 for counter-clockwise). Only the component
        /// for _axis is non-zero: axis Y, step 15 and sign −1 send (0, −15, 0). Service errors
        /// appear as a warning titled with the dialog caption, and the dialog stays open.
        /// </summary>
        private void ApplyIncrement(int sign)
        {
            SaveSettings();
            Shape3DRotationStepSettingsStore.Save(_settings);
            var delta = (float)_stepDeg.Value * sign;
            try
            {
                Shape3DRotationService.IncrementRotation(
                    _app,
                    _axis == RotationAxis.X ? delta : 0f,
                    _axis == RotationAxis.Y ? delta : 0f,
                    _axis == RotationAxis.Z ? delta : 0f);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Persists the settings, then asks the service to set a random rotation on this axis
        /// within the range. The range comes from the spinners, not from _settings, so the
        /// max-above-min adjustment made by SaveSettings does not reach these arguments.
        /// </summary>
        private void ApplyRandomAbsolute()
        {
            SaveSettings();
            Shape3DRotationStepSettingsStore.Save(_settings);
            var min = (float)_rangeMin.Value;
            var max = (float)_rangeMax.Value;
            try
            {
                Shape3DRotationService.ApplyRandomAxisAbsolute(_app, _axis, min, max);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Same flow as ApplyRandomAbsolute, but calls ApplyRandomAxisDelta with the spinner range;
        /// failures are reported the same way.
        /// </summary>
        private void ApplyRandomDelta()
        {
            SaveSettings();
            Shape3DRotationStepSettingsStore.Save(_settings);
            var min = (float)_rangeMin.Value;
            var max = (float)_rangeMax.Value;
            try
            {
                Shape3DRotationService.ApplyRandomAxisDelta(_app, _axis, min, max);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Any axis value other than Y or Z, X included, gets the X title.
        /// </summary>
        private static string DescribeAxisTitle(RotationAxis axis)
        {
            switch (axis)
            {
                case RotationAxis.Y:
                    return "Y 轴旋转";
                case RotationAxis.Z:
                    return "Z 轴旋转";
                default:
                    return "X 轴旋转";
            }
        }

        /// <summary>
        /// The OK button is recognised by its caption "确定", so renaming it would give it the
        /// secondary style. Every button then gets the common dialog sizing.
        /// </summary>
        private static void StyleButtons(params Button[] buttons)
        {
            foreach (var button in buttons)
            {
                if (button.Text == "确定")
                    UiTheme.StylePrimaryButton(button);
                else
                    UiTheme.StyleSecondaryButton(button);
                UiTheme.FormatDialogButton(button);
            }
        }

        private static NumericUpDown CreateStepNumeric(float value)
        {
            // Clamp before assigning Value, because NumericUpDown throws if Value lies outside
            // Minimum–Maximum. A stored 0 becomes 0.1, and 500 becomes 360.
            value = Math.Max(0.1f, Math.Min(360f, value));
            // Initializer order matters: Minimum and Maximum are set before Value, since the
            // default Maximum of 100 would reject a value such as 180.
            return new NumericUpDown
            {
                Minimum = 0.1M,
                Maximum = 360M,
                DecimalPlaces = 1,
                Increment = 1M,
                Width = 72,
                Value = (decimal)value
            };
        }

        /// <summary>
        /// Two-column grid: captions size to their content, and the editor column takes the
        /// remaining width.
        /// </summary>
        private static TableLayoutPanel MakeFormGrid()
        {
            return new TableLayoutPanel
            {
                ColumnCount = 2,
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100F)
                }
            };
        }

        private static void AddFormRow(TableLayoutPanel grid, string caption, Control control, string suffix = null)
        {
            // RowCount++ yields the previous count as the new row index, so each call appends a
            // row: the first call uses row 0, the second row 1.
            int row = grid.RowCount++;
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            if (!string.IsNullOrEmpty(caption))
            {
                grid.Controls.Add(new Label
                {
                    Text = caption,
                    AutoSize = true,
                    Anchor = AnchorStyles.Left,
                    Margin = new Padding(0, 8, 8, 0)
                }, 0, row);
            }

            var cell = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true
            };
            // Any margin the caller set on the control is overwritten here.
            control.Margin = new Padding(0, 4, 0, 4);
            cell.Controls.Add(control);
            if (!string.IsNullOrEmpty(suffix))
            {
                cell.Controls.Add(new Label
                {
                    Text = suffix,
                    AutoSize = true,
                    ForeColor = UiTheme.TextSecondary,
                    Padding = new Padding(4, 8, 0, 0)
                });
            }
            // Without a caption, the cell moves to column 0 and spans both columns, so it starts
            // at the left edge.
            grid.Controls.Add(cell, string.IsNullOrEmpty(caption) ? 0 : 1, row);
            if (string.IsNullOrEmpty(caption))
                grid.SetColumnSpan(cell, 2);
        }

        private static GroupBox MakeGroup(string title, Control content)
        {
            // Docks the content to the top of the group; TableLayoutPanel content also loses its
            // default margin so it sits directly inside the group's padding.
            content.Dock = DockStyle.Top;
            if (content is TableLayoutPanel)
                content.Margin = new Padding(0);
            return new GroupBox
            {
                Text = title,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(10, 6, 10, 10),
                Margin = new Padding(0, 0, 0, 8),
                ForeColor = UiTheme.TextPrimary,
                Controls = { content }
            };
        }
    }
}
