namespace EVNERIA.Services
{
    /// <summary>
    /// 期刊模块界面状态，由 <see cref="JournalTemplateStateStore"/> 读写；属性名即 JSON 键名。
    /// </summary>
    public sealed class JournalUiState
    {
        /// <summary>上次选中的期刊 Id（无 Id 时为模板名称）。</summary>
        public string LastJournalId { get; set; }

        /// <summary>版心宽度：0 不限、1 单栏、2 双栏；未设置按 2。</summary>
        public int? JournalWidthMode { get; set; }

        public bool? EnableJournalModule { get; set; }

        public bool? ShowJournalCanvasGuide { get; set; }

        public bool? UseJournalFigureRules { get; set; }

        /// <summary>期刊库版本源（HTTP/HTTPS，纯文本或 JSON）。</summary>
        public string VersionCheckUrl { get; set; }

        public string LocalLibraryVersion { get; set; }
    }
}
