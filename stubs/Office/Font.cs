// Stand-in of PowerPoint's object model (type Font).
using System.Runtime.CompilerServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class Font : ComObject
    {
        void Put(object value, [CallerMemberName] string name = null)
        {
            Set(value, name);
            (Owner as TextFrame)?.Fit();
        }

        public dynamic Parent => Owner;
        public string Name { get => Get("Calibri"); set => Put(value); }
        public string NameFarEast { get => Get("DengXian"); set => Put(value); }
        public string NameAscii { get => Get(Name); set => Put(value); }
        public float Size { get => Get(18f); set => Put(value); }
        public MsoTriState Bold { get => Get(MsoTriState.msoFalse); set => Put(value); }
        public MsoTriState Italic { get => Get(MsoTriState.msoFalse); set => Put(value); }
        public MsoTriState Underline { get => Get(MsoTriState.msoFalse); set => Put(value); }
        public MsoTriState Subscript { get => Get(MsoTriState.msoFalse); set => Put(value); }
        public MsoTriState Superscript { get => Get(MsoTriState.msoFalse); set => Put(value); }
        public ColorFormat Color => Part<ColorFormat>();

        // Sized in the given unit, so the caller's units are points.
        internal System.Drawing.Font ToDrawingFont(System.Drawing.GraphicsUnit unit)
        {
            var style = (Bold == MsoTriState.msoTrue ? System.Drawing.FontStyle.Bold : 0) | (Italic == MsoTriState.msoTrue ? System.Drawing.FontStyle.Italic : 0)
                | (Underline == MsoTriState.msoTrue ? System.Drawing.FontStyle.Underline : 0);
            // Size is clamped to 1 because System.Drawing.Font throws on a size of zero or less;
            // Subscript and Superscript have no FontStyle and are dropped.
            return new System.Drawing.Font(Name, System.Math.Max(1f, Size), style, unit);
        }
    }
}
