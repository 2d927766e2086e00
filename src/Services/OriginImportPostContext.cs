namespace EVNERIA.Services
{
    /// <summary>Origin / EMF 导入后的收尾参数：版心宽度收拢与（可选）导入后排列。</summary>
    internal sealed class OriginImportPostContext
    {
        /// <summary>版心最大宽度（cm）；0 或以下不收拢。</summary>
        public double JournalMaxWidthCm { get; set; }

        /// <summary>收拢时左侧外扩量（pt，如角标伸出的部分）。</summary>
        public double JournalLeftOutsetPt { get; set; }

        /// <summary>导入后排列所用参数；为 null 时不排列。</summary>
        public ArrangeOptions ArrangeAfter { get; set; }
    }
}
