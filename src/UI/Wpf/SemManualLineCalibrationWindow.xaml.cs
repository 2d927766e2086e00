/*
 * Asks the user for the physical length matching a line they drew over the scale bar on the slide.
 * A blank title or OK-button text falls back to localized defaults, while the instructions fall
 * back only when null. Only OK stores the trimmed entry in UserPhysicalText.
 */
using System;
using System.Windows;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    internal partial class SemManualLineCalibrationWindow : Window
    {
        public string UserPhysicalText { get; private set; }

        public SemManualLineCalibrationWindow(string title = null, string okButtonText = null, string instructionText = null)
        {
            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            Title = string.IsNullOrWhiteSpace(title)
                ? UiLanguageStore.UiText("手动画线标定", "Manual line calibration")
                : title.Trim();
            BtnOk.Content = string.IsNullOrWhiteSpace(okButtonText)
                ? UiLanguageStore.UiText("确定", "OK")
                : okButtonText.Trim();
            BtnCancel.Content = UiLanguageStore.UiText("取消", "Cancel");
            // Uses a null check instead of a whitespace check, so an empty string shows no
            // instructions rather than the default steps.
            TxtInstruction.Text = instructionText ??
                "1) " + UiLanguageStore.UiText("在幻灯片中用「插入 → 形状 → 线条」在仪器原比例尺上画一条与其等长的直线。", "Draw a line matching the scale bar (Insert → Shapes → Line).")
                + Environment.NewLine + Environment.NewLine
                + "2) " + UiLanguageStore.UiText("按住 Ctrl，同时点选该直线与要标定的那张电镜图。", "Ctrl+click the line and the SEM image.")
                + Environment.NewLine + Environment.NewLine
                + "3) " + UiLanguageStore.UiText("在下方输入该标度对应的真实物理长度。", "Enter the physical length below.");
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            // A null box text becomes an empty string, so callers get a non-null value after OK.
            UserPhysicalText = TxtPhysical.Text?.Trim() ?? string.Empty;
            DialogResult = true;
        }
    }
}
