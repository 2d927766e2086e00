/*
 * Lets the user pick a light direction by pressing and dragging on a circular canvas, and stores
 * it as azimuth and elevation in degrees. Mouse down sets the dragging flag and captures the
 * mouse, then each move while dragging passes the pointer to ApplyPointer, which maps it onto a
 * hemisphere, writes both angles, redraws and raises DirectionChanged. Setting either angle in
 * code or by binding also redraws through the property callback. Redrawing moves the shading and
 * shadow gradients, the specular highlight and the marker, and does nothing until the named XAML
 * elements exist.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace EVNERIA.UI.Wpf
{
    internal partial class LightDirectionPickerControl : UserControl
    {
        /// <summary>
        /// Pixel centre and radius of the sphere disc on RootCanvas; pointer and marker positions
        /// are measured from here.
        /// </summary>
        private const double CanvasCenter = 66.0;
        private const double SphereRadius = 50.0;
        private const double MarkerSize = 28.0;

        public static readonly DependencyProperty AzimuthDegProperty =
            DependencyProperty.Register(
                nameof(AzimuthDeg),
                typeof(double),
                typeof(LightDirectionPickerControl),
                new PropertyMetadata(45.0, OnAnglesChanged));

        public static readonly DependencyProperty ElevationDegProperty =
            DependencyProperty.Register(
                nameof(ElevationDeg),
                typeof(double),
                typeof(LightDirectionPickerControl),
                new PropertyMetadata(35.0, OnAnglesChanged));

        public double AzimuthDeg
        {
            get { return (double)GetValue(AzimuthDegProperty); }
            set { SetValue(AzimuthDegProperty, value); }
        }

        public double ElevationDeg
        {
            get { return (double)GetValue(ElevationDegProperty); }
            set { SetValue(ElevationDegProperty, value); }
        }

        /// <summary>
        /// True between a left press and its release; moves are ignored otherwise.
        /// </summary>
        private bool _dragging;

        public event EventHandler DirectionChanged;

        public LightDirectionPickerControl()
        {
            InitializeComponent();
            // Property callbacks do not fire for default values, so the first layout at 45/35
            // degrees happens here.
            Loaded += (_, __) => UpdateVisuals();
        }

        private static void OnAnglesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = d as LightDirectionPickerControl;
            if (c != null)
                c.UpdateVisuals();
        }

        private void RootCanvas_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragging = true;
            // Capture keeps moves and the release arriving even after the pointer leaves the
            // canvas.
            RootCanvas.CaptureMouse();
            ApplyPointer(e.GetPosition(RootCanvas));
            e.Handled = true;
        }

        private void RootCanvas_OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!_dragging) return;
            ApplyPointer(e.GetPosition(RootCanvas));
            e.Handled = true;
        }

        private void RootCanvas_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging) return;
            _dragging = false;
            RootCanvas.ReleaseMouseCapture();
            e.Handled = true;
        }

        private void ApplyPointer(Point pos)
        {
            double dx = pos.X - CanvasCenter;
            // Y is flipped so up on screen is positive.
            double dy = CanvasCenter - pos.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // Points outside the disc are pulled onto the rim, e.g. (166, 66) gives dx 100, scaled
            // to 50.
            if (len > SphereRadius && len > 0.0001)
            {
                dx = dx / len * SphereRadius;
                dy = dy / len * SphereRadius;
            }

            double nx = dx / SphereRadius;
            double ny = dy / SphereRadius;
            // The clamp keeps rounding from giving a negative value under the root.
            double nzSq = Math.Max(0, 1.0 - nx * nx - ny * ny);
            double nz = Math.Sqrt(nzSq);

            // Straight up from centre gives nx 0, ny 1, so azimuth 90 and elevation 0; the centre
            // itself gives azimuth 0 and elevation 90.
            double az = Math.Atan2(ny, nx) * 180.0 / Math.PI;
            if (az < 0) az += 360.0;
            double el = Math.Asin(Math.Max(-1.0, Math.Min(1.0, nz))) * 180.0 / Math.PI;

            AzimuthDeg = az;
            ElevationDeg = el;
            UpdateVisuals();
            // Only raised by pointer input, not when the angles are set from code.
            DirectionChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateVisuals()
        {
            if (LightMarker == null || SphereShading == null)
                return;

            double az = AzimuthDeg * Math.PI / 180.0;
            double el = ElevationDeg * Math.PI / 180.0;
            // Reverses ApplyPointer's mapping: cos(el) is the distance from the centre in radius
            // units.
            double nx = Math.Cos(el) * Math.Cos(az);
            double ny = Math.Cos(el) * Math.Sin(az);
            double nLen = Math.Sqrt(nx * nx + ny * ny);
            if (nLen > 1.0 && nLen > 0.0001)
            {
                nx /= nLen;
                ny /= nLen;
            }

            // Brush coordinates run 0 to 1, so the lit spot moves up to 0.34 from the middle
            // toward the light.
            double ox = 0.5 + nx * 0.34;
            double oy = 0.5 - ny * 0.34;
            SphereShading.GradientOrigin = new Point(ox, oy);
            SphereShading.Center = new Point(ox, oy);

            if (ShadowBrush != null)
            {
                // The shadow gradient moves the opposite way.
                double sx = 0.5 - nx * 0.36;
                double sy = 0.5 + ny * 0.36;
                ShadowBrush.GradientOrigin = new Point(sx, sy);
                ShadowBrush.Center = new Point(sx, sy);
            }

            if (SphereSpecular != null)
            {
                double specX = CanvasCenter + nx * SphereRadius * 0.38 - SphereSpecular.Width * 0.5;
                double specY = CanvasCenter - ny * SphereRadius * 0.38 - SphereSpecular.Height * 0.5;
                Canvas.SetLeft(SphereSpecular, specX);
                Canvas.SetTop(SphereSpecular, specY);
                // Ranges from 0.55 at elevation 0 to 0.90 at elevation 90.
                SphereSpecular.Opacity = 0.55 + 0.35 * Math.Sin(el);
            }

            // Offsets by half the marker size so the marker is centred on the projected point.
            Canvas.SetLeft(LightMarker, CanvasCenter + nx * SphereRadius - MarkerSize * 0.5);
            Canvas.SetTop(LightMarker, CanvasCenter - ny * SphereRadius - MarkerSize * 0.5);
        }
    }
}
