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

namespace EVNERIA.Tests.Schematic
{
    /// <summary>
    /// Answers the modal windows a job opens: message boxes get <c>answer</c>; any other modal form is first handed to
    /// <c>fill</c> (which may close it itself), then its accept button is pressed, or it is closed with OK when it has none.
    /// </summary>
    internal sealed class ModalAnswerer : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 40 };
        private readonly HashSet<Form> _handled = new HashSet<Form>();
        public readonly List<string> Seen = new List<string>();

        public ModalAnswerer(Action<Form> fill = null, DialogResult answer = DialogResult.OK)
        {
            _timer.Tick += (_, __) =>
            {
                foreach (Form f in WinFormsApp.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    // A form whose fill is still running (it opened a nested modal box) is answered once only.
                    if (!_handled.Add(f)) continue;
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        Seen.Add((string)text.GetValue(f));
                        f.DialogResult = answer;
                        f.Close();
                        continue;
                    }
                    Seen.Add(f.GetType().Name);
                    // Posted, so that a box the fill opens is answered by a later tick.
                    f.BeginInvoke((Action)(() =>
                    {
                        fill?.Invoke(f);
                        if (!f.Visible) return;
                        if (f.AcceptButton is Button b) b.PerformClick();
                        else f.DialogResult = DialogResult.OK;
                    }));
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

    internal static class SchematicTestKit
    {
        /// <summary>A w×h px picture (shown at 0.75 pt/px) with a red-to-blue gradient and a green square in the middle.</summary>
        public static Shape AddPicture(Slide slide, float left = 100, float top = 80, int w = 120, int h = 90)
        {
            using (var bmp = new Bitmap(w, h))
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        bmp.SetPixel(x, y, Color.FromArgb(255 * x / w, 40, 255 - 255 * x / w));
                using (var g = Graphics.FromImage(bmp))
                    g.FillRectangle(Brushes.Lime, w / 3, h / 3, w / 3, h / 3);
                return AddPicture(slide, bmp, left, top);
            }
        }

        public static Shape AddPicture(Slide slide, Bitmap bmp, float left, float top)
        {
            string path = Path.Combine(Path.GetTempPath(), "schematic-test-" + Guid.NewGuid().ToString("N") + ".png");
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            Shape pic = slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, left, top);
            File.Delete(path);
            return pic;
        }

        /// <summary>The picture's own pixels, as Shape.Export gives them.</summary>
        public static Bitmap Pixels(Shape pic)
        {
            string path = Path.Combine(Path.GetTempPath(), "schematic-test-" + Guid.NewGuid().ToString("N") + ".png");
            pic.Export(path, PpShapeFormat.ppShapeFormatPNG);
            using (var b = new Bitmap(path))
            {
                var copy = new Bitmap(b);
                File.Delete(path);
                return copy;
            }
        }

        public static List<Shape> Shapes(Slide slide) => slide.Shapes.Cast<Shape>().ToList();

        public static T Find<T>(Control root) where T : Control
            => root.Controls.Cast<Control>().Select(c => c as T ?? Find<T>(c)).FirstOrDefault(c => c != null);

        public static List<T> All<T>(Control root) where T : Control
            => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToList();
    }
}
namespace EVNERIA.Tests.Schematic
{
    internal static class SchematicFormKit
    {
        /// <summary>A dialog's private control, by field name.</summary>
        public static T Field<T>(Form f, string name)
            => (T)f.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);

        public static void Click(Form f, string text)
            => SchematicTestKit.All<Button>(f).First(b => b.Text == text).PerformClick();

        /// <summary>Mean absolute difference of the colour channels of two same-size pictures.</summary>
        public static double Diff(Bitmap a, Bitmap b)
        {
            double sum = 0;
            for (int y = 0; y < a.Height; y += 3)
                for (int x = 0; x < a.Width; x += 3)
                {
                    Color p = a.GetPixel(x, y), q = b.GetPixel(x, y);
                    sum += Math.Abs(p.R - q.R) + Math.Abs(p.G - q.G) + Math.Abs(p.B - q.B);
                }
            return sum / ((a.Width / 3 + 1) * (a.Height / 3 + 1) * 3.0);
        }
    }
}
