// Stand-in of PowerPoint's conversion of an EMF picture into drawing shapes (used by Shape.Ungroup).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>
    /// Reads the EMF records an Origin graph holds (lines, polylines, polygons, rectangles,
    /// ellipses, text) and draws them as shapes over the picture's frame.
    /// </summary>
    internal static class EmfDrawing
    {
        internal static bool IsEmf(byte[] data) => data != null && data.Length >= 88 && BitConverter.ToUInt32(data, 0) == 1 && BitConverter.ToUInt32(data, 40) == 0x464D4520;

        sealed class Pen { public int Color; public float Width; public bool Null; }
        sealed class Brush { public int Color; public bool Null; }
        sealed class LogFont { public int Height, Escapement, Weight; public bool Italic; public string Face; }

        /// <summary>The shapes the picture's records draw, in drawing order (not yet on any slide list).</summary>
        internal static List<Shape> Convert(Shape picture)
        {
            var d = picture.PictureData;
            var shapes = picture.slide.Shapes;
            var made = new List<Shape>();
            // Frame (0.01 mm) in device pixels is what the picture's box shows.
            double devW = I(d, 72), devH = I(d, 76), mmW = I(d, 80), mmH = I(d, 84);
            double fl = I(d, 24) * devW / (mmW * 100), ft = I(d, 28) * devH / (mmH * 100);
            double fw = (I(d, 32) - I(d, 24)) * devW / (mmW * 100), fh = (I(d, 36) - I(d, 28)) * devH / (mmH * 100);
            if (fw <= 0 || fh <= 0) { fl = I(d, 8); ft = I(d, 12); fw = I(d, 16) - fl + 1; fh = I(d, 20) - ft + 1; }
            double sx = picture.width / fw, sy = picture.height / fh;
            double wox = 0, woy = 0, wex = 1, wey = 1, vox = 0, voy = 0, vex = 1, vey = 1;
            var objects = new Dictionary<uint, object>();
            var pen = new Pen { Color = 0, Width = 1 };
            var brush = new Brush { Color = 0xFFFFFF };
            var font = new LogFont { Height = -12, Weight = 400, Face = "Arial" };
            int textColor = 0, textAlign = 0;
            double curX = 0, curY = 0;

            (float X, float Y) P(double lx, double ly) => (
                (float)(picture.left + (((lx - wox) * vex / wex + vox) - fl) * sx),
                (float)(picture.top + (((ly - woy) * vey / wey + voy) - ft) * sy));
            float Len(double l) => (float)Math.Abs(l * vex / wex * sx);

            void Stroke(Shape s) { s.Line.Visible = pen.Null ? MsoTriState.msoFalse : MsoTriState.msoTrue; s.Line.ForeColor.RGB = pen.Color; s.Line.Weight = Math.Max(0.25f, Len(pen.Width)); }
            void Paint(Shape s) { s.Fill.Visible = brush.Null ? MsoTriState.msoFalse : MsoTriState.msoTrue; s.Fill.ForeColor.RGB = brush.Color; Stroke(s); }
            void Poly(List<(float X, float Y)> pts, bool closed)
            {
                if (pts.Count < 2) return;
                Shape s;
                if (pts.Count == 2 && !closed) s = shapes.AddLine(pts[0].X, pts[0].Y, pts[1].X, pts[1].Y);
                else
                {
                    var b = shapes.BuildFreeform(MsoEditingType.msoEditingAuto, pts[0].X, pts[0].Y);
                    foreach (var p in pts.Skip(1)) b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, p.X, p.Y);
                    if (closed) b.AddNodes(MsoSegmentType.msoSegmentLine, MsoEditingType.msoEditingAuto, pts[0].X, pts[0].Y);
                    s = b.ConvertToShape();
                }
                if (closed) Paint(s); else { s.Fill.Visible = MsoTriState.msoFalse; Stroke(s); }
                made.Add(s);
            }
            List<(float X, float Y)> Points(int at, int count, bool small) =>
                Enumerable.Range(0, count).Select(i => small ? P(BitConverter.ToInt16(d, at + i * 4), BitConverter.ToInt16(d, at + i * 4 + 2)) : P(I(d, at + i * 8), I(d, at + i * 8 + 4))).ToList();
            void Box(int at, MsoAutoShapeType kind)
            {
                var a = P(I(d, at), I(d, at + 4));
                var b = P(I(d, at + 8), I(d, at + 12));
                var s = shapes.AddShape(kind, Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));
                Paint(s);
                made.Add(s);
            }

            // Only the record types in this switch take effect; any other, such as Bézier curves,
            // arcs, clipping, saved device states or world transforms, is stepped over and draws
            // nothing, and the walk stops at type 14 or at a size below 8 or past the data.
            for (int at = (int)BitConverter.ToUInt32(d, 4); at + 8 <= d.Length;)
            {
                uint type = BitConverter.ToUInt32(d, at), size = BitConverter.ToUInt32(d, at + 4);
                if (size < 8 || at + size > d.Length || type == 14) break;
                int r = at;
                switch (type)
                {
                    case 9: wex = I(d, r + 8); wey = I(d, r + 12); break;
                    case 10: wox = I(d, r + 8); woy = I(d, r + 12); break;
                    case 11: vex = I(d, r + 8); vey = I(d, r + 12); break;
                    case 12: vox = I(d, r + 8); voy = I(d, r + 12); break;
                    case 22: textAlign = I(d, r + 8); break;
                    case 24: textColor = I(d, r + 8); break;
                    case 27: curX = I(d, r + 8); curY = I(d, r + 12); break;
                    case 54:
                        Poly(new List<(float, float)> { P(curX, curY), P(I(d, r + 8), I(d, r + 12)) }, false);
                        curX = I(d, r + 8); curY = I(d, r + 12);
                        break;
                    case 3: case 4: case 86: case 87:
                        Poly(Points(r + 28, I(d, r + 24), type > 80), type == 3 || type == 86);
                        break;
                    case 7: case 8: case 90: case 91:
                    {
                        int polys = I(d, r + 24), pt = r + 32 + polys * 4;
                        for (int k = 0; k < polys; k++)
                        {
                            int n = I(d, r + 32 + k * 4);
                            Poly(Points(pt, n, type > 80), type == 8 || type == 91);
                            pt += n * (type > 80 ? 4 : 8);
                        }
                        break;
                    }
                    case 42: Box(r + 8, MsoAutoShapeType.msoShapeOval); break;
                    case 43: Box(r + 8, MsoAutoShapeType.msoShapeRectangle); break;
                    case 44: Box(r + 8, MsoAutoShapeType.msoShapeRoundedRectangle); break;
                    // Of the pen style only the value 5 is read, as an invisible pen, so dash
                    // patterns are not carried over to the shapes.
                    case 38: objects[(uint)I(d, r + 8)] = new Pen { Null = I(d, r + 12) == 5, Width = I(d, r + 16), Color = I(d, r + 24) & 0xFFFFFF }; break;
                    case 95: objects[(uint)I(d, r + 8)] = new Pen { Null = (I(d, r + 28) & 0xF) == 5, Width = I(d, r + 32), Color = I(d, r + 40) & 0xFFFFFF }; break;
                    case 39: objects[(uint)I(d, r + 8)] = new Brush { Null = I(d, r + 12) == 1, Color = I(d, r + 16) & 0xFFFFFF }; break;
                    case 82:
                        objects[(uint)I(d, r + 8)] = new LogFont
                        {
                            Height = I(d, r + 12), Escapement = I(d, r + 20), Weight = I(d, r + 28), Italic = d[r + 32] != 0,
                            Face = Encoding.Unicode.GetString(d, r + 40, 64).Split('\0')[0]
                        };
                        break;
                    case 40: objects.Remove((uint)I(d, r + 8)); break;
                    case 37:
                    {
                        uint h = (uint)I(d, r + 8);
                        object o = (h & 0x80000000) != 0 ? Stock(h & 0x7FFFFFFF) : objects.TryGetValue(h, out var x) ? x : null;
                        if (o is Pen p) pen = p; else if (o is Brush b) brush = b; else if (o is LogFont f) font = f;
                        break;
                    }
                    case 84: made.Add(Text(shapes, d, r, P, Math.Abs(font.Height * vey / wey * sy), font, textColor, textAlign)); break;
                }
                at += (int)size;
            }
            return made;
        }

        /// <summary>
        /// Only six stock indexes are known here; any other gives null, and the currently selected
        /// pen, brush or font stays in use.
        /// </summary>
        static object Stock(uint index)
        {
            switch (index)
            {
                case 0: return new Brush { Color = 0xFFFFFF };
                case 4: return new Brush { Color = 0 };
                case 5: return new Brush { Null = true };
                case 6: return new Pen { Color = 0xFFFFFF, Width = 1 };
                case 7: return new Pen { Color = 0, Width = 1 };
                case 8: return new Pen { Null = true };
                default: return null;
            }
        }

        /// <summary>EMR_EXTTEXTOUTW: a text box laid along the font's escapement from the reference point.</summary>
        static Shape Text(Shapes shapes, byte[] d, int r, Func<double, double, (float X, float Y)> P, double sizePt, LogFont font, int color, int align)
        {
            var refPt = P(I(d, r + 36), I(d, r + 40));
            string text = Encoding.Unicode.GetString(d, r + I(d, r + 48), I(d, r + 44) * 2);
            float size = (float)Math.Max(1, sizePt);
            // The box is estimated, not measured: 0.6 of the font size per character wide and 1.2
            // of it high, so 10 characters at 12 pt give 72 by 14.4 pt.
            float w = Math.Max(size * 0.6f * text.Length, size), h = size * 1.2f;
            float rot = ((3600 - font.Escapement % 3600) % 3600) / 10f;
            // Local text axes: x along the text, y down; the reference point sits at the aligned corner.
            double rx = (align & 6) == 6 ? w / 2 : (align & 2) != 0 ? w : 0;
            double ry = (align & 24) == 24 ? size : (align & 8) != 0 ? h : 0;
            double lx = w / 2 - rx, ly = h / 2 - ry, a = rot * Math.PI / 180;
            float cx = refPt.X + (float)(lx * Math.Cos(a) - ly * Math.Sin(a)), cy = refPt.Y + (float)(lx * Math.Sin(a) + ly * Math.Cos(a));
            var s = shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, cx - w / 2, cy - h / 2, w, h);
            var tf = s.TextFrame;
            tf.AutoSize = PpAutoSize.ppAutoSizeNone;
            tf.WordWrap = MsoTriState.msoFalse;
            tf.MarginLeft = tf.MarginRight = tf.MarginTop = tf.MarginBottom = 0;
            tf.TextRange.Text = text;
            var f = tf.TextRange.Font;
            f.Name = font.Face;
            f.Size = size;
            f.Bold = font.Weight >= 700 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            f.Italic = font.Italic ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            f.Color.RGB = color & 0xFFFFFF;
            s.Rotation = rot;
            s.Width = w;
            s.Height = h;
            s.Left = cx - w / 2;
            s.Top = cy - h / 2;
            return s;
        }

        static int I(byte[] d, int at) => BitConverter.ToInt32(d, at);
    }
}
