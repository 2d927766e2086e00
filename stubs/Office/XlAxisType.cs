// Stand-in of PowerPoint's object model (type XlAxisType).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum XlAxisType
    {
        xlCategory = 1,
        xlValue = 2,
        xlSeriesAxis = 3,
    }
}
