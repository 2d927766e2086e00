/*
 * Lets the user confirm or edit a scale text made of a value and a unit, prefilled from
 * recognition. OK stores the trimmed text in ConfirmedScaleText and closes with a true result.
 */
using System.Windows;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    internal partial class SemOcrConfirmWindow : Window
    {
        public string ConfirmedScaleText { get; private set; }

        public SemOcrConfirmWindow(string ocrRaw, string prefill, string pathDiagnostics, string errorHints,
            string openCvDetectHint = null, string recognitionSource = null)
        {
            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            Title = UiLanguageStore.UiText("确认标度", "Confirm scale");
            LblScale.Text = UiLanguageStore.UiText("请确认或修改比例尺标度（数字 + 单位）：", "Confirm or edit the scale (value + unit):");
            BtnOk.Content = UiLanguageStore.UiText("确定", "OK");
            BtnCancel.Content = UiLanguageStore.UiText("取消", "Cancel");
            TxtScale.Text = prefill ?? string.Empty;
            // Selecting the prefilled text means typing replaces it outright.
            TxtScale.SelectAll();
            TxtScale.Focus();
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            // Null text becomes an empty string; the value is set only on OK.
            ConfirmedScaleText = TxtScale.Text?.Trim() ?? string.Empty;
            DialogResult = true;
        }
    }
}
