// Stand-in for HelixToolkit.Wpf.HelixViewport3D: a Viewport3D on a background, with camera fitting and mouse rotate, pan and zoom.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    /// Derives from Border and holds the Viewport3D as its Child, whereas HelixToolkit's
    /// HelixViewport3D is an ItemsControl that builds its viewport from a control template.
    /// </summary>
    public class HelixViewport3D : Border
    {
        private readonly Viewport3D _viewport = new Viewport3D();
        private Point _lastMouse;
        private Action<Vector> _drag;

        public HelixViewport3D()
        {
            _viewport.Camera = new PerspectiveCamera(new Point3D(0, 0, 10), new Vector3D(0, 0, -10), new Vector3D(0, 1, 0), 45);
            Child = _viewport;
            ClipToBounds = true;
            CameraController = new CameraController(this);
        }

        public Camera Camera
        {
            get => _viewport.Camera;
            set => _viewport.Camera = value;
        }

        public Visual3DCollection Children => _viewport.Children;

        public CameraController CameraController { get; }

        /// <summary>The view cube overlay is not drawn; every caller switches it off.</summary>
        public bool ShowViewCube { get; set; }

        /// <summary>The coordinate system overlay is not drawn; every caller switches it off.</summary>
        public bool ShowCoordinateSystem { get; set; }

        public MouseGesture RotateGesture { get; set; } = new MouseGesture(MouseAction.LeftClick);
        public MouseGesture PanGesture { get; set; } = new MouseGesture(MouseAction.MiddleClick);
        public MouseGesture ZoomGesture { get; set; } = new MouseGesture(MouseAction.RightClick);

        /// <summary>Moves the camera back along its look direction until every model fits; the move is not animated.</summary>
        public void ZoomExtents(double animationTime = 0)
        {
            Rect3D bounds = Rect3D.Empty;
            foreach (Visual3D visual in Children)
                bounds.Union(GetBounds(visual));
            if (bounds.IsEmpty || !(Camera is ProjectionCamera camera)) return;

            var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
            double radius = Math.Max(1e-6, new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2);
            double aspect = ActualWidth > 0 && ActualHeight > 0 ? ActualWidth / ActualHeight : 1;
            Vector3D look = camera.LookDirection;
            look.Normalize();
            double distance;
            if (camera is PerspectiveCamera perspective)
            {
                double hfov = perspective.FieldOfView * Math.PI / 180;
                double vfov = 2 * Math.Atan(Math.Tan(hfov / 2) / aspect);
                distance = radius / Math.Sin(Math.Min(hfov, vfov) / 2);
            }
            else
            {
                if (camera is OrthographicCamera orthographic) orthographic.Width = 2 * radius * Math.Max(1, aspect);
                distance = radius * 2;
            }
            camera.LookDirection = look * distance;
            camera.Position = center - look * distance;
        }

        private static Rect3D GetBounds(Visual3D visual)
        {
            Rect3D bounds = Rect3D.Empty;
            if (visual is ModelVisual3D modelVisual)
            {
                if (modelVisual.Content != null) bounds.Union(modelVisual.Content.Bounds);
                foreach (Visual3D child in modelVisual.Children)
                    bounds.Union(GetBounds(child));
            }
            return bounds.IsEmpty || visual.Transform == null ? bounds : visual.Transform.TransformBounds(bounds);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (RotateGesture != null && RotateGesture.Matches(this, e)) _drag = d => CameraController.Rotate(d.X * 0.5, d.Y * 0.5);
            else if (PanGesture != null && PanGesture.Matches(this, e)) _drag = d => CameraController.Pan(d.X, d.Y);
            else if (ZoomGesture != null && ZoomGesture.Matches(this, e)) _drag = d => CameraController.Zoom(d.Y * 0.01);
            else return;
            _lastMouse = e.GetPosition(this);
            CaptureMouse();
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_drag == null) return;
            Point position = e.GetPosition(this);
            _drag(position - _lastMouse);
            _lastMouse = position;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (_drag == null) return;
            _drag = null;
            ReleaseMouseCapture();
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            CameraController.Zoom(-e.Delta / 1200.0);
            e.Handled = true;
        }
    }
}
