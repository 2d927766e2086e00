// Stand-in of PowerPoint's object model (type PointsToPixels: how the host window maps slide points to screen pixels).
namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate int PointsToPixels(float points, bool horizontal);
}
