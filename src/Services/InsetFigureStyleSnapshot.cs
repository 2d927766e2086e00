/*
 * Serializable store of default inset styling: dashed-line weight, dash style and color, plus the
 * local magnify sample, connector and side-panel layout. InsetFigureUserOptions converts to and
 * from it, with OmitDashedBox stored as the inverse of DrawDashedBox.
 */
using System.Runtime.Serialization;

namespace EVNERIA.Services
{
    /// <summary>插图样式快照。</summary>
    [DataContract]
    internal sealed class InsetFigureStyleSnapshot
    {
        /// <summary>
        /// The initializers supply the defaults of a newly constructed snapshot, which
        /// InsetDecorLineStyle and InsetFigureUserOptions use whenever they receive null.
        /// DataContractSerializer does not run initializers when it creates an instance, so a
        /// member missing from stored data would come back as zero or false.
        /// </summary>
        [DataMember] public float LineWeightPt { get; set; } = 0.9f;
        [DataMember] public int MsoLineDashStyle { get; set; } = 2;
        /// <summary>
        /// OLE RGB packing: red in the low byte, green in the next byte and blue in the byte after
        /// that. All three channels are 255 here.
        /// </summary>
        [DataMember] public int LineColorOleRgb { get; set; } = (255 & 0xFF) | ((255 & 0xFF) << 8) | ((255 & 0xFF) << 16);
        /// <summary>
        /// No initializer, so the anchor starts at its enum's zero value; SidePanelPlacement below
        /// does the same.
        /// </summary>
        [DataMember] public InsetFigureAnchor DefaultAnchor { get; set; }
        [DataMember] public float DefaultMarginPt { get; set; } = 8f;
        [DataMember] public float DefaultInsetSizeRatio { get; set; } = 0.28f;
        [DataMember] public bool OmitDashedBox { get; set; }
        [DataMember] public float LocalSampleCenterXPercent { get; set; } = 80f;
        [DataMember] public float LocalSampleCenterYPercent { get; set; } = 20f;
        [DataMember] public float LocalSampleRadiusPercent { get; set; } = 15f;
        [DataMember] public bool LocalSampleUseCircle { get; set; } = true;
        [DataMember] public float LocalMagnifyOuterScalePercent { get; set; } = 450f;
        [DataMember] public float LocalMagnifyDirectionDeg { get; set; } = 45f;
        [DataMember] public float LocalMagnifyDistancePt { get; set; } = 80f;
        [DataMember] public LocalMagnifyConnectorStyle LocalConnectorStyle { get; set; } = LocalMagnifyConnectorStyle.Concave;
        [DataMember] public float LocalConcaveSmallOpenDeg { get; set; } = 180f;
        [DataMember] public float LocalConcaveLargeOpenDeg { get; set; } = 180f;
        [DataMember] public float LocalConcaveIntensityPercent { get; set; } = 35f;
        /// <summary>
        /// Red 208, green 138 and blue 91, in the same OLE RGB packing.
        /// </summary>
        [DataMember] public int LocalConcaveFillOleRgb { get; set; } = (208 | (138 << 8) | (91 << 16));
        [DataMember] public float LocalConcaveFillOpacityPercent { get; set; } = 85f;
        [DataMember] public bool LocalMagnifySchematicMode { get; set; }
        [DataMember] public bool LocalMagnifyAddScaleBar { get; set; } = true;
        [DataMember] public int LocalSampleFillOleRgb { get; set; } = (255 & 0xFF) | ((255 & 0xFF) << 8) | ((255 & 0xFF) << 16);
        [DataMember] public float LocalSampleFillOpacityPercent { get; set; } = 80f;
        [DataMember] public bool LocalMagnifyUseCircle { get; set; } = true;
        [DataMember] public float LocalMagnifyRectWidthPercent { get; set; } = 100f;
        [DataMember] public float LocalMagnifyRectHeightPercent { get; set; } = 100f;
        [DataMember] public float LocalMagnifyCornerRadiusPercent { get; set; } = 22f;
        [DataMember] public float LocalMagnifyInnerImageScalePercent { get; set; } = 100f;
        [DataMember] public bool LocalMagnifySameSizeAsMainRight { get; set; }
        [DataMember] public InsetSidePanelPlacement SidePanelPlacement { get; set; }
        [DataMember] public float SidePanelGapMm { get; set; } = 1.5f;
        [DataMember] public bool SidePanelGapUseJournal { get; set; }
        [DataMember] public bool SidePanelFitToJournalColumn { get; set; }
    }
}
