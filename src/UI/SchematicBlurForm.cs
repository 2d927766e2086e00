/*
 * Dialog for a Gaussian blur radius (sigma) with a live preview. Sigma keeps its initial value
 * unless OK is clicked. The preview callback blurs with whatever the control currently shows.
 */
using System;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>高斯模糊：半径（sigma）。</summary>
    internal sealed class SchematicBlurForm : Form
    {
        private readonly NumericUpDown _sigma;

        public float Sigma { get; private set; }

        public SchematicBlurForm(float initialSigma, string previewPng = null)
        {
            Text = "FireLorvara · 高斯模糊";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_blur");
            // Returned unchanged if the dialog is cancelled.
            Sigma = initialSigma;
            _sigma = new NumericUpDown
            {
                Minimum = 0.3m,
                Maximum = 250,
                DecimalPlaces = 1,
                Increment = 0.5m,
                Value = (decimal)Math.Max(0.3f, Math.Min(250f, initialSigma)),
                Width = 120
            };
            var ok = new Button { Text = "确定", Width = 100, Height = 34, DialogResult = DialogResult.OK };
            var cancel = new Button { Text = "取消", Width = 90, Height = 34, DialogResult = DialogResult.Cancel };
            // OK also carries DialogResult, so one click both stores the value and closes.
            ok.Click += (_, _) => Sigma = (float)_sigma.Value;
            AcceptButton = ok;
            CancelButton = cancel;
            UiTheme.StylePrimaryButton(ok);
            UiTheme.StyleSecondaryButton(cancel);
            UiTheme.StyleNumericUpDown(_sigma);

            PsFormUtil.MountModern(this, 440, 260,
                UiTheme.CreateTextDialogHeader("高斯模糊", "对齐 PS：滤镜 → 模糊 → 高斯模糊 → 半径；从原图重算。"),
                PsFormUtil.LabelValue("半径 (像素)", _sigma),
                PsFormUtil.OkCancel(ok, cancel));

            // Each preview run reads the control's current value, so the preview tracks edits
            // before OK.
            SchematicLivePreview.Attach(this, previewPng, mat =>
                EVNERIA.Services.Schematic.SchematicPictureIo.GaussianBlurInPlace(mat, (double)_sigma.Value));
        }
    }
}
