/*
 * Shared helpers for the AiColor tests, which drive PowerPoint through Office interop and WinForms
 * dialogs on the test thread. Pictures go onto a slide, and come back as pixels, only through
 * temporary PNG files with GUID names, each deleted once embedded or read. The test classes share
 * the per-user settings files that UserFiles empties before a test and restores afterwards.
 * ModalAnswers polls with a WinForms timer, whose ticks arrive through the nested message loop of
 * any dialog shown on that thread, so a job blocked in ShowDialog can be answered and go on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using WinFormsApp = System.Windows.Forms.Application;

namespace EVNERIA.Tests.AiColor
{
    /// <summary>
    /// DisableParallelization keeps this collection from running alongside any other, and xUnit
    /// runs the classes within one collection one after another.
    /// </summary>
    [CollectionDefinition("AiColor", DisableParallelization = true)]
    public class AiColorCollection
    {
    }

    internal static class AiColorKit
    {
        /// <summary>A w×h px picture (0.75 pt/px) at (left, top): white, with the given filled rectangles.</summary>
        public static Shape Figure(Slide slide, int w, int h, params (Rectangle Box, Color Fill)[] panels)
        {
            string path = Path.Combine(Path.GetTempPath(), "aicolor-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    foreach (var p in panels)
                        using (var brush = new SolidBrush(p.Fill))
                            g.FillRectangle(brush, p.Box);
                }
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            // The picture is embedded rather than linked and is saved with the document, so the
            // temporary PNG can be deleted straight after.
            var pic = slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, 40, 40);
            File.Delete(path);
            return pic;
        }

        /// <summary>The colour at the centre of a shape as drawn by Shape.Export.</summary>
        public static Color CentreColor(Shape s)
        {
            string path = Path.Combine(Path.GetTempPath(), "aicolor-" + Guid.NewGuid().ToString("N") + ".png");
            s.Export(path, PpShapeFormat.ppShapeFormatPNG);
            using (var b = new Bitmap(path))
            {
                var c = b.GetPixel(b.Width / 2, b.Height / 2);
                // GDI+ keeps the source file locked while the Bitmap lives, so it is disposed
                // before the delete; the enclosing using then disposes it a second time, which
                // Dispose allows.
                b.Dispose();
                File.Delete(path);
                return c;
            }
        }

        public static List<Shape> Shapes(Slide slide) => slide.Shapes.Cast<Shape>().ToList();

        /// <summary>
        /// Depth-first: each control comes before its own descendants, and siblings keep their
        /// Controls order; root itself is never included, even when it is a T.
        /// </summary>
        public static List<T> All<T>(Control root) where T : Control
            => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToList();

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>Keeps the named per-user settings files (ALVOFEN-LORVARA in ApplicationData) and puts them back on Dispose.</summary>
    internal sealed class UserFiles : IDisposable
    {
        /// <summary>
        /// Key is the full file path; value is the earlier content, or null when there was no file,
        /// which tells Dispose to delete rather than restore.
        /// </summary>
        private readonly Dictionary<string, byte[]> _saved = new Dictionary<string, byte[]>();

        public UserFiles(params string[] names)
        {
            foreach (var name in names)
            {
                string path = PathOf(name);
                _saved[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
                if (File.Exists(path)) File.Delete(path);
            }
        }

        public static string PathOf(string name) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", name);

        public void Dispose()
        {
            foreach (var kv in _saved)
            {
                if (kv.Value != null) File.WriteAllBytes(kv.Key, kv.Value);
                else if (File.Exists(kv.Key)) File.Delete(kv.Key);
            }
        }
    }

    /// <summary>
    /// Answers the modal windows a job opens: message boxes are recorded and closed with OK; another modal form is
    /// handed once to <c>fill</c> and then its accept button is pressed. While <c>fill</c> runs, only message boxes
    /// are answered, so a fill may press a button that shows one.
    /// </summary>
    internal sealed class ModalAnswers : IDisposable
    {
        /// <summary>
        /// System.Windows.Forms.Timer, so Tick runs on the thread that owns the dialogs, inside
        /// whatever modal loop is pumping there.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 40 };
        private readonly HashSet<Form> _done = new HashSet<Form>();
        private bool _busy;
        public readonly List<string> Messages = new List<string>();

        public ModalAnswers(Action<Form> fill = null)
        {
            _timer.Tick += (_, __) =>
            {
                // ToList takes a snapshot, because closing a form changes OpenForms during the
                // loop; only forms shown with ShowDialog and still visible count.
                foreach (Form f in WinFormsApp.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    // Any form with a non-public instance field named msgbox_text is treated as a
                    // message box, and that field's value is what gets recorded.
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        Messages.Add((string)text.GetValue(f));
                        f.DialogResult = DialogResult.OK;
                        f.Close();
                    }
                    else if (!_busy && fill != null && _done.Add(f))
                    {
                        _busy = true;
                        // If the form has no AcceptButton, or it is not a Button, nothing is
                        // pressed and the form stays open, because _done blocks a second try;
                        // finally clears _busy even when fill throws.
                        try { fill(f); (f.AcceptButton as Button)?.PerformClick(); }
                        finally { _busy = false; }
                    }
                }
            };
            _timer.Start();
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
