/*
 * A horizontally scrolling strip that draws one card per slide version, each with a thumbnail and
 * a short label, and lets the user pick a card by clicking it or by version id. Bind fills two
 * parallel lists, the versions and their thumbnails, which share the same index. Painting,
 * clicking and EnsureVisible all place card i with the same formula, offset by the shared
 * _scrollX. Selection goes through SetSelectedIndex, which raises SelectedIndexChanged, and
 * EnsureVisible then scrolls the chosen card into view. The control owns the thumbnail bitmaps and
 * disposes them when it rebinds and when it is disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using EVNERIA.Services.Schematic;

namespace EVNERIA.UI
{
    internal sealed class SchematicSlideVersionTimeline : Panel
    {
        public event EventHandler SelectedIndexChanged;
        /// <summary>
        /// Card geometry in pixels. Before scrolling, card i starts at Pad + i*(CardW+Gap), so card
        /// 2 starts at 8 + 2*120 = 248.
        /// </summary>
        private const int CardW = 112, CardH = 78, Gap = 8, Pad = 8;
        private readonly List<SchematicSlideVersionInfo> _items = new List<SchematicSlideVersionInfo>();
        /// <summary>
        /// Holds one entry per _items entry, in the same order, with null where no thumbnail
        /// loaded, so OnPaint can index both lists with i.
        /// </summary>
        private readonly List<Image> _thumbs = new List<Image>();
        /// <summary>
        /// -1 means nothing is selected, and SelectedVersion then returns null.
        /// </summary>
        private int _selectedIndex = -1;
        /// <summary>
        /// Horizontal scroll offset in pixels, clamped to at least 0.
        /// </summary>
        private int _scrollX;
        public int SelectedIndex => _selectedIndex;

        public SchematicSlideVersionTimeline()
        {
            DoubleBuffered = true;
            Height = 98;
            BackColor = Color.FromArgb(248, 250, 252);
            BorderStyle = BorderStyle.FixedSingle;
            Cursor = Cursors.Hand;
            MouseWheel += OnWheel;
            MouseClick += OnClick;
            Resize += (_, __) => Invalidate();
        }

        public void Bind(IList<SchematicSlideVersionInfo> items)
        {
            ClearThumbs();
            _items.Clear();
            if (items != null) _items.AddRange(items);
            foreach (var v in _items) _thumbs.Add(LoadThumb(v?.ThumbPath));
            // The selection is only clamped, not reset, and no event is raised; an empty list
            // leaves -1.
            if (_selectedIndex >= _items.Count) _selectedIndex = _items.Count - 1;
            Invalidate();
        }

        public void SelectVersionId(string id)
        {
            // Matching ignores case, and the first match wins.
            if (string.IsNullOrEmpty(id)) return;
            for (int i = 0; i < _items.Count; i++)
            {
                if (!string.Equals(_items[i].Id, id, StringComparison.OrdinalIgnoreCase)) continue;
                SetSelectedIndex(i, true);
                EnsureVisible(i);
                return;
            }
        }

        public SchematicSlideVersionInfo SelectedVersion =>
            _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex] : null;

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            if (_items.Count == 0)
            {
                using (var f = new Font(UiTheme.DefaultUiFont.FontFamily, 9f))
                using (var br = new SolidBrush(Color.FromArgb(148, 163, 184)))
                    g.DrawString("暂无版本 · 存版后可在此时间线扫览", f, br, Pad, Height / 2f - 8);
                return;
            }

            using (var pen = new Pen(Color.FromArgb(226, 232, 240), 2f))
                g.DrawLine(pen, Pad, Height - 10, Width - Pad, Height - 10);

            for (int i = 0; i < _items.Count; i++)
            {
                int cardX = Pad + i * (CardW + Gap) - _scrollX;
                // Skips cards lying wholly outside the visible width.
                if (cardX + CardW < 0 || cardX > Width) continue;
                bool sel = i == _selectedIndex;
                var rect = new Rectangle(cardX, Pad, CardW, CardH - 6);
                using (var bg = new SolidBrush(sel ? Color.FromArgb(255, 247, 237) : Color.White))
                using (var pen = new Pen(sel ? UiTheme.Accent : Color.FromArgb(226, 232, 240), sel ? 2f : 1f))
                {
                    g.FillRectangle(bg, rect);
                    g.DrawRectangle(pen, rect);
                }
                var thumb = _thumbs[i];
                if (thumb != null)
                {
                    var tr = new Rectangle(cardX + 4, Pad + 4, CardW - 8, 44);
                    g.DrawImage(thumb, tr);
                }
                string label = _items[i].Note;
                if (string.IsNullOrWhiteSpace(label)) label = _items[i].CreatedUtc.ToLocalTime().ToString("MM-dd HH:mm");
                // Labels longer than 10 characters are cut to 10 and an ellipsis is added.
                if (label.Length > 10) label = label.Substring(0, 10) + "…";
                using (var tf = new Font(UiTheme.DefaultUiFont.FontFamily, 7.5f))
                using (var br = new SolidBrush(UiTheme.TextPrimary))
                    g.DrawString(label, tf, br, cardX + 4, 58f);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) ClearThumbs();
            base.Dispose(disposing);
        }

        private void SetSelectedIndex(int index, bool raise)
        {
            // An out-of-range or unchanged index is ignored, so selecting the current card again
            // raises no event.
            if (index < 0 || index >= _items.Count || _selectedIndex == index) return;
            _selectedIndex = index;
            Invalidate();
            if (raise) SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }

        private void EnsureVisible(int index)
        {
            int cardX = Pad + index * (CardW + Gap);
            // Example: with Width 300, _scrollX 0 and index 3, cardX is 368. Since 368+112 > 292,
            // _scrollX becomes 480-292 = 188, which puts the card's right edge at Width - Pad.
            if (cardX - _scrollX < Pad) _scrollX = Math.Max(0, cardX - Pad);
            else if (cardX - _scrollX + CardW > Width - Pad) _scrollX = Math.Max(0, cardX + CardW - (Width - Pad));
            Invalidate();
        }

        private void OnWheel(object sender, MouseEventArgs e)
        {
            // Content width minus visible width plus padding; with 5 cards and Width 300 this
            // gives 600-300+16 = 316.
            int max = Math.Max(0, _items.Count * (CardW + Gap) - Width + Pad * 2);
            // Wheel delta is halved and subtracted, so one upward notch of 120 scrolls 60 pixels
            // toward the start.
            _scrollX = Math.Max(0, Math.Min(max, _scrollX - e.Delta / 2));
            Invalidate();
        }

        private void OnClick(object sender, MouseEventArgs e)
        {
            for (int i = 0; i < _items.Count; i++)
            {
                int cardX = Pad + i * (CardW + Gap) - _scrollX;
                // The hit area matches the painted card rectangle, label area included.
                var rect = new Rectangle(cardX, Pad, CardW, CardH - 6);
                if (!rect.Contains(e.Location)) continue;
                SetSelectedIndex(i, true);
                EnsureVisible(i);
                return;
            }
        }

        private void ClearThumbs()
        {
            // Disposal errors are swallowed so one bad image does not stop the list from being
            // cleared.
            foreach (var img in _thumbs) { try { img?.Dispose(); } catch { } }
            _thumbs.Clear();
        }

        private static Image LoadThumb(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
            try
            {
                // The image is copied into a new 100x44 bitmap, so the stream can close without
                // leaving the thumbnail tied to it. Any failure yields null, and the card is drawn
                // without a picture.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var src = Image.FromStream(fs))
                    return new Bitmap(src, new Size(100, 44));
            }
            catch { return null; }
        }
    }
}
