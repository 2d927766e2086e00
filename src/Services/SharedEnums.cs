namespace EVNERIA.Services
{
    /// <summary>Order follows the ribbon export-format drop-down (index 0 = PNG).</summary>
    internal enum SlideCompositeExportFormat
    {
        Png,
        Jpeg,
        Tiff,
        Bmp,
        Gif,
        Emf,
        Wmf,
        Pdf,
        Svg,
    }

    /// <summary>Rank order: Pass &lt; Info &lt; Warn &lt; Fail.</summary>
    internal enum SubmissionPreflightSeverity
    {
        Pass,
        Info,
        Warn,
        Fail,
    }

    /// <summary>Order follows the ribbon sort drop-down.</summary>
    internal enum PictureSortMode
    {
        ByPosition,
        ByName,
    }

    /// <summary>Order follows the ribbon arrange drop-down (index 0 = equal height).</summary>
    internal enum PictureArrangeMode
    {
        UniformHeight,
        UniformWidth,
        OriginalSizeGrid,
        PositionRowFitTotalWidth,
        ContentFrameBorderAlign,
    }

    /// <summary>Order follows the ribbon label-anchor drop-down.</summary>
    internal enum LabelAnchor
    {
        PictureTopLeft,
        PictureTopRight,
        PictureBottomLeft,
        PictureBottomRight,
    }

    /// <summary>
    /// The 13 built-in label templates, in the order of the template drop-down:
    /// (A) (a) (1) 1. A a A) a) 1 1) I I) ①.
    /// </summary>
    internal enum LabelTemplateKind
    {
        UpperParen,
        LowerParen,
        DigitParen,
        DigitDot,
        UpperPlain,
        LowerPlain,
        UpperSuffixParen,
        LowerSuffixParen,
        DigitPlain,
        DigitSuffixParen,
        RomanUpper,
        RomanUpperSuffixParen,
        CircledDigit,
    }

    /// <summary>Index 0 = row then column, 1 = column then row (ribbon and options dialog).</summary>
    internal enum LabelReadingOrder
    {
        RowMajor,
        ColumnMajor,
        TopLeftToBottomRight = RowMajor,
        BottomRightToTopLeft = ColumnMajor,
    }

    /// <summary>打散（默认）或整组插入；Parts / Ignore 为打散的别名。</summary>
    internal enum EmfImportCombineMode
    {
        Separate,
        Group,
        Parts = Separate,
        Ignore = Separate,
    }

    /// <summary>Stored as an int tag; the default (0) is Right.</summary>
    internal enum InsetSidePanelPlacement
    {
        Right,
        Left,
        Above,
        Below,
    }

    /// <summary>Order follows the resolution combo box; the default (0) is high fidelity.</summary>
    internal enum PictureImportDefaultResolution
    {
        HighFidelity,
        Ppi220,
        Ppi150,
        Ppi96,
    }

    internal enum FloatingSelectionCategory
    {
        Unknown,
        SinglePicture,
        SingleShapeNonPicture,
        SingleTextOrMixed,
        SingleThreeD,
        MultiPicturesOnly,
        MultiShapesNoPicture,
        MultiThreeD,
        MixedElements,
    }

    /// <summary>SingleObject / Multiple are the controller's names for SingleFine / MultiBatch.</summary>
    internal enum FloatingPanelPresentationMode
    {
        None,
        SingleFine,
        MultiBatch,
        FixedGeneric,
        SingleObject = SingleFine,
        Multiple = MultiBatch,
    }

    /// <summary>Persisted as int; order follows the domain combo boxes (index 0 = none).</summary>
    internal enum RandomizeDomainKind
    {
        None,
        Rect,
        Ellipse,
        Box,
        Sphere,
        Cylinder,
        Linear,
        Radial,
        Noise,
        ReferenceShape,
    }
}

namespace EVNERIA
{
    /// <summary>「全部顶点」或仅主选区对象（SelectedOnly 为其别名）。</summary>
    internal enum ShapeFilletScope
    {
        AllVertices,
        PrimarySelectionOnly,
        SelectedOnly = PrimarySelectionOnly,
    }
}
