using System;

namespace EVNERIA.Services
{
    /// <summary>Contexts (bit mask) in which a pinned floating command is shown; stored as int in <see cref="PinnedFloatingCommand.VisibleIn"/>.</summary>
    [Flags]
    internal enum PinnedFloatingVisibleContexts
    {
        None = 0,
        SinglePicture = 1,
        SingleShape = 2,
        SingleText = 4,
        SingleThreeD = 8,
        MultiPictures = 16,
        MultiShapes = 32,
        MultiThreeD = 64,
        Mixed = 128,
        All = 255,
    }
}
