/*
 * Builds a diagnostic snapshot of the 3D pose of each selected PowerPoint shape and renders the
 * snapshots as text. ProbeSelection gathers targets through Shape3DSelectionHelper and runs Probe
 * on each one. Probe fills a Report from the 2D frame and the ThreeD format, derives a half-height
 * and local axes through Shape3DLocalAxisMath, and builds a notes string. FormatReports then
 * prints every Report, one block per shape. Failed COM reads fall back to defaults or notes
 * instead of throwing, so one bad shape does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using PowerPointApp = Microsoft.Office.Interop.PowerPoint.Application;
using PowerPointShape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services.Shape3D {
    internal static class Shape3DPoseProbe {
        /// <summary>
        /// Raw MsoShapeType and MsoTriState values, compared against Type and Visible read through
        /// dynamic.
        /// </summary>
        private const int MsoShapeGroup = 6;
        private const int MsoLineType = 9;
        private const int MsoTriStateFalse = 0;

        /// <summary>
        /// Plain data holder that Probe fills and AppendReport prints; fields stay at their
        /// defaults when Probe returns early.
        /// </summary>
        internal sealed class Report {
            internal string ShapeName { get; set; }
            internal int ShapeId { get; set; }
            internal string ShapeKind { get; set; }
            internal float Left { get; set; }
            internal float Top { get; set; }
            internal float Width { get; set; }
            internal float Height { get; set; }
            internal float FlatRotation { get; set; }
            internal float RotationXRaw { get; set; }
            internal float RotationXNorm { get; set; }
            internal float RotationY { get; set; }
            internal float RotationZ { get; set; }
            internal float GroundZ { get; set; }
            internal float Depth { get; set; }
            internal float BevelTop { get; set; }
            internal float BevelBottom { get; set; }
            internal float HalfHeight3D { get; set; }
            internal float RecommendedCenterZ { get; set; }
            internal int PresetCamera { get; set; }
            internal float Perspective { get; set; }
            internal float SelectionCenterX { get; set; }
            internal float SelectionCenterY { get; set; }
            internal Shape3DLocalAxisMath.Axis3 LocalAxisX { get; set; }
            internal Shape3DLocalAxisMath.Axis3 LocalAxisY { get; set; }
            internal Shape3DLocalAxisMath.Axis3 LocalAxisZ { get; set; }
            internal int PaddingCandidateCount { get; set; }
            internal string Notes { get; set; }
        }

        /// <summary>
        /// Probes the shapes in the order CollectTargets returns them, one Report per shape.
        /// </summary>
        internal static IList<Report> ProbeSelection(PowerPointApp app) {
            var targets = Shape3DSelectionHelper.CollectTargets(app);
            var reports = new List<Report>(targets.Count);
            foreach (PowerPointShape shape in targets) {
                reports.Add(Probe(shape));
            }
            return reports;
        }

        /// <summary>
        /// Fills a Report in stages. Each stage depends on the values set before it, and an early
        /// return leaves the later fields at zero or default.
        /// </summary>
        internal static Report Probe(PowerPointShape shape) {
            // The Safe* helpers and ClassifyShape catch their own exceptions, so a Report is
            // produced even when shape is null.
            var report = new Report {
                ShapeName = SafeName(shape),
                ShapeId = SafeId(shape),
                ShapeKind = ClassifyShape(shape)
            };
            if (shape == null) {
                report.Notes = "形状为空。";
                return report;
            }

            report.Left = shape.Left;
            report.Top = shape.Top;
            report.Width = shape.Width;
            report.Height = shape.Height;
            report.FlatRotation = shape.Rotation;
            // Center of the unrotated 2D frame, for example Left 100 and Width 50 give X 125.
            report.SelectionCenterX = shape.Left + shape.Width * 0.5f;
            report.SelectionCenterY = shape.Top + shape.Height * 0.5f;

            try {
                dynamic fmt = shape.ThreeD;
                report.RotationXRaw = (float)fmt.RotationX;
                report.RotationXNorm = NormalizeRotationX(report.RotationXRaw);
                report.RotationY = (float)fmt.RotationY;
                // The flat 2D rotation is folded into RotationZ, so the matrix below sees the
                // combined spin about Z.
                report.RotationZ = (float)fmt.RotationZ + shape.Rotation;
                report.GroundZ = (float)fmt.Z;
                // Depth and bevel values are clamped at zero so that EstimateHalfHeight never sums
                // negatives.
                report.Depth = Math.Max(0f, (float)fmt.Depth);
                report.BevelTop = Math.Max(0f, (float)fmt.BevelTopDepth);
                report.BevelBottom = Math.Max(0f, (float)fmt.BevelBottomDepth);
                // Perspective and PresetCamera go through reflection helpers that return 0 when
                // the property is missing, so they never end up in this catch.
                report.Perspective = TryReadFloat(fmt, "Perspective");
                report.PresetCamera = TryReadInt(fmt, "PresetCamera");
            } catch {
                // When this read fails, the report keeps only the 2D frame, and the axes,
                // half-height and padding count are never computed.
                report.Notes = "无法读取三维格式。";
                return report;
            }

            report.HalfHeight3D = EstimateHalfHeight(report);
            // The recommended center height is simply the estimated half-height.
            report.RecommendedCenterZ = report.HalfHeight3D;
            report.PaddingCandidateCount = CountPaddingCandidates(shape);

            // The normalized X angle is used here, so NormalizeRotationX must run before the
            // matrix is built.
            Shape3DLocalAxisMath.Matrix3 m = Shape3DLocalAxisMath.FromPptAngles(
                report.RotationXNorm,
                report.RotationY,
                report.RotationZ);
            // The three axes are kept separately so that FormatReports can print each world
            // direction.
            Shape3DLocalAxisMath.ExtractLocalAxes(m, out Shape3DLocalAxisMath.Axis3 axX, out Shape3DLocalAxisMath.Axis3 axY, out Shape3DLocalAxisMath.Axis3 axZ);
            report.LocalAxisX = axX;
            report.LocalAxisY = axY;
            report.LocalAxisZ = axZ;

            var notes = new StringBuilder();
            notes.Append("矩阵约定 M=Rz·Ry·Rx；本地轴=矩阵列向量。");
            // For rod-like shapes the notes record which local axis is the long one and its world
            // direction, to three decimals.
            if (Shape3DRodRotationHelper.IsRodLike(shape)) {
                Shape3DLocalAxisMath.LocalAxis extAxis;
                Shape3DLocalAxisMath.Axis3 worldExt;
                Shape3DRodRotationHelper.ResolveSpinLocalAxisDetailed(shape, m, out extAxis, out worldExt);
                notes.Append(" 棍长轴→本地").Append(extAxis);
                notes.Append(" 世界(").Append(worldExt.X.ToString("0.###", CultureInfo.InvariantCulture));
                notes.Append(',').Append(worldExt.Y.ToString("0.###", CultureInfo.InvariantCulture));
                notes.Append(',').Append(worldExt.Z.ToString("0.###", CultureInfo.InvariantCulture));
                notes.Append(')');
            }
            // Suggests raising the bottom edge only when it sits below 45% of the recommended
            // center, for example a center of 24 pt flags GroundZ below 10.8 pt.
            if (report.GroundZ < report.RecommendedCenterZ * 0.45f) {
                notes.Append(" 建议 底边高度≈").Append(report.RecommendedCenterZ.ToString("0.#", CultureInfo.InvariantCulture));
                notes.Append("pt 使 pivot 接近几何中心。");
            }
            if (report.PaddingCandidateCount > 0) {
                notes.Append(" 检测到 ").Append(report.PaddingCandidateCount).Append(" 个相邻透明矩形（可能为补位）。");
            }
            // Describes which RotZ strategy applies to this shape, choosing among rod increment,
            // rod matrix long axis, matrix local axis and native increment.
            notes.Append(" RotZ按钮→");
            if (Shape3DRodRotationHelper.IsRodLike(shape)) {
                if (Shape3DRodRotationHelper.ShouldUseIncrementRotationZForRodSpin(shape, m)) {
                    notes.Append("三维路径：IncrementRotationZ + 锁棍心（面板 Z 变）。");
                } else {
                    notes.Append("矩阵长轴 M·R_long + 锁棍心（水平/竖直或已 3D 倾斜）。");
                }
            } else if (Shape3DPptNativeRotationHelper.NeedsMatrixLocalExtrusionSpin(shape)) {
                notes.Append("矩阵本地轴 M·R(-δ)+补偿（X/Y/Z ）。");
            } else {
                notes.Append("PPT IncrementRotationZ（非棍 upright）。");
            }
            report.Notes = notes.ToString();
            return report;
        }

        /// <summary>
        /// Returns a fixed message for null or empty input; otherwise a shared legend header comes
        /// first, then the reports separated by 40-dash lines.
        /// </summary>
        internal static string FormatReports(IList<Report> reports) {
            if (reports == null || reports.Count == 0) {
                return "无探测结果。";
            }
            var sb = new StringBuilder();
            sb.AppendLine("=== ALVOFEN-LORVARA 三维坐标系探测 ===");
            sb.AppendLine("约定：本地原点=2D选框左上角；+X右 +Y下 +Z挤出(Depth)；");
            sb.AppendLine("PPT原生 pivot=底边与地面交点；三维常把 pivot 抬到几何中心(Z≈半高)。");
            sb.AppendLine("RotZ 按钮≠底边高度：RotZ=旋转；功能区另一组 Z+/Z-=底边高度。");
            sb.AppendLine("多选 Rot：选区 pivot + 参考件(优先球)ΔW + 各件本地姿态 + 刚性平移。");
            sb.AppendLine("RotZ 策略：棍斜条→IncrementRotationZ+棍心；棍水平/3D倾斜→矩阵长轴；倾斜立方体 X/Y/Z→矩阵 M·R(-δ)。");
            sb.AppendLine();
            for (int i = 0; i < reports.Count; i++) {
                if (i > 0) {
                    sb.AppendLine(new string('-', 40));
                }
                AppendReport(sb, reports[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes one report as fixed lines with invariant-culture formatting, two decimals for
        /// sizes and angles and three for axis components.
        /// </summary>
        private static void AppendReport(StringBuilder sb, Report r) {
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[{0}] Id={1} 类型={2}", r.ShapeName, r.ShapeId, r.ShapeKind));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "选框 Left={0:0.##} Top={1:0.##} W={2:0.##} H={3:0.##} 平面Rot={4:0.##}°",
                r.Left, r.Top, r.Width, r.Height, r.FlatRotation));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "PPT角度 RX={0:0.##}°(归一{1:0.##}°) RY={2:0.##}° RZ={3:0.##}°",
                r.RotationXRaw, r.RotationXNorm, r.RotationY, r.RotationZ));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "距底边Z={0:0.##}pt Depth={1:0.##} 棱台T/B={2:0.##}/{3:0.##} 半高≈{4:0.##} 建议中心Z={5:0.##}",
                r.GroundZ, r.Depth, r.BevelTop, r.BevelBottom, r.HalfHeight3D, r.RecommendedCenterZ));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "选框中心(slide)=({0:0.##},{1:0.##}) 相机={2} 透视={3:0.##}°",
                r.SelectionCenterX, r.SelectionCenterY, r.PresetCamera, r.Perspective));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "本地X轴→ ({0:0.###},{1:0.###},{2:0.###})", r.LocalAxisX.X, r.LocalAxisX.Y, r.LocalAxisX.Z));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "本地Y轴→ ({0:0.###},{1:0.###},{2:0.###})", r.LocalAxisY.X, r.LocalAxisY.Y, r.LocalAxisY.Z));
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "本地Z轴(挤出)→ ({0:0.###},{1:0.###},{2:0.###})", r.LocalAxisZ.X, r.LocalAxisZ.Y, r.LocalAxisZ.Z));
            // Notes can be null when Probe returned before setting them.
            sb.AppendLine(r.Notes ?? string.Empty);
        }

        /// <summary>
        /// Sums extrusion and both bevels, then halves the total with a floor of 0.75. For example,
        /// Depth 36 with bevels 6 and 6 gives 24, and a flat shape gives 0.75.
        /// </summary>
        private static float EstimateHalfHeight(Report r) {
            // Depth at or below 0.01 counts as no extrusion.
            float ext = r.Depth > 0.01f ? r.Depth : 0f;
            float full3d = ext + r.BevelTop + r.BevelBottom;
            return Math.Max(0.75f, full3d * 0.5f);
        }

        /// <summary>
        /// Counts invisible rectangles whose centers fall inside a window around the shape. Returns
        /// 0 when no parent slide is found.
        /// </summary>
        private static int CountPaddingCandidates(PowerPointShape shape) {
            Microsoft.Office.Interop.PowerPoint.Slide slide = ShapeThreeDFormatHelper.TryGetParentSlide(shape);
            if (slide == null) {
                return 0;
            }
            // The window reaches 1.05 frame sizes past each side. Left 100 and Width 50 give a
            // horizontal range of 47.5 to 202.5.
            float margin = 1.05f;
            float left = shape.Left - shape.Width * margin;
            float top = shape.Top - shape.Height * margin;
            float right = shape.Left + shape.Width * (1f + margin);
            float bottom = shape.Top + shape.Height * (1f + margin);
            int count = 0;
            try {
                foreach (PowerPointShape item in slide.Shapes) {
                    // Matching by Id skips the probed shape itself.
                    if (item.Id == shape.Id) {
                        continue;
                    }
                    if (!IsInvisibleRect(item)) {
                        continue;
                    }
                    float cx = item.Left + item.Width * 0.5f;
                    float cy = item.Top + item.Height * 0.5f;
                    if (cx >= left && cx <= right && cy >= top && cy <= bottom) {
                        count++;
                    }
                }
            } catch {
            }
            return count;
        }

        /// <summary>
        /// A shape counts as an invisible rectangle only when it is not a group and both its fill
        /// and its line are hidden. Read errors give false.
        /// </summary>
        private static bool IsInvisibleRect(PowerPointShape shape) {
            try {
                dynamic item = shape;
                if ((int)item.Type == MsoShapeGroup) {
                    return false;
                }
                if ((int)item.Fill.Visible == MsoTriStateFalse && (int)item.Line.Visible == MsoTriStateFalse) {
                    return true;
                }
            } catch {
            }
            return false;
        }

        /// <summary>
        /// The line and group checks come before any ThreeD read. Otherwise the shape is classed by
        /// depth and bevel, with 0.01 as the threshold for each. Any read failure, including a null
        /// shape, yields the unknown label.
        /// </summary>
        private static string ClassifyShape(PowerPointShape shape) {
            try {
                int type = (int)((dynamic)shape).Type;
                if (type == MsoLineType) {
                    return "线/棍";
                }
                if (type == MsoShapeGroup) {
                    return "组合";
                }
                dynamic fmt = shape.ThreeD;
                float depth = Math.Max(0f, (float)fmt.Depth);
                float bt = Math.Max(0f, (float)fmt.BevelTopDepth);
                float bb = Math.Max(0f, (float)fmt.BevelBottomDepth);
                float bevel = bt + bb;
                if (depth > 0.01f && bevel < 0.01f) {
                    return "挤出体(立方体等)";
                }
                // Shapes with both depth and bevel, or with neither, fall through to the generic
                // label.
                if (depth < 0.01f && bevel > 0.01f) {
                    return "棱台体(球等)";
                }
                return "其它三维";
            } catch {
                return "未知";
            }
        }

        /// <summary>
        /// Shifts X rotation by one turn when it lies beyond ±90, for example 300 becomes -60.
        /// Values within [-90, 90] pass through unchanged.
        /// </summary>
        private static float NormalizeRotationX(float rotationX) {
            if (rotationX > 90f) {
                rotationX -= 360f;
            } else if (rotationX < -90f) {
                rotationX += 360f;
            }
            return rotationX;
        }

        /// <summary>
        /// Reads the named property late-bound through InvokeMember, so a missing property or
        /// failed conversion yields 0 instead of an exception.
        /// </summary>
        private static float TryReadFloat(dynamic threeD, string name) {
            try {
                object target = threeD;
                return Convert.ToSingle(target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null), CultureInfo.InvariantCulture);
            } catch {
                return 0f;
            }
        }

        /// <summary>
        /// Same late-bound read as TryReadFloat, converted to int, with 0 on any failure.
        /// </summary>
        private static int TryReadInt(dynamic threeD, string name) {
            try {
                object target = threeD;
                return Convert.ToInt32(target.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, target, null), CultureInfo.InvariantCulture);
            } catch {
                return 0;
            }
        }

        /// <summary>
        /// Falls back to "?" when Name is null or its read throws.
        /// </summary>
        private static string SafeName(PowerPointShape shape) {
            try {
                return shape.Name ?? "?";
            } catch {
                return "?";
            }
        }

        /// <summary>
        /// Falls back to 0 when the Id read throws, which includes a null shape.
        /// </summary>
        private static int SafeId(PowerPointShape shape) {
            try {
                return shape.Id;
            } catch {
                return 0;
            }
        }
    }
}
