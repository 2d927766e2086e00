/*
 * Small sketches that redraw a filter's parameters as shapes. The base panel sets docking, height
 * and background, turns on antialiasing, and passes each subclass an inset box to draw in. Each
 * subclass stores its values in SetValues, clamping some of them, and calls Invalidate so the next
 * paint reflects them. The lens blur sketch draws an iris polygon, the vignette sketch a gradient
 * over a 3:2 frame, and the motion blur sketch a trail through a centre dot.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace EVNERIA.UI
{
    /// <summary>Base of the small filter sketches shown above the filter dialogs' fields.</summary>
    internal abstract class SchematicFilterDiagramPanel : Panel
    {
        protected SchematicFilterDiagramPanel()
        {
            // Double buffering keeps the frequent repaints from SetValues from flickering.
            DoubleBuffered = true;
            Dock = DockStyle.Top;
            Height = 120;
            BackColor = Color.FromArgb(248, 250, 252);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The box is inset 8 px on every side. Math.Max keeps it at least 1 px when the panel
            // is narrower than 16.
            Draw(e.Graphics, new RectangleF(8f, 8f, Math.Max(1, Width - 16), Math.Max(1, Height - 16)));
        }

        protected abstract void Draw(Graphics g, RectangleF box);
    }

    /// <summary>镜头模糊示意：光圈多边形，大小随半径（对数），亮度随高光。</summary>
    internal sealed class LensBlurDiagramPanel : SchematicFilterDiagramPanel
    {
        /// <summary>
        /// These defaults let the panel paint something sensible before SetValues is first called.
        /// </summary>
        private float _radius = 10f, _specular;
        private int _sides = 12;

        public void SetValues(float radiusPx, int irisSides, float specular)
        {
            // The radius is kept at 0.5 or more, the iris has at least 3 sides so the polygon is
            // valid, and specular is held to 0..1.
            _radius = Math.Max(0.5f, radiusPx);
            _sides = Math.Max(3, irisSides);
            _specular = Math.Max(0f, Math.Min(1f, specular));
            Invalidate();
        }

        protected override void Draw(Graphics g, RectangleF box)
        {
            float cx = box.X + box.Width / 2f, cy = box.Y + box.Height / 2f;
            // Size grows with log base 251 of (1+radius). With box height 104, radius 250 gives
            // 8+1·44 = 52 (the full half-height), radius 0.5 gives about 11.2, and larger radii
            // are capped by Min.
            float r = Math.Min(box.Height / 2f, 8f + (float)Math.Log(1 + _radius, 251) * (box.Height / 2f - 8f));
            var pts = new PointF[_sides];
            for (int i = 0; i < _sides; i++)
            {
                // Starting at -π/2 puts the first vertex straight up, because screen y grows
                // downward.
                double a = -Math.PI / 2 + i * 2 * Math.PI / _sides;
                pts[i] = new PointF(cx + r * (float)Math.Cos(a), cy + r * (float)Math.Sin(a));
            }
            // Alpha runs from 90 at specular 0 to 255 at specular 1.
            int glow = 90 + (int)(165 * _specular);
            using (var br = new SolidBrush(Color.FromArgb(glow, 59, 130, 246)))
            using (var pen = new Pen(Color.FromArgb(30, 64, 175), 1.5f))
            {
                g.FillPolygon(br, pts);
                g.DrawPolygon(pen, pts);
            }
        }
    }

    /// <summary>暗角示意：按数量/中点/圆度/羽化画出边缘压暗（负值）或提亮（正值）。</summary>
    internal sealed class VignetteDiagramPanel : SchematicFilterDiagramPanel
    {
        /// <summary>
        /// SetValues does not clamp these values. Only the amount is limited, at the point where it
        /// is used in Draw.
        /// </summary>
        private float _amount, _mid = 50f, _round, _feather = 50f;

        public void SetValues(float amount, float midpoint, float roundness, float feather)
        {
            _amount = amount;
            _mid = midpoint;
            _round = roundness;
            _feather = feather;
            Invalidate();
        }

        protected override void Draw(Graphics g, RectangleF box)
        {
            // The frame is 3:2, sized by the box height and centred horizontally.
            float w = box.Height * 1.5f;
            var frame = new RectangleF(box.X + (box.Width - w) / 2f, box.Y, w, box.Height);
            using (var bg = new SolidBrush(Color.FromArgb(203, 213, 225))) g.FillRectangle(bg, frame);
            // The clear centre grows with the midpoint; roundness moves it from the frame's shape
            // (-100) to a circle (+100).
            float k = 0.35f + 0.6f * (_mid / 100f);
            // For example, midpoint 50 gives k = 0.65, while 0 gives 0.35 and 100 gives 0.95.
            float ew = frame.Width * k, eh = frame.Height * k;
            float t = (_round + 100f) / 200f;
            // t maps roundness -100..100 to 0..1, and the height moves toward the width by up to
            // half the gap. For a 156×104 frame with k = 0.65, ew = 101.4 and eh = 67.6, and
            // roundness 100 gives eh = 84.5.
            eh = eh + (ew - eh) * t * 0.5f;
            var inner = new RectangleF(frame.X + (frame.Width - ew) / 2f, frame.Y + (frame.Height - eh) / 2f, ew, eh);
            using (var path = new GraphicsPath())
            {
                // Inflate adds 60% of the inner size on each side, so the gradient ellipse is 2.2
                // times the inner rectangle.
                path.AddEllipse(RectangleF.Inflate(inner, inner.Width * 0.6f, inner.Height * 0.6f));
                using (var br = new PathGradientBrush(path))
                {
                    // |amount| is capped at 100 and scaled to alpha, so 100 gives 255 and 50 gives
                    // 127.
                    int a = (int)(Math.Min(100f, Math.Abs(_amount)) * 2.55f);
                    // A negative amount darkens the edges with black, and a positive amount
                    // lightens them with white.
                    var edge = _amount < 0 ? Color.FromArgb(a, 0, 0, 0) : Color.FromArgb(a, 255, 255, 255);
                    br.CenterColor = Color.FromArgb(0, edge);
                    br.SurroundColors = new[] { edge };
                    // Feather 0 gives focus scale 1, so the centre colour fills the whole ellipse
                    // and the edge is hard. Feather 100 gives 0.1, the widest fade.
                    br.FocusScales = new PointF(1f - _feather / 100f * 0.9f, 1f - _feather / 100f * 0.9f);
                    var clip = g.Clip;
                    g.SetClip(frame);
                    // The whole frame is first filled with the edge colour. That colour stays only
                    // outside the ellipse.
                    using (var outside = new SolidBrush(edge)) g.FillRectangle(outside, frame);
                    g.SetClip(path, CombineMode.Intersect);
                    // Inside the ellipse the background is repainted before the gradient.
                    // Otherwise the gradient's transparent centre would show the edge fill
                    // underneath.
                    using (var bg = new SolidBrush(Color.FromArgb(203, 213, 225))) g.FillRectangle(bg, frame);
                    g.FillPath(br, path);
                    // The caller's clip is restored before the outline is drawn, so the border is
                    // not cut off.
                    g.Clip = clip;
                }
            }
            using (var pen = new Pen(Color.FromArgb(100, 116, 139))) g.DrawRectangle(pen, frame.X, frame.Y, frame.Width, frame.Height);
        }
    }

    /// <summary>动感模糊示意：按角度与距离画出拖影方向和长度。</summary>
    internal sealed class MotionBlurDiagramPanel : SchematicFilterDiagramPanel
    {
        private float _angle;
        private int _distance = 10;

        public void SetValues(float angleDeg, int distancePx)
        {
            _angle = angleDeg;
            _distance = Math.Max(1, distancePx);
            Invalidate();
        }

        protected override void Draw(Graphics g, RectangleF box)
        {
            float cx = box.X + box.Width / 2f, cy = box.Y + box.Height / 2f;
            // Length is half the shorter side times (0.2 + 0.8·log base 1000 of (1+distance)).
            // With box height 104, distance 9 gives about 24.3 and distance 999 gives the full 52.
            float len = Math.Min(box.Width, box.Height) / 2f * (0.2f + 0.8f * (float)Math.Log(1 + _distance, 1000));
            // Photoshop's angle turns counter-clockwise, while screen y grows downward.
            double a = -_angle * Math.PI / 180.0;
            // The trail is drawn symmetrically about the centre, so its total length is 2·len.
            float dx = len * (float)Math.Cos(a), dy = len * (float)Math.Sin(a);
            using (var trail = new Pen(Color.FromArgb(120, 59, 130, 246), 10f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(trail, cx - dx, cy - dy, cx + dx, cy + dy);
            using (var dot = new SolidBrush(Color.FromArgb(30, 64, 175)))
                g.FillEllipse(dot, cx - 7f, cy - 7f, 14f, 14f);
        }
    }
}
