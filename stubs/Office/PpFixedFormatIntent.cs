// Stand-in of PowerPoint's object model (type PpFixedFormatIntent).
namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpFixedFormatIntent
    {
        ppFixedFormatIntentScreen = 1,
        ppFixedFormatIntentPrint = 2,
    }
}
