/*
 * Bundles the three settings of an inset's decor outline into one immutable value: line weight in
 * points, dash style and OLE RGB color. It is built either from user options or from a style
 * snapshot.
 */
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    internal readonly struct InsetDecorLineStyle
    {
        internal InsetDecorLineStyle(float weightPt, int dashStyle, int colorOleRgb)
        {
            WeightPt = weightPt;
            DashStyle = dashStyle;
            ColorOleRgb = colorOleRgb;
        }

        internal float WeightPt { get; }
        internal int DashStyle { get; }
        internal int ColorOleRgb { get; }

        /// <summary>
        /// A null options object falls back to a fresh snapshot's defaults. These equal
        /// InsetFigureUserOptions' own defaults: 0.9 pt, dash style 2 and the same color.
        /// </summary>
        internal static InsetDecorLineStyle FromOptions(InsetFigureUserOptions options)
        {
            if (options == null)
            {
                return FromSnapshot(new InsetFigureStyleSnapshot());
            }

            return new InsetDecorLineStyle(options.DecorLineWeightPt, options.DecorDashStyle, options.DecorLineColorOleRgb);
        }

        internal static InsetDecorLineStyle FromSnapshot(InsetFigureStyleSnapshot snapshot)
        {
            InsetFigureStyleSnapshot s = snapshot ?? new InsetFigureStyleSnapshot();
            return new InsetDecorLineStyle(s.LineWeightPt, s.MsoLineDashStyle, s.LineColorOleRgb);
        }
    }
}
