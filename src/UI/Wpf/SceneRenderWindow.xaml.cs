/*
 * Drives a tool window that edits one working set of 3D scene settings for PowerPoint shapes and
 * pushes them to the slide. Control events write into _working or clear the scene preset, then
 * ScheduleLiveApply restarts a 120 ms timer whose tick reads every control back through
 * SaveUiToSettings and sends a live preview; the Apply buttons and Ctrl+Enter write for good
 * through the render service. LoadSettingsToUi runs the other way, and the _syncingUi flag,
 * checked by CanHandleUiEvent, stops the control events it raises from feeding back. Host
 * selection changes can recapture settings from the selected shapes, a 450 ms timer keeps the
 * window above the host only while the host's foreground check passes, and a library combo loads,
 * saves, imports and exports stored material entries. Settings are saved to the settings store
 * when the window closes.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using EVNERIA.Services.Shape3D;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using WpfColor = System.Windows.Media.Color;
using WpfColors = System.Windows.Media.Colors;

namespace EVNERIA.UI.Wpf
{
    /// <summary>三维场景渲染（Office 风格一栏式控制面板）。</summary>
    internal partial class SceneRenderWindow : Window
    {
        /// <summary>
        /// Always reports true; the settings flag of the same name is also forced to true in the
        /// constructor and on every save.
        /// </summary>
        internal bool PanelKeepOnTop
        {
            get { return true; }
        }

        /// <summary>
        /// PowerPoint application passed in; every selection read, preview and apply goes through
        /// it, and the constructor rejects null.
        /// </summary>
        private readonly Application _app;
        /// <summary>
        /// The one settings object all controls edit; the reset button replaces it with a new
        /// instance, so nothing should keep an older reference.
        /// </summary>
        private Shape3DSceneSettings _working;
        /// <summary>
        /// True while code pushes values into controls; CanHandleUiEvent returns false then, so
        /// handlers ignore the change events that pushing raises.
        /// </summary>
        private bool _syncingUi;
        /// <summary>
        /// Set only after the constructor has built and filled every control; before that, event
        /// handlers, preview scheduling and topmost sync all return early.
        /// </summary>
        private bool _uiReady;
        /// <summary>
        /// Debounce timer for the live preview: each change restarts it, and its tick stops it
        /// before running one preview.
        /// </summary>
        private readonly DispatcherTimer _liveApplyTimer;
        /// <summary>
        /// Set in the Loaded handler; until then a timer tick does nothing, so no preview reaches
        /// the slide before the window is shown.
        /// </summary>
        private bool _allowLiveApply;
        /// <summary>
        /// Polls every 450 ms to match Topmost to the host foreground check.
        /// </summary>
        private readonly DispatcherTimer _topmostTimer;
        /// <summary>
        /// Last selection signature seen; an identical signature on the next selection event skips
        /// the recapture. Empty means no readable selection.
        /// </summary>
        private string _lastSelectionSignature = string.Empty;
        /// <summary>
        /// Id of the library entry the combo last loaded, so selecting that same entry again does
        /// not load it a second time.
        /// </summary>
        private string _lastLoadedLibraryEntryId = string.Empty;

        /// <summary>
        /// Quick swatch colors as display name and OLE color integer; the name becomes the button
        /// tooltip and the integer is stored as the fill color.
        /// </summary>
        private static readonly (string Name, int Ole)[] QuickFillColors =
        {
            ("蓝", 0xC47244),
            ("青", 0xD59B5B),
            ("绿", 0x47AD70),
            ("橙", 0x317DED),
            ("红", 0x0000FF),
            ("紫", 0xA03070),
            ("灰", 0xA5A5A5),
            ("白", 0xFFFFFF),
        };

        /// <summary>
        /// Wraps a library entry for the combo box; the combo shows ToString, so DisplayName is the
        /// text the user sees.
        /// </summary>
        private sealed class MaterialLibraryComboItem
        {
            internal MaterialLibraryComboItem(Shape3DSceneMaterialEntry entry)
            {
                Entry = entry;
            }

            internal Shape3DSceneMaterialEntry Entry { get; }

            /// <summary>
            /// Builds the label from an optional star, an optional category and the name. Example:
            /// Favorite true, Category "Metal", Name "Gold" gives "★ Metal · Gold"; a blank
            /// category drops the separator, and a blank name or missing entry shows the
            /// placeholder.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (Entry == null)
                        return "（未命名）";
                    var name = string.IsNullOrWhiteSpace(Entry.Name) ? "（未命名）" : Entry.Name;
                    var cat = string.IsNullOrWhiteSpace(Entry.Category) ? null : Entry.Category;
                    var star = Entry.Favorite ? "★ " : string.Empty;
                    if (cat != null)
                        return star + cat + " · " + name;
                    return star + name;
                }
            }

            public override string ToString()
            {
                return DisplayName;
            }
        }

        /// <summary>
        /// Takes the clone of initial, or the stored settings, or a new object, and forces live
        /// preview and keep-on-top before Normalize. _syncingUi stays true while controls are
        /// created and filled so their change events are ignored; the finally clears it even if a
        /// build step throws. Combos and chips are built before LoadSettingsToUi because it selects
        /// items in them.
        /// </summary>
        public SceneRenderWindow(Application app, Shape3DSceneSettings initial = null)
        {
            _app = app ?? throw new ArgumentNullException("app");
            _working = initial?.Clone() ?? Shape3DSceneSettingsStore.LoadOrDefault();
            if (_working == null)
                _working = new Shape3DSceneSettings();
            _working.LivePreviewOnSlide = true;
            _working.PanelKeepOnTop = true;
            _working.Normalize();
            _syncingUi = true;
            _liveApplyTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
            _liveApplyTimer.Tick += delegate { _liveApplyTimer.Stop(); RunDeferredLiveApply(); };
            _topmostTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
            _topmostTimer.Tick += delegate { SyncPanelTopmostState(); };
            try
            {
                InitializeComponent();
                InitializeComboBoxes();
                InitializeNativeComboBoxes();
                BuildMaterialChips();
                BuildAmbientPresetButtons();
                BuildQuickColorButtons();
                RefreshMaterialLibraryCombo(null);
                LoadSettingsToUi();
                // Set last, so it is true only when every build step succeeded; an exception
                // leaves every gated handler inert.
                _uiReady = true;
            }
            finally
            {
                _syncingUi = false;
            }

            // Session registration, positioning and timer start wait until the window has loaded.
            Loaded += OnWindowLoaded;
            Closed += OnWindowClosed;
        }

        /// <summary>
        /// Called from outside when the host selection changes. The target label is always
        /// refreshed; recapture needs follow-selection on, no sync under way, a readable signature
        /// and one that differs from the last. Example: selecting the same shapes twice gives equal
        /// signatures, so edits made in between are kept. Errors go to the status line instead of
        /// escaping to the caller.
        /// </summary>
        internal void HandleHostSelectionChanged(Application app)
        {
            if (!_uiReady || app == null || _working == null)
                return;
            try
            {
                UpdateTargetLabel(app);
                if (!_working.FollowSelection || _syncingUi)
                    return;
                if (!Shape3DSceneTargetHelper.TryGetSelectionSignature(app, out var signature))
                {
                    // Clearing the signature makes a later return to the previous selection count
                    // as a change.
                    _lastSelectionSignature = string.Empty;
                    return;
                }

                if (string.Equals(signature, _lastSelectionSignature, StringComparison.Ordinal))
                    return;
                _lastSelectionSignature = signature;
                // Held across capture and reload so control events raised by LoadSettingsToUi are
                // ignored; ScheduleLiveApply does not check this flag, so the captured settings
                // are still previewed.
                _syncingUi = true;
                try
                {
                    if (Shape3DSceneRenderService.TryCaptureFromSelection(app, _working))
                    {
                        LoadSettingsToUi();
                        SetStatus("已跟随选区。");
                        ScheduleLiveApply();
                    }
                }
                finally
                {
                    _syncingUi = false;
                }
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Registers with the session, then seeds the signature from the current selection so the
        /// first selection event for the same shapes does not overwrite the loaded settings. Live
        /// preview is enabled last, after positioning.
        /// </summary>
        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            Shape3DSceneRenderSession.Register(this);
            UpdateTargetLabel(_app);
            Shape3DSceneTargetHelper.TryGetSelectionSignature(_app, out _lastSelectionSignature);
            SyncPanelTopmostState();
            WpfWindowHelper.PositionToolWindowBesideHost(this, _app);
            _topmostTimer.Start();
            _allowLiveApply = true;
        }

        /// <summary>
        /// Runs when Closed is raised, which happens after the OnClosed override has stopped the
        /// timers and saved.
        /// </summary>
        private void OnWindowClosed(object sender, EventArgs e)
        {
            _topmostTimer.Stop();
            Shape3DSceneRenderSession.Unregister(this);
        }

        /// <summary>
        /// Esc closes, which saves, and Ctrl+Enter applies to the selection; Modifiers must equal
        /// Control exactly, so Ctrl+Shift+Enter is not taken. Setting Handled keeps the key from
        /// reaching the focused control.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                BtnClose_OnClick(sender, e);
                e.Handled = true;
                return;
            }

            if (e.Key == System.Windows.Input.Key.Return &&
                System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
            {
                BtnApplySelection_OnClick(sender, e);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Assigns Topmost only when it differs, so the 450 ms poll does not reset it every tick,
        /// and shows the window again if it has been hidden.
        /// </summary>
        internal void SyncPanelTopmostState()
        {
            if (!_uiReady)
                return;
            var targetTop = WpfWindowHelper.TryIsOfficeHostProcessForeground(_app);
            if (Topmost != targetTop)
                Topmost = targetTop;
            if (!IsVisible)
                Show();
        }

        /// <summary>
        /// Scene combo items follow BuiltInScenes order, so a selected index is also an index into
        /// that array; the preset handler and SelectScenePresetCombo both rely on this.
        /// Apply-target items carry their enum value in Tag, which SaveUiToSettings and
        /// SelectApplyTargetCombo read.
        /// </summary>
        private void InitializeComboBoxes()
        {
            CbScenePreset.Items.Clear();
            foreach (var def in Shape3DSceneRenderService.BuiltInScenes)
                CbScenePreset.Items.Add(def.Name);

            CbApplyTarget.Items.Clear();
            CbApplyTarget.Items.Add(new ComboBoxItem
            {
                Content = "与 PPT 选区一致（可组内单选）",
                Tag = Shape3DSceneApplyTarget.PrimarySelection,
            });
            CbApplyTarget.Items.Add(new ComboBoxItem
            {
                Content = "选区全部叶子",
                Tag = Shape3DSceneApplyTarget.SelectionLeaves,
            });
        }

        /// <summary>
        /// The items are the catalog option objects themselves, so handlers read the native Id
        /// straight from SelectedItem.
        /// </summary>
        private void InitializeNativeComboBoxes()
        {
            CbNativeMaterial.Items.Clear();
            foreach (var opt in Shape3DPptNativeCatalog.GetMaterialOptions())
                CbNativeMaterial.Items.Add(opt);

            CbLightRig.Items.Clear();
            foreach (var opt in Shape3DPptNativeCatalog.GetLightRigOptions())
                CbLightRig.Items.Add(opt);
        }

        /// <summary>
        /// One button per ambient preset, with the preset value kept in Tag for the click handler.
        /// </summary>
        private void BuildAmbientPresetButtons()
        {
            AmbientPresetPanel.Children.Clear();
            foreach (var preset in Shape3DPptNativeCatalog.AmbientPresets)
            {
                var b = new Button
                {
                    Content = preset.Name,
                    Tag = preset.Value,
                    Style = (Style)FindResource("QuickViewButton"),
                };
                b.Click += OnAmbientPresetClick;
                AmbientPresetPanel.Children.Add(b);
            }
        }

        /// <summary>
        /// Acts only when the tag holds a boxed float. The slider is clamped to 0.2–1.0, and the
        /// preset combo is cleared because the scene no longer matches a built-in one.
        /// </summary>
        private void OnAmbientPresetClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent() || !(sender is Button button) || !(button.Tag is float ambient))
                return;
            SlAmbient.Value = Math.Max(0.2, Math.Min(1.0, (double)ambient));
            TxtAmbient.Text = FormatFloat(ambient, "0.00");
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Creates one toggle chip per recipe and fills two arrays indexed like Recipes, so
        /// SyncMaterialChips and RefreshMaterialChipSwatches can address a chip by recipe number.
        /// </summary>
        private void BuildMaterialChips()
        {
            MaterialChipPanel.Children.Clear();
            var recipes = Shape3DMaterialService.Recipes;
            _materialChips = new ToggleButton[recipes.Length];
            _materialSwatchHosts = new ContentControl[recipes.Length];

            // Non-extended recipes preview in the current fill color, or a fixed color if there
            // are no settings yet.
            var fill = OleToWpfColor(_working?.FillOleRgb ?? 0x4472C4);
            for (var i = 0; i < recipes.Length; i++)
            {
                // A fresh copy per pass: a for loop has one variable i for all passes, so a lambda
                // capturing i would see its final value and every chip would report the array
                // length.
                var index = i;
                var recipe = recipes[i];
                // An extended recipe with its own non-zero fill shows that color; every other
                // recipe shows the user's fill.
                var swatchColor = recipe.IsExtendedRecipe && recipe.FillOleRgb != 0
                    ? OleToWpfColor(recipe.FillOleRgb)
                    : fill;

                var swatchHost = new ContentControl
                {
                    Width = MaterialSwatchSize,
                    Height = MaterialSwatchSize,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Content = CreateMaterialSwatchVisual(recipe.Material, recipe.Lighting, swatchColor, i),
                };
                _materialSwatchHosts[i] = swatchHost;

                var content = new StackPanel
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Orientation = Orientation.Vertical,
                };
                content.Children.Add(swatchHost);
                content.Children.Add(new TextBlock
                {
                    Text = recipe.Name,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 2, 0, 0),
                    FontSize = 9,
                    LineHeight = 11,
                });

                var btn = new ToggleButton
                {
                    Content = content,
                    Tag = index,
                    Style = (Style)FindResource("MaterialChip"),
                };
                // Click fires for user clicks, not for the IsChecked changes that
                // SyncMaterialChips makes in code.
                btn.Click += (_, __) => OnMaterialChipClick(index);
                _materialChips[i] = btn;
                MaterialChipPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Rebuilds each swatch after the fill color changes; the loop stops at the shorter of
        /// hosts and recipes, and empty host slots are skipped.
        /// </summary>
        private void RefreshMaterialChipSwatches()
        {
            if (_materialSwatchHosts == null || _working == null)
                return;
            var recipes = Shape3DMaterialService.Recipes;
            var fill = OleToWpfColor(_working.FillOleRgb);
            for (var i = 0; i < _materialSwatchHosts.Length && i < recipes.Length; i++)
            {
                var host = _materialSwatchHosts[i];
                if (host == null)
                    continue;
                var recipe = recipes[i];
                var color = recipe.IsExtendedRecipe && recipe.FillOleRgb != 0
                    ? OleToWpfColor(recipe.FillOleRgb)
                    : fill;
                host.Content = CreateMaterialSwatchVisual(recipe.Material, recipe.Lighting, color, i);
            }
        }

        /// <summary>
        /// Picks the preview shape kind from the chip index through the helper and builds a visual
        /// of the given size.
        /// </summary>
        private static FrameworkElement CreateMaterialSwatchVisual(int material, int lighting, WpfColor fillColor, int presetIndex, int size)
        {
            var kind = SceneMaterialSwatchHelper.PickShapeForPresetIndex(presetIndex);
            return SceneMaterialSwatchHelper.Create(material, lighting, fillColor, kind, size);
        }

        /// <summary>
        /// Overload that uses the chip swatch size.
        /// </summary>
        private static FrameworkElement CreateMaterialSwatchVisual(int material, int lighting, WpfColor fillColor, int presetIndex)
        {
            return CreateMaterialSwatchVisual(material, lighting, fillColor, presetIndex, MaterialSwatchSize);
        }

        /// <summary>
        /// Converts an OLE color integer to an opaque WPF color with ColorTranslator.FromOle; any
        /// conversion error gives a fixed fallback color.
        /// </summary>
        private static WpfColor OleToWpfColor(int oleRgb)
        {
            try
            {
                var drawing = System.Drawing.ColorTranslator.FromOle(oleRgb);
                return WpfColor.FromArgb(255, drawing.R, drawing.G, drawing.B);
            }
            catch
            {
                return WpfColor.FromRgb(0x44, 0x72, 0xC4);
            }
        }

        /// <summary>
        /// Builds one small button per quick color with a bordered swatch; each click handler
        /// captures its own OLE value.
        /// </summary>
        private void BuildQuickColorButtons()
        {
            QuickColorPanel.Children.Clear();
            foreach (var (name, ole) in QuickFillColors)
            {
                var swatch = new System.Windows.Controls.Border
                {
                    Width = 22,
                    Height = 16,
                    CornerRadius = new CornerRadius(2),
                    BorderBrush = new SolidColorBrush(WpfColor.FromRgb(0x94, 0xA3, 0xB8)),
                    BorderThickness = new Thickness(1),
                    Background = OleToBrush(ole),
                };
                var btn = new Button
                {
                    Width = 28,
                    Height = 22,
                    Margin = new Thickness(0, 0, 4, 4),
                    Padding = new Thickness(0),
                    ToolTip = name,
                    Tag = ole,
                    Content = swatch,
                };
                btn.Click += (_, __) => ApplyQuickFillColor(ole);
                QuickColorPanel.Children.Add(btn);
            }
        }

        /// <summary>
        /// Writes the fill straight into _working, because no control holds the fill color and
        /// SaveUiToSettings never overwrites it.
        /// </summary>
        private void ApplyQuickFillColor(int oleRgb)
        {
            if (!CanHandleUiEvent())
                return;
            _working.FillOleRgb = oleRgb;
            RefreshFillColorUi();
            CbScenePreset.SelectedIndex = -1;
            SetStatus("已设置填充色，请查看幻灯片。");
            ScheduleLiveApply();
        }

        /// <summary>
        /// Updates the fill swatch and RGB hint, then the material chip previews that use the fill.
        /// </summary>
        private void RefreshFillColorUi()
        {
            if (FillColorSwatch == null || _working == null)
                return;
            FillColorSwatch.Background = OleToBrush(_working.FillOleRgb);
            if (TxtFillColorHint != null)
                TxtFillColorHint.Text = FormatOleColorHint(_working.FillOleRgb);
            RefreshMaterialChipSwatches();
        }

        /// <summary>
        /// Same conversion and fallback as OleToWpfColor, wrapped in a new brush.
        /// </summary>
        private static System.Windows.Media.SolidColorBrush OleToBrush(int oleRgb)
        {
            try
            {
                var drawing = System.Drawing.ColorTranslator.FromOle(oleRgb);
                return new System.Windows.Media.SolidColorBrush(
                    WpfColor.FromArgb(255, drawing.R, drawing.G, drawing.B));
            }
            catch
            {
                return new System.Windows.Media.SolidColorBrush(WpfColor.FromRgb(0x44, 0x72, 0xC4));
            }
        }

        /// <summary>
        /// Shows the channels as text: a color with red 10, green 20 and blue 30 shows as R10 G20
        /// B30. A conversion error shows just RGB.
        /// </summary>
        private static string FormatOleColorHint(int oleRgb)
        {
            try
            {
                var drawing = System.Drawing.ColorTranslator.FromOle(oleRgb);
                return string.Format(CultureInfo.InvariantCulture, "R{0} G{1} B{2}", drawing.R, drawing.G, drawing.B);
            }
            catch
            {
                return "RGB";
            }
        }

        /// <summary>
        /// Checks only the chip at selectedIndex; an index outside the array leaves every chip
        /// unchecked. The earlier _syncingUi value is restored, so the caller's sync state
        /// survives.
        /// </summary>
        private void SyncMaterialChips(int selectedIndex)
        {
            if (_materialChips == null)
                return;
            var wasSyncing = _syncingUi;
            _syncingUi = true;
            try
            {
                for (var i = 0; i < _materialChips.Length; i++)
                    _materialChips[i].IsChecked = i == selectedIndex;
            }
            finally
            {
                _syncingUi = wasSyncing;
            }
        }

        /// <summary>
        /// Clicking a toggle flips its IsChecked, turning off a chip that was already on;
        /// SyncMaterialChips then re-checks just this chip so one stays selected. The recipe is
        /// copied into _working, the preset combo is cleared and the controls are reloaded under
        /// sync.
        /// </summary>
        private void OnMaterialChipClick(int index)
        {
            if (!CanHandleUiEvent())
                return;
            Shape3DMaterialService.ApplyRecipeToSettings(index, _working);
            CbScenePreset.SelectedIndex = -1;
            SyncMaterialChips(index);
            _syncingUi = true;
            try
            {
                LoadSettingsToUi();
            }
            finally
            {
                _syncingUi = false;
            }
            ScheduleLiveApply();
        }

        /// <summary>
        /// Pushes every _working value into the controls with _syncingUi set, so handlers ignore
        /// the events this raises. The finally clears the flag rather than restoring its earlier
        /// value, so a caller that set it first finds it false on return and sets it again in its
        /// own finally.
        /// </summary>
        private void LoadSettingsToUi()
        {
            if (_working == null)
                return;

            _syncingUi = true;
            try
            {
                // Clamps the recipe index into range: 99 with 12 recipes selects chip 11, and -1
                // selects chip 0.
                var creativeIndex = Math.Max(0, Math.Min(Shape3DMaterialService.Recipes.Length - 1, _working.MaterialPresetIndex));
                SyncMaterialChips(creativeIndex);
                SelectScenePresetCombo();
                SelectApplyTargetCombo();

                SlAmbient.Value = _working.AmbientIntensity;
                TxtAmbient.Text = FormatFloat(_working.AmbientIntensity, "0.00");
                LightPicker.AzimuthDeg = _working.LightAngle;
                LightPicker.ElevationDeg = _working.LightElevation;
                TxtLightAngle.Text = FormatFloat(_working.LightAngle, "0.#");
                TxtLightElevation.Text = FormatFloat(_working.LightElevation, "0.#");

                SlRotX.Value = _working.RotationX;
                SlRotY.Value = _working.RotationY;
                SlRotZ.Value = _working.RotationZ;
                SlPerspective.Value = _working.Perspective;
                TxtRotX.Text = FormatFloat(_working.RotationX, "0.#");
                TxtRotY.Text = FormatFloat(_working.RotationY, "0.#");
                TxtRotZ.Text = FormatFloat(_working.RotationZ, "0.#");
                TxtPerspective.Text = FormatFloat(_working.Perspective, "0.#");

                ChkApplyMaterial.IsChecked = _working.ApplyMaterial;
                ChkApplyView.IsChecked = _working.ApplyView;
                ChkFollowSelection.IsChecked = _working.FollowSelection;
                ChkApplyFillColor.IsChecked = _working.ApplyFillColor;
                SlFillTransparency.Value = _working.FillTransparency;
                TxtFillTransparency.Text = FormatPercent(_working.FillTransparency);
                SyncNativeCombos();
                RefreshNativeSummary();
                RefreshFillColorUi();
            }
            finally
            {
                _syncingUi = false;
            }
        }

        /// <summary>
        /// Reads every control back into _working. Values edited only in _working, such as the fill
        /// color and view preset id, stay as they are, and an apply-target or native combo with no
        /// valid selection keeps the old value. The recipe index is then recomputed from the
        /// material and lighting ids, so the chip row follows the native combos. The forced flags
        /// are set again before Normalize.
        /// </summary>
        private void SaveUiToSettings()
        {
            if (_working == null)
                return;

            if (CbApplyTarget.SelectedItem is ComboBoxItem targetItem &&
                targetItem.Tag is Shape3DSceneApplyTarget target)
            {
                _working.ApplyTarget = (int)target;
            }

            _working.AmbientIntensity = (float)SlAmbient.Value;
            _working.LightAngle = (float)LightPicker.AzimuthDeg;
            _working.LightElevation = (float)LightPicker.ElevationDeg;
            _working.RotationX = (float)SlRotX.Value;
            _working.RotationY = (float)SlRotY.Value;
            _working.RotationZ = (float)SlRotZ.Value;
            _working.Perspective = (float)SlPerspective.Value;
            _working.ApplyMaterial = ChkApplyMaterial.IsChecked == true;
            _working.ApplyView = ChkApplyView.IsChecked == true;
            _working.FollowSelection = ChkFollowSelection.IsChecked == true;
            _working.ApplyFillColor = ChkApplyFillColor.IsChecked == true;
            _working.FillTransparency = (float)SlFillTransparency.Value;

            if (CbNativeMaterial.SelectedItem is Shape3DPptNativeCatalog.NativeOption material)
                _working.PresetMaterial = material.Id;
            if (CbLightRig.SelectedItem is Shape3DPptNativeCatalog.NativeOption light)
                _working.PresetLighting = light.Id;

            _working.MaterialPresetIndex = Shape3DMaterialService.TryFindRecipeIndex(
                _working.PresetMaterial,
                _working.PresetLighting);
            _working.LivePreviewOnSlide = true;
            _working.PanelKeepOnTop = true;
            _working.Normalize();
        }

        /// <summary>
        /// Selects the item whose Tag equals the settings' target; a target with no matching item
        /// falls back to the first item.
        /// </summary>
        private void SelectApplyTargetCombo()
        {
            var target = _working.GetApplyTarget();
            for (var i = 0; i < CbApplyTarget.Items.Count; i++)
            {
                if (CbApplyTarget.Items[i] is ComboBoxItem item &&
                    item.Tag is Shape3DSceneApplyTarget value &&
                    value == target)
                {
                    CbApplyTarget.SelectedIndex = i;
                    return;
                }
            }
            CbApplyTarget.SelectedIndex = 0;
        }

        /// <summary>
        /// A built-in scene counts as selected only when both its view ribbon id, compared without
        /// case, and its recipe index match; otherwise the combo shows no selection.
        /// </summary>
        private void SelectScenePresetCombo()
        {
            var defs = Shape3DSceneRenderService.BuiltInScenes;
            for (var i = 0; i < defs.Length; i++)
            {
                if (string.Equals(defs[i].ViewPresetRibbonId, _working.ViewPresetRibbonId, StringComparison.OrdinalIgnoreCase) &&
                    defs[i].MaterialPresetIndex == _working.MaterialPresetIndex)
                {
                    CbScenePreset.SelectedIndex = i;
                    return;
                }
            }
            CbScenePreset.SelectedIndex = -1;
        }

        private void UpdateTargetLabel(Application app)
        {
            if (TxtTargetName == null)
                return;
            TxtTargetName.Text = Shape3DSceneTargetHelper.DescribePrimaryTarget(app);
        }

        /// <summary>
        /// A negative index comes from code clearing the combo and is ignored, so clearing never
        /// loads a scene. Otherwise the built-in scene at that index is written into _working and
        /// the controls are reloaded.
        /// </summary>
        private void CbScenePreset_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!CanHandleUiEvent() || CbScenePreset.SelectedIndex < 0)
                return;
            _working.ApplyBuiltInScene(Shape3DSceneRenderService.BuiltInScenes[CbScenePreset.SelectedIndex]);
            LoadSettingsToUi();
            SetStatus("已载入场景预设。");
            ScheduleLiveApply();
        }

        /// <summary>
        /// The target change is stored through a full SaveUiToSettings pass and then previewed.
        /// </summary>
        private void CbApplyTarget_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            SaveUiToSettings();
            ScheduleLiveApply();
        }

        /// <summary>
        /// Rebuilds the settings from all controls rather than only the one that changed, then
        /// schedules a preview.
        /// </summary>
        private void OnOptionChanged(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            SaveUiToSettings();
            ScheduleLiveApply();
        }

        /// <summary>
        /// Gives the WinForms color dialog this window's handle as owner when one exists; if
        /// reading the handle fails, the dialog opens without an owner. Anything but OK leaves the
        /// fill unchanged.
        /// </summary>
        private void BtnFillColor_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            System.Windows.Forms.IWin32Window owner = null;
            try
            {
                var hWnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
                if (hWnd != IntPtr.Zero)
                    owner = new Win32WindowFromHandle(hWnd);
            }
            catch
            {
            }

            using (var form = new OfficeLikeColorPickerForm(_app, _working.FillOleRgb))
            {
                if (form.ShowDialog(owner) != System.Windows.Forms.DialogResult.OK)
                    return;
                _working.FillOleRgb = form.SelectedOleRgb;
                RefreshFillColorUi();
                CbScenePreset.SelectedIndex = -1;
                ScheduleLiveApply();
            }
        }

        /// <summary>
        /// Only the text, summary and preset combo change here; the slider value reaches _working
        /// through SaveUiToSettings when the preview timer fires.
        /// </summary>
        private void SlFillTransparency_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!CanHandleUiEvent())
                return;
            TxtFillTransparency.Text = FormatPercent((float)SlFillTransparency.Value);
            RefreshNativeSummary();
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Pairs the chosen material with the current light rig, stores both, and looks up the
        /// matching recipe so the chip row highlights it. The summary refresh reads the ids just
        /// stored.
        /// </summary>
        private void CbNativeMaterial_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!CanHandleUiEvent() ||
                !(CbNativeMaterial.SelectedItem is Shape3DPptNativeCatalog.NativeOption material))
                return;
            _working.PresetMaterial = material.Id;
            var lighting = ResolveCurrentLightRigId();
            _working.PresetLighting = lighting;
            _working.MaterialPresetIndex = Shape3DMaterialService.TryFindRecipeIndex(material.Id, lighting);
            SyncMaterialChips(_working.MaterialPresetIndex);
            RefreshNativeSummary();
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Same as the material handler, with the roles of material and light rig swapped.
        /// </summary>
        private void CbLightRig_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!CanHandleUiEvent() ||
                !(CbLightRig.SelectedItem is Shape3DPptNativeCatalog.NativeOption light))
                return;
            _working.PresetLighting = light.Id;
            var material = ResolveCurrentMaterialId();
            _working.PresetMaterial = material;
            _working.MaterialPresetIndex = Shape3DMaterialService.TryFindRecipeIndex(material, light.Id);
            SyncMaterialChips(_working.MaterialPresetIndex);
            RefreshNativeSummary();
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Selects both native combos from the resolved ids; it runs inside LoadSettingsToUi, so
        /// their change handlers ignore the selection.
        /// </summary>
        private void SyncNativeCombos()
        {
            var material = ResolveCurrentMaterialId();
            var lighting = ResolveCurrentLightRigId();
            SelectNativeComboItem(CbNativeMaterial, material);
            SelectNativeComboItem(CbLightRig, lighting);
        }

        /// <summary>
        /// A positive explicit material id wins; zero or less falls back to the material of the
        /// current recipe. Example: PresetMaterial 0 with recipe index 3 uses recipe 3's material.
        /// </summary>
        private int ResolveCurrentMaterialId()
        {
            if (_working.PresetMaterial > 0)
                return _working.PresetMaterial;
            return Shape3DMaterialService.GetRecipe(_working.MaterialPresetIndex).Material;
        }

        /// <summary>
        /// Same rule for the light rig id.
        /// </summary>
        private int ResolveCurrentLightRigId()
        {
            if (_working.PresetLighting > 0)
                return _working.PresetLighting;
            return Shape3DMaterialService.GetRecipe(_working.MaterialPresetIndex).Lighting;
        }

        /// <summary>
        /// Selects the first option with the given Id. No match sets -1, and the change handlers
        /// then find no NativeOption and return.
        /// </summary>
        private static void SelectNativeComboItem(System.Windows.Controls.ComboBox combo, int nativeId)
        {
            if (combo == null)
                return;
            for (var i = 0; i < combo.Items.Count; i++)
            {
                if (combo.Items[i] is Shape3DPptNativeCatalog.NativeOption option && option.Id == nativeId)
                {
                    combo.SelectedIndex = i;
                    return;
                }
            }
            combo.SelectedIndex = -1;
        }

        /// <summary>
        /// Summary text built from the resolved material and light rig ids and the stored
        /// transparency.
        /// </summary>
        private void RefreshNativeSummary()
        {
            if (TxtNativeSummary == null || _working == null)
                return;
            TxtNativeSummary.Text = Shape3DPptNativeCatalog.FormatAppearanceSummary(
                ResolveCurrentMaterialId(),
                ResolveCurrentLightRigId(),
                _working.FillTransparency);
        }

        /// <summary>
        /// Accepts text such as 35% or 0.35, clamps it to 0–0.95 and moves the slider, whose
        /// handler rewrites the text. Example: 120 reads as 1.2 and is clamped to 0.95. Unparsable
        /// text, or a call during sync, restores the text from the slider.
        /// </summary>
        private void TxtFillTransparency_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent() || !TryParsePercent(TxtFillTransparency.Text, out var value))
            {
                TxtFillTransparency.Text = FormatPercent((float)SlFillTransparency.Value);
                return;
            }
            SlFillTransparency.Value = Math.Max(0.0, Math.Min(0.95, (double)value));
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Saves the controls into _working before the capture, so it starts from the panel's
        /// current values. On success the signature is refreshed, so follow-selection does not
        /// capture the same shapes again.
        /// </summary>
        private void BtnReadSelection_OnClick(object sender, RoutedEventArgs e)
        {
            SaveUiToSettings();
            if (Shape3DSceneRenderService.TryCaptureFromSelection(_app, _working))
            {
                LoadSettingsToUi();
                Shape3DSceneTargetHelper.TryGetSelectionSignature(_app, out _lastSelectionSignature);
                SetStatus(Shape3DPptNativeCatalog.FormatAppearanceSummary(
                    ResolveCurrentMaterialId(),
                    ResolveCurrentLightRigId(),
                    _working.FillTransparency));
            }
            else
            {
                SetStatus("未能读取：请选中已启用三维的对象。");
            }
        }

        private void BtnCopyFormat_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                Shape3DMaterialService.CopyFormat(_app);
                SetStatus("已复制三维格式。");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// After pasting, recaptures the selection so the panel shows the pasted format; the pasted
        /// count is reported even when the recapture fails.
        /// </summary>
        private void BtnPasteFormat_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var count = Shape3DMaterialService.PasteFormat(_app);
                if (Shape3DSceneRenderService.TryCaptureFromSelection(_app, _working))
                    LoadSettingsToUi();
                SetStatus(string.Format(CultureInfo.CurrentCulture, "已粘贴到 {0} 个对象。", count));
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Replaces _working with a new object. Live preview is forced on only by the constructor
        /// and SaveUiToSettings, so whether this schedules a preview depends on the new object's
        /// LivePreviewOnSlide.
        /// </summary>
        private void BtnResetDefault_OnClick(object sender, RoutedEventArgs e)
        {
            _working = new Shape3DSceneSettings();
            _working.Normalize();
            LoadSettingsToUi();
            SetStatus("已重置为默认参数。");
            ScheduleLiveApply();
        }

        /// <summary>
        /// Writes the picker direction straight into _working and echoes it to the text boxes with
        /// at most one decimal.
        /// </summary>
        private void LightPicker_OnDirectionChanged(object sender, EventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            _working.LightAngle = (float)LightPicker.AzimuthDeg;
            _working.LightElevation = (float)LightPicker.ElevationDeg;
            TxtLightAngle.Text = FormatFloat(_working.LightAngle, "0.#");
            TxtLightElevation.Text = FormatFloat(_working.LightElevation, "0.#");
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        private void SlAmbient_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!CanHandleUiEvent())
                return;
            TxtAmbient.Text = FormatFloat((float)SlAmbient.Value, "0.00");
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Clamps typed ambient to 0.2–1.0, so 1.5 becomes 1.0. Setting the slider raises its
        /// handler, which reformats the text, e.g. 0.7 shows as 0.70.
        /// </summary>
        private void TxtAmbient_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent() || !TryParseFloat(TxtAmbient.Text, out var value))
            {
                TxtAmbient.Text = FormatFloat((float)SlAmbient.Value, "0.00");
                return;
            }
            SlAmbient.Value = Math.Max(0.2, Math.Min(1.0, (double)value));
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Wraps the typed azimuth into the range 0 up to 360, so -30 becomes 330; bad text
        /// restores the stored angle. The value reaches _working through SaveUiToSettings, which
        /// reads AzimuthDeg before each preview.
        /// </summary>
        private void TxtLightAngle_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent() || !TryParseFloat(TxtLightAngle.Text, out var value))
            {
                TxtLightAngle.Text = FormatFloat(_working.LightAngle, "0.#");
                return;
            }
            LightPicker.AzimuthDeg = NormalizeAngle(value);
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Clamps elevation to 0–90 degrees; bad text restores the stored elevation.
        /// </summary>
        private void TxtLightElevation_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent() || !TryParseFloat(TxtLightElevation.Text, out var value))
            {
                TxtLightElevation.Text = FormatFloat(_working.LightElevation, "0.#");
                return;
            }
            LightPicker.ElevationDeg = Math.Max(0, Math.Min(90, value));
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Tag holds a view ribbon id; an unknown id only sets the status. The preset's rotation
        /// and perspective go into _working, and LoadSettingsToUi moves the sliders under sync, so
        /// the slider handlers do not clear the ribbon id just stored.
        /// </summary>
        private void BtnQuickView_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent() || !(sender is Button button) || button.Tag == null)
                return;
            var ribbonId = button.Tag.ToString();
            if (!Shape3DEulerViewPresets.TryGetByRibbonId(ribbonId, out var preset))
            {
                SetStatus("未能识别视角预设。");
                return;
            }

            _working.ViewPresetRibbonId = ribbonId;
            _working.RotationX = preset.RotationX;
            _working.RotationY = preset.RotationY;
            _working.RotationZ = preset.RotationZ;
            _working.Perspective = preset.Perspective;
            LoadSettingsToUi();
            SetStatus("视角：" + preset.LabelZh);
            ScheduleLiveApply();
        }

        /// <summary>
        /// Any manual rotation clears the view preset id and the preset combo; only the text box of
        /// the slider that moved is updated.
        /// </summary>
        private void SlRotation_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!CanHandleUiEvent())
                return;
            _working.ViewPresetRibbonId = string.Empty;
            CbScenePreset.SelectedIndex = -1;
            if (ReferenceEquals(sender, SlRotX))
                TxtRotX.Text = FormatFloat((float)SlRotX.Value, "0.#");
            else if (ReferenceEquals(sender, SlRotY))
                TxtRotY.Text = FormatFloat((float)SlRotY.Value, "0.#");
            else if (ReferenceEquals(sender, SlRotZ))
                TxtRotZ.Text = FormatFloat((float)SlRotZ.Value, "0.#");
            ScheduleLiveApply();
        }

        private void SlPerspective_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (!CanHandleUiEvent())
                return;
            _working.ViewPresetRibbonId = string.Empty;
            CbScenePreset.SelectedIndex = -1;
            TxtPerspective.Text = FormatFloat((float)SlPerspective.Value, "0.#");
            ScheduleLiveApply();
        }

        /// <summary>
        /// Wraps typed angles, so -90 in the X box becomes 270. Tag X, Y or Z picks the slider;
        /// moving it raises the slider handler as well, and the debounce timer merges both
        /// schedules into one preview. Unparsable text is left as typed.
        /// </summary>
        private void TxtRotation_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent() || !(sender is System.Windows.Controls.TextBox box))
                return;
            if (!TryParseFloat(box.Text, out var angle))
                return;
            angle = NormalizeAngle(angle);
            _working.ViewPresetRibbonId = string.Empty;
            CbScenePreset.SelectedIndex = -1;
            switch (box.Tag as string)
            {
                case "X": SlRotX.Value = angle; break;
                case "Y": SlRotY.Value = angle; break;
                case "Z": SlRotZ.Value = angle; break;
            }
            ScheduleLiveApply();
        }

        /// <summary>
        /// Clamps the field of view to 0–120; bad text restores the slider value.
        /// </summary>
        private void TxtPerspective_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent() || !TryParseFloat(TxtPerspective.Text, out var fov))
            {
                TxtPerspective.Text = FormatFloat((float)SlPerspective.Value, "0.#");
                return;
            }
            SlPerspective.Value = Math.Max(0, Math.Min(120, fov));
            _working.ViewPresetRibbonId = string.Empty;
            CbScenePreset.SelectedIndex = -1;
            ScheduleLiveApply();
        }

        /// <summary>
        /// Restarts the timer so only the last of a burst of changes previews: slider steps 50 ms
        /// apart keep pushing the tick back, and one preview runs 120 ms after the last step.
        /// </summary>
        private void ScheduleLiveApply()
        {
            if (!_uiReady || _working == null || !_working.LivePreviewOnSlide)
                return;
            _liveApplyTimer.Stop();
            _liveApplyTimer.Start();
        }

        /// <summary>
        /// Reads all controls into _working before the preview, so values shown in controls but not
        /// yet stored are included.
        /// </summary>
        private void RunDeferredLiveApply()
        {
            if (!_uiReady || _working == null || !_allowLiveApply)
                return;
            SaveUiToSettings();
            Shape3DSceneRenderService.TryApplyLivePreview(_app, _working);
        }

        private void BtnApplySelection_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyScene(Shape3DSceneApplyScope.Selection);
        }

        private void BtnApplySlide_OnClick(object sender, RoutedEventArgs e)
        {
            ApplyScene(Shape3DSceneApplyScope.CurrentSlide);
        }

        /// <summary>
        /// Saves the controls, then writes the settings to the selection or the current slide and
        /// stores them as the preference; the status shows the object count or the exception
        /// message.
        /// </summary>
        private void ApplyScene(Shape3DSceneApplyScope scope)
        {
            if (!_uiReady || _working == null)
            {
                SetStatus("窗口尚未就绪。");
                return;
            }

            try
            {
                SaveUiToSettings();
                var count = Shape3DSceneRenderService.Apply(_app, _working, scope, savePreference: true);
                var scopeText = scope == Shape3DSceneApplyScope.Selection ? "选区" : "本页";
                SetStatus(string.Format(CultureInfo.CurrentCulture, "已确认写入{0} {1} 个对象。", scopeText, count));
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Saves and closes; the OnClosed override saves once more during the close.
        /// </summary>
        private void BtnClose_OnClick(object sender, RoutedEventArgs e)
        {
            SaveUiToSettings();
            Shape3DSceneSettingsStore.Save(_working);
            Close();
        }

        /// <summary>
        /// Refills the library combo from the store while _syncingMaterialLibraryCombo suppresses
        /// its handler, so a refresh never loads an entry into _working. With no id given, it keeps
        /// the current selection by entry Id; if that Id is gone, it picks the first entry, and an
        /// empty store leaves no selection. Null entries are skipped.
        /// </summary>
        private void RefreshMaterialLibraryCombo(string selectId = null)
        {
            if (CbMaterialLibrary == null)
                return;
            _syncingMaterialLibraryCombo = true;
            try
            {
                if (string.IsNullOrEmpty(selectId) &&
                    CbMaterialLibrary.SelectedItem is MaterialLibraryComboItem keepSel)
                    selectId = keepSel.Entry?.Id;

                CbMaterialLibrary.Items.Clear();
                var entries = Shape3DSceneMaterialLibraryStore.LoadEntries();
                MaterialLibraryComboItem match = null;
                foreach (var e in entries)
                {
                    if (e == null)
                        continue;
                    var item = new MaterialLibraryComboItem(e);
                    CbMaterialLibrary.Items.Add(item);
                    if (!string.IsNullOrEmpty(selectId) &&
                        string.Equals(e.Id, selectId, StringComparison.Ordinal))
                        match = item;
                }

                if (CbMaterialLibrary.Items.Count == 0)
                {
                    CbMaterialLibrary.SelectedIndex = -1;
                    return;
                }

                CbMaterialLibrary.SelectedItem = match ?? CbMaterialLibrary.Items[0];
            }
            finally
            {
                _syncingMaterialLibraryCombo = false;
            }
        }

        /// <summary>
        /// Null when nothing is selected or the combo does not exist.
        /// </summary>
        private Shape3DSceneMaterialEntry TryGetSelectedLibraryEntry()
        {
            return (CbMaterialLibrary?.SelectedItem as MaterialLibraryComboItem)?.Entry;
        }

        /// <summary>
        /// Copies the entry onto _working, then clears ApplyView in both the settings and its
        /// checkbox under sync. livePreview decides whether a preview is scheduled; the capture and
        /// apply buttons pass false.
        /// </summary>
        private void ApplyLibraryEntryToWorking(Shape3DSceneMaterialEntry entry, bool livePreview)
        {
            if (entry == null || _working == null)
                return;
            entry.ApplyTo(_working);
            _working.ApplyView = false;
            CbScenePreset.SelectedIndex = -1;
            _syncingUi = true;
            try
            {
                LoadSettingsToUi();
                if (ChkApplyView != null)
                    ChkApplyView.IsChecked = false;
            }
            finally
            {
                _syncingUi = false;
            }

            SetStatus("已加载材质库：" + entry.Name);
            if (livePreview)
                ScheduleLiveApply();
        }

        /// <summary>
        /// Ignores refresh-driven changes and events with nothing added. The name box always
        /// follows the selection, but an entry with the same Id as the last one loaded is not
        /// loaded again, so edits made since then are kept.
        /// </summary>
        private void CbMaterialLibrary_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_syncingMaterialLibraryCombo || !CanHandleUiEvent() || e.AddedItems.Count == 0)
                return;
            var entry = TryGetSelectedLibraryEntry();
            if (entry == null)
                return;
            if (TxtMaterialLibraryName != null)
                TxtMaterialLibraryName.Text = entry.Name;
            if (string.Equals(entry.Id, _lastLoadedLibraryEntryId, StringComparison.Ordinal))
                return;
            _lastLoadedLibraryEntryId = entry.Id;
            ApplyLibraryEntryToWorking(entry, true);
        }

        /// <summary>
        /// Runs the library dialog, then reloads the combo from the store so it matches what the
        /// dialog left there.
        /// </summary>
        private void BtnMaterialLibraryOpen_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            try
            {
                Shape3DMaterialLibraryService.RunWithDialog(_app);
                RefreshMaterialLibraryCombo(null);
                SetStatus("已打开材质库。");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Captures from the selection under the typed name, or null when blank, with fixed
        /// category and source strings, then selects the new entry and loads it without a preview.
        /// </summary>
        private void BtnMaterialLibraryCapture_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            try
            {
                var name = TxtMaterialLibraryName?.Text?.Trim();
                var entry = Shape3DSceneMaterialLibraryStore.CaptureFromSelection(_app, string.IsNullOrEmpty(name) ? null : name, "用户", "采集");
                if (TxtMaterialLibraryName != null)
                    TxtMaterialLibraryName.Text = entry.Name;
                RefreshMaterialLibraryCombo(entry.Id);
                ApplyLibraryEntryToWorking(entry, false);
                SetStatus("已采集入库：" + entry.Name);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Needs a non-blank name; saves the current controls into the library and selects the
        /// saved entry.
        /// </summary>
        private void BtnMaterialLibrarySave_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            SaveUiToSettings();
            var name = TxtMaterialLibraryName?.Text?.Trim();
            if (string.IsNullOrEmpty(name))
            {
                SetStatus("请填写材质名称后再保存。");
                return;
            }

            try
            {
                var entry = Shape3DSceneMaterialLibraryStore.SaveFromSettings(name, _working);
                RefreshMaterialLibraryCombo(entry.Id);
                SetStatus("已保存到材质库：" + entry.Name);
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Loads the selected entry into _working over the just-saved controls, then writes it to
        /// the selection and reports how many objects it reached.
        /// </summary>
        private void BtnMaterialLibraryApply_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            var entry = TryGetSelectedLibraryEntry();
            if (entry == null)
            {
                SetStatus("请先在材质库中选择条目。");
                return;
            }
            SaveUiToSettings();
            ApplyLibraryEntryToWorking(entry, false);
            try
            {
                var count = Shape3DSceneMaterialLibraryStore.ApplyEntryToSelection(_app, entry, _working);
                SetStatus(string.Format(CultureInfo.CurrentCulture, "已调用「{0}」写入选区 {1} 个对象。", entry.Name, count));
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Asks for confirmation with this window as owner; anything but Yes cancels. A failed
        /// delete leaves the combo as it was.
        /// </summary>
        private void BtnMaterialLibraryDelete_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            var entry = TryGetSelectedLibraryEntry();
            if (entry == null)
            {
                SetStatus("没有可删除的材质条目。");
                return;
            }
            var owner = this;
            if (System.Windows.MessageBox.Show(
                    owner,
                    string.Format(CultureInfo.CurrentCulture, "确定删除材质「{0}」？", entry.Name),
                    "FireLorvara",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                return;
            if (Shape3DSceneMaterialLibraryStore.TryDelete(entry.Id))
            {
                RefreshMaterialLibraryCombo(null);
                SetStatus("已删除：" + entry.Name);
            }
            else
            {
                SetStatus("删除失败。");
            }
        }

        /// <summary>
        /// After a file is chosen, Yes replaces the whole library, No merges into it and Cancel
        /// aborts; the combo is then reloaded and the imported count shown.
        /// </summary>
        private void BtnMaterialLibraryImport_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "FireLorvara 材质库 (*.json)|*.json|所有文件 (*.*)|*.*",
                Title = "导入材质库",
            };
            if (dlg.ShowDialog(this) != true)
                return;
            var result = System.Windows.MessageBox.Show(
                this,
                "选择「是」整库覆盖；选择「否」与本地库合并（同名更新）。",
                "导入方式",
                System.Windows.MessageBoxButton.YesNoCancel,
                System.Windows.MessageBoxImage.Question);
            if (result == System.Windows.MessageBoxResult.Cancel)
                return;
            try
            {
                var n = Shape3DSceneMaterialLibraryStore.ImportFromFile(dlg.FileName, result == System.Windows.MessageBoxResult.Yes);
                RefreshMaterialLibraryCombo(null);
                SetStatus(string.Format(CultureInfo.CurrentCulture, "已导入 {0} 条材质。", n));
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Writes the whole library to the chosen file.
        /// </summary>
        private void BtnMaterialLibraryExport_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "FireLorvara 材质库 (*.json)|*.json",
                FileName = "FireLorvara-material-library.json",
                Title = "导出材质库",
            };
            if (dlg.ShowDialog(this) != true)
                return;
            try
            {
                Shape3DSceneMaterialLibraryStore.ExportLibraryToFile(dlg.FileName);
                SetStatus("已导出材质库。");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Writes a pack archive and shows how many entries went into it.
        /// </summary>
        private void BtnMaterialLibraryExportPack_OnClick(object sender, RoutedEventArgs e)
        {
            if (!CanHandleUiEvent())
                return;
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "萤火材质包 (*.yhmat.zip)|*.yhmat.zip|Zip (*.zip)|*.zip",
                FileName = "yh-materials.yhmat.zip",
                Title = "导出材质包",
            };
            if (dlg.ShowDialog(this) != true)
                return;
            try
            {
                var n = Shape3DSceneMaterialLibraryStore.ExportPack(dlg.FileName);
                SetStatus("已导出材质包：" + n + " 项。");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
            }
        }

        /// <summary>
        /// Stops both timers so no tick runs on a closed window, saves the controls to the store,
        /// and swallows any error so closing always completes. Base OnClosed raises Closed
        /// afterwards, so OnWindowClosed unregisters only after the save.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _liveApplyTimer?.Stop();
                _topmostTimer?.Stop();
                SaveUiToSettings();
                Shape3DSceneSettingsStore.Save(_working);
            }
            catch
            {
            }
            base.OnClosed(e);
        }

        /// <summary>
        /// Side length of each material swatch, in device-independent units.
        /// </summary>
        private const int MaterialSwatchSize = 22;
        /// <summary>
        /// Parallel to Recipes; filled by BuildMaterialChips.
        /// </summary>
        private ToggleButton[] _materialChips;
        /// <summary>
        /// Swatch hosts parallel to the chips, replaced in place when the fill color changes.
        /// </summary>
        private ContentControl[] _materialSwatchHosts;
        /// <summary>
        /// True while RefreshMaterialLibraryCombo refills the combo.
        /// </summary>
        private bool _syncingMaterialLibraryCombo;

        #region 工具方法

        /// <summary>
        /// Gate for user-event handlers: the window is built, no sync is under way and settings
        /// exist.
        /// </summary>
        private bool CanHandleUiEvent()
        {
            return _uiReady && !_syncingUi && _working != null;
        }

        /// <summary>
        /// A null message clears the status line.
        /// </summary>
        private void SetStatus(string message)
        {
            if (TxtStatus != null)
                TxtStatus.Text = message ?? string.Empty;
        }

        /// <summary>
        /// Invariant culture keeps a dot as the separator: 12.34 with 0.# shows 12.3.
        /// </summary>
        private static string FormatFloat(float value, string format)
        {
            return value.ToString(format, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries invariant culture first, then the current culture. The Float style has no
        /// thousands separator, so 1,5 fails the first try and, in a culture with a comma decimal
        /// separator, parses as 1.5 on the second.
        /// </summary>
        private static bool TryParseFloat(string text, out float value)
        {
            return float.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || float.TryParse(text?.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Wraps into the range 0 up to 360: 725 gives 5, -30 gives 330, and 360 gives 0.
        /// </summary>
        private static float NormalizeAngle(float degrees)
        {
            var a = degrees % 360f;
            if (a < 0f)
                a += 360f;
            return a;
        }

        /// <summary>
        /// 0.25 shows as 25%.
        /// </summary>
        private static string FormatPercent(float fraction)
        {
            return (fraction * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Strips spaces and trailing percent signs, parses like TryParseFloat, then treats values
        /// above 1 as percentages: 35% gives 0.35, 0.4 stays 0.4, and 0.5% stays 0.5 because it is
        /// not above 1. Callers clamp the result.
        /// </summary>
        private static bool TryParsePercent(string text, out float fraction)
        {
            fraction = 0f;
            if (string.IsNullOrWhiteSpace(text))
                return false;
            var trimmed = text.Trim().TrimEnd('%').Trim();
            if (!float.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && !float.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out v))
                return false;
            fraction = v > 1f ? v / 100f : v;
            return true;
        }

        #endregion
    }
}
