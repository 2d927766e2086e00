/*
 * Builds small WPF previews of a 3D material under a lighting rig, drawn as a shaded sphere or an
 * isometric cube. ResolveParams turns the material and lighting codes into a set of shading
 * numbers: brightness factors, highlight strength and size, body opacity and gradient origin. The
 * sphere and cube builders both read that set and tint the base color with ScaleColor and
 * BlendColor. Each preview is a Canvas that ignores hit testing, made only of ellipses or polygons
 * with gradient or solid brushes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace EVNERIA.UI.Wpf
{
    /// <summary>
    /// Ribbon 缩略图预览：近似画布球体 / 立方体材质 + 灯光（WPF 轻量渐变，不依赖第三方材质）。
    /// </summary>
    internal static class SceneMaterialSwatchHelper
    {
        internal enum SwatchShapeKind
        {
            Sphere,
            Cube
        }

        /// <summary>
        /// Holds the shading numbers for one material and lighting pair. The two brightness values
        /// multiply the base color's channels, the highlight fields control the white spot, and
        /// body opacity lets see-through materials show what lies behind.
        /// </summary>
        private readonly struct SwatchVisualParams
        {
            internal float HighlightBoost { get; }
            internal float ShadowScale { get; }
            internal float SpecOpacity { get; }
            internal float SpecSize { get; }
            internal float BodyOpacity { get; }
            internal Point HighlightOrigin { get; }

            internal SwatchVisualParams(
                float highlightBoost,
                float shadowScale,
                float specOpacity,
                float specSize,
                float bodyOpacity,
                Point highlightOrigin)
            {
                this.HighlightBoost = highlightBoost;
                this.ShadowScale = shadowScale;
                this.SpecOpacity = specOpacity;
                this.SpecSize = specSize;
                this.BodyOpacity = bodyOpacity;
                this.HighlightOrigin = highlightOrigin;
            }
        }

        private const int MaterialMatte = 1;
        private const int MaterialPlastic = 2;
        private const int MaterialMetal = 3;
        private const int MaterialWarmMatte = 8;
        private const int MaterialSoftEdge = 12;
        private const int MaterialTranslucentPowder = 9;
        private const int MaterialClear = 13;

        private const int LightRigFlat = 24;
        private const int LightRigHarsh = 16;
        private const int LightRigBrightRoom = 27;

        /// <summary>
        /// Sizes below 16 are raised to 16. Any shape value other than Cube draws a sphere.
        /// </summary>
        internal static FrameworkElement Create(int material, int lighting, Color baseColor, SwatchShapeKind shape, int size = 36)
        {
            size = Math.Max(LightRigHarsh, size);
            return shape == SwatchShapeKind.Cube
                ? CreateCubeSwatch(material, lighting, baseColor, size)
                : CreateSphereSwatch(material, lighting, baseColor, size);
        }

        /// <summary>
        /// A call with four arguments binds to this overload, because C# prefers an overload that
        /// needs no default argument. The result is the same 36-pixel swatch.
        /// </summary>
        internal static FrameworkElement Create(int material, int lighting, Color baseColor, SwatchShapeKind shape)
        {
            return Create(material, lighting, baseColor, shape, 36);
        }

        /// <summary>偶数预设用球，奇数预设用立方体，匹配画布示意。</summary>
        internal static SwatchShapeKind PickShapeForPresetIndex(int presetIndex)
        {
            // Even indices give a sphere and odd ones a cube. In C#, -1 % 2 is -1, so negative odd
            // indices also give a cube.
            return presetIndex % 2 == 0 ? SwatchShapeKind.Sphere : SwatchShapeKind.Cube;
        }

        private static FrameworkElement CreateSphereSwatch(int material, int lighting, Color baseColor, int size)
        {
            SwatchVisualParams p = ResolveParams(material, lighting);

            double cell = size;
            // The ball is seven ninths of the cell and is centered. For size 36, ballD is 28 and
            // ballLeft is 4, which leaves a 4-pixel margin.
            double ballD = cell * 0.7777777777777778;
            double ballLeft = (cell - ballD) / 2.0;
            double cx = cell / 2.0;
            double cy = cell / 2.0;

            // A soft drop shadow the same size as the ball. It is clear in the middle and darkens
            // toward the rim, and it is drawn first so the body covers all but its lower-right
            // edge.
            Ellipse shadow = new Ellipse
            {
                Width = ballD * 1.0,
                Height = ballD * 1.0,
                Opacity = 0.35,
                Fill = new RadialGradientBrush
                {
                    GradientOrigin = new Point(0.5, 0.5),
                    Center = new Point(0.5, 0.5),
                    RadiusX = 0.52,
                    RadiusY = 0.52,
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.0),
                        new GradientStop(Color.FromArgb(140, 0, 0, 0), 1.0)
                    }
                }
            };

            Color lightColor = ScaleColor(baseColor, p.HighlightBoost);
            Color shadowColor = ScaleColor(baseColor, p.ShadowScale);
            // The warm matte material pulls its dark side 22 percent toward brown. For a red
            // channel of 100: 100*0.78 + 139*0.22 = 108.58, which rounds to 109. BlendColor also
            // makes the color fully opaque.
            if (material == MaterialWarmMatte)
                shadowColor = BlendColor(shadowColor, Color.FromRgb(0x8B, 0x5A, 0x2B), 0.22);

            Ellipse body = new Ellipse
            {
                Width = ballD,
                Height = ballD,
                Opacity = p.BodyOpacity,
                Fill = new RadialGradientBrush
                {
                    GradientOrigin = p.HighlightOrigin,
                    Center = p.HighlightOrigin,
                    RadiusX = 0.58,
                    RadiusY = 0.58,
                    GradientStops =
                    {
                        new GradientStop(lightColor, 0.0),
                        new GradientStop(ScaleColor(baseColor, (p.HighlightBoost + p.ShadowScale) * 0.5f), 0.42),
                        new GradientStop(shadowColor, 1.0)
                    }
                }
            };

            Canvas stage = new Canvas
            {
                Width = cell,
                Height = cell,
                IsHitTestVisible = false
            };

            stage.Children.Add(shadow);
            // The shadow sits 1 pixel right and 2 pixels down from the body, which suggests light
            // from the upper left.
            Canvas.SetLeft(shadow, ballLeft + 1);
            Canvas.SetTop(shadow, ballLeft + 2);

            stage.Children.Add(body);
            Canvas.SetLeft(body, ballLeft);
            Canvas.SetTop(body, ballLeft);

            // Materials whose highlight opacity is near zero get no highlight ellipse at all.
            if (p.SpecOpacity > 0.01)
            {
                Ellipse spec = new Ellipse
                {
                    Width = ballD * p.SpecSize,
                    Height = ballD * p.SpecSize * 0.72,
                    Opacity = p.SpecOpacity,
                    Fill = new RadialGradientBrush
                    {
                        GradientOrigin = new Point(0.42, 0.38),
                        Center = new Point(0.42, 0.38),
                        RadiusX = 0.55,
                        RadiusY = 0.55,
                        GradientStops =
                        {
                            new GradientStop(Color.FromArgb(240, 255, 255, 255), 0.0),
                            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                        }
                    }
                };

                stage.Children.Add(spec);
                // The highlight is centered a little up and left of the ball's center. For metal
                // at size 36, the width is 28*0.38 = 10.64 and the height is about 7.66, so it
                // lands at about (11.8, 12.5).
                Canvas.SetLeft(spec, cx - spec.Width * 0.58);
                Canvas.SetTop(spec, cy - spec.Height * 0.72);
            }

            // These materials get a faint white outline on top of the body, so their partly
            // see-through body still has a visible edge.
            if (material == MaterialClear || material == MaterialTranslucentPowder || material == 6)
            {
                Ellipse rim = new Ellipse
                {
                    Width = ballD,
                    Height = ballD,
                    Stroke = new SolidColorBrush(Color.FromArgb(90, 255, 255, 255)),
                    StrokeThickness = 1.2,
                    Fill = Brushes.Transparent
                };

                stage.Children.Add(rim);
                Canvas.SetLeft(rim, ballLeft);
                Canvas.SetTop(rim, ballLeft);
            }

            return stage;
        }

        private static FrameworkElement CreateCubeSwatch(int material, int lighting, Color baseColor, int size)
        {
            SwatchVisualParams p = ResolveParams(material, lighting);

            double s = size;
            // The face corners are laid out on a 36-unit grid and scaled by u. A size of 72
            // doubles every point.
            double u = s / 36.0;

            Canvas stage = new Canvas
            {
                Width = s,
                Height = s,
                IsHitTestVisible = false
            };

            Color top = ScaleColor(baseColor, p.HighlightBoost);
            // The left face uses 0.55 times the sum of the two factors, not 0.5, so it sits
            // slightly brighter than a plain midtone between the top and right faces.
            Color left = ScaleColor(baseColor, (p.HighlightBoost + p.ShadowScale) * 0.55f);
            Color right = ScaleColor(baseColor, p.ShadowScale);
            if (material == MaterialWarmMatte)
                right = BlendColor(right, Color.FromRgb(0x8B, 0x5A, 0x2B), 0.18);

            Polygon topFace = new Polygon
            {
                Points = new PointCollection
                {
                    Sc(18, 6, u),
                    Sc(30, 13, u),
                    Sc(18, 20, u),
                    Sc(6, 13, u)
                },
                Fill = new SolidColorBrush(top) { Opacity = p.BodyOpacity },
                Stroke = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)),
                StrokeThickness = Math.Max(0.4, 0.6 * u)
            };

            Polygon leftFace = new Polygon
            {
                Points = new PointCollection
                {
                    Sc(6, 13, u),
                    Sc(18, 20, u),
                    Sc(18, 32, u),
                    Sc(6, 25, u)
                },
                Fill = new SolidColorBrush(left) { Opacity = p.BodyOpacity },
                Stroke = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)),
                StrokeThickness = Math.Max(0.4, 0.6 * u)
            };

            Polygon rightFace = new Polygon
            {
                Points = new PointCollection
                {
                    Sc(18, 20, u),
                    Sc(30, 13, u),
                    Sc(30, 25, u),
                    Sc(18, 32, u)
                },
                Fill = new SolidColorBrush(right) { Opacity = p.BodyOpacity },
                Stroke = new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)),
                StrokeThickness = Math.Max(0.4, 0.6 * u)
            };

            // The top face is added last so its outline is drawn over the shared edges of the side
            // faces.
            stage.Children.Add(leftFace);
            stage.Children.Add(rightFace);
            stage.Children.Add(topFace);

            if (p.SpecOpacity > 0.01)
            {
                Polygon spec = new Polygon
                {
                    Points = new PointCollection
                    {
                        Sc(14, 10, u),
                        Sc(22, 10, u),
                        Sc(20, 14, u),
                        Sc(12, 14, u)
                    },
                    Fill = new SolidColorBrush(Color.FromArgb((byte)(p.SpecOpacity * 220), 255, 255, 255)),
                    Stroke = null
                };

                stage.Children.Add(spec);
            }

            return stage;

            // A local function that scales one corner from the 36-unit grid to the requested size.
            Point Sc(double x, double y, double scale) => new Point(x * scale, y * scale);
        }

        private static SwatchVisualParams ResolveParams(int material, int lighting)
        {
            // Lighting changes the result only for soft edge, plastic and the default case. Metal,
            // warm matte, translucent powder and clear return the same values under every rig.
            bool harsh = lighting == LightRigHarsh;
            bool bright = lighting == LightRigBrightRoom;
            bool flat = lighting == LightRigFlat;

            switch (material)
            {
                // A flat rig makes soft edge dimmer with less contrast, with a weaker but wider
                // highlight: 1.05 brightness and 0.55 highlight size, against 1.18 and 0.38
                // otherwise.
                case MaterialSoftEdge:
                    return new SwatchVisualParams(
                        flat ? 1.05f : 1.18f,
                        flat ? 0.72f : 0.62f,
                        flat ? 0.12f : 0.22f,
                        flat ? 0.55f : 0.38f,
                        0.92f,
                        new Point(0.48, 0.44));

                case MaterialMetal:
                    return new SwatchVisualParams(1.55f, 0.48f, 0.88f, 0.38f, 1.0f, new Point(0.34, 0.32));
                case MaterialPlastic:
                    return new SwatchVisualParams(
                        bright ? 1.42f : 1.32f,
                        harsh ? 0.58f : 0.68f,
                        bright ? 0.72f : 0.58f,
                        0.34f,
                        1.0f,
                        new Point(0.38, 0.34));

                case MaterialWarmMatte:
                    return new SwatchVisualParams(1.14f, 0.56f, 0.12f, 0.28f, 1.0f, new Point(0.44, 0.40));

                case MaterialTranslucentPowder:
                    return new SwatchVisualParams(1.22f, 0.72f, 0.35f, 0.42f, 0.82f, new Point(0.40, 0.36));

                case MaterialClear:
                    // Clear has the lowest body opacity (0.58) along with a strong highlight, so
                    // it reads as glass-like. Translucent powder uses 0.82.
                    return new SwatchVisualParams(1.38f, 0.78f, 0.75f, 0.36f, 0.58f, new Point(0.36, 0.32));

                // Any code not listed above, including matte, falls back to a dull finish with a
                // faint highlight. A harsh rig deepens its shadows and a bright room raises its
                // highlight.
                default:
                    return new SwatchVisualParams(
                        harsh ? 1.06f : 1.12f,
                        harsh ? 0.5f : 0.58f,
                        bright ? 0.18f : 0.08f,
                        0.30f,
                        1.0f,
                        new Point(0.46, 0.42));
            }
        }

        private static Color ScaleColor(Color color, float factor)
        {
            // Each channel is multiplied and clamped to 0 to 255, so a bright color can saturate:
            // a red of 200 times 1.55 gives 310, which becomes 255. Alpha is kept unchanged.
            byte r = ClampByte(color.R * factor);
            byte g = ClampByte(color.G * factor);
            byte b = ClampByte(color.B * factor);
            return Color.FromArgb(color.A, r, g, b);
        }

        private static Color BlendColor(Color a, Color b, double t)
        {
            // t is clamped to the range 0 to 1, so out-of-range weights cannot extrapolate past
            // either color.
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromRgb(
                ClampByte((float)(a.R * (1 - t) + b.R * t)),
                ClampByte((float)(a.G * (1 - t) + b.G * t)),
                ClampByte((float)(a.B * (1 - t) + b.B * t)));
        }

        private static byte ClampByte(float value)
        {
            // Math.Round with no mode rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
            // The result is then clamped to a valid byte.
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value)));
        }
    }
}
