/*
 * Turns a material kind and a base color into a frozen WPF material group. ResolveKind picks the
 * kind: an explicit options.Material wins, otherwise it reads the shape's PowerPoint 3D preset
 * through FromPptPreset, and it falls back to Plastic if that read throws. Create derives diffuse,
 * specular and emissive colors and a specular power from the kind, Gloss and Metalness. It adjusts
 * them for the lighting preset and stacks them as material layers. It also returns a MaterialLook
 * with a display label and whether both faces need painting, and ApplyToGeometry uses that
 * two-sided flag for back faces.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services.Shape3D.Offline
{
    internal static class OfflineMaterialFactory
    {
        public static OfflineRenderMaterial ResolveKind(Shape shape, OfflineRenderOptions options)
        {
            // A null options object is treated as all defaults, whose Material is Auto, so the
            // preset is then read from the shape.
            options = options ?? new OfflineRenderOptions();
            if (options.Material != OfflineRenderMaterial.Auto)
                return options.Material;

            try
            {
                // ThreeD is read through dynamic so PresetMaterial is bound at run time; any
                // exception from that call or the int cast is swallowed and ends in the Plastic
                // fallback below.
                dynamic d = shape.ThreeD;
                int preset = (int)d.PresetMaterial;
                return FromPptPreset(preset);
            }
            catch { }

            return OfflineRenderMaterial.Plastic;
        }

        public static OfflineRenderMaterial FromPptPreset(int preset)
        {
            // Maps preset numbers to kinds in groups; any number not listed, including 2, becomes
            // Plastic. Subsurface is never returned from here.
            switch (preset)
            {
                case 1:
                case 5:
                case 14:
                    return OfflineRenderMaterial.Matte;
                case 3:
                case 7:
                case 15:
                    // 15 shares this branch with 3 and 7 but is split out to SoftMetal.
                    return preset == 15 ? OfflineRenderMaterial.SoftMetal : OfflineRenderMaterial.Metal;
                case 8:
                    return OfflineRenderMaterial.WarmMatte;
                case 6:
                case 13:
                    return OfflineRenderMaterial.Clear;
                case 9:
                case 10:
                    return OfflineRenderMaterial.Powder;
                case 12:
                    return OfflineRenderMaterial.SoftEdge;
                case 11:
                    return OfflineRenderMaterial.DarkEdge;
                case 2:
                default:
                    return OfflineRenderMaterial.Plastic;
            }
        }

        public static Material Create(Color baseColor, OfflineRenderMaterial kind, OfflineRenderLighting lighting,
            OfflineRenderOptions options, out MaterialLook look)
        {
            // Works on a clone so Normalize's clamping never changes the caller's options object.
            options = (options ?? new OfflineRenderOptions()).Clone();
            options.Normalize();

            // Gloss and Metalness are now in 0..1; Gloss places specPower between each kind's
            // bounds through Lerp, while Metalness only affects the Metal kind.
            float gloss = options.Gloss;
            float metal = options.Metalness;
            Color diffuse, spec, emissive;
            double specPower;
            byte alpha;
            string label;
            bool twoSided = false;

            switch (kind)
            {
                case OfflineRenderMaterial.Metal:
                    // With the default Metalness 0.85, diffuse is baseColor times 0.22 + 0.15*0.18
                    // = 0.247 and spec is baseColor times 0.89 mixed 28% toward white; default
                    // Gloss 0.62 gives specPower 70 + 60*0.62 = 107.2.
                    diffuse = Scale(baseColor, 0.22f + (1f - metal) * 0.18f);
                    spec = Mix(Scale(baseColor, 0.55f + metal * 0.4f), Colors.White, 0.28);
                    specPower = Lerp(70, 130, gloss);
                    emissive = Scale(baseColor, 0.03f);
                    alpha = 255;
                    label = "金属";
                    break;
                case OfflineRenderMaterial.SoftMetal:
                    diffuse = Scale(baseColor, 0.42f);
                    spec = Mix(Scale(baseColor, 0.7f), Colors.White, 0.35);
                    specPower = Lerp(36, 72, gloss);
                    emissive = Scale(baseColor, 0.04f);
                    alpha = 255;
                    label = "柔金属";
                    break;
                case OfflineRenderMaterial.Matte:
                    // Desaturate moves each channel 12% toward the RGB mean: (200, 100, 0) has
                    // mean 100 and becomes (188, 100, 12).
                    diffuse = Desaturate(baseColor, 0.12);
                    spec = Color.FromRgb(90, 90, 95);
                    // Gloss is halved for Matte, keeping its highlight broad: default 0.62 gives t
                    // 0.31 and specPower 4 + 10*0.31 = 7.1.
                    specPower = Lerp(4, 14, gloss * 0.5f);
                    emissive = Colors.Black;
                    alpha = 255;
                    label = "哑光";
                    break;
                case OfflineRenderMaterial.WarmMatte:
                    diffuse = Mix(Desaturate(baseColor, 0.08), Color.FromRgb(139, 90, 43), 0.18);
                    spec = Color.FromRgb(110, 95, 80);
                    specPower = Lerp(6, 16, gloss * 0.45f);
                    emissive = Scale(Color.FromRgb(139, 90, 43), 0.02f);
                    alpha = 255;
                    label = "暖色哑光";
                    break;
                case OfflineRenderMaterial.Clear:
                    // Translucent kinds carry their alpha in the diffuse color and set twoSided so
                    // back faces are painted as well.
                    diffuse = WithAlpha(Scale(baseColor, 1.08f), 95);
                    spec = Colors.White;
                    specPower = Lerp(64, 110, gloss);
                    emissive = Scale(baseColor, 0.08f);
                    alpha = 95;
                    label = "透明";
                    twoSided = true;
                    break;
                case OfflineRenderMaterial.Subsurface:
                    diffuse = WithAlpha(Mix(Scale(baseColor, 1.05f), Color.FromRgb(255, 200, 160), 0.18), 200);
                    spec = Color.FromRgb(255, 230, 210);
                    specPower = Lerp(18, 40, gloss);
                    emissive = Scale(Mix(baseColor, Color.FromRgb(255, 180, 120), 0.35), 0.12f);
                    alpha = 200;
                    label = "透光(假SSS)";
                    twoSided = true;
                    break;
                case OfflineRenderMaterial.Powder:
                    diffuse = WithAlpha(Desaturate(Scale(baseColor, 1.05f), 0.2), 150);
                    spec = Color.FromRgb(210, 210, 220);
                    specPower = Lerp(18, 40, gloss);
                    emissive = Scale(baseColor, 0.05f);
                    alpha = 150;
                    label = "粉末/半透明";
                    twoSided = true;
                    break;
                case OfflineRenderMaterial.DarkEdge:
                    diffuse = Scale(baseColor, 0.72f);
                    spec = Mix(Colors.White, Scale(baseColor, 0.5f), 0.35);
                    specPower = Lerp(28, 55, gloss);
                    emissive = Colors.Black;
                    alpha = 255;
                    label = "暗边缘";
                    break;
                case OfflineRenderMaterial.SoftEdge:
                    diffuse = Scale(baseColor, 1.12f);
                    spec = Color.FromRgb(235, 235, 240);
                    specPower = Lerp(20, 42, gloss);
                    emissive = Scale(baseColor, 0.03f);
                    alpha = 255;
                    label = "柔边缘";
                    break;
                default: // Plastic
                    diffuse = Scale(baseColor, 1.0f);
                    spec = Color.FromRgb(235, 235, 235);
                    specPower = Lerp(28, 64, gloss);
                    emissive = Colors.Black;
                    alpha = 255;
                    label = "塑料";
                    break;
            }

            // Only Bright, Dramatic and Studio change the values; any other lighting keeps the
            // kind's colors. Bright lowers the power and whitens the spec, Dramatic raises the
            // power and darkens diffuse by 8%.
            switch (lighting)
            {
                case OfflineRenderLighting.Bright:
                    specPower *= 0.88;
                    spec = Mix(spec, Colors.White, 0.12);
                    break;
                case OfflineRenderLighting.Dramatic:
                    specPower *= 1.18;
                    diffuse = Scale(diffuse, 0.92f);
                    break;
                case OfflineRenderLighting.Studio:
                    spec = Mix(spec, Colors.White, 0.06);
                    break;
            }

            // Reapplies the kind's alpha if the diffuse color is still opaque at this point, so a
            // translucent kind cannot end up with a solid diffuse layer.
            if (alpha < 255 && diffuse.A == 255)
                diffuse = WithAlpha(diffuse, alpha);

            // Layers go in as diffuse, specular, then the optional metal sheen and emissive; each
            // brush and the group are frozen, which makes them read-only and usable from other
            // threads.
            var group = new MaterialGroup();
            var dBrush = new SolidColorBrush(diffuse);
            dBrush.Freeze();
            group.Children.Add(new DiffuseMaterial(dBrush));

            var sBrush = new SolidColorBrush(spec);
            sBrush.Freeze();
            // The exponent is floored at 2 whatever the kind and lighting factor produced.
            group.Children.Add(new SpecularMaterial(sBrush, Math.Max(2, specPower)));

            if (kind == OfflineRenderMaterial.Metal || kind == OfflineRenderMaterial.SoftMetal)
            {
                // Metal kinds get a second, partly transparent specular layer with a much lower
                // power for a wide sheen: power 107.2 gives max(8, 30.0) = 30.0.
                var capBrush = new SolidColorBrush(WithAlpha(Mix(spec, Colors.White, 0.4), 120));
                capBrush.Freeze();
                group.Children.Add(new SpecularMaterial(capBrush, Math.Max(8, specPower * 0.28)));
            }

            // Emissive is added only when some channel is above zero, so Matte, DarkEdge, Plastic
            // and base colors dark enough to scale to black get no emissive layer.
            if (emissive.R > 0 || emissive.G > 0 || emissive.B > 0)
            {
                var eBrush = new SolidColorBrush(emissive);
                eBrush.Freeze();
                group.Children.Add(new EmissiveMaterial(eBrush));
            }

            group.Freeze();
            // The look's TwoSided value is the flag ApplyToGeometry takes for the same geometry.
            look = new MaterialLook(kind, label, twoSided);
            return group;
        }

        public static void ApplyToGeometry(GeometryModel3D geo, Material material, bool twoSided)
        {
            if (geo == null) return;
            geo.Material = material;
            // Without twoSided the back material is cleared, so back faces are not drawn.
            geo.BackMaterial = twoSided ? material : null;
        }

        private static float Lerp(float a, float b, float t)
        {
            // t is clamped to 0..1, so a and b are hard bounds: Lerp(28, 64, 0.62) is 50.32.
            return a + (b - a) * Math.Max(0f, Math.Min(1f, t));
        }

        private static Color Scale(Color c, float f)
        {
            // Alpha is kept; channels are rounded and clamped, so factors above 1 such as 1.12
            // saturate at 255 instead of wrapping.
            return Color.FromArgb(c.A, ClampByte(c.R * f), ClampByte(c.G * f), ClampByte(c.B * f));
        }

        private static Color WithAlpha(Color c, byte a)
        {
            return Color.FromArgb(a, c.R, c.G, c.B);
        }

        private static Color Mix(Color a, Color b, double t)
        {
            // Blends all four channels including alpha, so mixing toward an opaque color also
            // raises alpha.
            t = Math.Max(0, Math.Min(1, t));
            return Color.FromArgb(
                ClampByte((float)(a.A * (1 - t) + b.A * t)),
                ClampByte((float)(a.R * (1 - t) + b.R * t)),
                ClampByte((float)(a.G * (1 - t) + b.G * t)),
                ClampByte((float)(a.B * (1 - t) + b.B * t)));
        }

        private static Color Desaturate(Color c, double amount)
        {
            amount = Math.Max(0, Math.Min(1, amount));
            float gray = (c.R + c.G + c.B) / 3f;
            return Color.FromArgb(c.A,
                ClampByte((float)(c.R * (1 - amount) + gray * amount)),
                ClampByte((float)(c.G * (1 - amount) + gray * amount)),
                ClampByte((float)(c.B * (1 - amount) + gray * amount)));
        }

        private static byte ClampByte(float v)
        {
            // Rounds with Math.Round's default to-even rule, then clamps to 0..255 before the byte
            // cast.
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(v)));
        }

        /// <summary>
        /// Immutable summary returned by Create next to the material, naming the kind, its label
        /// and whether both faces are painted.
        /// </summary>
        internal readonly struct MaterialLook
        {
            internal OfflineRenderMaterial Kind { get; }

            internal string LabelZh { get; }

            internal bool TwoSided { get; }

            internal MaterialLook(OfflineRenderMaterial kind, string labelZh, bool twoSided)
            {
                Kind = kind;
                LabelZh = labelZh;
                TwoSided = twoSided;
            }
        }
    }
}
