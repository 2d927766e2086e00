/*
 * Option bag for cloud particle-size analysis: engine name, GPU use, and how results replace the
 * picture and add statistics text.
 */
namespace EVNERIA.Services.SemParticleLab
{
    /// <summary>云端粒径分析参数（由 SemCloudParticleOptionsForm 收集）。</summary>
    internal sealed class SemCloudParticleOptions
    {
        /// <summary>云端分割引擎名，原样发给 /api/analyze 的 engine 字段。</summary>
        public string Engine { get; set; } = "microsam";

        public bool UseGpu { get; set; } = true;

        /// <summary>替换原图时优先使用「原图 | 上色图」并排图。</summary>
        public bool PreferSideBySide { get; set; }

        public bool ReplacePicture { get; set; } = true;

        public bool InsertStatsText { get; set; } = true;
    }
}
