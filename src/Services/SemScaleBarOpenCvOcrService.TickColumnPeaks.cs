/*
 * Finds the horizontal extent of a row of vertical tick marks in the right part of a horizontal
 * image band, and returns its pixel length and two endpoints. TryDetectVerticalTickScaleSpan crops
 * from 42% of the width to the right edge and converts the crop to blurred gray. It then tries
 * column projection, first on the plain gray and then on the contrast-enhanced gray, and after
 * that falls back through a series of Sobel, Canny and Otsu edge maps passed to
 * TryHoughVerticalTicksFromEdges, returning at the first success. The projection path binarises
 * the crop and sums each column of the raw and dilated masks. It then narrows the span in a fixed
 * order: threshold bounds, rightward extension, longest equidistant run, gap retrim, gap refine,
 * an 11-position equidistant fit, and outward snapping to white columns. The helpers below work on
 * those per-column sum arrays, indexed 0..subW-1 relative to the crop.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using OpenCvSharp;

namespace EVNERIA.Services
{
    internal static partial class SemScaleBarOpenCvOcrService
    {
        /// <summary>
        /// 水平方向上禁止在 ROI 左右端点急切「收边」（利于补全等间距刻度列数上限）。
        /// 先做列方向合群投影，再对「与平均间距对应」列数用 RANSAC 在已是等距刻度图上定连线；暗底深 ROI 内仍 <b>禁止全局 4px 形态学闭合</b>。
        /// <b>I1…I21</b> 为等距样本；<b>I0/I22</b> 只在条上可辨真实线条时追加（与「最远闭合补标线」不同，后者会误扩出过短 δx；简称 <b>ΔX</b>）。
        /// 若粗框/裁切把左远端 I0 填成实心灰条，<b>I0–I4</b> 四点与 <b>I5–I21</b> 等距不符时，会重复若干纯像素列，列投影+RANSAC 使端头外侧一两列补线形成假<b>垂线</b>；已在后续 M 中改用「另求 X 边界置断开」、投影阶段再用空列（|Δsx|<b>≤1µm</b> 且不改变 µm/px）。
        /// </summary>
        private static bool TryDetectVerticalTickScaleSpan(
            Mat bgr, int y0, int fullW, int roiH, out double lengthPx, out Point2f p0, out Point2f p1,
            bool useOtsuEdges = false)
        {
            // The outputs are cleared first so that the early false returns leave defined values;
            // later attempts overwrite them.
            lengthPx = 0;
            p0 = default;
            p1 = default;
            // Only the right part of the band is searched. For example, fullW=1000 gives x0=420
            // and subW=580. The rectangle built from x0, y0, subW and roiH must lie inside bgr.
            int x0 = (int)(fullW * 0.42);
            int subW = fullW - x0;
            // A crop narrower than 28 columns or shorter than 4 rows is rejected before any Mat is
            // allocated.
            if (subW < 28 || roiH < 4)
                return false;

            // The Mat(bgr, Rect) constructor makes a view onto bgr's pixels, so disposing roi
            // releases only the header. The edges buffer is reused by every Canny call below, and
            // each call overwrites it.
            using (var roi = new Mat(bgr, new Rect(x0, y0, subW, roiH)))
            using (var gray8 = new Mat())
            using (var edges = new Mat())
            {
                Cv2.CvtColor(roi, gray8, ColorConversionCodes.BGR2GRAY);
                // The 3×3 blur is applied in place to gray8. Both projection attempts and every
                // edge map after them start from this blurred image.
                Cv2.GaussianBlur(gray8, gray8, new Size(3, 3), 0, 0, BorderTypes.Reflect101);

                // 首选：横向列向量投影（列上暗白竖线成峰，比边缘+Hough 更抗字/颗粒噪声）
                if (TryVerticalTickSpanByColumnProjection(
                        gray8, x0, y0, subW, roiH, fullW, out lengthPx, out p0, out p1))
                    return true;

                // This is the second projection attempt, on a contrast-enhanced copy; gray8 itself
                // stays unchanged for the edge stages.
                using (var gray8C = new Mat())
                {
                    // 粗 ROI+JPEG 时常见「背景均匀+竖线略高于背景」，CLAHE 可与 Otsu/三级阈值互补
                    ApplyClaheForBottomBarTicks(gray8, gray8C);
                    Cv2.GaussianBlur(gray8C, gray8C, new Size(3, 3), 0, 0, BorderTypes.Reflect101);
                    if (TryVerticalTickSpanByColumnProjection(
                            gray8C, x0, y0, subW, roiH, fullW, out lengthPx, out p0, out p1))
                        return true;
                }

                // 套件 ROI 常见刻度为「略亮于暗灰」：在 Otsu/亮条之前优先 Sobel-X+Canny+Hough（与纯列投影互补）
                using (var gradx = new Mat())
                using (var gradx8 = new Mat())
                {
                    // The horizontal derivative is kept in signed 16-bit so that negative
                    // gradients are not clipped. ConvertScaleAbs then folds dark-to-light and
                    // light-to-dark transitions into one 8-bit magnitude, so both sides of a thin
                    // vertical line produce a response.
                    Cv2.Sobel(gray8, gradx, MatType.CV_16S, 1, 0, 3, 1, 0, BorderTypes.Reflect101);
                    Cv2.ConvertScaleAbs(gradx, gradx8, 1.0, 0);
                    // Canny runs on the gradient magnitude with low thresholds (10/32), and then
                    // with even lower ones (5/15) if Hough finds nothing.
                    Cv2.Canny(gradx8, edges, 10, 32, 3);
                    if (TryHoughVerticalTicksFromEdges(
                            edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1))
                        return true;
                    Cv2.Canny(gradx8, edges, 5, 15, 3);
                    if (TryHoughVerticalTicksFromEdges(
                            edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1))
                        return true;
                }

                // When the flag is set, three extra edge maps are tried (two from an Otsu binary,
                // one from gray). Both branches end by building the same Canny(gray8, 35, 100)
                // map, so the Hough call after the branch sees identical input either way.
                if (useOtsuEdges)
                {
                    using (var binA = new Mat())
                    {
                        // A threshold value of 0 with ThresholdTypes.Otsu lets Otsu choose the
                        // cut; Canny on the 0/255 result then marks only the boundaries of the
                        // binary shapes.
                        Cv2.Threshold(gray8, binA, 0, 255, ThresholdTypes.Otsu);
                        Cv2.Canny(binA, edges, 40, 120, 3);
                        if (TryHoughVerticalTicksFromEdges(
                                edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1))
                            return true;
                        Cv2.Canny(binA, edges, 22, 80, 3);
                        if (TryHoughVerticalTicksFromEdges(
                                edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1))
                            return true;
                        Cv2.Canny(gray8, edges, 25, 75, 3);
                        if (TryHoughVerticalTicksFromEdges(
                                edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1))
                            return true;
                        Cv2.Canny(gray8, edges, 35, 100, 3);
                    }
                }
                else
                    Cv2.Canny(gray8, edges, 35, 100, 3);
                if (TryHoughVerticalTicksFromEdges(
                        edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1))
                    return true;
                // The same gray image is retried with looser Canny thresholds, 22/65 instead of
                // 35/100.
                Cv2.Canny(gray8, edges, 22, 65, 3);
                if (TryHoughVerticalTicksFromEdges(
                        edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1))
                    return true;

                // A separate CLAHE output buffer is used, so gray8 stays untouched for the edge
                // maps built from it.
                using (var gray8E = new Mat())
                {
                    ApplyClaheForBottomBarTicks(gray8, gray8E);
                    Cv2.Canny(gray8E, edges, 28, 90, 3);
                    if (TryHoughVerticalTicksFromEdges(
                            edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1))
                        return true;
                    // The last edge map uses BlackStdMax as Canny's low threshold. Its result is
                    // decided only by the final Hough call below.
                    Cv2.Canny(gray8E, edges, (double)BlackStdMax, 55, 3);
                }

                return TryHoughVerticalTicksFromEdges(
                    edges, roiH, fullW, x0, y0, out lengthPx, out p0, out p1);
            }
        }

        /// <summary>
        /// 多刻度竖线在 ROI 的列方向投影图上为一排周期性的峰；按「相邻峰间距」的众数做合群，再估算跨度。
        /// 明显优于「Canny 再 Hough」在暗衬灰 + 大量柱体边缘干扰下失败的时候。
        /// </summary>
        private static bool TryVerticalTickSpanByColumnProjection(
            Mat grayRoi, int x0, int y0, int subW, int roiH, int fullW,
            out double lengthPx, out Point2f p0, out Point2f p1)
        {
            // The outputs are reset because the caller reuses the same out variables across
            // several attempts.
            lengthPx = 0;
            p0 = default;
            p1 = default;
            using (var pix = new Mat())
            using (var bin = new Mat())
            using (var m = new Mat())
            {
                // The gray input is copied because the optional inversion writes in place. The
                // caller reuses gray8 for the Sobel and Canny stages after this call returns.
                grayRoi.CopyTo(pix);
                // 与 TryDetectScaleBarLineSpanFromPx：暗底+亚白色、同时仍有深色杂波时，
                // 方框 0 往往易把刻度或噪声与背景拆开。
                // 99+ 为纯明场；此处≤102 视为暗底+亚白刻度，对 pixel 方向为 不反色，
                // 以免 Otsu 把 MEa 等框内灰注水当成刻度；区间外→圆满框下的误反色
                if (Cv2.Mean(pix).Val0 > 102.0)
                    Cv2.BitwiseNot(pix, pix);
                // After the optional inversion, Otsu sets the brighter class to 255. The raw
                // binary `bin` feeds sumR, the vertical-centre estimate and the outward snapping.
                Cv2.Threshold(pix, bin, 0, 255, ThresholdTypes.Otsu);

                // A 20×1 horizontal rectangle spreads each white pixel about ten columns to each
                // side within its own row. Ticks closer together than that merge into plateaus in
                // `m`, which feeds sumD; `bin` is left undilated.
                using (var ker = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(20, 1)))
                {
                    Cv2.Dilate(bin, m, ker, null, 1, BorderTypes.Constant);
                }
                if (m.Empty() || m.Width < 4)
                    return false;

                using (var mD = new Mat())
                using (var bi = new Mat())
                using (var mF = new Mat())
                using (var bi32 = new Mat())
                {
                    // The masks are converted to float before Reduce so that the column sums
                    // cannot overflow. ReduceDimension.Row collapses all rows into one row of
                    // per-column sums, where each white pixel adds 255: a column with 4 white
                    // pixels sums to 1020.
                    m.ConvertTo(mF, MatType.CV_32F, 1.0);
                    bin.ConvertTo(bi32, MatType.CV_32F, 1.0);
                    Cv2.Reduce(mF, mD, ReduceDimension.Row, ReduceTypes.Sum, (int)MatType.CV_32F);
                    Cv2.Reduce(bi32, bi, ReduceDimension.Row, ReduceTypes.Sum, (int)MatType.CV_32F);
                    // The sums are copied into managed arrays indexed by crop column, which every
                    // helper below reads.
                    var sumD = new float[subW];
                    var sumR = new float[subW]; // 对原图暗灰反相**亮条**数，辅助判断刻度间距
                    for (int u = 0; u < subW; u++)
                    {
                        sumD[u] = mD.Get<float>(0, u);
                        sumR[u] = bi.Get<float>(0, u);
                    }
                    var maxD = 0f;
                    for (int i = 0; i < subW; i++)
                        if (sumD[i] > maxD)
                            maxD = sumD[i];
                    // This is the minimum for the strongest dilated column. For example, roiH=40
                    // gives td=max(1.2, 2.0)=2.0. Because sums come in steps of 255, any white
                    // pixel at all clears it.
                    float td = Math.Max(1.2f, 0.05f * Math.Max(roiH, 4));
                    if (maxD < td)
                        return false;
                    // i0 and i1 become the first and last columns reaching 4% of the maximum. For
                    // example, maxD=5100 gives peak=204, so a single white pixel (255) is enough
                    // to qualify.
                    float peak = Math.Max(0.2f, maxD * 0.04f);
                    int i0 = -1;
                    int i1 = -1;
                    for (int i = 0; i < subW; i++)
                    {
                        if (sumD[i] < peak)
                            continue;
                        if (i0 < 0)
                            i0 = i;
                        i1 = i;
                    }
                    // At least two distinct qualifying columns are needed to form a span.
                    if (i0 < 0 || i1 <= i0)
                        return false;
                    // This step can only move i1 to the right, toward the last local maximum of
                    // the tick train.
                    ExtendI1ToRightmostLocalPeakInTickTrain(ref i0, ref i1, sumD, subW, maxD);
                    int eqTickPeakCount0 = 0;
                    // The equidistant run replaces the span only if it covers more than 82% of the
                    // current width, or if it has at least 8 peaks and is within 2 columns of that
                    // width. It must also exceed max(10, 5% of subW). Example: with a current
                    // width of 200 and subW=580, a run of 170 qualifies (170 > 164 and 170 > 29).
                    if (TryGetLongestEquidistantColumnPeakRun(sumR, subW, out int tE, out int tR, out eqTickPeakCount0))
                    {
                        if (tR - tE > (i1 - i0) * 0.82f
                            || (eqTickPeakCount0 >= 8 && tR - tE > i1 - i0 - 2))
                        {
                            if (tR - tE > Math.Max(10, (int)(0.05 * subW)))
                            {
                                i0 = tE;
                                i1 = tR;
                            }
                        }
                    }

                    // 宽 ROI 内左又一条刻度极淡时，列「暗灰**反相**+膨胀」和就会微微偏**宽于**真实外端头、间>µm/px。
                    // 在 σR 最宽弧(I0…i21)上**向右**收至最后一根亮相位上峰，不动左侧。
                    var sumRmax = MaxFloat(sumR, subW);
                    // A column counts as a gap column when its raw sum is below 10% of sumRmax,
                    // and a gap must be at least 5 columns wide to matter.
                    if (sumRmax > 0.1f)
                        i1 = RetrimMaxXByLargeColumnGap(i0, i1, sumR, subW, 0.1f * sumRmax, 5);
                    RefineSpanByDilatedColumnPeaks(ref i0, ref i1, sumD, peak, subW);
                    // These width bounds are checked again after every stage that can move i0 or
                    // i1. For example, fullW=1000 requires at least 14 columns, and subW=580
                    // allows at most about 452.
                    if (i1 - i0 < Math.Max(8, (int)(fullW * 0.014)))
                        return false;
                    if (i1 - i0 > 0.78f * subW)
                        return false;
                    // When the fit succeeds, i0 and i1 are overwritten with the ends of the fitted
                    // 11-position model, and ransacInliers is later used as a lower bound on the
                    // tick count.
                    bool columnRansacTickTrain = TryRansacEquidistant11TickSpanInPlace(
                        sumR, sumRmax, subW, fullW, ref i0, ref i1, out int ransacInliers);
                    if (i1 - i0 < Math.Max(8, (int)(fullW * 0.014)))
                        return false;
                    if (i1 - i0 > 0.78f * subW)
                        return false;
                    // The span is widened outward to the last white columns next to the first and
                    // last ticks, measured in the undilated mask.
                    SpanToFirstLastTickWhiteOuterX(bin, i0, i1, subW, roiH, out int xL, out int xR);
                    i0 = xL;
                    i1 = xR;
                    if (i1 - i0 < Math.Max(8, (int)(fullW * 0.014)))
                        return false;
                    if (i1 - i0 > 0.78f * subW)
                        return false;
                    // The length is the difference between the outer columns, not the column
                    // count; for example, columns 100..300 give 200.
                    float spanX = i1 - i0;
                    lengthPx = spanX;
                    // 中轴只用末端刻度立柱，避免列求和受字、杠等偏心污染
                    float sWhi = 0, ySum = 0, yW = 0;
                    // The vertical position is the mean row of all white mask pixels inside the
                    // span. The +0.5 puts each pixel's weight at its centre, and if no pixel is
                    // white the middle row is used.
                    for (int y = 0; y < roiH; y++)
                        for (int x = i0; x <= i1; x++)
                        {
                            if (bin.Get<byte>(y, x) < 200)
                                continue;
                            yW++;
                            ySum += (y + 0.5f) * 1f;
                        }

                    var cyL = yW > 0.1f ? ySum / yW : roiH * 0.5f;
                    // Adding x0 and y0 converts crop coordinates back to image coordinates; both
                    // endpoints share the same y.
                    p0 = new Point2f(x0 + i0, y0 + cyL);
                    p1 = new Point2f(x0 + i1, y0 + cyL);
                    // 扩散 ROI 把不同刻度间隙在列和上搭成「两波公共一峰」时，膨胀极大值数仍偏少、RANSAC 内点又卡间距区间，
                    // 会只剩左附近很窄一跳。另数「在**原列和**上形态学孤立峰数」+「原始像素局部极大（及 NMS）」作下界，
                    // 与求刻度**无关**的纯原像列投影统计；有极满帧线或等效噪声峰也可能偏多，用 CTicks 中 long text 会截断显示。
                    int dilPk = CountDilatedLocalMaxPeaksInSpan(sumD, i0, i1, peak, subW);
                    int rawColPk = CountRawColumnLocalMaxNmsPeaksInSpan(sumR, i0, i1, subW, sumRmax, 4);
                    int tickLenW = i1 - i0;
                    int combinaCap = SanitizeColumnTickCountForDisplay(Math.Max(Math.Max(dilPk, eqTickPeakCount0), rawColPk), dilPk, eqTickPeakCount0, tickLenW);
                    // The fit has exactly 11 model positions, so its inlier count is capped at 11
                    // before it raises the combined count.
                    int combina = columnRansacTickTrain
                        ? Math.Max(combinaCap, Math.Min(11, ransacInliers))
                        : combinaCap;
                    // Spans supported by fewer than 5 ticks are rejected.
                    if (combina < 5)
                        return false;
                    SetScaleBarDetectDebug(combina, "底栏竖线(列投影)");
                    return true;
                }
            }
        }

        /// <summary>列 CTicks 显示用：全帧文本、大粗等易堆几十。常规图（≤32）完全保留原含义；大值代换成合理**短摘要**（= CM 或小 CR 给的量级），并写有叙述在 DM—CTicks 。</summary>
        private static int SanitizeColumnTickCountForDisplay(int combined, int dilPk, int eqPeaks, int spanW)
        {
            // Counts up to 32 pass unchanged. Larger counts are replaced by the dilated or
            // equidistant peak count. If both of those are zero, 2 + spanW/8 is used, clamped to
            // 4..18: spanW=100 gives 14, and spanW=200 gives 18.
            if (combined <= 32)
                return combined;
            int best = Math.Max(dilPk, eqPeaks);
            if (best >= 1)
                return best;
            return Math.Max(4, Math.Min(18, 2 + Math.Max(1, spanW) / 8));
        }

        /// <summary>原始列和(非膨胀)上的形态学孤立局部峰 + NMS；实心灰/弱字易致峰数极大，标注用户阈。</summary>
        private static int CountRawColumnLocalMaxNmsPeaksInSpan(
            float[] sumR, int i0, int i1, int subW, float maxR2, int minColGap = 4)
        {
            // This returns only the number of peaks that survive the smoothing, height threshold
            // and minimum spacing in the collector.
            return CollectRawColumnNmsPeakPositions(sumR, i0, i1, subW, maxR2, minColGap).Count;
        }

        /// <summary>
        /// The collector smooths the raw column sums with a [1,2,1]/4 kernel and keeps local maxima
        /// above max(4.8% of maxR2, 0.12). It then greedily accepts them by descending height,
        /// rejecting any that lies closer than minColGap to an accepted one, and returns absolute
        /// column indices in ascending order.
        /// </summary>
        private static List<int> CollectRawColumnNmsPeakPositions(
            float[] sumR, int i0, int i1, int subW, float maxR2, int minColGap = 4)
        {
            var o = new List<int>(0);
            if (sumR == null || i1 - i0 < 1 || subW < 3)
                return o;
            if (maxR2 < 0.1f)
                return o;
            // Clamping to 1..subW-2 guarantees that both neighbours u-1 and u+1 exist.
            int lo = Math.Max(1, i0);
            int hi = Math.Min(i1, subW - 2);
            if (hi < lo)
                return o;
            float minPeak = Math.Max(0.048f * maxR2, 0.12f);
            int len = hi - lo + 1;
            // At least three samples are needed because the first and last smoothed samples cannot
            // be maxima.
            if (len < 3)
                return o;
            var sm = new float[len];
            for (int k = 0; k < len; k++)
            {
                int u = lo + k;
                float a = u <= 0 ? sumR[u] : sumR[u - 1];
                float b = sumR[u];
                float c = u >= subW - 1 ? sumR[u] : sumR[u + 1];
                sm[k] = (a + 2f * b + c) * 0.25f;
            }
            var candK = new List<int>(len);
            // The comparisons are non-strict, so every column of a flat top becomes a candidate;
            // the spacing filter below thins them.
            for (int k = 1; k < len - 1; k++)
            {
                if (sm[k] < sm[k - 1])
                    continue;
                if (sm[k] < sm[k + 1])
                    continue;
                if (sm[k] < minPeak)
                    continue;
                candK.Add(k);
            }
            if (candK.Count < 1)
                return o;
            if (candK.Count == 1)
                return new List<int> { lo + candK[0] };
            var order = new int[candK.Count];
            for (int t = 0; t < order.Length; t++)
                order[t] = t;
            // The candidate slots are sorted by descending smoothed height, so stronger peaks
            // claim their neighbourhood first.
            Array.Sort(order, (A, B) => sm[candK[B]].CompareTo(sm[candK[A]]));
            var accepted = new List<int>(candK.Count);
            // Example: peaks at columns 10 (height 9) and 12 (height 5) with minColGap=4 keep only
            // column 10.
            for (int t = 0; t < order.Length; t++)
            {
                int u = lo + candK[order[t]];
                bool ok = true;
                for (int s = 0; s < accepted.Count; s++)
                {
                    if (Math.Abs(accepted[s] - u) < minColGap)
                    {
                        ok = false;
                        break;
                    }
                }
                if (!ok)
                    continue;
                accepted.Add(u);
            }
            // The peaks are returned in ascending column order, which the gap logic of callers
            // relies on.
            accepted.Sort();
            return accepted;
        }

        /// <summary>
        /// 在原始 (非膨胀) 列和上：枚举 i0, i1, 与相邻刻度**单位步长** d'；匹配「d' ∈ [0.1·l'..0.35·l']」且
        /// 在 i0..i1 内有**至少 **11 个** 1…列和上峰与未 onto **尽可能多内点** 中内点之间距的 10·(d'−j') 中间的最近元素距离 < 2.75 px。枚举完更新上列和，向上取两位 ia、ib + 1 于范围内，在结果
        /// 存在时写回 i0,i1，避免 11 根等距所 ROI 70% 列内仍记 11 个但水平差不足 8 px 的 PNG 行为 PNG。伪 1 / g 未在；
        /// 连续列沿 n 相邻叙事里首尾 1 px 的旁列幽灵刻度会把「相邻差」拿去当 l′、把单位步长随窗宽度 1 分为 11 约 12 px，无法通过原版 0.34·subW 上界 另用更收紧、列宽≥45％时采样的 CTicks 而先 用 CTicks 扩张 触发。
        /// </summary>
        private static bool TryRansacEquidistant11TickSpanInPlace(
            float[] sumR,
            float maxR2,
            int subW,
            int fullW,
            ref int i0,
            ref int i1,
            out int inlierCount)
        {
            // inlierCount is written only on success; i0 and i1 keep their input values on every
            // false return.
            inlierCount = 0;
            int t0 = i0;
            int t1 = i1;
            if (t0 < 0 || t1 <= t0 || sumR == null)
                return false;
            double wSpan = t1 - t0;
            if (wSpan < 12.0)
                return false;
            // A unit step between the two model ticks is allowed to range from span/22 to
            // span/2.1. For example, a span of 200 allows steps of 9.09 to 95.2 px.
            double minUnit = wSpan / 22.0;
            double maxUnit = wSpan / 2.1;
            var pks = CollectRawColumnNmsPeakPositions(sumR, t0, t1, subW, maxR2, 4);
            // Fewer than 4 raw peaks cannot support a fit.
            if (pks.Count < 4)
                return false;
            int maxIn = 0;
            double bestR = double.PositiveInfinity;
            double outT = 0;
            double outUnit = 1;
            // Every ordered pair of peaks, combined with every index pair i<j in 0..10, proposes
            // pA as tick i and pB as tick j. A negative step (when pB lies left of pA) fails the
            // minUnit check, so only left-to-right pairs are scored.
            for (int a = 0; a < pks.Count; a++)
            {
                for (int b = 0; b < pks.Count; b++)
                {
                    if (a == b)
                        continue;
                    double pA = pks[a];
                    double pB = pks[b];
                    if (Math.Abs(pA - pB) < 0.1)
                        continue;
                    for (int i = 0; i <= 10; i++)
                        for (int j = i + 1; j <= 10; j++)
                        {
                            double unit = (pB - pA) / (j - i);
                            if (unit < minUnit || unit > maxUnit)
                                continue;
                            // tIn is the implied position of tick 0. The four checks that follow
                            // require the 11-position model to start no earlier than t0-7 and end
                            // no later than t1+9.
                            double tIn = pA - i * unit;
                            if (tIn + 10 * unit > t1 + 9)
                                continue;
                            if (tIn < t0 - 7)
                                continue;
                            if (tIn + 10 * unit < t0 - 1)
                                continue;
                            if (tIn > t1 + 2)
                                continue;
                            // Each peak is scored against its nearest model position. Peaks within
                            // 2.75 px count as inliers and add their squared error to sumE.
                            int in0 = 0;
                            double sumE = 0;
                            foreach (double pp in pks)
                            {
                                double best = double.PositiveInfinity;
                                for (int k = 0; k <= 10; k++)
                                {
                                    double e = pp - (tIn + k * unit);
                                    double e2 = e * e;
                                    if (e2 < best)
                                        best = e2;
                                }
                                double err = Math.Sqrt(best);
                                if (err < 2.75)
                                {
                                    in0++;
                                    sumE += best;
                                }
                            }
                            // More inliers wins; among equal counts, the smaller summed squared
                            // error wins. Example: 9 inliers with sumE 4.0 beat 9 with 6.5.
                            if (in0 > maxIn || (in0 == maxIn && sumE < bestR))
                            {
                                maxIn = in0;
                                bestR = sumE;
                                outT = tIn;
                                outUnit = unit;
                            }
                        }
                }
            }
            // At least 5 peaks must fit the winning model.
            if (maxIn < 5)
                return false;
            // The fitted ends are rounded and clamped into the crop. If they collapse to a single
            // column, the right end is pushed out by max(8, 1.2% of fullW).
            int ni0 = (int)Math.Round(outT);
            int ni1 = (int)Math.Round(outT + 10 * outUnit);
            ni0 = Math.Max(0, Math.Min(ni0, subW - 1));
            ni1 = Math.Max(0, Math.Min(ni1, subW - 1));
            if (ni1 <= ni0)
            {
                if (ni1 < ni0)
                {
                    int sw = ni0;
                    ni0 = ni1;
                    ni1 = sw;
                }
                else
                {
                    ni1 = Math.Min(subW - 1, ni0 + Math.Max(8, (int)(fullW * 0.012)));
                }
            }
            // The fitted span must meet the same minimum width as the caller's checks before it is
            // written back.
            if (ni1 - ni0 < Math.Max(8, (int)(fullW * 0.014)))
                return false;
            inlierCount = maxIn;
            i0 = ni0;
            i1 = ni1;
            return true;
        }

        /// <summary>
        /// 与投影阶段同阈值/同平滑，计为首·尾间局部极大峰数；作 IM/EM 2 IM 上 1 Dperiod Decrease 1 平版σ~0.2–1.0 px
        /// 的附加统计。
        /// </summary>
        private static int CountDilatedLocalMaxPeaksInSpan(float[] sumD, int i0, int i1, float td, int subW)
        {
            // This counts non-strict local maxima of the dilated sums in [max(1,i0),
            // min(i1,subW-2)] above max(0.24·td, 0.5). A flat top adds one count per column.
            if (sumD == null || i1 - i0 < 2)
                return 0;
            float minPeak = Math.Max(td * 0.24f, 0.5f);
            int lo = Math.Max(1, i0);
            int hi = Math.Min(i1, subW - 2);
            int peaks = 0;
            for (int i = lo; i <= hi; i++)
            {
                if (sumD[i] < sumD[i - 1])
                    continue;
                if (sumD[i] < sumD[i + 1])
                    continue;
                if (sumD[i] < minPeak)
                    continue;
                peaks++;
            }
            return peaks;
        }

        /// <summary>
        /// Returns the largest of the first n entries; n must not exceed the array length.
        /// </summary>
        private static float MaxFloat(float[] a, int n)
        {
            if (a == null || n <= 0)
                return 0f;
            float m = a[0];
            for (int i = 1; i < n; i++)
                if (a[i] > m) { m = a[i]; }
            return m;
        }

        /// <summary>
        /// ROI <b>底边线条</b>「线束」会向左越涂越亮，合群投影易把左端多吃并和几条<b>标刻度叠成一车</b> pixel 轴方向。
        /// 改为 最<b>左</b>到最<b>右</b><b>刻度立柱</b>，各自从**暗/钝顶**的<b>立柱上顶端</b>间上 此时线束及 lid 的宽横亮 条 <b>左外侧</b> 剔除。
        /// </summary>
        private static void SpanToFirstLastTickWhiteOuterX(Mat bin, int i0, int i1, int subW, int roiH, out int xL, out int xR)
        {
            // The input span is the default result whenever the row band cannot be found.
            xL = i0;
            xR = i1;
            if (bin == null || bin.Empty() || i1 < i0)
                return;
            // The extension is measured only within five rows centred on the row with the most
            // white pixels in the span.
            if (!GetTickLineRowBandInBin(bin, i0, i1, roiH, out var y0, out var y1))
                return;
            int refC = 0;
            // refC is the strongest white count seen in about seven evenly spaced columns. For
            // example, a span of 120 samples every 20 columns. It limits how thick a column may be
            // on the right side.
            for (int t = i0; t <= i1; t += Math.Max(1, (i1 - i0) / 6))
                refC = Math.Max(refC, ColWhiteCountInYBand(bin, t, y0, y1, 200));
            if (refC < 1)
                refC = 1;
            // The walk moves left at most 16 columns and stops at the first column with no white
            // pixel in the band.
            for (int x = i0 - 1; x >= 0 && x >= i0 - 16; x--)
            {
                int c0 = ColWhiteCountInYBand(bin, x, y0, y1, 200);
                if (c0 < 1)
                    break;
                xL = x;
            }

            xR = i1;
            // The walk moves right at most 8 columns. It stops on an empty column, or on one
            // clearly whiter than the ticks: refC=2 allows counts up to 4.
            for (int x = i1 + 1; x < subW && x <= i1 + 8; x++)
            {
                int c = ColWhiteCountInYBand(bin, x, y0, y1, 200);
                if (c < 1)
                    break;
                if (c > (int)(refC * 1.55) + 1 && x > i1)
                    break;
                if (c > 10)
                    break;
                xR = x;
            }
        }

        /// <summary>
        /// Column bounds are clamped to the mask width. Ties between rows keep the earlier row,
        /// because the comparison is strict.
        /// </summary>
        private static bool GetTickLineRowBandInBin(Mat bin, int i0, int i1, int roiH, out int yLo, out int yHi)
        {
            yLo = 0;
            yHi = 0;
            if (bin == null || bin.Empty() || i1 < i0)
                return false;
            i0 = Math.Max(0, Math.Min(i0, bin.Width - 1));
            i1 = Math.Max(0, Math.Min(i1, bin.Width - 1));
            if (i1 < i0)
                return false;
            int yBest = 0, cBest = 0;
            for (int y = 0; y < roiH; y++)
            {
                int c = 0;
                for (int x = i0; x <= i1; x++)
                    if (bin.Get<byte>(y, x) >= 200)
                        c++;
                if (c > cBest) { cBest = c; yBest = y; }
            }
            if (cBest < 1)
                return false;
            // The band spans two rows above and below the best row, clipped to the image, so it
            // holds at most 5 rows.
            yLo = Math.Max(0, yBest - 2);
            yHi = Math.Min(roiH - 1, yBest + 2);
            return true;
        }

        /// <summary>
        /// Columns outside the mask count as zero, which ends the outward walks at the image edge.
        /// </summary>
        private static int ColWhiteCountInYBand(Mat bin, int x, int yLo, int yHi, byte thr)
        {
            if (bin == null || x < 0 || x >= bin.Width)
                return 0;
            yLo = Math.Max(0, yLo);
            yHi = Math.Min(yHi, bin.Height - 1);
            if (yHi < yLo)
                return 0;
            int c = 0;
            for (int y = yLo; y <= yHi; y++)
                if (bin.Get<byte>(y, x) >= thr)
                    c++;
            return c;
        }

        /// <summary>
        /// 在合群列能见度全帧<b>均等间距</b>之行上；比用膨胀后的 σR、_1 区间更<b>稳</b>——膨胀易把左侧各刻度合并有段粗条与右侧分界。
        /// 从原始 (反相) 列峰中选间距近乎恒定的**最长**连续团；<b>最右刻度在 PNG/扫描里常为粗亮竖条或极淡灰</b>，仅在此多找出 1 峰——否则用膨胀后之<b>大幅</b> ex，以免反相列峰圆然 误删。
        /// </summary>
        private static bool TryGetLongestEquidistantColumnPeakRun(
            float[] sumR, int subW, out int i0, out int i1, out int peakCount)
        {
            // Peaks are non-strict local maxima of the raw sums above max(3.2% of the maximum,
            // 0.1). The result is the widest run of consecutive peaks whose spacing stays near the
            // median spacing.
            i0 = 0; i1 = 0; peakCount = 0;
            if (sumR == null || subW < 12) return false;
            float mx = 0;
            for (int i = 0; i < subW; i++)
                if (sumR[i] > mx) mx = sumR[i];
            if (mx < 1f) return false;
            float th = Math.Max(0.032f * mx, 0.1f);
            var pk = new List<int>(64);
            for (int i = 1; i < subW - 1; i++)
            {
                if (sumR[i] < sumR[i - 1]) continue;
                if (sumR[i] < sumR[i + 1]) continue;
                if (sumR[i] < th) continue;
                pk.Add(i);
            }
            // At least 5 peaks are needed, giving at least 4 gaps.
            if (pk.Count < 5) return false;
            int K = pk.Count;
            var d = new double[K - 1];
            for (int i = 0; i < K - 1; i++) d[i] = (double)pk[i + 1] - pk[i];
            var md = new List<double>(K);
            for (int i = 0; i < K - 1; i++)
            {
                if (d[i] < 1) continue;
                // Gaps over min(48, 0.11·subW + 2) are excluded from the median estimate. For
                // example, subW=580 caps them at 48.
                if (d[i] > Math.Min(48.0, 0.11 * subW + 2.0)) continue;
                md.Add(d[i]);
            }
            if (md.Count < 2) return false;
            md.Sort();
            // Taking the upper median of the plausible gaps, o=12 gives an acceptance band for
            // each gap of 3.36..30.
            double o = md[md.Count / 2];
            if (o < 0.5) o = 1;
            double lo = 0.28 * o, hi = 2.5 * o;

            int bestI = 0, bestJ = 0, bestN = 0;
            // Each maximal run of consecutive in-band gaps is scored. A run needs at least 4 gaps;
            // the widest pixel extent wins, and ties go to the run with more gaps.
            for (int s = 0; s < K - 1; )
            {
                if (d[s] < lo || d[s] > hi || d[s] < 1) { s++; continue; }
                int e = s;
                while (e < K - 1 && d[e] >= lo && d[e] <= hi && d[e] >= 1) e++;
                int n = e - s;
                if (n >= 4)
                {
                    int p0 = pk[s]; int p1 = pk[e];
                    if (p1 - p0 > bestJ - bestI || (p1 - p0 == bestJ - bestI && n > bestN))
                    {
                        bestN = n; bestI = p0; bestJ = p1;
                    }
                }
                // Scanning resumes at the gap that ended the run, which the band test then skips.
                s = (e > s) ? e : s + 1;
            }
            // The run must span at least max(8, 1.8% of subW). peakCount is the number of gaps
            // plus one.
            if (bestJ - bestI < Math.Max(8, 0.018 * subW) || bestN < 4) return false;
            i0 = bestI;
            i1 = bestJ;
            peakCount = bestN + 1;
            return true;
        }

        /// <summary>
        /// 膨胀 阈 d'=0.24·max 易把「倾斜 θ」的 最右立柱 与 底条淡噪峰分开 有条 30% 低 ——从 i1 向右峰尾扩（onto i0 can't 碰），仍要经下方 m 的 N-pk 分割、RANSAC 有条。
        /// </summary>
        private static void ExtendI1ToRightmostLocalPeakInTickTrain(
            ref int i0, ref int i1, float[] sumD, int subW, float maxD)
        {
            // The search runs from i0+1 up to i0 + max(0.32·subW + 16, 2·width + 8), clipped to
            // subW-2. For example, subW=580 and width=100 give 208 columns. i1 only grows and i0
            // is never changed.
            if (sumD == null || subW < 3 || i0 < 0) return;
            float thr = Math.Max(0.12f, maxD * 0.028f);
            int w = i1 - i0;
            int maxRight = Math.Max((int)(0.32 * subW) + 16, w * 2 + 8);
            int hi = Math.Min(subW - 2, i0 + maxRight);
            int newR = i1;
            for (int t = i0 + 1; t < hi; t++)
            {
                if (t < 1) continue;
                if (sumD[t] < thr) continue;
                if (sumD[t] < sumD[t - 1]) continue;
                if (sumD[t] < sumD[t + 1]) continue;
                if (t > newR) newR = t;
            }
            if (newR > i1) i1 = newR;
        }

        private static void RefineSpanByDilatedColumnPeaks(
            ref int i0, ref int i1, float[] sumD, float td, int subW)
        {
            // Peaks are taken strictly inside the span above 0.24·td. When the last gap or the
            // second-to-last gap is abnormally large, the span is cut to end before it.
            if (sumD == null || (i1 - i0) < 10) return;
            // 缩短历史 WidenLeftI0_INTICK：下方再做 Wf 补边 可能把数字外侧灰柱当成「第 0 刻度」，左端极度色悬空
            int i0Hold = i0;
            int i1Hold = i1;
            var pk = new List<int>(32);
            int lo = Math.Max(1, i0Hold + 1);
            int hi = Math.Min(i1Hold, subW - 2);
            for (int i = lo; i < hi; i++)
            {
                if (sumD[i] < sumD[i - 1]) continue;
                if (sumD[i] < sumD[i + 1]) continue;
                if (sumD[i] < td * 0.24f) continue;
                pk.Add(i);
            }
            if (pk.Count < 4) return;
            double[] g = new double[pk.Count - 1];
            for (int t = 0; t < g.Length; t++) g[t] = (double)pk[t + 1] - pk[t];
            if (g.Length < 2) return;
            // The median leaves out the last gap, so an outlier there does not raise the reference
            // spacing.
            double o = MedianDoubleArraySegment(g, 0, Math.Max(1, g.Length - 1));
            if (o < 0.1) o = 1.0;
            double gL = g[g.Length - 1];
            double gP = g.Length >= 2 ? g[g.Length - 2] : gL;
            int cut = -1;
            // Example: peaks at 10, 22, 34, 46 and 80 give gaps 12, 12, 12, 34 and o=12. Since 34
            // > 20.4 and 34 > 12.96, the cut is 3 and the span becomes 10..46.
            if (gL > Math.Max(4.0, 1.7 * o)
                && (g.Length < 2 || gL > gP * 1.08))
                cut = g.Length - 1; // 弱 g[n−2]
            else if (g.Length >= 3 && gP > Math.Max(4.0, 1.6 * o) && gL < gP * 0.72)
                cut = g.Length - 2; // 如果用户强可见击点，还有右侧有以海间距弱的一跳
            if (cut < 0) return;
            int a2 = pk[0];
            int b2 = pk[cut];
            // The shortened span must keep at least max(8, 20% of the old width); otherwise
            // nothing changes.
            if (b2 - a2 < Math.Max(8, (i1Hold - i0Hold) * 0.20)) return;
            i0 = a2;
            i1 = b2;
        }

        /// <summary>
        /// For even lengths this returns the upper middle value: [3,5,7,9] gives 7. A segment out
        /// of range is handed to MedianDoubleArray.
        /// </summary>
        private static double MedianDoubleArraySegment(double[] a, int i0, int len)
        {
            if (a == null || len <= 0) return 0;
            if (i0 < 0 || i0 + len > a.Length) return MedianDoubleArray(a);
            var b = new List<double>(len);
            for (int i = 0; i < len; i++) b.Add(a[i0 + i]);
            b.Sort();
            return b[(int)(b.Count / 2)];
        }

        /// <summary>
        /// 若 [i0..i1] 上列和在带内存在一段**连续**「几乎断裂(暗条不足)」且宽度≥ 0.25 的 ea，则把右刻度终止列 设在带上 break 线前，避免假
        /// ghost 顺列 i0 和 i1 正圈选若干像素列 在竖线之上逐一白化(表现)。
        /// 仅在 <b>break</b> 在底带之间且字科尾大有。
        /// </summary>
        private static int RetrimMaxXByLargeColumnGap(
            int i0, int i1, float[] sumR, int subW, float lowT, int minBigGapW)
        {
            // A first rule looks for runs of at least minBigGapW columns below lowT. Only runs
            // starting more than 10% of subW and a quarter of the span to the right of i0 count,
            // and the rightmost qualifying run wins. The result ends one column before that run.
            if (i1 - i0 < 4 || subW < 2)
                return i1;
            float mean = 0;
            int cnt = 0;
            for (int i = i0; i <= i1; i++)
                if (i >= 0 && i < subW)
                {
                    mean += sumR[i];
                    cnt++;
                }

            if (cnt < 1)
                return i1;
            mean /= cnt;
            int gapS = -1;
            int lb = -1;
            for (int i = i0; i <= i1; i++)
            {
                if (i < 0 || i >= subW)
                    continue;
                if (sumR[i] < lowT)
                {
                    if (lb < 0)
                        lb = i;
                }
                else
                {
                    if (lb >= 0 && i - lb >= minBigGapW)
                    {
                        // 距底带远也成立 #gap；允许此处把刻度终止列 上移，避免在真实刻度处切断 true 右尾。在无真实暗断裂（如 EM 线在列投影，）时用下方跳变
                        if (lb - i0 > subW * 0.1 && lb > i0 + (i1 - i0) * 0.25)
                            gapS = lb;
                    }

                    lb = -1;
                }
            }

            // A low run still open at i1 is judged the same way, with i1+1-lb as its width.
            if (lb >= 0 && i1 + 1 - lb >= minBigGapW
                && lb - i0 > subW * 0.1 && lb > i0 + (i1 - i0) * 0.25)
                gapS = lb;
            if (gapS > i0)
                return gapS - 1; // 裁切正决断在空缺首列
            // 右端末刻度 # 右在膨胀后变成亮条、与空缺带同时出现的撤回断裂；或者在下方数 触发时，
            // 从末刻度向左跳 变的暗段反相后开头，对 ia = i11 取列 最后一群 暗亮。用更严的亮阈：成段明顯>暗以条上只剰的跨段亮 i0 + 上起下下切入内侧把刻度末前切掉。预
            float lowF = Math.Max(2f, mean * 0.22f);
            float high = Math.Max(3f, mean * 0.6f);
            for (int i = i1; i >= i0; i--)
            {
                if (i < 0 || i >= subW)
                    continue;
                if (i < i0 + (i1 - i0) * 0.65) // 右 ture 细节下上沿大段可能摇摆
                    continue;
                if (i < subW * 0.4) // Ds~PNG 里左端刻度是主窗口间的伪槽，反相略为稀疏两侧的于侧空隙跳变点
                    continue;
                if (sumR[i] < lowF && i - 1 >= i0 && sumR[i - 1] > high)
                    return i - 1;
            }
            return i1;
        }
    }
}
