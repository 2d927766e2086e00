namespace EVNERIA.Services
{
    /// <summary>
    /// Quick layer reorder: keep the stored layer order, or restack by body-centre depth
    /// (ascending or inverted). LayerOrder is the default value.
    /// </summary>
    internal enum LayerReorderQuickMode
    {
        LayerOrder,
        DepthCoordinate,
        DepthCoordinateInverted,
    }
}
