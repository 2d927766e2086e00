/*
 * Shows saved layout templates as a list with thumbnails and reports which action the user chose
 * rather than carrying it out. When a PowerPoint application is passed, its pictures are collected
 * once and handed to each list item to render its thumbnail. After the dialog closes, the caller
 * reads Command, SelectedIndex and AutoAddLabels, and it can call ReloadTemplates to refill the
 * list.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    /// <summary>列表项：带缩略图的模板条目。</summary>
    internal sealed class LayoutTemplateListItem
    {
        /// <summary>
        /// Renders the thumbnail once, at construction; a null entry yields an empty label and no
        /// thumbnail.
        /// </summary>
        public LayoutTemplateListItem(LayoutTemplateEntry entry, IReadOnlyList<Shape> liveSlidePictures = null)
        {
            Entry = entry;
            Label = entry?.GetDisplayLabel() ?? string.Empty;
            Thumbnail = entry != null ? LayoutTemplatePreviewRenderer.Render(entry, liveSlidePictures) : null;
        }

        public LayoutTemplateEntry Entry { get; }
        public string Label { get; }
        public System.Windows.Media.ImageSource Thumbnail { get; }
    }

    internal partial class LayoutTemplateWindow : Window
    {
        private readonly Microsoft.Office.Interop.PowerPoint.Application _pptApp;
        private readonly IReadOnlyList<Shape> _liveSlidePictures;

        public LayoutTemplateWindow(
            IReadOnlyList<LayoutTemplateEntry> templates,
            int selectedIndex,
            bool autoAddLabels,
            Microsoft.Office.Interop.PowerPoint.Application pptApp = null,
            bool excludeNonPictureShapes = true)
        {
            _pptApp = pptApp;
            // Collected before ReloadTemplates runs, because every list item built there receives
            // this list; without an application it stays null.
            _liveSlidePictures = pptApp != null
                ? ShapePictureHelper.CollectPicturesForLayoutPatternInference(pptApp, excludeNonPictureShapes)
                : null;

            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            // Must follow InitializeComponent, because it writes to named controls that the markup
            // creates.
            ApplyLocalizedText();
            ReloadTemplates(templates, selectedIndex);
            ChkAutoLabel.IsChecked = autoAddLabels;
        }

        public LayoutTemplateWindowCommand Command { get; private set; }
        public int SelectedIndex { get; private set; }
        /// <summary>
        /// Read from the checkbox on each access rather than stored, so it gives the state at the
        /// moment the caller asks.
        /// </summary>
        public bool AutoAddLabels { get { return ChkAutoLabel.IsChecked == true; } }

        /// <summary>
        /// Rebuilds the items, rendering a new thumbnail for each entry. With no templates the
        /// empty hint replaces the list and SelectedIndex is 0. Otherwise the requested index is
        /// clamped, so 7 with three templates selects 2, and -1 selects 0.
        /// </summary>
        internal void ReloadTemplates(IReadOnlyList<LayoutTemplateEntry> templates, int selectedIndex)
        {
            ListTemplates.Items.Clear();
            int count = templates != null ? templates.Count : 0;
            if (count == 0)
            {
                ListTemplates.Visibility = Visibility.Collapsed;
                TxtEmpty.Visibility = Visibility.Visible;
                SelectedIndex = 0;
            }
            else
            {
                ListTemplates.Visibility = Visibility.Visible;
                TxtEmpty.Visibility = Visibility.Collapsed;
                for (int index = 0; index < count; index++)
                    ListTemplates.Items.Add(new LayoutTemplateListItem(templates[index], _liveSlidePictures));
                SelectedIndex = selectedIndex < 0 ? 0 : (selectedIndex >= count ? count - 1 : selectedIndex);
                ListTemplates.SelectedIndex = SelectedIndex;
            }

            UpdateActionButtonsEnabled();
        }

        private void ApplyLocalizedText()
        {
            Title = UiLanguageStore.UiText("排版模板", "Layout presets");
            TxtHeaderTitle.Text = UiLanguageStore.UiText("模板", "Presets");
            TxtHint.Text = UiLanguageStore.UiText(
                "选用已存排版快照并应用排列；可将当前功能区参数保存为新模板，或更新/删除已有模板。",
                "Pick a saved layout preset and apply; save current ribbon settings as a new preset, or update/delete.");
            LblSectionList.Text = UiLanguageStore.UiText("已存模板", "Saved presets");
            TxtEmpty.Text = UiLanguageStore.UiText(
                "暂无已存模板。\n调整排列、标题、角标等参数后，可点「保存」。",
                "No saved presets yet.\nAdjust layout options on the ribbon, then click Save.");
            ChkAutoLabel.Content = UiLanguageStore.UiText("应用时补角标", "+ labels on apply");
            BtnSave.Content = UiLanguageStore.UiText("保存", "Save");
            BtnDelete.Content = UiLanguageStore.UiText("删除", "Delete");
            BtnApply.Content = UiLanguageStore.UiText("应用", "Apply");
            BtnClose.Content = UiLanguageStore.UiText("关闭", "Close");
        }

        /// <summary>
        /// A list with no selection reports index 0, so SelectedIndex is never negative even when
        /// nothing was picked.
        /// </summary>
        private void CaptureSelection()
        {
            SelectedIndex = ListTemplates.SelectedIndex >= 0 ? ListTemplates.SelectedIndex : 0;
        }

        /// <summary>
        /// Apply and Delete are enabled only while the list has items and one of them is selected.
        /// </summary>
        private void UpdateActionButtonsEnabled()
        {
            bool has = ListTemplates.Items.Count > 0 && ListTemplates.SelectedIndex >= 0;
            BtnApply.IsEnabled = has;
            BtnDelete.IsEnabled = has;
        }

        private void ListTemplates_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CaptureSelection();
            UpdateActionButtonsEnabled();
        }

        /// <summary>
        /// Double-clicking works as a shortcut for Apply and is ignored when no item is selected.
        /// </summary>
        private void ListTemplates_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ListTemplates.SelectedIndex < 0) return;
            FinishWithCommand(LayoutTemplateWindowCommand.Apply);
        }

        private void BtnSave_OnClick(object sender, RoutedEventArgs e)
        {
            FinishWithCommand(LayoutTemplateWindowCommand.Save);
        }

        private void BtnApply_OnClick(object sender, RoutedEventArgs e)
        {
            // Checks only that the list has items; with no selection, CaptureSelection reports
            // index 0.
            if (ListTemplates.Items.Count == 0) return;
            FinishWithCommand(LayoutTemplateWindowCommand.Apply);
        }

        private void BtnDelete_OnClick(object sender, RoutedEventArgs e)
        {
            if (ListTemplates.SelectedIndex < 0) return;
            FinishWithCommand(LayoutTemplateWindowCommand.Delete);
        }

        /// <summary>
        /// Records the selection and a None command with a false result, so the caller can tell
        /// closing apart from an action.
        /// </summary>
        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            CaptureSelection();
            Command = LayoutTemplateWindowCommand.None;
            DialogResult = false;
        }

        /// <summary>
        /// Every action ends here: the selection is captured, then the command is set. Setting a
        /// true DialogResult closes a window shown with ShowDialog.
        /// </summary>
        private void FinishWithCommand(LayoutTemplateWindowCommand command)
        {
            CaptureSelection();
            Command = command;
            DialogResult = true;
        }
    }
}
