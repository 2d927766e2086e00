/*
 * Two small dialogs that each edit one picture-border setting: a weight in points or an
 * MsoLineDashStyle value. Each subclass builds and styles its editor, then hands it to the base
 * BuildLayout. BuildLayout sets fixed dialog chrome, puts a caption beside the editor and places
 * an OK/Cancel bar beneath. Callers read the Selected property after the dialog returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>Base of the two small border pickers: one labelled control with OK / Cancel.</summary>
    internal abstract class PictureBorderPickerFormBase : Form
    {
        /// <summary>
        /// Call once, from the subclass constructor, with a fully set-up editor; the button bar
        /// spans both columns of the second row.
        /// </summary>
        protected void BuildLayout(string title, string caption, Control editor)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(16);

            var root = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, RowCount = 2 };
            root.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(0, 6, 8, 6) }, 0, 0);
            root.Controls.Add(editor, 1, 0);
            var ok = new Button { Text = UiLanguageStore.UiText("确定", "OK"), DialogResult = DialogResult.OK, Width = 84 };
            var cancel = new Button { Text = UiLanguageStore.UiText("取消", "Cancel"), DialogResult = DialogResult.Cancel, Width = 84 };
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Anchor = AnchorStyles.Right,
                Margin = new Padding(0, 16, 0, 0),
            };
            // The RightToLeft flow places Cancel, added first, at the right edge and OK to its
            // left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            root.Controls.Add(buttons, 0, 1);
            root.SetColumnSpan(buttons, 2);
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            Controls.Add(root);
        }
    }

    /// <summary>边框粗细（磅）。</summary>
    internal sealed class PictureBorderWeightPickerForm : PictureBorderPickerFormBase
    {
        private readonly NumericUpDown _weight;

        public PictureBorderWeightPickerForm(float currentWeightPt)
        {
            _weight = new NumericUpDown
            {
                DecimalPlaces = 2,
                Increment = 0.25m,
                Minimum = 0.25m,
                Maximum = 20m,
                Width = 100,
            };
            // NumericUpDown rejects a Value outside Minimum..Maximum with an exception, so the
            // current weight is clamped first: 0 becomes 0.25 and 30 becomes 20.
            _weight.Value = Math.Max(_weight.Minimum, Math.Min(_weight.Maximum, (decimal)currentWeightPt));
            UiTheme.StyleNumericUpDown(_weight);
            BuildLayout(UiLanguageStore.UiText("边框粗细", "Border weight"), UiLanguageStore.UiText("粗细 (磅)：", "Weight (pt):"), _weight);
        }

        /// <summary>
        /// Reads the spinner directly, so it holds a value even after Cancel; check the dialog
        /// result first.
        /// </summary>
        public float SelectedWeightPt => (float)_weight.Value;
    }

    /// <summary>边框线型（MsoLineDashStyle）。</summary>
    internal sealed class PictureBorderDashPickerForm : PictureBorderPickerFormBase
    {
        private readonly MsoLineDashStyleComboBox _dash;

        public PictureBorderDashPickerForm(int currentMsoDashStyle)
        {
            _dash = new MsoLineDashStyleComboBox();
            _dash.SelectMsoValue(currentMsoDashStyle);
            UiTheme.StyleComboBox(_dash);
            BuildLayout(UiLanguageStore.UiText("边框线型", "Border dash"), UiLanguageStore.UiText("线型：", "Dash:"), _dash);
        }

        /// <summary>
        /// Returns the chosen style as its MsoLineDashStyle integer, read live from the combo like
        /// the weight property.
        /// </summary>
        public int SelectedMsoDashStyle => _dash.SelectedMsoValue;
    }
}
