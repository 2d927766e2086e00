/*
 * Two WPF dialogs share this file. SubmissionPreflightWindow shows a preflight report's findings
 * in a grid with localized labels. Its copy button builds a plain-text export from the same
 * findings. SummaryDiagramOptionsWindow edits a cloned working copy of the diagram options,
 * pairing each slider with a text box and redrawing a GDI+ preview after every change. A shared
 * `_syncingValues` flag is raised whenever code pushes values into controls, so change handlers do
 * not feed those values back. Generate copies the working options into UserOptions and sets
 * Confirmed, and the colour buttons reload options from the style store after external tools write
 * to it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.IO;
using System.Windows.Controls;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services;

namespace EVNERIA.UI.Wpf
{
    /// <summary>建议清单表格视图（WPF），便于选中或复制分行文本。</summary>
    internal partial class SubmissionPreflightWindow : Window
    {
        /// <summary>
        /// The grid rows and the clipboard export both read Findings from this report, so the
        /// copied text matches what the grid shows.
        /// </summary>
        private readonly SubmissionPreflightReport _report;

        public SubmissionPreflightWindow(SubmissionPreflightReport report)
        {
            _report = report ?? throw new ArgumentNullException(nameof(report));
            // ApplyLocalizedText and BindGrid touch named controls, which exist only after
            // InitializeComponent has run.
            WpfWindowHelper.EnsureDialogResources();
            InitializeComponent();
            ApplyLocalizedText();
            BindGrid();
        }

        /// <summary>
        /// The owner is a WinForms window, so WinForms-hosted code can open this WPF dialog; it may
        /// be null.
        /// </summary>
        internal static void ShowReport(SubmissionPreflightReport report, System.Windows.Forms.IWin32Window owner = null)
        {
            WpfWindowHelper.ShowDialog(new SubmissionPreflightWindow(report), owner);
        }

        /// <summary>设置主窗口标题、列标题、页脚文案。</summary>
        private void ApplyLocalizedText()
        {
            Title = UiLanguageStore.UiText("FireLorvara · 投稿检查", "FireLorvara · Submission preflight");
            ColSeverity.Header = UiLanguageStore.UiText("级别", "Level");
            ColCategory.Header = UiLanguageStore.UiText("类别", "Category");
            ColSummary.Header = UiLanguageStore.UiText("结论", "Summary");
            ColDetail.Header = UiLanguageStore.UiText("详情", "Detail");
            BtnCopy.Content = UiLanguageStore.UiText("复制报告", "Copy report");
            BtnClose.Content = UiLanguageStore.UiText("关闭", "Close");
            // A null HeaderLine becomes empty, so the English header reads " · Slides 12 · Shapes
            // 340" for 12 slides and 340 visited shapes.
            TxtHeader.Text = (_report.HeaderLine ?? string.Empty) +
                UiLanguageStore.UiText("　·　", " · ") +
                string.Format(System.Globalization.CultureInfo.CurrentCulture,
                UiLanguageStore.UiText("幻灯片 {0}　·　形状取样 {1}", "Slides {0} · Shapes {1}"), _report.SlideCount, _report.ShapeCountVisited);
        }

        private void BindGrid()
        {
            // Rows are copies, and severity labels are resolved once here, so a later language
            // switch does not relabel the open grid.
            var rows = new List<PreflightRowViewModel>();
            foreach (var f in _report.Findings)
            {
                rows.Add(new PreflightRowViewModel
                {
                    SeverityLabel = SeverityLabel(f.Severity),
                    Category = f.Category,
                    Summary = f.Summary,
                    Detail = f.Detail,
                });
            }
            GridFindings.ItemsSource = rows;
        }

        private static string SeverityLabel(SubmissionPreflightSeverity s)
        {
            // Any value other than Fail, Warn or Info, including an undefined enum value, is shown
            // as Pass.
            switch (s)
            {
                case SubmissionPreflightSeverity.Fail:
                    return UiLanguageStore.UiText("未通过", "Fail");
                case SubmissionPreflightSeverity.Warn:
                    return UiLanguageStore.UiText("警示", "Warn");
                case SubmissionPreflightSeverity.Info:
                    return UiLanguageStore.UiText("提示", "Info");
                default:
                    return UiLanguageStore.UiText("通过", "Pass");
            }
        }

        private void BtnCopy_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clipboard access can throw, for example when another process holds the
                // clipboard; the catch reports it instead of crashing the dialog.
                Clipboard.SetText(BuildPlainTextExport());
                System.Windows.MessageBox.Show(UiLanguageStore.UiText("已复制到剪贴板。", "Copied to clipboard."), "FireLorvara", MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(UiLanguageStore.UiText("复制失败：", "Copy failed: ") + ex.Message, "FireLorvara", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>构造纯文本导出内容，供复制使用。</summary>
        private string BuildPlainTextExport()
        {
            // Output is the title, the header line, a blank line, then one block per finding
            // separated by blank lines.
            var sb = new StringBuilder();
            sb.AppendLine(Title);
            sb.AppendLine(TxtHeader.Text);
            sb.AppendLine();
            foreach (var f in _report.Findings)
            {
                // Produces lines such as "[Warn] Fonts — Summary text"; a null category or summary
                // becomes empty.
                sb.Append('[').Append(SeverityLabel(f.Severity)).Append("] ")
                    .Append(f.Category ?? string.Empty)
                    .Append(" — ")
                    .Append(f.Summary ?? string.Empty);
                // Detail goes on its own line with a one-space indent, and Environment.NewLine
                // sequences become spaces so each detail stays on one line; a bare line feed on
                // Windows is not replaced.
                if (!string.IsNullOrWhiteSpace(f.Detail))
                {
                    sb.AppendLine();
                    sb.Append(" ");
                    sb.Append(f.Detail.Trim().Replace(Environment.NewLine, " "));
                }
                sb.AppendLine();
                sb.AppendLine();
            }

            // TrimEnd drops the trailing blank lines; with no findings the export is just the
            // title and the header.
            return sb.ToString().TrimEnd();
        }

        /// <summary>绑定视图的行显示模型。</summary>
        private sealed class PreflightRowViewModel
        {
            /// <summary>
            /// The grid columns bind to these four properties by name.
            /// </summary>
            public string SeverityLabel { get; set; }
            public string Category { get; set; }
            public string Summary { get; set; }
            public string Detail { get; set; }
        }
    }

    internal partial class SummaryDiagramOptionsWindow : Window
    {
        /// <summary>
        /// Every handler edits this object; callers see it only through the clones placed in
        /// UserOptions.
        /// </summary>
        private SummaryDiagramOptions _working;
        /// <summary>
        /// Raised while code sets control values, so ValueChanged and SelectionChanged handlers
        /// return early instead of writing those values back into `_working`.
        /// </summary>
        private bool _syncingValues;
        /// <summary>
        /// Index into `_working.Layers` that the per-layer controls currently show;
        /// SaveCurrentLayerFromUi writes the controls back to this layer.
        /// </summary>
        private int _selectedLayerIndex;
        /// <summary>
        /// May be null; only the colour scheme button needs it and checks it.
        /// </summary>
        private readonly PowerPoint.Application _pptApp;

        /// <summary>
        /// Starts as a clone of the loaded options, so it is never null even when the user closes
        /// without generating.
        /// </summary>
        public SummaryDiagramOptions UserOptions { get; private set; }

        /// <summary>
        /// Becomes true only in BtnGenerate_OnClick.
        /// </summary>
        public bool Confirmed { get; private set; }

        public SummaryDiagramOptionsWindow(SummaryDiagramOptions initial, PowerPoint.Application pptApp = null)
        {
            _pptApp = pptApp;
            InitializeComponent();

            // Cloning keeps the caller's object untouched; a null initial falls back to the stored
            // style.
            _working = initial?.Clone() ?? SummaryDiagramStyleStore.LoadOrDefault();
            _working.NormalizeLayers();
            // Layers whose divisions all equal 2, or whose thicknesses all equal 10 (the slider
            // minimums), are lifted to 6 and 50 before the controls load.
            RepairLegacySliderDefaults(_working);

            UserOptions = _working.Clone();

            foreach (string item in SummaryDiagramColorSchemeNames.All)
                CbColorScheme.Items.Add(item);

            // The enum value is clamped into the list; with five names, a stored value of 99
            // selects index 4.
            CbColorScheme.SelectedIndex = Math.Max(0, Math.Min(SummaryDiagramColorSchemeNames.All.Length - 1,
                (int)_working.ColorScheme));
            // Picking a built-in scheme clears any custom palette so the preview uses the scheme's
            // colours.
            CbColorScheme.SelectionChanged += (_, __) =>
            {
                if (_syncingValues) return;
                _working.ColorScheme = (SummaryDiagramColorScheme)CbColorScheme.SelectedIndex;
                _working.CustomPaletteHex = null;
                RefreshPreview();
            };

            foreach (string item in SummaryDiagramEndCapStyleNames.All)
                CbEndCapStyle.Items.Add(item);

            CbEndCapStyle.SelectedIndex = Math.Max(0, Math.Min(SummaryDiagramEndCapStyleNames.All.Length - 1,
                (int)_working.EndCapStyle));
            // No `_syncingValues` check is needed because SelectedIndex was set above before this
            // handler was attached; it only ignores the -1 of an empty selection.
            CbEndCapStyle.SelectionChanged += (_, __) =>
            {
                if (CbEndCapStyle.SelectedIndex < 0) return;
                _working.EndCapStyle = (SummaryDiagramEndCapStyle)CbEndCapStyle.SelectedIndex;
                RefreshPreview();
            };

            // The outgoing layer's slider values are saved before switching, otherwise edits to
            // that layer would be lost.
            CbEditLayer.SelectionChanged += (_, __) =>
            {
                if (_syncingValues || CbEditLayer.SelectedIndex < 0) return;
                SaveCurrentLayerFromUi();
                _selectedLayerIndex = CbEditLayer.SelectedIndex;
                LoadLayerToUi(_selectedLayerIndex);
            };

            // The min and max given here are the clamp range SyncTextToSlider applies to typed
            // text.
            BindInt(SlLayerCount, TxtLayerCount, 1, 6, OnLayerCountChanged);
            BindInt(SlDivisions, TxtDivisions, 2, 24, OnDivisionsChanged);
            BindInt(SlThickness, TxtThickness, 10, 100, OnThicknessChanged);
            BindInt(SlAngleOffset, TxtAngleOffset, 0, 359, OnAngleOffsetChanged);
            BindInt(SlCenterHole, TxtCenterHole, 0, 85, OnGlobalChanged);
            BindInt(SlSectorGap, TxtSectorGap, 0, 20, OnGlobalChanged);
            BindInt(SlOverallRot, TxtOverallRot, 0, 359, OnGlobalChanged);

            // Without the flag, each assignment below would fire the bound handlers and write
            // partly initialised values into `_working`.
            _syncingValues = true;
            TxtLayerCount.Text = _working.LayerCount.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtCenterHole.Text = _working.CenterHolePct.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // SectorGapPt is a non-integer value, but the controls show it rounded, so 2.6 pt
            // appears as 3.
            TxtSectorGap.Text = ((int)Math.Round(_working.SectorGapPt)).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtOverallRot.Text = _working.OverallRotationDeg.ToString(System.Globalization.CultureInfo.InvariantCulture);
            SlLayerCount.Value = _working.LayerCount;
            SlCenterHole.Value = _working.CenterHolePct;
            SlSectorGap.Value = (int)Math.Round(_working.SectorGapPt);
            SlOverallRot.Value = _working.OverallRotationDeg;
            ChkGroupAfterGenerate.IsChecked = _working.GroupAfterGenerate;
            RefreshLayerCombo();
            LoadLayerToUi(_selectedLayerIndex);
            _syncingValues = false;

            // The first preview is drawn only after every control holds its initial value.
            RefreshPreview();
        }

        // ── Layer combo ───────────────────────────────────────────────────────

        private void RefreshLayerCombo()
        {
            // Normalising first keeps Layers consistent with LayerCount before the loop reads
            // both.
            _working.NormalizeLayers();
            // The selection is clamped to the new count; with layer 5 selected and the count cut
            // to 3, layer 3 becomes selected.
            int sel = Math.Max(0, Math.Min(_working.LayerCount - 1, _selectedLayerIndex));
            // Clearing the items changes SelectedIndex, and the flag stops the layer handler from
            // saving and loading during the rebuild.
            _syncingValues = true;
            CbEditLayer.Items.Clear();
            for (int i = 0; i < _working.LayerCount; i++)
                CbEditLayer.Items.Add("图层 " + (i + 1));
            _selectedLayerIndex = sel;
            CbEditLayer.SelectedIndex = sel;
            _syncingValues = false;
        }

        private void SaveCurrentLayerFromUi()
        {
            // A stale index after the layer count shrinks is ignored rather than indexing out of
            // range.
            if (_selectedLayerIndex < 0 || _selectedLayerIndex >= _working.LayerCount)
                return;
            SummaryDiagramLayerOptions layer = _working.Layers[_selectedLayerIndex];
            // The slider doubles are truncated to integers.
            layer.Divisions = (int)SlDivisions.Value;
            layer.ThicknessPct = (int)SlThickness.Value;
            layer.AngleOffsetDeg = (int)SlAngleOffset.Value;
        }

        private void LoadLayerToUi(int layerIndex)
        {
            if (layerIndex < 0 || layerIndex >= _working.LayerCount)
                return;
            SummaryDiagramLayerOptions layer = _working.Layers[layerIndex];
            // Without the flag, setting SlDivisions would fire OnDivisionsChanged, which copies
            // the value to every layer.
            _syncingValues = true;
            SlDivisions.Value = layer.Divisions;
            SlThickness.Value = layer.ThicknessPct;
            SlAngleOffset.Value = layer.AngleOffsetDeg;
            TxtDivisions.Text = layer.Divisions.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtThickness.Text = layer.ThicknessPct.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtAngleOffset.Text = layer.AngleOffsetDeg.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _syncingValues = false;
        }

        // ── Slider / TextBox binding ──────────────────────────────────────────

        private void BindInt(Slider slider, TextBox textBox, int min, int max, Action onChanged)
        {
            // The text box is updated under the flag; onChanged runs after the flag is cleared so
            // its own `_syncingValues` check lets it proceed.
            slider.ValueChanged += (_, __) =>
            {
                if (_syncingValues) return;
                _syncingValues = true;
                textBox.Text = ((int)slider.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
                _syncingValues = false;
                onChanged();
            };

            // Text is applied only on losing focus or on Enter, so partial input such as "1" on
            // the way to "12" is not applied.
            textBox.LostFocus += (_, __) => SyncTextToSlider(textBox, slider, min, max, onChanged);
            textBox.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return)
                    SyncTextToSlider(textBox, slider, min, max, onChanged);
            };
        }

        private void SyncTextToSlider(TextBox textBox, Slider slider, int min, int max, Action onChanged)
        {
            if (_syncingValues) return;
            // Unparsable text reverts to the slider value, and the result is clamped; for
            // thickness, "abc" keeps the current value, "150" becomes 100 and "-5" becomes 10.
            if (!int.TryParse(textBox.Text.Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out int v))
                v = (int)slider.Value;
            v = Math.Max(min, Math.Min(max, v));
            // The flag stops the slider's ValueChanged from calling onChanged a second time; it is
            // called once below.
            _syncingValues = true;
            slider.Value = v;
            textBox.Text = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            _syncingValues = false;
            onChanged();
        }

        // ── Events ─────────────────────────────────────────────────────────────

        private void OnLayerCountChanged()
        {
            if (_syncingValues) return;
            SaveCurrentLayerFromUi();
            // After the current layer is saved, the count changes, and the current divisions and
            // thickness are copied to every layer, so added layers match; angle offsets stay per
            // layer.
            _working.LayerCount = (int)SlLayerCount.Value;
            _working.NormalizeLayers();
            SyncAllLayerDivisions((int)SlDivisions.Value);
            SyncAllLayerThickness((int)SlThickness.Value);
            RefreshLayerCombo();
            LoadLayerToUi(_selectedLayerIndex);
            RefreshPreview();
        }

        private void OnDivisionsChanged()
        {
            if (_syncingValues) return;
            SaveCurrentLayerFromUi();
            // Divisions apply to all layers, not just the selected one; the save above still
            // records the selected layer's angle offset.
            SyncAllLayerDivisions((int)SlDivisions.Value);
            RefreshPreview();
        }

        private void OnThicknessChanged()
        {
            if (_syncingValues) return;
            SaveCurrentLayerFromUi();
            SyncAllLayerThickness((int)SlThickness.Value);
            RefreshPreview();
        }

        private void OnAngleOffsetChanged()
        {
            // The angle offset affects only the selected layer.
            SaveCurrentLayerFromUi();
            RefreshPreview();
        }

        private void SyncAllLayerThickness(int thicknessPct)
        {
            // Uses the same 10–100 range as the thickness slider binding.
            thicknessPct = Math.Max(10, Math.Min(100, thicknessPct));
            foreach (SummaryDiagramLayerOptions layer in _working.Layers)
                layer.ThicknessPct = thicknessPct;
        }

        private void SyncAllLayerDivisions(int divisions)
        {
            // Uses the same 2–24 range as the divisions slider binding.
            divisions = Math.Max(2, Math.Min(24, divisions));
            foreach (SummaryDiagramLayerOptions layer in _working.Layers)
                layer.Divisions = divisions;
        }

        private void OnGlobalChanged()
        {
            if (_syncingValues) return;
            _working.CenterHolePct = (int)SlCenterHole.Value;
            // Any global change stores the slider's integer gap, so a stored gap of 2.6 becomes 3.
            _working.SectorGapPt = (int)SlSectorGap.Value;
            _working.OverallRotationDeg = (int)SlOverallRot.Value;
            RefreshPreview();
        }

        // ── Preview ────────────────────────────────────────────────────────────

        private void RefreshPreview()
        {
            // The image is a 264-pixel square with an 8-pixel margin, leaving a 248-pixel square
            // drawing area.
            const int win = 264;
            using (var preview = new System.Drawing.Bitmap(win, win,
                System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(preview))
            {
                g.Clear(System.Drawing.Color.White);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                var rect = new System.Drawing.RectangleF(8f, 8f, win - 16f, win - 16f);
                foreach (SummaryDiagramSectorGeom sec in SummaryDiagramGeometry.EnumerateSectors(_working))
                    SummaryDiagramGeometry.DrawSector(g, rect, sec, _working, 1f);
                // The bitmap is disposed when the using block ends, so ToBitmapSource must copy
                // the pixels first.
                ImgPreview.Source = ToBitmapSource(preview);
            }
        }

        private static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var bi = new System.Windows.Media.Imaging.BitmapImage();
                bi.BeginInit();
                bi.StreamSource = ms;
                // OnLoad decodes the image during EndInit, so the memory stream can be disposed on
                // return; Freeze makes the image read-only and usable from other threads.
                bi.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
        }

        // ── Buttons ────────────────────────────────────────────────────────────

        private void BtnGenerate_OnClick(object sender, RoutedEventArgs e)
        {
            // The checkbox has no change handler, so this is the only place its state reaches
            // `_working`.
            SaveCurrentLayerFromUi();
            _working.GroupAfterGenerate = ChkGroupAfterGenerate.IsChecked == true;
            UserOptions = _working.Clone();
            Confirmed = true;
            // Setting DialogResult throws when the window was not opened with ShowDialog;
            // swallowing that lets Close still run, and Confirmed still reports the outcome.
            try { this.DialogResult = true; }
            catch { }
            Close();
        }

        private static void RepairLegacySliderDefaults(SummaryDiagramOptions opt)
        {
            if (opt == null || opt.Layers == null || opt.Layers.Count == 0) return;
            // The two checks are independent; if all divisions are 2 but thicknesses vary, only
            // divisions are reset.
            if (opt.Layers.TrueForAll(l => l.Divisions == 2))
                foreach (SummaryDiagramLayerOptions layer in opt.Layers)
                    layer.Divisions = 6;
            if (opt.Layers.TrueForAll(l => l.ThicknessPct == 10))
                foreach (SummaryDiagramLayerOptions layer in opt.Layers)
                    layer.ThicknessPct = 50;
        }

        // ── Color scheme integration ──────────────────────────────────────────

        private void BtnOpenColorScheme_OnClick(object sender, RoutedEventArgs e)
        {
            if (_pptApp == null)
            {
                System.Windows.MessageBox.Show(this, "未能连接 PowerPoint，请从功能区重新打开综述图。", "FireLorvara",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The style store is reloaded after the dialog to pick up whatever palette it saved;
            // the list is copied so `_working` does not share it with the loaded object.
            EVNERIA.Services.ColorScheme.ColorSchemeService.RunWithDialog(_pptApp);
            SummaryDiagramOptions fromFile = SummaryDiagramStyleStore.LoadOrDefault();
            _working.CustomPaletteHex = fromFile.CustomPaletteHex != null
                ? new List<string>(fromFile.CustomPaletteHex)
                : null;
            ApplyColorScheme(fromFile.ColorScheme, false);
        }

        private void BtnLoadFavorites_OnClick(object sender, RoutedEventArgs e)
        {
            // Favourites come from the colour scheme store, not from the diagram style store.
            List<string> favorites = EVNERIA.Services.ColorScheme.ColorSchemeStore.LoadOrDefault().Favorites;
            if (favorites == null || favorites.Count == 0)
            {
                System.Windows.MessageBox.Show(this, "收藏夹为空。请先打开「配色系统」生成颜色并加入收藏夹。", "FireLorvara",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            try
            {
                // The favourites are written into the stored diagram defaults, which are then
                // reloaded like the other colour button; any failure is shown as a warning.
                string presetName = EVNERIA.Services.ColorScheme.ColorSchemeIntegrationService.WriteToSummaryDiagramDefaults(favorites, _pptApp);
                SummaryDiagramOptions fromFile = SummaryDiagramStyleStore.LoadOrDefault();
                _working.CustomPaletteHex = fromFile.CustomPaletteHex != null
                    ? new List<string>(fromFile.CustomPaletteHex)
                    : null;
                ApplyColorScheme(fromFile.ColorScheme, true, presetName);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(this, ex.Message, "FireLorvara", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ApplyColorScheme(SummaryDiagramColorScheme scheme, bool showMessage, string presetName = null)
        {
            _working.ColorScheme = scheme;
            // Without the flag, the CbColorScheme handler would run and clear the CustomPaletteHex
            // the callers have just set.
            _syncingValues = true;
            CbColorScheme.SelectedIndex = Math.Max(0, Math.Min(SummaryDiagramColorSchemeNames.All.Length - 1,
                (int)scheme));
            _syncingValues = false;
            RefreshPreview();
            // A message appears only when it is requested and a preset name was returned.
            if (showMessage && !string.IsNullOrEmpty(presetName))
                System.Windows.MessageBox.Show(this,
                    string.Format(System.Globalization.CultureInfo.CurrentCulture, "已套用配色方案：{0}。", presetName),
                    "FireLorvara", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
