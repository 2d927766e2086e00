using OpenCvSharp;

namespace EVNERIA.Services
{
    /// <summary>
    /// SEM 粒径统计参数。
    /// </summary>
    internal sealed class SemParticleAnalysisOptions
    {
        /// <summary>
        /// 颗粒比背景暗时为 true。
        /// </summary>
        public bool DarkParticles { get; set; }

        /// <summary>
        /// 最小等效直径过滤（px）。用于剔除噪点，小于此值视为无效。
        /// </summary>
        public double MinDiameterPx { get; set; } = 6.0;

        /// <summary>
        /// 最大等效直径过滤（px）。设为 0 或负数表示不限制。
        /// </summary>
        public double MaxDiameterPx { get; set; }

        /// <summary>
        /// 高斯模糊核（奇数）。0 表示不模糊。
        /// </summary>
        public int BlurKernel { get; set; } = 5;

        /// <summary>
        /// 颗粒着色方式。
        /// </summary>
        public SemParticleColorMode ColorMode { get; set; }

        /// <summary>
        /// 着色色块不透明度（0~1），与原图混合。
        /// </summary>
        public double OverlayAlpha { get; set; } = 0.55;

        /// <summary>
        /// 是否将 slide 上原图替换为带标注的图。
        /// </summary>
        public bool ReplacePicture { get; set; } = true;

        /// <summary>
        /// 是否在图片右侧插入统计文字框。
        /// </summary>
        public bool InsertStatsText { get; set; } = true;

        /// <summary>
        /// 是否使用距离变换 + watershed 分割粘连颗粒。
        /// </summary>
        public bool SplitTouching { get; set; } = true;
    }

    /// <summary>
    /// 单个颗粒检测结果（像素与真实单位双维）。
    /// </summary>
    internal sealed class SemParticleHit
    {
        /// <summary>
        /// Contour area in pixels; EqDiameterPx is the diameter of a circle with this area.
        /// </summary>
        public double AreaPx { get; set; }

        /// <summary>等效直径（px）。</summary>
        public double EqDiameterPx { get; set; }

        /// <summary>等效直径（nm），未校准时为 NaN。</summary>
        public double EqDiameterNm { get; set; } = double.NaN;

        /// <summary>
        /// Centroid of the particle in the original image's pixel coordinates.
        /// </summary>
        public double Cx { get; set; }
        public double Cy { get; set; }

        /// <summary>圆度 4πA/P²，1 为正圆。</summary>
        public double Circularity { get; set; }

        /// <summary>OpenCV 轮廓（原始坐标）。</summary>
        public OpenCvSharp.Point[] Contour { get; set; }
    }

    /// <summary>
    /// 分析结果快照。
    /// </summary>
    internal sealed class SemParticleAnalysisResult : System.IDisposable
    {
        public System.Collections.Generic.List<double> Diameters { get; } = new System.Collections.Generic.List<double>();
        public System.Collections.Generic.List<SemParticleHit> Particles { get; } = new System.Collections.Generic.List<SemParticleHit>();

        /// <summary>
        /// Names the unit of Diameters and the summary values, whether they are in pixels or
        /// nanometres.
        /// </summary>
        public string Unit { get; set; } = "px"; // 'px' or 'nm'

        /// <summary>
        /// The count follows the diameter list, so the diameters and the particle list have to be
        /// filled together to stay consistent.
        /// </summary>
        public int Count => Diameters.Count;
        public double Mean { get; set; }
        public double Median { get; set; }
        public double StdDev { get; set; }
        /// <summary>
        /// Percentile diameters: D10 is the size that 10% of particles fall below, D50 50% and D90
        /// 90%.
        /// </summary>
        public double D10 { get; set; }
        public double D50 { get; set; }
        public double D90 { get; set; }

        /// <summary>标注着色后的 BGR 图，调用方负责释放。</summary>
        public OpenCvSharp.Mat ColoredBgr { get; set; }

        /// <summary>直径分布直方图 PNG 路径（可选）。</summary>
        public string HistogramPngPath { get; set; }

        /// <summary>像素→纳米换算（0 表示未校准）。</summary>
        public double NmPerPixel { get; set; }

        /// <summary>
        /// Only the image owns unmanaged memory; lists, statistics and the histogram path stay
        /// readable after disposal.
        /// </summary>
        public void Dispose()
        {
            ColoredBgr?.Dispose();
            // Clearing the reference after disposal makes a second Dispose call do nothing and
            // stops callers from using a released Mat.
            ColoredBgr = null;
        }
    }
}
