/*
 * Holds the settings for one picture-arrangement run: sort and layout modes, the grid's column
 * count, gaps and image sizes in centimetres, two ways to cap the group width, flags that choose
 * how the initial order is seeded, a row-pattern string, figure geometries and reference group
 * sizes in points. It is a plain settable bag with no logic of its own. Only the five row-band
 * tuning values carry initializers. Every other property starts at 0, false or null until a caller
 * assigns it.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json.Linq;
using IOClass = System.IO;

namespace EVNERIA.Services
{
    internal sealed class ArrangeOptions
    {
        public PictureSortMode SortMode { get; set; }
        public PictureArrangeMode ArrangeMode { get; set; }

        /// <summary>遍历幻灯片顶层选中项时，跳过非图片、非组（如文本框、标题占位）。</summary>
        public bool ExcludeNonPictureShapes { get; set; }

        /// <summary>
        /// None of these grid values has an initializer, so an instance that has not been filled in
        /// reports 0 columns, 0 gaps and a 0 by 0 cm image size.
        /// </summary>
        public int Columns { get; set; }
        public double ColumnGapCm { get; set; }
        public double RowGapCm { get; set; }
        public double ImageWidthCm { get; set; }
        public double ImageHeightCm { get; set; }
        /// <summary>
        /// This is the width cap in centimetres that still applies when
        /// MaxGroupWidthFitLeftMarginPt has no value.
        /// </summary>
        public double MaxGroupWidthCm { get; set; }

        /// <summary>V1.0.8：最大组合宽度改为「按左边界直接填满到版心右边界」；有值时以此值为最大宽度，否则仍用 <see cref="MaxGroupWidthCm"/>。</summary>
        public double MaxGroupWidthFitLeftMarginPt { get; set; }

        /// <summary>先按选择顺序与最大宽度做网格换行，再按每行顶边排序（避免先排序导致整格长宽不一）。</summary>
        public bool SeedGridBeforePositionRow { get; set; }

        /// <summary>
        /// 严格使用图层选择顺序做网格（不先按「大略同行带」重排）。依赖 PowerPoint/VSTO 常见的「按选定顺序」Shapes.Range；
        /// 若当前宿主并非如此，可关闭本项并依赖回填后的逐图 Item 读取。
        /// </summary>
        public bool PreserveShapeOrder { get; set; }

        /// <summary>为 true 时不先用「行模式字符串」重排图层顺序（手动方案底层常强制传 false）。</summary>
        public bool SkipRowPatternSeed { get; set; }

        /// <summary>
        /// 如「2,2,2,3」：由组内<strong>原始矩形</strong>做行带、行内左→右，得到行模式后再与「大略同行带」换行组合；与顺序特征再融合。
        /// </summary>
        public string RowPatternText { get; set; }

        /// V1.0.19：选中图片的矢量几何（不含 Word 壳）。供 <see cref="PictureArrangeService"/> 与 PS 标签布局共用同一带高逻辑。
        public System.Collections.Generic.IReadOnlyList<LayoutFigureGeometry> FigureGeometries { get; set; }

        // 会话参考宽/高（pt），来自最近一次组合或同 Seq；<see cref="PictureArrangeService.Arrange"/> 用于 CSP 与 PS/DL 一致的 <see cref="LayoutFigureGeometry.CellStridePricingInflation"/>。
        public double RefGroupWidthPt { get; set; }
        /// <summary>
        /// This pairs with RefGroupWidthPt and is measured in points, not centimetres like the grid
        /// sizes above. Both stay 0 until they are assigned.
        /// </summary>
        public double RefGroupHeightPt { get; set; }
        /// <summary>尺寸比较相对容差，默认 0.1；增大则宽/高差在容差内更容易判同列或同行。</summary>
        public double RowBandRelativeTolerance { get; set; } = 0.1;
        /// <summary>是否按数据散度自适应放宽容差，默认开启。</summary>
        public bool AdaptiveRowBandTolerance { get; set; } = true;
        /// <summary>垂直相交占较小矩形高度的比例阈值（0～1），默认 0.33。</summary>
        public double BandOverlapFractionForSpan { get; set; } = 0.33;
        /// <summary>判「跨两行」时，最高矩形宽相对次高宽的倍数，默认 1.28。</summary>
        public double RowTallVsSecondRatio { get; set; } = 1.28;
        /// <summary>判「跨两行」备用：最高宽除以（次高宽×(y窗+1)/2）达到此倍数亦可，默认 1.35。</summary>
        public double RowTallVsMedianRatio { get; set; } = 1.35;
    }
}
