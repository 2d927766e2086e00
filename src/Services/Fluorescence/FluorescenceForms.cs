/*
 * Builds two modal dialogs for fluorescence images. One chooses a single LUT and whether to
 * replace the original; the other chooses each channel's enabled state and LUT, plus the blend
 * mode. Both take their LUT choices from FluorescenceLutTables.Ids through the shared parts class,
 * which also lays the rows out above an OK / Cancel bar. Callers read the results back through the
 * public properties after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.UI;

namespace EVNERIA.Services.Fluorescence
{
    /// <summary>荧光伪彩对话框：选择 LUT，以及替换原图或在右侧另存一张。</summary>
    internal sealed class FluorescenceLutForm : Form
    {
        private readonly ComboBox _lut;
        private readonly CheckBox _replace;

        /// <summary>
        /// The combo lists the ids in the same order as FluorescenceLutTables.Ids, so its index
        /// maps straight to an id. An index of -1 reads as the first id.
        /// </summary>
        public string SelectedLutId => FluorescenceLutTables.Ids[Math.Max(0, _lut.SelectedIndex)];
        public bool ReplaceOriginal => _replace.Checked;

        public FluorescenceLutForm()
        {
            Text = UiLanguageStore.UiText("荧光伪彩", "Fluorescence pseudo-colour");
            UiTheme.ConfigureStandardDialog(this);
            _lut = FluorescenceFormParts.LutCombo("green");
            _replace = new CheckBox { Text = UiLanguageStore.UiText("替换原图", "Replace the original"), AutoSize = true };
            _replace.StyleCheckBox();
            FluorescenceFormParts.Layout(this, new Control[] { FluorescenceFormParts.Row(UiLanguageStore.UiText("配色方案", "LUT"), _lut), _replace });
        }
    }

    /// <summary>通道叠合对话框：每个通道的启用与 LUT，以及叠合方式（取最大 / 相加）。</summary>
    internal sealed class FluorescenceCompositeForm : Form
    {
        private static readonly string[] DefaultLuts = { "blue", "green", "red" };
        private readonly List<CheckBox> _enabled = new List<CheckBox>();
        private readonly List<ComboBox> _luts = new List<ComboBox>();
        private readonly ComboBox _blend;

        /// <summary>
        /// Each list holds one entry per channel in channel order, as many as the constructor's
        /// channelCount.
        /// </summary>
        public IList<string> ChannelLutIds => _luts.Select(c => FluorescenceLutTables.Ids[Math.Max(0, c.SelectedIndex)]).ToList();
        public IList<bool> ChannelEnabled => _enabled.Select(c => c.Checked).ToList();
        /// <summary>
        /// Index 1 is the Add item; index 0 or any other index gives the maximum blend.
        /// </summary>
        public string BlendMode => _blend.SelectedIndex == 1 ? FluorescenceImagingService.BlendAdd : FluorescenceImagingService.BlendMax;

        public FluorescenceCompositeForm(int channelCount)
        {
            Text = UiLanguageStore.UiText("通道叠合", "Channel composite");
            UiTheme.ConfigureStandardDialog(this);
            var rows = new List<Control>();
            for (int i = 0; i < channelCount; i++)
            {
                var on = new CheckBox { Text = UiLanguageStore.UiText("通道 ", "Channel ") + (i + 1), AutoSize = true, Checked = true, Width = 100 };
                on.StyleCheckBox();
                // Channels 1, 2 and 3 default to blue, green and red. Later channels keep red,
                // because the index is capped at the last default.
                var lut = FluorescenceFormParts.LutCombo(DefaultLuts[Math.Min(i, DefaultLuts.Length - 1)]);
                _enabled.Add(on);
                _luts.Add(lut);
                rows.Add(new FlowLayoutPanel { AutoSize = true, Controls = { on, lut } });
            }

            _blend = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            _blend.Items.AddRange(new object[] { UiLanguageStore.UiText("取最大（Max）", "Maximum"), UiLanguageStore.UiText("相加（Add）", "Add") });
            _blend.SelectedIndex = 0;
            _blend.StyleComboBox();
            rows.Add(FluorescenceFormParts.Row(UiLanguageStore.UiText("叠合方式", "Blend"), _blend));
            FluorescenceFormParts.Layout(this, rows.ToArray());
        }
    }

    internal static class FluorescenceFormParts
    {
        internal static ComboBox LutCombo(string selectedId)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            bool zh = !UiLanguageStore.IsEnglish;
            // zh picks Chinese labels whenever the UI is not in English.
            c.Items.AddRange(FluorescenceLutTables.Ids.Select(id => (object)FluorescenceLutTables.GetLabel(id, zh)).ToArray());
            // The id is normalized before the lookup. An id not in the list gives index -1, which
            // leaves nothing selected.
            c.SelectedIndex = Array.IndexOf(FluorescenceLutTables.Ids, FluorescenceLutTables.NormalizeId(selectedId));
            c.StyleComboBox();
            return c;
        }

        internal static Control Row(string label, Control control)
        {
            // The 6-pixel top padding lowers the label text toward the middle of the control
            // beside it.
            return new FlowLayoutPanel { AutoSize = true, Controls = { new Label { Text = label, AutoSize = true, Width = 100, Padding = new Padding(0, 6, 0, 0) }, control } };
        }

        /// <summary>Stacks the rows above an OK / Cancel bar.</summary>
        internal static void Layout(Form form, Control[] rows)
        {
            var ok = new Button { Text = UiLanguageStore.UiText("确定", "OK"), DialogResult = DialogResult.OK };
            var cancel = new Button { Text = UiLanguageStore.UiText("取消", "Cancel"), DialogResult = DialogResult.Cancel };
            ok.StylePrimaryButton();
            cancel.StyleSecondaryButton();
            UiTheme.FormatDialogButton(ok);
            UiTheme.FormatDialogButton(cancel);
            // With right-to-left flow and cancel added first, Cancel sits at the right edge and OK
            // to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right, Padding = new Padding(0, 8, 0, 0), Controls = { cancel, ok } };
            var layout = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
            layout.Controls.AddRange(rows);
            layout.Controls.Add(buttons);
            form.Controls.Add(layout);
            // Enter triggers OK and Esc triggers Cancel; each button's DialogResult closes the
            // form with that result.
            form.AcceptButton = ok;
            form.CancelButton = cancel;
        }
    }
}
