using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EVNERIA.UI;

namespace EVNERIA.Services.Shape3D
{
    /// <summary>三维材质库窗口（非模态）：按分类 / 关键字浏览条目，应用到选区、从选区保存、收藏、删除、导入导出材质包。</summary>
    internal sealed class MaterialLibraryForm : Form
    {
        private const int ThumbSize = 64;

        private Microsoft.Office.Interop.PowerPoint.Application _app;
        private readonly ListBox _categories;
        private readonly TextBox _search;
        private readonly ListView _entries;
        private readonly ImageList _thumbs;
        private readonly Label _status;
        private readonly Button _apply;
        private readonly Button _capture;
        private readonly Button _favorite;
        private readonly Button _delete;
        private readonly Button _importPack;
        private readonly Button _exportPack;

        internal MaterialLibraryForm(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            _app = app;
            Text = "三维材质库";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            MinimizeBox = false;
            Size = new Size(720, 520);
            MinimumSize = new Size(560, 400);

            _categories = new ListBox { Dock = DockStyle.Left, Width = 140, IntegralHeight = false };
            _search = new TextBox { Dock = DockStyle.Top };
            _thumbs = new ImageList { ImageSize = new Size(ThumbSize, ThumbSize), ColorDepth = ColorDepth.Depth32Bit };
            _entries = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.LargeIcon,
                LargeImageList = _thumbs,
                MultiSelect = false,
                HideSelection = false
            };
            _status = new Label { Dock = DockStyle.Bottom, Height = 22, AutoEllipsis = true, ForeColor = UiTheme.TextSecondary };

            _apply = new Button { Text = "应用到选区", AutoSize = true };
            _capture = new Button { Text = "从选区保存", AutoSize = true };
            _favorite = new Button { Text = "收藏 / 取消收藏", AutoSize = true };
            _delete = new Button { Text = "删除", AutoSize = true };
            _importPack = new Button { Text = "导入材质包…", AutoSize = true };
            _exportPack = new Button { Text = "导出材质包…", AutoSize = true };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
            buttons.Controls.AddRange(new Control[] { _apply, _capture, _favorite, _delete, _importPack, _exportPack });

            var center = new Panel { Dock = DockStyle.Fill };
            center.Controls.Add(_entries);
            center.Controls.Add(_search);
            Controls.Add(center);
            Controls.Add(_categories);
            Controls.Add(buttons);
            Controls.Add(_status);

            _categories.SelectedIndexChanged += (_, __) => FillEntries();
            _search.TextChanged += (_, __) => FillEntries();
            _entries.ItemActivate += (_, __) => Run(ApplySelected);
            _apply.Click += (_, __) => Run(ApplySelected);
            _capture.Click += (_, __) => Run(CaptureFromSelection);
            _favorite.Click += (_, __) => Run(ToggleFavorite);
            _delete.Click += (_, __) => Run(DeleteSelected);
            _importPack.Click += (_, __) => Run(ImportPack);
            _exportPack.Click += (_, __) => Run(ExportPack);

            UiTheme.ApplyFormChrome(this);
            UiTheme.StylePrimaryButton(_apply);
            foreach (Button b in new[] { _capture, _favorite, _delete, _importPack, _exportPack })
                UiTheme.StyleSecondaryButton(b);
            RefreshLibrary();
        }

        internal void BindApplication(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            _app = app;
        }

        /// <summary>Reloads categories and entries, keeping the chosen category when it still exists.</summary>
        internal void RefreshLibrary()
        {
            string keep = SelectedCategoryKey();
            _categories.BeginUpdate();
            _categories.Items.Clear();
            _categories.Items.Add(new CategoryItem(Shape3DSceneMaterialLibraryStore.VirtualAll, "全部"));
            _categories.Items.Add(new CategoryItem(Shape3DSceneMaterialLibraryStore.VirtualFavorites, "收藏"));
            foreach (string c in Shape3DSceneMaterialLibraryStore.ListCategories())
                _categories.Items.Add(new CategoryItem(c, c));
            int index = 0;
            for (int i = 0; i < _categories.Items.Count; i++)
            {
                if (((CategoryItem)_categories.Items[i]).Key == keep)
                    index = i;
            }

            _categories.EndUpdate();
            _categories.SelectedIndex = index;
            FillEntries();
        }

        private string SelectedCategoryKey()
        {
            return (_categories.SelectedItem as CategoryItem)?.Key ?? Shape3DSceneMaterialLibraryStore.VirtualAll;
        }

        private Shape3DSceneMaterialEntry SelectedEntry()
        {
            return _entries.SelectedItems.Count > 0 ? _entries.SelectedItems[0].Tag as Shape3DSceneMaterialEntry : null;
        }

        private void FillEntries()
        {
            IList<Shape3DSceneMaterialEntry> list = Shape3DSceneMaterialLibraryStore.Query(SelectedCategoryKey(), _search.Text);
            _entries.BeginUpdate();
            _entries.Items.Clear();
            foreach (Image old in _thumbs.Images)
                old.Dispose();
            _thumbs.Images.Clear();
            foreach (Shape3DSceneMaterialEntry entry in list)
            {
                // A captured PowerPoint thumbnail is preferred; entries without one get a drawn swatch.
                Image thumb = Shape3DMaterialThumbStore.TryLoad(entry.Id, ThumbSize)
                    ?? Shape3DMaterialSwatchRenderer.Render(entry, ThumbSize);
                _thumbs.Images.Add(thumb);
                string name = (entry.Favorite ? "★ " : string.Empty) + entry.Name;
                _entries.Items.Add(new ListViewItem(name, _thumbs.Images.Count - 1)
                {
                    Tag = entry,
                    ToolTipText = entry.BuildSummaryLine()
                });
            }

            _entries.EndUpdate();
            _status.Text = string.Format("共 {0} 个材质", list.Count);
        }

        private void ApplySelected()
        {
            Shape3DSceneMaterialEntry entry = SelectedEntry() ?? throw new InvalidOperationException("请选择材质库条目。");
            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(_app);
            int n = Shape3DSceneMaterialLibraryStore.ApplyEntryToSelection(_app, entry, null);
            _status.Text = string.Format("已将「{0}」应用到 {1} 个对象。", entry.Name, n);
        }

        private void CaptureFromSelection()
        {
            Shape3DSceneMaterialEntry saved = Shape3DSceneMaterialLibraryStore.CaptureFromSelection(_app);
            RefreshLibrary();
            _status.Text = string.Format("已保存「{0}」。", saved.Name);
        }

        private void ToggleFavorite()
        {
            Shape3DSceneMaterialEntry entry = SelectedEntry() ?? throw new InvalidOperationException("请选择材质库条目。");
            Shape3DSceneMaterialLibraryStore.TryToggleFavorite(entry.Id, out bool now);
            RefreshLibrary();
            _status.Text = now ? "已收藏。" : "已取消收藏。";
        }

        private void DeleteSelected()
        {
            Shape3DSceneMaterialEntry entry = SelectedEntry() ?? throw new InvalidOperationException("请选择材质库条目。");
            if (MessageBox.Show(this, string.Format("删除材质「{0}」？", entry.Name), Text,
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            Shape3DSceneMaterialLibraryStore.TryDelete(entry.Id);
            RefreshLibrary();
        }

        private void ImportPack()
        {
            using (var dlg = new OpenFileDialog { Filter = "材质包 (*.zip)|*.zip" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                int n = Shape3DSceneMaterialLibraryStore.ImportPack(dlg.FileName, false);
                RefreshLibrary();
                _status.Text = string.Format("已导入 {0} 个材质。", n);
            }
        }

        private void ExportPack()
        {
            using (var dlg = new SaveFileDialog { Filter = "材质包 (*.zip)|*.zip", FileName = "materials.zip" })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK)
                    return;
                int n = Shape3DSceneMaterialLibraryStore.ExportPack(dlg.FileName, Shape3DSceneMaterialLibraryStore.Query(SelectedCategoryKey(), _search.Text));
                _status.Text = string.Format("已导出 {0} 个材质。", n);
            }
        }

        /// <summary>Errors of one action are shown in the status line; the window stays open.</summary>
        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _status.Text = ex.Message;
            }
        }

        private sealed class CategoryItem
        {
            internal CategoryItem(string key, string label)
            {
                Key = key;
                Label = label;
            }

            internal string Key { get; }
            private string Label { get; }

            public override string ToString() => Label;
        }
    }
}
