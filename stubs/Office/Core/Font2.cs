// Stand-in of PowerPoint's object model (type Font2).
using Microsoft.Office.Interop.PowerPoint;

namespace Microsoft.Office.Core
{
    public class Font2 : ComObject
    {
        readonly Font font;

        internal Font2(Font font) { this.font = font; Owner = font.Owner; }

        public dynamic Parent => Owner;
        public string Name { get => font.Name; set => font.Name = value; }
        public string NameFarEast { get => font.NameFarEast; set => font.NameFarEast = value; }
        public string NameAscii { get => font.NameAscii; set => font.NameAscii = value; }
        public float Size { get => font.Size; set => font.Size = value; }
        public MsoTriState Bold { get => font.Bold; set => font.Bold = value; }
        public MsoTriState Italic { get => font.Italic; set => font.Italic = value; }
        public MsoTriState Subscript { get => font.Subscript; set => font.Subscript = value; }
        public MsoTriState Superscript { get => font.Superscript; set => font.Superscript = value; }
        public float Spacing { get => font.Props.TryGetValue("Spacing", out var v) ? (float)v : 0f; set => font.Props["Spacing"] = value; }

        // The text's fill colour is the font colour.
        public FillFormat Fill
        {
            get
            {
                // A new fill on each read, so settings other than its colour are lost, unlike
                // PowerPoint.
                var f = new FillFormat { Owner = this };
                f.Props["ForeColor"] = font.Color;
                return f;
            }
        }
    }
}
