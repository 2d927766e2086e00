// Stand-in of PowerPoint's object model (type PpPrintOutputType).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpPrintOutputType
    {
        ppPrintOutputSlides = 1,
        ppPrintOutputTwoSlideHandouts = 2,
        ppPrintOutputThreeSlideHandouts = 3,
        ppPrintOutputSixSlideHandouts = 4,
        ppPrintOutputNotesPages = 5,
        ppPrintOutputOutline = 6,
        ppPrintOutputBuildSlides = 7,
        ppPrintOutputFourSlideHandouts = 8,
        ppPrintOutputNineSlideHandouts = 9,
        ppPrintOutputOneSlideHandouts = 10,
    }
}
