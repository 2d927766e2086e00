/*
 * Draws a smart-arrow preview from a private copy of the options and overlays round handles at the
 * positions SchematicSmartArrowGeometry reports. Dragging a handle rewrites those options in
 * place, repaints, and raises OptionsChanged. Drawing, handle layout, hit testing and drag maths
 * all use the same Box, so handle positions and hits line up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using EVNERIA.Services;

namespace EVNERIA.UI
{
    /// <summary>智能箭头预览：绘制轮廓，并可拖动手柄改跨度/弯曲/粗细/扫角。</summary>
    internal sealed class SchematicSmartArrowPreviewPanel : Panel
    {
        private SchematicSmartArrowOptions _options = new SchematicSmartArrowOptions();
        /// <summary>
        /// Holds the handle being dragged, or null when the mouse is up.
        /// </summary>
        private SchematicSmartArrowGeometry.PreviewHandleKind? _drag;

        public event Action OptionsChanged;

        /// <summary>
        /// This is passed straight to DrawPreview. Setting it does not repaint by itself.
        /// </summary>
        public List<PointF> SelectionSpine { get; set; }

        public SchematicSmartArrowOptions Options
        {
            // Both the getter and the setter clone, so outside code can only change the preview
            // through the setter. A null value resets the options to defaults.
            get => _options.Clone();
            set
            {
                _options = (value ?? new SchematicSmartArrowOptions()).Clone();
                Invalidate();
            }
        }

        public SchematicSmartArrowPreviewPanel()
        {
            DoubleBuffered = true;
            BackColor = Color.White;
        }

        private RectangleF Box => new RectangleF(8f, 8f, Math.Max(1, ClientSize.Width - 16), Math.Max(1, ClientSize.Height - 16));

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            var g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            SchematicSmartArrowGeometry.DrawPreview(g, Box, _options,
                SchematicAssetHueRecolorService.ColorFromOle(_options.FillOleRgb), SelectionSpine);
            using (var br = new SolidBrush(Color.FromArgb(220, 255, 140, 0)))
            using (var pen = new Pen(Color.White, 1.5f))
            {
                foreach (var h in SchematicSmartArrowGeometry.LayoutPreviewHandles(Box, _options))
                {
                    // Each handle is drawn as a 10 px circle centred on its position.
                    var r = new RectangleF(h.Position.X - 5f, h.Position.Y - 5f, 10f, 10f);
                    g.FillEllipse(br, r);
                    g.DrawEllipse(pen, r);
                }
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            foreach (var h in SchematicSmartArrowGeometry.LayoutPreviewHandles(Box, _options))
            {
                float dx = h.Position.X - e.X, dy = h.Position.Y - e.Y;
                // A press counts as a hit within 8 px of a handle (8² = 64). When handles overlap,
                // the first one in the layout wins.
                if (dx * dx + dy * dy <= 64f)
                {
                    _drag = h.Kind;
                    // Capturing the mouse keeps move events arriving while the pointer is outside
                    // the panel during a drag.
                    Capture = true;
                    return;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_drag == null) return;
            SchematicSmartArrowGeometry.ApplyPreviewHandleDrag(_options, _drag.Value, e.Location, Box);
            Invalidate();
            // Listeners should read Options afterwards, which returns a clone of the updated
            // values.
            OptionsChanged?.Invoke();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _drag = null;
            Capture = false;
        }
    }
}
