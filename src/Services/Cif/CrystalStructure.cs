/*
 * Holds a crystal in Cartesian space: atoms with labels, a normalized element and a position;
 * bonds as index pairs into the atom list; and the unit cell. GetCenter's unweighted centroid is
 * the origin the scene builder shifts all geometry to, and GetBoundingRadius measures from that
 * same point. Clone copies atoms, bonds and cell into an independent structure.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace EVNERIA.Services.Cif
{
    internal sealed class CrystalAtom
    {
        /// <summary>
        /// A null label becomes empty. A blank site label falls back to the atom label; otherwise
        /// it is trimmed. The element is normalized here, once, for all later lookups.
        /// </summary>
        internal CrystalAtom(string label, string element, Point3D cartesian, string siteLabel = null)
        {
            Label = label ?? string.Empty;
            SiteLabel = string.IsNullOrWhiteSpace(siteLabel) ? Label : siteLabel.Trim();
            Element = ElementPalette.Normalize(element);
            Cartesian = cartesian;
        }

        internal string Label { get; }
        /// <summary>CIF 对称位点名（如 Zr_site），组分面板分组用。</summary>
        internal string SiteLabel { get; }
        internal string Element { get; }
        internal Point3D Cartesian { get; set; }
    }

    internal readonly struct CrystalBond
    {
        internal CrystalBond(int atomA, int atomB, int order = 1)
        {
            AtomA = atomA;
            AtomB = atomB;
            // Orders of zero or less become single bonds.
            Order = order <= 0 ? 1 : order;
        }

        internal int AtomA { get; }
        internal int AtomB { get; }
        internal int Order { get; }

        /// <summary>
        /// Only orders 2 and 3 pass through; any other order, including 4 or more, draws as single.
        /// </summary>
        internal int DisplayOrder
        {
            get
            {
                if (Order == 2) return 2;
                if (Order == 3) return 3;
                return 1;
            }
        }
    }

    internal sealed class CrystalStructure
    {
        internal CrystalUnitCell Cell { get; set; } = new CrystalUnitCell();
        internal List<CrystalAtom> Atoms { get; } = new List<CrystalAtom>();
        internal List<CrystalBond> Bonds { get; } = new List<CrystalBond>();
        internal bool BondsFromFile { get; set; }

        internal string SourcePath { get; set; } = string.Empty;
        internal string Title { get; set; } = string.Empty;

        /// <summary>
        /// A plain average of the positions with no mass weighting, or the origin for an empty
        /// structure.
        /// </summary>
        internal Point3D GetCenter()
        {
            if (Atoms.Count == 0) return new Point3D(0, 0, 0);

            double sumX = 0, sumY = 0, sumZ = 0;
            foreach (var a in Atoms)
            {
                sumX += a.Cartesian.X;
                sumY += a.Cartesian.Y;
                sumZ += a.Cartesian.Z;
            }

            int count = Atoms.Count;
            return new Point3D(sumX / count, sumY / count, sumZ / count);
        }

        /// <summary>
        /// The largest atom distance from the centroid, never below 1, or 5 for an empty structure.
        /// </summary>
        internal double GetBoundingRadius()
        {
            if (Atoms.Count == 0) return 5.0;
            var center = GetCenter();
            double maxR = 0;
            foreach (var a in Atoms)
            {
                double dx = a.Cartesian.X - center.X;
                double dy = a.Cartesian.Y - center.Y;
                double dz = a.Cartesian.Z - center.Z;
                double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                if (d > maxR) maxR = d;
            }
            return Math.Max(1.0, maxR);
        }

        internal CrystalStructure Clone()
        {
            var clone = new CrystalStructure
            {
                SourcePath = this.SourcePath,
                Title = this.Title,
                Cell = this.Cell != null ? this.Cell.Clone() : new CrystalUnitCell(),
                BondsFromFile = this.BondsFromFile
            };
            foreach (var a in Atoms)
                clone.Atoms.Add(new CrystalAtom(a.Label, a.Element, a.Cartesian, a.SiteLabel));
            foreach (var b in Bonds)
                clone.Bonds.Add(b);
            return clone;
        }
    }
}
