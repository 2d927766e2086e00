using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EVNERIA.UI {
    /// <summary>
    /// 可缩放、平移的图像显示面板。
    /// <para>The mouse wheel zooms toward the cursor in steps of 1.15. Dragging with the left
    /// mouse button pans the image. Two panels can be bound so that they share zoom and offset,
    /// for example in a side-by-side preview.</para>
    /// </summary>
    internal sealed class ZoomableImagePanel : Panel {
        /// <summary>
        /// When the panel owns this image (takeOwnership), it is disposed on replace and on
        /// panel dispose.
        /// </summary>
        private Image _image;
        private bool _ownsImage = true;
        private float _zoom = 1f;
        private PointF _offset = PointF.Empty;
        private bool _panning;
        private Point _lastMouse;
        /// <summary>
        /// Set only while applying a partner's view, so RaiseViewChanged does not echo it back and
        /// the two panels never ping-pong.
        /// </summary>
        private bool _suppressSync;
        private ZoomableImagePanel _syncPartner;
        private bool _syncEnabled = true;

        public event EventHandler ViewChanged;

        public ZoomableImagePanel() {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(241, 245, 249);
            BorderStyle = BorderStyle.FixedSingle;
            Cursor = Cursors.Hand;

            MouseWheel += OnWheel;
            MouseDown += OnDown;
            MouseMove += OnMove;
            MouseUp += (_, __) => { _panning = false; Cursor = Cursors.Hand; };
            MouseEnter += (_, __) => { if (!Focused) Focus(); };
            Resize += (_, __) => Invalidate();
        }

        #region View sync

        public float ZoomFactor { get { return _zoom; } }
        public PointF Offset { get { return _offset; } }
        public bool SyncEnabled {
            get { return _syncEnabled; }
            set { _syncEnabled = value; }
        }

        /// <summary>Bind two panels so they share zoom and offset (side-by-side views).</summary>
        public void BindSyncPartner(ZoomableImagePanel partner) {
            _syncPartner = partner;
            // Binding is mutual: one call links both sides, and the reference check avoids
            // rewriting an existing back-link.
            if (partner != null && !ReferenceEquals(partner._syncPartner, this))
                partner._syncPartner = this;
        }

        #endregion

        public void SetImage(Image image, bool takeOwnership = true) {
            // The old image is disposed only when a different one comes in, so passing the same
            // instance again keeps it alive.
            if (_image != null && !ReferenceEquals(_image, image)) { if (_ownsImage) _image.Dispose(); _image = null; }
            _image = image;
            _ownsImage = takeOwnership;
            _zoom = 1f;
            _offset = PointF.Empty;
            FitToWindow();
            Invalidate();
        }

        /// <summary>Scale the whole image into the panel and centre it.</summary>
        public void FitToWindow() {
            // A minimized or not-yet-laid-out panel would give a zero or negative zoom; keep the
            // current view instead.
            if (_image == null || ClientSize.Width < 2 || ClientSize.Height < 2) return;
            float fx = (float)ClientSize.Width / _image.Width;
            float fy = (float)ClientSize.Height / _image.Height;
            // Fit zoom may go down to 0.05, below the 0.08 wheel minimum, so very large images
            // still fit entirely.
            _zoom = Math.Max(0.05f, Math.Min(fx, fy));
            _offset = new PointF(
                (ClientSize.Width - _image.Width * _zoom) / 2f,
                (ClientSize.Height - _image.Height * _zoom) / 2f);
            Invalidate();
            RaiseViewChanged();
        }

        public void ResetZoom100() {
            if (_image == null) return;
            _zoom = 1f;
            _offset = new PointF(
                (ClientSize.Width - _image.Width * _zoom) / 2f,
                (ClientSize.Height - _image.Height * _zoom) / 2f);
            Invalidate();
            RaiseViewChanged();
        }

        /// <summary>Apply view params from a sync partner without re-broadcasting (loop guard).</summary>
        public void ApplySyncedView(float zoom, PointF offset) {
            _suppressSync = true;
            // Same 0.08 to 12 range as the wheel, so a partner's fit zoom under 0.08 is raised
            // here and the two views can differ.
            _zoom = Math.Max(0.08f, Math.Min(12f, zoom));
            _offset = offset;
            Invalidate();
            _suppressSync = false;
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.Clear(BackColor);
            if (_image == null) return;
            // Nearest-neighbor when zooming in so SEM pixels stay crisp.
            e.Graphics.InterpolationMode = _zoom >= 1.2f
                ? InterpolationMode.NearestNeighbor
                : InterpolationMode.HighQualityBicubic;
            // Half pixel offset keeps enlarged pixels aligned to the destination grid instead of
            // shifted by half a pixel.
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(_image, _offset.X, _offset.Y,
                _image.Width * _zoom, _image.Height * _zoom);
        }

        protected override void Dispose(bool disposing) {
            if (disposing && _image != null) { if (_ownsImage) _image.Dispose(); _image = null; }
            base.Dispose(disposing);
        }

        private void RaiseViewChanged() {
            if (_suppressSync) return;
            ViewChanged?.Invoke(this, EventArgs.Empty);
            // The partner is updated directly, not through its own RaiseViewChanged, so its
            // ViewChanged event does not fire.
            if (_syncEnabled && _syncPartner != null)
                _syncPartner.ApplySyncedView(_zoom, _offset);
        }

        private void OnWheel(object sender, MouseEventArgs e) {
            if (_image == null) return;
            // 先按 step 改 scale，再把画布锚定到滚轮位置上
            float old = _zoom;
            float step = e.Delta > 0 ? 1.15f : 1f / 1.15f;
            _zoom = Math.Max(0.08f, Math.Min(12f, _zoom * step));
            // Anchor: keep the image point under the cursor stationary.
            int mx = e.X, my = e.Y;
            // Keeps the image point under the cursor fixed: with cursor 100, offset 0 and zoom 1
            // to 1.15, offset becomes 100 - 100*1.15 = -15.
            _offset.X = mx - (mx - _offset.X) * (_zoom / old);
            _offset.Y = my - (my - _offset.Y) * (_zoom / old);
            Invalidate();
            RaiseViewChanged();
        }

        private void OnDown(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                _panning = true;
                _lastMouse = e.Location;
                Cursor = Cursors.SizeAll;
            }
        }

        private void OnMove(object sender, MouseEventArgs e) {
            if (!_panning) return;
            _offset.X += e.X - _lastMouse.X;
            _offset.Y += e.Y - _lastMouse.Y;
            _lastMouse = e.Location;
            Invalidate();
            RaiseViewChanged();
        }
    }
}
