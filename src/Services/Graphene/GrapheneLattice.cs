/*
 * Holds the result of GrapheneGeometry.Build: atom centres in points, bonds as index pairs into
 * Atoms, and the bounding box of those centres with its derived size and centre.
 */
using System.Collections.Generic;

namespace EVNERIA.Services.Graphene
{
    /// <summary>
    /// 石墨烯晶格结果：二维原子坐标（pt）、包围盒及共价键。
    /// </summary>
    internal sealed class GrapheneLattice
    {
        internal GrapheneLattice(
            List<(float x, float y)> atoms,
            List<(int a, int b)> bonds,
            float minX, float minY, float maxX, float maxY)
        {
            // The lists are stored as passed, not copied, so later changes to them show through.
            Atoms = atoms;
            Bonds = bonds;
            MinX = minX;
            MinY = minY;
            MaxX = maxX;
            MaxY = maxY;
        }

        internal List<(float x, float y)> Atoms { get; }

        /// <summary>键列表：(atomIndexI, atomIndexJ)。</summary>
        internal List<(int a, int b)> Bonds { get; }

        internal float MinX { get; }
        internal float MinY { get; }
        internal float MaxX { get; }
        internal float MaxY { get; }

        /// <summary>
        /// Width and Height span atom centres only. A single cell with 50 pt edges measures 100 by
        /// about 86.6.
        /// </summary>
        internal float Width => MaxX - MinX;
        internal float Height => MaxY - MinY;
        internal float CenterX => (MinX + MaxX) * 0.5f;
        internal float CenterY => (MinY + MaxY) * 0.5f;
    }
}
