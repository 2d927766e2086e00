// Stand-in of PowerPoint's object model (type _Application).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class _Application : ComObject
    {
        internal List<Presentation> presentations = new List<Presentation>();
        internal List<DocumentWindow> windows = new List<DocumentWindow>();
        internal DocumentWindow active;

        internal _Application() { }

        ClipboardContent clipboard;
        public ClipboardContent Clipboard { get => clipboard; set { clipboard = value; ClipboardContent.Claim(); } }

        public Application Application => (Application)this;
        public string Name => "Microsoft PowerPoint";
        public string Version => "16.0";
        /// <summary>
        /// Path gives the host program's own folder here, where PowerPoint gives the folder it is
        /// installed in.
        /// </summary>
        public string Path => AppDomain.CurrentDomain.BaseDirectory;
        public CommandBars CommandBars => new CommandBars((Application)this);
        public string Caption { get => Get("PowerPoint"); set => Set(value); }
        public Presentations Presentations => new Presentations((Application)this);
        public DocumentWindows Windows => new DocumentWindows(windows);
        public DocumentWindow ActiveWindow => active ?? throw new COMException("Application.ActiveWindow : No windows are open.");
        public Presentation ActivePresentation => active?.Presentation ?? throw new COMException("Application.ActivePresentation : No presentation is open.");
        public MsoTriState Visible { get => Get(MsoTriState.msoTrue); set => Set(value); }
        public PpWindowState WindowState { get => Get(PpWindowState.ppWindowMaximized); set => Set(value); }
        public PpAlertLevel DisplayAlerts { get => Get(PpAlertLevel.ppAlertsAll); set => Set(value); }
        public bool ScreenUpdating { get => Get(true); set => Set(value); }
        public int HWND { get => Get(0); set => Set(value); }

        /// <summary>
        /// Activate brings no window forward and StartNewUndoEntry opens no undo entry here, since
        /// both bodies are empty.
        /// </summary>
        public void Activate() { }
        public void StartNewUndoEntry() { }
        public void Quit() { foreach (var p in presentations.ToList()) p.Close(); }

        internal DocumentWindow OpenWindow(Presentation p)
        {
            var w = new DocumentWindow((Application)this, p);
            windows.Add(w);
            ActivateWindow(w);
            return w;
        }

        internal void ActivateWindow(DocumentWindow w)
        {
            active = w;
            ((Application)this).OnWindowActivate(w.Presentation, w);
        }
    }
}
