/*
 * Edits picture import settings in a modal dialog. The settings cover PowerPoint image quality,
 * uniform width, arrangement after import and EMF handling. The controls are filled from a
 * snapshot whose three image-quality fields are replaced by those read from the active
 * presentation's saved file when that file can be read. Pressing OK parses the width, builds
 * ResultOptions and saves it to the store. When asked, it also applies the image quality to the
 * active presentation. TryShow hands those options to the caller only when the dialog ends with
 * OK.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    /// <summary>功能区「图片选项」：PowerPoint 图像质量 + 默认导入行为。</summary>
    internal partial class PictureImportOptionsWindow : Window
    {
        /// <summary>
        /// May be null, in which case the dialog neither reads quality settings from a presentation
        /// nor applies them to one.
        /// </summary>
        private readonly PowerPointApp _app;

        /// <summary>
        /// Set only by the OK handler, so it stays null when the dialog is cancelled or closed.
        /// </summary>
        public PictureImportOptions ResultOptions { get; private set; }

        public PictureImportOptionsWindow(PictureImportOptions initial, PowerPointApp app)
        {
            _app = app;
            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            ApplyLocalizedText();
            PopulateResolutionCombo();
            // The combo box must be filled before this call because SelectResolution searches its
            // items; a null initial falls back to the stored settings.
            LoadFromOptions(initial ?? PictureImportStore.LoadOrDefault());

            // These handlers are attached after loading, so the initial IsChecked assignments do
            // not fire them; LoadFromOptions sets both enabled states directly.
            ChkUniformWidth.Checked += (_, __) => TxtWidthCm.IsEnabled = ChkUniformWidth.IsChecked == true;
            ChkUniformWidth.Unchecked += (_, __) => TxtWidthCm.IsEnabled = ChkUniformWidth.IsChecked == true;
            ChkNoCompress.Checked += (_, __) => UpdateResolutionEnabled();
            ChkNoCompress.Unchecked += (_, __) => UpdateResolutionEnabled();
        }

        /// <summary>
        /// Returns true only when the dialog ended with OK and produced options; otherwise options
        /// is null.
        /// </summary>
        internal static bool TryShow(System.Windows.Forms.IWin32Window owner, PictureImportOptions initial,
            PowerPointApp app, out PictureImportOptions options)
        {
            options = null;
            var dlg = new PictureImportOptionsWindow(initial, app);
            bool? result = WpfWindowHelper.ShowDialog(dlg, owner);
            if (result != true || dlg.ResultOptions == null)
                return false;
            options = dlg.ResultOptions;
            return true;
        }

        private void ApplyLocalizedText()
        {
            Title = UiLanguageStore.UiText("图片导入选项", "Picture import options");
            TxtHeaderTitle.Text = Title;
            TxtHint.Text = UiLanguageStore.UiText(
                "可在此设置图像质量、默认导入宽度与 EMF 模式；图像质量写入当前 .pptx 后生效（未保存请先保存）。",
                "Set image quality, default width, and EMF mode. Image quality applies to the saved .pptx.");

            LblSectionImageQuality.Text = UiLanguageStore.UiText("图像大小和质量", "Image size and quality");
            ChkNoCompress.Content = UiLanguageStore.UiText("不压缩文件中的图像", "Do not compress images in file");
            LblDefaultResolution.Text = UiLanguageStore.UiText("默认分辨率", "Default resolution");
            ChkDiscardEditData.Content = UiLanguageStore.UiText("放弃编辑数据", "Discard editing data");
            ChkApplyImageQuality.Content = UiLanguageStore.UiText(
                "确定/导入前自动应用到当前演示文稿", "Apply to current presentation before OK/import");

            LblSectionSize.Text = UiLanguageStore.UiText("尺寸", "Size");
            ChkUniformWidth.Content = UiLanguageStore.UiText(
                "导入时缩放为统一宽度", "Scale to uniform width on import");
            LblSectionImport.Text = UiLanguageStore.UiText("导入后", "After import");
            ChkArrangeAfter.Content = UiLanguageStore.UiText(
                "导入后按功能区参数自动排列", "Auto-arrange using ribbon layout");
            ChkSortByName.Content = UiLanguageStore.UiText("按文件名排序", "Sort by file name");
            ChkPlaceBelow.Content = UiLanguageStore.UiText(
                "放在当前页已有子图下方", "Place below existing figures");

            LblSectionEmf.Text = UiLanguageStore.UiText("EMF 默认", "EMF default");
            RbEmfSeparate.Content = UiLanguageStore.UiText(
                "打散为可编辑元素（取消组合）", "Break apart (ungroup)");
            RbEmfGroup.Content = UiLanguageStore.UiText(
                "保持图元（多文件可组合）", "Keep as metafile");
            ChkEmfGroupScale.Content = UiLanguageStore.UiText(
                "打散后自动组合并启用图文同缩（推荐 Origin 图）", "Group + font sync after break-apart (Origin)");
            ChkPreflightEmf.Content = UiLanguageStore.UiText(
                "导入 EMF/WMF 前轮廓化预检（首个文件）", "Outline preflight before EMF import");
            ChkFitJournalWidth.Content = UiLanguageStore.UiText(
                "导入后收拢到期刊单/双栏版心宽（功能区已选时）", "Fit to journal column width when journal is active");
            ChkOneClickArrange.Content = UiLanguageStore.UiText(
                "（兼容项）一键 Origin 多文件导入后再排列", "(Legacy) Origin one-click arrange after import");
            ChkMergeAxisTitles.Content = UiLanguageStore.UiText(
                "打散后合并横/纵坐标轴标题", "Merge X/Y axis titles after break-apart");

            BtnOriginPreset.Content = UiLanguageStore.UiText("套用 Origin 推荐预设", "Apply Origin preset");
            BtnOk.Content = UiLanguageStore.UiText("确定", "OK");
            BtnCancel.Content = UiLanguageStore.UiText("取消", "Cancel");
        }

        private void PopulateResolutionCombo()
        {
            CmbResolution.Items.Clear();
            // Each Tag holds the enum value, and selection and reading both match on the Tag
            // rather than on the text; the first item is also the fallback selection.
            CmbResolution.Items.Add(new ComboBoxItem
            {
                Content = UiLanguageStore.UiText("高保真", "High fidelity"),
                Tag = PictureImportDefaultResolution.HighFidelity
            });
            CmbResolution.Items.Add(new ComboBoxItem { Content = "220 ppi", Tag = PictureImportDefaultResolution.Ppi220 });
            CmbResolution.Items.Add(new ComboBoxItem { Content = "150 ppi", Tag = PictureImportDefaultResolution.Ppi150 });
            CmbResolution.Items.Add(new ComboBoxItem { Content = "96 ppi", Tag = PictureImportDefaultResolution.Ppi96 });
        }

        private void LoadFromOptions(PictureImportOptions snap)
        {
            // The image-quality fields may come from the presentation file, while every other
            // field comes from the snapshot.
            PictureImportOptions o = MergeWithActivePresentation(snap);
            ChkNoCompress.IsChecked = o.DoNotCompressImagesInFile;
            SelectResolution(o.DefaultImageResolution);
            UpdateResolutionEnabled();
            ChkDiscardEditData.IsChecked = o.DiscardImageEditData;
            ChkApplyImageQuality.IsChecked = o.ApplyImageQualityOnImport;

            ChkUniformWidth.IsChecked = o.UseUniformWidthOnImport;
            // The width is clamped to 0.5–80 cm and shown with one decimal in invariant format;
            // for example, 123.45 shows "80.0" and 0.2 shows "0.5".
            TxtWidthCm.Text = Math.Max(0.5, Math.Min(80, o.TargetWidthCm)).ToString("0.0", CultureInfo.InvariantCulture);
            TxtWidthCm.IsEnabled = o.UseUniformWidthOnImport;

            ChkArrangeAfter.IsChecked = o.ArrangeAfterImport;
            ChkSortByName.IsChecked = o.SortByFileName;
            ChkPlaceBelow.IsChecked = o.PlaceBelowExistingPictures;

            if (o.DefaultEmfCombineMode == EmfImportCombineMode.Group)
                RbEmfGroup.IsChecked = true;
            else
                RbEmfSeparate.IsChecked = true;

            ChkEmfGroupScale.IsChecked = o.EmfGroupForScaleAfterBreakApart;
            ChkPreflightEmf.IsChecked = o.PreflightEmfBeforeImport;
            ChkFitJournalWidth.IsChecked = o.FitToJournalWidthAfterImport;
            // This box shows as checked when either flag is set, so on OK
            // OriginOneClickArrangeAfter is saved as true whenever ArrangeAfterImport was true.
            ChkOneClickArrange.IsChecked = o.OriginOneClickArrangeAfter || o.ArrangeAfterImport;
            ChkMergeAxisTitles.IsChecked = o.MergeAxisTitlesAfterBreakApart;
        }

        /// <summary>显示时以当前 .pptx 已存质量为准（避免设置文件与演示文稿不一致）。</summary>
        private PictureImportOptions MergeWithActivePresentation(PictureImportOptions stored)
        {
            PictureImportOptions merged = stored ?? new PictureImportOptions();
            if (_app == null)
                return merged;
            Microsoft.Office.Interop.PowerPoint.Presentation pres = null;
            // Any exception while reading ActivePresentation is swallowed and leaves pres null, so
            // the stored values are kept.
            try
            {
                pres = _app.ActivePresentation;
            }
            catch { }
            if (pres == null)
                return merged;
            string path = TryGetPresentationPath(pres);
            if (string.IsNullOrWhiteSpace(path))
                return merged;
            // If the file cannot be read, all stored values are kept unchanged.
            if (!PresentationImageQualityService.TryReadFromFile(path, out PictureImportOptions fromFile))
                return merged;
            // Only these three quality fields are taken from the file; the import-behaviour
            // settings stay as stored.
            merged.DoNotCompressImagesInFile = fromFile.DoNotCompressImagesInFile;
            merged.DefaultImageResolution = fromFile.DefaultImageResolution;
            merged.DiscardImageEditData = fromFile.DiscardImageEditData;
            return merged;
        }

        private static string TryGetPresentationPath(Microsoft.Office.Interop.PowerPoint.Presentation presentation)
        {
            try
            {
                // Only a non-blank FullName is returned; an exception or a blank name yields null,
                // which skips the file read.
                var full = presentation.FullName;
                return string.IsNullOrWhiteSpace(full) ? null : full;
            }
            catch { return null; }
        }

        private void SelectResolution(PictureImportDefaultResolution resolution)
        {
            for (int i = 0; i < CmbResolution.Items.Count; i++)
            {
                var item = CmbResolution.Items[i] as ComboBoxItem;
                if (item?.Tag is PictureImportDefaultResolution r && r == resolution)
                {
                    CmbResolution.SelectedIndex = i;
                    return;
                }
            }
            // A value with no matching Tag selects index 0, which is high fidelity.
            CmbResolution.SelectedIndex = 0;
        }

        private PictureImportDefaultResolution GetSelectedResolution()
        {
            if (CmbResolution.SelectedItem is ComboBoxItem item && item.Tag is PictureImportDefaultResolution r)
                return r;
            // If nothing is selected or the Tag is unexpected, high fidelity is returned, matching
            // the fallback in SelectResolution.
            return PictureImportDefaultResolution.HighFidelity;
        }

        private void UpdateResolutionEnabled()
        {
            // The resolution is disabled only while "do not compress" is checked; a null or
            // indeterminate state counts as unchecked.
            CmbResolution.IsEnabled = ChkNoCompress.IsChecked != true;
        }

        private void BtnOriginPreset_OnClick(object sender, RoutedEventArgs e)
        {
            // The preset starts from the saved settings, not from the dialog's current edits, so
            // unsaved changes in the dialog are replaced.
            var snap = PictureImportStore.LoadOrDefault();
            snap.ApplyOriginImportPreset();
            LoadFromOptions(snap);
            // Break-apart mode is forced after loading, whatever EMF mode the preset left.
            RbEmfSeparate.IsChecked = true;
        }

        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            // 兼容逗号小数点（0,1）；先 InvariantCulture，失败再用当前区域
            if (!double.TryParse(TxtWidthCm.Text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double w))
                double.TryParse(TxtWidthCm.Text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out w);
            // An empty, zero, negative or unparsable width becomes 6 cm; the clamp then turns 100
            // into 80 and 0.3 into 0.5.
            if (w <= 0) w = 6;
            w = Math.Max(0.5, Math.Min(80, w));

            // Unchecked or indeterminate boxes become false, and the separate radio button maps to
            // EmfImportCombineMode.Ignore.
            ResultOptions = new PictureImportOptions
            {
                DoNotCompressImagesInFile = ChkNoCompress.IsChecked == true,
                DefaultImageResolution = GetSelectedResolution(),
                DiscardImageEditData = ChkDiscardEditData.IsChecked == true,
                ApplyImageQualityOnImport = ChkApplyImageQuality.IsChecked == true,
                UseUniformWidthOnImport = ChkUniformWidth.IsChecked == true,
                TargetWidthCm = w,
                ArrangeAfterImport = ChkArrangeAfter.IsChecked == true,
                SortByFileName = ChkSortByName.IsChecked == true,
                PlaceBelowExistingPictures = ChkPlaceBelow.IsChecked == true,
                DefaultEmfCombineMode = RbEmfGroup.IsChecked == true
                    ? EmfImportCombineMode.Group
                    : EmfImportCombineMode.Ignore,
                EmfGroupForScaleAfterBreakApart = ChkEmfGroupScale.IsChecked == true,
                PreflightEmfBeforeImport = ChkPreflightEmf.IsChecked == true,
                FitToJournalWidthAfterImport = ChkFitJournalWidth.IsChecked == true,
                OriginOneClickArrangeAfter = ChkOneClickArrange.IsChecked == true,
                MergeAxisTitlesAfterBreakApart = ChkMergeAxisTitles.IsChecked == true
            };
            // The settings are saved before the presentation is touched, so they persist even if
            // applying them fails.
            PictureImportStore.Save(ResultOptions);

            if (ResultOptions.ApplyImageQualityOnImport && _app != null)
            {
                Microsoft.Office.Interop.PowerPoint.Presentation pres = null;
                try { pres = _app.ActivePresentation; } catch { }
                // The warning appears only when applying fails with a non-blank message. A failure
                // without a message is silent, and either way the dialog still closes with OK.
                if (pres != null &&
                    !PresentationImageQualityService.TryApplyToPresentation(_app, pres, ResultOptions, out string applyError) &&
                    !string.IsNullOrWhiteSpace(applyError))
                {
                    MessageBox.Show(applyError, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // Setting DialogResult closes the modal dialog with true, which is the result TryShow
            // checks for.
            DialogResult = true;
        }
    }
}
