/*
 * Holds one scored structure-layout candidate: its template kind, label, confidence, hint, reason
 * text and per-row picture counts.
 */
using System.Collections.Generic;

namespace EVNERIA.Services
{
    /// <summary>结构排版候选方案。</summary>
    internal sealed class ArrangeStructureCandidate
    {
        public ArrangeStructureTemplateKind Kind { get; set; }

        public string DisplayName { get; set; }

        /// <summary>置信度 0～1。</summary>
        public double Score { get; set; }

        /// <summary>百分比 0～100。</summary>
        public double ScorePercent => Score * 100d;

        public string Hint { get; set; }

        /// <summary>候选来源/为何生成此候选的说明。</summary>
        public string Reason { get; set; }

        /// <summary>本候选下每行图片数。</summary>
        public List<int> RowCounts { get; set; }

        /// <summary>
        /// The label is built from Score directly, not from ScorePercent; for example, 0.734 shows
        /// as "Name  (73%)".
        /// </summary>
        public override string ToString() => $"{DisplayName}  ({Score * 100:0}%)";
    }
}
