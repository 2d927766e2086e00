/*
 * Draws a debug marker at one sweep station and converts a path shape into a sampled polyline for
 * the sweep. TryInsertDebugPathAnchor maps the station's normalized position to a slide point
 * using the plan's template size, then draws an oval centered on that point.
 * TryResolvePathPolyline first narrows the shape to an open-path leaf. It then tries a fixed chain
 * of sampling strategies from most to least faithful and stops at the first one that succeeds. It
 * reports which strategy produced the path and any validation warning.
 */
using Microsoft.Office.Interop.PowerPoint;
using MsoAutoShapeType = Microsoft.Office.Core.MsoAutoShapeType;
using MsoLineDashStyle = Microsoft.Office.Core.MsoLineDashStyle;
using MsoShapeType = Microsoft.Office.Core.MsoShapeType;
using MsoTriState = Microsoft.Office.Core.MsoTriState;
using MsoZOrderCmd = Microsoft.Office.Core.MsoZOrderCmd;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace EVNERIA.Services.Shape3D
{
    // 拆分自 CurveSweepBuilder 的路径解析与诊断分区

    internal static partial class CurveSweepBuilder
    {
        /// <summary>
        /// 在当前页插入一个小圆（实心填充、黑色边框、置于顶层）标记路径上某个站点的位置，
        /// 用于检查站点分布。
        /// </summary>
        internal static Shape TryInsertDebugPathAnchor(Slide slide, CurveSweepPlan plan, int stationIndex)
        {
            // Invalid inputs or an out-of-range station index return null rather than throwing, so
            // callers can treat the marker as optional.
            if (slide == null || plan == null || stationIndex < 0 || stationIndex >= plan.Stations.Count) return null;
            var st = plan.Stations[stationIndex];
            float tpl = ResolveTemplateSizePt(plan);
            // If the station cannot be mapped to slide coordinates, no marker is drawn.
            if (!TryResolveStationSlidePoint(plan, tpl, st.Position01, stationIndex, out float dcx, out float dcy)) return null;
            try
            {
                // Late binding through dynamic lets the Shapes and formatting calls pass integer
                // enum values to the COM object.
                dynamic dynSlide = slide;
                const float markerDiameterPt = 28f;
                const float markerInsetPt = 14f;
                // The inset is half the diameter, so the oval's center sits on the station point;
                // a point at (100, 200) gives left 86, top 186 and a 28pt circle.
                var sh = (Shape)dynSlide.Shapes.AddShape((int)MsoAutoShapeType.msoShapeOval, dcx - markerInsetPt, dcy - markerInsetPt, markerDiameterPt, markerDiameterPt);
                dynamic dsh = sh;
                dsh.Name = "EVNERIA-SweepAnchor";
                dsh.Fill.Visible = (int)MsoTriState.msoTrue;
                dsh.Fill.Solid();
                dsh.Fill.ForeColor.RGB = 0xFF0000;
                dsh.Fill.Transparency = 0.0f;
                dsh.Line.Visible = (int)MsoTriState.msoTrue;
                dsh.Line.Weight = 2.5f;
                dsh.Line.ForeColor.RGB = 0;
                // The marker is brought to the front so other shapes on the slide cannot hide it.
                dsh.ZOrder((int)MsoZOrderCmd.msoBringToFront);
                return sh;
            }
            catch { return null; }
        }

        private static bool TryResolvePathPolyline(
            Microsoft.Office.Interop.PowerPoint.Shape pathShape,
            float templateSizePt,
            out List<(float X, float Y)> path,
            out string sourceLabel,
            out string pathWarning)
        {
            path = null;
            sourceLabel = null;
            pathWarning = null;
            if (pathShape == null)
            {
                return false;
            }

            // If the leaf lookup yields null, the original shape is used instead.
            pathShape = ShapeCurvePathSampler.EnsureOpenPathLeaf(pathShape) ?? pathShape;
            // Spacing is the larger of the sampler's ink spacing and 12% of the template size,
            // with a 1.5pt floor; a 20pt template gives 2.4pt unless the ink spacing is larger.
            float sampleSpacingPt = Math.Max(
                ShapeCurvePathSampler.ResolveInkPathSamplingSpacingPt(templateSizePt),
                Math.Max(1.5f, templateSizePt * 0.12f));

            // Only the node-based fallbacks below use the calibration flag, to add a suffix to the
            // label.
            bool calibrated = false;
            // 主路径：墨迹匹配采样。
            if (ShapeCurvePathSampler.TryBuildInkMatchedFreeformPath(
                    pathShape, templateSizePt, out path, out sourceLabel))
            {
                // Validation returns a warning string or null; a warning does not make the method
                // fail.
                pathWarning = TryValidatePathAgainstShape(pathShape, path);
                return true;
            }

            // 其次：理论 Sweep 路径。
            if (ShapeCurvePathSampler.TryBuildSweepPathPolyline(pathShape, templateSizePt, out path, out sourceLabel))
            {
                pathWarning = TryValidatePathAgainstShape(pathShape, path);
                return true;
            }

            // The first two strategies supply their own label; from here on, each fallback sets a
            // fixed label.
            if (ShapeCurvePathSampler.TryBuildPathPolylineViaBBoxMapping(
                    pathShape,
                    sampleSpacingPt,
                    out path))
            {
                sourceLabel = "包围盒映射(回退)";
                pathWarning = TryValidatePathAgainstShape(pathShape, path);
                return true;
            }

            if (ShapeCurvePathSampler.TrySampleOpenPolylinePath(
                    pathShape,
                    sampleSpacingPt,
                    out path))
            {
                sourceLabel = "节点折线(回退)";
                // Calibration adjusts the sampled points toward the shape, and a successful
                // adjustment is recorded in the label.
                ShapeCurvePathSampler.TryCalibratePathPolylineToShape(pathShape, path, out calibrated);
                if (calibrated)
                {
                    sourceLabel += "+校准";
                }

                pathWarning = TryValidatePathAgainstShape(pathShape, path);
                return true;
            }

            if (ShapeCurvePathSampler.TrySampleOpenPath(
                    pathShape,
                    sampleSpacingPt,
                    out path))
            {
                sourceLabel = "Catmull(回退)";
                ShapeCurvePathSampler.TryCalibratePathPolylineToShape(pathShape, path, out calibrated);
                if (calibrated)
                {
                    sourceLabel += "+校准";
                }

                pathWarning = TryValidatePathAgainstShape(pathShape, path);
                return true;
            }

            if (ShapeCurvePathSampler.TryReadOpenPolylineControlPoints(pathShape, out path))
            {
                sourceLabel = "原始节点(回退)";
                ShapeCurvePathSampler.TryCalibratePathPolylineToShape(pathShape, path, out calibrated);
                if (calibrated)
                {
                    sourceLabel += "+校准";
                }

                pathWarning = TryValidatePathAgainstShape(pathShape, path);
                return true;
            }

            // This last fallback skips validation and always sets a warning, because the path only
            // approximates the shape's bounding box.
            if (ShapeCurvePathSampler.TryBuildBoundsCenterlinePath(pathShape, sampleSpacingPt, out path))
            {
                sourceLabel = "包围盒中线(回退)";
                pathWarning = "未能读取曲线路径节点，已沿路径形状包围盒中线近似分布。";
                return true;
            }

            // Reaching this point means every strategy failed, so the caller gets false and a
            // message asking for an open line or curve.
            pathWarning = "无法读取路径节点，请确认是开放线条/曲线。";
            return false;
        }
    }
}
