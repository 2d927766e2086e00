using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
    internal static partial class ArrangeStructureMatcher
    {
        private static ArrangeStructureRow BuildSimpleRow(List<Snap> row)
        {
            return new ArrangeStructureRow
            {
                Figures = row.OrderBy(s => s.Left).Select(s => ToFigureRef(s, ArrangeFigureRole.Normal)).ToList()
            };
        }

        private static ArrangeLayoutBand ToGridBand(ArrangeStructureRow row)
        {
            return new ArrangeLayoutBand { Kind = ArrangeLayoutBandKind.Row, Figures = row.Figures };
        }

        /// <summary>
        /// True when the figure's aspect differs from the others' median aspect by a factor of 2.2 or
        /// more (e.g. a wide banner among portrait panels); false when there is nothing to compare.
        /// </summary>
        private static bool IsAspectOutlier(Snap s, IEnumerable<Snap> others)
        {
            var aspects = others.Select(o => o.Aspect).ToList();
            if (aspects.Count == 0)
                return false;
            double med = Math.Max(1e-6, Median(aspects));
            double ratio = s.Aspect / med;
            return ratio >= 2.2 || ratio <= 1 / 2.2;
        }
    }
}
