/*
 * Helpers for PowerPoint tests that add filled rectangles to the active slide, select shapes and
 * read the selection or all shapes back, read private fields by reflection, and gather nested
 * WinForms controls of one type. ModalOk starts a 40 ms WinForms timer when it is created and
 * stops it on Dispose. While it runs, the timer closes message boxes and records their text, and
 * it clicks the accept button of any other visible modal form, so that code under test which shows
 * dialogs can finish. The timer ticks only while the thread pumps messages, and a modal dialog's
 * own loop does that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;
using Application = Microsoft.Office.Interop.PowerPoint.Application;

namespace EVNERIA.Tests.ShapeTools
{
    internal static class ShapeToolsKit
    {
        /// <summary>
        /// The shape is added to whichever slide TestSlide.Of returns, which is the slide in the
        /// active window's view.
        /// </summary>
        public static Shape Rect(Application app, float l, float t, float w, float h, int rgb = 0x0000FF)
        {
            var s = TestSlide.Of(app).Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, l, t, w, h);
            s.Fill.ForeColor.RGB = rgb;
            return s;
        }

        public static void Select(Application app, params Shape[] shapes) => app.ActiveWindow.Selection.SelectShapes(shapes, true);

        public static List<Shape> Selected(Application app)
        {
            var sel = app.ActiveWindow.Selection;
            // Anything other than a shape selection, such as no selection or selected text, gives
            // an empty list rather than null, so callers can count it directly.
            if (sel.Type != PpSelectionType.ppSelectionShapes) return new List<Shape>();
            // When shapes inside a group are selected, ChildShapeRange holds them; otherwise the
            // top-level ShapeRange is used.
            return (sel.HasChildShapeRange ? sel.ChildShapeRange : sel.ShapeRange).Cast<Shape>().ToList();
        }

        public static Shape[] Shapes(Application app) => TestSlide.Of(app).Shapes.Cast<Shape>().ToArray();

        /// <summary>
        /// GetField returns null for an unknown name, which makes GetValue throw
        /// NullReferenceException; a field of another type makes the cast throw
        /// InvalidCastException.
        /// </summary>
        public static T Field<T>(object o, string name) =>
            (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

        /// <summary>
        /// Walks depth-first: each child, if it is a T, comes before its own descendants; root
        /// itself is never included.
        /// </summary>
        public static T[] All<T>(Control root) where T : Control =>
            root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c))).ToArray();
    }

    /// <summary>While alive, confirms each modal form the code shows (its accept button) and closes and records message boxes.</summary>
    internal sealed class ModalOk : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 40 };
        public readonly List<string> Messages = new List<string>();

        public ModalOk(Action<Form> setUp = null)
        {
            _timer.Tick += (_, __) =>
            {
                // The open forms are snapshotted with ToList because closing a form changes
                // OpenForms while it is being enumerated.
                foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible).ToList())
                {
                    // A form with a private msgbox_text field counts as a message box, so its text
                    // is recorded and it is closed without clicking anything.
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null)
                    {
                        Messages.Add((string)text.GetValue(f));
                        f.Close();
                        continue;
                    }
                    // setUp runs on every tick while the form stays open, so it may run more than
                    // once; a form without an AcceptButton is never closed here.
                    setUp?.Invoke(f);
                    (f.AcceptButton as Button)?.PerformClick();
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
