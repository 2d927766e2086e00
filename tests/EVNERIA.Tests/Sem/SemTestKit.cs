using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using EVNERIA.Services;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Application = System.Windows.Forms.Application;
using Font = System.Drawing.Font;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Sem
{
    /// <summary>
    /// Answers the modal boxes a job shows: a Windows Forms timer ticks inside their modal loop, records and closes
    /// message boxes with <c>answer</c>, and presses the accept button of any other modal form after <c>fill</c> set it.
    /// </summary>
    internal sealed class ModalAnswerer : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 40 };
        public readonly List<string> Messages = new List<string>();

        public ModalAnswerer(DialogResult answer = DialogResult.OK, Action<Form> fill = null)
        {
            _timer.Tick += (_, __) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !f.InvokeRequired).ToList())
                {
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text == null)
                    {
                        fill?.Invoke(f);
                        (f.AcceptButton as Button)?.PerformClick();
                        continue;
                    }

                    Messages.Add((string)text.GetValue(f));
                    f.DialogResult = answer;
                    f.Close();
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

    internal static class SemTestKit
    {
        /// <summary>A picture of w×h px (shown at 0.75 pt/px) at (left, top), calibrated to nmPerPx when that is positive.</summary>
        public static Shape AddPicture(Slide slide, Bitmap bmp, float left, float top, double nmPerPx = 0)
        {
            string path = Path.Combine(Path.GetTempPath(), "sem-test-" + Guid.NewGuid().ToString("N") + ".png");
            bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            Shape pic = slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, left, top);
            File.Delete(path);
            if (nmPerPx > 0)
                SemImageIntrinsicsTags.SetCalibrationTags(pic, nmPerPx, bmp.Width, bmp.Height, "test");
            return pic;
        }

        /// <summary>A grey picture with bright discs of the given radii (px) spread on a grid.</summary>
        public static Bitmap Particles(int w, int h, params int[] radii)
        {
            var bmp = new Bitmap(w, h);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.FromArgb(60, 60, 60));
                int cols = (int)Math.Ceiling(Math.Sqrt(radii.Length));
                for (int i = 0; i < radii.Length; i++)
                {
                    float cx = (i % cols + 0.5f) * w / cols, cy = (i / cols + 0.5f) * h / cols;
                    g.FillEllipse(Brushes.White, cx - radii[i], cy - radii[i], 2 * radii[i], 2 * radii[i]);
                }
            }

            return bmp;
        }

        /// <summary>A microscope-style picture: textured sample above a black footer holding a white bar of barPx and its label.</summary>
        public static Bitmap SemWithFooter(int w, int h, int barPx, string label)
        {
            var bmp = new Bitmap(w, h);
            int footer = h / 6;
            using (var g = Graphics.FromImage(bmp))
            using (var font = new Font(FontFamily.GenericSansSerif, footer * 0.32f, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                g.Clear(Color.FromArgb(110, 110, 110));
                var rnd = new Random(3);
                for (int i = 0; i < 60; i++)
                    g.FillEllipse(Brushes.LightGray, rnd.Next(w), rnd.Next(h - footer), 14, 14);
                g.FillRectangle(Brushes.Black, 0, h - footer, w, footer);
                int x0 = w / 20, y = h - footer / 3;
                g.FillRectangle(Brushes.White, x0, y, barPx, Math.Max(3, footer / 12));
                g.DrawString(label, font, Brushes.White, x0 + barPx / 2f - g.MeasureString(label, font).Width / 2, h - footer + footer * 0.12f);
            }

            return bmp;
        }

        /// <summary>The controls of type T on a form, in the order they were added.</summary>
        public static T[] All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToArray();

        public static Shape[] Measures(Slide slide) =>
            slide.Shapes.Cast<Shape>().Where(s => s.Tags[SemCalibratedMeasureService.TagMeasure] == "1").ToArray();

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }
}
