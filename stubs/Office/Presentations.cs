// Stand-in of PowerPoint's object model (type Presentations).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Presentations : ComObject, IEnumerable
    {
        readonly Application app;

        internal Presentations(Application app) { this.app = app; Owner = app; }

        public Application Application => app;
        public dynamic Parent => app;
        public int Count => app.presentations.Count;
        /// <summary>
        /// An unknown name or index throws InvalidOperationException or
        /// ArgumentOutOfRangeException, not PowerPoint's COMException.
        /// </summary>
        public Presentation Item(object Index) => Index is string n ? app.presentations.First(p => p.Name == n || p.FullName == n) : app.presentations[Convert.ToInt32(Index) - 1];
        [IndexerName("_Default")] public Presentation this[object Index] => Item(Index);
        public IEnumerator GetEnumerator() => app.presentations.ToList().GetEnumerator();

        public Presentation Add(MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            var p = new Presentation { app = app };
            app.presentations.Add(p);
            if (WithWindow != MsoTriState.msoFalse) p.NewWindow();
            app.OnNewPresentation(p);
            return p;
        }

        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse, MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            // Loads only the XML that PresentationFile writes, not a PowerPoint file.
            var p = PresentationFile.Read(FileName, app);
            if (Untitled == MsoTriState.msoTrue) p.path = null;
            p.ReadOnly = ReadOnly;
            app.presentations.Add(p);
            if (WithWindow != MsoTriState.msoFalse) p.NewWindow();
            app.OnPresentationOpen(p);
            return p;
        }
    }
}
