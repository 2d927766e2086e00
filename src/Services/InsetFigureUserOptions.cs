/*
 * Holds the inset settings the user picks and maps them onto InsetFigureStyleSnapshot in both
 * directions. Most members share the snapshot's name and default. The exceptions are Anchor,
 * EdgeMarginPt and InsetToMainShortEdgeRatio, which map to the snapshot's Default* members, and
 * the Decor* line members, which map to Line* and MsoLineDashStyle. DrawDashedBox is also an
 * exception, stored inverted as OmitDashedBox. FromSnapshot accepts null, and the side-panel gap
 * is the one value it adjusts on the way.
 */
using System.Runtime.Serialization;

namespace EVNERIA.Services
{
    /// <summary>用户选择的插图选项。</summary>
    [DataContract]
    internal sealed class InsetFigureUserOptions
    {
        /// <summary>
        /// No initializer, so Anchor starts at its enum's zero value. Every default in this class
        /// equals the matching snapshot default, so new InsetFigureUserOptions() and
        /// FromSnapshot(null) produce the same values.
        /// </summary>
        [DataMember] public InsetFigureAnchor Anchor { get; set; }
        [DataMember] public float EdgeMarginPt { get; set; } = 8f;
        [DataMember] public float InsetToMainShortEdgeRatio { get; set; } = 0.28f;
        /// <summary>
        /// These three members feed InsetDecorLineStyle.FromOptions, which copies them unchanged
        /// into the decor line style.
        /// </summary>
        [DataMember] public float DecorLineWeightPt { get; set; } = 0.9f;
        [DataMember] public int DecorDashStyle { get; set; } = 2;
        [DataMember] public int DecorLineColorOleRgb { get; set; } = (255 & 0xFF) | ((255 & 0xFF) << 8) | ((255 & 0xFF) << 16);
        /// <summary>
        /// True by default. The snapshot stores the opposite flag, so DrawDashedBox = true becomes
        /// OmitDashedBox = false, and the reverse on the way back.
        /// </summary>
        [DataMember] public bool DrawDashedBox { get; set; } = true;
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
        [DataMember] public int LocalConcaveFillOleRgb { get; set; } = (208 | (138 << 8) | (91 << 16));
        [DataMember] public float LocalConcaveFillOpacityPercent { get; set; } = 85f;
        [DataMember] public bool LocalMagnifySchematicMode { get; set; }
        [DataMember] public bool LocalMagnifyAddScaleBar { get; set; } = true;
        /// <summary>
        /// Uses the same three 255 channels as DecorLineColorOleRgb, with red in the low byte.
        /// </summary>
        [DataMember] public int LocalSampleFillOleRgb { get; set; } = (255 & 0xFF) | ((255 & 0xFF) << 8) | ((255 & 0xFF) << 16);
        [DataMember] public float LocalSampleFillOpacityPercent { get; set; } = 80f;
        [DataMember] public bool LocalMagnifyUseCircle { get; set; } = true;
        [DataMember] public float LocalMagnifyRectWidthPercent { get; set; } = 100f;
        [DataMember] public float LocalMagnifyRectHeightPercent { get; set; } = 100f;
        [DataMember] public float LocalMagnifyCornerRadiusPercent { get; set; } = 22f;
        [DataMember] public float LocalMagnifyInnerImageScalePercent { get; set; } = 100f;
        [DataMember] public bool LocalMagnifySameSizeAsMainRight { get; set; }
        [DataMember] public InsetSidePanelPlacement SidePanelPlacement { get; set; }
        /// <summary>
        /// ToStyleSnapshot writes this value unchanged, but FromSnapshot replaces small gaps. A gap
        /// of 0 set here therefore comes back as 1.5 after a round trip.
        /// </summary>
        [DataMember] public float SidePanelGapMm { get; set; } = 1.5f;
        [DataMember] public bool SidePanelGapUseJournal { get; set; }
        [DataMember] public bool SidePanelFitToJournalColumn { get; set; }

        /// <summary>由样式快照创建选项。</summary>
        internal static InsetFigureUserOptions FromSnapshot(InsetFigureStyleSnapshot snapshot)
        {
            // A null snapshot becomes a fresh one, so the result then carries the snapshot's
            // defaults.
            InsetFigureStyleSnapshot s = snapshot ?? new InsetFigureStyleSnapshot();
            // A stored SidePanelGapMm of 0 or 0.005 yields 1.5, while 0.5 is kept. Every other
            // member is copied as is, except DrawDashedBox, which is set to !OmitDashedBox.
            return new InsetFigureUserOptions
            {
                Anchor = s.DefaultAnchor,
                EdgeMarginPt = s.DefaultMarginPt,
                InsetToMainShortEdgeRatio = s.DefaultInsetSizeRatio,
                DecorLineWeightPt = s.LineWeightPt,
                DecorDashStyle = s.MsoLineDashStyle,
                DecorLineColorOleRgb = s.LineColorOleRgb,
                DrawDashedBox = !s.OmitDashedBox,
                LocalSampleCenterXPercent = s.LocalSampleCenterXPercent,
                LocalSampleCenterYPercent = s.LocalSampleCenterYPercent,
                LocalSampleRadiusPercent = s.LocalSampleRadiusPercent,
                LocalSampleUseCircle = s.LocalSampleUseCircle,
                LocalMagnifyOuterScalePercent = s.LocalMagnifyOuterScalePercent,
                LocalMagnifyDirectionDeg = s.LocalMagnifyDirectionDeg,
                LocalMagnifyDistancePt = s.LocalMagnifyDistancePt,
                LocalConnectorStyle = s.LocalConnectorStyle,
                LocalConcaveSmallOpenDeg = s.LocalConcaveSmallOpenDeg,
                LocalConcaveLargeOpenDeg = s.LocalConcaveLargeOpenDeg,
                LocalConcaveIntensityPercent = s.LocalConcaveIntensityPercent,
                LocalConcaveFillOleRgb = s.LocalConcaveFillOleRgb,
                LocalConcaveFillOpacityPercent = s.LocalConcaveFillOpacityPercent,
                LocalMagnifySchematicMode = s.LocalMagnifySchematicMode,
                LocalMagnifyAddScaleBar = s.LocalMagnifyAddScaleBar,
                LocalSampleFillOleRgb = s.LocalSampleFillOleRgb,
                LocalSampleFillOpacityPercent = s.LocalSampleFillOpacityPercent,
                LocalMagnifyUseCircle = s.LocalMagnifyUseCircle,
                LocalMagnifyRectWidthPercent = s.LocalMagnifyRectWidthPercent,
                LocalMagnifyRectHeightPercent = s.LocalMagnifyRectHeightPercent,
                LocalMagnifyCornerRadiusPercent = s.LocalMagnifyCornerRadiusPercent,
                LocalMagnifyInnerImageScalePercent = s.LocalMagnifyInnerImageScalePercent,
                LocalMagnifySameSizeAsMainRight = s.LocalMagnifySameSizeAsMainRight,
                SidePanelPlacement = s.SidePanelPlacement,
                SidePanelGapMm = s.SidePanelGapMm > 0.01f ? s.SidePanelGapMm : 1.5f,
                SidePanelGapUseJournal = s.SidePanelGapUseJournal,
                SidePanelFitToJournalColumn = s.SidePanelFitToJournalColumn
            };
        }

        /// <summary>转换为样式快照。</summary>
        internal InsetFigureStyleSnapshot ToStyleSnapshot()
        {
            // A plain copy with no clamping; the only transformed member is OmitDashedBox =
            // !DrawDashedBox. FromSnapshot(options.ToStyleSnapshot()) therefore reproduces
            // options, except for a side-panel gap of 0.01 mm or less.
            return new InsetFigureStyleSnapshot
            {
                LineWeightPt = DecorLineWeightPt,
                MsoLineDashStyle = DecorDashStyle,
                LineColorOleRgb = DecorLineColorOleRgb,
                DefaultAnchor = Anchor,
                DefaultMarginPt = EdgeMarginPt,
                DefaultInsetSizeRatio = InsetToMainShortEdgeRatio,
                OmitDashedBox = !DrawDashedBox,
                LocalSampleCenterXPercent = LocalSampleCenterXPercent,
                LocalSampleCenterYPercent = LocalSampleCenterYPercent,
                LocalSampleRadiusPercent = LocalSampleRadiusPercent,
                LocalSampleUseCircle = LocalSampleUseCircle,
                LocalMagnifyOuterScalePercent = LocalMagnifyOuterScalePercent,
                LocalMagnifyDirectionDeg = LocalMagnifyDirectionDeg,
                LocalMagnifyDistancePt = LocalMagnifyDistancePt,
                LocalConnectorStyle = LocalConnectorStyle,
                LocalConcaveSmallOpenDeg = LocalConcaveSmallOpenDeg,
                LocalConcaveLargeOpenDeg = LocalConcaveLargeOpenDeg,
                LocalConcaveIntensityPercent = LocalConcaveIntensityPercent,
                LocalConcaveFillOleRgb = LocalConcaveFillOleRgb,
                LocalConcaveFillOpacityPercent = LocalConcaveFillOpacityPercent,
                LocalMagnifySchematicMode = LocalMagnifySchematicMode,
                LocalMagnifyAddScaleBar = LocalMagnifyAddScaleBar,
                LocalSampleFillOleRgb = LocalSampleFillOleRgb,
                LocalSampleFillOpacityPercent = LocalSampleFillOpacityPercent,
                LocalMagnifyUseCircle = LocalMagnifyUseCircle,
                LocalMagnifyRectWidthPercent = LocalMagnifyRectWidthPercent,
                LocalMagnifyRectHeightPercent = LocalMagnifyRectHeightPercent,
                LocalMagnifyCornerRadiusPercent = LocalMagnifyCornerRadiusPercent,
                LocalMagnifyInnerImageScalePercent = LocalMagnifyInnerImageScalePercent,
                LocalMagnifySameSizeAsMainRight = LocalMagnifySameSizeAsMainRight,
                SidePanelPlacement = SidePanelPlacement,
                SidePanelGapMm = SidePanelGapMm,
                SidePanelGapUseJournal = SidePanelGapUseJournal,
                SidePanelFitToJournalColumn = SidePanelFitToJournalColumn
            };
        }
    }
}
