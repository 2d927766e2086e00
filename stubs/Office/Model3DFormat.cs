// Stand-in of PowerPoint's object model (type Model3DFormat).
namespace Microsoft.Office.Interop.PowerPoint
{
    /// <summary>
    /// Only the three rotations exist here; PowerPoint's Model3DFormat has more members, such as
    /// IncrementRotationX.
    /// </summary>
    public class Model3DFormat : ComObject
    {
        public dynamic Parent => Owner;
        public float RotationX { get => Get(0f); set => Set(value); }
        public float RotationY { get => Get(0f); set => Set(value); }
        public float RotationZ { get => Get(0f); set => Set(value); }
    }
}
