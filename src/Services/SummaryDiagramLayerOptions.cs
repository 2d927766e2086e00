using System.Runtime.Serialization;

namespace EVNERIA.Services
{
    /// <summary>综述图单环设置；环 0 为最内环。</summary>
    [DataContract]
    internal sealed class SummaryDiagramLayerOptions
    {
        /// <summary>扇块数（2–36）。</summary>
        [DataMember]
        public int Divisions { get; set; } = 6;

        /// <summary>环厚权重（10–100）：各环按此比例分配挖空以外的半径。</summary>
        [DataMember]
        public int ThicknessPct { get; set; } = 50;

        /// <summary>本环扇块起始角偏移（度，0–359）。</summary>
        [DataMember]
        public int AngleOffsetDeg { get; set; }
    }
}
