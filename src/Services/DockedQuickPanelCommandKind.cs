namespace EVNERIA.Services
{
    /// <summary>How a panel command is run: an add-in ribbon callback (by PluginId) or a built-in Office command (by MsoControlId).</summary>
    internal enum DockedQuickPanelCommandKind
    {
        Plugin,
        OfficeMso,
        FireLorvaraPlugin = Plugin,
    }
}
