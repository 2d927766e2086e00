/*
 * Randomizes the selected PowerPoint shapes' position, size, 2D rotation, 3D rotation and fill
 * colour, with the spread shaped by a field domain. Apply collects the targets and may set one
 * selected shape aside as the domain boundary. It then measures the bounding box of the targets
 * plus that boundary, builds a runtime domain from it, and reads per-channel strengths at each
 * target's original centre to scale every jitter. The clamp helpers use bisection to keep shapes
 * inside the domain. One Random instance is shared across all shapes and steps, so with a positive
 * seed the result depends on selection order and on which options are on.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Shape3D;

namespace EVNERIA.Services
{
    internal static class ShapeRandomizeService
    {
        /// <summary>
        /// Settings for one Apply call. The domain properties forward into Field, which EnsureField
        /// recreates if it was set to null, so reading or writing them never fails on a missing
        /// Field.
        /// </summary>
        internal sealed class Options
        {
            public bool ExpandGroups { get; set; } = true;
            public bool Position { get; set; } = true;
            /// <summary>
            /// Percentage of the selection's width and height used as the maximum offset; Apply
            /// clamps it to 0..50.
            /// </summary>
            public float PositionPercent { get; set; } = 12f;
            public bool Size { get; set; } = true;
            /// <summary>
            /// Percent scale range; Apply clamps the minimum to 10..200 and the maximum to
            /// minimum..300.
            /// </summary>
            public float SizeMinPercent { get; set; } = 85f;
            public float SizeMaxPercent { get; set; } = 115f;
            public bool Rotation2D { get; set; }
            public float Rotation2DDeg { get; set; } = 15f;
            /// <summary>开启后按全局角度生成；各轴为 -1 表示使用全局角度。</summary>
            public bool Rotation3D { get; set; } = true;
            public float Rotation3DDeg { get; set; } = 20f;
            public bool Rotation3DAxisX { get; set; } = true;
            public bool Rotation3DAxisY { get; set; } = true;
            public bool Rotation3DAxisZ { get; set; } = true;
            /// <summary>
            /// A negative value means the axis uses Rotation3DDeg; zero or more overrides it for
            /// that axis (see ResolveAxisAmp).
            /// </summary>
            public float Rotation3DDegX { get; set; } = -1f;
            public float Rotation3DDegY { get; set; } = -1f;
            public float Rotation3DDegZ { get; set; } = -1f;
            public bool Color { get; set; }
            /// <summary>
            /// Maximum hue shift in degrees; Apply clamps it to 0..180 and scales it by the colour
            /// channel strength.
            /// </summary>
            public float HueJitter { get; set; } = 18f;
            /// <summary>
            /// A value above zero gives a reproducible random sequence and domain build; zero or
            /// less uses time-based seeding.
            /// </summary>
            public int Seed { get; set; }

            public RandomizeDomainKind DomainKind
            {
                get => EnsureField().Kind;
                set => EnsureField().Kind = value;
            }

            public float DomainMarginPercent
            {
                get => EnsureField().MarginPercent;
                set => EnsureField().MarginPercent = value;
            }

            public bool DomainClamp
            {
                get => EnsureField().Clamp;
                set => EnsureField().Clamp = value;
            }

            /// <summary>true=超出场地也参与边界夹紧；false=仅中心点夹紧，视觉范围可略出界。</summary>
            public bool DomainClampExtents
            {
                get => EnsureField().ClampExtents;
                set => EnsureField().ClampExtents = value;
            }

            public bool DomainFalloff
            {
                get => EnsureField().UseStrength;
                set => EnsureField().UseStrength = value;
            }

            public ShapeFieldDomainOptions Field { get; set; } = new ShapeFieldDomainOptions();

            private ShapeFieldDomainOptions EnsureField()
            {
                return Field ?? (Field = new ShapeFieldDomainOptions());
            }
        }

        /// <summary>
        /// Mirror the Office MsoShapeType group value and the MsoTriState true value, compared
        /// against late-bound Type and Visible reads.
        /// </summary>
        private const int MsoGroup = 6;
        private const int MsoTrue = -1;

        /// <summary>
        /// Returns how many targets were processed, counting those the falloff leaves untouched. It
        /// returns 0 for null arguments or when no bounds could be read. It throws when nothing is
        /// selected, or when reference-shape mode has only one shape.
        /// </summary>
        public static int Apply(Application app, Options opt)
        {
            if (app == null || opt == null) return 0;
            // Written back so opt.Field and the Options domain properties refer to the same object
            // used below.
            var field = opt.Field ?? new ShapeFieldDomainOptions();
            opt.Field = field;

            var targets = CollectTargets(app, opt.ExpandGroups);
            if (targets.Count == 0)
                throw new InvalidOperationException("请先选中至少一个形状、图片或组合。");

            Shape shapeDomainRef = null;
            // In reference-shape mode the last collected shape is the domain boundary and is not
            // randomized. For example, four selected shapes give three jittered shapes, with the
            // fourth outlining the domain.
            if (field.Kind == RandomizeDomainKind.ReferenceShape && targets.Count >= 2)
            {
                shapeDomainRef = targets[targets.Count - 1];
                targets = targets.GetRange(0, targets.Count - 1);
            }
            else if (field.Kind == RandomizeDomainKind.ReferenceShape && targets.Count == 1)
            {
                throw new InvalidOperationException("参考形域请再选至少 1 个要随机的对象（最后一枚为域边界）。");
            }
            else if (ShapeFieldDomainEngine.TryFindVolumeBoundaryShape(field.Kind, targets, out var vol) && vol != null && targets.Count >= 2)
            {
                shapeDomainRef = vol;
                targets = targets.GetRange(0, targets.Count - 1);
            }

            // The boundary is added to the seed objects so the domain's bounding box also covers
            // it.
            var domainSeedObjects = new List<Shape>(targets);
            if (shapeDomainRef != null)
                domainSeedObjects.Add(shapeDomainRef);

            var rnd = opt.Seed > 0 ? new Random(opt.Seed) : new Random();
            // Sentinel extremes are widened by each readable shape. A shape whose property read
            // throws stops updating at that point and is otherwise ignored.
            float minL = float.MaxValue, minT = float.MaxValue, maxR = float.MinValue, maxB = float.MinValue;
            float minZ = float.MaxValue, maxZ = float.MinValue;
            foreach (var s in domainSeedObjects)
            {
                try
                {
                    minL = Math.Min(minL, s.Left);
                    minT = Math.Min(minT, s.Top);
                    maxR = Math.Max(maxR, s.Left + s.Width);
                    maxB = Math.Max(maxB, s.Top + s.Height);

                    float z = TryReadZ(s);
                    minZ = Math.Min(minZ, z);
                    maxZ = Math.Max(maxZ, z);
                }
                catch { }
            }
            // Still-inverted sentinels mean no shape could be measured, so nothing changes. With
            // no readable Z, the depth range collapses to 0.
            if (minL > maxR || minT > maxB) return 0;
            if (minZ > maxZ)
                minZ = maxZ = 0f;

            // Spans are floored at 1 point, so a zero-width selection such as a single vertical
            // line still gets a nonzero amplitude.
            float spanX = Math.Max(1f, maxR - minL);
            float spanY = Math.Max(1f, maxB - minT);
            // The domain build uses the user seed when it is positive, and otherwise the tick
            // count; only a positive seed makes the domain repeatable.
            int seed = opt.Seed > 0 ? opt.Seed : Environment.TickCount;
            var domain = ShapeFieldDomainEngine.Build(
                field, domainSeedObjects,
                minL, minT, maxR, maxB, minZ, maxZ,
                seed);
            // Example: a span of 400 with PositionPercent 12 gives ampX = 48, so Left moves within
            // ±48 points before channel weighting. A value of 80 is treated as 50.
            float ampX = spanX * Math.Max(0f, Math.Min(50f, opt.PositionPercent)) / 100f;
            float ampY = spanY * Math.Max(0f, Math.Min(50f, opt.PositionPercent)) / 100f;
            float spanZ = Math.Max(1f, domain.MaxZ - domain.MinZ);
            // Depth jitter exists only for volume domains, using the same percentage of the
            // domain's Z span.
            float ampZ = domain.IsVolume
                ? spanZ * Math.Max(0f, Math.Min(50f, opt.PositionPercent)) / 100f
                : 0f;
            // Example: 85 and 115 give a scale range of 0.85..1.15. If the maximum is below the
            // minimum, szHi equals szLo and every shape gets that fixed scale.
            float szLo = Math.Max(10f, Math.Min(200f, opt.SizeMinPercent)) / 100f;
            float szHi = Math.Max(szLo, Math.Min(300f, opt.SizeMaxPercent)) / 100f;

            int n = 0;
            foreach (var s in targets)
            {
                try
                {
                    // The centre is read before any change, so every channel weight is sampled at
                    // the shape's original place.
                    float cx = s.Left + s.Width / 2f;
                    float cy = s.Top + s.Height / 2f;
                    float cz = TryReadZ(s);
                    float posW = domain.ChannelStrength(cx, cy, cz, DomainChannelMask.Position);
                    float szW = domain.ChannelStrength(cx, cy, cz, DomainChannelMask.Size);
                    float r2W = domain.ChannelStrength(cx, cy, cz, DomainChannelMask.Rotation2D);
                    float r3W = domain.ChannelStrength(cx, cy, cz, DomainChannelMask.Rotation3D);
                    float colW = domain.ChannelStrength(cx, cy, cz, DomainChannelMask.Color);
                    float zW = domain.ChannelStrength(cx, cy, cz, DomainChannelMask.BottomZ);

                    // With falloff on, a strength near zero (and no inversion) leaves the shape
                    // unrandomized. It is only clamped if needed and is still counted.
                    float sample = field.UseStrength ? domain.SampleStrength(cx, cy, cz) : 1f;
                    if (field.UseStrength && sample <= 0.0001f && !field.Invert)
                    {
                        if (field.Clamp && domain.IsActive) ClampShapeIntoDomain(s, domain, field.ClampExtents);
                        n++;
                        continue;
                    }

                    if (opt.Position)
                    {
                        // X and Y offsets scale with the position channel weight; depth scales
                        // with the BottomZ channel weight.
                        ApplyPositionJitter(s, rnd, ampX * posW, ampY * posW, ampZ * zW, domain, field.Clamp, field.ClampExtents);
                    }
                    if (opt.Size)
                    {
                        // The weight blends between no change and the full drawn scale. For
                        // example, szW 0.5 and a target of 1.1 give sizeMul 1.05. The shape is
                        // re-centred on its pre-resize centre and never shrinks below 2 points per
                        // side.
                        float u = (float)rnd.NextDouble();
                        float scaleTarget = szLo + u * (szHi - szLo);
                        float sizeMul = 1f + (scaleTarget - 1f) * szW;
                        float cxc = s.Left + s.Width / 2f;
                        float cyc = s.Top + s.Height / 2f;
                        s.Width = Math.Max(2f, s.Width * sizeMul);
                        s.Height = Math.Max(2f, s.Height * sizeMul);
                        s.Left = cxc - s.Width / 2f;
                        s.Top = cyc - s.Height / 2f;
                    }
                    if (opt.Rotation2D)
                    {
                        // rDeg is drawn uniformly in ±rAmp, where rAmp is the configured angle
                        // times the channel weight.
                        float rAmp = Math.Max(0f, opt.Rotation2DDeg) * r2W;
                        float rDeg = (float)((rnd.NextDouble() * 2.0 - 1.0) * rAmp);
                        // Rotation is only held back by the domain when clamping, extent clamping
                        // and an active domain all apply.
                        ApplyRotation2DConstrained(s, rDeg, domain, field.Clamp && field.ClampExtents && domain.IsActive);
                    }
                    if (opt.Rotation3D)
                    {
                        TryJitterThreeD(s, rnd, opt, r3W, domain, field.Clamp && field.ClampExtents && domain.IsActive);
                    }
                    if (opt.Color)
                    {
                        TryJitterFillColor(s, rnd, Math.Max(0f, Math.Min(180f, opt.HueJitter)) * colW);
                    }

                    // A final clamp runs because resizing and rotation can push a shape back out
                    // after the position step.
                    if (field.Clamp && domain.IsActive)
                        ClampShapeIntoDomain(s, domain, field.ClampExtents);
                    n++;
                }
                catch { }
            }

            TryDrawGuides(app, domain);
            return n;
        }

        /// <summary>
        /// Draws the domain guides or heatmap on the active window's slide, only for an active
        /// domain with either option on. Any failure, such as a view without a slide, is ignored.
        /// </summary>
        private static void TryDrawGuides(Application app, ShapeFieldDomainEngine.RuntimeDomain domain)
        {
            if (app == null || domain == null || !domain.IsActive) return;
            if (!domain.Options.DrawGuide && !domain.Options.DrawHeatmap) return;
            try
            {
                var slide = app.ActiveWindow.View.Slide as Microsoft.Office.Interop.PowerPoint.Slide;
                if (slide != null) ShapeFieldDomainEngine.DrawGuides(slide, domain, true);
            }
            catch { }
        }

        /// <summary>
        /// Rejection sampling: up to 20 offsets are drawn, each measured from the original position
        /// rather than the previous try. The first one the domain accepts is kept. If none fits,
        /// one more unchecked offset is drawn, and the final clamp then pulls the shape inside.
        /// </summary>
        private static void ApplyPositionJitter(
            Shape s, Random rnd, float ampX, float ampY, float ampZ,
            ShapeFieldDomainEngine.RuntimeDomain domain, bool clamp, bool clampExtents)
        {
            float baseL = s.Left;
            float baseT = s.Top;
            float baseZ = TryReadZ(s);

            bool ok = false;
            for (int tries = 0; tries < 20; tries++)
            {
                s.Left = baseL + (float)((rnd.NextDouble() * 2.0 - 1.0) * ampX);
                s.Top = baseT + (float)((rnd.NextDouble() * 2.0 - 1.0) * ampY);
                if (domain.IsVolume && ampZ > 0.01f)
                    TrySetZ(s, baseZ + (float)((rnd.NextDouble() * 2.0 - 1.0) * ampZ));

                if (!clamp || !domain.IsActive || domain.ContainsShape(s, clampExtents))
                {
                    ok = true;
                    break;
                }
            }

            if (!ok)
            {
                s.Left = baseL + (float)((rnd.NextDouble() * 2.0 - 1.0) * ampX);
                s.Top = baseT + (float)((rnd.NextDouble() * 2.0 - 1.0) * ampY);
                if (domain.IsVolume && ampZ > 0.01f)
                    TrySetZ(s, baseZ + (float)((rnd.NextDouble() * 2.0 - 1.0) * ampZ));
            }

            if (clamp && domain.IsActive)
                ClampShapeIntoDomain(s, domain, clampExtents);
        }

        /// <summary>
        /// Two modes. Without extents, only the centre point is clamped through domain.ClampPoint,
        /// so the shape's edges may stick out. With extents, the whole shape must fit; it is moved
        /// along the line from the domain centre toward its current centre.
        /// </summary>
        private static void ClampShapeIntoDomain(Shape s, ShapeFieldDomainEngine.RuntimeDomain domain, bool clampExtents)
        {
            if (s == null || !domain.IsActive) return;

            float baseZ = TryReadZ(s);

            if (!clampExtents)
            {
                float cx = s.Left + s.Width / 2f;
                float cy = s.Top + s.Height / 2f;
                float cz = baseZ;
                domain.ClampPoint(ref cx, ref cy, ref cz);
                s.Left = cx - s.Width / 2f;
                s.Top = cy - s.Height / 2f;
                if (domain.IsVolume)
                    TrySetZ(s, cz);
                return;
            }

            // A shape that already fits is left exactly where it is.
            if (domain.ContainsShape(s, true))
                return;

            float baseCx = s.Left + s.Width / 2f;
            float baseCy = s.Top + s.Height / 2f;
            float baseCz = baseZ;
            // A shape at least as wide or as tall as the domain has no room on that axis: it fits,
            // if at all, only on the domain's centre line, so the search below is skipped for it.
            var box = domain.Primary;
            bool wide = s.Width >= box.Right - box.Left, tall = s.Height >= box.Bottom - box.Top;
            float low = 0f, high = 1f, best = 0f;
            // Bisection over the fraction along the ray: 1 is the current place and 0 the domain
            // centre. After 18 halvings best is within about 4e-6 of the largest fitting fraction.
            // For example, if fractions up to 0.6 fit, best ends near 0.6; if none fit, best stays
            // 0.
            for (int i = 0; i < 18 && !wide && !tall; i++)
            {
                float mid = (low + high) * 0.5f;
                float tx = domain.CenterX + (baseCx - domain.CenterX) * mid;
                float ty = domain.CenterY + (baseCy - domain.CenterY) * mid;
                float tz = domain.CenterZ + (baseCz - domain.CenterZ) * mid;
                s.Left = tx - s.Width / 2f;
                s.Top = ty - s.Height / 2f;
                if (domain.IsVolume)
                    TrySetZ(s, tz);
                if (domain.ContainsShape(s, true))
                {
                    best = mid;
                    low = mid;
                }
                else
                    high = mid;
            }

            // The shape is placed at the best fraction found, which is the domain centre when best
            // is 0.
            s.Left = domain.CenterX + (baseCx - domain.CenterX) * best - s.Width / 2f;
            s.Top = domain.CenterY + (baseCy - domain.CenterY) * best - s.Height / 2f;
            if (domain.IsVolume)
                TrySetZ(s, domain.CenterZ + (baseCz - domain.CenterZ) * best);

            // The bisection assumes containment only fails further out along the ray; if even the
            // best fraction does not fit, or there was no room, the shape cannot fit the domain: on
            // an axis it is too large for it keeps its own place, on the other it is kept within
            // the domain's bounds.
            if (wide || tall || !domain.ContainsShape(s, true))
            {
                s.Left = wide ? baseCx - s.Width / 2f : Math.Max(box.Left, Math.Min(box.Right - s.Width, baseCx - s.Width / 2f));
                s.Top = tall ? baseCy - s.Height / 2f : Math.Max(box.Top, Math.Min(box.Bottom - s.Height, baseCy - s.Height / 2f));
                if (domain.IsVolume)
                    TrySetZ(s, Math.Max(domain.MinZ, Math.Min(domain.MaxZ, baseCz)));
            }
        }

        /// <summary>
        /// Applies the full rotation delta, then, if the rotated shape leaves the domain, bisects
        /// the fraction of the delta over 16 steps. A bestK of 0 restores the old rotation. Deltas
        /// below 1e-6 degrees are skipped entirely.
        /// </summary>
        private static void ApplyRotation2DConstrained(Shape s, float deltaDeg, ShapeFieldDomainEngine.RuntimeDomain domain, bool constrainByDomain)
        {
            if (s == null) return;
            if (Math.Abs(deltaDeg) < 1e-6f) return;

            float oldRot = s.Rotation;
            s.Rotation = oldRot + deltaDeg;
            if (!constrainByDomain) return;
            if (!domain.IsActive) return;
            if (domain.ContainsShape(s, true)) return;

            float bestK = 0f;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 16; i++)
            {
                float mid = (lo + hi) * 0.5f;
                s.Rotation = oldRot + deltaDeg * mid;
                if (domain.ContainsShape(s, true))
                {
                    bestK = mid;
                    lo = mid;
                }
                else
                    hi = mid;
            }

            s.Rotation = oldRot + deltaDeg * bestK;
        }

        /// <summary>
        /// Turns the 3D format on, adds a weighted random delta to each enabled axis, and, when
        /// constrained, bisects one shared fraction of all three deltas like the 2D version. Any
        /// late-bound failure leaves whatever was already set and returns silently.
        /// </summary>
        private static void TryJitterThreeD(Shape s, Random rnd, Options opt, float weight, ShapeFieldDomainEngine.RuntimeDomain domain, bool constrainByDomain)
        {
            // Nothing happens, and no random numbers are drawn, when the weight is effectively
            // zero or every axis is off.
            if (opt == null || weight <= 0.0001f || (!opt.Rotation3DAxisX && !opt.Rotation3DAxisY && !opt.Rotation3DAxisZ)) return;
            try
            {
                dynamic dyn = s;
                dyn.ThreeD.Visible = MsoTrue;

                float fallbackDeg = Math.Max(0f, opt.Rotation3DDeg);
                float curX = (float)dyn.ThreeD.RotationX;
                float curY = (float)dyn.ThreeD.RotationY;
                float curZ = (float)dyn.ThreeD.RotationZ;

                // Each enabled axis consumes one random draw and a disabled axis consumes none, so
                // toggling an axis shifts all later draws in a seeded run.
                float dx = opt.Rotation3DAxisX
                    ? ResolveAxisAmp(opt.Rotation3DDegX, fallbackDeg) * weight * (float)(rnd.NextDouble() * 2.0 - 1.0)
                    : 0f;
                float dy = opt.Rotation3DAxisY
                    ? ResolveAxisAmp(opt.Rotation3DDegY, fallbackDeg) * weight * (float)(rnd.NextDouble() * 2.0 - 1.0)
                    : 0f;
                float dz = opt.Rotation3DAxisZ
                    ? ResolveAxisAmp(opt.Rotation3DDegZ, fallbackDeg) * weight * (float)(rnd.NextDouble() * 2.0 - 1.0)
                    : 0f;

                dyn.ThreeD.RotationX = curX + dx;
                dyn.ThreeD.RotationY = curY + dy;
                dyn.ThreeD.RotationZ = curZ + dz;

                if (!constrainByDomain) return;
                if (!domain.IsActive) return;
                if (domain.ContainsShape(s, true)) return;

                float best = 0f;
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 16; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    dyn.ThreeD.RotationX = curX + dx * mid;
                    dyn.ThreeD.RotationY = curY + dy * mid;
                    dyn.ThreeD.RotationZ = curZ + dz * mid;
                    if (domain.ContainsShape(s, true))
                    {
                        best = mid;
                        lo = mid;
                    }
                    else
                        hi = mid;
                }

                dyn.ThreeD.RotationX = curX + dx * best;
                dyn.ThreeD.RotationY = curY + dy * best;
                dyn.ThreeD.RotationZ = curZ + dz * best;
            }
            catch { }
        }

        /// <summary>
        /// For example, an axis value of -1 with a fallback of 20 gives 20, while 5 gives 5;
        /// negative results are floored to 0.
        /// </summary>
        private static float ResolveAxisAmp(float axisDeg, float fallbackDeg)
        {
            if (axisDeg >= 0f) return Math.Max(0f, axisDeg);
            return Math.Max(0f, fallbackDeg);
        }

        /// <summary>
        /// Depth is read and written through Shape3DArrayPlacement so Z matches the 3D placement
        /// code.
        /// </summary>
        private static float TryReadZ(Shape s)
        {
            return Shape3DArrayPlacement.ReadZ(s);
        }

        private static void TrySetZ(Shape s, float z)
        {
            Shape3DArrayPlacement.TrySetAbsoluteZ(s, z);
        }

        /// <summary>
        /// Uses the primary selection, falling back to the full selection when it is empty. With
        /// expandGroups, each group is replaced by its items (COM collections are 1-based), one
        /// level deep. If reading the items throws, the group itself is added.
        /// </summary>
        private static List<Shape> CollectTargets(Application app, bool expandGroups)
        {
            var sel = ShapePictureHelper.CollectPrimarySelectedShapes(app);
            if (sel.Count == 0)
                sel = ShapePictureHelper.CollectSelectedShapes(app);

            var outList = new List<Shape>();
            foreach (var s in sel)
            {
                if (s == null) continue;
                if (expandGroups && IsGroup(s))
                {
                    try
                    {
                        for (int i = 1; i <= s.GroupItems.Count; i++)
                            outList.Add(s.GroupItems[i]);
                    }
                    catch { outList.Add(s); }
                }
                else
                    outList.Add(s);
            }
            return outList;
        }

        /// <summary>
        /// Reads Type late-bound; any failure counts as not a group.
        /// </summary>
        private static bool IsGroup(Shape s)
        {
            try
            {
                int t = (int)((dynamic)s).Type;
                return t == MsoGroup;
            }
            catch { return false; }
        }

        /// <summary>
        /// Only visible fills are changed. Office stores RGB with red in the low byte, hence the
        /// unpacking order. Hue moves by up to ±hueJitter degrees, saturation by ±0.08 and
        /// lightness by ±0.06. Solid() then makes the fill a single colour before the new value is
        /// written.
        /// </summary>
        private static void TryJitterFillColor(Shape s, Random rnd, float hueJitter)
        {
            try
            {
                dynamic fill = s.Fill;
                if (fill == null) return;
                if (fill.Visible != MsoTrue) return;
                int bgr = (int)fill.ForeColor.RGB;

                int r = bgr & 0xFF;
                int g = (bgr >> 8) & 0xFF;
                int b = (bgr >> 16) & 0xFF;
                float h, sL, l;
                RgbToHsl(r, g, b, out h, out sL, out l);
                // Adding 360 before the modulo keeps the hue non-negative, since the shift is at
                // most 180 degrees.
                h = (h + (float)((rnd.NextDouble() * 2.0 - 1.0) * hueJitter) + 360f) % 360f;
                sL = Clamp01(sL + (float)((rnd.NextDouble() * 2.0 - 1.0) * 0.08));
                l = Clamp01(l + (float)((rnd.NextDouble() * 2.0 - 1.0) * 0.06));
                HslToRgb(h, sL, l, out r, out g, out b);
                fill.Solid();
                fill.ForeColor.RGB = r | (g << 8) | (b << 16);
            }
            catch { }
        }

        private static float Clamp01(float v) => Math.Max(0f, Math.Min(1f, v));

        /// <summary>
        /// Converts 0..255 channels to hue in degrees and saturation and lightness in 0..1.
        /// Example: pure red (255, 0, 0) gives h 0, s 1, l 0.5; a grey gives h 0, s 0.
        /// </summary>
        private static void RgbToHsl(int r, int g, int b, out float h, out float s, out float l)
        {
            float rf = r / 255f, gf = g / 255f, bf = b / 255f;
            float max = Math.Max(rf, Math.Max(gf, bf));
            float min = Math.Min(rf, Math.Min(gf, bf));
            l = (max + min) / 2f;
            if (Math.Abs(max - min) < 1e-6)
            {
                h = 0f;
                s = 0f;
                return;
            }
            float d = max - min;
            s = l > 0.5f ? d / (2f - max - min) : d / (max + min);
            // When blue exceeds green the red-sector value is negative, so 6 is added to wrap it
            // to 300..360 degrees after scaling.
            if (Math.Abs(max - rf) < 1e-6) h = ((gf - bf) / d) + (gf < bf ? 6f : 0f);
            else if (Math.Abs(max - gf) < 1e-6) h = ((bf - rf) / d) + 2f;
            else h = ((rf - gf) / d) + 4f;
            h *= 60f;
        }

        /// <summary>
        /// A saturation of zero yields grey from lightness alone. Otherwise q and p bound the
        /// channel range, and each channel samples HueToRgb a third of the hue circle apart.
        /// Results are rounded and clamped to 0..255.
        /// </summary>
        private static void HslToRgb(float h, float s, float l, out int r, out int g, out int b)
        {
            if (s <= 1e-6f)
            {
                int v = (int)Math.Round(l * 255f);
                r = g = b = v;
                return;
            }
            float q = l < 0.5f ? l * (1f + s) : l + s - l * s;
            float p = 2f * l - q;
            r = (int)Math.Round(HueToRgb(p, q, (h / 360f) + 1f / 3f) * 255f);
            g = (int)Math.Round(HueToRgb(p, q, h / 360f) * 255f);
            b = (int)Math.Round(HueToRgb(p, q, (h / 360f) - 1f / 3f) * 255f);
            r = Math.Max(0, Math.Min(255, r));
            g = Math.Max(0, Math.Min(255, g));
            b = Math.Max(0, Math.Min(255, b));
        }

        /// <summary>
        /// Wraps t once into 0..1, then interpolates: rising over the first sixth, flat at q until
        /// one half, falling until two thirds, and p after that.
        /// </summary>
        private static float HueToRgb(float p, float q, float t)
        {
            if (t < 0f) t += 1f;
            if (t > 1f) t -= 1f;
            if (t < 1f / 6f) return p + (q - p) * 6f * t;
            if (t < 1f / 2f) return q;
            if (t < 2f / 3f) return p + (q - p) * (2f / 3f - t) * 6f;
            return p;
        }
    }
}
