/*
 * Names the ribbon module group ids as constants, while the ordered list of configurable ids comes
 * from the parsed catalog.
 */
namespace EVNERIA.Services
{
    /// <summary>
    /// Ribbon 模块 group id。
    /// 完整列表与顺序以 <see cref="RibbonModuleCatalog"/> 从 XML 解析为准。
    /// </summary>
    internal static class RibbonModuleIds
    {
        internal const string PictureImport = "grpPictureImport";
        internal const string Arrange = "grpArrange";
        internal const string Journal = "grpJournal";
        internal const string Label = "grpLabel";
        internal const string Inset = "grpInset";
        internal const string Export = "grpExport";
        internal const string Sem = "grpSem";
        internal const string ThreeD = "grpThreeD";
        internal const string Misc = "grpMisc";
        internal const string Schematic = "grpSchematic";

        /// <summary>
        /// Evaluated on each access and follows the order of the XML groups, or of the built-in
        /// list when that is used.
        /// </summary>
        internal static string[] AllInDisplayOrder => RibbonModuleCatalog.GetConfigurableGroupIds();
    }
}
