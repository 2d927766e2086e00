// Stand-in of PowerPoint's object model (type MsoZOrderCmd).
namespace Microsoft.Office.Core
{
    public enum MsoZOrderCmd
    {
        msoBringToFront = 0,
        msoSendToBack = 1,
        msoBringForward = 2,
        msoSendBackward = 3,
        msoBringInFrontOfText = 4,
        msoSendBehindText = 5,
    }
}
