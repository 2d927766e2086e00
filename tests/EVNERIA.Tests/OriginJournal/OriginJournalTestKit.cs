/*
 * Provides the Origin journal tests with PowerPoint fixtures and a few test helpers. OriginGraph
 * builds a broken-apart Origin-style graph as one group from a frame and text boxes made by Text.
 * Texts reads text back through AllLeaves and Leaves in slide order and then group order, so a
 * graph's tick labels come before its title pieces. MessageAnswerer answers modal forms while a
 * job blocks, and UserFilesGuard sets per-user files aside and puts them back. EmfWriter only
 * collects records as calls are chained, and Save alone adds the header and end record, so Save
 * must come last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.OriginJournal
{
    internal static class OjKit
    {
        /// <summary>
        /// Turns auto-size off before setting the text so the text cannot resize the box, then sets
        /// width and height again so the box ends exactly w×h; rotation is applied last and turns
        /// the box about its centre.
        /// </summary>
        public static Shape Text(Slide slide, string text, float l, float t, float w, float h, float rot = 0, float size = 10)
        {
            var s = slide.Shapes.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, l, t, w, h);
            s.TextFrame.AutoSize = PpAutoSize.ppAutoSizeNone;
            s.TextFrame.TextRange.Text = text;
            s.TextFrame.TextRange.Font.Name = "Arial";
            s.TextFrame.TextRange.Font.Size = size;
            s.Width = w;
            s.Height = h;
            s.Rotation = rot;
            return s;
        }

        /// <summary>
        /// An Origin graph broken apart into one group: plot frame, tick labels at the left and the
        /// bottom, the X title pieces left to right below them, the Y title pieces rotated 270° and
        /// stacked bottom to top at the left.
        /// </summary>
        public static Shape OriginGraph(Slide slide, string[] xTitle, string[] yTitle)
        {
            // Plot frame 300×200 at (100,60) with its fill hidden so only the outline shows; it is
            // item 0 of the group.
            var parts = new List<Shape> { slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 100, 60, 300, 200) };
            parts[0].Fill.Visible = MsoTriState.msoFalse;
            // Tick labels are added in left/bottom pairs: left ones at tops 252, 152, 52 (centres
            // 260, 160, 60, the column the Y-title tests aim at), bottom ones at lefts 88, 238,
            // 388 below the frame.
            string[] ticks = { "0", "50", "100" };
            for (int i = 0; i < 3; i++)
            {
                parts.Add(Text(slide, ticks[i], 70, 252 - i * 100, 26, 16));
                parts.Add(Text(slide, ticks[i], 88 + i * 150, 264, 26, 16));
            }
            // X title pieces sit side by side from x = 180 at top 290, each 7 per character plus 4
            // wide; e.g. "Time" is 32 wide, so "(s)" starts at 212.
            float x = 180;
            foreach (var piece in xTitle)
            {
                float w = piece.Length * 7 + 4;
                parts.Add(Text(slide, piece, x, 290, w, 18, 0, 12));
                x += w;
            }
            // y is the visible top of the piece being placed; pieces stack upward from 220, the
            // first one lowest.
            float y = 220;
            foreach (var piece in yTitle)
            {
                float len = piece.Length * 7 + 4;
                // A box rotated 270° of w×18 shows 18 wide and w tall around its centre.
                y -= len;
                // Left and top are chosen so the centre lands at (53, y + len/2), so the turned
                // piece covers x 44..62 and y..y+len; e.g. "Intensity" gives len 67, y 153, left
                // 19.5, top 177.5.
                parts.Add(Text(slide, piece, 44 - len / 2 + 9, y + len / 2 - 9, len, 18, 270, 12));
            }
            // Grouped by shape name, so the group holds the frame, the six tick labels and then
            // the title pieces in that order.
            return slide.Shapes.Range(parts.Select(p => (object)p.Name).ToArray()).Group();
        }

        /// <summary>
        /// Recursive, so groups nested at any depth flatten to their non-group shapes; a non-group
        /// shape yields itself.
        /// </summary>
        public static IEnumerable<Shape> Leaves(Shape s) =>
            s.Type == MsoShapeType.msoGroup ? s.GroupItems.Cast<Shape>().SelectMany(Leaves) : new[] { s };

        public static IEnumerable<Shape> AllLeaves(Slide slide) => slide.Shapes.Cast<Shape>().SelectMany(Leaves);

        /// <summary>
        /// Skips leaves with no text frame or an empty one, such as the graph frame.
        /// </summary>
        public static string[] Texts(Slide slide) =>
            AllLeaves(slide).Where(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue).Select(s => s.TextFrame.TextRange.Text).ToArray();

        /// <summary>
        /// Binding port 0 lets the OS choose an unused loopback port; the listener is stopped at
        /// once so the caller can bind that number, which is known free only at this check.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>Records and closes the message boxes a job shows (a timer ticks inside their modal loop).</summary>
    internal sealed class MessageAnswerer : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks through whatever message loop runs on its thread, including a
        /// modal dialog's own loop, so it fires while the job is blocked in that dialog.
        /// </summary>
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 40 };
        public readonly List<string> Messages = new List<string>();

        /// <summary>Message boxes get <paramref name="answer"/>; any other modal form has its accept button pressed.</summary>
        public MessageAnswerer(System.Windows.Forms.DialogResult answer = System.Windows.Forms.DialogResult.OK)
        {
            _timer.Tick += (_, __) =>
            {
                // ToList takes a snapshot because closing a form changes OpenForms while it is
                // being walked; only visible modal forms are touched.
                foreach (var f in System.Windows.Forms.Application.OpenForms.Cast<System.Windows.Forms.Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    // A form whose type has a private msgbox_text field is handled as a message
                    // box and that field's text is recorded; for any other form its caption is
                    // recorded.
                    var text = f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    Messages.Add(text != null ? (string)text.GetValue(f) : f.Text);
                    // Other forms with an accept button are answered by clicking it, so the form's
                    // own OK handling runs.
                    if (text == null && f.AcceptButton is System.Windows.Forms.Button ok)
                    {
                        ok.PerformClick();
                        continue;
                    }
                    // Message boxes, and forms without an accept button, are closed with the
                    // chosen result.
                    f.DialogResult = answer;
                    f.Close();
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Disposing stops the ticks; a dialog shown after this stays open.
        /// </summary>
        public void Dispose() => _timer.Dispose();
    }

    /// <summary>Keeps the per-user journal files as they were before a test.</summary>
    internal sealed class UserFilesGuard : IDisposable
    {
        /// <summary>
        /// Path to its bytes before the test, or null when the file did not exist.
        /// </summary>
        private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();

        /// <summary>
        /// Each existing file is read and then deleted, so the test starts as if the user had none
        /// of these files.
        /// </summary>
        public UserFilesGuard(params string[] paths)
        {
            foreach (var p in paths)
            {
                _saved[p] = File.Exists(p) ? File.ReadAllBytes(p) : null;
                if (File.Exists(p)) File.Delete(p);
            }
        }

        /// <summary>
        /// Saved files are written back; files that were missing before but created during the test
        /// are deleted.
        /// </summary>
        public void Dispose()
        {
            foreach (var kv in _saved)
            {
                if (kv.Value != null) File.WriteAllBytes(kv.Key, kv.Value);
                else if (File.Exists(kv.Key)) File.Delete(kv.Key);
            }
        }
    }

    /// <summary>Writes an EMF file record by record (logical units = device pixels at 96 dpi).</summary>
    internal sealed class EmfWriter
    {
        private readonly List<byte[]> _records = new List<byte[]>();
        /// <summary>
        /// Next object handle. It starts at 1 because EMF reserves index 0, and its final value is
        /// the handle count Save writes.
        /// </summary>
        private uint _handles = 1;

        /// <summary>
        /// Writes type and a size of 0, then the body, pads to a multiple of 4 and patches the real
        /// size at offset 4; e.g. Text for "0" has 78 bytes of content, padded to 80.
        /// </summary>
        private void Rec(int type, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(type);
            w.Write(0);
            body(w);
            while (ms.Length % 4 != 0) w.Write((byte)0);
            var bytes = ms.ToArray();
            BitConverter.GetBytes(bytes.Length).CopyTo(bytes, 4);
            _records.Add(bytes);
        }

        private void Select(uint h) => Rec(37, w => w.Write(h));

        /// <summary>
        /// Pen style 0 and a width given as a point (width, 0), on a fresh handle that is then
        /// selected.
        /// </summary>
        public EmfWriter Pen(int rgb, int width)
        {
            uint h = _handles++;
            Rec(38, w => { w.Write(h); w.Write(0); w.Write(width); w.Write(0); w.Write(rgb); });
            Select(h);
            return this;
        }

        public EmfWriter NullBrush()
        {
            // A stock-object handle, marked by its high bit, so no handle is created and _handles
            // stays the same.
            Select(0x80000005);
            return this;
        }

        /// <summary>
        /// GDI reads a negative height as character height, not cell height; escapement and
        /// orientation are in tenths of a degree, so 900 is a quarter turn.
        /// </summary>
        public EmfWriter Font(int height, int escapement, string face = "Arial")
        {
            uint h = _handles++;
            Rec(82, w =>
            {
                w.Write(h);
                w.Write(-height); w.Write(0); w.Write(escapement); w.Write(escapement); w.Write(400);
                // Eight one-byte style fields stay zero; the face name fills a fixed 64-byte
                // UTF-16 field, and a face longer than 32 characters makes CopyTo throw.
                w.Write(new byte[8]);
                var name = new byte[64];
                Encoding.Unicode.GetBytes(face).CopyTo(name, 0);
                w.Write(name);
            });
            Select(h);
            return this;
        }

        public EmfWriter TextAlign(int align) { Rec(22, w => w.Write(align)); return this; }

        /// <summary>
        /// Two records: move the current position to (x1,y1), then draw to (x2,y2).
        /// </summary>
        public EmfWriter Line(int x1, int y1, int x2, int y2)
        {
            Rec(27, w => { w.Write(x1); w.Write(y1); });
            Rec(54, w => { w.Write(x2); w.Write(y2); });
            return this;
        }

        public EmfWriter Rectangle(int l, int t, int r, int b) { Rec(43, w => { w.Write(l); w.Write(t); w.Write(r); w.Write(b); }); return this; }

        /// <summary>
        /// Values are x,y pairs of 16-bit coordinates, and the count is half the array length; e.g.
        /// 8 values make 4 points and a 44-byte record. Bounds stay zero.
        /// </summary>
        public EmfWriter Polyline16(params short[] xy)
        {
            Rec(87, w => { w.Write(new byte[16]); w.Write(xy.Length / 2); foreach (var v in xy) w.Write(v); });
            return this;
        }

        public EmfWriter Text(int x, int y, string text)
        {
            Rec(84, w =>
            {
                w.Write(new byte[16]); w.Write(1); w.Write(1f); w.Write(1f);
                // The string offset of 76 equals the bytes before it (8 of header plus 68 of
                // body), so the characters follow this fixed part directly.
                w.Write(x); w.Write(y); w.Write(text.Length); w.Write(76); w.Write(0); w.Write(new byte[16]); w.Write(0);
                w.Write(Encoding.Unicode.GetBytes(text));
            });
            return this;
        }

        /// <summary>A picture of w×h px: bounds in pixels, frame in 0.01 mm for a 96-dpi device.</summary>
        public void Save(string path, int width, int height)
        {
            // The end record goes in before the total size and record count are worked out, so
            // both of them include it.
            Rec(14, w => { w.Write(0); w.Write(16); w.Write(20); });
            var ms = new MemoryStream();
            var h = new BinaryWriter(ms);
            int total = 88 + _records.Sum(r => r.Length);
            h.Write(1); h.Write(88);
            // Bounds are inclusive pixel edges, hence width−1 and height−1.
            h.Write(0); h.Write(0); h.Write(width - 1); h.Write(height - 1);
            // Frame in 0.01 mm: a 400 px width gives 400 × 2540 / 96 = 10583.
            h.Write(0); h.Write(0); h.Write((int)(width * 2540 / 96.0)); h.Write((int)(height * 2540 / 96.0));
            // The record count adds one for this header.
            h.Write(0x464D4520); h.Write(0x10000); h.Write(total); h.Write(_records.Count + 1);
            h.Write((short)_handles); h.Write((short)0); h.Write(0); h.Write(0); h.Write(0);
            // A reference device of 960×960 px over 254×254 mm, i.e. 96 dpi, the same rate as the
            // frame conversion above.
            h.Write(960); h.Write(960); h.Write(254); h.Write(254);
            foreach (var r in _records) h.Write(r);
            File.WriteAllBytes(path, ms.ToArray());
        }
    }
}
