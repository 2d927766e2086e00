/*
 * Edits a lattice sphere-mapping options object in a dialog that shows an atom-count estimate and
 * an optional 280-pixel preview. The constructor copies the incoming options, or the stored
 * defaults, into a working copy and fills the combo boxes, checkboxes, sliders and integer text
 * boxes from it. A _syncing flag stops the change handlers from reacting when the code itself
 * writes to controls. Slider moves, text box edits and other parameter changes lead to
 * OnParamChanged, which reads every control back, re-enables inputs by lattice kind, refreshes the
 * estimate and redraws the preview; only the generate button replaces UserOptions and closes with
 * a true result.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using EVNERIA.Services;
using EVNERIA.Services.Lattice;

namespace EVNERIA.UI.Wpf
{
    /// <summary>
    /// 点阵球映射模型选项窗口：类型/尺寸/颜色/随机种子/是否保留 + 实时预览 + 预计原子数。
    /// </summary>
    internal partial class LatticeModelOptionsWindow : Window
    {
        /// <summary>
        /// Result read by the caller. It starts as a copy of the normalized initial options and is
        /// replaced only when generation is confirmed, so cancelling leaves the starting values.
        /// </summary>
        public LatticeOptions UserOptions { get; private set; }

        /// <summary>
        /// Working copy that every handler edits; it is only ever cloned into UserOptions, never
        /// handed out itself.
        /// </summary>
        private LatticeOptions _working;
        /// <summary>
        /// Re-entrancy guard: true while code writes to controls, so handlers that check it ignore
        /// those writes instead of re-reading half-updated controls.
        /// </summary>
        private bool _syncing;

        public LatticeModelOptionsWindow(LatticeOptions initial)
        {
            InitializeComponent();
            // A null argument falls back to the stored style; otherwise a clone is edited, so the
            // caller's object is not changed by the dialog.
            _working = initial?.Clone() ?? LatticeStyleStore.LoadOrDefault();
            _working.Normalize();
            UserOptions = _working.Clone();

            // Held true while the controls are filled, so the color-box handler below and the
            // other guarded handlers ignore the initial values.
            _syncing = true;
            // ComboBox 选项
            foreach (string n in LatticeKindNames.All) CbKind.Items.Add(n);
            foreach (string n in LatticePalette.PresetNames) CbColor.Items.Add(n);

            // The enum value is used as the list index, clamped into the list range; for example a
            // value of 9 with 6 names selects index 5.
            CbKind.SelectedIndex = Math.Max(0, Math.Min(LatticeKindNames.All.Length - 1, (int)_working.Kind));
            CbColor.SelectedIndex = Math.Max(0, Math.Min(LatticePalette.PresetNames.Length - 1, (int)_working.ColorPreset));
            // Picking a preset by hand turns custom colors off; selections made while the box is
            // being filled are skipped by the flag.
            CbColor.SelectionChanged += (_, __) => { if (!_syncing) _working.UseCustomColors = false; };

            ChkSpheres.IsChecked = _working.KeepSpheres;
            ChkSticks.IsChecked = _working.KeepSticks;
            ChkBox.IsChecked = _working.ShowBoundingBox;
            ChkPreview.IsChecked = _working.LivePreview;
            ChkFast.IsChecked = _working.FastMode;

            // SetSlidersFromWorking clears _syncing itself when it finishes, so the flag is
            // already false by the next line.
            SetSlidersFromWorking();
            _syncing = false;

            // These run after the controls hold their values, because UpdateEstimate re-reads
            // every control through SyncFromUi.
            UpdateGridEnabled();
            UpdateEstimate();

            PreviewPanel.Visibility = _working.LivePreview ? Visibility.Visible : Visibility.Collapsed;
            if (_working.LivePreview) RefreshPreview();
        }

        /// <summary>
        /// Pushes the working values into the sliders, clamped to each slider's range, then copies
        /// the clamped slider values, truncated to integers and formatted invariantly, into the
        /// text boxes; it also restores the boxes after an unparsable entry.
        /// </summary>
        private void SetSlidersFromWorking()
        {
            _syncing = true;
            SlCols.Value = Clamp(SlCols, _working.Columns);
            SlRows.Value = Clamp(SlRows, _working.Rows);
            SlLayers.Value = Clamp(SlLayers, _working.Layers);
            SlPoints.Value = Clamp(SlPoints, _working.PointCount);
            SlSpacing.Value = Clamp(SlSpacing, (int)Math.Round(_working.SpacingPt));
            SlSphere.Value = Clamp(SlSphere, (int)Math.Round(_working.SphereRadiusPt));
            SlOverall.Value = Clamp(SlOverall, (int)Math.Round(_working.OverallSizePt));
            SlSeed.Value = Clamp(SlSeed, _working.RandomSeed);

            TxtCols.Text = ((int)SlCols.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtRows.Text = ((int)SlRows.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtLayers.Text = ((int)SlLayers.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtPoints.Text = ((int)SlPoints.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtSpacing.Text = ((int)SlSpacing.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtSphere.Text = ((int)SlSphere.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtOverall.Text = ((int)SlOverall.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtSeed.Text = ((int)SlSeed.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _syncing = false;
        }

        /// <summary>
        /// Limits a value to the slider's own Minimum and Maximum; for example 25 on a slider
        /// ranging 1 to 20 yields 20.
        /// </summary>
        private static double Clamp(Slider slider, int value)
        {
            return Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
        }

        private static double Clamp(Slider slider, double value)
        {
            return Math.Max(slider.Minimum, Math.Min(slider.Maximum, value));
        }

        /// <summary>
        /// Copies every slider into its text box, not only the sender, while the guard is set. The
        /// guard is cleared before OnParamChanged, which would otherwise return at once.
        /// </summary>
        private void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncing) return;
            _syncing = true;
            TxtCols.Text = ((int)SlCols.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtRows.Text = ((int)SlRows.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtLayers.Text = ((int)SlLayers.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtPoints.Text = ((int)SlPoints.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtSpacing.Text = ((int)SlSpacing.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtSphere.Text = ((int)SlSphere.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtOverall.Text = ((int)SlOverall.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtSeed.Text = ((int)SlSeed.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _syncing = false;
            OnParamChanged(sender, e);
        }

        /// <summary>
        /// Applies a typed integer when a box loses focus, and the box's Tag names the slider it
        /// feeds. Text that does not parse, such as "12a", restores all sliders and boxes from the
        /// working copy and stops there.
        /// </summary>
        private void OnIntBoxLostFocus(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            TextBox tb = sender as TextBox;
            if (tb == null) return;
            int value;
            if (!int.TryParse(tb.Text.Trim(), System.Globalization.NumberStyles.Integer,
                              System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                SetSlidersFromWorking();
                return;
            }
            // Each value is clamped to the range fixed for its tag before it reaches the slider:
            // "35" in the cols box sets 20, and "-3" in the seed box sets 0. An unknown tag
            // changes no slider but still triggers a recompute.
            _syncing = true;
            switch (tb.Tag as string)
            {
                case "cols":
                    value = Math.Max(1, Math.Min(20, value));
                    SlCols.Value = value;
                    break;
                case "rows":
                    value = Math.Max(1, Math.Min(20, value));
                    SlRows.Value = value;
                    break;
                case "layers":
                    value = Math.Max(1, Math.Min(20, value));
                    SlLayers.Value = value;
                    break;
                case "points":
                    value = Math.Max(4, Math.Min(500, value));
                    SlPoints.Value = value;
                    break;
                case "spacing":
                    value = Math.Max(8, Math.Min(120, value));
                    SlSpacing.Value = value;
                    break;
                case "sphere":
                    value = Math.Max(2, Math.Min(40, value));
                    SlSphere.Value = value;
                    break;
                case "overall":
                    value = Math.Max(80, Math.Min(600, value));
                    SlOverall.Value = value;
                    break;
                case "seed":
                    value = Math.Max(0, Math.Min(999, value));
                    SlSeed.Value = value;
                    break;
            }
            _syncing = false;
            OnParamChanged(sender, e);
        }

        /// <summary>
        /// Reads every control into the working copy. A combo with no selection (-1) maps to the
        /// first enum value, slider doubles are truncated to int, and Normalize runs last on the
        /// combined values.
        /// </summary>
        private void SyncFromUi()
        {
            _working.Kind = (LatticeKind)Math.Max(0, CbKind.SelectedIndex);
            _working.Columns = (int)SlCols.Value;
            _working.Rows = (int)SlRows.Value;
            _working.Layers = (int)SlLayers.Value;
            _working.PointCount = (int)SlPoints.Value;
            _working.SpacingPt = (float)SlSpacing.Value;
            _working.SphereRadiusPt = (float)SlSphere.Value;
            _working.OverallSizePt = (float)SlOverall.Value;
            _working.ColorPreset = (LatticeColorPreset)Math.Max(0, CbColor.SelectedIndex);
            _working.RandomSeed = (int)SlSeed.Value;

            _working.KeepSpheres = ChkSpheres.IsChecked == true;
            _working.KeepSticks = ChkSticks.IsChecked == true;
            _working.ShowBoundingBox = ChkBox.IsChecked == true;
            _working.LivePreview = ChkPreview.IsChecked == true;
            _working.FastMode = ChkFast.IsChecked == true;
            _working.Normalize();
        }

        /// <summary>
        /// Cols, rows and layers are editable for the five grid kinds and for the radial kind. The
        /// point count is editable for every kind outside the five grid kinds, so the radial kind
        /// enables both groups.
        /// </summary>
        private void UpdateGridEnabled()
        {
            LatticeKind k = _working.Kind;
            bool grid = k == LatticeKind.SimpleCubic || k == LatticeKind.FaceCenteredCubic ||
                        k == LatticeKind.BodyCenteredCubic || k == LatticeKind.HexagonalClosePacked ||
                        k == LatticeKind.BaseCenteredCubic;
            bool radial = k == LatticeKind.RadialLattice;
            bool pointBased = k == LatticeKind.SpiralArray || k == LatticeKind.UniformSurfacePoints ||
                              k == LatticeKind.GoldenLattice;

            SlCols.IsEnabled = TxtCols.IsEnabled = grid || radial;
            SlRows.IsEnabled = TxtRows.IsEnabled = grid || radial;
            SlLayers.IsEnabled = TxtLayers.IsEnabled = grid || radial;
            SlPoints.IsEnabled = TxtPoints.IsEnabled = pointBased || !grid;
        }

        /// <summary>
        /// Refreshes the working copy, asks LatticeGeometry for the atom count and shows it; for
        /// kinds sized by grid dimensions the count also becomes PointCount.
        /// </summary>
        private void UpdateEstimate()
        {
            SyncFromUi();
            int count = LatticeGeometry.EstimateAtomCount(_working);
            TxtEstimate.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                "预计原子数：{0}，可单独保留球或棍", count);

            if (_working.UsesGridDimensions())
                _working.PointCount = count;

            // The points slider follows the estimate under the guard. An estimate above its
            // Maximum shows as the Maximum, so the slider can read lower than the count shown in
            // the label.
            _syncing = true;
            SlPoints.Value = Clamp(SlPoints, Math.Min(count, (int)SlPoints.Maximum));
            TxtPoints.Text = ((int)SlPoints.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            _syncing = false;
        }

        /// <summary>
        /// SyncFromUi must run before UpdateGridEnabled, because that method reads Kind from the
        /// working copy.
        /// </summary>
        private void OnParamChanged(object sender, RoutedEventArgs e)
        {
            if (_syncing) return;
            SyncFromUi();
            UpdateGridEnabled();
            UpdateEstimate();
            if (_working.LivePreview)
                RefreshPreview();
        }

        /// <summary>
        /// This handler is not guarded by _syncing. It shows or collapses the preview panel from
        /// the checkbox and draws only when the preview is turned on.
        /// </summary>
        private void OnPreviewToggle(object sender, RoutedEventArgs e)
        {
            SyncFromUi();
            PreviewPanel.Visibility = _working.LivePreview ? Visibility.Visible : Visibility.Collapsed;
            if (_working.LivePreview)
                RefreshPreview();
        }

        /// <summary>
        /// Draws on a white 280 by 280 canvas with antialiasing, inside an 8-pixel margin that
        /// leaves a 264 by 264 area. It then converts the result for the WPF image, and the GDI+
        /// bitmap is disposed once converted.
        /// </summary>
        private void RefreshPreview()
        {
            const int size = 280;
            using (Bitmap bmp = new Bitmap(size, size, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    RectangleF bounds = new RectangleF(8, 8, size - 16, size - 16);
                    LatticeGeometry.DrawPreview(g, bounds, _working);
                }
                ImgPreview.Source = ToBitmapSource(bmp);
            }
        }

        /// <summary>
        /// Encodes the bitmap as PNG in memory and decodes it as a WPF image. The position is
        /// rewound so the decoder reads from the start. OnLoad makes EndInit read the whole stream,
        /// so the stream can be disposed on return, and Freeze makes the image read-only and usable
        /// across threads.
        /// </summary>
        private static BitmapSource ToBitmapSource(Bitmap bitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = ms;
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }

        /// <summary>
        /// Refuses to finish when neither spheres nor sticks are kept. Otherwise it publishes a
        /// normalized clone, so later edits to the working copy cannot reach the caller, and closes
        /// with a true result.
        /// </summary>
        private void BtnGenerate_OnClick(object sender, RoutedEventArgs e)
        {
            SyncFromUi();
            if (!_working.KeepSpheres && !_working.KeepSticks)
            {
                System.Windows.MessageBox.Show("请至少勾选「保留球」或「保留棍」。", "FireLorvara", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            UserOptions = _working.Clone();
            UserOptions.Normalize();
            DialogResult = true;
            Close();
        }
    }
}
