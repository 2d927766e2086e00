/*
 * Helpers for the 3D tests. AddBox puts an extruded rectangle on a slide, and Select builds a
 * selection of several shapes. DialogDriver polls the open forms on a timer and passes each new
 * visible modal form to a callback until it is disposed.
 */
using System.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Shape3D
{
    internal static class Shape3DTestKit
    {
        /// <summary>A rectangle with 3D switched on (depth, rotation) as PowerPoint's format pane would leave it.</summary>
        public static Shape AddBox(Slide slide, float left, float top, float w = 80, float h = 60, float depth = 20)
        {
            var s = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, left, top, w, h);
            s.ThreeD.Visible = MsoTriState.msoTrue;
            s.ThreeD.Depth = depth;
            return s;
        }

        public static void Select(params Shape[] shapes)
        {
            // The first call replaces the selection and the rest extend it; an empty array throws
            // on shapes[0].
            shapes[0].Select();
            foreach (var s in shapes.Skip(1))
                s.Select(MsoTriState.msoFalse);
        }
    }
}

namespace EVNERIA.Tests.Shape3D
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;

    /// <summary>While alive, hands each modal form a job opens to <c>answer</c> (which presses its buttons).</summary>
    internal sealed class DialogDriver : IDisposable
    {
        /// <summary>
        /// A WinForms timer ticks on the UI thread, so answers only run while that thread pumps
        /// messages, such as inside a modal dialog's loop.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 40 };
        public readonly List<string> Seen = new List<string>();

        public DialogDriver(Action<Form> answer)
        {
            _timer.Tick += (_, __) =>
            {
                // The forms are copied to a list first, because answering may close a form and
                // change OpenForms.
                foreach (Form f in System.Linq.Enumerable.ToList(System.Linq.Enumerable.Cast<Form>(Application.OpenForms)))
                {
                    // Forms are keyed by caption, so a second dialog with a title already seen is
                    // never answered.
                    if (!f.Modal || !f.Visible || Seen.Contains(f.Text)) continue;
                    Seen.Add(f.Text);
                    answer(f);
                }
            };
            _timer.Start();
        }

        public static T Find<T>(Control root, Func<T, bool> match) where T : Control
        {
            // The search is depth-first and returns the first match in Controls order, or null
            // when nothing matches.
            foreach (Control c in root.Controls)
            {
                if (c is T t && match(t)) return t;
                var inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
