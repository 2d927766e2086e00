/*
 * Lets the user edit a porous-sphere options object and shows a live preview of it. The
 * constructor clones the incoming options into a private working copy and binds each slider to a
 * text box. Every control change funnels through SyncFromUi, SyncSeedUi or SyncBuildModeUi into
 * that copy and then redraws the preview. The _syncingValues flag is shared by all handlers: it is
 * raised whenever code writes to the controls, so those writes do not feed back into the copy.
 * Only the Generate button publishes a clone of the copy through UserOptions and closes with a
 * true DialogResult.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using EVNERIA.Services.Cif;
using EVNERIA.Services.PorousSphere;

namespace EVNERIA.UI.Wpf
{
    internal partial class PorousSphereOptionsWindow : Window
    {
        /// <summary>
        /// Used only to hand to the color picker dialog in BtnPickColor_Click.
        /// </summary>
        private readonly Microsoft.Office.Interop.PowerPoint.Application _pptApp;
        /// <summary>
        /// Mutable copy that all handlers write into; callers never see it directly, only clones of
        /// it.
        /// </summary>
        private PorousSphereOptions _working;
        /// <summary>
        /// Re-entrancy guard: while true, slider, text and checkbox handlers return at once instead
        /// of writing back into _working.
        /// </summary>
        private bool _syncingValues;
        /// <summary>
        /// One swatch button is created per entry in BuildPresetButtons, in this order.
        /// </summary>
        private static readonly string[] PresetHex =
        {
            "#4A90D9", "#3498DB", "#5DADE2", "#7FB3D5", "#85C1E9", "#AED6F1"
        };

        /// <summary>
        /// Holds a clone, so the caller's result is unaffected by later edits to _working.
        /// </summary>
        public PorousSphereOptions UserOptions { get; private set; }

        public PorousSphereOptionsWindow(PorousSphereOptions initial, Microsoft.Office.Interop.PowerPoint.Application pptApp)
        {
            InitializeComponent();
            _pptApp = pptApp;
            // Cloning keeps the caller's object from being changed by the dialog; a null initial
            // falls back to PorousSphereStyleStore.LoadOrDefault().
            _working = initial?.Clone() ?? PorousSphereStyleStore.LoadOrDefault();
            _working.Normalize();
            // Set before any edits, so a cancelled dialog still exposes the normalized starting
            // values.
            UserOptions = _working.Clone();

            // The handlers are attached before the controls are filled, which is why
            // SetSliderValuesFromWorking must raise _syncingValues. The min/max given here only
            // clamp typed text, not the sliders themselves.
            BindInt(SlDiameter, TxtDiameter, 80, 420, SyncFromUi);
            BindInt(SlSubdivision, TxtSubdivision, 0, 3, SyncFromUi);
            BindInt(SlUnitFill, TxtUnitFill, 45, 110, SyncFromUi);
            BindInt(SlInnerHole, TxtInnerHole, 8, 65, SyncFromUi);
            BindInt(SlStarDepth, TxtStarDepth, 12, 72, SyncFromUi);
            BindInt(SlCornerRound, TxtCornerRound, 0, 40, SyncFromUi);
            BindInt(SlPoreCount, TxtPoreCount, 4, 72, SyncFromUi);
            BindInt(SlPoreSize, TxtPoreSize, 4, 22, SyncFromUi);
            BindInt(SlScaleMin, TxtScaleMin, 35, 150, SyncFromUi);
            BindInt(SlScaleMax, TxtScaleMax, 50, 200, SyncFromUi);
            BindInt(SlSeed, TxtSeed, 0, 9999, SyncFromUi);
            BindInt(SlTransparency, TxtTransparency, 0, 60, SyncFromUi);

            CbRandomRotation.Checked += (_, __) => SyncFromUi();
            CbRandomRotation.Unchecked += (_, __) => SyncFromUi();
            CbFixedSeed.Checked += (_, __) => SyncSeedUi();
            CbFixedSeed.Unchecked += (_, __) => SyncSeedUi();
            CbApplyThreeD.Checked += (_, __) => SyncFromUi();
            CbApplyThreeD.Unchecked += (_, __) => SyncFromUi();
            CbOutputFront.Checked += (_, __) => SyncFromUi();
            CbOutputFront.Unchecked += (_, __) => SyncFromUi();
            CbOutputTop.Checked += (_, __) => SyncFromUi();
            CbOutputTop.Unchecked += (_, __) => SyncFromUi();
            CbBuildMode.SelectionChanged += (_, __) => SyncBuildModeUi();

            // Initial fill order: values first, then swatches, then seed enablement (which also
            // redraws), then a final redraw.
            SetSliderValuesFromWorking();
            BuildPresetButtons();
            SyncSeedUi();
            RefreshPreview();
        }

        private void SetSliderValuesFromWorking()
        {
            // Without the guard, the first assignment below would fire SyncFromUi. That call reads
            // every slider, most still unset, and would overwrite the rest of _working before it
            // is copied into the controls.
            _syncingValues = true;
            SlDiameter.Value = Math.Round(_working.DiameterPt);
            SlSubdivision.Value = _working.SubdivisionLevel;
            SlUnitFill.Value = Math.Round(_working.UnitFillPercent);
            SlInnerHole.Value = Math.Round(_working.InnerHolePercent);
            SlStarDepth.Value = Math.Round(_working.StarPointDepth);
            SlCornerRound.Value = Math.Round(_working.CornerRoundPercent);
            SlPoreCount.Value = _working.PoreCount;
            SlPoreSize.Value = Math.Round(_working.PoreSizePercent);
            // Scale factors are stored as fractions but shown as percent, so 0.75 becomes slider
            // value 75.
            SlScaleMin.Value = Math.Round(_working.ScaleMin * 100f);
            SlScaleMax.Value = Math.Round(_working.ScaleMax * 100f);
            SlSeed.Value = _working.RandomSeed;
            SlTransparency.Value = Math.Round(_working.FillTransparencyPercent);

            TxtDiameter.Text = ((int)Math.Round(_working.DiameterPt)).ToString(CultureInfo.InvariantCulture);
            TxtSubdivision.Text = _working.SubdivisionLevel.ToString(CultureInfo.InvariantCulture);
            TxtUnitFill.Text = ((int)Math.Round(_working.UnitFillPercent)).ToString(CultureInfo.InvariantCulture);
            TxtInnerHole.Text = ((int)Math.Round(_working.InnerHolePercent)).ToString(CultureInfo.InvariantCulture);
            TxtStarDepth.Text = ((int)Math.Round(_working.StarPointDepth)).ToString(CultureInfo.InvariantCulture);
            TxtCornerRound.Text = ((int)Math.Round(_working.CornerRoundPercent)).ToString(CultureInfo.InvariantCulture);
            TxtPoreCount.Text = _working.PoreCount.ToString(CultureInfo.InvariantCulture);
            TxtPoreSize.Text = ((int)Math.Round(_working.PoreSizePercent)).ToString(CultureInfo.InvariantCulture);
            TxtScaleMin.Text = ((int)Math.Round(_working.ScaleMin * 100f)).ToString(CultureInfo.InvariantCulture);
            TxtScaleMax.Text = ((int)Math.Round(_working.ScaleMax * 100f)).ToString(CultureInfo.InvariantCulture);
            TxtSeed.Text = _working.RandomSeed.ToString(CultureInfo.InvariantCulture);
            TxtTransparency.Text = ((int)Math.Round(_working.FillTransparencyPercent)).ToString(CultureInfo.InvariantCulture);

            CbRandomRotation.IsChecked = _working.RandomRotation;
            CbFixedSeed.IsChecked = _working.UseFixedSeed;
            CbApplyThreeD.IsChecked = _working.ApplyThreeDSphere;
            CbOutputFront.IsChecked = _working.OutputFrontView;
            CbOutputTop.IsChecked = _working.OutputTopView;
            // Index 1 means DiskSubtract; every other build mode maps to index 0.
            CbBuildMode.SelectedIndex = _working.BuildMode == PorousSphereBuildMode.DiskSubtract ? 1 : 0;
            _syncingValues = false;
            // Called after the guard is cleared, because the SelectedIndex change above was
            // suppressed; this applies the panel visibility and redraws.
            SyncBuildModeUi();
        }

        private void SyncBuildModeUi()
        {
            if (_syncingValues)
                return;

            // Any index other than 1, including -1 for no selection, selects SphereStitch. Only
            // one of the two panels is shown, matching the mode.
            _working.BuildMode = CbBuildMode.SelectedIndex == 1 ? PorousSphereBuildMode.DiskSubtract : PorousSphereBuildMode.SphereStitch;
            var isStitch = _working.BuildMode == PorousSphereBuildMode.SphereStitch;
            StitchPanel.Visibility = isStitch ? Visibility.Visible : Visibility.Collapsed;
            DiskPanel.Visibility = isStitch ? Visibility.Collapsed : Visibility.Visible;
            RefreshPreview();
        }

        private void BuildPresetButtons()
        {
            ColorPresetPanel.Children.Clear();
            foreach (var hex in PresetHex)
            {
                var color = ElementPalette.ParseHex(hex, System.Windows.Media.Colors.Gray);
                var btn = new Button
                {
                    Style = (Style)FindResource("PresetColorBtn"),
                    Background = new SolidColorBrush(color),
                    Tag = hex
                };
                btn.Click += (_, __) =>
                {
                    // The captured hex from this loop iteration becomes the fill color directly;
                    // no slider or text sync is needed.
                    _working.FillColorHex = hex;
                    RefreshPreview();
                };
                ColorPresetPanel.Children.Add(btn);
            }
        }

        private void SyncSeedUi()
        {
            if (_syncingValues)
                return;
            // Only the seed flag and the enabled state of the seed slider and text box change
            // here; other fields are not re-read.
            _working.UseFixedSeed = CbFixedSeed.IsChecked == true;
            SlSeed.IsEnabled = _working.UseFixedSeed;
            TxtSeed.IsEnabled = _working.UseFixedSeed;
            RefreshPreview();
        }

        private void SyncFromUi()
        {
            if (_syncingValues)
                return;
            // Reads the sliders, not the text boxes; typed text reaches _worked values only after
            // SyncTextToSlider copies it into a slider.
            _working.DiameterPt = (float)SlDiameter.Value;
            _working.SubdivisionLevel = (int)SlSubdivision.Value;
            _working.UnitFillPercent = (float)SlUnitFill.Value;
            _working.InnerHolePercent = (float)SlInnerHole.Value;
            _working.StarPointDepth = (float)SlStarDepth.Value;
            _working.CornerRoundPercent = (float)SlCornerRound.Value;
            _working.PoreCount = (int)SlPoreCount.Value;
            _working.PoreSizePercent = (float)SlPoreSize.Value;
            // Percent back to fraction: slider 75 becomes 0.75.
            _working.ScaleMin = (float)SlScaleMin.Value / 100f;
            _working.ScaleMax = (float)SlScaleMax.Value / 100f;
            _working.RandomSeed = (int)SlSeed.Value;
            _working.FillTransparencyPercent = (float)SlTransparency.Value;
            _working.RandomRotation = CbRandomRotation.IsChecked == true;
            _working.UseFixedSeed = CbFixedSeed.IsChecked == true;
            _working.ApplyThreeDSphere = CbApplyThreeD.IsChecked == true;
            _working.OutputFrontView = CbOutputFront.IsChecked == true;
            _working.OutputTopView = CbOutputTop.IsChecked == true;
            _working.BuildMode = CbBuildMode.SelectedIndex == 1 ? PorousSphereBuildMode.DiskSubtract : PorousSphereBuildMode.SphereStitch;
            // Applies the options object's own rules to the combined values before the preview
            // draws them.
            _working.Normalize();
            RefreshPreview();
        }

        private void BindInt(Slider slider, TextBox textBox, int min, int max, Action onChanged)
        {
            slider.ValueChanged += (_, __) =>
            {
                if (_syncingValues)
                    return;
                // The flag is raised while mirroring the value into the text box, then cleared
                // before onChanged so the options sync is not suppressed.
                _syncingValues = true;
                textBox.Text = ((int)slider.Value).ToString(CultureInfo.InvariantCulture);
                _syncingValues = false;
                onChanged();
            };
            // Typed values commit on focus loss or Return, not on every keystroke.
            textBox.LostFocus += (_, __) => SyncTextToSlider(textBox, slider, min, max, onChanged);
            textBox.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Return)
                    SyncTextToSlider(textBox, slider, min, max, onChanged);
            };
        }

        private void SyncTextToSlider(TextBox textBox, Slider slider, int min, int max, Action onChanged)
        {
            if (_syncingValues)
                return;
            // Unparseable text falls back to the current slider value. For example, "abc" reverts
            // to the slider value, and "500" in the diameter box (80..420) is clamped to 420.
            if (!int.TryParse(textBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                v = (int)slider.Value;
            v = Math.Max(min, Math.Min(max, v));
            // The guard stops the slider's ValueChanged handler from rewriting the text and
            // calling onChanged a second time; onChanged then runs once below.
            _syncingValues = true;
            slider.Value = v;
            textBox.Text = v.ToString(CultureInfo.InvariantCulture);
            _syncingValues = false;
            onChanged();
        }

        private void RefreshPreview()
        {
            // A 280x280 canvas with an 8-pixel margin on every side: 8 + 264 + 8 = 280.
            using (var bmp = new System.Drawing.Bitmap(280, 280, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    var rect = new RectangleF(8f, 8f, 264f, 264f);
                    PorousSphereGeometry.DrawPreview(g, rect, _working);
                }
                PreviewImage.Source = ToBitmapSource(bmp);
            }
        }

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF image by round-tripping through PNG in memory.
        /// </summary>
        private static BitmapSource ToBitmapSource(System.Drawing.Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = ms;
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed when the using block ends.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // Freezing makes the image immutable, and therefore usable from threads other than
                // the one that created it.
                image.Freeze();
                return image;
            }
        }

        private void BtnPickColor_Click(object sender, RoutedEventArgs e)
        {
            var currentColor = ElementPalette.ParseHex(_working.FillColorHex, System.Windows.Media.Colors.Gray);
            // Packs the color as an OLE RGB value with red in the low byte and blue in the high
            // byte. For example, R=1, G=2, B=3 gives 0x030201.
            var currentOle = currentColor.R | (currentColor.G << 8) | (currentColor.B << 16);
            using (var picker = new OfficeLikeColorPickerForm(_pptApp, currentOle))
            {
                // Cancelling the picker leaves the color and the preview untouched.
                if (picker.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;
                // FromOle unpacks the same byte layout used above.
                var selected = System.Drawing.ColorTranslator.FromOle(picker.SelectedOleRgb);
                _working.FillColorHex = ElementPalette.ColorToHex(System.Windows.Media.Color.FromRgb(selected.R, selected.G, selected.B));
                _working.Normalize();
                RefreshPreview();
            }
        }

        private void BtnGenerate_Click(object sender, RoutedEventArgs e)
        {
            // Reads every control into _working once more and normalizes before validating and
            // publishing.
            SyncFromUi();
            // The check reads the checkboxes directly. Generating requires at least one output
            // view; otherwise the dialog stays open after the message.
            if (CbOutputFront.IsChecked != true && CbOutputTop.IsChecked != true)
            {
                System.Windows.MessageBox.Show(
                    this,
                    "请至少勾选「正交正视」或「顶视」之一。",
                    "多孔球",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            // Publishes a clone of the working copy; DialogResult must be set before Close so the
            // caller sees true.
            UserOptions = _working.Clone();
            DialogResult = true;
            Close();
        }
    }
}
