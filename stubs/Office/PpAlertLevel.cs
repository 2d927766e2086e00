// Stand-in of PowerPoint's object model (type PpAlertLevel).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpAlertLevel
    {
        ppAlertsNone = 1,
        ppAlertsAll = 2,
    }
}
