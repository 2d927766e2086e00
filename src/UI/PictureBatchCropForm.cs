/*
 * Asks how to crop a batch of pictures: a target width-to-height ratio, an ellipse mask, and
 * whether to preview first. The ratio combo's indices line up with PresetAspects. Positive entries
 * are fixed ratios, 0 stands for the first picture's ratio and -1 for the custom spinners. One
 * optional item past the array's end means cropping to a selected frame. SyncEnabled keeps the
 * spinners and the preview box enabled only when they matter, and the public properties turn the
 * combo choice into values for the caller.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>批量裁切：目标宽高比（或按所选框）、矩形/椭圆、是否先预览调整位置。</summary>
    internal sealed class PictureBatchCropForm : Form
    {
        /// <summary>
        /// Order must match the first six combo items: index 4 holds the 0 marker for "same as
        /// first" and index 5 the -1 marker for custom.
        /// </summary>
        private static readonly double[] PresetAspects = { 1.0, 4.0 / 3.0, 3.0 / 4.0, 16.0 / 9.0, 0, -1 };
        private readonly ComboBox _ratio;
        private readonly NumericUpDown _customW;
        private readonly NumericUpDown _customH;
        private readonly CheckBox _ellipse;
        private readonly CheckBox _preview;
        private readonly double _firstAspect;

        /// <param name="firstAspect">宽/高 of the first selected picture, offered as "same as first".</param>
        /// <param name="hasFrame">A non-picture shape is selected too, so "crop to the selected frame" is offered.</param>
        public PictureBatchCropForm(string title, double firstAspect, bool hasFrame)
        {
            _firstAspect = firstAspect;
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 2 };
            _ratio = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
            _ratio.Items.AddRange(new object[]
            {
                "1 : 1", "4 : 3", "3 : 4", "16 : 9",
                UiLanguageStore.UiText("与首张图一致", "Same as first picture"),
                UiLanguageStore.UiText("自定义", "Custom"),
            });
            if (hasFrame)
                _ratio.Items.Add(UiLanguageStore.UiText("按所选矩形框", "To the selected frame"));
            // With a frame, the frame item at index 6 is preselected; otherwise 1 : 1 is.
            _ratio.SelectedIndex = hasFrame ? _ratio.Items.Count - 1 : 0;
            _customW = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 3, Width = 60 };
            // Custom starts at 3 : 2, which gives 1.5; the minimum of 1 keeps the height from
            // being zero.
            _customH = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 2, Width = 60 };
            var custom = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            custom.Controls.Add(_customW);
            custom.Controls.Add(new Label { Text = ":", AutoSize = true, Margin = new Padding(4, 6, 4, 0) });
            custom.Controls.Add(_customH);
            _ellipse = new CheckBox { Text = UiLanguageStore.UiText("椭圆裁切（外部透明）", "Ellipse (transparent outside)"), AutoSize = true };
            _preview = new CheckBox { Text = UiLanguageStore.UiText("先预览并调整保留区域", "Preview and adjust the kept area"), AutoSize = true, Checked = true };
            grid.Controls.Add(new Label { Text = UiLanguageStore.UiText("宽 : 高", "Width : height"), AutoSize = true, Margin = new Padding(0, 6, 8, 6) }, 0, 0);
            grid.Controls.Add(_ratio, 1, 0);
            grid.Controls.Add(custom, 1, 1);
            grid.Controls.Add(_ellipse, 1, 2);
            grid.Controls.Add(_preview, 1, 3);
            _ratio.SelectedIndexChanged += (s, e) => SyncEnabled();
            // Run once so the initial enabled state matches the preselected item.
            SyncEnabled();

            var ok = new Button { Text = UiLanguageStore.UiText("裁切", "Crop"), DialogResult = DialogResult.OK, Width = 84 };
            var cancel = new Button { Text = UiLanguageStore.UiText("取消", "Cancel"), DialogResult = DialogResult.Cancel, Width = 84 };
            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Anchor = AnchorStyles.Right, Margin = new Padding(0, 16, 0, 0) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            grid.Controls.Add(buttons, 1, 4);
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.ApplyFormChrome(this);
            UiTheme.StyleComboBox(_ratio);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            Controls.Add(grid);
        }

        /// <summary>The ratio combo box, for callers that set the choice in code.</summary>
        internal ComboBox RatioBox => _ratio;

        /// <summary>
        /// Only the frame item's index can reach PresetAspects.Length (6); without a frame the
        /// highest index is 5.
        /// </summary>
        public bool CropToFrame => _ratio.SelectedIndex >= PresetAspects.Length;

        public bool Ellipse { get => _ellipse.Checked; set => _ellipse.Checked = value; }

        /// <summary>
        /// The getter reports false in frame mode even when the box is ticked; the setter writes
        /// the box regardless.
        /// </summary>
        public bool PreviewPosition { get => _preview.Checked && !CropToFrame; set => _preview.Checked = value; }

        /// <summary>Target width over height; 0 when cropping to the frame.</summary>
        public double AspectWOverH
        {
            get
            {
                if (CropToFrame)
                    return 0;
                // For example, index 1 gives 4.0 / 3.0, about 1.333.
                double a = PresetAspects[_ratio.SelectedIndex];
                if (a == 0)
                    return _firstAspect;
                // A negative entry marks custom: spinner values 3 and 2 give 1.5.
                return a > 0 ? a : (double)_customW.Value / (double)_customH.Value;
            }
        }

        /// <summary>
        /// Text of the chosen item plus an ellipse suffix, e.g. "16 : 9 · ellipse".
        /// </summary>
        public string ModeLabel => Convert.ToString(_ratio.SelectedItem, CultureInfo.CurrentCulture) + (Ellipse ? " · " + UiLanguageStore.UiText("椭圆", "ellipse") : string.Empty);

        private void SyncEnabled()
        {
            // CropToFrame is tested first so that PresetAspects is never indexed with the frame
            // item's index 6, which is past its end.
            bool custom = !CropToFrame && PresetAspects[_ratio.SelectedIndex] < 0;
            _customW.Enabled = custom;
            _customH.Enabled = custom;
            _preview.Enabled = !CropToFrame;
        }
    }
}
