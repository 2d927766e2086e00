/*
 * Test helpers for the add-in shell. Connected creates a Connect and runs its startup connection
 * against a given application, Disconnect runs the host-shutdown disconnection, Ctl builds a
 * ribbon control that carries only an id, and TempDir creates a new, uniquely named temporary
 * directory. MessageBoxes starts a 40 ms WinForms timer that closes every visible modal form owned
 * by this thread. It records a message box's text, or for any other form the type name and the
 * non-empty texts of all nested controls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi;
using NetOffice.Tools.Native;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Timer = System.Windows.Forms.Timer;

namespace EVNERIA.Tests.Shell
{
    /// <summary>The add-in bound to a stand-in application, ribbon controls, and the stand-in servers' test ports.</summary>
    internal static class ShellKit
    {
        /// <summary>The port of LicenseApiBaseUrl in the test App.config.</summary>
        public const int LicensePort = 18791;

        public static Connect Connected(Application app)
        {
            var connect = new Connect();
            // OnConnection and OnDisconnection take the custom array by ref, so an empty array is
            // passed for it.
            Array custom = new object[0];
            connect.OnConnection(app, NetOffice.Tools.Native.ext_ConnectMode.ext_cm_Startup, null, ref custom);
            return connect;
        }

        public static void Disconnect(Connect connect)
        {
            Array custom = new object[0];
            connect.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
        }

        public static IRibbonControl Ctl(string id) => new PowerPointHost.RibbonControl(id, null, null);

        public static string TempDir()
        {
            // The "N" format gives 32 hex digits with no hyphens, so every call gets its own
            // directory; nothing here deletes it.
            string dir = Path.Combine(Path.GetTempPath(), "evneria-shell-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Closes every modal window the code shows on this thread and keeps its text (a message box's text, or a form's type and labels).</summary>
    internal sealed class MessageBoxes : IDisposable
    {
        private readonly Timer _timer = new Timer { Interval = 40 };
        public readonly List<string> Texts = new List<string>();

        public MessageBoxes()
        {
            _timer.Tick += (_, __) =>
            {
                // The InvokeRequired check limits this to forms whose handles belong to the
                // timer's thread, so Close is never called on a form owned by another thread.
                foreach (Form f in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal && f.Visible && !f.InvokeRequired).ToList())
                {
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    // Every form is closed rather than accepted; closing a modal form makes its
                    // ShowDialog return DialogResult.Cancel.
                    Texts.Add(text != null ? (string)text.GetValue(f) : f.GetType().Name + ": " + string.Join(" | ", Labels(f)));
                    f.Close();
                }
            };
            _timer.Start();
        }

        /// <summary>
        /// Depth-first, a control's text comes before its children's texts, and empty texts are
        /// dropped.
        /// </summary>
        private static IEnumerable<string> Labels(Control c) =>
            c.Controls.Cast<Control>().SelectMany(x => new[] { x.Text }.Concat(Labels(x))).Where(t => !string.IsNullOrEmpty(t));

        public void Dispose()
        {
            _timer.Stop();
            _timer.Dispose();
        }
    }
}
