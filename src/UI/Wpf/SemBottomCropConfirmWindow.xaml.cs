/*
 * Shows a modal dialog where the user picks how many pixel rows to cut from the bottom of an image
 * and previews the result as a slider moves. The constructor clamps the suggested and initial row
 * counts so that at least minKeepRows rows remain, fills in localized texts, and wires the slider
 * so each value change rebuilds the preview and the info label. The buttons record the outcome in
 * ApplyCrop, CropRowsFromBottom and RememberFractionForNextImages before setting DialogResult.
 * Callers read these properties on the window that ShowDialog hands back through its out
 * parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using EVNERIA.Services;
using OpenCvSharp;

namespace EVNERIA.UI.Wpf
{
    /// <summary>裁切确认窗（仅 WPF 原生控件 + 统一资源，不用 HandyControl）。</summary>
    internal partial class SemBottomCropConfirmWindow : System.Windows.Window
    {
        /// <summary>
        /// Size limits passed to BuildCropPreviewBitmapSource for the preview bitmap.
        /// </summary>
        private const int PreviewMaxWidth = 560;
        private const int PreviewMaxHeight = 380;

        private readonly Mat _source;
        private readonly int _imageHeight;
        /// <summary>
        /// Largest allowed crop: height minus kept rows, e.g. 1000 rows with minKeepRows 50 gives
        /// 950; minKeepRows of 0 or less is treated as 1, giving 999.
        /// </summary>
        private readonly int _maxCropRows;
        private readonly int _autoSuggestedRows;
        /// <summary>
        /// The strip and step estimates are only floored at 0, not capped at _maxCropRows, because
        /// they appear only in the hint text.
        /// </summary>
        private readonly int _stripEstimateRows;
        private readonly int _stepEstimateRows;

        /// <summary>
        /// True only after the crop button; skip sets false with 0 rows, and cancel leaves both at
        /// their defaults.
        /// </summary>
        public bool ApplyCrop { get; private set; }

        public int CropRowsFromBottom { get; private set; }

        /// <summary>用户勾选「记住比例」时为 true。</summary>
        public bool RememberFractionForNextImages { get; private set; }

        public SemBottomCropConfirmWindow(
            Mat sourceBgr,
            int autoSuggestedRows,
            int stripEstimateRows,
            int stepEstimateRows,
            int initialCropRows,
            int minKeepRows)
        {
            if (sourceBgr is null || sourceBgr.Empty())
            {
                throw new ArgumentException(nameof(sourceBgr));
            }

            _source = sourceBgr;
            _imageHeight = sourceBgr.Height;
            _maxCropRows = Math.Max(0, _imageHeight - Math.Max(1, minKeepRows));
            // Clamped into 0.._maxCropRows, e.g. a suggestion of 1200 with a maximum of 950
            // becomes 950, and -5 becomes 0.
            _autoSuggestedRows = Math.Min(Math.Max(0, autoSuggestedRows), _maxCropRows);
            _stripEstimateRows = Math.Max(0, stripEstimateRows);
            _stepEstimateRows = Math.Max(0, stepEstimateRows);

            var initial = Math.Min(Math.Max(0, initialCropRows), _maxCropRows);

            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            Title = UiLanguageStore.UiText("确认裁切底栏黑边", "Confirm bottom strip crop");
            TxtIntro.Text = UiLanguageStore.UiText(
                "插件将裁掉电镜图底部的黑信息条（含仪器文字与比例尺）。红线应对齐样品与黑条分界；同批次图建议用相同「裁切比例 %」。",
                "Removes the dark SEM info strip. Align the red line with the sample/bar boundary; use the same crop % across a batch.");
            ChkRemember.Content = UiLanguageStore.UiText(
                "记住此裁切比例，后续图片默认使用相同比例（按各图高度换算行数）",
                "Remember crop % for next images (rows scaled per picture height)");
            // Checkbox starts from the persisted flag, so the choice carries over between dialogs.
            ChkRemember.IsChecked = SemCalibrationCropStore.Load().ApplyLastFractionAsDefault;
            BtnUseAuto.Content = UiLanguageStore.UiText("采用算法建议", "Use auto estimate");
            BtnCrop.Content = UiLanguageStore.UiText("确定并裁剪", "Crop and continue");
            BtnSkip.Content = UiLanguageStore.UiText("不裁剪，保留原图", "Keep full image");
            BtnCancel.Content = UiLanguageStore.UiText("取消标定", "Cancel calibration");

            SliderCrop.Minimum = 0;
            // Maximum is set before Value because a Slider coerces Value into its current range,
            // and the default maximum of 10 would otherwise cut the initial value down.
            SliderCrop.Maximum = Math.Max(0, _maxCropRows);
            SliderCrop.Value = initial;

            // Subscribed only after the initial Value is set, so setup raises no refresh; the
            // explicit RefreshPreview below draws the first preview.
            SliderCrop.ValueChanged += (_, __) => RefreshPreview();

            UpdateAlgoHintLabel();
            RefreshPreview();
        }

        internal static bool? ShowDialog(
            Mat sourceBgr,
            int autoSuggestedRows,
            int stripEstimateRows,
            int stepEstimateRows,
            int initialCropRows,
            int minKeepRows,
            System.Windows.Forms.IWin32Window owner,
            out SemBottomCropConfirmWindow window)
        {
            window = new SemBottomCropConfirmWindow(
                sourceBgr,
                autoSuggestedRows,
                stripEstimateRows,
                stepEstimateRows,
                initialCropRows,
                minKeepRows);
            return WpfWindowHelper.ShowDialog(window, owner);
        }

        private void UpdateAlgoHintLabel()
        {
            var ic = CultureInfo.InvariantCulture;
            // Percent of image height, e.g. 95 rows of 1000 gives 9.5%; a zero height yields 0
            // instead of dividing by zero.
            var fused = _imageHeight > 0 ? 100.0 * _autoSuggestedRows / _imageHeight : 0;
            var strip = _imageHeight > 0 ? 100.0 * _stripEstimateRows / _imageHeight : 0;
            var step = _imageHeight > 0 ? 100.0 * _stepEstimateRows / _imageHeight : 0;

            var cached = SemCalibrationCropStore.Load();
            var lastPart = string.Empty;
            // The last fraction is mentioned only when remembering is enabled and a value is
            // stored.
            if (cached.ApplyLastFractionAsDefault)
            {
                if (cached.LastBottomCropFraction.HasValue)
                {
                    var pct = cached.LastBottomCropFraction.Value * 100.0;
                    lastPart = UiLanguageStore.UiText(
                        string.Format(ic, " 上次确认比例约 {0:F1}%。", pct),
                        string.Format(ic, " Last confirmed ~{0:F1}%.", pct));
                }
            }

            TxtAlgo.Text = UiLanguageStore.UiText(
                string.Format(ic,
                    "算法：融合建议 {0} 行（{1:F1}%）；暗条连续 {2} 行（{3:F1}%）；亮度阶跃 {4} 行（{5:F1}%）。{6}",
                    _autoSuggestedRows, fused, _stripEstimateRows, strip, _stepEstimateRows, step, lastPart),
                string.Format(ic,
                    "Auto: fused {0} px ({1:F1}%); dark strip {2} px ({3:F1}%); luma step {4} px ({5:F1}%).{6}",
                    _autoSuggestedRows, fused, _stripEstimateRows, strip, _stepEstimateRows, step, lastPart));
        }

        private void RefreshPreview()
        {
            // Slider values are doubles, so they are rounded to whole rows.
            var cropRows = (int)Math.Round(SliderCrop.Value);
            ImgPreview.Source = OpenCvWpfImageHelper.BuildCropPreviewBitmapSource(_source, cropRows, PreviewMaxWidth, PreviewMaxHeight);

            UpdateInfoLabel(cropRows);
        }

        private void UpdateInfoLabel(int cropRows)
        {
            var ic = CultureInfo.InvariantCulture;
            var pct = _imageHeight > 0 ? 100.0 * cropRows / _imageHeight : 0;
            var autoPct = _imageHeight > 0 ? 100.0 * _autoSuggestedRows / _imageHeight : 0;
            // Never reports fewer than 1 kept row.
            var keepRows = Math.Max(1, _imageHeight - cropRows);
            // Shown in percentage points with an explicit sign, e.g. 12.0% against an auto value
            // of 9.5% prints "+2.5"; exactly zero prints "0".
            var delta = pct - autoPct;

            TxtInfo.Text = UiLanguageStore.UiText(
                string.Format(ic, "当前：裁掉 {0} 行（{1:F1}%），保留 {2} 行。相对算法建议 {3:+0.0;-0.0;0} 个百分点。",
                    cropRows, pct, keepRows, delta),
                string.Format(ic, "Current: remove {0} px ({1:F1}%), keep {2} px. vs auto {3:+0.0;-0.0;0} pp.",
                    cropRows, pct, keepRows, delta));
        }

        private void BtnUseAuto_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting Value fires ValueChanged, which already refreshes; the explicit call still
            // redraws when the value was already equal and no event is raised.
            SliderCrop.Value = _autoSuggestedRows;
            RefreshPreview();
        }

        private void BtnCrop_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyCrop = true;
            CropRowsFromBottom = (int)Math.Round(SliderCrop.Value);
            // An unset (null) checkbox state counts as not remembering.
            RememberFractionForNextImages = ChkRemember.IsChecked == true;
            DialogResult = true;
        }

        private void BtnSkip_OnClick(object sender, RoutedEventArgs e)
        {
            // Skip leaves RememberFractionForNextImages at its default of false.
            ApplyCrop = false;
            CropRowsFromBottom = 0;
            DialogResult = true;
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            // Cancel leaves ApplyCrop false and CropRowsFromBottom 0.
            DialogResult = false;
        }
    }
}
