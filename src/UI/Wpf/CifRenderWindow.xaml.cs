/*
 * Shows a crystal or molecular structure file in an interactive 3D viewport, lets the user tune
 * atom and bond sizes, lighting, supercell repeats, per-element and per-atom styles, and exports
 * the view as a PNG or inserts a model into PowerPoint. Parsing, supercell expansion and bond
 * rebuilding run on thread-pool tasks whose continuations go back through the Dispatcher, and each
 * continuation compares the structure it captured with the current field so it can drop results
 * that are out of date. _options is the shared state: SaveOptionsFromUi copies control values into
 * it, and scene, light and export code read from it. Bursts of slider and combo input go through
 * three debounce timers, and the _syncing flag stops handlers from reacting while code itself
 * writes control values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Microsoft.Win32;
using Point = System.Windows.Point;
using EVNERIA.Services;
using EVNERIA.Services.Cif;

namespace EVNERIA.UI.Wpf
{
    internal partial class CifRenderWindow
    {
        /// <summary>
        /// PowerPoint application handed in by the caller; only the PPT export uses it.
        /// </summary>
        private readonly Microsoft.Office.Interop.PowerPoint.Application _app;
        /// <summary>
        /// Working render settings for this window. Handlers change it in place, and it is
        /// persisted when the window closes.
        /// </summary>
        private CifRenderOptions _options;
        /// <summary>
        /// Displayed structure after supercell expansion and bond rebuilding; null until a load and
        /// expansion succeed. Selection indices and hidden indices point into its Atoms and Bonds
        /// lists.
        /// </summary>
        private CrystalStructure? _structure;
        /// <summary>
        /// Structure as parsed from the file. Each expansion clones it, so repeated supercell
        /// changes always start from the unexpanded cell. Background tasks also compare against it
        /// by reference to tell whether their result is out of date.
        /// </summary>
        private CrystalStructure? _structureBase;
        /// <summary>
        /// True while code is writing control values. Slider, chip, DPI and light handlers return
        /// early while it is set, so a programmatic write is not taken as a user edit and cannot
        /// feed back into itself.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Set by the rotation radio buttons to "free", "x", "y" or "z", and read on every
        /// auto-rotate tick to choose the rotate force.
        /// </summary>
        private string _rotationConstraint = "free";
        /// <summary>
        /// Fires while auto-rotate mode is checked; each tick nudges the camera controller.
        /// </summary>
        private readonly DispatcherTimer _autoRotateTimer;
        /// <summary>
        /// Current light group. It is kept so UpdateLights can remove the old group before it
        /// inserts a new one, which stops lights from piling up.
        /// </summary>
        private ModelVisual3D? _lightVisual;
        /// <summary>
        /// Visual holding the built structure model; RefreshSceneCore replaces it on every rebuild.
        /// </summary>
        private ModelVisual3D? _structureVisual;
        /// <summary>
        /// Index into _structure.Atoms or _structure.Bonds, chosen by _selectedKind; -1 together
        /// with PickKind.None means nothing is selected.
        /// </summary>
        private int _selectedIndex = -1;
        private CifScenePicker.PickKind _selectedKind = CifScenePicker.PickKind.None;
        /// <summary>
        /// Overlay that highlights the current selection; it is rebuilt separately from the
        /// structure visual.
        /// </summary>
        private ModelVisual3D? _selectionVisual;
        /// <summary>
        /// Debounce timers for a scene refresh, a bond-only rebuild and a full supercell rebuild.
        /// Each Schedule method restarts its timer, so only the last change in a burst triggers
        /// work.
        /// </summary>
        private readonly DispatcherTimer _refreshDebounce;
        private readonly DispatcherTimer _bondDebounce;
        private readonly DispatcherTimer _supercellDebounce;
        /// <summary>
        /// Set by the Schedule methods and cleared on the tick that does the work; a tick with no
        /// pending request does nothing.
        /// </summary>
        private bool _refreshPending;
        private bool _bondRebuildPending;
        private bool _supercellRebuildPending;
        /// <summary>
        /// One toggle per material preset; an array position equals the preset index passed to
        /// CifMaterialPresets.ApplyTo.
        /// </summary>
        private ToggleButton[]? _materialChips;

        /// <summary>
        /// Builds the timers and UI state in a fixed order. The combos and chips must exist before
        /// BindUiFromOptions selects values in them, and the bindings are set before WireEvents so
        /// those first writes do not fire handlers.
        /// </summary>
        public CifRenderWindow(Microsoft.Office.Interop.PowerPoint.Application app, CifRenderOptions options)
        {
            InitializeComponent();
            _app = app;
            // Works on a sanitized clone of the caller's options, or on defaults when options is
            // null, and never on the passed object itself.
            _options = CifRenderOptionsSanitizer.Sanitize(options?.Clone() ?? new CifRenderOptions());
            // A preset index outside 0..All.Length-1 (for example -1 from an older settings file)
            // is replaced by applying preset 9 to the options.
            if (_options.MaterialPresetIndex < 0 || _options.MaterialPresetIndex >= CifMaterialPresets.All.Length)
            {
                CifMaterialPresets.ApplyTo(_options, 9);
            }
            // A 50 ms interval gives about 20 rotate nudges per second while auto-rotate is on.
            _autoRotateTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _autoRotateTimer.Tick += AutoRotateTimer_OnTick;
            _refreshDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            // Each debounce tick stops its own timer first, so it fires once per burst rather than
            // repeating every 250 ms.
            _refreshDebounce.Tick += delegate
            {
                _refreshDebounce.Stop();
                if (_refreshPending)
                {
                    _refreshPending = false;
                    RefreshSceneCore();
                }
            };
            _bondDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _bondDebounce.Tick += delegate
            {
                _bondDebounce.Stop();
                if (_bondRebuildPending)
                {
                    _bondRebuildPending = false;
                    // Runs 350 ms after the last bond-tolerance change when no base structure is
                    // loaded.
                    RebuildBondsAndRefreshAsync();
                }
            };
            _supercellDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
            _supercellDebounce.Tick += delegate
            {
                _supercellDebounce.Stop();
                if (_supercellRebuildPending)
                {
                    _supercellRebuildPending = false;
                    // Passes false so a supercell change keeps the current camera instead of
                    // zooming to fit.
                    ApplyExpandedStructureAsync(false);
                }
            };

            // Picking, SetCameraDirection and the PPT export all cast Viewport.Camera to
            // PerspectiveCamera, so the camera has to be set here.
            Viewport.Camera = new PerspectiveCamera { FieldOfView = 45 };
            InitSupercellCombos();
            BuildMaterialChips();
            BindUiFromOptions();
            WireEvents();
            UpdateMouseBindings();
            // Builds the first light group from the values just bound, before any structure
            // exists.
            UpdateLights();

            // Reloads the last file once the window is shown. showError is false, so failures stay
            // silent and the persisted element styles, overrides and hidden indices are kept
            // rather than reset.
            Loaded += delegate
            {
                if (!string.IsNullOrWhiteSpace(_options.LastFilePath) && File.Exists(_options.LastFilePath))
                {
                    TryLoadStructureAsync(_options.LastFilePath, false);
                }
            };
        }

        /// <summary>
        /// Connects each control to the handler that rebuilds the right part of the scene. Lights
        /// update lights and schedule a refresh, render options only refresh, and bond tolerance
        /// and supercell combos trigger a re-expansion. The min and max passed to BindDouble clamp
        /// typed text only, for example atom radius 0.2..1.5.
        /// </summary>
        private void WireEvents()
        {
            BindDouble(SlAtomRadius, TxtAtomRadius, 0.2, 1.5, () => OnRenderOptionChanged());
            BindDouble(SlBondRadius, TxtBondRadius, 0.04, 1.0, () => OnRenderOptionChanged());
            BindDouble(SlBondTolerance, TxtBondTolerance, 0.85, 2.0, () => OnBondToleranceChanged());
            BindDouble(SlOutlineWidth, TxtOutlineWidth, 0, 0.02, () => OnRenderOptionChanged());
            BindDouble(SlMainLight, TxtMainLight, 0, 4, () => OnLightChanged());
            BindDouble(SlAmbientLight, TxtAmbientLight, 0, 4, () => OnLightChanged());
            LightDirectionPicker.DirectionChanged += delegate { OnLightDirectionChanged(); };
            CbTransparentBg.Checked += delegate { OnRenderOptionChanged(); };
            CbTransparentBg.Unchecked += delegate { OnRenderOptionChanged(); };
            CbSuperX.SelectionChanged += delegate { OnSupercellChanged(); };
            CbSuperY.SelectionChanged += delegate { OnSupercellChanged(); };
            CbSuperZ.SelectionChanged += delegate { OnSupercellChanged(); };
            RbDragRotate.Checked += delegate { UpdateAutoRotate(); };
            RbAutoRotate.Checked += delegate { UpdateAutoRotate(); };
            RbMouseRotate.Checked += delegate { UpdateMouseBindings(); };
            RbMousePan.Checked += delegate { UpdateMouseBindings(); };
            RbMouseSelect.Checked += delegate { UpdateMouseBindings(); };
            RbFreeRotate.Checked += delegate { UpdateRotationConstraint(); };
            RbRotateX.Checked += delegate { UpdateRotationConstraint(); };
            RbRotateY.Checked += delegate { UpdateRotationConstraint(); };
            RbRotateZ.Checked += delegate { UpdateRotationConstraint(); };
            // On close the controls are copied into _options before saving, so the last slider
            // positions are persisted.
            Closed += delegate
            {
                _autoRotateTimer.Stop();
                SaveOptionsFromUi();
                CifRenderOptionsStore.Save(_options);
            };
        }

        /// <summary>
        /// Pushes _options into every control after sanitizing it again. _syncing is raised first
        /// so the slider and checkbox writes below do not run their change handlers.
        /// </summary>
        private void BindUiFromOptions()
        {
            _syncing = true;
            _options = CifRenderOptionsSanitizer.Sanitize(_options);
            SlAtomRadius.Value = _options.AtomRadiusScale;
            SlBondRadius.Value = _options.BondRadiusScale;
            SlBondTolerance.Value = _options.BondTolerance;
            SlOutlineWidth.Value = _options.OutlineWidth;
            SlMainLight.Value = _options.MainLight;
            SlAmbientLight.Value = _options.AmbientLight;
            // Text boxes use invariant culture so "0.75" always parses back the same way in
            // SyncDoubleText, whatever the user's locale.
            TxtAtomRadius.Text = _options.AtomRadiusScale.ToString("0.##", CultureInfo.InvariantCulture);
            TxtBondRadius.Text = _options.BondRadiusScale.ToString("0.##", CultureInfo.InvariantCulture);
            TxtBondTolerance.Text = _options.BondTolerance.ToString("0.##", CultureInfo.InvariantCulture);
            TxtOutlineWidth.Text = _options.OutlineWidth.ToString("0.###", CultureInfo.InvariantCulture);
            TxtMainLight.Text = _options.MainLight.ToString("0.#", CultureInfo.InvariantCulture);
            TxtAmbientLight.Text = _options.AmbientLight.ToString("0.#", CultureInfo.InvariantCulture);
            LightDirectionPicker.AzimuthDeg = _options.LightAzimuthDeg;
            LightDirectionPicker.ElevationDeg = _options.LightElevationDeg;
            CbTransparentBg.IsChecked = _options.TransparentBackground;
            // The preview falls back to RGB 250,250,250 when the stored hex fails to parse.
            BgColorPreview.Background = new SolidColorBrush(
                ElementPalette.ParseHex(_options.BackgroundColorHex, Color.FromRgb(250, 250, 250)));
            // Out-of-range repeats are clamped to the 0..3 combo range.
            SetSupercellComboValues(_options.SupercellRepeatX, _options.SupercellRepeatY, _options.SupercellRepeatZ);
            SyncDpiButtons(_options.ExportMultiplier);
            SyncMaterialChips(_options.MaterialPresetIndex);
            _syncing = false;
        }

        /// <summary>
        /// Fills each supercell combo with "0" to "3", so SelectedIndex equals the repeat count
        /// directly.
        /// </summary>
        private void InitSupercellCombos()
        {
            foreach (var combo in new[] { CbSuperX, CbSuperY, CbSuperZ })
            {
                combo.Items.Clear();
                for (var i = 0; i <= 3; i++)
                {
                    combo.Items.Add(i.ToString(CultureInfo.InvariantCulture));
                }
            }
        }

        /// <summary>
        /// Clamps each repeat into 0..3 before selecting it, for example 5 becomes 3 and -2 becomes
        /// 0.
        /// </summary>
        private void SetSupercellComboValues(int x, int y, int z)
        {
            CbSuperX.SelectedIndex = Math.Max(0, Math.Min(3, x));
            CbSuperY.SelectedIndex = Math.Max(0, Math.Min(3, y));
            CbSuperZ.SelectedIndex = Math.Max(0, Math.Min(3, z));
        }

        /// <summary>
        /// Maps multiplier 1, 2 and 4 to the 150, 300 and 600 DPI toggles. Any other value leaves
        /// all three unchecked.
        /// </summary>
        private void SyncDpiButtons(int exportMultiplier)
        {
            _syncing = true;
            try
            {
                Dpi150.IsChecked = exportMultiplier == 1;
                Dpi300.IsChecked = exportMultiplier == 2;
                Dpi600.IsChecked = exportMultiplier == 4;
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Makes the three toggle buttons act as a radio group. The clicked one is forced checked
        /// and the others unchecked, so a second click on an active button cannot leave none
        /// selected.
        /// </summary>
        private void DpiButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (_syncing)
            {
                return;
            }
            _syncing = true;
            try
            {
                Dpi150.IsChecked = sender == Dpi150;
                Dpi300.IsChecked = sender == Dpi300;
                Dpi600.IsChecked = sender == Dpi600;
            }
            finally
            {
                _syncing = false;
            }
            // If neither 150 nor 600 is checked, the multiplier becomes 2.
            _options.ExportMultiplier = Dpi150.IsChecked == true ? 1 : (Dpi600.IsChecked == true ? 4 : 2);
        }

        /// <summary>
        /// Creates one chip per preset. The null check covers a template in which the chip panel
        /// does not exist.
        /// </summary>
        private void BuildMaterialChips()
        {
            if (MaterialChipPanel == null)
            {
                return;
            }
            MaterialChipPanel.Children.Clear();
            var presets = CifMaterialPresets.All;
            _materialChips = new ToggleButton[presets.Length];
            for (var i = 0; i < presets.Length; i++)
            {
                // Copies the loop variable so each Click closure keeps its own preset index rather
                // than the last one.
                var index = i;
                var chip = new ToggleButton
                {
                    Content = presets[i].Name,
                    Tag = index,
                    Style = (Style)FindResource("MaterialChip")
                };
                chip.Click += (_, __) => OnMaterialPresetClick(index);
                _materialChips[i] = chip;
                MaterialChipPanel.Children.Add(chip);
            }
        }

        /// <summary>
        /// Checks exactly one chip. An index outside the array is clamped to the nearest valid
        /// chip, so -1 checks chip 0.
        /// </summary>
        private void SyncMaterialChips(int selectedIndex)
        {
            if (_materialChips == null)
            {
                return;
            }
            _syncing = true;
            try
            {
                selectedIndex = Math.Max(0, Math.Min(_materialChips.Length - 1, selectedIndex));
                for (var i = 0; i < _materialChips.Length; i++)
                {
                    _materialChips[i].IsChecked = i == selectedIndex;
                }
            }
            finally
            {
                _syncing = false;
            }
        }

        /// <summary>
        /// Applies a preset to _options, then mirrors the outline and light values it may have
        /// changed back into the sliders and text boxes.
        /// </summary>
        private void OnMaterialPresetClick(int index)
        {
            if (_syncing)
            {
                return;
            }
            CifMaterialPresets.ApplyTo(_options, index);
            // The writes run under _syncing so the slider handlers do not call SaveOptionsFromUi
            // midway and overwrite preset values with stale control values.
            _syncing = true;
            try
            {
                SlOutlineWidth.Value = _options.OutlineWidth;
                SlMainLight.Value = _options.MainLight;
                SlAmbientLight.Value = _options.AmbientLight;
                TxtOutlineWidth.Text = _options.OutlineWidth.ToString("0.###", CultureInfo.InvariantCulture);
                TxtMainLight.Text = _options.MainLight.ToString("0.#", CultureInfo.InvariantCulture);
                TxtAmbientLight.Text = _options.AmbientLight.ToString("0.#", CultureInfo.InvariantCulture);
                SyncMaterialChips(index);
            }
            finally
            {
                _syncing = false;
            }
            // Called after _syncing is cleared, because UpdateLights returns early while the flag
            // is set.
            UpdateLights();
            ScheduleRefreshScene();
        }

        /// <summary>
        /// Copies every control into _options. Almost every change path calls it first, so builders
        /// and exporters reading _options see the current UI.
        /// </summary>
        private void SaveOptionsFromUi()
        {
            _options.AtomRadiusScale = SlAtomRadius.Value;
            _options.BondRadiusScale = SlBondRadius.Value;
            _options.BondTolerance = SlBondTolerance.Value;
            // A combo with no selection (SelectedIndex -1) keeps the previous repeat value instead
            // of storing -1.
            _options.SupercellRepeatX = CbSuperX.SelectedIndex >= 0 ? CbSuperX.SelectedIndex : _options.SupercellRepeatX;
            _options.SupercellRepeatY = CbSuperY.SelectedIndex >= 0 ? CbSuperY.SelectedIndex : _options.SupercellRepeatY;
            _options.SupercellRepeatZ = CbSuperZ.SelectedIndex >= 0 ? CbSuperZ.SelectedIndex : _options.SupercellRepeatZ;
            _options.OutlineWidth = SlOutlineWidth.Value;
            _options.MainLight = SlMainLight.Value;
            _options.AmbientLight = SlAmbientLight.Value;
            _options.LightAzimuthDeg = LightDirectionPicker.AzimuthDeg;
            _options.LightElevationDeg = LightDirectionPicker.ElevationDeg;
            _options.TransparentBackground = CbTransparentBg.IsChecked == true;
            _options.ExportMultiplier = Dpi150.IsChecked == true ? 1 : (Dpi600.IsChecked == true ? 4 : 2);
            _options.MaterialPresetIndex = GetSelectedMaterialPresetIndex();
            // The background hex is taken from the preview brush, which the background color
            // handler keeps in step with _options.
            var bgBrush = BgColorPreview.Background as SolidColorBrush;
            if (bgBrush != null)
            {
                _options.BackgroundColorHex = ElementPalette.ColorToHex(bgBrush.Color);
            }
        }

        /// <summary>
        /// Returns the index of the first checked chip, or the stored index when there are no chips
        /// or none is checked.
        /// </summary>
        private int GetSelectedMaterialPresetIndex()
        {
            if (_materialChips == null)
            {
                return _options.MaterialPresetIndex;
            }
            for (var i = 0; i < _materialChips.Length; i++)
            {
                if (_materialChips[i].IsChecked == true)
                {
                    return i;
                }
            }
            return _options.MaterialPresetIndex;
        }

        /// <summary>
        /// Opens a file picker that starts in the folder of the last file, or in the user's
        /// documents folder when there is none, then starts an error-reporting load.
        /// </summary>
        private void BtnSelectFile_OnClick(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Filter = "结构文件|*.cif;*.mol;*.vasp;POSCAR;CONTCAR|CIF (*.cif)|*.cif|MOL (*.mol)|*.mol|POSCAR/VASP|*.vasp;POSCAR;CONTCAR|所有文件|*.*",
                FileName = string.IsNullOrWhiteSpace(_options.LastFilePath) ? string.Empty : Path.GetFileName(_options.LastFilePath),
                InitialDirectory = string.IsNullOrWhiteSpace(_options.LastFilePath)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
                    : Path.GetDirectoryName(_options.LastFilePath)
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            TryLoadStructureAsync(dialog.FileName, true);
        }

        /// <summary>
        /// Parses the file on the thread pool and applies the result on the UI thread through
        /// BeginInvoke, because controls may only be touched from the dispatcher thread. The select
        /// button is disabled during the parse so a second load cannot start over it.
        /// </summary>
        private void TryLoadStructureAsync(string path, bool showError)
        {
            TxtFileName.Text = "正在加载 " + Path.GetFileName(path) + "…";
            BtnSelectFile.IsEnabled = false;
            // ContinueWith runs whether the parse faulted or not, so the continuation checks
            // IsFaulted before reading Result.
            Task.Run(() => StructureFileParser.Parse(path)).ContinueWith(delegate (Task<CrystalStructure> t)
            {
                Dispatcher.BeginInvoke((Action)delegate
                {
                    BtnSelectFile.IsEnabled = true;
                    if (t.IsFaulted)
                    {
                        // A failed load clears both structures, so later handlers see no structure
                        // at all.
                        _structureBase = null;
                        _structure = null;
                        TxtFileName.Text = "未选择文件";
                        if (showError)
                        {
                            var msg = t.Exception?.GetBaseException()?.Message ?? "导入失败";
                            MessageBox.Show(this, msg, "导入失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        return;
                    }
                    _structureBase = t.Result;
                    _options.LastFilePath = path;
                    // showError is true only for user-picked files. In that case the per-element
                    // styles, per-atom overrides and hidden lists are reset, because their atom
                    // and bond indices belong to the previous file. The startup reload keeps the
                    // persisted ones.
                    if (showError)
                    {
                        _options.ElementStyles.Clear();
                        _options.AtomOverrides = new Dictionary<int, AtomInstanceOverride>();
                        _options.HiddenAtomIndices = new List<int>();
                        _options.HiddenBondIndices = new List<int>();
                        _options.AtomRadiusScale = 0.75;
                        _options.BondRadiusScale = 0.15;
                        _options.BondTolerance = 1.05;
                        CrystalSceneBuilder.ResetElementStylesToDefaults(_structureBase, _options);
                        ClearSelection();
                        // Resets to preset 9 and pushes all reset values back into the controls so
                        // the following SaveOptionsFromUi does not restore the old slider values.
                        CifMaterialPresets.ApplyTo(_options, 9);
                        BindUiFromOptions();
                    }
                    SaveOptionsFromUi();
                    // Expands with zoom-to-fit so a newly loaded structure is framed in view.
                    ApplyExpandedStructureAsync(true);
                });
            });
        }

        /// <summary>
        /// Builds the displayed structure from _structureBase: it clones the base, expands it by
        /// the current repeats and rebuilds its bonds off the UI thread, then swaps the result in.
        /// </summary>
        private void ApplyExpandedStructureAsync(bool zoomExtents)
        {
            if (_structureBase == null)
            {
                return;
            }
            SaveOptionsFromUi();
            // The repeats, tolerance and base are captured on the UI thread, so the background
            // delegate never reads controls or _options.
            var baseStructure = _structureBase;
            var rx = _options.SupercellRepeatX;
            var ry = _options.SupercellRepeatY;
            var rz = _options.SupercellRepeatZ;
            var tolerance = _options.BondTolerance;
            if (rx > 0 || ry > 0 || rz > 0)
            {
                TxtFileName.Text = "正在扩展晶胞 " + CrystalSupercellBuilder.DescribeRepeat(rx, ry, rz) + "…";
            }
            Task.Run(delegate
            {
                // Expands a clone so _structureBase stays the single unexpanded cell for later
                // repeat changes.
                var expanded = baseStructure.Clone();
                CrystalSupercellBuilder.ExpandDisplayUnitCells(expanded, rx, ry, rz);
                // True when any repeat is above 0 or the file supplied no bonds. For example
                // repeats 0,0,0 on a file with bonds gives false, and repeats 1,0,0 gives true.
                var preferFileBonds = (rx > 0 || ry > 0 || rz > 0) || !expanded.BondsFromFile;
                CrystalBondBuilder.RebuildBonds(expanded, tolerance, preferFileBonds);
                return expanded;
            }).ContinueWith(delegate (Task<CrystalStructure> t)
            {
                Dispatcher.BeginInvoke((Action)delegate
                {
                    // If another file was loaded while this ran, _structureBase points to a
                    // different object and the result is dropped. An error is shown only when the
                    // failed task still belongs to the current base.
                    if (_structureBase != baseStructure || t.IsFaulted)
                    {
                        if (t.IsFaulted && _structureBase == baseStructure)
                        {
                            var msg = t.Exception?.GetBaseException()?.Message ?? "晶胞扩展失败";
                            MessageBox.Show(this, msg, "晶胞扩展", MessageBoxButton.OK, MessageBoxImage.Warning);
                            UpdateFileNameLabel();
                        }
                        return;
                    }
                    _structure = t.Result;
                    // Element styles are synced against the base, not the expanded copy, before
                    // the style panel and scene are rebuilt from them.
                    CrystalSceneBuilder.SyncElementStyles(_structureBase, _options);
                    UpdateFileNameLabel();
                    RebuildElementStylePanel();
                    RefreshSceneCore();
                    if (zoomExtents)
                    {
                        Viewport.ZoomExtents(400);
                    }
                });
            });
        }

        /// <summary>
        /// Shows the file name with the atom count, bond count, bond source and supercell repeat of
        /// the displayed structure. It falls back to the no-file text when nothing is displayed or
        /// no path is stored.
        /// </summary>
        private void UpdateFileNameLabel()
        {
            if (_structure == null || string.IsNullOrWhiteSpace(_options.LastFilePath))
            {
                TxtFileName.Text = "未选择文件";
                return;
            }
            // The extra note is added only above 180 atoms, for example 181 atoms adds it and 180
            // does not.
            var hint = _structure.Atoms.Count > 180 ? "，已隐藏 H" : string.Empty;
            var supercellHint = (_options.SupercellRepeatX > 0 || _options.SupercellRepeatY > 0 || _options.SupercellRepeatZ > 0)
                ? "，" + CrystalSupercellBuilder.DescribeRepeat(_options.SupercellRepeatX, _options.SupercellRepeatY, _options.SupercellRepeatZ)
                : string.Empty;
            var bondSrc = _structure.BondsFromFile ? "，文件键" : "，自动键";
            TxtFileName.Text = Path.GetFileName(_options.LastFilePath)
                + "（" + _structure.Atoms.Count + " 原子，" + _structure.Bonds.Count + " 键" + bondSrc + supercellHint + hint + "）";
        }

        /// <summary>
        /// Rebuilds one row per element present in the base structure: a color swatch, the element
        /// label and a radius box. Each control's Tag holds the ElementRenderStyle object from
        /// _options.ElementStyles, so edits change that object directly.
        /// </summary>
        private void RebuildElementStylePanel()
        {
            ElementStyleHost.Children.Clear();
            if (_structureBase == null)
            {
                return;
            }
            CrystalSceneBuilder.SyncElementStyles(_structureBase, _options);
            // Lookup is by normalized element name, ignoring case. ToDictionary throws on a
            // duplicate key, so ElementStyles must hold at most one entry per normalized element.
            var styleByElement = _options.ElementStyles.ToDictionary(
                s => ElementPalette.Normalize(s.Element),
                s => s,
                StringComparer.OrdinalIgnoreCase);
            foreach (var element in CrystalSceneBuilder.GetStructureElements(_structureBase))
            {
                ElementRenderStyle style;
                // Elements with no matching style get no row.
                if (!styleByElement.TryGetValue(element, out style))
                {
                    continue;
                }
                var panel = new Grid { Margin = new Thickness(0, 0, 0, 6) };
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // The swatch shows the element's default color when the stored hex fails to parse.
                var colorColor = ElementPalette.ParseHex(style.ColorHex, ElementPalette.GetDefaultColor(style.Element));
                var preview = new Border
                {
                    Width = 24,
                    Height = 24,
                    CornerRadius = new CornerRadius(4),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
                    BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush(colorColor),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = style
                };
                preview.MouseLeftButtonUp += ElementColorPreview_OnClick;
                var label = new TextBlock
                {
                    Text = style.Element,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 8, 0),
                    FontWeight = FontWeights.SemiBold
                };
                var textBox = new TextBox
                {
                    Width = 52,
                    Height = 26,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Text = style.RadiusScale.ToString("0.##", CultureInfo.InvariantCulture),
                    Tag = style
                };
                var radiusHead = new TextBlock
                {
                    Text = "半径",
                    VerticalAlignment = VerticalAlignment.Center,
                    Foreground = new SolidColorBrush(Color.FromRgb(156, 163, 175)),
                    FontSize = 12,
                    Margin = new Thickness(0, 0, 6, 0)
                };
                textBox.LostFocus += ElementRadius_OnLostFocus;
                Grid.SetColumn(preview, 0);
                Grid.SetColumn(label, 1);
                Grid.SetColumn(radiusHead, 2);
                Grid.SetColumn(textBox, 3);
                panel.Children.Add(preview);
                panel.Children.Add(label);
                panel.Children.Add(radiusHead);
                panel.Children.Add(textBox);
                ElementStyleHost.Children.Add(panel);
            }
        }

        /// <summary>
        /// Opens a color dialog for an element swatch and writes the chosen color into the
        /// ElementRenderStyle held in the Tag. That is the same object stored in _options, so the
        /// scheduled refresh picks it up.
        /// </summary>
        private void ElementColorPreview_OnClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var border = sender as Border;
            if (border == null)
            {
                return;
            }
            var style = border.Tag as ElementRenderStyle;
            if (style == null)
            {
                return;
            }
            // WinForms ColorDialog works with System.Drawing colors, so the current WPF color is
            // split into R, G and B; alpha is not carried over.
            var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(
                    ElementPalette.ParseHex(style.ColorHex, ElementPalette.GetDefaultColor(style.Element)).R,
                    ElementPalette.ParseHex(style.ColorHex, ElementPalette.GetDefaultColor(style.Element)).G,
                    ElementPalette.ParseHex(style.ColorHex, ElementPalette.GetDefaultColor(style.Element)).B)
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            style.ColorHex = ElementPalette.ColorToHex(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
            border.Background = new SolidColorBrush(ElementPalette.ParseHex(style.ColorHex, Colors.Gray));
            RefreshScene();
        }

        /// <summary>
        /// Commits a typed element radius. Unparsable text reverts to the current value, and the
        /// result is clamped to 0.2..3.0, for example "5" becomes 3 and "0.1" becomes 0.2.
        /// </summary>
        private void ElementRadius_OnLostFocus(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }
            var style = textBox.Tag as ElementRenderStyle;
            if (style == null)
            {
                return;
            }
            double value;
            if (!double.TryParse(textBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                value = style.RadiusScale;
            }
            style.RadiusScale = Math.Max(0.2, Math.Min(3.0, value));
            textBox.Text = style.RadiusScale.ToString("0.##", CultureInfo.InvariantCulture);
            RefreshScene();
        }

        /// <summary>
        /// Picks a new background color and applies it to both the preview and the viewport at
        /// once, with no scene rebuild, since the background is not part of the 3D model.
        /// </summary>
        private void BgColorPreview_OnClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var current = ElementPalette.ParseHex(_options.BackgroundColorHex, Color.FromRgb(250, 250, 250));
            var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B)
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            _options.BackgroundColorHex = ElementPalette.ColorToHex(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
            BgColorPreview.Background = new SolidColorBrush(ElementPalette.ParseHex(_options.BackgroundColorHex, Colors.WhiteSmoke));
            Viewport.Background = new SolidColorBrush(ElementPalette.ParseHex(_options.BackgroundColorHex, Colors.WhiteSmoke));
        }

        /// <summary>
        /// Light changes update the light visual immediately and also schedule a scene refresh.
        /// </summary>
        private void OnLightDirectionChanged()
        {
            if (_syncing)
            {
                return;
            }
            SaveOptionsFromUi();
            UpdateLights();
            ScheduleRefreshScene();
        }

        private void OnLightChanged()
        {
            if (_syncing)
            {
                return;
            }
            SaveOptionsFromUi();
            UpdateLights();
            ScheduleRefreshScene();
        }

        /// <summary>
        /// For size, outline and transparency changes only a debounced full scene refresh is
        /// needed.
        /// </summary>
        private void OnRenderOptionChanged()
        {
            if (_syncing)
            {
                return;
            }
            SaveOptionsFromUi();
            ScheduleRefreshScene();
        }

        /// <summary>
        /// Bond tolerance affects bond generation. With a base loaded, the whole expansion is
        /// redone so bonds are rebuilt from a fresh clone at the new tolerance; otherwise a
        /// bond-only rebuild is scheduled.
        /// </summary>
        private void OnBondToleranceChanged()
        {
            if (_syncing)
            {
                return;
            }
            SaveOptionsFromUi();
            if (_structureBase != null)
            {
                ScheduleSupercellRebuild();
            }
            else
            {
                ScheduleBondRebuild();
            }
        }

        private void OnSupercellChanged()
        {
            if (_syncing)
            {
                return;
            }
            SaveOptionsFromUi();
            ScheduleSupercellRebuild();
        }

        /// <summary>
        /// Restarting the timer on each call means only the last change within 350 ms triggers the
        /// expensive rebuild.
        /// </summary>
        private void ScheduleSupercellRebuild()
        {
            _supercellRebuildPending = true;
            _supercellDebounce.Stop();
            _supercellDebounce.Start();
        }

        private void ScheduleRefreshScene()
        {
            _refreshPending = true;
            _refreshDebounce.Stop();
            _refreshDebounce.Start();
        }

        private void ScheduleBondRebuild()
        {
            _bondRebuildPending = true;
            _bondDebounce.Stop();
            _bondDebounce.Start();
        }

        /// <summary>
        /// Rebuilds bonds of the displayed structure in place on the thread pool, reading the
        /// tolerance from the slider on the UI thread first. If _structure has been replaced by the
        /// time the task finishes, or the task faulted, nothing is refreshed.
        /// </summary>
        private void RebuildBondsAndRefreshAsync()
        {
            if (_structure == null)
            {
                return;
            }
            var structure = _structure;
            var tolerance = SlBondTolerance.Value;
            Task.Run(delegate
            {
                CrystalBondBuilder.RebuildBonds(structure, tolerance, true);
                return structure.Bonds.Count;
            }).ContinueWith(delegate (Task<int> t)
            {
                Dispatcher.BeginInvoke((Action)delegate
                {
                    if (_structure != structure || t.IsFaulted)
                    {
                        return;
                    }
                    UpdateFileNameLabel();
                    RefreshSceneCore();
                });
            });
        }

        /// <summary>
        /// Element edits and deletions go through the same 250 ms debounce as slider changes.
        /// </summary>
        private void RefreshScene()
        {
            ScheduleRefreshScene();
        }

        /// <summary>
        /// Rebuilds the whole structure model from _options, then re-adds lights and the selection
        /// highlight. The background is applied in both branches, so clearing the structure still
        /// shows the chosen color.
        /// </summary>
        private void RefreshSceneCore()
        {
            if (_structureVisual != null)
            {
                Viewport.Children.Remove(_structureVisual);
                _structureVisual = null;
            }
            if (_structure == null)
            {
                Viewport.Background = new SolidColorBrush(
                    ElementPalette.ParseHex(_options.BackgroundColorHex, Color.FromRgb(250, 250, 250)));
                return;
            }
            // Captures the current controls so the builder sees the latest values even when this
            // runs from a timer.
            SaveOptionsFromUi();
            var model = CrystalSceneBuilder.Build(_structure, _options);
            _structureVisual = new ModelVisual3D { Content = model };
            Viewport.Children.Add(_structureVisual);
            UpdateLights();
            UpdateSelectionHighlight();
            Viewport.Background = new SolidColorBrush(
                ElementPalette.ParseHex(_options.BackgroundColorHex, Color.FromRgb(250, 250, 250)));
        }


        /// <summary>
        /// Replaces the highlight overlay. It is removed first in every case, so clearing the
        /// selection or losing the structure also removes the old highlight.
        /// </summary>
        private void UpdateSelectionHighlight()
        {
            if (_selectionVisual != null)
            {
                Viewport.Children.Remove(_selectionVisual);
                _selectionVisual = null;
            }
            if (_structure == null || _selectedKind == CifScenePicker.PickKind.None || _selectedIndex < 0)
            {
                return;
            }
            var hl = CrystalSceneBuilder.BuildSelectionHighlight(_structure, _options, _selectedKind, _selectedIndex);
            // An empty group from the builder, for example for an index the builder cannot
            // resolve, adds no visual.
            if (hl.Children.Count == 0)
            {
                return;
            }
            _selectionVisual = new ModelVisual3D { Content = hl };
            Viewport.Children.Add(_selectionVisual);
        }

        /// <summary>
        /// Uses the preview event so the pick runs before the viewport's own mouse gestures, and
        /// only in select mode. A miss clears the selection. A hit is marked handled so the click
        /// does not also reach the viewport's gestures.
        /// </summary>
        private void Viewport_OnPreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (RbMouseSelect.IsChecked != true || _structure == null)
            {
                return;
            }
            var camera = Viewport.Camera as PerspectiveCamera;
            if (camera == null)
            {
                return;
            }
            var position = e.GetPosition(Viewport);
            var result = CifScenePicker.Pick(
                _structure,
                _options,
                camera,
                position,
                Viewport.ActualWidth,
                Viewport.ActualHeight);
            if (result.Kind == CifScenePicker.PickKind.None)
            {
                ClearSelection();
                return;
            }
            _selectedKind = result.Kind;
            _selectedIndex = result.Index;
            UpdateSelectionUi();
            UpdateSelectionHighlight();
            e.Handled = true;
        }

        /// <summary>
        /// Delete removes the current selection only when something is selected; other keys pass
        /// through.
        /// </summary>
        private void Window_OnPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Delete
                && _selectedKind != CifScenePicker.PickKind.None
                && _selectedIndex >= 0)
            {
                DeleteSelection();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Resets the selection to none and refreshes both the side panel and the highlight.
        /// </summary>
        private void ClearSelection()
        {
            _selectedKind = CifScenePicker.PickKind.None;
            _selectedIndex = -1;
            UpdateSelectionUi();
            UpdateSelectionHighlight();
        }

        /// <summary>
        /// Enables the selection controls and fills the info panel. An index counts as selected
        /// only if it is still inside the current Atoms or Bonds list, so an index left over from a
        /// smaller structure shows as not selected.
        /// </summary>
        private void UpdateSelectionUi()
        {
            var atomSelected = _selectedKind == CifScenePicker.PickKind.Atom
                && _selectedIndex >= 0
                && _structure != null
                && _selectedIndex < _structure.Atoms.Count;
            var bondSelected = _selectedKind == CifScenePicker.PickKind.Bond
                && _selectedIndex >= 0
                && _structure != null
                && _selectedIndex < _structure.Bonds.Count;
            var any = atomSelected || bondSelected;
            BtnDeleteSelection.IsEnabled = any;
            BtnRestoreColor.IsEnabled = atomSelected;
            SlSelectedSize.IsEnabled = atomSelected;
            TxtSelectedSize.IsEnabled = atomSelected;
            SelectedColorPreview.IsEnabled = atomSelected;
            if (!any)
            {
                TxtSelectionInfo.Text = "未选中";
                SelectedColorPreview.Background = new SolidColorBrush(Color.FromRgb(229, 231, 235));
                return;
            }
            if (atomSelected)
            {
                var atom = _structure!.Atoms[_selectedIndex];
                TxtSelectionInfo.Text = "原子 " + atom.Element + " (#" + (_selectedIndex + 1) + ")";
                var color = CrystalSceneBuilder.ResolveAtomColorForUi(_structure, _options, _selectedIndex);
                SelectedColorPreview.Background = new SolidColorBrush(color);
                var radiusScale = GetSelectedAtomRadiusScale();
                // The size slider is set under _syncing so SlSelectedSize_OnValueChanged does not
                // create an override just because an atom was selected.
                _syncing = true;
                SlSelectedSize.Value = radiusScale;
                TxtSelectedSize.Text = radiusScale.ToString("0.##", CultureInfo.InvariantCulture);
                _syncing = false;
                return;
            }
            TxtSelectionInfo.Text = "化学键 #" + (_selectedIndex + 1);
            SelectedColorPreview.Background = new SolidColorBrush(Color.FromRgb(200, 200, 205));
        }

        /// <summary>
        /// Returns the selected atom's radius override, or 1.0 when there is none or the stored
        /// value is 0 or negative.
        /// </summary>
        private double GetSelectedAtomRadiusScale()
        {
            AtomInstanceOverride ov;
            if (_options.AtomOverrides != null && _options.AtomOverrides.TryGetValue(_selectedIndex, out ov)
                && ov.RadiusScale > 0)
            {
                return ov.RadiusScale;
            }
            return 1.0;
        }

        /// <summary>
        /// Creates the override dictionary if it is null, and adds a new override with radius 1.0
        /// if the atom has none, so callers can set one property without losing defaults.
        /// </summary>
        private AtomInstanceOverride GetOrCreateAtomOverride(int atomIndex)
        {
            _options.AtomOverrides = _options.AtomOverrides ?? new Dictionary<int, AtomInstanceOverride>();
            AtomInstanceOverride ov;
            if (!_options.AtomOverrides.TryGetValue(atomIndex, out ov))
            {
                ov = new AtomInstanceOverride { RadiusScale = 1.0 };
                _options.AtomOverrides[atomIndex] = ov;
            }
            return ov;
        }

        /// <summary>
        /// Sets a per-atom color override from a color dialog seeded with the atom's current
        /// resolved color. Only valid atom selections are handled.
        /// </summary>
        private void SelectedColorPreview_OnClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_selectedKind != CifScenePicker.PickKind.Atom || _structure == null || _selectedIndex < 0
                || _selectedIndex >= _structure.Atoms.Count)
            {
                return;
            }
            var atom = _structure.Atoms[_selectedIndex];
            var current = CrystalSceneBuilder.ResolveAtomColorForUi(_structure, _options, _selectedIndex);
            var dialog = new System.Windows.Forms.ColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(current.R, current.G, current.B)
            };
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }
            var ov = GetOrCreateAtomOverride(_selectedIndex);
            ov.ColorHex = ElementPalette.ColorToHex(Color.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B));
            // If the stored hex fails to parse, the preview keeps the previous color.
            SelectedColorPreview.Background = new SolidColorBrush(ElementPalette.ParseHex(ov.ColorHex, current));
            RefreshScene();
            UpdateSelectionHighlight();
        }

        /// <summary>
        /// Writes a slider change to the atom's override, clamped to 0.3..2.5, and mirrors it into
        /// the text box under _syncing.
        /// </summary>
        private void SlSelectedSize_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_syncing || _selectedKind != CifScenePicker.PickKind.Atom || _selectedIndex < 0)
            {
                return;
            }
            var scale = Math.Max(0.3, Math.Min(2.5, SlSelectedSize.Value));
            GetOrCreateAtomOverride(_selectedIndex).RadiusScale = scale;
            _syncing = true;
            TxtSelectedSize.Text = scale.ToString("0.##", CultureInfo.InvariantCulture);
            _syncing = false;
            ScheduleRefreshScene();
        }

        /// <summary>
        /// Commits typed size text. Unparsable input falls back to the current override, and the
        /// value is clamped to 0.3..2.5, for example "4" becomes 2.5. The slider is then set under
        /// _syncing so its handler does not write the value a second time.
        /// </summary>
        private void TxtSelectedSize_OnLostFocus(object sender, RoutedEventArgs e)
        {
            if (_syncing || _selectedKind != CifScenePicker.PickKind.Atom)
            {
                return;
            }
            double value;
            if (!double.TryParse(TxtSelectedSize.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                value = GetSelectedAtomRadiusScale();
            }
            value = Math.Max(0.3, Math.Min(2.5, value));
            _syncing = true;
            SlSelectedSize.Value = value;
            TxtSelectedSize.Text = value.ToString("0.##", CultureInfo.InvariantCulture);
            _syncing = false;
            GetOrCreateAtomOverride(_selectedIndex).RadiusScale = value;
            ScheduleRefreshScene();
        }

        /// <summary>
        /// Clears the atom's color override. The whole override is removed when its radius is
        /// effectively the default 1.0 (within 0.001) or not positive, so 1.0004 is removed while
        /// 1.2 is kept with only the color cleared.
        /// </summary>
        private void BtnRestoreColor_OnClick(object sender, RoutedEventArgs e)
        {
            if (_selectedKind != CifScenePicker.PickKind.Atom || _selectedIndex < 0)
            {
                return;
            }
            AtomInstanceOverride ov;
            if (_options.AtomOverrides != null && _options.AtomOverrides.TryGetValue(_selectedIndex, out ov))
            {
                ov.ColorHex = null;
                if (ov.RadiusScale <= 0 || Math.Abs(ov.RadiusScale - 1.0) < 0.001)
                {
                    _options.AtomOverrides.Remove(_selectedIndex);
                }
            }
            UpdateSelectionUi();
            RefreshScene();
        }

        private void BtnDeleteSelection_OnClick(object sender, RoutedEventArgs e)
        {
            DeleteSelection();
        }

        /// <summary>
        /// Hides the selection rather than removing it from the structure, so atom and bond indices
        /// stay stable for overrides and for later deletions.
        /// </summary>
        private void DeleteSelection()
        {
            if (_structure == null || _selectedKind == CifScenePicker.PickKind.None || _selectedIndex < 0)
            {
                return;
            }
            // The hidden lists are created on first use; the Contains checks keep each index
            // listed once.
            _options.HiddenAtomIndices = _options.HiddenAtomIndices ?? new List<int>();
            _options.HiddenBondIndices = _options.HiddenBondIndices ?? new List<int>();
            if (_selectedKind == CifScenePicker.PickKind.Atom)
            {
                if (!_options.HiddenAtomIndices.Contains(_selectedIndex))
                {
                    _options.HiddenAtomIndices.Add(_selectedIndex);
                }
                // Hiding an atom also hides every bond that has that atom as either endpoint.
                for (var i = 0; i < _structure.Bonds.Count; i++)
                {
                    var bond = _structure.Bonds[i];
                    if (bond.AtomA == _selectedIndex || bond.AtomB == _selectedIndex)
                    {
                        if (!_options.HiddenBondIndices.Contains(i))
                        {
                            _options.HiddenBondIndices.Add(i);
                        }
                    }
                }
            }
            else if (_selectedKind == CifScenePicker.PickKind.Bond)
            {
                if (!_options.HiddenBondIndices.Contains(_selectedIndex))
                {
                    _options.HiddenBondIndices.Add(_selectedIndex);
                }
            }
            ClearSelection();
            RefreshScene();
            UpdateFileNameLabel();
        }

        /// <summary>
        /// Rebuilds the ambient, key and fill lights from the sliders and light direction. It
        /// returns while _syncing is set, because the controls may be only partly updated.
        /// </summary>
        private void UpdateLights()
        {
            if (_syncing)
            {
                return;
            }
            SaveOptionsFromUi();
            var key = SlMainLight.Value;
            var amb = SlAmbientLight.Value;
            // Key intensity per channel is min(1, 0.08 + key/2.8). Key 1 gives about 0.437, and
            // any key at or above about 2.58 reaches the cap of 1.
            var keyColor = Color.FromScRgb(1.0f, (float)Math.Min(1.0, 0.08 + key / 2.8), (float)Math.Min(1.0, 0.08 + key / 2.8), (float)Math.Min(1.0, 0.08 + key / 2.8));
            // Ambient intensity is min(1, 0.1 + amb/2.5), so amb 1 gives 0.5 and any amb at or
            // above 2.25 gives 1.
            var ambientColor = Color.FromScRgb(1.0f, (float)Math.Min(1.0, 0.1 + amb / 2.5), (float)Math.Min(1.0, 0.1 + amb / 2.5), (float)Math.Min(1.0, 0.1 + amb / 2.5));
            var azimuthRad = _options.LightAzimuthDeg * Math.PI / 180.0;
            var elevationRad = _options.LightElevationDeg * Math.PI / 180.0;
            // Converts azimuth and elevation to a unit vector, then negates it, because a
            // DirectionalLight's direction is the way the light travels. Azimuth 0 and elevation 0
            // give u = (1,0,0) and a key direction of (-1,0,0).
            var ux = Math.Cos(elevationRad) * Math.Cos(azimuthRad);
            var uy = Math.Cos(elevationRad) * Math.Sin(azimuthRad);
            var uz = Math.Sin(elevationRad);
            var keyDir = new Vector3D(-ux, -uy, -uz);
            if (keyDir.LengthSquared > 1e-4)
            {
                keyDir.Normalize();
            }
            else
            {
                keyDir = new Vector3D(0, 0, -1);
            }
            if (_lightVisual != null)
            {
                Viewport.Children.Remove(_lightVisual);
            }
            var light = new Model3DGroup();
            light.Children.Add(new AmbientLight(ambientColor));
            light.Children.Add(new DirectionalLight(keyColor, keyDir));
            // Fill strength is min(1, 0.04 + key/5.5), so key 1 gives about 0.222. Its direction
            // is a third of the key direction plus a fixed offset, so the fill comes from a
            // different side.
            var fillStrength = Math.Min(1.0, 0.04 + key / 5.5);
            var fillColor = Color.FromScRgb((float)1.0, (float)fillStrength, (float)fillStrength, (float)fillStrength);
            var fillDir = new Vector3D(keyDir.X * 0.3 + 0.5, keyDir.Y * 0.3 - 0.4, keyDir.Z * 0.3 + 0.6);
            if (fillDir.LengthSquared > 1e-4)
            {
                fillDir.Normalize();
            }
            light.Children.Add(new DirectionalLight(fillColor, fillDir));
            _lightVisual = new ModelVisual3D { Content = light };
            // Lights are inserted at index 0, ahead of the structure and highlight visuals added
            // later.
            Viewport.Children.Insert(0, _lightVisual);
        }

        /// <summary>
        /// In select mode rotation is turned off and pan moves to the middle button, so the left
        /// button is free for picking. Otherwise the left button rotates or pans according to the
        /// chosen radio. Zoom is always on the right button.
        /// </summary>
        private void UpdateMouseBindings()
        {
            if (RbMouseSelect.IsChecked == true)
            {
                Viewport.RotateGesture = new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.None);
                Viewport.PanGesture = new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.MiddleClick);
            }
            else
            {
                Viewport.RotateGesture = RbMouseRotate.IsChecked == true
                    ? new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.LeftClick)
                    : new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.None);
                Viewport.PanGesture = RbMousePan.IsChecked == true
                    ? new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.LeftClick)
                    : new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.MiddleClick);
            }
            Viewport.ZoomGesture = new System.Windows.Input.MouseGesture(System.Windows.Input.MouseAction.RightClick);
        }

        /// <summary>
        /// Turns the rotation radio buttons into the string read by the auto-rotate tick; "free"
        /// when none of X, Y or Z is checked.
        /// </summary>
        private void UpdateRotationConstraint()
        {
            if (RbRotateX.IsChecked == true)
            {
                _rotationConstraint = "x";
                return;
            }
            if (RbRotateY.IsChecked == true)
            {
                _rotationConstraint = "y";
                return;
            }
            if (RbRotateZ.IsChecked == true)
            {
                _rotationConstraint = "z";
                return;
            }
            _rotationConstraint = "free";
        }

        /// <summary>
        /// Auto-rotate runs only while its radio is checked; choosing drag rotate stops the timer.
        /// </summary>
        private void UpdateAutoRotate()
        {
            if (RbAutoRotate.IsChecked == true)
            {
                _autoRotateTimer.Start();
                return;
            }
            _autoRotateTimer.Stop();
        }

        /// <summary>
        /// Adds a small rotate force to the camera controller on each tick: 0.9 on one axis for "x"
        /// or "y", 0.45 on both for "z", and 0.8 and 0.35 in free mode. Nothing happens if the
        /// viewport has no controller.
        /// </summary>
        private void AutoRotateTimer_OnTick(object? sender, EventArgs e)
        {
            if (_rotationConstraint == "x")
            {
                if (Viewport.CameraController != null)
                {
                    Viewport.CameraController.AddRotateForce(0.9, 0);
                }
                return;
            }
            if (_rotationConstraint == "y")
            {
                if (Viewport.CameraController != null)
                {
                    Viewport.CameraController.AddRotateForce(0, 0.9);
                }
                return;
            }
            if (_rotationConstraint == "z")
            {
                if (Viewport.CameraController != null)
                {
                    Viewport.CameraController.AddRotateForce(0.45, 0.45);
                }
                return;
            }
            if (Viewport.CameraController != null)
            {
                Viewport.CameraController.AddRotateForce(0.8, 0.35);
            }
        }

        private void BtnViewX_OnClick(object sender, RoutedEventArgs e)
        {
            SetCameraDirection(new Vector3D(1, 0, 0), new Vector3D(0, 0, 1));
        }

        private void BtnViewY_OnClick(object sender, RoutedEventArgs e)
        {
            SetCameraDirection(new Vector3D(0, 1, 0), new Vector3D(0, 0, 1));
        }

        private void BtnViewZ_OnClick(object sender, RoutedEventArgs e)
        {
            SetCameraDirection(new Vector3D(0, 0, 1), new Vector3D(0, 1, 0));
        }

        /// <summary>
        /// Places the camera on the opposite side of the origin from the look direction, at a
        /// distance of 3.5 times the structure's bounding radius, or 20 with no structure. A radius
        /// of 4 and look (1,0,0) give a position of (-14,0,0), looking at the origin.
        /// </summary>
        private void SetCameraDirection(Vector3D look, Vector3D up)
        {
            var camera = Viewport.Camera as PerspectiveCamera;
            if (camera == null)
            {
                return;
            }
            // Normalizing first keeps the distance independent of the vector's length; (1,1,1)
            // otherwise would sit √3 times farther away.
            look.Normalize();
            up.Normalize();
            var extent = _structure == null ? 20.0 : _structure.GetBoundingRadius() * 3.5;
            camera.Position = new Point3D(-look.X * extent, -look.Y * extent, -look.Z * extent);
            camera.LookDirection = look;
            camera.UpDirection = up;
        }

        private void BtnCenter_OnClick(object sender, RoutedEventArgs e)
        {
            Viewport.ZoomExtents(400);
        }

        /// <summary>
        /// Resets to a diagonal view with z up, then zooms to fit.
        /// </summary>
        private void BtnResetView_OnClick(object sender, RoutedEventArgs e)
        {
            SetCameraDirection(new Vector3D(1, 1, 1), new Vector3D(0, 0, 1));
            Viewport.ZoomExtents(400);
        }

        /// <summary>
        /// Asks for a PNG path, with a default name taken from the source file, and saves a bitmap
        /// rendered at the chosen export size.
        /// </summary>
        private void BtnExportPng_OnClick(object sender, RoutedEventArgs e)
        {
            if (_structure == null)
            {
                MessageBox.Show(this, "请先导入结构文件。", "导出 PNG", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            var dialog = new SaveFileDialog
            {
                Filter = "PNG 图片|*.png",
                FileName = Path.GetFileNameWithoutExtension(_structure.SourcePath) + "-cif.png"
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            CifRenderService.SaveBitmap(RenderExportBitmap(), dialog.FileName);
            MessageBox.Show(this, "PNG 已导出。", "导出 PNG", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Inserts a ball-and-stick model into the current slide, oriented like the current camera,
        /// with (1,1,1) look and z up when the camera is not a PerspectiveCamera. Any exception is
        /// shown in a message box rather than thrown.
        /// </summary>
        private void BtnExportPpt_OnClick(object sender, RoutedEventArgs e)
        {
            if (_structure == null)
            {
                MessageBox.Show(this, "请先导入结构文件。", "导出 PPT", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            try
            {
                SaveOptionsFromUi();
                var look = new Vector3D(1, 1, 1);
                var up = new Vector3D(0, 0, 1);
                var camera = Viewport.Camera as PerspectiveCamera;
                if (camera != null)
                {
                    look = camera.LookDirection;
                    up = camera.UpDirection;
                }
                CifRenderService.InsertBallStickModel(_app, _structure, _options, look, up, 12f, false);
                MessageBox.Show(this, "球棍三维模型已插入当前幻灯片，可用「三维阵列」继续复制。", "导出 PPT", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "导出 PPT", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Renders a square bitmap of 960 times the multiplier pixels per side: 960 for 150 DPI,
        /// 1920 for 300 and 3840 for 600.
        /// </summary>
        private BitmapSource RenderExportBitmap()
        {
            SaveOptionsFromUi();
            const int baseSize = 960;
            var multiplier = _options.ExportMultiplier;
            var width = baseSize * multiplier;
            var height = baseSize * multiplier;
            return CifRenderService.RenderViewport(Viewport, width, height, _options);
        }

        /// <summary>
        /// Links a slider and a text box both ways. A slider move rewrites the text under _syncing
        /// and then calls onChanged. Typed text is committed on focus loss or Enter through
        /// SyncDoubleText.
        /// </summary>
        private void BindDouble(Slider slider, TextBox textBox, double min, double max, Action onChanged)
        {
            slider.ValueChanged += delegate
            {
                if (_syncing)
                {
                    return;
                }
                _syncing = true;
                textBox.Text = slider.Value.ToString("0.###", CultureInfo.InvariantCulture);
                _syncing = false;
                onChanged();
            };
            textBox.LostFocus += delegate { SyncDoubleText(textBox, slider, min, max, onChanged); };
            textBox.KeyDown += delegate(object _, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Return)
                {
                    SyncDoubleText(textBox, slider, min, max, onChanged);
                }
            };
        }

        /// <summary>
        /// Parses typed text with invariant culture, falls back to the slider's value when the text
        /// is not a number, and clamps to min..max; with the atom radius range, "2" becomes 1.5.
        /// The slider is set under _syncing so its ValueChanged handler does not call onChanged
        /// too, and onChanged is then called once here.
        /// </summary>
        private void SyncDoubleText(TextBox textBox, Slider slider, double min, double max, Action onChanged)
        {
            if (_syncing)
            {
                return;
            }
            double value;
            if (!double.TryParse(textBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                value = slider.Value;
            }
            value = Math.Max(min, Math.Min(max, value));
            _syncing = true;
            slider.Value = value;
            textBox.Text = value.ToString("0.###", CultureInfo.InvariantCulture);
            _syncing = false;
            onChanged();
        }
    }
}
