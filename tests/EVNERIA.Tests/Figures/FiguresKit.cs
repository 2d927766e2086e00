/*
 * Helpers the figure tests share. FiguresKit makes test pictures and temporary files, selects and
 * lists shapes, and reaches into form controls and private fields. Answerer answers the modal
 * windows a job opens, FileDialogKit fills in a file dialog's path, and EmfKit writes a small EMF
 * file. An Answerer must be created before the call that opens a window and disposed after that
 * call, since its timer only sees forms that open while it runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using WinFormsApp = System.Windows.Forms.Application;

namespace EVNERIA.Tests.Figures
{
    internal static class FiguresKit
    {
        /// <summary>Writes a w×h px PNG: left half <paramref name="left"/>, right half <paramref name="right"/>.</summary>
        public static string Png(int w, int h, Color left, Color right, string dir = null)
        {
            // A new GUID name keeps files from repeated calls apart.
            string path = Path.Combine(dir ?? Path.GetTempPath(), "fig-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                using (var a = new SolidBrush(left))
                using (var b = new SolidBrush(right))
                {
                    g.FillRectangle(a, 0, 0, w / 2, h);
                    // The right half starts at w / 2 and takes the rest, so odd widths leave no
                    // gap: w = 201 gives 100 and 101 px.
                    g.FillRectangle(b, w / 2, 0, w - w / 2, h);
                }
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            return path;
        }

        /// <summary>A w×h px picture (0.75 pt/px) at left/top, red left half and blue right half.</summary>
        public static Shape Picture(Slide slide, float left, float top, int w, int h)
        {
            string path = Png(w, h, Color.Red, Color.Blue);
            // Not linked and saved with the document, so the picture is embedded and the PNG can
            // be deleted right away; no size is passed, so it comes in at its native size.
            var pic = slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, left, top);
            File.Delete(path);
            return pic;
        }

        /// <summary>
        /// Selects by shape name through Shapes.Range, so all the given shapes end up in one
        /// selection.
        /// </summary>
        public static void Select(Slide slide, params Shape[] shapes)
            => slide.Shapes.Range(shapes.Select(s => (object)s.Name).ToArray()).Select();

        /// <summary>
        /// A snapshot list; shapes added later are not in it.
        /// </summary>
        public static List<Shape> Shapes(Slide slide) => slide.Shapes.Cast<Shape>().ToList();

        public static Bitmap Pixels(Shape s)
        {
            string path = Path.Combine(Path.GetTempPath(), "fig-" + Guid.NewGuid().ToString("N") + ".png");
            s.Export(path, PpShapeFormat.ppShapeFormatPNG);
            // The bitmap is copied before the file is deleted, because a Bitmap loaded from a file
            // keeps that file locked; the caller owns and disposes the copy.
            using (var b = new Bitmap(path)) { var copy = new Bitmap(b); File.Delete(path); return copy; }
        }

        /// <summary>
        /// Depth-first through the whole control tree below root, with parents before their
        /// children; root itself is never included.
        /// </summary>
        public static List<T> All<T>(Control root) where T : Control
            => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToList();

        /// <summary>
        /// Reads a private instance field by name on the object's runtime type; an unknown name
        /// makes GetField return null and the call throw.
        /// </summary>
        public static T Field<T>(object o, string name)
            => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        public static string TempDir()
        {
            var d = Path.Combine(Path.GetTempPath(), "fig-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>
    /// Answers the modal windows a job opens: a message box gets <c>answer</c>; another modal form is handed to
    /// <c>fill</c>, then its accept button is pressed (or it closes with OK).
    /// </summary>
    internal sealed class Answerer : IDisposable
    {
        /// <summary>
        /// A Windows Forms timer ticks on the UI thread's message loop, which a modal dialog keeps
        /// pumping, so the handler runs while ShowDialog or a message box is still blocking the
        /// job.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 40 };
        /// <summary>
        /// Forms already handled, so a dialog that is still open on the next tick is not answered
        /// twice.
        /// </summary>
        private readonly HashSet<Form> _done = new HashSet<Form>();
        /// <summary>
        /// Message box texts and other dialogs' type names, in the order they appeared; an empty
        /// list means no modal window was seen.
        /// </summary>
        public readonly List<string> Seen = new List<string>();

        public Answerer(Action<Form> fill = null, DialogResult answer = DialogResult.OK)
        {
            _timer.Tick += (_, __) =>
            {
                // The forms are copied to a list first, because closing a form changes OpenForms
                // during the loop.
                foreach (Form f in WinFormsApp.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    if (!_done.Add(f)) continue;
                    // Message boxes are told apart from other forms by a private msgbox_text field
                    // on their form.
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        _done.Remove(f);
                        Seen.Add((string)text.GetValue(f));
                        f.DialogResult = answer;
                        f.Close();
                        continue;
                    }
                    Seen.Add(f.GetType().Name);
                    fill?.Invoke(f);
                    // If fill already closed the form, for example by clicking a swatch that ends
                    // the dialog, nothing more is pressed.
                    if (!f.Visible) continue;
                    // Otherwise the accept button is clicked so its handler runs; with no accept
                    // button, setting DialogResult on a modal form closes it as OK.
                    if (f.AcceptButton is Button b) b.PerformClick();
                    else f.DialogResult = DialogResult.OK;
                }
            };
            _timer.Start();
        }

        public void Dispose()
        {
            // Once stopped, windows that open later are left for the next Answerer.
            _timer.Stop();
            _timer.Dispose();
        }
    }
}

namespace EVNERIA.Tests.Figures
{
    /// <summary>Fills Mono's file dialog form with a path and presses its accept button.</summary>
    internal static class FileDialogKit
    {
        public static void Answer(System.Windows.Forms.Form f, string path)
        {
            var box = FiguresKit.All<System.Windows.Forms.ComboBox>(f).First(c => c.DropDownStyle == System.Windows.Forms.ComboBoxStyle.DropDown);
            // Only the path text is set here; the Answerer that called this then presses the
            // dialog's accept button.
            box.Text = path;
        }
    }
}

namespace EVNERIA.Tests.Figures
{
    /// <summary>A 400×300 px EMF (96 dpi) of a rectangle frame and a diagonal line.</summary>
    internal static class EmfKit
    {
        public static string Write() => Write(new List<int[]>
        {
            new[] { 43, 80, 20, 380, 220 },     // EMR_RECTANGLE
            new[] { 27, 90, 200 },              // EMR_MOVETOEX
            new[] { 54, 370, 60 },              // EMR_LINETO
        });

        /// <summary>An EMF of the given records (type, then parameters), closed by EMR_EOF.</summary>
        public static string Write(List<int[]> records)
        {
            var recs = records.Concat(new[] { new[] { 14, 0, 16, 20 } }).ToList();   // EMR_EOF
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            // Each record is its int values plus one size int, 4 bytes each, after an 88-byte
            // header; the default three records plus EOF give 88 + 24 + 16 + 16 + 20 = 164.
            int total = 88 + recs.Sum(r => (r.Length + 1) * 4);
            foreach (var v in new[] { 1, 88, 0, 0, 399, 299, 0, 0, 10583, 7937, 0x464D4520, 0x10000, total, recs.Count + 1 }) w.Write(v);
            w.Write((short)1); w.Write((short)0);
            // With the 14 ints and two shorts above, these seven ints bring the header to 56 + 4 +
            // 28 = 88 bytes, the header size used in total.
            foreach (var v in new[] { 0, 0, 0, 960, 960, 254, 254 }) w.Write(v);
            foreach (var r in recs)
            {
                // Each record is written as its type, then its size in bytes, then its parameters.
                w.Write(r[0]); w.Write((r.Length + 1) * 4);
                foreach (var v in r.Skip(1)) w.Write(v);
            }
            string path = Path.Combine(Path.GetTempPath(), "fig-" + Guid.NewGuid().ToString("N") + ".emf");
            File.WriteAllBytes(path, ms.ToArray());
            return path;
        }
    }
}
