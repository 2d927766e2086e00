/*
 * Works out which 3D properties written through COM actually take effect in the host, so later 3D
 * writes can skip ones that would silently do nothing. In PowerPoint the full capability set is
 * used without probing. In WPS a throwaway oval is added to a slide, each 3D property is written
 * and read back, and the oval is deleted. The Try* writers call EnsureProbed themselves before
 * reading Current, and the shared state sits behind Gate. A pending flag lets bevel-dependent
 * callers queue a hint that TryConsumeAppearanceHint hands out once.
 */
using System;

namespace EVNERIA.Services
{
    /// <summary>
    /// 探测宿主（PowerPoint / WPS）经 dispatch 写入后「实际会生效」的 3D 能力；
    /// 用于关掉静默空操作，并在需要时提示用户。
    /// </summary>
    internal static class OfficeThreeDHostCaps
    {
        /// <summary>
        /// Lock guarding _current, _probed and the reset of _pendingAppearanceHint.
        /// </summary>
        private static readonly object Gate = new object();
        private static OfficeThreeDCapabilities _current = OfficeThreeDCapabilities.FullPowerPoint();
        /// <summary>
        /// On WPS this stays false until an Application is available, so a call made without one
        /// does not block a later real probe.
        /// </summary>
        private static bool _probed;
        /// <summary>
        /// Set by NoteBevelDependentAppearance and cleared by the first successful
        /// TryConsumeAppearanceHint, so the hint is shown at most once per setting.
        /// </summary>
        private static bool _pendingAppearanceHint;

        private const int MsoTriStateTrue = -1;
        private const int MsoAutoShapeOval = 9;
        private const int MsoBevelCircle = 3;
        private const int CameraIsometricLeftDown = 25;
        private const int CameraOrthographicFront = 19;
        private const int CameraOrthographicTop = 11;
        private const int CameraOrthographicBottom = 12;

        internal const string AppearanceHintText =
            "当前 WPS 不支持棱台，球体/水晶会显示为圆形，不能做成 PowerPoint 里那种真球。"
            + "圆棍、旋转、深度和底边高度仍可使用。";

        /// <summary>
        /// Does not trigger probing; before EnsureProbed has run it reports the FullPowerPoint
        /// defaults.
        /// </summary>
        internal static OfficeThreeDCapabilities Current
        {
            get
            {
                lock (Gate)
                    return _current;
            }
        }

        internal static void ResetForTests()
        {
            lock (Gate)
            {
                _probed = false;
                _current = OfficeThreeDCapabilities.FullPowerPoint();
                _pendingAppearanceHint = false;
            }
        }

        internal static void SetForTests(OfficeThreeDCapabilities caps)
        {
            lock (Gate)
            {
                _probed = true;
                // A null argument falls back to the full PowerPoint set while still marking the
                // state as probed.
                _current = caps ?? OfficeThreeDCapabilities.FullPowerPoint();
            }
        }

        /// <summary>
        /// Uses the shape's owning Application; if the shape is null, the property throws, or the
        /// result is not a PowerPoint Application, EnsureProbed runs with null.
        /// </summary>
        internal static void EnsureProbedFromShape(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            Microsoft.Office.Interop.PowerPoint.Application app = null;
            try
            {
                app = (shape == null ? null : shape.Application) as Microsoft.Office.Interop.PowerPoint.Application;
            }
            catch
            {
            }

            EnsureProbed(app);
        }

        internal static void EnsureProbed(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            lock (Gate)
            {
                if (_probed)
                    return;
                // Outside WPS no probe shape is created; the full set is assumed and the result is
                // final.
                if (!OfficeHostRuntime.IsWps)
                {
                    _current = OfficeThreeDCapabilities.FullPowerPoint();
                    _probed = true;
                    return;
                }

                // Conservative WPS defaults apply at once, but _probed stays false when app is
                // null so a later call with an Application can still probe.
                _current = OfficeThreeDCapabilities.AssumedWps();
                if (app == null)
                    return;

                _current = ProbeWps(app) ?? OfficeThreeDCapabilities.AssumedWps();
                _probed = true;
            }
        }

        /// <summary>
        /// Zero or near-zero input turns perspective off; otherwise degrees pass through, or -1 is
        /// sent when the host does not keep degree values. For example, 30 with degrees gives 30,
        /// 30 without gives -1, and 0.0005 gives 0.
        /// </summary>
        internal static float PerspectiveComValue(float perspectiveDeg, bool perspectiveIsDegrees)
        {
            if (perspectiveDeg <= 0.001f)
                return 0f;
            return perspectiveIsDegrees ? perspectiveDeg : -1f;
        }

        /// <summary>
        /// Maps four camera presets to equivalent X/Y/Z rotations for hosts where preset writes do
        /// not stick; any other preset yields zeros and false.
        /// </summary>
        internal static bool TryGetCameraEulerFallback(int camera, out float rotationX, out float rotationY, out float rotationZ)
        {
            switch (camera)
            {
                case CameraOrthographicFront:
                    rotationX = 0f; rotationY = 0f; rotationZ = 0f;
                    return true;
                case CameraOrthographicTop:
                    rotationX = 90f; rotationY = 0f; rotationZ = 0f;
                    return true;
                case CameraOrthographicBottom:
                    rotationX = -90f; rotationY = 0f; rotationZ = 0f;
                    return true;
                case CameraIsometricLeftDown:
                    rotationX = 35.3f; rotationY = 45f; rotationZ = 0f;
                    return true;
            }

            rotationX = 0f; rotationY = 0f; rotationZ = 0f;
            return false;
        }

        internal static void TryWritePerspective(dynamic threeD, float perspectiveDeg)
        {
            if (threeD == null)
                return;
            // With null, this only settles non-WPS hosts or applies the assumed WPS set; it never
            // probes here.
            EnsureProbed(null);
            float value = PerspectiveComValue(perspectiveDeg, Current.PerspectiveIsDegrees);
            try
            {
                threeD.Perspective = value;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each property is written only when the probe showed the host keeps it, and failures are
        /// swallowed so one property cannot abort the other.
        /// </summary>
        internal static void TryWriteLightingExtras(dynamic threeD, double lightAzimuthDeg, double ambientLight)
        {
            if (threeD == null)
                return;
            EnsureProbed(null);
            OfficeThreeDCapabilities c = Current;
            if (c.LightAngleWritesStick)
            {
                try
                {
                    threeD.LightAngle = (float)lightAzimuthDeg;
                }
                catch
                {
                }
            }

            if (c.HasAmbientIntensity)
            {
                try
                {
                    // Ambient light is clamped to 0.2–1.0, so 1.5 is written as 1.0 and 0.1 as
                    // 0.2.
                    threeD.AmbientIntensity = (float)Math.Max(0.2, Math.Min(1.0, ambientLight));
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Call after applying a look that relies on bevels; on WPS without working bevels it
        /// queues the user hint.
        /// </summary>
        internal static void NoteBevelDependentAppearance()
        {
            EnsureProbed(null);
            if (OfficeHostRuntime.IsWps && !Current.BevelWritesStick)
                _pendingAppearanceHint = true;
        }

        /// <summary>
        /// text is always filled, but true is returned only when a hint was pending, and the flag
        /// is cleared so the next call returns false.
        /// </summary>
        internal static bool TryConsumeAppearanceHint(out string text)
        {
            text = AppearanceHintText;
            if (!_pendingAppearanceHint)
                return false;
            _pendingAppearanceHint = false;
            return true;
        }

        /// <summary>
        /// Each capability is tested in its own try block so one failing property leaves the others
        /// measured; any outer failure returns what was learned so far.
        /// </summary>
        private static OfficeThreeDCapabilities ProbeWps(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            OfficeThreeDCapabilities caps = OfficeThreeDCapabilities.AssumedWps();
            Microsoft.Office.Interop.PowerPoint.Slide slide = null;
            Microsoft.Office.Interop.PowerPoint.Shape shape = null;

            try
            {
                slide = TryGetActiveSlide(app);
                if (slide == null)
                    return caps;

                dynamic shapes = ((Microsoft.Office.Interop.PowerPoint._Slide)slide).Shapes;
                // The oval is placed at negative coordinates, outside the slide area, and removed
                // in the finally block.
                shape = (Microsoft.Office.Interop.PowerPoint.Shape)shapes.AddShape(MsoAutoShapeOval, -2400, -2400, 36, 36);
                dynamic threeD = shape.ThreeD;
                threeD.Visible = MsoTriStateTrue;
                caps.HasThreeD = true;

                try
                {
                    threeD.BevelTopType = MsoBevelCircle;
                    threeD.BevelTopDepth = 10f;
                    // Both values are read back, since a host may accept the write without keeping
                    // it.
                    caps.BevelWritesStick = (int)threeD.BevelTopType == MsoBevelCircle
                                            && (float)threeD.BevelTopDepth > 1f;
                }
                catch
                {
                    caps.BevelWritesStick = false;
                }

                try
                {
                    // Two different presets are written in turn; support is assumed if either
                    // reads back as written or the two read-backs differ. A host that reports 0
                    // both times counts as unsupported.
                    threeD.SetPresetCamera(CameraIsometricLeftDown);
                    int readBack = (int)threeD.PresetCamera;
                    threeD.SetPresetCamera(CameraOrthographicFront);
                    int ortho = (int)threeD.PresetCamera;
                    caps.CameraPresetWritesStick = readBack == CameraIsometricLeftDown
                                                   || ortho == CameraOrthographicFront
                                                   || readBack != ortho;
                }
                catch
                {
                    caps.CameraPresetWritesStick = false;
                }

                try
                {
                    threeD.Perspective = 20f;
                    // A read-back within 1 of 20 means the host keeps degree values.
                    caps.PerspectiveIsDegrees = Math.Abs((float)threeD.Perspective - 20f) < 1f;
                }
                catch
                {
                    caps.PerspectiveIsDegrees = false;
                    try
                    {
                        // After a failed degree write, -1 is tried so the probe shape is left in a
                        // defined state before deletion.
                        threeD.Perspective = -1;
                    }
                    catch
                    {
                    }
                }

                try
                {
                    threeD.LightAngle = 45f;
                    caps.LightAngleWritesStick = Math.Abs((float)threeD.LightAngle - 45f) < 1f;
                }
                catch
                {
                    caps.LightAngleWritesStick = false;
                }

                try
                {
                    threeD.AmbientIntensity = 0.4f;
                    // Only whether the write throws is tested here; the value is not read back.
                    caps.HasAmbientIntensity = true;
                }
                catch
                {
                    caps.HasAmbientIntensity = false;
                }

                return caps;
            }
            catch
            {
                return caps;
            }
            finally
            {
                // Runs on every path, including early returns and exceptions, so the probe oval
                // never stays in the document.
                TryDelete(shape);
            }
        }

        /// <summary>
        /// Prefers the slide shown in the active window, then falls back to the first slide of the
        /// active presentation; null if neither works.
        /// </summary>
        private static Microsoft.Office.Interop.PowerPoint.Slide TryGetActiveSlide(
            Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null)
                return null;

            try
            {
                var view = ((Microsoft.Office.Interop.PowerPoint._Application)app).ActiveWindow?.View;
                var slide = view?.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
                if (slide != null)
                    return slide;
            }
            catch
            {
            }

            try
            {
                var pres = ((Microsoft.Office.Interop.PowerPoint._Application)app).ActivePresentation;
                // Slides is indexed from 1 in the COM object model, so index 1 is the first slide.
                if (pres != null && ((Microsoft.Office.Interop.PowerPoint._Presentation)pres).Slides.Count >= 1)
                    return (Microsoft.Office.Interop.PowerPoint.Slide)((Microsoft.Office.Interop.PowerPoint._Presentation)pres).Slides[1];
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Deletion errors are swallowed so cleanup in a finally block cannot raise.
        /// </summary>
        private static void TryDelete(Microsoft.Office.Interop.PowerPoint.Shape shape)
        {
            if (shape == null)
                return;
            try
            {
                shape.Delete();
            }
            catch
            {
            }
        }
    }
}
