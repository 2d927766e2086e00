// Stand-in of PowerPoint's object model (type MsoConnectorType).
namespace Microsoft.Office.Core
{
    public enum MsoConnectorType
    {
        msoConnectorTypeMixed = -2,
        msoConnectorStraight = 1,
        msoConnectorElbow = 2,
        msoConnectorCurve = 3,
    }
}
