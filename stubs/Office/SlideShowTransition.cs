// Stand-in of PowerPoint's object model (type SlideShowTransition).
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public class SlideShowTransition : ComObject
    {
        public dynamic Parent => Owner;
        public MsoTriState AdvanceOnClick { get => Get(MsoTriState.msoTrue); set => Set(value); }
        public MsoTriState AdvanceOnTime { get => Get(MsoTriState.msoFalse); set => Set(value); }
        public float AdvanceTime { get => Get(0f); set => Set(value); }
        public MsoTriState Hidden { get => Get(MsoTriState.msoFalse); set => Set(value); }
    }
}
