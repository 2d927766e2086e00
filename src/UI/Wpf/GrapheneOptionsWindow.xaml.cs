/*
 * Lets the user edit graphene drawing options in a dialog and hands them back through UserOptions.
 * A working copy of the options is changed by the slider, text box, radio button and color
 * controls, and each change redraws a GDI+ bitmap preview that is converted into a WPF image.
 * Every handler shares the _syncingValues flag, so writes that the code itself makes to sliders
 * and text boxes do not re-enter their own change handlers. UserOptions starts as a clone taken at
 * construction and is replaced only when Generate is pressed, which also sets DialogResult to true
 * and closes the window.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using EVNERIA.Services.Cif;
using EVNERIA.Services.Graphene;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;

namespace EVNERIA.UI.Wpf
{
    internal partial class GrapheneOptionsWindow : Window
    {
        /// <summary>
        /// Six fixed swatches shared by the sphere and rod pickers; a clicked swatch's string is
        /// stored unchanged in the options.
        /// </summary>
        private static readonly string[] PresetHex = { "#E74C3C", "#F1C40F", "#2ECC71", "#1ABC9C", "#3498DB", "#9B59B6" };
        private readonly Microsoft.Office.Interop.PowerPoint.Application _pptApp;
        /// <summary>
        /// Mutable copy that all handlers edit; callers only ever get clones of it.
        /// </summary>
        private GrapheneOptions _working;
        /// <summary>
        /// Raised while code writes control values, so that slider, text and mode handlers ignore
        /// those writes instead of feeding them back into _working.
        /// </summary>
        private bool _syncingValues;

        public GrapheneOptions UserOptions { get; private set; }

        public GrapheneOptionsWindow(GrapheneOptions initial, Microsoft.Office.Interop.PowerPoint.Application pptApp)
        {
            InitializeComponent();
            _pptApp = pptApp;
            // Cloning keeps edits off the caller's object; with null input the stored style or the
            // defaults are used.
            _working = initial?.Clone() ?? GrapheneStyleStore.LoadOrDefault();
            _working.Normalize();
            // Initial snapshot, so a caller reading UserOptions after the dialog is cancelled gets
            // the normalized starting options rather than null.
            UserOptions = _working.Clone();

            RbPlanar.IsChecked = _working.Mode == GrapheneDisplayMode.Planar;
            RbThreeD.IsChecked = _working.Mode == GrapheneDisplayMode.ThreeD;
            // Each slider and text pair gets a clamped range, e.g. typing 25 into TxtCols is
            // stored and shown as 20.
            BindInt(SlCols, TxtCols, 1, 20, SyncFromUi);
            BindInt(SlRows, TxtRows, 1, 20, SyncFromUi);
            BindInt(SlEdge, TxtEdge, 10, 200, SyncFromUi);
            BindInt(SlAtomR, TxtAtomR, 2, 50, SyncFromUi);
            BindInt(SlBondW, TxtBondW, 1, 20, SyncFromUi);
            BindInt(SlTilt, TxtTilt, 0, 75, SyncFromUi);

            // Runs with _syncingValues raised, so loading stored values into the sliders does not
            // call SyncFromUi or redraw.
            SetSliderValuesFromWorking();
            BuildPresetButtons(SpherePresetPanel, true);
            BuildPresetButtons(RodPresetPanel, false);
            UpdateColorUi(true);
            UpdateColorUi(false);
            DrawPreviewGrid();
            RefreshPreview();
        }

        private void SetSliderValuesFromWorking()
        {
            _syncingValues = true;
            SlCols.Value = _working.HexColumns;
            SlRows.Value = _working.HexRows;
            // Only the display is rounded: an edge of 42.6 pt shows as 43, and _working keeps 42.6
            // until a slider change or Generate's SyncFromUi writes 43 back.
            SlEdge.Value = (int)Math.Round(_working.HexEdgeLengthPt);
            SlAtomR.Value = (int)Math.Round(_working.AtomRadiusPt);
            SlBondW.Value = (int)Math.Round(_working.BondWidthPt);
            SlTilt.Value = (int)Math.Round(_working.TiltAngleDeg);
            TxtCols.Text = _working.HexColumns.ToString(CultureInfo.InvariantCulture);
            TxtRows.Text = _working.HexRows.ToString(CultureInfo.InvariantCulture);
            TxtEdge.Text = ((int)Math.Round(_working.HexEdgeLengthPt)).ToString(CultureInfo.InvariantCulture);
            TxtAtomR.Text = ((int)Math.Round(_working.AtomRadiusPt)).ToString(CultureInfo.InvariantCulture);
            TxtBondW.Text = ((int)Math.Round(_working.BondWidthPt)).ToString(CultureInfo.InvariantCulture);
            TxtTilt.Text = ((int)Math.Round(_working.TiltAngleDeg)).ToString(CultureInfo.InvariantCulture);
            _syncingValues = false;
        }

        private void BuildPresetButtons(System.Windows.Controls.Panel panel, bool sphere)
        {
            panel.Children.Clear();
            foreach (string hex in PresetHex)
            {
                // The gray fallback only appears if a preset string fails to parse.
                MediaColor color = ElementPalette.ParseHex(hex, MediaColors.Gray);
                var btn = new Button
                {
                    Style = (Style)FindResource("PresetColorBtn"),
                    Background = new System.Windows.Media.SolidColorBrush(color),
                    Tag = hex
                };
                // The lambda captures this iteration's hex and sphere, so each button writes its
                // own swatch into the matching color.
                btn.Click += (_, __) =>
                {
                    if (sphere) _working.SphereColorHex = hex;
                    else _working.RodColorHex = hex;
                    UpdateColorUi(sphere);
                    RefreshPreview();
                };
                panel.Children.Add(btn);
            }
        }

        private void UpdateColorUi(bool sphere)
        {
            if (sphere)
            {
                // The fallback color is shown when the stored hex cannot be parsed, while the text
                // box still shows the raw stored string.
                MediaColor mc = ElementPalette.ParseHex(_working.SphereColorHex, MediaColor.FromRgb(0x6D, 0x8F, 0xC9));
                SphereColorPreview.Background = new System.Windows.Media.SolidColorBrush(mc);
                TxtSphereHex.Text = _working.SphereColorHex;
            }
            else
            {
                MediaColor mc = ElementPalette.ParseHex(_working.RodColorHex, MediaColor.FromRgb(0x7C, 0x84, 0x8D));
                RodColorPreview.Background = new System.Windows.Media.SolidColorBrush(mc);
                TxtRodHex.Text = _working.RodColorHex;
            }
        }

        private void DrawPreviewGrid()
        {
            PreviewGridCanvas.Children.Clear();
            // Dashed center cross meeting at 180,180, the midpoint of a 360-unit canvas.
            var dash = new System.Windows.Media.DoubleCollection(new[] { 4d, 4d });
            var vline = new System.Windows.Shapes.Line
            {
                X1 = 180, Y1 = 0, X2 = 180, Y2 = 360,
                Stroke = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(0xE5, 0xE7, 0xEB)),
                StrokeThickness = 1,
                StrokeDashArray = dash
            };
            var hline = new System.Windows.Shapes.Line
            {
                X1 = 0, Y1 = 180, X2 = 360, Y2 = 180,
                Stroke = new System.Windows.Media.SolidColorBrush(MediaColor.FromRgb(0xE5, 0xE7, 0xEB)),
                StrokeThickness = 1,
                StrokeDashArray = dash
            };
            PreviewGridCanvas.Children.Add(vline);
            PreviewGridCanvas.Children.Add(hline);
        }

        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            // The null check covers mode events that arrive before _working is assigned, such as
            // during window initialization.
            if (_syncingValues || _working == null) return;
            _working.Mode = RbThreeD.IsChecked == true ? GrapheneDisplayMode.ThreeD : GrapheneDisplayMode.Planar;
            RefreshPreview();
        }

        private void SyncFromUi()
        {
            if (_syncingValues) return;
            // All six sliders are read together, so a change on any one control rewrites every
            // numeric option from the current slider values.
            _working.HexColumns = (int)SlCols.Value;
            _working.HexRows = (int)SlRows.Value;
            _working.HexEdgeLengthPt = (float)SlEdge.Value;
            _working.AtomRadiusPt = (float)SlAtomR.Value;
            _working.BondWidthPt = (float)SlBondW.Value;
            _working.TiltAngleDeg = (float)SlTilt.Value;
            RefreshPreview();
        }

        private void BindInt(Slider slider, TextBox textBox, int min, int max, Action onChanged)
        {
            // The text is written under the flag, and onChanged then runs with the flag cleared so
            // that SyncFromUi is not skipped.
            slider.ValueChanged += (_, __) =>
            {
                if (_syncingValues) return;
                _syncingValues = true;
                textBox.Text = ((int)slider.Value).ToString(CultureInfo.InvariantCulture);
                _syncingValues = false;
                onChanged();
            };

            // Typed text is applied only on losing focus or on Enter, so a partial entry such as 1
            // on the way to 15 is never committed.
            textBox.LostFocus += (_, __) => SyncTextToSlider(textBox, slider, min, max, onChanged);
            textBox.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter) SyncTextToSlider(textBox, slider, min, max, onChanged);
            };
        }

        private void SyncTextToSlider(TextBox textBox, Slider slider, int min, int max, Action onChanged)
        {
            if (_syncingValues) return;
            // Unparsable text falls back to the slider's value, and the result is clamped, e.g.
            // with a range of 10 to 200 an input of 5 becomes 10.
            if (!int.TryParse(textBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
            {
                v = (int)slider.Value;
            }
            v = Math.Max(min, Math.Min(max, v));
            // The flag stops the slider's ValueChanged handler from rewriting the text and calling
            // onChanged again, so onChanged runs once below.
            _syncingValues = true;
            slider.Value = v;
            textBox.Text = v.ToString(CultureInfo.InvariantCulture);
            _syncingValues = false;
            onChanged();
        }

        private void RefreshPreview()
        {
            // Renders at 320x320 with an 8-pixel margin, giving a 304x304 drawing area; the bitmap
            // is disposed after conversion.
            using (var bmp = new Bitmap(320, 320, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(System.Drawing.Color.White);
                    g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    var canvas = new RectangleF(8, 8, 304, 304);
                    GrapheneGeometry.DrawPreview(g, canvas, _working);
                }
                ImgPreview.Source = ToBitmapSource(bmp);
            }
        }

        private static System.Windows.Media.Imaging.BitmapSource ToBitmapSource(Bitmap bitmap)
        {
            // Encodes to PNG in memory. OnLoad caching reads the whole stream during EndInit, so
            // the stream can be disposed afterwards, and Freeze makes the image read-only and
            // usable across threads.
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Png);
                ms.Position = 0;
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                img.StreamSource = ms;
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.EndInit();
                img.Freeze();
                return img;
            }
        }

        private void SphereColorPreview_OnClick(object sender, MouseButtonEventArgs e)
        {
            PickColor(sphere: true);
        }

        private void RodColorPreview_OnClick(object sender, MouseButtonEventArgs e)
        {
            PickColor(sphere: false);
        }

        private void PickColor(bool sphere)
        {
            MediaColor cur = ElementPalette.ParseHex(sphere ? _working.SphereColorHex : _working.RodColorHex, MediaColors.Gray);
            // Packs the color as an OLE value with red in the low byte, e.g. R=0x10, G=0x20,
            // B=0x30 gives 0x302010; ColorTranslator.FromOle reverses this packing below.
            int oleRgb = cur.R | (cur.G << 8) | (cur.B << 16);
            using (var dlg = new OfficeLikeColorPickerForm(_pptApp, oleRgb))
            {
                // Cancelling the picker leaves both the options and the UI unchanged.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                System.Drawing.Color drawingColor = System.Drawing.ColorTranslator.FromOle(dlg.SelectedOleRgb);
                string hex = ElementPalette.ColorToHex(MediaColor.FromRgb(drawingColor.R, drawingColor.G, drawingColor.B));
                if (sphere) _working.SphereColorHex = hex;
                else _working.RodColorHex = hex;
                UpdateColorUi(sphere);
                RefreshPreview();
            }
        }

        private void TxtSphereHex_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // The raw text is stored and Normalize runs before the display refresh, so the box
            // then shows the value as Normalize leaves it.
            _working.SphereColorHex = TxtSphereHex.Text.Trim();
            _working.Normalize();
            UpdateColorUi(true);
            RefreshPreview();
        }

        private void TxtRodHex_OnLostFocus(object sender, RoutedEventArgs e)
        {
            _working.RodColorHex = TxtRodHex.Text.Trim();
            _working.Normalize();
            UpdateColorUi(false);
            RefreshPreview();
        }

        private void BtnGenerate_OnClick(object sender, RoutedEventArgs e)
        {
            // Re-reads the sliders and the radio buttons so the snapshot matches the controls;
            // this also replaces fractional stored values with the rounded slider values.
            SyncFromUi();
            _working.Mode = RbThreeD.IsChecked == true ? GrapheneDisplayMode.ThreeD : GrapheneDisplayMode.Planar;
            _working.Normalize();
            // Cloning keeps the returned object separate from _working.
            UserOptions = _working.Clone();
            // This is the only path that sets DialogResult to true.
            DialogResult = true;
            Close();
        }
    }
}
