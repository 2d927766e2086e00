namespace EVNERIA.Services
{
    internal enum ArrangeStructureTemplateKind
    {
        Unknown,
        GridEqual,
        OnePlusThree,
        GridPlusFooter,
        LeftPillarPartnersPlusBottom,
        RightPillarPartnersPlusBottom,
        StackedBands,
        VaryingRows,
        RowsIrregular,
        SpanGrid,
    }

    /// <summary>The span-grid and full-bleed-band names are aliases of the roles the readers check.</summary>
    internal enum ArrangeFigureRole
    {
        Normal,
        FullBleedHeader,
        FullBleedFooter,
        SidePillar,
        SpanRow,
        GridCell = Normal,
        DominantPanel = SpanRow,
        TitleHeader = FullBleedHeader,
        FooterStrip = FullBleedFooter,
    }

    /// <summary>Every band that is not a side-pillar block is read as one row band.</summary>
    internal enum ArrangeLayoutBandKind
    {
        Row,
        SidePillarBlock,
        FullBleedRow = Row,
        FullWidth = Row,
        SplitBand = Row,
    }

    internal enum ArrangeSidePillarSlot
    {
        Left,
        Right,
        Center,
    }

    /// <summary>Order follows the anchor combo box of the inset dialog (index 0 = top right).</summary>
    internal enum InsetFigureAnchor
    {
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft,
        CenterFloat,
    }

    /// <summary>Order follows the connector combo box of the local-magnify window.</summary>
    internal enum LocalMagnifyConnectorStyle
    {
        SingleLine,
        DoubleLine,
        Concave,
        None,
    }

    internal enum InsetFigureOptionsFormMode
    {
        Create,
        DefaultStyle,
        SelectedGroupStyle,
    }

    internal enum BlankSlideLayoutMode
    {
        ApplyToCurrent,
        InsertAfterCurrent,
    }
}
