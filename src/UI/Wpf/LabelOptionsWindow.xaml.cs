/*
 * Shows a modal dialog for label formatting options and returns a new LabelOptionsDialogState only
 * when the user confirms with OK. The constructor copies the initial state into private fields and
 * controls, and clamps each index into the range its combo box offers. TryShow builds the window,
 * shows it, and returns the Result that BtnOk_OnClick fills in. The template combo lists the
 * built-in patterns, then the stored custom patterns, then a trailing "add" item that opens a form
 * instead of staying selected. Two suppress flags keep the selection and checkbox handlers quiet
 * while code changes those controls itself, and the clear-label commands change the presentation
 * at once, whether or not the dialog is later confirmed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using EVNERIA.UI.Wpf;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    internal partial class LabelOptionsWindow : Window
    {
        /// <summary>
        /// Captions listed first in the template combo. Their count is the offset where custom
        /// patterns begin: template index i below this length is a built-in, and index Length + k
        /// is the k-th custom pattern.
        /// </summary>
        private static readonly string[] BuiltinLabelTplLabels =
        {
            "(A)", "(a)", "(1)", "1.", "A", "a", "A)", "a)", "1", "1)", "I", "I)", "①"
        };

        /// <summary>
        /// Passed to the colour pickers and to ImageLabelService. The constructor throws on null.
        /// </summary>
        private readonly Microsoft.Office.Interop.PowerPoint.Application _pptApp;
        /// <summary>
        /// Read by FillTemplateItems, TemplateAddItemIndex and ClampTemplateIndex, so it must be
        /// loaded before any of them run.
        /// </summary>
        private List<LabelCustomPatternEntry> _customPatterns;
        /// <summary>
        /// Font colour as an OLE RGB integer, decoded with ColorTranslator.FromOle for the swatch
        /// and the RGB hint.
        /// </summary>
        private int _colorOleRgb;
        /// <summary>
        /// Kept while "None" is checked, so clearing the checkbox shows the earlier colour again.
        /// </summary>
        private int _fillColorOleRgb;
        /// <summary>
        /// Last real template choice. It is restored when the user picks the "add" item.
        /// </summary>
        private int _templateIndex;
        /// <summary>
        /// Becomes true once a custom pattern is saved. It reaches the caller only through Result,
        /// so it is lost on Cancel.
        /// </summary>
        private bool _customPatternsChanged;
        /// <summary>
        /// While true, CmbTemplate_OnSelectionChanged ignores selection changes made by code.
        /// </summary>
        private bool _suppressTemplateChange;
        /// <summary>
        /// While true, ChkNoFill_OnChanged does not refresh, so code can set the checkbox and
        /// refresh once itself.
        /// </summary>
        private bool _suppressNoFillChange;

        /// <summary>
        /// Stays null unless OK is clicked. TryShow treats null as cancelled.
        /// </summary>
        public LabelOptionsDialogState Result { get; private set; }

        public LabelOptionsWindow(
            Microsoft.Office.Interop.PowerPoint.Application pptApp,
            LabelOptionsDialogState initial)
        {
            WpfWindowHelper.EnsureDialogResources();
            // The named controls exist only after InitializeComponent, so every control access
            // below depends on this call.
            InitializeComponent();
            _pptApp = pptApp ?? throw new ArgumentNullException(nameof(pptApp));
            // With no initial state, the font colour falls back to palette entry 0.
            _colorOleRgb = initial?.ColorOleRgb ?? FontColorPalette.GetOleRgb(0);
            // A stored fill of 0 is treated as unset and becomes white. Since ToOle(Color.Black)
            // is 0, a black fill from the initial state also shows as white.
            _fillColorOleRgb = initial != null && initial.FillColorOleRgb != 0
                ? initial.FillColorOleRgb
                : System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.White);
            // Default template 1 is the "(a)" entry in BuiltinLabelTplLabels.
            _templateIndex = initial?.TemplateIndex ?? 1;
            _customPatternsChanged = false;
            // Must run before FillTemplateItems and SetTemplateSelection, which both read
            // _customPatterns.
            ReloadCustomPatterns();
            ApplyLocalizedText();
            FillFontItems();
            FillTemplateItems();
            FillAnchorItems();
            FillReadingOrderItems();
            // Selections are set only after the matching Fill* calls, because SelectedIndex can
            // only refer to items already in the combo.
            CmbFont.SelectedIndex = InstalledFontNames.ClampIndex(initial?.FontIndex ?? 0);
            SetTemplateSelection(ClampTemplateIndex(_templateIndex));
            CmbAnchor.SelectedIndex = ClampAnchorIndex(initial?.AnchorIndex ?? 0);
            CmbReadingOrder.SelectedIndex = ClampReadingOrderIndex(initial?.ReadingOrderIndex ?? 0);
            // A blank or missing start number shows as "1". Other text is trimmed but not parsed.
            TxtStartNumber.Text = string.IsNullOrWhiteSpace(initial?.StartNumberText)
                ? "1"
                : initial.StartNumberText.Trim();
            ChkBold.IsChecked = initial?.Bold ?? false;
            ChkItalic.IsChecked = initial?.Italic ?? false;
            ChkAuto.IsChecked = initial?.AutoRenumber ?? true;
            // A missing HasFill means no fill. The flag is set so the checkbox handler skips its
            // refresh; RefreshFillUi runs once at the end, after the slider has been set.
            _suppressNoFillChange = true;
            try
            {
                ChkNoFill.IsChecked = !(initial?.HasFill ?? false);
            }
            finally
            {
                _suppressNoFillChange = false;
            }

            // Transparency is clamped to 0..0.9 and shown on the slider as a percentage. For
            // example, 1.5 becomes 0.9, which shows as 90, and -0.2 shows as 0.
            var t = initial?.FillTransparency ?? 0f;
            if (t < 0f)
                t = 0f;
            else if (t > 0.9f)
                t = 0.9f;
            SlFillTransparency.Value = t * 100.0;
            // Paints the swatches and RGB hints from the fields set above.
            RefreshColorUi();
            RefreshFillUi();
        }

        /// <summary>
        /// Returns true only when the dialog closes with a true result and Result was set;
        /// otherwise result stays null. The dialog is shown with a null owner.
        /// </summary>
        internal static bool TryShow(
            Microsoft.Office.Interop.PowerPoint.Application pptApp,
            LabelOptionsDialogState initial,
            out LabelOptionsDialogState result)
        {
            result = null;
            var w = new LabelOptionsWindow(pptApp, initial);
            if (!WpfWindowHelper.ShowDialog(w, null).GetValueOrDefault()
                || w.Result == null)
                return false;
            result = w.Result;
            return true;
        }

        /// <summary>
        /// Sets every caption through UiLanguageStore.UiText, which is given a Chinese and an
        /// English string for each one. The header repeats the window title.
        /// </summary>
        private void ApplyLocalizedText()
        {
            Title = UiLanguageStore.UiText("角标选项", "Label options");
            TxtHeaderTitle.Text = Title;
            TxtHint.Text = UiLanguageStore.UiText(
                "字体、颜色、背底与透明度、编号模板、锚点、编号顺序、加粗/斜体、自动重编号与起始编号；字号与 X/Y 偏移仍在功能区直接调整。" +
                "关闭自动重编号后，可手动改个别角标文字而不被刷新覆盖。",
                "Font, color, fill transparency, pattern, anchor, reading order, bold/italic, auto-renumber, and start number. Size and X/Y offset stay on the ribbon. Turn off auto-renumber to keep manually edited captions.");
            LblFont.Text = UiLanguageStore.UiText("字体", "Font");
            LblColor.Text = UiLanguageStore.UiText("颜色", "Color");
            BtnPickColor.Content = UiLanguageStore.UiText("选择颜色…", "Pick color…");
            LblFill.Text = UiLanguageStore.UiText("背底", "Fill");
            ChkNoFill.Content = UiLanguageStore.UiText("无", "None");
            BtnPickFill.Content = UiLanguageStore.UiText("选择颜色…", "Pick color…");
            LblFillOpacity.Text = UiLanguageStore.UiText("透明度", "Transparency");
            LblTemplate.Text = UiLanguageStore.UiText("模板", "Pattern");
            LblAnchor.Text = UiLanguageStore.UiText("锚点", "Anchor");
            LblReadingOrder.Text = UiLanguageStore.UiText("顺序", "Order");
            LblStartNumber.Text = UiLanguageStore.UiText("起号", "Start #");
            ChkBold.Content = UiLanguageStore.UiText("加粗", "Bold");
            ChkItalic.Content = UiLanguageStore.UiText("斜体", "Italic");
            ChkAuto.Content = UiLanguageStore.UiText("自动重编号", "Auto-renumber");
            TxtAutoHint.Text = UiLanguageStore.UiText(
                "开启：添加或刷新时按「顺序」全页重排编号，并重新吸附到锚点。关闭：保留手动改过的编号与位置，只同步字体等外观。",
                "On: renumber by Order and re-snap to anchors when adding or refreshing. Off: keep manual caption text and position; update font/style only.");
            BtnClearLabels.Content = UiLanguageStore.UiText("一键清除角标", "Clear labels");
            BtnOk.Content = UiLanguageStore.UiText("确定", "OK");
            BtnCancel.Content = UiLanguageStore.UiText("取消", "Cancel");
        }

        /// <summary>
        /// Builds a new two-item menu on each click, attaches it to the button and opens it below.
        /// Each item runs its clear action immediately, not when OK is clicked.
        /// </summary>
        private void BtnClearLabels_OnClick(object sender, RoutedEventArgs e)
        {
            var menu = new ContextMenu();
            var clearAll = new MenuItem
            {
                Header = UiLanguageStore.UiText("清除本页角标", "Clear all on slide")
            };
            var clearSel = new MenuItem
            {
                Header = UiLanguageStore.UiText("清除所选区域角标", "Clear in selection")
            };
            clearAll.Click += (_, __) => ClearLabelsOnSlide();
            clearSel.Click += (_, __) => ClearLabelsInSelection();
            menu.Items.Add(clearAll);
            menu.Items.Add(clearSel);
            menu.PlacementTarget = BtnClearLabels;
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            BtnClearLabels.ContextMenu = menu;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Proceeds only if the user answers OK. The number of cleared labels is reported, and any
        /// exception is shown as a warning message instead of propagating out of the click handler.
        /// </summary>
        private void ClearLabelsOnSlide()
        {
            if (System.Windows.MessageBox.Show(
                    this,
                    UiLanguageStore.UiText("确定清除本页全部角标？", "Clear all labels on this slide?"),
                    "FireLorvara",
                    System.Windows.MessageBoxButton.OKCancel,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.OK)
            {
                return;
            }

            try
            {
                var n = ImageLabelService.ClearLabelsOnCurrentSlide(_pptApp);
                System.Windows.MessageBox.Show(
                    this,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        UiLanguageStore.UiText("已清除 {0} 个角标。", "Cleared {0} label(s)."),
                        n),
                    "FireLorvara",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    ex.Message,
                    "FireLorvara",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Unlike the slide-wide clear, this runs without a confirmation prompt. Results and errors
        /// are reported the same way.
        /// </summary>
        private void ClearLabelsInSelection()
        {
            try
            {
                var n = ImageLabelService.ClearLabelsInSelection(_pptApp);
                System.Windows.MessageBox.Show(
                    this,
                    string.Format(
                        CultureInfo.CurrentCulture,
                        UiLanguageStore.UiText("已清除 {0} 个角标。", "Cleared {0} label(s)."),
                        n),
                    "FireLorvara",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    this,
                    ex.Message,
                    "FireLorvara",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }
        /// <summary>
        /// Adds fonts in InstalledFontNames order, so a combo index equals the InstalledFontNames
        /// index that FontIndex stores.
        /// </summary>
        private void FillFontItems()
        {
            CmbFont.Items.Clear();
            for (var i = 0; i < InstalledFontNames.Count; i++)
                CmbFont.Items.Add(InstalledFontNames.GetAt(i));
        }

        /// <summary>
        /// The order TL, TR, BL, BR gives indices 0–3, which match the range ClampAnchorIndex
        /// allows.
        /// </summary>
        private void FillAnchorItems()
        {
            CmbAnchor.Items.Clear();
            CmbAnchor.Items.Add(UiLanguageStore.UiText("左上", "TL"));
            CmbAnchor.Items.Add(UiLanguageStore.UiText("右上", "TR"));
            CmbAnchor.Items.Add(UiLanguageStore.UiText("左下", "BL"));
            CmbAnchor.Items.Add(UiLanguageStore.UiText("右下", "BR"));
        }

        /// <summary>
        /// Two entries, so reading-order indices are 0 and 1.
        /// </summary>
        private void FillReadingOrderItems()
        {
            CmbReadingOrder.Items.Clear();
            CmbReadingOrder.Items.Add(UiLanguageStore.UiText("先行后列", "Row then column"));
            CmbReadingOrder.Items.Add(UiLanguageStore.UiText("先列后行", "Column then row"));
        }

        /// <summary>
        /// Forces the index into 0..1. For example, -1 becomes 0 and 5 becomes 1.
        /// </summary>
        private static int ClampReadingOrderIndex(int index)
        {
            if (index < 0)
                return 0;
            return index <= 1 ? index : 1;
        }

        private void ReloadCustomPatterns()
        {
            _customPatterns = LabelCustomPatternStore.LoadPatterns();
        }

        /// <summary>
        /// Rebuilds the list as built-ins, then custom pattern names, then the "add" item last.
        /// Clearing and re-adding items can raise SelectionChanged, so the handler is suppressed
        /// for the whole rebuild.
        /// </summary>
        private void FillTemplateItems()
        {
            _suppressTemplateChange = true;
            try
            {
                CmbTemplate.Items.Clear();
                foreach (var s in BuiltinLabelTplLabels)
                    CmbTemplate.Items.Add(s);
                foreach (var p in _customPatterns)
                    CmbTemplate.Items.Add(p.Name);
                CmbTemplate.Items.Add(
                    UiLanguageStore.UiText("＋ 添加自定义模板…", "＋ Add custom pattern…"));
            }
            finally
            {
                _suppressTemplateChange = false;
            }
        }

        /// <summary>
        /// Position of the trailing "add" item. For example, 13 built-ins plus 2 custom patterns
        /// puts it at 15.
        /// </summary>
        private int TemplateAddItemIndex()
        {
            return BuiltinLabelTplLabels.Length + _customPatterns.Count;
        }

        /// <summary>
        /// Clamps to the last real pattern, so the "add" item is never a valid choice. For example,
        /// with 13 built-ins and no custom patterns the maximum is 12, so 20 becomes 12 and -3
        /// becomes 0.
        /// </summary>
        private int ClampTemplateIndex(int index)
        {
            var maxPattern = TemplateAddItemIndex() - 1;
            if (maxPattern < 0)
                maxPattern = 0;
            if (index < 0)
                return 0;
            return index <= maxPattern ? index : maxPattern;
        }

        private static int ClampAnchorIndex(int index)
        {
            if (index < 0)
                return 0;
            return index <= 3 ? index : 3;
        }

        /// <summary>
        /// Sets the field and the combo together, with the handler suppressed, so the field always
        /// equals the clamped value shown.
        /// </summary>
        private void SetTemplateSelection(int index)
        {
            _suppressTemplateChange = true;
            try
            {
                _templateIndex = ClampTemplateIndex(index);
                CmbTemplate.SelectedIndex = _templateIndex;
            }
            finally
            {
                _suppressTemplateChange = false;
            }
        }

        /// <summary>
        /// Ignores changes made by code and the no-selection state. A real pattern is remembered.
        /// For the "add" item, the combo first snaps back to the previous pattern so it never rests
        /// on "add", and then the form opens; if the form is cancelled, the previous choice stays.
        /// </summary>
        private void CmbTemplate_OnSelectionChanged(
            object sender,
            SelectionChangedEventArgs e)
        {
            if (_suppressTemplateChange || CmbTemplate.SelectedIndex < 0)
                return;
            if (CmbTemplate.SelectedIndex != TemplateAddItemIndex())
            {
                _templateIndex = CmbTemplate.SelectedIndex;
                return;
            }

            var backup = ClampTemplateIndex(_templateIndex);
            SetTemplateSelection(backup);
            TryAddCustomTemplate();
        }

        /// <summary>
        /// On OK, saves the pattern, reloads the stored list and rebuilds the combo, then selects
        /// the last custom entry of the reloaded list. Cancel leaves the list and selection as they
        /// were.
        /// </summary>
        private void TryAddCustomTemplate()
        {
            using (var f = new CustomLabelPatternForm())
            {
                if (f.ShowDialog(GetWin32Owner()) != System.Windows.Forms.DialogResult.OK)
                    return;
                LabelCustomPatternStore.AddPattern(f.PatternName, f.PatternText);
                _customPatternsChanged = true;
                ReloadCustomPatterns();
                FillTemplateItems();
                var newIdx = BuiltinLabelTplLabels.Length + _customPatterns.Count - 1;
                SetTemplateSelection(Math.Max(0, newIdx));
            }
        }

        /// <summary>
        /// Wraps this window's handle as an owner for WinForms dialogs. It returns null when the
        /// handle is zero or reading it throws.
        /// </summary>
        private System.Windows.Forms.IWin32Window GetWin32Owner()
        {
            try
            {
                var h = new WindowInteropHelper(this).Handle;
                if (h != IntPtr.Zero)
                    return new Win32WindowFromHandle(h);
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Cancelling the picker leaves the font colour unchanged.
        /// </summary>
        private void BtnPickColor_OnClick(object sender, RoutedEventArgs e)
        {
            using (var picker = new OfficeLikeColorPickerForm(_pptApp, _colorOleRgb))
            {
                if (picker.ShowDialog(GetWin32Owner()) != System.Windows.Forms.DialogResult.OK)
                    return;
                _colorOleRgb = picker.SelectedOleRgb;
                RefreshColorUi();
            }
        }

        /// <summary>
        /// Picking a fill colour also unchecks "None". The handler is suppressed so RefreshFillUi
        /// runs exactly once, after both changes.
        /// </summary>
        private void BtnPickFill_OnClick(object sender, RoutedEventArgs e)
        {
            using (var picker = new OfficeLikeColorPickerForm(_pptApp, _fillColorOleRgb))
            {
                if (picker.ShowDialog(GetWin32Owner()) != System.Windows.Forms.DialogResult.OK)
                    return;
                _fillColorOleRgb = picker.SelectedOleRgb;
                _suppressNoFillChange = true;
                try
                {
                    ChkNoFill.IsChecked = false;
                }
                finally
                {
                    _suppressNoFillChange = false;
                }

                RefreshFillUi();
            }
        }

        /// <summary>
        /// Reacts only to changes made by the user; code paths that set the checkbox refresh on
        /// their own.
        /// </summary>
        private void ChkNoFill_OnChanged(object sender, RoutedEventArgs e)
        {
            if (_suppressNoFillChange)
                return;
            RefreshFillUi();
        }

        private void SlFillTransparency_OnValueChanged(
            object sender,
            RoutedPropertyChangedEventArgs<double> e)
        {
            RefreshFillUi();
        }

        /// <summary>
        /// If the OLE value cannot be decoded, the swatch falls back to black.
        /// </summary>
        private void RefreshColorUi()
        {
            try
            {
                var c = System.Drawing.ColorTranslator.FromOle(_colorOleRgb);
                SwatchBorder.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(255, c.R, c.G, c.B));
            }
            catch
            {
                SwatchBorder.Background = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }

            TxtColorRgb.Text = FormatColorHint(_colorOleRgb);
        }

        /// <summary>
        /// "None" disables the fill picker and the slider and dims their display, but the percent
        /// label still tracks the slider.
        /// </summary>
        private void RefreshFillUi()
        {
            var noFill = ChkNoFill.IsChecked == true;
            BtnPickFill.IsEnabled = !noFill;
            SlFillTransparency.IsEnabled = !noFill;
            TxtFillTransparency.Opacity = noFill ? 0.45 : 1.0;
            var pct = (int)Math.Round(SlFillTransparency.Value);
            TxtFillTransparency.Text = pct.ToString(CultureInfo.CurrentCulture) + "%";

            SwatchFillBorder.Opacity = noFill ? 0.35 : 1.0;
            if (noFill)
            {
                SwatchFillBorder.Background = new SolidColorBrush(
                    System.Windows.Media.Colors.Transparent);
                TxtFillRgb.Text = UiLanguageStore.UiText("无", "None");
                return;
            }

            try
            {
                var c = System.Drawing.ColorTranslator.FromOle(_fillColorOleRgb);
                // Alpha is 255 × (1 − T/100), with a minimum of 25. For example, T = 40 gives 153,
                // and T = 90 gives 25.5, which rounds to 26.
                var alpha = (byte)Math.Max(
                    25,
                    Math.Min(255, (int)Math.Round(255.0 * (1.0 - SlFillTransparency.Value / 100.0))));
                SwatchFillBorder.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(alpha, c.R, c.G, c.B));
            }
            catch
            {
                // If the OLE value cannot be decoded, the fill swatch falls back to white.
                SwatchFillBorder.Background = new SolidColorBrush(System.Windows.Media.Colors.White);
            }

            TxtFillRgb.Text = FormatColorHint(_fillColorOleRgb);
        }

        /// <summary>
        /// Builds an "RGB (r,g,b)" hint from an OLE value, or an empty string if decoding throws.
        /// </summary>
        private static string FormatColorHint(int oleRgb)
        {
            try
            {
                var c = System.Drawing.ColorTranslator.FromOle(oleRgb);
                return string.Format(
                    CultureInfo.CurrentCulture,
                    "RGB ({0},{1},{2})",
                    c.R,
                    c.G,
                    c.B);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A blank start number becomes "1"; other text is passed on trimmed and not parsed. Every
        /// index is clamped again, HasFill is the inverse of "None", and transparency is converted
        /// from percent to a fraction, so 35 becomes 0.35.
        /// </summary>
        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            var startTxt = TxtStartNumber.Text?.Trim();
            if (string.IsNullOrWhiteSpace(startTxt))
                startTxt = "1";
            Result = new LabelOptionsDialogState
            {
                FontIndex = InstalledFontNames.ClampIndex(CmbFont.SelectedIndex),
                ColorOleRgb = _colorOleRgb,
                TemplateIndex = ClampTemplateIndex(_templateIndex),
                AnchorIndex = ClampAnchorIndex(CmbAnchor.SelectedIndex),
                Bold = ChkBold.IsChecked == true,
                Italic = ChkItalic.IsChecked == true,
                HasFill = ChkNoFill.IsChecked != true,
                FillColorOleRgb = _fillColorOleRgb,
                FillTransparency = (float)(SlFillTransparency.Value / 100.0),
                AutoRenumber = ChkAuto.IsChecked == true,
                ReadingOrderIndex = ClampReadingOrderIndex(CmbReadingOrder.SelectedIndex),
                StartNumberText = startTxt,
                CustomPatternsChanged = _customPatternsChanged
            };
            // Setting DialogResult closes the modal window, and ShowDialog then returns true to
            // TryShow.
            DialogResult = true;
        }
    }
}
