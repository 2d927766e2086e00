/*
 * Lists stored original pictures as thumbnails and runs vault actions on them against the open
 * presentation. Reload fetches views for the chosen scope, either the active presentation or all
 * assets, and enriches them. Fill passes them through Visible into the ListView and its ImageList,
 * and ShowDetails describes the first selected view or counts the items. Each action button goes
 * through RunOnSelected, which uses the first selected view and then reloads so stars, usages and
 * flags are current. Each ListView item keeps its view in Tag, which is how Selected maps the
 * selection back to views.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services;
using Microsoft.Office.Interop.PowerPoint;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.UI
{
    /// <summary>原始底片库浏览：本文稿或全部底片的缩略图，可插入、贴回、对照、收藏、定位文稿、删除与清理。</summary>
    internal sealed class PictureVaultBrowserForm : Form
    {
        private readonly PowerPointApp _app;
        private readonly ComboBox _scope;
        private readonly CheckBox _starredOnly;
        private readonly TextBox _search;
        private readonly ListView _list;
        private readonly ImageList _thumbs;
        private readonly Label _details;
        /// <summary>
        /// Last loaded views before filtering; the star and search filters work on this list
        /// without reading the store again.
        /// </summary>
        private List<PictureVaultAssetView> _views = new List<PictureVaultAssetView>();

        public PictureVaultBrowserForm(PowerPointApp app)
        {
            _app = app ?? throw new ArgumentNullException(nameof(app));
            Text = UiLanguageStore.UiText("原始底片库", "Picture vault");
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 560);
            MinimumSize = new Size(560, 420);

            _scope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 140 };
            _scope.Items.AddRange(new object[] { UiLanguageStore.UiText("本文稿", "This presentation"), UiLanguageStore.UiText("全部底片", "All assets") });
            _scope.SelectedIndex = 0;
            _starredOnly = new CheckBox { Text = UiLanguageStore.UiText("仅收藏", "Starred only"), AutoSize = true, Margin = new Padding(8, 6, 8, 0) };
            _search = new TextBox { Width = 200 };
            var refresh = new Button { Text = UiLanguageStore.UiText("刷新", "Refresh"), AutoSize = true };
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
            top.Controls.AddRange(new Control[] { _scope, _starredOnly, new Label { Text = UiLanguageStore.UiText("搜索", "Search"), AutoSize = true, Margin = new Padding(8, 6, 4, 0) }, _search, refresh });

            _thumbs = new ImageList { ImageSize = new Size(96, 96), ColorDepth = ColorDepth.Depth32Bit };
            // MultiSelect matters only to Delete, which takes every selected item; the other
            // actions use the first. With HideSelection off, the selection stays visible while a
            // button has focus.
            _list = new ListView { Dock = DockStyle.Fill, View = System.Windows.Forms.View.LargeIcon, LargeImageList = _thumbs, MultiSelect = true, HideSelection = false };
            _details = new Label { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(8, 4, 8, 4), ForeColor = UiTheme.TextSecondary };

            var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(8) };
            // Each service call reports its outcome through Report, with the out message and an
            // icon chosen by success.
            AddAction(actions, UiLanguageStore.UiText("插入到当前页", "Insert on slide"), v => Report(PictureRestoreService.TryInsertAssetOntoSlide(_app, v.AssetId, out var m), m));
            AddAction(actions, UiLanguageStore.UiText("贴回选中图", "Apply to selection"), v => Report(PictureRestoreService.TryApplyAssetToSelection(_app, v.AssetId, out var m), m));
            AddAction(actions, UiLanguageStore.UiText("旁置对照", "Compare beside"), v => Report(PictureRestoreService.TryPlaceCompareBesideSelection(_app, v.AssetId, out var m), m));
            // Toggling a star shows no message; the reload that follows shows the new marker.
            AddAction(actions, UiLanguageStore.UiText("收藏 / 取消", "Star / unstar"), v => PictureVaultMetaStore.ToggleStar(v.AssetId));
            AddAction(actions, UiLanguageStore.UiText("定位所在文稿", "Open presentation"), OpenPresentation);
            var delete = new Button { Text = UiLanguageStore.UiText("删除", "Delete"), AutoSize = true };
            delete.Click += (s, e) => DeleteSelected();
            var gc = new Button { Text = UiLanguageStore.UiText("清理未引用", "Clean up"), AutoSize = true };
            gc.Click += (s, e) => CleanUp();
            actions.Controls.Add(delete);
            actions.Controls.Add(gc);

            // Docking is applied from the last-added control back. So top takes the upper edge,
            // actions then the lower edge, _details sits above actions and _list fills the rest.
            Controls.Add(_list);
            Controls.Add(_details);
            Controls.Add(actions);
            Controls.Add(top);
            UiTheme.ApplyFormChrome(this);

            // Changing scope changes which assets exist, so it reloads; star and search only
            // refilter.
            _scope.SelectedIndexChanged += (s, e) => Reload();
            _starredOnly.CheckedChanged += (s, e) => Fill();
            _search.TextChanged += (s, e) => Fill();
            refresh.Click += (s, e) => Reload();
            _list.SelectedIndexChanged += (s, e) => ShowDetails();
            _list.ItemActivate += (s, e) => RunOnSelected(v => Report(PictureRestoreService.TryInsertAssetOntoSlide(_app, v.AssetId, out var m), m));
            Reload();
        }

        private Presentation ActivePresentation
        {
            // Any failure reading the active presentation yields null instead of an exception.
            get { try { return _app.ActivePresentation; } catch { return null; } }
        }

        private Slide CurrentSlide
        {
            // The as cast yields null when the view's object is not a Slide; failures also give
            // null.
            get { try { return _app.ActiveWindow?.View?.Slide as Slide; } catch { return null; } }
        }

        /// <summary>Reads the assets of the chosen scope again, with star, tags, usage and integrity.</summary>
        internal void Reload()
        {
            // Index 0 is this presentation and index 1 is all assets.
            var views = (_scope.SelectedIndex == 0
                ? PictureVaultStore.ListAssetsForPresentation(ActivePresentation)
                : PictureVaultStore.ListAllAssets()).ToList();
            PictureVaultStore.EnrichViews(views, CurrentSlide);
            _views = views;
            Fill();
        }

        /// <summary>Views shown under the current star filter and search text (matched in path, kind, tags and note).</summary>
        internal IEnumerable<PictureVaultAssetView> Visible()
        {
            // Trimmed, case-insensitive substring search; an empty query keeps everything. AssetId
            // is searched as well, so part of an id also finds an asset.
            var q = (_search.Text ?? string.Empty).Trim();
            return _views.Where(v => (!_starredOnly.Checked || v.Starred)
                && (q.Length == 0 || new[] { v.SourcePath, v.OriginKind, v.Tags, v.Note, v.AssetId }
                    .Any(t => t != null && t.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)));
        }

        private void Fill()
        {
            _list.BeginUpdate();
            _list.Items.Clear();
            foreach (var img in _thumbs.Images.Cast<Image>().ToList())
                img.Dispose();
            // Items and images are emptied together so that image indexes restart at 0 and stay
            // paired with items.
            _thumbs.Images.Clear();
            foreach (var v in Visible())
            {
                _thumbs.Images.Add(PictureVaultThumbCache.GetOrCreate(v.AssetId, v.AbsolutePath));
                // Without a source path the name is the first 12 characters of AssetId, or the
                // whole id if it is shorter.
                var name = string.IsNullOrEmpty(v.SourcePath) ? v.AssetId.Substring(0, Math.Min(12, v.AssetId.Length)) : Path.GetFileName(v.SourcePath);
                // Each item's image index is Count - 1 just after its thumbnail was added, which
                // relies on one image per item, in order. Prefixes mark starred assets and missing
                // files, and Tag carries the view.
                _list.Items.Add(new ListViewItem((v.Starred ? "★ " : string.Empty) + (v.FileMissing ? "⚠ " : string.Empty) + name, _thumbs.Images.Count - 1) { Tag = v });
            }

            _list.EndUpdate();
            // Clearing the items dropped the selection, so the details fall back to the count.
            ShowDetails();
        }

        private void ShowDetails()
        {
            var v = Selected().FirstOrDefault();
            if (v == null)
            {
                _details.Text = string.Format(UiLanguageStore.UiText("共 {0} 张底片。", "{0} asset(s)."), _list.Items.Count);
                return;
            }

            // Each usage shows its file name, or the DocumentGuid when no path is stored, with "
            // (?)" when the path no longer exists.
            var books = v.PresentationUsages.Select(u => Path.GetFileName(u.PresentationPath ?? u.DocumentGuid) + (u.PathExists ? string.Empty : " (?)"));
            // The first line joins the non-empty facts, with ChainRole before OriginKind and a
            // missing file taking precedence over a checksum mismatch. The source path and the
            // usage list follow on separate lines.
            _details.Text = string.Join("  ·  ", new[]
            {
                v.ChainRole ?? v.OriginKind, v.CreatedAt, v.OnCurrentSlide ? UiLanguageStore.UiText("在当前页", "on this slide") : null,
                v.FileMissing ? UiLanguageStore.UiText("文件缺失", "file missing") : v.IntegrityOk ? null : UiLanguageStore.UiText("校验不符", "checksum mismatch"),
                string.IsNullOrEmpty(v.Tags) ? null : "#" + v.Tags,
            }.Where(s => !string.IsNullOrEmpty(s))) + Environment.NewLine + v.SourcePath + Environment.NewLine + string.Join(", ", books);
        }

        private List<PictureVaultAssetView> Selected() =>
            _list.SelectedItems.Cast<ListViewItem>().Select(i => (PictureVaultAssetView)i.Tag).ToList();

        private void AddAction(FlowLayoutPanel panel, string text, Action<PictureVaultAssetView> action)
        {
            var b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => RunOnSelected(action);
            panel.Controls.Add(b);
        }

        private void RunOnSelected(Action<PictureVaultAssetView> action)
        {
            var v = Selected().FirstOrDefault();
            if (v == null)
            {
                MessageBox.Show(this, UiLanguageStore.UiText("请先选择一张底片。", "Select an asset first."), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            action(v);
            // Reloads after every action, successful or not, including opening a presentation,
            // which can change what the this-presentation scope lists.
            Reload();
        }

        private void Report(bool ok, string message)
        {
            // An empty message shows nothing, so a silent success gives no dialog.
            if (!string.IsNullOrEmpty(message))
                MessageBox.Show(this, message, Text, MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        private void OpenPresentation(PictureVaultAssetView v)
        {
            // Takes the first usage that can be opened and jumps to its first recorded slide, or
            // to no particular slide when none is recorded.
            var u = v.PresentationUsages.FirstOrDefault(x => PictureRestoreService.CanOpenPresentation(_app, x.PresentationPath, x.DocumentGuid));
            if (u == null)
            {
                Report(false, UiLanguageStore.UiText("找不到引用该底片的文稿。", "No presentation using this asset was found."));
                return;
            }

            if (!PictureRestoreService.TryOpenPresentation(_app, u.PresentationPath, u.DocumentGuid,
                    u.SlideIndices.Count > 0 ? u.SlideIndices[0] : (int?)null, out var message))
                Report(false, message);
        }

        private void DeleteSelected()
        {
            var sel = Selected();
            if (sel.Count == 0)
                return;
            // Acts on all selected items, after a confirmation that shows their count.
            if (MessageBox.Show(this, string.Format(UiLanguageStore.UiText("从底片库删除 {0} 张底片？", "Delete {0} asset(s) from the vault?"), sel.Count),
                    Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
                return;
            PictureVaultStore.DeleteAssets(sel, true, out var message);
            // The outcome message is always shown with the information icon.
            Report(true, message);
            Reload();
        }

        private void CleanUp()
        {
            // Stale bindings in the active presentation are repaired first, then unreferenced
            // blobs are collected. Dividing by 1048576 bytes per MB turns 5242880 freed bytes into
            // 5.0 MB.
            var repair = PictureVaultStore.RepairGhostBindings(ActivePresentation);
            var gc = PictureVaultStore.GarbageCollect(false);
            Report(true, string.Format(UiLanguageStore.UiText("移除失效绑定 {0} 条，删除未引用底片 {1} 个（{2:0.0} MB）。",
                "Removed {0} stale binding(s) and {1} unreferenced asset(s) ({2:0.0} MB)."),
                repair.RemovedBindings, gc.DeletedBlobCount, gc.FreedBytes / 1048576.0));
            Reload();
        }
    }
}
