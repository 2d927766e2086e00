/*
 * Shows one checkbox with an icon per non-satellite ribbon module group, and returns the chosen
 * visibility as a settings object. The constructor builds a working copy of the settings and fills
 * the panel. The select-all, select-none and reset buttons change only the checkboxes. OK copies
 * every checkbox state back into the working copy and rejects a result with no visible module.
 * UserSettings starts as a copy of the initial settings, so a caller that cancels still gets those
 * values back.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    internal partial class RibbonModuleSettingsWindow : Window
    {
        /// <summary>
        /// Maps each group id to its checkbox; ordinal comparison means ids must match case
        /// exactly. SaveFromUi writes only the ids held here.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _checks = new Dictionary<string, CheckBox>(StringComparer.Ordinal);
        /// <summary>
        /// Mutable copy that the OK and reset buttons edit; the caller's object is never changed
        /// because the constructor clones it.
        /// </summary>
        private RibbonModuleSettings _working;

        private const int ModuleIconPx = 40;

        public RibbonModuleSettings UserSettings { get; private set; }

        public RibbonModuleSettingsWindow(RibbonModuleSettings initial)
        {
            InitializeComponent();
            // With no initial settings passed in, the stored settings are loaded instead.
            _working = (initial != null ? initial.Clone().Normalize() : RibbonModuleSettingsStore.Load());
            // Set before the user edits anything, so closing without OK leaves the starting
            // settings here.
            UserSettings = _working.Clone();

            if (OfficeHostRuntime.IsWps)
            {
                HintBlock.Text = UiLanguageStore.IsEnglish
                    ? "WPS ignores group visibility and may drop later groups. Uncheck unused modules, then fully quit and reopen WPS Presentation so the ribbon is rebuilt. About is always shown."
                    : "WPS 不会按勾选即时隐藏分组，分组过多时还会截掉后面的三维/示意图。请先关掉暂不用的模块，确定后完全退出并重新打开 WPS 演示，「关于」始终保留。";
            }

            BuildModuleChecks();
        }

        private void BuildModuleChecks()
        {
            // Both collections are cleared first, so calling this again rebuilds the list instead
            // of adding duplicate rows.
            ModulePanel.Children.Clear();
            _checks.Clear();
            RibbonLocalizedUi.EnsureLoaded();

            foreach (RibbonModuleCatalog.RibbonModuleDescriptor desc in RibbonModuleCatalog.GetAllGroups())
            {
                // Satellite groups get no checkbox, so this dialog never writes their visibility.
                if (desc.IsSatellite)
                    continue;

                Grid row = new Grid
                {
                    Margin = new Thickness(4, 6, 12, 6)
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Image icon = new Image
                {
                    Width = ModuleIconPx,
                    Height = ModuleIconPx,
                    Margin = new Thickness(0, 0, 12, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    Source = LoadModuleIcon(desc.IconControlId)
                };
                Grid.SetColumn(icon, 0);

                string moduleLabel = RibbonLocalizedUi.GetLabel(desc.GroupId);
                string moduleTip = RibbonLocalizedUi.GetSuperTip(desc.GroupId);
                // The tooltip falls back from the supertip to the screentip; if both are blank,
                // ToolTip is null so no empty popup appears.
                if (string.IsNullOrWhiteSpace(moduleTip))
                    moduleTip = RibbonLocalizedUi.GetScreenTip(desc.GroupId);

                CheckBox check = new CheckBox
                {
                    Style = (Style)FindResource("ModuleCheck"),
                    Content = moduleLabel,
                    Tag = desc.GroupId,
                    IsChecked = _working.IsVisible(desc.GroupId),
                    Margin = new Thickness(0),
                    VerticalAlignment = VerticalAlignment.Center,
                    ToolTip = string.IsNullOrWhiteSpace(moduleTip) ? null : moduleTip
                };
                Grid.SetColumn(check, 1);
                row.Children.Add(icon);
                row.Children.Add(check);
                // Indexer assignment, so a repeated group id keeps only the last checkbox.
                _checks[desc.GroupId] = check;
                ModulePanel.Children.Add(row);
            }
        }

        private static ImageSource LoadModuleIcon(string controlId)
        {
            System.Drawing.Bitmap bmp = RibbonImageProvider.GetBitmapForRibbonControl(controlId);
            // A module without a bitmap gets an empty Image, and its row still shows the checkbox.
            if (bmp == null)
                return null;

            return ToBitmapSource(bmp);
        }

        private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = ms;
                // The PNG is decoded at 40 by 40 pixels, the size the Image control shows, so no
                // larger bitmap is kept in memory.
                image.DecodePixelWidth = ModuleIconPx;
                image.DecodePixelHeight = ModuleIconPx;
                // OnLoad decodes the pixels during EndInit, which lets the memory stream be
                // disposed when the using block ends. Freeze makes the image read-only.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        private void SaveFromUi()
        {
            foreach (KeyValuePair<string, CheckBox> kv in _checks)
            {
                _working.SetVisible(kv.Key, kv.Value.IsChecked == true);
            }
        }

        private void BtnSelectAll_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (CheckBox cb in _checks.Values)
                cb.IsChecked = true;
        }

        private void BtnSelectNone_OnClick(object sender, RoutedEventArgs e)
        {
            foreach (CheckBox cb in _checks.Values)
                cb.IsChecked = false;
        }

        private void BtnReset_OnClick(object sender, RoutedEventArgs e)
        {
            _working.ResetToDefaults();
            _working = _working.Normalize();
            // Every existing checkbox is ticked after the reset. On OK, SaveFromUi overwrites the
            // working copy from these boxes, so the boxes decide the final result.
            foreach (string id in RibbonModuleIds.AllInDisplayOrder)
            {
                CheckBox cb;
                if (_checks.TryGetValue(id, out cb))
                    cb.IsChecked = true;
            }
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            // The checkbox states are copied into _working before the check below. If the check
            // fails, the dialog stays open with the user's choices kept.
            SaveFromUi();
            if (!_working.HasAnyModuleVisible())
            {
                MessageBox.Show("请至少保留一个功能模块显示。", "FireLorvara", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A fresh copy is handed out, so later edits to _working do not change the returned
            // object.
            UserSettings = _working.Clone().Normalize();
            DialogResult = true;
            Close();
        }
    }
}
