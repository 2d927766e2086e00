// Stand-in for HelixToolkit.Wpf.CameraController: turns, pans and zooms the camera of a HelixViewport3D around its target.
using System;
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public class CameraController
    {
        private readonly HelixViewport3D _viewport;

        public CameraController(HelixViewport3D viewport)
        {
            _viewport = viewport;
        }

        /// <summary>Turns the camera at once by dx degrees about its up direction and dy degrees about its right direction.</summary>
        public void AddRotateForce(double dx, double dy)
        {
            Rotate(dx, dy);
        }

        internal void Rotate(double dx, double dy)
        {
            if (!(_viewport.Camera is ProjectionCamera camera)) return;
            Vector3D up = camera.UpDirection;
            Vector3D right = Vector3D.CrossProduct(camera.LookDirection, up);
            if (up.Length <= 0 || right.Length <= 0) return;
            Point3D target = camera.Position + camera.LookDirection;
            var m = Matrix3D.Identity;
            m.Rotate(new Quaternion(up, -dx));
            m.Rotate(new Quaternion(right, -dy));
            camera.Position = target - m.Transform(camera.LookDirection);
            camera.LookDirection = m.Transform(camera.LookDirection);
            camera.UpDirection = m.Transform(up);
        }

        /// <summary>Shifts camera and target by a mouse move of dx, dy pixels.</summary>
        internal void Pan(double dx, double dy)
        {
            if (!(_viewport.Camera is ProjectionCamera camera) || _viewport.ActualHeight <= 0) return;
            Vector3D up = camera.UpDirection;
            Vector3D right = Vector3D.CrossProduct(camera.LookDirection, up);
            if (up.Length <= 0 || right.Length <= 0) return;
            up.Normalize();
            right.Normalize();
            double viewHeight = camera is OrthographicCamera orthographic
                ? orthographic.Width * _viewport.ActualHeight / Math.Max(1, _viewport.ActualWidth)
                : camera.LookDirection.Length;
            double scale = viewHeight / _viewport.ActualHeight;
            camera.Position += (-right * dx + up * dy) * scale;
        }

        /// <summary>Moves the camera towards (delta &lt; 0) or away from its target by the fraction delta.</summary>
        internal void Zoom(double delta)
        {
            if (!(_viewport.Camera is ProjectionCamera camera)) return;
            double factor = Math.Max(0.1, 1 + delta);
            if (camera is OrthographicCamera orthographic)
            {
                orthographic.Width *= factor;
                return;
            }
            Point3D target = camera.Position + camera.LookDirection;
            camera.LookDirection *= factor;
            camera.Position = target - camera.LookDirection;
        }
    }
}
