/*
 * Jet is an alias of BySize; both carry value 0.
 */
namespace EVNERIA.Services
{
    /// <summary>粒径分析上色方式：按粒径伪彩（Jet 色带）或每颗独立色。</summary>
    internal enum SemParticleColorMode
    {
        BySize = 0,
        Jet = BySize,
        PerParticle = 1
    }
}
