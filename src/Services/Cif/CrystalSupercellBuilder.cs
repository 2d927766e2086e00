/*
 * Builds a display supercell around a crystal's unit cell and produces short labels for repeat
 * settings. ExpandDisplayUnitCells rebuilds the structure's atom list in place. It maps each atom
 * into fractional coordinates through the inverted lattice matrix, shifts it by every integer cell
 * offset in the requested range, and maps it back to Cartesian space. It skips any position where
 * an atom of the same element already sits at the same rounded coordinates. The single-count
 * overloads apply one repeat to all three axes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Media3D;

namespace EVNERIA.Services.Cif
{
    internal static class CrystalSupercellBuilder
    {
        internal static string DescribeRepeat(int repeatX, int repeatY, int repeatZ)
        {
            // A repeat n covers offsets -n through n, which is 2n+1 cells. For example, (1, 0, 2)
            // is described as 3×1×5.
            return (2 * repeatX + 1) + "×" + (2 * repeatY + 1) + "×" + (2 * repeatZ + 1) + " 超胞";
        }

        internal static string DescribeRepeat(int repeat)
        {
            // Only 1 and 2 get supercell labels here. Any other value, 0 included, falls to the
            // unit-cell label.
            switch (repeat)
            {
                case 1:
                    return "3×3×3 超胞";
                case 2:
                    return "5×5×5 超胞";
                default:
                    return "单胞";
            }
        }

        internal static void ExpandDisplayUnitCells(CrystalStructure structure, int repeatX, int repeatY, int repeatZ)
        {
            if (structure?.Atoms == null || structure.Atoms.Count == 0)
            {
                return;
            }

            // Negative counts are clamped to 0, so the loops below still run once on that axis.
            // When all three are 0, the atoms are left as they are.
            repeatX = Math.Max(0, repeatX);
            repeatY = Math.Max(0, repeatY);
            repeatZ = Math.Max(0, repeatZ);

            if (repeatX == 0 && repeatY == 0 && repeatZ == 0)
            {
                return;
            }

            Matrix3D latticeMatrix = structure.Cell.GetLatticeMatrix();
            // Matrix3D is a struct, so inverting this copy leaves latticeMatrix intact for the
            // conversion back to Cartesian. A singular lattice returns with the structure
            // unchanged.
            Matrix3D inverseLattice = latticeMatrix;
            if (!inverseLattice.HasInverse)
            {
                return;
            }

            inverseLattice.Invert();

            // The atoms are copied before the list is cleared because the same list is refilled
            // while the copy is read.
            List<CrystalAtom> originalAtoms = structure.Atoms.ToList();
            structure.Atoms.Clear();

            HashSet<string> uniqueAtoms = new HashSet<string>(StringComparer.Ordinal);

            // Before deduplication each atom yields (2x+1)(2y+1)(2z+1) positions. For example,
            // repeat 1 on every axis with 4 atoms gives 27 × 4 = 108 candidates. Offset 0 is
            // included, so the original atoms are re-added too.
            for (int nx = -repeatX; nx <= repeatX; nx++)
            {
                for (int ny = -repeatY; ny <= repeatY; ny++)
                {
                    for (int nz = -repeatZ; nz <= repeatZ; nz++)
                    {
                        foreach (CrystalAtom atom in originalAtoms)
                        {
                            Point3D originalFraction = inverseLattice.Transform(atom.Cartesian);
                            Point3D shiftedFraction = new Point3D(originalFraction.X + nx, originalFraction.Y + ny, originalFraction.Z + nz);
                            Point3D cartesian = latticeMatrix.Transform(shiftedFraction);
                            // The key is the element plus the Cartesian coordinates rounded to
                            // three decimals. Images that land on an already placed atom of the
                            // same element within that rounding, such as an atom on a shared cell
                            // face, are kept once.
                            string key = atom.Element + "|" + cartesian.X.ToString("0.000") + "|" + cartesian.Y.ToString("0.000") + "|" + cartesian.Z.ToString("0.000");
                            if (!uniqueAtoms.Add(key))
                            {
                                continue;
                            }

                            // The suffix is the list's count at this moment, and the count grows
                            // with each add, so every new label is distinct. For example, the
                            // fourth atom added from label Fe1 becomes Fe1_3.
                            structure.Atoms.Add(new CrystalAtom(
                                atom.Label + "_" + structure.Atoms.Count,
                                atom.Element,
                                cartesian,
                                atom.SiteLabel));
                        }
                    }
                }
            }
        }

        internal static void ExpandDisplayUnitCells(CrystalStructure structure, int repeat)
        {
            ExpandDisplayUnitCells(structure, repeat, repeat, repeat);
        }
    }
}
