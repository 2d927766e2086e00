// Stand-in of PowerPoint's object model (type SoftEdgeFormat).
namespace Microsoft.Office.Core
{
    public class SoftEdgeFormat : Microsoft.Office.Interop.PowerPoint.ComObject
    {
        public dynamic Parent => Owner;
        public MsoSoftEdgeType Type { get => Get(MsoSoftEdgeType.msoSoftEdgeTypeNone); set => Set(value); }
        public float Radius { get => Get(0f); set => Set(value); }
    }
}
