// Stand-in of PowerPoint's object model (type XlAxisGroup).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum XlAxisGroup
    {
        xlPrimary = 1,
        xlSecondary = 2,
    }
}
