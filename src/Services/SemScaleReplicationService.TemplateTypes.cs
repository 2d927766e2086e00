/*
 * Plain data holders for a SEM scale template: the reference picture and slide ids, that picture's
 * width and height in points, four crop values plus a bottom crop fraction and a flag choosing
 * bitmap cropping at the bottom, and a list of decoration snapshots. Each snapshot records one
 * shape's type, placement, rotation, line, text, font, paragraph and auto-shape fill settings as
 * plain values, so they can be reapplied without keeping the source shape.
 */
using System.Collections.Generic;

namespace EVNERIA.Services
{
    internal static partial class SemScaleReplicationService
    {
        private sealed class SemScaleTemplate
        {
            public int RefPictureId { get; set; }
            public int RefSlideId { get; set; }
            public float RefPicWidthPt { get; set; }
            public float RefPicHeightPt { get; set; }
            public double CropLeft { get; set; }
            public double CropRight { get; set; }
            public double CropTop { get; set; }
            public double CropBottom { get; set; }
            public double BottomCropFraction { get; set; }
            public bool UseBottomBitmapCrop { get; set; }
            /// <summary>
            /// The constructor leaves this list unset, so it stays null until a caller assigns it.
            /// </summary>
            public List<DecorationSnapshot> Decorations { get; set; }

            public SemScaleTemplate()
            {
            }
        }

        private sealed class DecorationSnapshot
        {
            public int ShapeType { get; set; }
            public double RelLeft { get; set; }
            public double RelTop { get; set; }
            public double RelWidth { get; set; }
            public double RelHeight { get; set; }
            public float Rotation { get; set; }
            /// <summary>
            /// Nullable members such as this one can hold null where the other members always carry
            /// a value.
            /// </summary>
            public int? LineForeColorRgb { get; set; }
            public float? LineWeight { get; set; }
            public int LineDashStyle { get; set; }
            public string Text { get; set; }
            public string FontName { get; set; }
            public float FontSize { get; set; }
            public bool FontBold { get; set; }
            public bool FontItalic { get; set; }
            public int FontColorRgb { get; set; }
            public int ParagraphAlign { get; set; }
            public float ParaSpaceBeforePt { get; set; }
            public float ParaSpaceAfterPt { get; set; }
            public int LineSpacingRule { get; set; }
            public float LineSpacing { get; set; }
            public int? AutoShapeType { get; set; }
            public int? FillForeColorRgb { get; set; }
            public bool? LineVisible { get; set; }
            public int? AutoShapeLineForeColorRgb { get; set; }
            public float? AutoShapeLineWeight { get; set; }
        }
    }
}
