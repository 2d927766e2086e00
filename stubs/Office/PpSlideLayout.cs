// Stand-in of PowerPoint's object model (type PpSlideLayout).
namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>
    /// Several of PowerPoint's layouts, such as ppLayoutObject, have no name here.
    /// </summary>
    public enum PpSlideLayout
    {
        ppLayoutMixed = -2,
        ppLayoutTitle = 1,
        ppLayoutText = 2,
        ppLayoutTwoColumnText = 3,
        ppLayoutTable = 4,
        ppLayoutTextAndChart = 5,
        ppLayoutChartAndText = 6,
        ppLayoutOrgchart = 7,
        ppLayoutChart = 8,
        ppLayoutTextAndClipart = 9,
        ppLayoutClipartAndText = 10,
        ppLayoutTitleOnly = 11,
        ppLayoutBlank = 12,
        ppLayoutCustom = 32,
    }
}
