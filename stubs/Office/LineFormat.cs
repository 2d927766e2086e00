// Stand-in of PowerPoint's object model (type LineFormat).
using System;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class LineFormat : ComObject
    {
        public dynamic Parent => Owner;
        public MsoTriState Visible { get => Get(MsoTriState.msoTrue); set => Set(value); }
        public ColorFormat ForeColor => Part<ColorFormat>();
        public ColorFormat BackColor => Part<ColorFormat>();
        public float Weight { get => Get(Owner is Shape s && s.type == MsoShapeType.msoLine ? 0.5f : 1f); set => Set(value); }
        public float Transparency { get => Get(0f); set => Set(value); }
        public MsoLineDashStyle DashStyle { get => Get(MsoLineDashStyle.msoLineSolid); set => Set(value); }
        public MsoLineStyle Style { get => Get(MsoLineStyle.msoLineSingle); set => Set(value); }
        public MsoArrowheadStyle BeginArrowheadStyle { get => Get(MsoArrowheadStyle.msoArrowheadNone); set => Set(value); }
        public MsoArrowheadLength BeginArrowheadLength { get => Get(MsoArrowheadLength.msoArrowheadLengthMedium); set => Set(value); }
        public MsoArrowheadWidth BeginArrowheadWidth { get => Get(MsoArrowheadWidth.msoArrowheadWidthMedium); set => Set(value); }
        public MsoArrowheadStyle EndArrowheadStyle { get => Get(MsoArrowheadStyle.msoArrowheadNone); set => Set(value); }
        public MsoArrowheadLength EndArrowheadLength { get => Get(MsoArrowheadLength.msoArrowheadLengthMedium); set => Set(value); }
        public MsoArrowheadWidth EndArrowheadWidth { get => Get(MsoArrowheadWidth.msoArrowheadWidthMedium); set => Set(value); }

        // PowerPoint's LineFormat has no end points; the add-in reads them in try blocks and falls back to the shape's box.
        public float BeginX => throw new MissingMemberException("LineFormat", "BeginX");
        public float BeginY => throw new MissingMemberException("LineFormat", "BeginY");
        public float EndX => throw new MissingMemberException("LineFormat", "EndX");
        public float EndY => throw new MissingMemberException("LineFormat", "EndY");
    }
}
