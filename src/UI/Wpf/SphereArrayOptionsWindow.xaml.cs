/*
 * Drives a dialog that edits a working copy of sphere array options: up to four layers of grid
 * parameters, shared layer spacing and offsets, colour, material and lighting, and a preview view
 * angle. Sliders and text boxes are bound in pairs, and every edit flows through SyncFromUi or a
 * preview handler into _working, then re-renders a 360×360 GDI+ bitmap shown in ImgPreview2D as
 * either a flat or a 3D view. The _syncingValues flag is shared by all handlers: while it is set,
 * programmatic control updates are not written back into the model. Only BtnOk_OnClick copies the
 * working state into UserOptions.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EVNERIA.Services.Cif;
using EVNERIA.Services.SphereArray;

namespace EVNERIA.UI.Wpf
{
    /// <summary>球阵列选项：配色、分层参数与 3D 预览视角。</summary>
    internal partial class SphereArrayOptionsWindow
    {
        /// <summary>
        /// Records which named preset the current view came from, so that it can be saved with the
        /// options even after the view is later adjusted by hand.
        /// </summary>
        private SphereArrayPreviewRenderer.ViewPreset _previewViewPreset = SphereArrayPreviewRenderer.ViewPreset.ObliqueTop1;

        /// <summary>
        /// Hex colours for the quick swatch buttons. They are parsed with a grey fallback when the
        /// buttons are built.
        /// </summary>
        private static readonly string[] PresetHex =
        {
            "#E74C3C", "#F1C40F", "#2ECC71", "#1ABC9C", "#3498DB", "#9B59B6", "#6D8FC9"
        };

        private readonly Microsoft.Office.Interop.PowerPoint.Application _pptApp;
        /// <summary>
        /// The mutable copy that all handlers edit. The caller's options object is never modified
        /// directly.
        /// </summary>
        private SphereArrayOptions _working;
        /// <summary>
        /// Index of the layer tab whose values the shared controls currently show. Every save and
        /// load of per-layer fields uses this index.
        /// </summary>
        private int _editLayerIndex;
        /// <summary>
        /// Re-entrancy guard. It is set while code writes to controls, so that the ValueChanged,
        /// LostFocus and SelectionChanged handlers skip writing back partial values.
        /// </summary>
        private bool _syncingValues;

        // 3D 预览视角 + 鼠标拖拽相关状态
        private SphereArrayPreviewViewState _previewView;
        /// <summary>
        /// True once the user drags, scrolls or types a view angle. It is cleared when a preset or
        /// the double-click reset is applied.
        /// </summary>
        private bool _previewViewIsCustom;
        private bool _previewDragging;
        /// <summary>
        /// Mouse position and rotations captured at button-down. Drag rotation is computed as an
        /// offset from these values, not added step by step.
        /// </summary>
        private System.Windows.Point _previewDragStart;
        private double _previewDragRotX;
        private double _previewDragRotY;

        public SphereArrayOptions UserOptions { get; private set; }

        public SphereArrayOptionsWindow(SphereArrayOptions initial, Microsoft.Office.Interop.PowerPoint.Application pptApp)
        {
            _pptApp = pptApp;
            // A null initial value falls back to the stored style or the defaults. Cloning keeps
            // edits away from the caller's object until OK.
            _working = initial?.Clone() ?? SphereArrayStyleStore.LoadOrDefault();
            _working.Normalize();
            // Gives UserOptions a valid snapshot even if the dialog is cancelled.
            UserOptions = _working.Clone();
            _previewView = _working.GetPreviewView() ?? SphereArrayPreviewRenderer.DefaultView.Clone();
            // The saved preset is a plain int. A value outside the enum falls back to ObliqueTop1
            // rather than being cast blindly.
            _previewViewPreset = Enum.IsDefined(typeof(SphereArrayPreviewRenderer.ViewPreset), _working.PreviewViewPreset)
                ? (SphereArrayPreviewRenderer.ViewPreset)_working.PreviewViewPreset
                : SphereArrayPreviewRenderer.ViewPreset.ObliqueTop1;
            _previewViewIsCustom = _working.PreviewViewIsCustom;

            _editLayerIndex = 0;
            // Set before InitializeComponent so that change events raised while XAML sets initial
            // values do not save half-built state into _working.
            _syncingValues = true;

            InitializeComponent();

            // Each pair clamps its text to the given range, for example rows and columns 1–20 and
            // the inter-layer offsets -120 to 120.
            BindInt(SlRows, TxtRows, 1, 20, SyncFromUi);
            BindInt(SlCols, TxtCols, 1, 20, SyncFromUi);
            BindInt(SlSize, TxtSize, 4, 120, SyncFromUi);
            BindInt(SlRowGap, TxtRowGap, 0, 120, SyncFromUi);
            BindInt(SlColGap, TxtColGap, 0, 120, SyncFromUi);
            BindInt(SlLayerH, TxtLayerH, 0, 400, SyncFromUi);
            BindInt(SlUniformGap, TxtUniformGap, 0, 200, SyncFromUi);
            BindInt(SlInterLayerX, TxtInterLayerX, -120, 120, SyncFromUi);
            BindInt(SlInterLayerY, TxtInterLayerY, -120, 120, SyncFromUi);

            SetLayerCountUi(_working.LayerCount);
            LayerTabs.SelectedIndex = 0;

            BuildPresetButtons();
            BuildViewPresetButtons();
            LoadLayerToUi(0);
            WirePreviewInteraction();

            // LoadViewToUi returns early while the guard is set, so it has to run after the guard
            // is cleared.
            _syncingValues = false;
            LoadViewToUi();

            // 首次刷新预览放在窗口加载完成之后。
            Loaded += OnWindowLoaded;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Unhooks itself so the first preview render happens once, even if Loaded is raised
            // again.
            Loaded -= OnWindowLoaded;
            if (ChkLive3D != null) ChkLive3D.IsChecked = _working.LivePreview3D;
            UpdatePreviewMode();
            RefreshPreview();
        }

        /// <summary>
        /// Links a slider and its text box both ways. Moving the slider writes the rounded integer
        /// into the text. Leaving the text box clamps a parsed value into [min, max] and sets the
        /// slider, which raises ValueChanged again. For example, typing 35 with max 20 sets the
        /// slider to 20 and rewrites the text to "20". Text that does not parse leaves the slider
        /// unchanged.
        /// </summary>
        private void BindInt(Slider slider, TextBox textBox, int min, int max, Action sync)
        {
            slider.Minimum = min;
            slider.Maximum = max;
            slider.TickFrequency = 1;
            slider.ValueChanged += (_, __) =>
            {
                if (_syncingValues) return;
                textBox.Text = ((int)Math.Round(slider.Value)).ToString(CultureInfo.InvariantCulture);
                sync();
            };
            textBox.LostFocus += (_, __) =>
            {
                if (_syncingValues) return;
                if (int.TryParse(textBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v))
                    slider.Value = Math.Max(min, Math.Min(max, v));
                // Runs even when parsing fails, so SaveUiToLayer falls back to the layer's current
                // value for that field.
                sync();
            };
        }

        /// <summary>
        /// Clamps the count to 1–4, updates the four toggle buttons and hides tabs beyond the
        /// count. If the tab being edited becomes hidden, selection moves to the last visible tab.
        /// For example, editing index 3 and choosing 2 layers moves selection to index 1.
        /// </summary>
        private void SetLayerCountUi(int count)
        {
            count = Math.Max(1, Math.Min(4, count));
            _working.LayerCount = count;
            BtnLayer1.IsChecked = count == 1;
            BtnLayer2.IsChecked = count == 2;
            BtnLayer3.IsChecked = count == 3;
            BtnLayer4.IsChecked = count == 4;

            for (int i = 0; i < LayerTabs.Items.Count; i++)
                ((TabItem)LayerTabs.Items[i]).Visibility = i < count ? Visibility.Visible : Visibility.Collapsed;

            if (_editLayerIndex >= count)
            {
                _editLayerIndex = count - 1;
                // The guard stops OnLayerTabChanged from saving the current controls into the
                // newly selected layer.
                _syncingValues = true;
                LayerTabs.SelectedIndex = _editLayerIndex;
                _syncingValues = false;
            }
        }

        /// <summary>
        /// Copies one layer's values, plus the values shared across layers, into sliders and text
        /// boxes under the guard. The index is clamped to 0–3 to match the four layer slots, and
        /// material and lighting indices are clamped to the items the combo boxes hold.
        /// </summary>
        private void LoadLayerToUi(int layerIndex)
        {
            _working.EnsureLayerSlots();
            layerIndex = Math.Max(0, Math.Min(3, layerIndex));
            _syncingValues = true;
            var p = _working.Layers[layerIndex];
            SlRows.Value = p.Rows;
            SlCols.Value = p.Cols;
            SlSize.Value = (int)Math.Round(p.SphereSizePt);
            SlRowGap.Value = (int)Math.Round(p.RowSpacingPt);
            SlColGap.Value = (int)Math.Round(p.ColSpacingPt);
            SlLayerH.Value = (int)Math.Round(p.BaseHeightFromBottomPt);
            TxtRows.Text = p.Rows.ToString(CultureInfo.InvariantCulture);
            TxtCols.Text = p.Cols.ToString(CultureInfo.InvariantCulture);
            TxtSize.Text = ((int)Math.Round(p.SphereSizePt)).ToString(CultureInfo.InvariantCulture);
            TxtRowGap.Text = ((int)Math.Round(p.RowSpacingPt)).ToString(CultureInfo.InvariantCulture);
            TxtColGap.Text = ((int)Math.Round(p.ColSpacingPt)).ToString(CultureInfo.InvariantCulture);
            TxtLayerH.Text = ((int)Math.Round(p.BaseHeightFromBottomPt)).ToString(CultureInfo.InvariantCulture);
            SlUniformGap.Value = (int)Math.Round(_working.UniformLayerSpacingPt);
            TxtUniformGap.Text = ((int)Math.Round(_working.UniformLayerSpacingPt)).ToString(CultureInfo.InvariantCulture);
            SlInterLayerX.Value = (int)Math.Round(_working.InterLayerOffsetXPt);
            TxtInterLayerX.Text = ((int)Math.Round(_working.InterLayerOffsetXPt)).ToString(CultureInfo.InvariantCulture);
            SlInterLayerY.Value = (int)Math.Round(_working.InterLayerOffsetYPt);
            TxtInterLayerY.Text = ((int)Math.Round(_working.InterLayerOffsetYPt)).ToString(CultureInfo.InvariantCulture);
            TxtColorHex.Text = p.ColorHex;
            ColorPreview.Background = new SolidColorBrush(ElementPalette.ParseHex(p.ColorHex, Colors.SteelBlue));
            if (CmbMaterial != null && CmbMaterial.Items.Count > 0)
                CmbMaterial.SelectedIndex = Math.Max(0, Math.Min(CmbMaterial.Items.Count - 1, (int)_working.Material));
            if (CmbLighting != null && CmbLighting.Items.Count > 0)
                CmbLighting.SelectedIndex = Math.Max(0, Math.Min(CmbLighting.Items.Count - 1, (int)_working.Lighting));
            _syncingValues = false;
        }

        /// <summary>
        /// Reads the shared controls back into the given layer. Text that does not parse keeps the
        /// previous value. Point sizes are truncated to int as the fallback, so 12.7 becomes 12
        /// when the text is invalid.
        /// </summary>
        private void SaveUiToLayer(int layerIndex)
        {
            _working.EnsureLayerSlots();
            layerIndex = Math.Max(0, Math.Min(3, layerIndex));
            var p = _working.Layers[layerIndex];
            p.Rows = ParseInt(TxtRows.Text, p.Rows);
            p.Cols = ParseInt(TxtCols.Text, p.Cols);
            p.SphereSizePt = ParseInt(TxtSize.Text, (int)p.SphereSizePt);
            p.RowSpacingPt = ParseInt(TxtRowGap.Text, (int)p.RowSpacingPt);
            p.ColSpacingPt = ParseInt(TxtColGap.Text, (int)p.ColSpacingPt);
            p.BaseHeightFromBottomPt = ParseInt(TxtLayerH.Text, (int)p.BaseHeightFromBottomPt);
            p.ColorHex = TxtColorHex.Text;
            p.Normalize();
        }

        private static int ParseInt(string text, int fallback) =>
            int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        /// <summary>
        /// Central handler for every bound control. It saves the current layer and the shared
        /// spacing and offsets. A uniform spacing above zero turns uniform spacing on, and zero
        /// turns it off.
        /// </summary>
        private void SyncFromUi()
        {
            if (_working == null || _syncingValues) return;
            SaveUiToLayer(_editLayerIndex);
            _working.UniformLayerSpacingPt = ParseInt(TxtUniformGap.Text, (int)_working.UniformLayerSpacingPt);
            _working.InterLayerOffsetXPt = ParseInt(TxtInterLayerX.Text, (int)_working.InterLayerOffsetXPt);
            _working.InterLayerOffsetYPt = ParseInt(TxtInterLayerY.Text, (int)_working.InterLayerOffsetYPt);
            _working.UseUniformLayerSpacing = _working.UniformLayerSpacingPt > 0;
            // This can change each layer's base height. The height controls are therefore
            // rewritten from the model under the guard, so the displayed value matches and the
            // write does not trigger another sync.
            _working.ApplyUniformLayerHeights();
            if (_working.UseUniformLayerSpacing)
            {
                _syncingValues = true;
                SlLayerH.Value = _working.Layers[_editLayerIndex].BaseHeightFromBottomPt;
                TxtLayerH.Text = ((int)Math.Round(_working.Layers[_editLayerIndex].BaseHeightFromBottomPt))
                    .ToString(CultureInfo.InvariantCulture);
                _syncingValues = false;
            }
            RefreshPreview();
        }

        private void OnLayerCountClick(object sender, RoutedEventArgs e)
        {
            if (_working == null || _syncingValues) return;
            // Saves the old layer before SetLayerCountUi can move _editLayerIndex. Otherwise edits
            // on a hidden tab would be lost.
            SaveUiToLayer(_editLayerIndex);
            var tb = (System.Windows.Controls.Primitives.ToggleButton)sender;
            int count;
            if (tb == BtnLayer1) count = 1;
            else if (tb == BtnLayer2) count = 2;
            else if (tb == BtnLayer3) count = 3;
            else if (tb == BtnLayer4) count = 4;
            else return;
            SetLayerCountUi(count);
            _working.ApplyUniformLayerHeights();
            // Reloads from the possibly changed index, so the controls show the layer that is now
            // selected.
            LoadLayerToUi(_editLayerIndex);
            RefreshPreview();
        }

        private void OnLayerTabChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also ignored before the window is loaded, because selection changes raised during
            // construction must not save the controls into layer slots.
            if (_syncingValues || !IsLoaded || LayerTabs.SelectedIndex < 0) return;
            // Saves the old tab's controls into its layer before switching the index, then loads
            // the new layer.
            SaveUiToLayer(_editLayerIndex);
            _editLayerIndex = LayerTabs.SelectedIndex;
            LoadLayerToUi(_editLayerIndex);
        }

        #region Preview interaction

        private void OnPreviewToggle(object sender, RoutedEventArgs e)
        {
            if (_working == null || _syncingValues) return;
            _working.LivePreview3D = ChkLive3D.IsChecked == true;
            UpdatePreviewMode();
            RefreshPreview();
        }

        private void WirePreviewInteraction()
        {
            if (ImgPreview2D == null) return;
            ImgPreview2D.MouseLeftButtonDown += OnPreviewImageMouseDown;
            ImgPreview2D.MouseMove += OnPreviewImageMouseMove;
            ImgPreview2D.MouseLeftButtonUp += OnPreviewImageMouseUp;
            ImgPreview2D.MouseWheel += OnPreviewImageMouseWheel;
        }

        private void OnPreviewImageMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Mouse interaction works only in live 3D mode. A second click of a double-click
            // resets the view instead of starting a drag.
            if (ChkLive3D?.IsChecked != true) return;
            if (e.ClickCount >= 2)
            {
                OnPreviewImageDoubleClick(sender, e);
                return;
            }
            _previewDragging = true;
            _previewDragStart = e.GetPosition(ImgPreview2D);
            _previewDragRotX = _previewView.RotationX;
            _previewDragRotY = _previewView.RotationY;
            // Capture keeps MouseMove and MouseUp arriving even when the pointer leaves the image
            // during a drag.
            ImgPreview2D.CaptureMouse();
        }

        private void OnPreviewImageMouseMove(object sender, MouseEventArgs e)
        {
            if (!_previewDragging || ChkLive3D?.IsChecked != true) return;
            var pos = e.GetPosition(ImgPreview2D);
            double dx = pos.X - _previewDragStart.X;
            double dy = pos.Y - _previewDragStart.Y;
            // Each pixel rotates the view by 0.65 from the start angles. Dragging 100 px right
            // adds 65 to RotationY, and dragging 40 px up (dy = -40) adds 26 to RotationX.
            _previewView.RotationY = _previewDragRotY + dx * 0.65;
            _previewView.RotationX = _previewDragRotX - dy * 0.65;
            _previewViewIsCustom = true;
            LoadViewToUi();
            // Calls RefreshPreview3D directly, skipping the Normalize and 2D fallback in
            // RefreshPreview for speed while dragging.
            RefreshPreview3D();
        }

        private void OnPreviewImageMouseUp(object sender, MouseButtonEventArgs e)
        {
            _previewDragging = false;
            ImgPreview2D.ReleaseMouseCapture();
        }

        private void OnPreviewImageMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (ChkLive3D?.IsChecked != true) return;
            // Scrolling up reduces perspective. One standard notch (Delta 120) lowers it by 2.4,
            // and the result never goes below 0.
            _previewView.Perspective = Math.Max(0, _previewView.Perspective - e.Delta * 0.02);
            _previewViewIsCustom = true;
            LoadViewToUi();
            RefreshPreview3D();
        }

        private void OnPreviewImageDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ChkLive3D?.IsChecked != true) return;
            // Loads the Reset view but records ObliqueTop1 as the preset and not custom, so saving
            // afterwards stores ObliqueTop1.
            _previewViewPreset = SphereArrayPreviewRenderer.ViewPreset.ObliqueTop1;
            _previewViewIsCustom = false;
            _previewView = SphereArrayPreviewRenderer.CreatePresetView(SphereArrayPreviewRenderer.ViewPreset.Reset);
            LoadViewToUi();
            RefreshPreview3D();
        }

        private void OnSceneChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_working == null || _syncingValues) return;
            // If a combo box is missing or has no selection, material falls back to kind 2 and
            // lighting to kind 0.
            _working.Material = (SphereArrayMaterialKind)(CmbMaterial?.SelectedIndex >= 0 ? Math.Max(0, CmbMaterial.SelectedIndex) : 2);
            _working.Lighting = (SphereArrayLightingKind)(CmbLighting?.SelectedIndex >= 0 ? Math.Max(0, CmbLighting.SelectedIndex) : 0);
            RefreshPreview();
        }

        private void UpdatePreviewMode()
        {
            bool live3d = ChkLive3D?.IsChecked == true;
            if (ImgPreview2D != null)
            {
                ImgPreview2D.Visibility = Visibility.Visible;
                ImgPreview2D.Cursor = live3d ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
            }
        }

        /// <summary>
        /// Normalizes and renders the chosen mode. Any exception while rendering turns live 3D off
        /// and falls back to the flat preview, so a failed 3D render leaves a 2D image instead of
        /// an error.
        /// </summary>
        private void RefreshPreview()
        {
            try
            {
                _working?.Normalize();
                if (ChkLive3D?.IsChecked == true) RefreshPreview3D();
                else RefreshPreview2D();
            }
            catch
            {
                if (ChkLive3D != null) ChkLive3D.IsChecked = false;
                UpdatePreviewMode();
                RefreshPreview2D();
            }
        }

        private void RefreshPreview2D()
        {
            // The bitmap and graphics are disposed after conversion. ToBitmapSource encodes to PNG
            // first, so the WPF image no longer depends on the GDI+ bitmap.
            using (var bmp = new Bitmap(360, 360))
            using (var g = Graphics.FromImage(bmp))
            {
                SphereArrayGeometry.DrawPreview(g, new Rectangle(0, 0, 360, 360), _working);
                ImgPreview2D.Source = ToBitmapSource(bmp);
            }
        }

        private void RefreshPreview3D()
        {
            // Pulls pending control edits into the current layer first, but not while controls are
            // being written programmatically or while dragging, since neither case involves layer
            // edits.
            if (!_syncingValues && !_previewDragging) SaveUiToLayer(_editLayerIndex);
            _working.Material = (SphereArrayMaterialKind)(CmbMaterial?.SelectedIndex >= 0 ? Math.Max(0, CmbMaterial.SelectedIndex) : 2);
            _working.Lighting = (SphereArrayLightingKind)(CmbLighting?.SelectedIndex >= 0 ? Math.Max(0, CmbLighting.SelectedIndex) : 0);
            _working.Normalize();
            using (var bmp = new Bitmap(360, 360))
            using (var g = Graphics.FromImage(bmp))
            {
                SphereArrayGeometry.DrawPreview3D(g, new Rectangle(0, 0, 360, 360), _working, _previewView);
                ImgPreview2D.Source = ToBitmapSource(bmp);
            }
        }

        private void BuildViewPresetButtons()
        {
            if (ViewPresetPanel == null) return;
            ViewPresetPanel.Children.Clear();
            // One button per preset label pair from the renderer. Each click applies that preset
            // and marks the view as not custom.
            foreach (var (preset, label) in SphereArrayPreviewRenderer.ViewPresetLabels)
            {
                var p = preset;
                var btn = new Button
                {
                    Content = label,
                    Style = (Style)FindResource("ViewPresetBtn"),
                    ToolTip = label
                };
                btn.Click += (_, __) => ApplyViewPreset(p);
                ViewPresetPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Replaces the whole view object with a fresh preset view, so the drag start angles
        /// captured earlier no longer apply.
        /// </summary>
        private void ApplyViewPreset(SphereArrayPreviewRenderer.ViewPreset preset)
        {
            _previewViewPreset = preset;
            _previewViewIsCustom = false;
            _previewView = SphereArrayPreviewRenderer.CreatePresetView(preset);
            LoadViewToUi();
            RefreshPreview3D();
        }

        /// <summary>
        /// Writes the view angles and perspective to the text boxes with at most one decimal, so
        /// 12.345 shows as "12.3". The guard keeps OnViewParamsLostFocus from parsing these values
        /// back while they are being written.
        /// </summary>
        private void LoadViewToUi()
        {
            if (_previewView == null || _syncingValues) return;
            _syncingValues = true;
            if (TxtViewRotX != null) TxtViewRotX.Text = _previewView.RotationX.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtViewRotY != null) TxtViewRotY.Text = _previewView.RotationY.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtViewRotZ != null) TxtViewRotZ.Text = _previewView.RotationZ.ToString("0.#", CultureInfo.InvariantCulture);
            if (TxtViewPerspective != null) TxtViewPerspective.Text = _previewView.Perspective.ToString("0.#", CultureInfo.InvariantCulture);
            _syncingValues = false;
        }

        /// <summary>
        /// Parses the four view text boxes and keeps previous values for invalid text, with
        /// perspective floored at 0. It then rewrites the boxes in normalized form and re-renders
        /// in 3D.
        /// </summary>
        private void OnViewParamsLostFocus(object sender, RoutedEventArgs e)
        {
            if (_syncingValues || _previewView == null) return;
            _previewView.RotationX = ParseDouble(TxtViewRotX?.Text, _previewView.RotationX);
            _previewView.RotationY = ParseDouble(TxtViewRotY?.Text, _previewView.RotationY);
            _previewView.RotationZ = ParseDouble(TxtViewRotZ?.Text, _previewView.RotationZ);
            _previewView.Perspective = Math.Max(0, ParseDouble(TxtViewPerspective?.Text, _previewView.Perspective));
            _previewViewIsCustom = true;
            LoadViewToUi();
            RefreshPreview3D();
        }

        private static double ParseDouble(string text, double fallback) =>
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;

        #endregion

        /// <summary>
        /// Builds a swatch button per preset colour. A click sets the hex text and preview brush,
        /// then saves through SyncFromUi.
        /// </summary>
        private void BuildPresetButtons()
        {
            PresetPanel.Children.Clear();
            foreach (var hex in PresetHex)
            {
                // The loop value is copied into a local so each click handler keeps its own
                // colour.
                string h = hex;
                var btn = new Button
                {
                    Background = new SolidColorBrush(ElementPalette.ParseHex(hex, Colors.Gray)),
                    ToolTip = hex
                };
                btn.Click += (_, __) =>
                {
                    TxtColorHex.Text = h;
                    ColorPreview.Background = new SolidColorBrush(ElementPalette.ParseHex(h, Colors.Gray));
                    SyncFromUi();
                };
                PresetPanel.Children.Add(btn);
            }
        }

        private void ColorPreview_OnClick(object sender, MouseButtonEventArgs e)
        {
            var rgb = ElementPalette.ParseHex(TxtColorHex.Text, Colors.Gray);
            // Packs the colour into OLE/COLORREF order, red in the low byte and blue in the high
            // byte, which is the form the picker takes and ColorTranslator.FromOle reads back.
            int ole = rgb.R | (rgb.G << 8) | (rgb.B << 16);
            using (var dlg = new OfficeLikeColorPickerForm(_pptApp, ole))
            {
                // Cancelling the picker leaves the colour unchanged.
                if (dlg.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var c = System.Drawing.ColorTranslator.FromOle(dlg.SelectedOleRgb);
                TxtColorHex.Text = ElementPalette.ColorToHex(System.Windows.Media.Color.FromRgb(c.R, c.G, c.B));
                ColorPreview.Background = new SolidColorBrush(ElementPalette.ParseHex(TxtColorHex.Text, Colors.Gray));
                SyncFromUi();
            }
        }

        private void TxtColorHex_OnLostFocus(object sender, RoutedEventArgs e)
        {
            // Invalid hex text still gets a grey preview brush. The text is saved into the layer
            // as typed, and its handling after that is left to layer Normalize.
            ColorPreview.Background = new SolidColorBrush(ElementPalette.ParseHex(TxtColorHex.Text, Colors.Gray));
            SyncFromUi();
        }

        /// <summary>
        /// Repeats the saving done by SyncFromUi and also captures the preview toggle, material,
        /// lighting and view state, since edits still sitting in focused text boxes may not have
        /// raised LostFocus yet. UserOptions receives a clone, so it stays separate from _working.
        /// </summary>
        private void BtnOk_OnClick(object sender, RoutedEventArgs e)
        {
            SaveUiToLayer(_editLayerIndex);
            _working.UniformLayerSpacingPt = ParseInt(TxtUniformGap.Text, (int)_working.UniformLayerSpacingPt);
            _working.InterLayerOffsetXPt = ParseInt(TxtInterLayerX.Text, (int)_working.InterLayerOffsetXPt);
            _working.InterLayerOffsetYPt = ParseInt(TxtInterLayerY.Text, (int)_working.InterLayerOffsetYPt);
            _working.UseUniformLayerSpacing = _working.UniformLayerSpacingPt > 0;
            _working.LivePreview3D = ChkLive3D.IsChecked == true;
            _working.Material = (SphereArrayMaterialKind)(CmbMaterial?.SelectedIndex >= 0 ? Math.Max(0, CmbMaterial.SelectedIndex) : 2);
            _working.Lighting = (SphereArrayLightingKind)(CmbLighting?.SelectedIndex >= 0 ? Math.Max(0, CmbLighting.SelectedIndex) : 0);
            // Parses the view boxes directly, because a text box that still has focus has not yet
            // run OnViewParamsLostFocus.
            SyncPreviewViewFromUi();
            _working.SetPreviewView(_previewView);
            _working.PreviewViewPreset = (int)_previewViewPreset;
            _working.PreviewViewIsCustom = _previewViewIsCustom;
            _working.Normalize();
            UserOptions = _working.Clone();
            DialogResult = true;
            Close();
        }

        private void SyncPreviewViewFromUi()
        {
            // Makes sure a view object exists before parsing, using the default view if none was
            // loaded.
            if (_previewView == null) _previewView = SphereArrayPreviewRenderer.DefaultView.Clone();
            _previewView.RotationX = ParseDouble(TxtViewRotX?.Text, _previewView.RotationX);
            _previewView.RotationY = ParseDouble(TxtViewRotY?.Text, _previewView.RotationY);
            _previewView.RotationZ = ParseDouble(TxtViewRotZ?.Text, _previewView.RotationZ);
            _previewView.Perspective = Math.Max(0, ParseDouble(TxtViewPerspective?.Text, _previewView.Perspective));
        }

        /// <summary>
        /// Round-trips the GDI+ bitmap through a PNG stream. OnLoad reads all pixels during
        /// EndInit, so the stream can be disposed right away, and Freeze makes the image immutable
        /// so WPF can share it.
        /// </summary>
        private static BitmapSource ToBitmapSource(Bitmap bitmap)
        {
            using (var ms = new MemoryStream())
            {
                bitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                ms.Position = 0;
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
        }
    }
}
