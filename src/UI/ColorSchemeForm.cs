using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.ColorScheme;
using EVNERIA.Services.ColorTools;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    /// <summary>
    /// 配色系统：生成色卡、内置 / 常用色卡、导入导出、应用到选区与色图（colormap）。
    /// 当前色卡即收藏夹 Favorites，关闭时随设置一起保存。
    /// </summary>
    internal sealed class ColorSchemeForm : Form
    {
        /// <summary>Indexed by <see cref="ColorSchemeAlgorithm"/>.</summary>
        private static readonly string[] AlgorithmNames =
        {
            "邻近色", "互补渐变", "收藏两端插值", "发散（两端→浅色）", "明度渐变", "莫兰迪", "科研低饱和",
            "三分色", "分裂互补", "四分色", "顺序色阶", "分类色", "发散色阶"
        };

        private readonly Application _app;
        private readonly ColorSchemeOptions _options;
        private List<string> _favorites;
        private List<ColorSchemeUserPaletteEntry> _library = new List<ColorSchemeUserPaletteEntry>();
        private readonly ComboBox _algorithmBox, _modeBox, _toneBox, _builtInBox, _libraryBox, _applyModeBox, _mapSpacingBox, _mapModeBox;
        private readonly TextBox _baseHexBox, _libraryNameBox, _mapRatiosBox;
        private readonly NumericUpDown _countBox, _mapStepsBox;
        private readonly CheckBox _applyLineCheck;
        private readonly Panel _swatches;
        private readonly Label _status;

        internal ColorSchemeForm(Application app, ColorSchemeOptions options)
        {
            _app = app;
            // The caller's options are cloned, so the dialog never edits them directly. Normalize
            // runs before any control reads a value. NumericUpDown throws if Value lies outside
            // Minimum–Maximum, for example a Count outside 1–12.
            _options = (options ?? new ColorSchemeOptions()).Clone();
            _options.Normalize();
            // Copied, so later palette changes never touch _options.Favorites.
            _favorites = new List<string>(_options.Favorites);

            Text = "FireLorvara · 配色系统";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "color_scheme");
            UiTheme.ConfigureStandardDialog(this);

            _algorithmBox = Combo(AlgorithmNames, (int)_options.Algorithm);
            _baseHexBox = new TextBox { Text = _options.BaseHex, Width = 90 };
            UiTheme.StyleTextBox(_baseHexBox);
            _countBox = new NumericUpDown { Minimum = 1, Maximum = 12, Value = _options.Count, Width = 70 };
            _modeBox = Combo(new[] { "基色最深", "基色居中", "基色最浅" }, (int)_options.Mode);
            _toneBox = Combo(new[] { "中性", "偏暖", "偏冷" }, (int)_options.Tone);

            ColorSchemeTheBestColorStore.TryLoadBuiltIn();
            // -1 leaves nothing selected at start. Choosing a scheme replaces the whole current
            // palette.
            _builtInBox = Combo(ColorSchemeTheBestColorStore.GetAllSchemes().Select(s => s.Index + ". " + s.Name).ToArray(), -1);
            _builtInBox.SelectedIndexChanged += (_, __) =>
            {
                if (_builtInBox.SelectedIndex < 0) return;
                // This relies on GetAllSchemes returning the same order that was used to fill the
                // box.
                var scheme = ColorSchemeTheBestColorStore.GetAllSchemes()[_builtInBox.SelectedIndex];
                SetFavorites(scheme.DiscreteHex, "内置色卡 " + scheme.Name);
            };
            _libraryBox = Combo(new string[0], -1);
            // The handler uses _libraryNameBox, created below, and runs only once an item is
            // selected.
            _libraryBox.SelectedIndexChanged += (_, __) =>
            {
                if (_libraryBox.SelectedIndex < 0) return;
                // _library and the box items are rebuilt together in ReloadLibrary, so the indices
                // line up.
                var entry = _library[_libraryBox.SelectedIndex];
                _libraryNameBox.Text = entry.Name;
                SetFavorites(entry.DiscreteHex, "常用色卡 " + entry.Name);
            };
            _libraryNameBox = new TextBox { Width = 120 };
            UiTheme.StyleTextBox(_libraryNameBox);
            // This must come after _libraryNameBox exists.
            ReloadLibrary();

            _applyModeBox = Combo(new[] { "纯色填充", "换色相（保留渐变）" }, (int)_options.ApplyMode);
            _applyLineCheck = new CheckBox { Text = "同时改线条颜色", AutoSize = true };

            ColorSchemeColormapOptions map = _options.Colormap;
            // StepCount must lie within 2–512, or setting Value throws.
            _mapStepsBox = new NumericUpDown { Minimum = 2, Maximum = 512, Value = map.StepCount, Width = 70 };
            _mapSpacingBox = Combo(ColorSchemeColormapSpacingNames.All, (int)map.Spacing);
            _mapRatiosBox = new TextBox
            {
                Width = 120,
                Text = string.Join(", ", map.SegmentRatios.Select(r => r.ToString("0.###", CultureInfo.InvariantCulture)))
            };
            UiTheme.StyleTextBox(_mapRatiosBox);
            _mapModeBox = Combo(ColorSchemeColormapApplyModeNames.All, (int)map.ApplyMode);

            _swatches = new Panel { Size = new Size(560, 40), Margin = new Padding(0, 6, 0, 6) };
            _swatches.Paint += PaintSwatches;
            _status = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, MaximumSize = new Size(560, 0) };

            var grid = UiTheme.CreateFormGrid();
            UiTheme.AddFormGridRow(grid, "算法", _algorithmBox);
            UiTheme.AddFormGridRow(grid, "基色", Row(_baseHexBox, MakeButton("取色…", PickBaseColor)));
            UiTheme.AddFormGridRow(grid, "颜色数", _countBox);
            UiTheme.AddFormGridRow(grid, "基色位置", _modeBox);
            UiTheme.AddFormGridRow(grid, "色调", _toneBox);
            UiTheme.AddFormGridRow(grid, "内置色卡", _builtInBox);
            UiTheme.AddFormGridRow(grid, "常用色卡", Row(_libraryBox, _libraryNameBox, MakeButton("存为常用", SaveToLibrary), MakeButton("删除", RemoveFromLibrary)));
            UiTheme.AddFormGridRow(grid, "应用方式", Row(_applyModeBox, _applyLineCheck));
            UiTheme.AddFormGridRow(grid, "色图（步数 / 间距 / ratio / 顺序）", Row(_mapStepsBox, _mapSpacingBox, _mapRatiosBox, _mapModeBox));

            var paletteBar = Row(
                MakeButton("生成", Generate),
                MakeButton("从选区取色", () => SetFavorites(ColorSchemeApplier.SampleFromSelection(_app, 12), "选区取色")),
                MakeButton("导入…", Import),
                MenuButton("导出",
                    ("ASE 色板…", () => ColorSchemeExportService.PromptExportAse(_favorites)),
                    ("Python…", () => ColorSchemeExportService.PromptExportPython(_favorites)),
                    ("R…", () => ColorSchemeExportService.PromptExportR(_favorites)),
                    ("色板到当前幻灯片", () => ColorSchemeExportService.ExportToSlide(CurrentSlide(), _favorites))),
                MenuButton("写入预设",
                    ("综述图", () => _status.Text = ColorSchemeIntegrationService.WriteToSummaryDiagramDefaults(_favorites, _app)),
                    ("石墨烯", () => { ColorSchemeIntegrationService.WriteToGrapheneDefaults(_favorites); _status.Text = "已写入石墨烯默认色。"; }),
                    ("晶格", () => _status.Text = ColorSchemeIntegrationService.WriteToLatticeDefaults(_favorites))));
            var mapBar = Row(
                MakeButton("按色图着色", () => _status.Text = "已按色图着色 "
                    + ColorSchemeColormapApplier.ApplyToSelection(_app, BuildMap(), (ColorSchemeColormapApplyMode)_mapModeBox.SelectedIndex) + " 个形状。"),
                MenuButton("导出色图",
                    ("MATLAB…", () => SaveAs("MATLAB (*.m)|*.m", "evneria_colormap.m", p => ColorSchemeExportService.ExportMatlabColormap(BuildMap(), p))),
                    ("Python…", () => SaveAs("Python (*.py)|*.py", "evneria_colormap.py", p => ColorSchemeExportService.ExportPythonColormap(BuildMap(), p))),
                    ("色条到当前幻灯片", () => ColorSchemeExportService.ExportColormapBarToSlide(CurrentSlide(), BuildMap()))));

            var apply = new Button { Text = "应用到选区" };
            // If the work throws, DialogResult is never set, so the dialog stays open.
            apply.Click += (_, __) => Guarded(() =>
            {
                ColorSchemeApplier.ApplyToSelection(_app, _favorites, _applyLineCheck.Checked, (ColorSchemeApplyMode)_applyModeBox.SelectedIndex);
                // Setting DialogResult closes the modal dialog.
                DialogResult = DialogResult.OK;
            });
            var close = new Button { Text = "关闭", DialogResult = DialogResult.Cancel };
            AcceptButton = apply;
            CancelButton = close;

            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            layout.Controls.Add(UiTheme.CreateSectionTitle("色卡"));
            layout.Controls.Add(grid);
            layout.Controls.Add(_swatches);
            layout.Controls.Add(paletteBar);
            layout.Controls.Add(mapBar);
            layout.Controls.Add(_status);
            layout.Controls.Add(UiTheme.CreateDialogButtonBar(apply, close));
            Controls.Add(layout);
            SetFavorites(_favorites, "当前色卡");
        }

        /// <summary>The settings as the controls show them, with the current palette.</summary>
        internal ColorSchemeOptions BuildOptions()
        {
            ColorSchemeOptions o = _options.Clone();
            // Combo indexes are cast straight to enums, so the item order must match each enum.
            o.Algorithm = (ColorSchemeAlgorithm)_algorithmBox.SelectedIndex;
            o.BaseHex = _baseHexBox.Text;
            o.Count = (int)_countBox.Value;
            o.Mode = (ColorSchemeMode)_modeBox.SelectedIndex;
            o.Tone = (ColorSchemeTone)_toneBox.SelectedIndex;
            o.ApplyMode = (ColorSchemeApplyMode)_applyModeBox.SelectedIndex;
            o.Favorites = new List<string>(_favorites);
            o.Colormap.StepCount = (int)_mapStepsBox.Value;
            o.Colormap.Spacing = (ColorSchemeColormapSpacing)_mapSpacingBox.SelectedIndex;
            o.Colormap.ApplyMode = (ColorSchemeColormapApplyMode)_mapModeBox.SelectedIndex;
            o.Colormap.SegmentRatios = _mapRatiosBox.Text
                .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out double r) ? r : 1.0)
                .ToList();
            // The colormap runs through the current palette once it has two colours.
            if (_favorites.Count >= 2)
                o.Colormap.AnchorColors = new List<string>(_favorites);
            // Normalize runs after every field is written, so it sees the final values.
            o.Normalize();
            return o;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Saved on every close, Cancel included, so the palette and settings persist without
            // applying them.
            ColorSchemeStore.Save(BuildOptions());
            base.OnFormClosed(e);
        }

        private void Generate()
        {
            // The current palette is passed alongside the options, so an algorithm can build on
            // it.
            SetFavorites(ColorSchemeGenerator.Generate(BuildOptions(), _favorites), "已生成");
        }

        private void Import()
        {
            List<string> colors = ColorSchemeImportService.PromptImport();
            if (colors != null)
                SetFavorites(colors, "已导入");
        }

        /// <summary>
        /// BuildMap reads the controls on every call, so each export uses the values shown at that
        /// moment.
        /// </summary>
        private List<string> BuildMap() => ColorSchemeColormapGenerator.Build(BuildOptions().Colormap);

        /// <summary>
        /// Null when there is no active window or the view holds no slide.
        /// </summary>
        private Slide CurrentSlide() => _app?.ActiveWindow?.View?.Slide as Slide;

        private void PickBaseColor()
        {
            // Text that is not a valid hex colour starts the picker at #808080.
            int ole = ColorCore.HexToOle(ColorCore.NormalizeHex(_baseHexBox.Text, "#808080"));
            using (var picker = new OfficeLikeColorPickerForm(_app, ole))
            {
                if (OfficeModalHelper.ShowDialog(picker, this) == DialogResult.OK)
                    _baseHexBox.Text = ColorCore.OleToHex(picker.SelectedOleRgb);
            }
        }

        private void ReloadLibrary()
        {
            // Null entries are dropped before the names are listed, keeping indices aligned.
            _library = ColorSchemeUserLibraryStore.Load().Palettes.Where(p => p != null).ToList();
            _libraryBox.Items.Clear();
            _libraryBox.Items.AddRange(_library.Select(p => (object)p.Name).ToArray());
        }

        private void SaveToLibrary()
        {
            var entry = ColorSchemeUserLibraryStore.Add(_libraryNameBox.Text, _favorites);
            ReloadLibrary();
            // Shows the name the store returned, which is what the list displays.
            _status.Text = "已存为常用色卡：" + entry.Name;
        }

        private void RemoveFromLibrary()
        {
            if (_libraryBox.SelectedIndex < 0) return;
            ColorSchemeUserLibraryStore.Remove(_library[_libraryBox.SelectedIndex].Id);
            ReloadLibrary();
        }

        private void SetFavorites(IList<string> colors, string what)
        {
            // The incoming list is copied, so later changes to it don't reach the palette. Null
            // becomes an empty palette.
            _favorites = colors?.ToList() ?? new List<string>();
            _swatches.Invalidate();
            _status.Text = what + "（" + _favorites.Count + " 色）：" + string.Join(" ", _favorites);
        }

        private void PaintSwatches(object sender, PaintEventArgs e)
        {
            if (_favorites.Count == 0) return;
            // Equal-width strips. For example, 560 px with 7 colours gives 80 px each.
            float w = _swatches.Width / (float)_favorites.Count;
            for (int i = 0; i < _favorites.Count; i++)
            {
                // Entries that are not valid hex paint as #808080.
                Color c = ColorTranslator.FromOle(ColorCore.HexToOle(ColorCore.NormalizeHex(_favorites[i], "#808080")));
                using (var brush = new SolidBrush(c))
                    e.Graphics.FillRectangle(brush, i * w, 0, w, _swatches.Height);
            }
        }

        /// <summary>Runs a button's work; a failure is shown and the dialog stays open.</summary>
        private void Guarded(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void SaveAs(string filter, string fileName, Action<string> write)
        {
            using (var dialog = new SaveFileDialog { Filter = filter, FileName = fileName })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    write(dialog.FileName);
            }
        }

        private static ComboBox Combo(string[] items, int selected)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
            UiTheme.StyleComboBox(box);
            box.Items.AddRange(items.Cast<object>().ToArray());
            // An index past the items leaves nothing selected.
            box.SelectedIndex = selected < items.Length ? selected : -1;
            return box;
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
            row.Controls.AddRange(controls);
            return row;
        }

        private Button MakeButton(string text, Action action)
        {
            var button = new Button { Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            UiTheme.StyleSecondaryButton(button);
            // With a null action no click handler is attached. MenuButton uses this to attach its
            // own.
            if (action != null)
                button.Click += (_, __) => Guarded(action);
            return button;
        }

        private Button MenuButton(string text, params (string Text, Action Run)[] items)
        {
            var menu = new ContextMenuStrip();
            foreach (var item in items)
            {
                Action run = item.Run;
                // Each menu item runs through Guarded, so a failing export shows a message instead
                // of throwing.
                menu.Items.Add(item.Text, null, (_, __) => Guarded(run));
            }
            Button button = MakeButton(text + " ▾", null);
            // Opens the menu just below the button's left edge.
            button.Click += (_, __) => menu.Show(button, new Point(0, button.Height));
            return button;
        }
    }
}
