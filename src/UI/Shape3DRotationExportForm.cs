/*
 * Collects the parameters for exporting a shape rotation as animation frames: axis, total angle,
 * frame count, and which outputs to produce (slides, PNG sequence, GIF, MP4) with their DPI,
 * transparency and frame-interval settings. The constructor builds the controls from an initial
 * options object and wires change events that keep the step hint and the enabled states current.
 * It then runs both refreshes once. TryShow loads stored options and shows the dialog modally. On
 * a validated OK it returns a new options object built by ReadOptions and saves it back to the
 * store; on cancel nothing is saved and the caller gets null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.UI
{
    /// <summary>辅助菜单「旋转导出动画…」参数对话框。</summary>
    internal sealed class Shape3DRotationExportForm : Form
    {
        /// <summary>
        /// Asset key shared by the window icon and the dialog header.
        /// </summary>
        private const string IconAssetKey = "export_page";

        /// <summary>
        /// Segment order X, Y, Z maps to indices 0, 1, 2; both the constructor and ReadOptions
        /// depend on this order.
        /// </summary>
        private readonly SegmentedToggleBar _axisToggle;
        private readonly NumericUpDown _totalAngle;
        private readonly NumericUpDown _frameCount;
        private readonly CheckBox _createSlides;
        private readonly CheckBox _exportPng;
        private readonly CheckBox _exportGif;
        private readonly CheckBox _exportMp4;
        private readonly NumericUpDown _dpi;
        private readonly CheckBox _pngTransparent;
        private readonly CheckBox _autoAdvance;
        private readonly NumericUpDown _advanceSec;
        /// <summary>
        /// Text under the rotation grid showing the angle per frame; RefreshStepHint rewrites it.
        /// </summary>
        private readonly Label _stepHint;

        /// <summary>
        /// Holds the initial options until a validated OK replaces it with the object built by
        /// ReadOptions; after cancel it still refers to the initial object.
        /// </summary>
        internal Shape3DRotationExportOptions Options { get; private set; }

        private Shape3DRotationExportForm(Shape3DRotationExportOptions initial)
        {
            // A null argument falls back to the stored or default options.
            initial = initial ?? Shape3DRotationExportOptionsStore.LoadOrDefault();
            Options = initial;

            Text = "旋转导出动画";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = true;
            StartPosition = FormStartPosition.CenterScreen;
            Font = UiTheme.DefaultUiFont;
            MinimumSize = new Size(460, 0);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);
            DialogIconHelper.TryApplyFormIcon(this, IconAssetKey);

            // Inverse of the mapping in ReadOptions: X is 0, Z is 2, and any other axis selects Y
            // at index 1.
            int axisIdx = initial.Axis == RotationAxis.X ? 0 : initial.Axis == RotationAxis.Z ? 2 : 1;
            _axisToggle = new SegmentedToggleBar(new[] { "绕 X", "绕 Y", "绕 Z" }, axisIdx);
            // Whole degrees from −720 to 720; a stored angle outside that span is clamped, so 1000
            // becomes 720.
            _totalAngle = CreateSigned(-720, 720, 0, (decimal)initial.TotalAngleDeg);
            // Frame count is held to at least 2 here, in CreateInt and in RefreshStepHint.
            _frameCount = CreateInt(2, 360, Math.Max(2, initial.FrameCount));
            _createSlides = new CheckBox { Text = "生成多页幻灯片（每页一帧）", AutoSize = true, Checked = initial.CreateSlides };
            _exportPng = new CheckBox { Text = "导出 PNG 序列", AutoSize = true, Checked = initial.ExportPngSequence };
            _exportGif = new CheckBox { Text = "直接合成 GIF", AutoSize = true, Checked = initial.ExportGif };
            _exportMp4 = new CheckBox { Text = "直接合成 MP4", AutoSize = true, Checked = initial.ExportMp4 };
            _dpi = CreateInt(72, 600, Math.Max(72, initial.PngDpi));
            _pngTransparent = new CheckBox { Text = "PNG 透明背景", AutoSize = true, Checked = initial.PngTransparentBackground };
            _autoAdvance = new CheckBox { Text = "幻灯片自动换页", AutoSize = true, Checked = initial.ApplyAutoAdvance };
            // Frame interval in seconds, 0.03–5 with two decimals; the stored float is raised to
            // at least 0.03 before conversion.
            _advanceSec = CreateDecimal(0.03m, 5m, 2, (decimal)Math.Max(0.03f, initial.AdvanceSeconds));
            _stepHint = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 4, 0, 0)
            };

            // Handlers are attached after the initial Checked and Value assignments, so those
            // assignments trigger no refresh. The constructor calls RefreshStepHint and
            // SyncOptionEnabled itself at the end.
            _totalAngle.ValueChanged += (_, __) => RefreshStepHint();
            _frameCount.ValueChanged += (_, __) => RefreshStepHint();
            _createSlides.CheckedChanged += (_, __) => SyncOptionEnabled();
            _exportPng.CheckedChanged += (_, __) => SyncOptionEnabled();
            _exportGif.CheckedChanged += (_, __) => SyncOptionEnabled();
            _exportMp4.CheckedChanged += (_, __) => SyncOptionEnabled();
            _autoAdvance.CheckedChanged += (_, __) => SyncOptionEnabled();

            var cardRotate = UiTheme.CreateModernCard(true);
            var formRotate = CreateFormGrid();
            AddFormRow(formRotate, "旋转轴", _axisToggle);
            AddFormRow(formRotate, "总角度 °", _totalAngle);
            AddFormRow(formRotate, "帧数", _frameCount);
            var rotateStack = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            rotateStack.Controls.Add(UiTheme.CreateSectionTitle("旋转"));
            rotateStack.Controls.Add(formRotate);
            rotateStack.Controls.Add(_stepHint);
            cardRotate.Controls.Add(rotateStack);

            var cardOut = UiTheme.CreateModernCard(true);
            var outputStack = new TableLayoutPanel
            {
                AutoSize = true,
                Dock = DockStyle.Top,
                ColumnCount = 1
            };
            outputStack.Controls.Add(UiTheme.CreateSectionTitle("输出"));
            outputStack.Controls.Add(_createSlides);
            outputStack.Controls.Add(_autoAdvance);
            var advanceRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(20, 0, 0, 4)
            };
            advanceRow.Controls.Add(new Label
            {
                Text = "帧间隔",
                AutoSize = true,
                Margin = new Padding(0, 8, 6, 0),
                ForeColor = UiTheme.TextPrimary
            });
            advanceRow.Controls.Add(_advanceSec);
            advanceRow.Controls.Add(new Label
            {
                Text = "秒（幻灯片 / GIF / MP4 共用）",
                AutoSize = true,
                Margin = new Padding(4, 8, 0, 0),
                ForeColor = UiTheme.TextSecondary
            });
            outputStack.Controls.Add(advanceRow);
            outputStack.Controls.Add(_exportPng);
            outputStack.Controls.Add(_exportGif);
            outputStack.Controls.Add(_exportMp4);
            var dpiRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(20, 0, 0, 4)
            };
            dpiRow.Controls.Add(new Label
            {
                Text = "DPI",
                AutoSize = true,
                Margin = new Padding(0, 8, 6, 0),
                ForeColor = UiTheme.TextPrimary
            });
            dpiRow.Controls.Add(_dpi);
            outputStack.Controls.Add(dpiRow);
            outputStack.Controls.Add(_pngTransparent);
            outputStack.Controls.Add(new Label
            {
                Text = "勾选 GIF/MP4 后会按帧光栅化再合成；仅导出 PNG 时可开透明背景。帧间隔同时控制放映换页与动画速度。",
                AutoSize = true,
                MaximumSize = new Size(400, 0),
                ForeColor = UiTheme.TextSecondary,
                Margin = new Padding(0, 8, 0, 0)
            });
            cardOut.Controls.Add(outputStack);

            // OK has no DialogResult, so the dialog closes only when the Click handler passes
            // validation and sets it.
            var ok = new Button { Text = "开始", Width = 96, Height = 36 };
            var cancel = new Button { Text = "取消", Width = 88, Height = 36, DialogResult = DialogResult.Cancel };
            AcceptButton = ok;
            CancelButton = cancel;
            // Validation requires at least one checked output and a non-zero total angle. Either
            // failure shows a message and leaves the dialog open with its current values.
            ok.Click += (_, __) =>
            {
                if (!_createSlides.Checked && !_exportPng.Checked && !_exportGif.Checked && !_exportMp4.Checked)
                {
                    MessageBox.Show(this, "请至少勾选一种输出方式。", "旋转导出动画", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (_totalAngle.Value == 0m)
                {
                    MessageBox.Show(this, "总角度不能为 0。", "旋转导出动画", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Options are captured before DialogResult is set, so TryShow reads the new object
                // once ShowDialog returns.
                ReadOptions();
                DialogResult = DialogResult.OK;
                Close();
            };

            var buttonRow = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Dock = DockStyle.Top,
                Padding = new Padding(0, 4, 0, 0)
            };
            buttonRow.Controls.Add(cancel);
            buttonRow.Controls.Add(ok);

            var root = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Dock = DockStyle.Fill
            };
            root.Controls.Add(UiTheme.CreateDialogHeader(
                "旋转导出动画",
                "按轴连续旋转，生成幻灯片帧，并可直接合成 GIF / MP4。",
                IconAssetKey));
            root.Controls.Add(cardRotate);
            root.Controls.Add(cardOut);
            root.Controls.Add(buttonRow);
            Controls.Add(root);

            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);

            foreach (var numeric in new[] { _totalAngle, _frameCount, _dpi, _advanceSec })
                UiTheme.StyleNumericUpDown(numeric);

            UiTheme.StyleCheckBox(_createSlides);
            UiTheme.StyleCheckBox(_exportPng);
            UiTheme.StyleCheckBox(_exportGif);
            UiTheme.StyleCheckBox(_exportMp4);
            UiTheme.StyleCheckBox(_pngTransparent);
            UiTheme.StyleCheckBox(_autoAdvance);

            // Initial refresh, since the constructor's own assignments did not fire the handlers
            // above.
            RefreshStepHint();
            SyncOptionEnabled();
        }

        /// <summary>
        /// Returns true with the options chosen in the dialog. It returns false with null when app
        /// is null or the dialog is not confirmed. The app argument is only checked for null here.
        /// </summary>
        internal static bool TryShow(IWin32Window owner, Microsoft.Office.Interop.PowerPoint.Application app,
            out Shape3DRotationExportOptions options)
        {
            options = null;
            if (app == null)
                return false;

            using (var form = new Shape3DRotationExportForm(Shape3DRotationExportOptionsStore.LoadOrDefault()))
            {
                // Any result other than OK, including closing the window, returns false without
                // saving.
                if (OfficeModalHelper.ShowDialog(form, owner) != DialogResult.OK)
                    return false;

                options = form.Options;
                // Only confirmed options are persisted, so the next opening starts from them.
                Shape3DRotationExportOptionsStore.Save(options);
                return true;
            }
        }

        /// <summary>
        /// Builds a new options object from the controls and leaves the previous Options instance
        /// unchanged. Values are read whether or not their control is enabled, so a disabled
        /// checkbox still passes on its checked state.
        /// </summary>
        private void ReadOptions()
        {
            var axis = _axisToggle.SelectedIndex == 0 ? RotationAxis.X
                : _axisToggle.SelectedIndex == 2 ? RotationAxis.Z
                : RotationAxis.Y;

            Options = new Shape3DRotationExportOptions
            {
                Axis = axis,
                TotalAngleDeg = (float)_totalAngle.Value,
                FrameCount = (int)_frameCount.Value,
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

        /// <summary>
        /// Shows total / n, dividing by the frame count rather than by count minus one, which
        /// matches the hint's statement that the last frame does not repeat the first. For example,
        /// 360° over 36 frames shows 10°, 100° over 3 frames shows 33.33°, and −90° over 4 frames
        /// shows −22.5°.
        /// </summary>
        private void RefreshStepHint()
        {
            int n = Math.Max(2, (int)_frameCount.Value);
            float total = (float)_totalAngle.Value;
            float step = total / n;
            _stepHint.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "每帧步进约 {0:0.##}°（共 {1} 帧覆盖 {2:0.##}°，末帧与首帧不重合）。",
                step, n, total);
        }

        /// <summary>
        /// Enables controls from the checked outputs. Auto-advance is enabled only with slides. The
        /// interval is enabled when slides auto-advance or GIF/MP4 is checked, and DPI when PNG,
        /// GIF or MP4 is checked. Transparency is enabled only when PNG is checked without GIF or
        /// MP4. Checked states are never changed here.
        /// </summary>
        private void SyncOptionEnabled()
        {
            var slideMode = _createSlides.Checked;
            var anyMediaOrPng = _exportPng.Checked || _exportGif.Checked || _exportMp4.Checked;
            _autoAdvance.Enabled = slideMode;
            _advanceSec.Enabled = (slideMode && _autoAdvance.Checked) || _exportGif.Checked || _exportMp4.Checked;
            _dpi.Enabled = anyMediaOrPng;
            _pngTransparent.Enabled = _exportPng.Checked && !_exportGif.Checked && !_exportMp4.Checked;
        }

        /// <summary>
        /// The value is clamped before assignment because NumericUpDown rejects an out-of-range
        /// Value; for the same reason, the initializer sets Minimum and Maximum first.
        /// </summary>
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

        /// <summary>
        /// Whole-number spinners step by 1, and spinners with decimals step by 0.1; the value is
        /// clamped into the range first.
        /// </summary>
        private static NumericUpDown CreateSigned(decimal min, decimal max, int decimals, decimal value)
        {
            value = Math.Max(min, Math.Min(max, value));
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = decimals > 0 ? 0.1M : 1M,
                Value = value,
                Width = 80
            };
        }

        /// <summary>
        /// Uses a fixed 0.01 step whatever the decimals argument is.
        /// </summary>
        private static NumericUpDown CreateDecimal(decimal min, decimal max, int decimals, decimal value)
        {
            value = Math.Max(min, Math.Min(max, value));
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                DecimalPlaces = decimals,
                Increment = 0.01M,
                Value = value,
                Width = 80
            };
        }

        /// <summary>
        /// A fixed 88-pixel label column lines up the captions in the rotation card; the editor
        /// column fills the rest.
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
            // Appends a row: RowCount++ returns the old count as the index.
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
            // Overwrites the editor's margin so every row gets the same vertical spacing.
            editor.Margin = new Padding(0, 4, 0, 4);
            grid.Controls.Add(editor, 1, row);
        }
    }
}
