/*
 * Asset library window with two modes. In browse mode it lists every category plus favourites and
 * recently used, allows multi-selection, and can insert the selected assets into the current
 * slide, toggle favourites, or save the slide selection into a category. In pick-style mode it
 * offers only the arrow category, allows single selection, and returns the chosen ShapeIndex
 * through SelectedShapeIndex with an OK result. A category change runs ReloadEntries, which
 * rereads _entries. A search edit runs only Fill, which filters those cached entries and rebuilds
 * the list items and thumbnails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.UI;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>素材库窗口：浏览模式插入到当前页；选风格模式返回所选箭头编号。</summary>
    internal sealed class SchematicArrowLibraryForm : Form
    {
        /// <summary>
        /// Edge length used both for the ImageList size and for loading each thumbnail.
        /// </summary>
        private const int Thumb = 96;
        private readonly PowerPoint.Application _app;
        private readonly SchematicArrowLibraryMode _mode;
        private readonly ComboBox _cbCategory;
        private readonly TextBox _txtSearch;
        private readonly ListView _list;
        private readonly ImageList _images;
        private readonly Label _status;
        /// <summary>
        /// Starts empty so Fill has something to filter before the first load.
        /// </summary>
        private IReadOnlyList<SchematicArrowLibraryEntry> _entries = Array.Empty<SchematicArrowLibraryEntry>();

        /// <summary>
        /// Stays 0 until ConfirmPick succeeds.
        /// </summary>
        public int SelectedShapeIndex { get; private set; }

        public SchematicArrowLibraryForm(PowerPoint.Application app, SchematicArrowLibraryMode mode)
        {
            _app = app;
            _mode = mode;
            Text = mode == SchematicArrowLibraryMode.PickStyle ? "FireLorvara · 选择连线风格" : "FireLorvara · 素材库";
            Font = UiTheme.DefaultUiFont;
            DialogIconHelper.TryApplyFormIcon(this, "schematic_connector");
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(560, 420);
            ShowInTaskbar = true;

            _cbCategory = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
            // Pick-style mode shows only the arrow category; if the catalog lacks it, a category
            // with the arrow id is built locally.
            if (mode == SchematicArrowLibraryMode.PickStyle)
                _cbCategory.Items.Add(SchematicArrowLibrary.Categories.FirstOrDefault(c => c.Id == SchematicArrowLibrary.CategoryArrow)
                    ?? new SchematicAssetCategory { Id = SchematicArrowLibrary.CategoryArrow, DisplayName = "箭头" });
            else
            {
                foreach (var c in SchematicArrowLibrary.Categories) _cbCategory.Items.Add(c);
                // IsVirtualCategory treats any id beginning with "__" as a usage list rather than
                // a stored category, as with "__recent__".
                _cbCategory.Items.Add(new SchematicAssetCategory { Id = SchematicAssetUsageStore.VirtualFavoritesId, DisplayName = "收藏" });
                _cbCategory.Items.Add(new SchematicAssetCategory { Id = "__recent__", DisplayName = "最近使用" });
            }
            _txtSearch = new TextBox { Width = 200 };
            _images = new ImageList { ImageSize = new Size(Thumb, Thumb), ColorDepth = ColorDepth.Depth32Bit };
            _list = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.LargeIcon,
                LargeImageList = _images,
                MultiSelect = mode == SchematicArrowLibraryMode.Browse,
                HideSelection = false,
            };
            _status = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(8, 10, 0, 0) };

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            top.Controls.Add(new Label { Text = "分类", AutoSize = true, Margin = new Padding(0, 8, 4, 0) });
            top.Controls.Add(_cbCategory);
            top.Controls.Add(new Label { Text = "搜索", AutoSize = true, Margin = new Padding(12, 8, 4, 0) });
            top.Controls.Add(_txtSearch);

            var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            if (mode == SchematicArrowLibraryMode.PickStyle)
            {
                var ok = new Button { Text = "使用此风格", Width = 110, Height = 34 };
                var cancel = new Button { Text = "取消", Width = 88, Height = 34, DialogResult = DialogResult.Cancel };
                ok.Click += (_, __) => ConfirmPick();
                _list.ItemActivate += (_, __) => ConfirmPick();
                UiTheme.StylePrimaryButton(ok);
                UiTheme.StyleSecondaryButton(cancel);
                bar.Controls.Add(cancel);
                bar.Controls.Add(ok);
                AcceptButton = ok;
                CancelButton = cancel;
            }
            else
            {
                var insert = new Button { Text = "插入到当前页", Width = 120, Height = 34 };
                var fav = new Button { Text = "收藏/取消", Width = 96, Height = 34 };
                var save = new Button { Text = "存入选中对象", Width = 120, Height = 34 };
                insert.Click += (_, __) => InsertSelected();
                _list.ItemActivate += (_, __) => InsertSelected();
                fav.Click += (_, __) => ToggleFavoriteSelected();
                save.Click += (_, __) => SaveSelectionIntoCategory();
                UiTheme.StylePrimaryButton(insert);
                UiTheme.StyleSecondaryButton(fav);
                UiTheme.StyleSecondaryButton(save);
                bar.Controls.Add(insert);
                bar.Controls.Add(fav);
                bar.Controls.Add(save);
            }
            bar.Controls.Add(_status);

            // The fill list is added first, so the later-added top and bottom panels dock first
            // and the list takes the remaining space.
            Controls.Add(_list);
            Controls.Add(top);
            Controls.Add(bar);

            // Handlers are attached before the first selection below, so selecting index 0
            // triggers the initial load.
            _cbCategory.SelectedIndexChanged += (_, __) => ReloadEntries();
            _txtSearch.TextChanged += (_, __) => Fill();
            if (_cbCategory.Items.Count > 0) _cbCategory.SelectedIndex = 0;
        }

        /// <summary>
        /// With nothing selected the arrow category is used.
        /// </summary>
        private string CurrentCategoryId => (_cbCategory.SelectedItem as SchematicAssetCategory)?.Id ?? SchematicArrowLibrary.CategoryArrow;

        private bool IsVirtualCategory => CurrentCategoryId.StartsWith("__", StringComparison.Ordinal);

        private void ReloadEntries()
        {
            try
            {
                // Usage categories come from favourites or recent records; real categories are
                // read with thumbnails generated as needed.
                _entries = IsVirtualCategory
                    ? SchematicArrowLibrary.ListUsageEntries(_app, CurrentCategoryId)
                    : SchematicArrowLibrary.ListEntries(_app, CurrentCategoryId, ensureThumbnails: true);
            }
            catch (Exception ex)
            {
                _entries = Array.Empty<SchematicArrowLibraryEntry>();
                _status.Text = "读取素材库失败：" + ex.Message;
            }
            Fill();
        }

        private void Fill()
        {
            // Filters the cached entries only; the library is not reread on each keystroke.
            var shown = SchematicArrowLibrary.FilterEntries(_entries, _txtSearch.Text);
            _list.BeginUpdate();
            _list.Items.Clear();
            // Old thumbnails are disposed before the ImageList is cleared and refilled.
            foreach (var img in _images.Images.Cast<Image>().ToList()) img.Dispose();
            _images.Images.Clear();
            foreach (var e in shown)
            {
                // -1 means the item shows no image when its thumbnail cannot be loaded.
                int imageIndex = -1;
                var thumb = SchematicArrowLibrary.LoadThumbnail(e.ThumbnailPath, Thumb, Thumb);
                if (thumb != null)
                {
                    _images.Images.Add(thumb);
                    imageIndex = _images.Images.Count - 1;
                }
                // A custom title wins over the display name; if both are missing the item shows
                // "#" plus its index, e.g. "#5".
                string title = string.IsNullOrWhiteSpace(e.CustomTitle) ? e.DisplayName : e.CustomTitle;
                // The entry rides in Tag so the selection handlers can read it back.
                _list.Items.Add(new ListViewItem(title ?? ("#" + e.ShapeIndex), imageIndex) { Tag = e });
            }
            _list.EndUpdate();
            _status.Text = shown.Count + " 项";
        }

        private List<SchematicArrowLibraryEntry> SelectedEntries()
            => _list.SelectedItems.Cast<ListViewItem>().Select(i => (SchematicArrowLibraryEntry)i.Tag).ToList();

        private void ConfirmPick()
        {
            // Only the first selected entry counts; an empty selection does nothing.
            var e = SelectedEntries().FirstOrDefault();
            if (e == null) return;
            SelectedShapeIndex = e.ShapeIndex;
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InsertSelected()
        {
            var picked = SelectedEntries();
            if (picked.Count == 0) return;
            // Requires an active window whose view has a slide; the cast yields null otherwise.
            var slide = _app?.ActiveWindow?.View?.Slide as PowerPoint.Slide;
            if (slide == null)
            {
                _status.Text = "请先打开幻灯片。";
                return;
            }
            int done = 0;
            // Entries with no category of their own use the current one, and each category gets
            // one insert call with all its indexes.
            foreach (var g in picked.GroupBy(e => e.CategoryId ?? CurrentCategoryId))
            {
                done += SchematicArrowLibrary.TryInsertAssets(_app, slide, g.Key, g.Select(e => e.ShapeIndex).ToList());
                // Every picked entry is recorded as recent, whatever count the insert returned.
                foreach (var e in g) SchematicAssetUsageStore.RecordRecent(g.Key, e.ShapeIndex);
            }
            _status.Text = "已插入 " + done + " 项";
        }

        private void ToggleFavoriteSelected()
        {
            foreach (var e in SelectedEntries())
                SchematicAssetUsageStore.ToggleFavorite(e.CategoryId ?? CurrentCategoryId, e.ShapeIndex);
            // Only usage views reload, since toggling can change which entries they list.
            if (IsVirtualCategory) ReloadEntries();
        }

        private void SaveSelectionIntoCategory()
        {
            if (IsVirtualCategory)
            {
                _status.Text = "请先切换到一个实际分类。";
                return;
            }
            int n = SchematicArrowLibrary.SaveSelectionToLibrary(_app, CurrentCategoryId);
            // A count of 0 is reported as nothing selected on the slide.
            _status.Text = n > 0 ? "已存入 " + n + " 项" : "请先在幻灯片上选中要存入的对象。";
            // Reloads so the newly saved assets appear.
            if (n > 0) ReloadEntries();
        }
    }
}
