/*
 * Describes, in millimetres, how two shapes sit relative to each other. Each bounding box is read
 * in points from Left/Top/Width/Height. The horizontal and vertical extents are then compared
 * separately to report a gap, an overlap or touching on each axis, with the text localized through
 * UiLanguageStore. TryDescribeTwoShapeSpacing also returns a key built from rounded coordinates.
 * TryRibbonLabelTwoShapes adds the centre-to-centre distance to the same text. If either shape's
 * bounds can't be read, the methods return false and leave the outputs empty.
 */
using System;
using System.Globalization;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 二选状态下的被选对象间距摘要（mm）、几何键与功能区紧凑标签。
    /// </summary>
    internal static class ShapeSpacingHelper
    {
        /// <summary>
        /// Points become mm by multiplying by 25.4/72; for example, 72 pt is 25.4 mm and 10 pt is
        /// about 3.53 mm.
        /// </summary>
        private const double PtPerInch = 72.0;
        private const double MmPerInch = 25.4;

        public static bool TryDescribeTwoShapeSpacing(
            Shape a,
            Shape b,
            out string line,
            out string geometryKey)
        {
            line = string.Empty;
            geometryKey = string.Empty;
            double la;
            double ta;
            double ra;
            double ba;
            double lb;
            double tb;
            double rb;
            double bb;
            if (!TryBounds(a, out la, out ta, out ra, out ba) ||
                !TryBounds(b, out lb, out tb, out rb, out bb))
            {
                return false;
            }

            var hx = AnalyzeAxisOverlap(la, ra, lb, rb);
            var vy = AnalyzeAxisOverlap(ta, ba, tb, bb);
            // Values of 0.001 pt or less count as touching. Gap and overlap are never both
            // positive, because AnalyzeAxisOverlap always returns zero for one of them.
            var hPart = hx.Gap > 0.001
                ? UiLanguageStore.UiText($"横向间距 {FmtMmFromPoints(hx.Gap)} mm", $"H-gap {FmtMmFromPoints(hx.Gap)} mm")
                : hx.Overlap > 0.001
                    ? UiLanguageStore.UiText($"横向重叠 {FmtMmFromPoints(hx.Overlap)} mm", $"H-overlap {FmtMmFromPoints(hx.Overlap)} mm")
                    : UiLanguageStore.UiText("横向接壤", "H-touch");
            var vPart = vy.Gap > 0.001
                ? UiLanguageStore.UiText($"纵向间距 {FmtMmFromPoints(vy.Gap)} mm", $"V-gap {FmtMmFromPoints(vy.Gap)} mm")
                : vy.Overlap > 0.001
                    ? UiLanguageStore.UiText($"纵向重叠 {FmtMmFromPoints(vy.Overlap)} mm", $"V-overlap {FmtMmFromPoints(vy.Overlap)} mm")
                    : UiLanguageStore.UiText("纵向接壤", "V-touch");
            // Gives text such as "H-gap 3.53 mm · V-overlap 5 mm".
            line = $"{hPart} · {vPart}";
            geometryKey = BuildGeometryKey(la, ta, ra, ba, lb, tb, rb, bb);
            return true;
        }

        /// <summary>用于层叠单线标签：含横/纵/中心距，文本较长。</summary>
        public static bool TryRibbonLabelTwoShapes(Shape a, Shape b, out string compact)
        {
            compact = string.Empty;
            // The bounds are read a second time because the describe call doesn't return them, and
            // its geometry key is thrown away.
            if (!TryDescribeTwoShapeSpacing(a, b, out var axisPart, out var _) ||
                !TryBounds(a, out var la, out var ta, out var ra, out var ba) ||
                !TryBounds(b, out var lb, out var tb, out var rb, out var bb))
            {
                return false;
            }

            var cax = (la + ra) * 0.5;
            var cay = (ta + ba) * 0.5;
            var cbx = (lb + rb) * 0.5;
            var cby = (tb + bb) * 0.5;
            // Distance between the centres in points, converted only when formatted; for example,
            // centres (0,0) and (30,40) give 50 pt, which is 17.64 mm.
            var centerDist = Math.Sqrt((cax - cbx) * (cax - cbx) + (cay - cby) * (cay - cby));
            compact = axisPart +
                      UiLanguageStore.UiText("｜中心 ", "｜ctr ") +
                      FmtMmFromPoints(centerDist) +
                      " mm";
            return true;
        }

        private static string BuildGeometryKey(
            double la,
            double ta,
            double ra,
            double ba,
            double lb,
            double tb,
            double rb,
            double bb)
        {
            // Each edge is rounded to a whole point, so moves smaller than a point usually keep
            // the same key. The format is "l,t,r,b|l,t,r,b", with shape a before shape b.
            return $"{(int)Math.Round(la)},{(int)Math.Round(ta)},{(int)Math.Round(ra)},{(int)Math.Round(ba)}|" +
                   $"{(int)Math.Round(lb)},{(int)Math.Round(tb)},{(int)Math.Round(rb)},{(int)Math.Round(bb)}";
        }

        private static string FmtMmFromPoints(double pointsPt) =>
            Math.Round(pointsPt * MmPerInch / PtPerInch, 2).ToString(CultureInfo.InvariantCulture);

        private static bool TryBounds(Shape s, out double l, out double t, out double r, out double b)
        {
            l = t = r = b = 0;
            try
            {
                l = s.Left;
                t = s.Top;
                // Width and height are clamped to a tiny positive value, so zero or negative sizes
                // still give right ≥ left and bottom ≥ top.
                var w = Math.Max((double)s.Width, 1e-6);
                var h = Math.Max((double)s.Height, 1e-6);
                r = l + w;
                b = t + h;
                return true;
            }
            catch
            {
                // Any exception while reading a property gives false, and the outputs stay 0.
                return false;
            }
        }

        /// <summary>两区间 [a0,a1]、[b0,b1]：间距 g（≥0）与重叠 o（一区间完全包含另一区间时 o 记为较短者的跨度）。</summary>
        private static (double Gap, double Overlap) AnalyzeAxisOverlap(double a0, double a1, double b0, double b1)
        {
            // The smaller end minus the larger start is the overlap length when positive and minus
            // the gap when negative. For example, [0,10] and [15,20] give −5, a gap of 5; [0,10]
            // and [5,20] give an overlap of 5; [0,10] and [2,4] give 2, the shorter span.
            var raw = Math.Min(a1, b1) - Math.Max(a0, b0);
            // The −1e-6 tolerance treats a tiny negative value as touching, which returns (0,0).
            if (raw >= -1e-6)
            {
                return (0d, Math.Max(0d, raw));
            }

            return (-raw, 0d);
        }
    }
}
