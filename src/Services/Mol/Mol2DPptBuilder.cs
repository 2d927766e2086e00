/*
 * Draws a molecule on a PowerPoint slide as a flat 2D picture, either as coloured circles joined
 * by rods or as element letters joined by lines. Insert first calls BuildLayout, which scales and
 * flips the atom coordinates into slide points and picks the atom, bond and font sizes. It then
 * draws every visible bond as one to three rotated rectangles, shortened at each end so they stop
 * short of the atom marks. Next it draws the atoms on top, groups all the shapes and moves the
 * group to the offset the layout computed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;
using EVNERIA.Services.PubChem;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Mol
{
    /// <summary>
    /// 图形法绘制 2D 骨架式结构（线+小球），渲染为 PPT AutoShape。
    /// </summary>
    internal static class Mol2DPptBuilder
    {
        private const int MsoShapeOval = 9;
        private const int MsoShapeRectangle = 1;
        private const int MsoTextOrientationHorizontal = 1;
        private const int MsoAnchorMiddle = 3;

        /// <summary>
        /// Returns the grouped shape, or a single shape if grouping does not happen, and throws if
        /// no shape at all could be made. Bonds are added before atoms so that circles and
        /// white-backed labels sit above the bond ends in z-order.
        /// </summary>
        internal static Shape Insert(Slide slide, MolStructure mol, Mol2DRenderOptions options, PubChemCompoundInfo captionInfo = null)
        {
            if (slide == null) throw new ArgumentNullException(nameof(slide));
            if (mol == null || mol.Atoms.Count == 0) throw new InvalidOperationException("分子为空。");
            options = options ?? new Mol2DRenderOptions();

            var layout = BuildLayout(slide, mol, options);

            var shapes = new List<Shape>();

            foreach (var b in mol.Bonds)
            {
                // The bond's atom indices must be valid positions in mol.Atoms, or the indexer
                // throws.
                var a = mol.Atoms[b.AtomA];
                var c = mol.Atoms[b.AtomB];
                if (!ShouldDrawBond(a, c, options))
                {
                    continue;
                }
                var pa = layout[b.AtomA];
                var pc = layout[b.AtomB];
                // Bonds too short to keep any visible line after trimming are skipped entirely.
                if (!TryTrimBondEndpoints(pa, pc, a, c, layout, options, out var trimmedA, out var trimmedB))
                {
                    continue;
                }
                var bondRgb = options.BondOleRgb;
                AddBondShapes(slide, shapes, trimmedA, trimmedB, b.Order, layout.BondWidthPt, bondRgb, options.Mode);
            }

            for (var i = 0; i < mol.Atoms.Count; i++)
            {
                var atom = mol.Atoms[i];
                if (!ShouldDrawAtom(atom, options))
                {
                    continue;
                }
                var p = layout[i];
                if (options.Mode == Mol2DRenderMode.CircleStick)
                {
                    var circle = AddAtomCircle(slide, p, layout.AtomDiameterPt, GetAtomOleRgb(atom, options));
                    if (circle != null) shapes.Add(circle);
                }
                else
                {
                    // The last argument gives the label a white fill, which covers any bond stub
                    // still running under the letter.
                    var label = AddAtomLabel(slide, p, atom.Element, layout.FontSizePt, GetAtomOleRgb(atom, options), true);
                    if (label != null) shapes.Add(label);
                }
            }

            if (shapes.Count == 0)
            {
                throw new InvalidOperationException("未能生成二维结构形状。");
            }

            // Shapes that failed to create came back as null and were never added, so only real
            // shapes are grouped.
            var grouped = GroupShapes(slide, shapes);
            if (grouped == null)
            {
                return shapes[0];
            }

            CenterOnSlide(slide, grouped, layout.OffsetLeft, layout.OffsetTop);
            if (options.InsertCaptionSeparately && captionInfo != null)
            {
                MolFormulaPptBuilder.InsertCaptionBelow(slide, captionInfo, grouped, 10f);
            }

            return grouped;
        }

        /// <summary>
        /// The longer side of the bounding box maps to OverallSizePt shrunk by 14%. For example,
        /// OverallSizePt 200 with a 4×2 box gives scale 200/4×0.86 = 43. The points are then
        /// centred on the box middle and the Y axis is flipped, because slide Y grows downward.
        /// </summary>
        private static MolLayout BuildLayout(Slide slide, MolStructure mol, Mol2DRenderOptions options)
        {
            var allX = mol.Atoms.Select(a => a.X).ToArray();
            var allY = mol.Atoms.Select(a => a.Y).ToArray();
            var minX = allX.Min();
            var maxX = allX.Max();
            var minY = allY.Min();
            var maxY = allY.Max();

            // The 0.001 floor keeps a single atom, or atoms all on one line, from dividing by
            // zero.
            var width = Math.Max(maxX - minX, 0.001f);
            var height = Math.Max(maxY - minY, 0.001f);
            const float padding = 0.14f;

            var scale = options.OverallSizePt / Math.Max(width, height);
            scale *= (1 - padding);

            var cx = (minX + maxX) * 0.5f;
            var cy = (minY + maxY) * 0.5f;

            var points = new List<(float X, float Y)>(mol.Atoms.Count);
            for (var i = 0; i < mol.Atoms.Count; i++)
            {
                var x = (mol.Atoms[i].X - cx) * scale;
                var y = -(mol.Atoms[i].Y - cy) * scale;
                points.Add((x, y));
            }

            // The size used for placement adds the 14% back, so the same 4×2 example gives
            // 4×43×1.14 = 196.08 points wide.
            var molWidth = width * scale * (1 + padding);
            var molHeight = height * scale * (1 + padding);

            var slideCx = GetSlideCenterX(slide);
            var slideCy = GetSlideCenterY(slide);
            var left = slideCx - molWidth * 0.5f;
            var top = slideCy - molHeight * 0.5f;

            return new MolLayout
            {
                Points = points,
                OffsetLeft = left,
                OffsetTop = top,
                AtomDiameterPt = Math.Max(6f, 14f * options.AtomScale),
                BondWidthPt = Math.Max(1.2f, 2.6f * options.BondScale),
                FontSizePt = Math.Max(8f, 11f * options.FontScale)
            };
        }

        /// <summary>
        /// Places the group's top-left corner at the layout offset. If setting that position
        /// throws, it falls back to centring by the group's own size, and it swallows any further
        /// failure so the insert still succeeds.
        /// </summary>
        private static void CenterOnSlide(Slide slide, Shape group, float left, float top)
        {
            try
            {
                group.Left = left;
                group.Top = top;
            }
            catch
            {
                try
                {
                    var sw = GetSlideCenterX(slide);
                    var sh = GetSlideCenterY(slide);
                    group.Left = sw - group.Width * 0.5f;
                    group.Top = sh - group.Height * 0.5f;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 沿键方向两端留出文字/连接点空间，避免键线从字符中间穿过。
        /// </summary>
        private static bool TryTrimBondEndpoints(
            (float X, float Y) a,
            (float X, float Y) b,
            MolAtom atomA,
            MolAtom atomB,
            MolLayout layout,
            Mol2DRenderOptions options,
            out (float X, float Y) trimmedA,
            out (float X, float Y) trimmedB)
        {
            // The outputs start as the raw centres, so they hold defined values even when the
            // method returns false.
            trimmedA = a;
            trimmedB = b;

            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 0.5f)
            {
                return false;
            }

            var ux = dx / length;
            var uy = dy / length;

            // Each end is measured looking along the bond toward the other atom, so B uses the
            // reversed direction.
            var trimA = GetEndpointTrim(atomA, layout, options, ux, uy);
            var trimB = GetEndpointTrim(atomB, layout, options, -ux, -uy);

            // The extra 0.4 pt keeps a visible stub. With two 7.35 pt trims, the bond must be
            // longer than 15.1 pt.
            if (length <= trimA + trimB + 0.4f)
            {
                return false;
            }

            trimmedA = (a.X + ux * trimA, a.Y + uy * trimA);
            trimmedB = (b.X - ux * trimB, b.Y - uy * trimB);
            return true;
        }

        /// <summary>
        /// Returns how far from the atom centre the bond should start. Hidden atoms return 0, so
        /// the bond runs to the centre. Circles return their radius plus a small gap. Text labels
        /// are treated as a square of half-width halfW.
        /// </summary>
        private static float GetEndpointTrim(MolAtom atom, MolLayout layout, Mol2DRenderOptions options, float dirX, float dirY)
        {
            if (!ShouldDrawAtom(atom, options))
            {
                return 0f;
            }

            if (options.Mode == Mol2DRenderMode.CircleStick)
            {
                return layout.AtomDiameterPt * 0.5f + 0.45f;
            }

            var halfW = layout.FontSizePt * 0.42f;
            if (IsHydrogen(atom))
            {
                // Hydrogen letters and two-letter symbols get a slightly wider box. A null element
                // counts as one letter.
                halfW *= 1.08f;
            }
            else if ((atom?.Element ?? "C").Length >= 2)
            {
                halfW *= 1.06f;
            }

            var absX = Math.Abs(dirX);
            var absY = Math.Abs(dirY);
            var maxDir = Math.Max(absX, absY);
            if (maxDir < 0.0001f)
            {
                return halfW + layout.BondWidthPt * 0.18f + 0.35f;
            }

            // A ray from the centre of a square leaves it at halfW divided by the larger direction
            // component. With font 11 on a diagonal, 4.62/0.7071 ≈ 6.53, below the 7.48 cap, and
            // adding 0.468 + 0.35 gives about 7.35.
            var alongHalf = halfW / maxDir;
            var cap = layout.FontSizePt * 0.68f;
            if (alongHalf > cap)
            {
                alongHalf = cap;
            }

            return alongHalf + layout.BondWidthPt * 0.18f + 0.35f;
        }

        private static void AddBondShapes(
            Slide slide,
            List<Shape> shapes,
            (float X, float Y) a,
            (float X, float Y) b,
            int order,
            float bondWidth,
            int rgb,
            Mol2DRenderMode mode)
        {
            // Orders below 1 draw as single bonds, and orders above 3 draw as triple bonds.
            order = Math.Max(1, Math.Min(order, 3));
            if (order == 1)
            {
                var single = AddRod(slide, a, b, bondWidth, rgb);
                if (single != null) shapes.Add(single);
                return;
            }

            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 0.5f)
            {
                return;
            }

            // 单位法向量
            var nx = -dy / length;
            var ny = dx / length;
            // Skeletal mode spaces the lines wider. A 2.6 pt bond gives a 4.16 pt gap, so a double
            // bond sits at ±2.08 pt and a triple bond at -4.16, 0 and 4.16.
            var gap = mode == Mol2DRenderMode.Skeletal ? bondWidth * 1.6f : bondWidth * 1.1f;

            var offsets = order == 2 ? new[] { -gap * 0.5f, gap * 0.5f } : new[] { -gap, 0f, gap };
            foreach (var off in offsets)
            {
                var ax = a.X + nx * off;
                var ay = a.Y + ny * off;
                var bx = b.X + nx * off;
                var by = b.Y + ny * off;
                var rod = AddRod(slide, (ax, ay), (bx, by), bondWidth, rgb);
                if (rod != null) shapes.Add(rod);
            }
        }

        /// <summary>
        /// Builds a line as a filled rectangle. It is laid out unrotated, centred on the midpoint,
        /// then turned by the bond angle; PowerPoint rotates about the shape centre and measures
        /// clockwise, which matches atan2 when Y points down. Returns null on zero-length input or
        /// any COM failure.
        /// </summary>
        private static Shape AddRod(Slide slide, (float X, float Y) a, (float X, float Y) b, float bondD, int rgb)
        {
            var dx = b.X - a.X;
            var dy = b.Y - a.Y;
            var length = (float)Math.Sqrt(dx * dx + dy * dy);
            if (length < 0.5f)
            {
                return null;
            }

            var mx = (a.X + b.X) * 0.5f;
            var my = (a.Y + b.Y) * 0.5f;
            var angle = (float)(Math.Atan2(dy, dx) * 180d / Math.PI);

            var h = Math.Max(1f, bondD);
            try
            {
                // Late binding through dynamic is used for the COM calls, and the integers are
                // Office tri-state and shape-type codes where -1 means true and 0 means false.
                dynamic s = slide;
                dynamic shape = s.Shapes.AddShape(MsoShapeRectangle, mx - length * 0.5f, my - h * 0.5f, length, h);
                shape.Rotation = angle;
                shape.Fill.Visible = -1;
                shape.Fill.ForeColor.RGB = rgb;
                shape.Line.Visible = 0;
                return shape;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Adds a borderless filled oval whose bounding box is centred on the point. Returns null
        /// if PowerPoint rejects the call.
        /// </summary>
        private static Shape AddAtomCircle(Slide slide, (float X, float Y) pt, float diameter, int rgb)
        {
            try
            {
                dynamic s = slide;
                var left = pt.X - diameter * 0.5f;
                var top = pt.Y - diameter * 0.5f;
                dynamic shape = s.Shapes.AddShape(MsoShapeOval, left, top, diameter, diameter);
                shape.Fill.Visible = -1;
                shape.Fill.ForeColor.RGB = rgb;
                shape.Line.Visible = 0;
                return shape;
            }
            catch
            {
                return null;
            }
        }

        private static Shape AddAtomLabel(
            Slide slide,
            (float X, float Y) pt,
            string element,
            float fontSize,
            int rgb,
            bool labelOnWhite = false)
        {
            try
            {
                // The square box is 1.35 times the font size but never under 12 pt, so an 8 pt
                // font still gets a 12 pt box.
                var boxSize = Math.Max(fontSize * 1.35f, 12f);
                dynamic s = slide;
                dynamic tb = s.Shapes.AddTextbox(MsoTextOrientationHorizontal,
                    pt.X - boxSize * 0.5f,
                    pt.Y - boxSize * 0.5f,
                    boxSize, boxSize);
                tb.TextFrame.TextRange.Text = element ?? string.Empty;
                tb.TextFrame.TextRange.Font.Size = fontSize;
                tb.TextFrame.TextRange.Font.Bold = -1;
                tb.TextFrame.TextRange.Font.Name = "Arial";
                tb.TextFrame.TextRange.Font.Color.RGB = rgb;
                // Centring the text both ways keeps the letter on the atom position that the
                // trimming logic assumes.
                tb.TextFrame.TextRange.ParagraphFormat.Alignment = PpParagraphAlignment.ppAlignCenter;
                tb.TextFrame.VerticalAnchor = MsoAnchorMiddle;
                tb.Line.Visible = 0;
                if (labelOnWhite)
                {
                    tb.Fill.Visible = -1;
                    tb.Fill.ForeColor.RGB = 0x00FFFFFF;
                    tb.Fill.Transparency = 0f;
                }
                else
                {
                    tb.Fill.Visible = 0;
                }
                return tb;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// A single shape is returned as-is because a group needs at least two members. Grouping
        /// selects the shapes by name. If that fails, the last shape is returned and the rest stay
        /// loose on the slide.
        /// </summary>
        private static Shape GroupShapes(Slide slide, List<Shape> shapes)
        {
            if (shapes.Count == 1)
            {
                return shapes[0];
            }

            try
            {
                var names = new object[shapes.Count];
                for (var i = 0; i < shapes.Count; i++)
                {
                    names[i] = shapes[i].Name;
                }
                ShapeRange range = slide.Shapes.Range(names);
                return range.Group();
            }
            catch
            {
                return shapes[shapes.Count - 1];
            }
        }

        /// <summary>
        /// Only the hydrogen option removes bonds. Hiding carbon hides the carbon marks but keeps
        /// their bonds, which is what makes the skeletal form.
        /// </summary>
        private static bool ShouldDrawBond(MolAtom atomA, MolAtom atomB, Mol2DRenderOptions options)
        {
            if (options.HideHydrogen && (IsHydrogen(atomA) || IsHydrogen(atomB)))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Treats H and D, after trimming and ignoring case, as hydrogen.
        /// </summary>
        private static bool IsHydrogen(MolAtom atom)
        {
            if (atom == null || string.IsNullOrWhiteSpace(atom.Element))
            {
                return false;
            }

            var element = atom.Element.Trim();
            return string.Equals(element, "H", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(element, "D", StringComparison.OrdinalIgnoreCase);
        }

        private static bool ShouldDrawAtom(MolAtom atom, Mol2DRenderOptions options)
        {
            if (atom == null)
            {
                return false;
            }

            // This carbon check does not trim the element text, unlike IsHydrogen.
            if (options.HideCarbon && string.Equals(atom.Element, "C", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (options.HideHydrogen && IsHydrogen(atom))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a colour in OLE byte order: a fixed grey when element colours are off, a fixed
        /// value for hydrogen that depends on the mode, and otherwise the palette colour for the
        /// element.
        /// </summary>
        private static int GetAtomOleRgb(MolAtom atom, Mol2DRenderOptions options)
        {
            if (!options.UseElementColors)
            {
                return 0x2D2D2D;
            }

            if (IsHydrogen(atom))
            {
                return options.Mode == Mol2DRenderMode.CircleStick ? 0xCBD5E1 : 0x334155;
            }

            return ToOleRgb(ElementPalette.GetDefaultColor(atom.Element));
        }

        /// <summary>
        /// Packs red into the low byte and blue into the high byte, so pure red (255, 0, 0) becomes
        /// 255.
        /// </summary>
        private static int ToOleRgb(Color color)
        {
            return color.R | (color.G << 8) | (color.B << 16);
        }

        /// <summary>
        /// Reads the size from the slide's master. If that throws, it uses half of a 720×540 point
        /// slide.
        /// </summary>
        private static float GetSlideCenterX(Slide slide)
        {
            try
            {
                return slide.Master.Width / 2f;
            }
            catch
            {
                return 360f;
            }
        }

        private static float GetSlideCenterY(Slide slide)
        {
            try
            {
                return slide.Master.Height / 2f;
            }
            catch
            {
                return 270f;
            }
        }

        /// <summary>
        /// Points are atom positions relative to the molecule centre, in the same index order as
        /// mol.Atoms. The indexer adds the offsets to give slide coordinates.
        /// </summary>
        private sealed class MolLayout
        {
            internal List<(float X, float Y)> Points { get; set; }
            internal float OffsetLeft { get; set; }
            internal float OffsetTop { get; set; }
            internal float AtomDiameterPt { get; set; }
            internal float BondWidthPt { get; set; }
            internal float FontSizePt { get; set; }

            internal (float X, float Y) this[int index]
            {
                get
                {
                    var p = Points[index];
                    return (p.X + OffsetLeft, p.Y + OffsetTop);
                }
            }
        }
    }
}
