// Stand-in of PowerPoint's object model (type _Presentation).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class _Presentation : ComObject
    {
        internal Application app;
        internal List<Slide> slides = new List<Slide>();
        internal DocumentWindow window;
        internal int NextSlideId = 256;
        internal string path;
        internal Tags tags = new Tags();
        internal Master master;
        internal CustomXMLParts xmlParts = new CustomXMLParts();

        internal _Presentation() { }

        public Application Application => app;
        public dynamic Parent => app;
        public Slides Slides => new Slides((Presentation)this);
        public PageSetup PageSetup => Part<PageSetup>();
        public PrintOptions PrintOptions => Part<PrintOptions>();
        public Master SlideMaster => master ?? (master = new Master((Presentation)this));
        public Tags Tags => tags;
        public CustomXMLParts CustomXMLParts => xmlParts;
        public DocumentProperties CustomDocumentProperties => Part<DocumentProperties>();
        public string FullName => path ?? Name;
        public string Name => path != null ? System.IO.Path.GetFileName(path) : "Presentation" + (app.presentations.IndexOf((Presentation)this) + 1);
        public string Path => path != null ? System.IO.Path.GetDirectoryName(path) : "";
        public MsoTriState Saved { get => Get(MsoTriState.msoFalse); set => Set(value); }
        public MsoTriState ReadOnly { get => Get(MsoTriState.msoFalse); set => Set(value); }
        public DocumentWindows Windows => new DocumentWindows(window != null ? new[] { window } : new DocumentWindow[0]);

        internal DocumentWindow NewWindow() => window ?? (window = app.OpenWindow((Presentation)this));

        public void Save()
        {
            if (path == null) throw new System.Runtime.InteropServices.COMException("Presentation.Save : the presentation has not been saved yet; use SaveAs.");
            PresentationFile.Write((Presentation)this, path);
            Saved = MsoTriState.msoTrue;
        }

        /// <summary>
        /// Every FileFormat other than ppSaveAsPDF is written the same way through
        /// PresentationFile.Write, and EmbedTrueTypeFonts is ignored, whereas PowerPoint saves in
        /// the format asked for.
        /// </summary>
        public void SaveAs(string FileName, PpSaveAsFileType FileFormat = PpSaveAsFileType.ppSaveAsDefault, MsoTriState EmbedTrueTypeFonts = MsoTriState.msoTriStateMixed)
        {
            if (FileFormat == PpSaveAsFileType.ppSaveAsPDF) { ExportAsFixedFormat(FileName, PpFixedFormatType.ppFixedFormatTypePDF); return; }
            path = System.IO.Path.GetFullPath(FileName);
            Save();
        }


        public void Close()
        {
            window?.Closed();
            window = null;
            app.presentations.Remove((Presentation)this);
        }

        public void ExportAsFixedFormat(string Path, PpFixedFormatType FixedFormatType, PpFixedFormatIntent Intent = PpFixedFormatIntent.ppFixedFormatIntentPrint, MsoTriState FrameSlides = MsoTriState.msoFalse,
            PpPrintHandoutOrder HandoutOrder = PpPrintHandoutOrder.ppPrintHandoutVerticalFirst, PpPrintOutputType OutputType = PpPrintOutputType.ppPrintOutputSlides, MsoTriState PrintHiddenSlides = MsoTriState.msoFalse,
            object PrintRange = null, int RangeType = 1, string SlideShowName = "", bool IncludeDocProperties = false, bool KeepIRMSettings = true, bool DocStructureTags = true, bool BitmapMissingFonts = true, bool UseISO19005_1 = false, object ExternalExporter = null)
        {
            // XPS export throws here though PowerPoint supports it, and every option but RangeType
            // and PrintRange is ignored, so hidden slides, handouts and slide frames make no
            // difference to the file.
            if (FixedFormatType != PpFixedFormatType.ppFixedFormatTypePDF) throw new System.Runtime.InteropServices.COMException("Only PDF export is available.");
            // RangeType 4 (ppPrintSlideRange) prints the slides PrintRange names.
            var r = RangeType == 4 ? PrintRange as PrintRange : null;
            SlideRenderer.SavePdf(r == null ? slides : slides.Where(s => s.SlideIndex >= r.Start && s.SlideIndex <= r.End).ToList(), Path);
        }
    }
}
