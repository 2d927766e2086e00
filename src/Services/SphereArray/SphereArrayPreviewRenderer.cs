/*
 * Turns SphereArrayOptions into a HelixToolkit sphere scene and renders it offscreen to a frozen
 * bitmap. BuildModel gets back-to-front slots and their screen fit from SphereArrayGeometry, then
 * places one shaded sphere per slot in world units, with CreateSphereMaterial and CreateLights
 * picking shading from the material and lighting kinds. A SphereArrayPreviewViewState holds angles
 * and a perspective amount that ApplyView turns into a camera through BuildCamera.
 * CreatePresetView builds view states from the shared Euler preset definitions or from fixed axis
 * angles.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services.SphereArray
{
    internal static class SphereArrayPreviewRenderer
    {
        /// <summary>
        /// Side of the square pixel area the slots are fitted into; it sets the layout space only,
        /// while the bitmap size comes from RenderFrame's size argument.
        /// </summary>
        private const int ViewSize = 360;
        /// <summary>
        /// Pixel-to-world factor: the 360-pixel layout area spans 360 × 0.012 = 4.32 world units,
        /// centered on the origin.
        /// </summary>
        private const float HelixScale = 0.012f;

        /// <summary>
        /// Built once from the shared default definition; this class hands it out only through
        /// Clone(), so edits to a returned state cannot change it.
        /// </summary>
        internal static readonly SphereArrayPreviewViewState DefaultView =
            ToViewState(Shape3DEulerViewPresets.DefaultDefinition);

        /// <summary>
        /// Values 0–12 have Euler preset counterparts, Front through Back are fixed axis views, and
        /// Reset resolves to the ObliqueTop1 definition.
        /// </summary>
        internal enum ViewPreset
        {
            Isometric = 0,
            IsoLeftFront = 1,
            IsoRightFront = 2,
            IsoTop = 3,
            IsoBottom = 4,
            ObliqueLeft1 = 5,
            ObliqueRight1 = 6,
            ObliqueTop1 = 7,
            ObliqueLeft2 = 8,
            ObliqueRight2 = 9,
            ObliqueTop2 = 10,
            PerspectiveLoose = 11,
            PerspectiveBottom = 12,
            Front = 13,
            Left = 14,
            Right = 15,
            Top = 16,
            Bottom = 17,
            Back = 18,
            Reset = 19
        }

        internal static IReadOnlyList<(ViewPreset, string)> ViewPresetLabels { get; } = new[]
        {
            (ViewPreset.Isometric, "等轴测"),
            (ViewPreset.IsoLeftFront, "左前斜视"),
            (ViewPreset.IsoRightFront, "右前斜视"),
            (ViewPreset.IsoTop, "俯视斜角"),
            (ViewPreset.IsoBottom, "仰视斜角"),
            (ViewPreset.ObliqueLeft1, "左斜·轻"),
            (ViewPreset.ObliqueRight1, "右斜·轻"),
            (ViewPreset.ObliqueTop1, "上斜·轻"),
            (ViewPreset.ObliqueLeft2, "左斜·重"),
            (ViewPreset.ObliqueRight2, "右斜·重"),
            (ViewPreset.ObliqueTop2, "上斜·重"),
            (ViewPreset.PerspectiveLoose, "轻微透视"),
            (ViewPreset.PerspectiveBottom, "自下透视"),
            (ViewPreset.Front, "正视"),
            (ViewPreset.Left, "左视"),
            (ViewPreset.Right, "右视"),
            (ViewPreset.Top, "顶视"),
            (ViewPreset.Bottom, "底视"),
            (ViewPreset.Back, "后视"),
            (ViewPreset.Reset, "重置")
        };

        /// <summary>
        /// A null options gives an empty group, which RenderFrame treats as nothing to draw.
        /// </summary>
        internal static Model3DGroup BuildModel(SphereArrayOptions options)
        {
            var group = new Model3DGroup();
            if (options == null) return group;

            var area = new System.Drawing.Rectangle(0, 0, ViewSize, ViewSize);
            // Slots are built at a zero origin; ComputePreviewTransform then supplies the scale
            // and offset (cx, cy) that fit them into the ViewSize square.
            var ordered = SphereArrayGeometry.OrderSlotsBackToFront(SphereArrayGeometry.BuildSlots(options, 0f, 0f));
            float scale, cx, cy;
            SphereArrayGeometry.ComputePreviewTransform(area, ordered, true, out scale, out cx, out cy);

            foreach (var s in ordered)
            {
                // The fill is an OLE color integer: red in the low byte, green in bits 8–15, blue
                // in bits 16–23.
                int rgb = s.FillOleRgb;
                var color = Color.FromRgb(
                    (byte)(rgb & 255),
                    (byte)((rgb >> 8) & 255),
                    (byte)((rgb >> 16) & 255));

                // Half the fitted diameter in world units, floored at 0.05 so tiny diameters stay
                // visible; DiameterPt 20 at scale 1 gives 20 × 0.012 × 0.5 = 0.12.
                double r = Math.Max(0.05, s.DiameterPt * scale * HelixScale * 0.5f);
                var mesh = new MeshBuilder(false, false, false);
                mesh.AddSphere(new Point3D(0, 0, 0), r, 18, 18);

                var material = CreateSphereMaterial(color, options.Material, options.Lighting);
                var model = new GeometryModel3D(mesh.ToMesh(), material);

                // The area center (180, 180) maps to the world origin, and y is negated because
                // screen y grows downward while 3D y points up; screen x 360 becomes (360 − 180) ×
                // 0.012 = 2.16.
                float wx = (cx + s.CenterX * scale - ViewSize / 2f) * HelixScale;
                float wy = -(cy + s.CenterY * scale - ViewSize / 2f) * HelixScale;
                float wz = s.DepthZ * scale * HelixScale;
                model.Transform = new TranslateTransform3D(wx, wy, wz);
                group.Children.Add(model);
            }

            return group;
        }

        /// <summary>
        /// Metal gets the tightest white highlight, Plastic a softer grey one, and any other kind a
        /// broad dim highlight.
        /// </summary>
        internal static Material CreateSphereMaterial(
            Color color,
            SphereArrayMaterialKind material,
            SphereArrayLightingKind lighting)
        {
            var diffuse = new SolidColorBrush(color);
            double shininess;
            Color specularColor;

            switch (material)
            {
                case SphereArrayMaterialKind.Plastic:
                    shininess = 48;
                    specularColor = Color.FromRgb(210, 210, 210);
                    break;
                case SphereArrayMaterialKind.Metal:
                    shininess = 96;
                    specularColor = Colors.White;
                    break;
                default:
                    shininess = 14;
                    specularColor = Color.FromRgb(150, 150, 150);
                    break;
            }

            // Bright lowers shininess by 15% and lifts each specular channel by 30, clamped at
            // 255: Plastic goes from 48 and 210 to 40.8 and 240, while Metal's white stays 255.
            if (lighting == SphereArrayLightingKind.Bright)
            {
                shininess *= 0.85;
                specularColor = Color.FromRgb(
                    (byte)Math.Min(255, specularColor.R + 30),
                    (byte)Math.Min(255, specularColor.G + 30),
                    (byte)Math.Min(255, specularColor.B + 30));
            }

            return MaterialHelper.CreateMaterial(
                diffuse,
                new SolidColorBrush(specularColor),
                null,
                shininess,
                1.0,
                true);
        }

        /// <summary>
        /// A white key light pointing down along (-0.9, -1.1, -0.75) and a bluish fill pointing
        /// roughly the opposite way; Bright raises the linear ambient level from 0.4 to 0.58.
        /// </summary>
        internal static Model3DGroup CreateLights(SphereArrayLightingKind lighting)
        {
            float ambient = lighting == SphereArrayLightingKind.Bright ? 0.58f : 0.4f;
            return new Model3DGroup
            {
                Children =
                {
                    new AmbientLight(Color.FromScRgb(1f, ambient, ambient, ambient)),
                    new DirectionalLight(Colors.White, new Vector3D(-0.9, -1.1, -0.75)),
                    new DirectionalLight(Color.FromRgb(190, 195, 210), new Vector3D(0.55, 0.35, 0.65))
                }
            };
        }

        /// <summary>
        /// Null when options is null or yields no spheres; the square is at least 256 pixels, so a
        /// requested 100 becomes 256.
        /// </summary>
        internal static BitmapSource RenderFrame(
            SphereArrayOptions options,
            SphereArrayPreviewViewState view,
            int size = 360)
        {
            if (options == null) return null;
            size = Math.Max(256, size);
            view = view ?? DefaultView.Clone();

            var model = BuildModel(options);
            if (model.Children.Count == 0) return null;

            // The viewport is never shown in a window, so the Measure, Arrange and UpdateLayout
            // calls below are what give it a real size before the camera fit and render.
            var viewport = new HelixViewport3D
            {
                Width = size,
                Height = size,
                Background = Brushes.White,
                ShowCoordinateSystem = false,
                ShowViewCube = false
            };

            viewport.Children.Add(new ModelVisual3D { Content = CreateLights(options.Lighting) });
            viewport.Children.Add(new ModelVisual3D { Content = model });

            ApplyView(viewport, view);

            viewport.Measure(new Size(size, size));
            viewport.Arrange(new Rect(0, 0, size, size));
            viewport.UpdateLayout();

            try
            {
                // Zero animation time refits the camera to the model at once; if it throws, the
                // camera from ApplyView stays.
                viewport.ZoomExtents(0);
                viewport.UpdateLayout();
            }
            catch
            {
                // keep default camera
            }

            // At 96 DPI one unit is one pixel, so the bitmap is exactly size × size; Freeze makes
            // it read-only and usable from other threads.
            var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(viewport);
            bmp.Freeze();
            return bmp;
        }

        internal static void ApplyView(HelixViewport3D viewport, SphereArrayPreviewViewState view)
        {
            if (viewport == null) return;
            view = view ?? DefaultView.Clone();

            // Perspective above 0.5 selects a perspective camera; anything else gets an
            // orthographic one of fixed width 6.
            BuildCamera(view, out var pos, out var look, out var up, out var ortho, out var usePerspective, out var fov);
            if (usePerspective)
            {
                viewport.Camera = new PerspectiveCamera
                {
                    Position = pos,
                    LookDirection = look,
                    UpDirection = up,
                    FieldOfView = fov
                };
            }
            else
            {
                viewport.Camera = new OrthographicCamera
                {
                    Position = pos,
                    LookDirection = look,
                    UpDirection = up,
                    Width = ortho
                };
            }
        }

        /// <summary>
        /// Places the camera on a sphere of radius 6.5 facing the origin, RotationX as elevation
        /// and RotationY as azimuth about y. At (0, 0) it sits at (0, 0, 6.5) looking down −z;
        /// RotationY 90 moves it to (6.5, 0, 0), RotationX 90 puts it overhead.
        /// </summary>
        private static void BuildCamera(
            SphereArrayPreviewViewState view,
            out Point3D position,
            out Vector3D look,
            out Vector3D up,
            out double orthoWidth,
            out bool usePerspective,
            out double fov)
        {
            double rx = view.RotationX * Math.PI / 180.0;
            double ry = view.RotationY * Math.PI / 180.0;
            double dist = 6.5;

            double cx = Math.Cos(rx), sx = Math.Sin(rx);
            double cy = Math.Cos(ry), sy = Math.Sin(ry);

            double px = dist * cx * sy;
            double py = dist * sx;
            double pz = dist * cx * cy;

            look = new Vector3D(-px, -py, -pz);
            if (look.LengthSquared < 1e-8)
            {
                look = new Vector3D(-0.62, -0.52, -0.62);
            }
            look.Normalize();

            // For near-vertical views such as Top and Bottom, +y is almost parallel to the look
            // direction, so +z becomes the up vector.
            up = new Vector3D(0, 1, 0);
            if (Math.Abs(Vector3D.DotProduct(look, up)) > 0.95)
            {
                up = new Vector3D(0, 0, 1);
            }

            position = new Point3D(px, py, pz);
            orthoWidth = 6.0;
            usePerspective = view.Perspective > 0.5;
            // 28 degrees plus 0.08 per unit of Perspective, clamped to 18–60: Perspective 100
            // gives 36, and 400 or more gives 60.
            fov = Math.Max(18, Math.Min(60, 28 + view.Perspective * 0.08));
        }

        /// <summary>
        /// Euler presets use the shared definition when found; the switch covers axis views and
        /// failed lookups. Every returned state has Perspective at most 0.5, so it renders
        /// orthographically.
        /// </summary>
        internal static SphereArrayPreviewViewState CreatePresetView(ViewPreset preset)
        {
            if (TryMapEulerPreset(preset, out var eulerId)
                && Shape3DEulerViewPresets.TryGet(eulerId, out var definition))
            {
                return ToViewState(definition);
            }

            switch (preset)
            {
                case ViewPreset.Front:
                    return new SphereArrayPreviewViewState { RotationX = 0, RotationY = 0, RotationZ = 0, Perspective = 0 };
                case ViewPreset.Left:
                    // sin(270°) = −1 places the camera on the −x side.
                    return new SphereArrayPreviewViewState { RotationX = 0, RotationY = 270, RotationZ = 0, Perspective = 0 };
                case ViewPreset.Right:
                    return new SphereArrayPreviewViewState { RotationX = 0, RotationY = 90, RotationZ = 0, Perspective = 0 };
                case ViewPreset.Top:
                    return new SphereArrayPreviewViewState { RotationX = 90, RotationY = 0, RotationZ = 0, Perspective = 0 };
                case ViewPreset.Bottom:
                    return new SphereArrayPreviewViewState { RotationX = 270, RotationY = 0, RotationZ = 0, Perspective = 0 };
                case ViewPreset.Back:
                    return new SphereArrayPreviewViewState { RotationX = 0, RotationY = 180, RotationZ = 0, Perspective = 0 };
                case ViewPreset.Reset:
                    return DefaultView.Clone();
                default:
                    return DefaultView.Clone();
            }
        }

        internal static bool TryMapEulerPreset(ViewPreset preset, out Shape3DEulerViewPresetId eulerId)
        {
            switch (preset)
            {
                case ViewPreset.Isometric:
                    eulerId = Shape3DEulerViewPresetId.Isometric;
                    return true;
                case ViewPreset.IsoLeftFront:
                    eulerId = Shape3DEulerViewPresetId.IsoLeftFront;
                    return true;
                case ViewPreset.IsoRightFront:
                    eulerId = Shape3DEulerViewPresetId.IsoRightFront;
                    return true;
                case ViewPreset.IsoTop:
                    eulerId = Shape3DEulerViewPresetId.IsoTop;
                    return true;
                case ViewPreset.IsoBottom:
                    eulerId = Shape3DEulerViewPresetId.IsoBottom;
                    return true;
                case ViewPreset.ObliqueLeft1:
                    eulerId = Shape3DEulerViewPresetId.ObliqueLeft1;
                    return true;
                case ViewPreset.ObliqueRight1:
                    eulerId = Shape3DEulerViewPresetId.ObliqueRight1;
                    return true;
                case ViewPreset.ObliqueTop1:
                case ViewPreset.Reset:
                    eulerId = Shape3DEulerViewPresetId.ObliqueTop1;
                    return true;
                case ViewPreset.ObliqueLeft2:
                    eulerId = Shape3DEulerViewPresetId.ObliqueLeft2;
                    return true;
                case ViewPreset.ObliqueRight2:
                    eulerId = Shape3DEulerViewPresetId.ObliqueRight2;
                    return true;
                case ViewPreset.ObliqueTop2:
                    eulerId = Shape3DEulerViewPresetId.ObliqueTop2;
                    return true;
                case ViewPreset.PerspectiveLoose:
                    eulerId = Shape3DEulerViewPresetId.PerspectiveLoose;
                    return true;
                case ViewPreset.PerspectiveBottom:
                    eulerId = Shape3DEulerViewPresetId.PerspectiveBottom;
                    return true;
                default:
                    eulerId = default;
                    return false;
            }
        }

        /// <summary>
        /// Perspective above 0.5 becomes 0, so a state built here stays under BuildCamera's
        /// threshold and always gets an orthographic camera.
        /// </summary>
        private static SphereArrayPreviewViewState ToViewState(Shape3DEulerViewPresetDefinition definition)
        {
            float persp = definition.Perspective > 0.5f ? 0f : definition.Perspective;
            return new SphereArrayPreviewViewState
            {
                RotationX = definition.RotationX,
                RotationY = definition.RotationY,
                RotationZ = definition.RotationZ,
                Perspective = persp
            };
        }
    }

    /// <summary>
    /// Rotations are in degrees, which BuildCamera converts to radians.
    /// </summary>
    internal sealed class SphereArrayPreviewViewState
    {
        internal double RotationX { get; set; }
        internal double RotationY { get; set; }
        internal double RotationZ { get; set; }
        internal double Perspective { get; set; }

        internal SphereArrayPreviewViewState Clone()
        {
            return new SphereArrayPreviewViewState
            {
                RotationX = RotationX,
                RotationY = RotationY,
                RotationZ = RotationZ,
                Perspective = Perspective
            };
        }
    }
}
