/*
 * Size-decay curves and tool modes for the spiral feature. Linear and RodChain are the zero
 * defaults.
 */
namespace EVNERIA.Services.Spiral
{
    internal enum SpiralSizeDecayKind
    {
        Linear,
        Power,
    }

    internal enum SpiralToolMode
    {
        RodChain,
        SweepSelection,
        ArraySelection,
        DnaFullWorkflow,
    }
}
