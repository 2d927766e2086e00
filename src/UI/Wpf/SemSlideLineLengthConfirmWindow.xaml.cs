/*
 * A tool window stays visible over PowerPoint while the user drags the endpoints of an inserted
 * guide line onto the scale bar. ShowOnPowerPoint shows it topmost, moves it beside the
 * calibration picture when possible, and returns focus to PowerPoint so the line can be edited. OK
 * or Cancel sets UserAccepted, drops topmost, hides and closes the window, and callers read
 * UserAccepted afterward.
 */
using System;
using System.Globalization;
using System.Windows;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI.Wpf
{
    internal partial class SemSlideLineLengthConfirmWindow : Window
    {
        public bool UserAccepted { get; private set; }

        public SemSlideLineLengthConfirmWindow(double openCvLineLengthPixels, string recognitionSource = null)
        {
            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            var ic = CultureInfo.InvariantCulture;
            // A negative length is shown as 0 px.
            var px = Math.Max(0, openCvLineLengthPixels);
            var colorName = LineColorLabel(recognitionSource);
            Title = UiLanguageStore.UiText("调整幻灯片上的比例尺参考线", "Adjust scale guide line");
            TxtMain.Text = UiLanguageStore.UiText(
                string.Format(ic, "已在电镜图上用{0}直线标出识别结果（估测约 {1:F1} px）。请拖动端点使线段与比例尺重合，完成后点「确定，测量此线长」。", colorName, px),
                string.Format(ic, "A {0} guide line was inserted (~{1:F1} px). Drag endpoints to match the scale bar, then confirm.", colorName, px));
            TxtSub.Text = UiLanguageStore.UiText(
                $"本窗保持可见；可拖到一边。请勿删除{colorName}参考线；若误删请重新运行标定。",
                $"This window stays visible; drag it aside if needed. Do not delete the {colorName} guide line.");
            BtnOk.Content = UiLanguageStore.UiText("确定，测量此线长", "Confirm & measure");
            BtnCancel.Content = UiLanguageStore.UiText("取消", "Cancel");
        }

        private static string LineColorLabel(string recognitionSource)
        {
            // "cloud" in any letter case selects orange; any other value, null included, selects
            // blue.
            if (string.Equals(recognitionSource, "cloud", StringComparison.OrdinalIgnoreCase))
            {
                return UiLanguageStore.UiText("橙色", "orange");
            }

            return UiLanguageStore.UiText("蓝色", "blue");
        }

        public void ShowOnPowerPoint(Application app, Shape avoidPicture = null)
        {
            WpfWindowHelper.ShowOfficeToolWindow(this, app, topmost: true, showActivated: true);
            // Placement runs after showing, so the window has a rendered size to measure.
            TryPlaceAwayFromCalibrationPicture(app, avoidPicture);
            try
            {
                // Hands focus back to PowerPoint so the guide line can be dragged; failures are
                // ignored and the window stays shown.
                app?.Activate();
            }
            catch
            {
            }
        }

        private void TryPlaceAwayFromCalibrationPicture(Application app, Shape pic)
        {
            if (pic == null || app == null)
            {
                return;
            }

            // Any failure in the COM calls or in positioning leaves the window where it was first
            // shown.
            try
            {
                var win = app.ActiveWindow;
                if (win == null)
                {
                    return;
                }

                // Forces layout so ActualWidth and ActualHeight are current; if they are still
                // unset, widths of 420 and heights of 180 are assumed.
                UpdateLayout();
                double w = ActualWidth > 1 ? ActualWidth : Width > 1 ? Width : 420;
                double h = ActualHeight > 1 ? ActualHeight : 180;
                int sx0 = win.PointsToScreenPixelsX(pic.Left);
                int sy0 = win.PointsToScreenPixelsY(pic.Top);
                int sx1 = win.PointsToScreenPixelsX((float)(pic.Left + pic.Width));
                int sy1 = win.PointsToScreenPixelsY((float)(pic.Top + pic.Height));
                // A degenerate or inverted screen rectangle leaves the position unchanged.
                if (sx1 <= sx0 || sy1 <= sy0)
                {
                    return;
                }

                var area = SystemParameters.WorkArea;
                double left;
                // Prefers the right of the picture with a 12-unit gap, then its left, else pins to
                // the work area's right edge; e.g. picture right 1500, width 420, work area right
                // 1920 gives 1932 > 1920, so the left side is tried.
                if (sx1 + 12 + w <= area.Right)
                {
                    left = sx1 + 12;
                }
                else if (sx0 - 12 - w >= area.Left)
                {
                    left = sx0 - 12 - w;
                }
                else
                {
                    left = area.Right - w - 12;
                }

                // Aligns with the picture's top, clamped to stay 12 units inside the work area's
                // top and bottom.
                double top = Math.Max(area.Top + 12, Math.Min(sy0, area.Bottom - h - 12));
                Left = left;
                Top = top;
            }
            catch
            {
            }
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            FinishAndClose(accepted: true);
        }

        private void BtnCancel_OnClick(object sender, RoutedEventArgs e)
        {
            FinishAndClose(accepted: false);
        }

        private void FinishAndClose(bool accepted)
        {
            UserAccepted = accepted;
            // Topmost is cleared before hiding so the closing window does not stay above
            // PowerPoint.
            Topmost = false;
            try
            {
                Hide();
            }
            catch
            {
            }

            // Close runs even if Hide threw.
            Close();
        }
    }
}
