namespace EVNERIA.Services
{
    /// <summary>
    /// 对外品牌与窗口标题。
    /// </summary>
    internal static class ProductBrand
    {
        /// <summary>软件对用户的名称。</summary>
        internal const string DisplayName = "FireLorvara";

        /// <summary>应用数据文件夹名。</summary>
        internal const string AppDataFolderName = "ALVOFEN-LORVARA";

        internal static string Caption(string suffix = null)
        {
            // Null, empty or whitespace suffixes yield the bare name; otherwise one space joins
            // the trimmed suffix, e.g. "FireLorvara Export".
            if (string.IsNullOrWhiteSpace(suffix))
                return DisplayName;
            return DisplayName + " " + suffix.Trim();
        }
    }
}
