// Stand-in of PowerPoint's object model (type ClipboardContent: what Copy put on PowerPoint's clipboard).
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class ClipboardContent
    {
        const string Format = "PowerPoint Shapes";

        public List<Shape> Shapes;
        public List<Slide> Slides;

        // PowerPoint's copy owns the system clipboard until another program copies something.
        internal static void Claim()
        {
            try { Clipboard.SetData(Format, "1"); } catch { }
        }

        // A picture another program copied, saved as an EMF (vector) or PNG file; null when the clipboard holds PowerPoint's copy or no picture.
        internal static string OtherPicture()
        {
            try
            {
                if (Clipboard.ContainsData(Format)) return null;
                var emf = Clipboard.GetData(DataFormats.EnhancedMetafile);
                var bytes = emf as byte[] ?? (emf is MemoryStream ms ? ms.ToArray() : null);
                if (bytes != null)
                {
                    var emfPath = Path.Combine(Path.GetTempPath(), "clipboard-" + System.Guid.NewGuid().ToString("N") + ".emf");
                    File.WriteAllBytes(emfPath, bytes);
                    return emfPath;
                }
                if (!Clipboard.ContainsImage()) return null;
                var path = Path.Combine(Path.GetTempPath(), "clipboard-" + System.Guid.NewGuid().ToString("N") + ".png");
                using (var img = Clipboard.GetImage()) img.Save(path, ImageFormat.Png);
                return path;
            }
            catch { return null; }
        }
    }
}
