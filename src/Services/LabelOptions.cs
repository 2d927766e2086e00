/*
 * Holds the settings for picture labels: font, template, anchor and offsets, fill, numbering and
 * reading order. It has no logic or checks of its own, so any value is accepted as set.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi.Enums;
using PowerPointNetOffice = NetOffice.PowerPointApi.Application;
using msApp = Microsoft.Office.Interop.PowerPoint.Application;
using Office = Microsoft.Office.Core;
using EVNERIA.Services;

namespace EVNERIA.Services
{
    internal sealed class LabelOptions
    {
        public float FontSizePt { get; set; }
        public string FontName { get; set; }
        public LabelTemplateKind Template { get; set; }
        public LabelAnchor Anchor { get; set; }
        /// <summary>
        /// A negative offset paired with a left or top anchor makes LabelGroupBoundsHelper report
        /// an outset of the same size.
        /// </summary>
        public float OffsetYpt { get; set; }
        public float OffsetXpt { get; set; }
        public bool Bold { get; set; }
        public bool Italic { get; set; }
        public bool HasFill { get; set; }
        public int FillColorOleRgb { get; set; }
        public float FillTransparency { get; set; }
        public int StartNumber { get; set; }
        public bool AutoRenumber { get; set; }
        public LabelReadingOrder ReadingOrder { get; set; }
        public int FontColorOleRgb { get; set; }
        public string CustomTemplateId { get; set; }
        public string CustomTemplatePattern { get; set; }
    }
}
