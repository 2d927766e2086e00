/*
 * Builds a new copy of a molecule, optionally leaving out carbon atoms and hydrogen atoms (both
 * "H" and "D"), so that the source structure is never changed. Kept atoms are renumbered to close
 * the gaps, and every bond is either remapped to the new numbers or dropped.
 */
using System.Collections.Generic;

namespace EVNERIA.Services.Mol
{
    internal static class MolStructureHelper
    {
        /// <summary>
        /// A null source returns null, and when neither filter is set the result is a plain full
        /// copy.
        /// </summary>
        internal static MolStructure FilterVisibleAtoms(MolStructure source, bool hideCarbon, bool hideHydrogen)
        {
            if (source == null)
            {
                return null;
            }
            if (!hideCarbon && !hideHydrogen)
            {
                return Clone(source);
            }

            // Maps each kept atom's old index to its new index; atoms that were left out have no
            // entry.
            var map = new Dictionary<int, int>();
            var filtered = new MolStructure { Title = source.Title };
            for (var i = 0; i < source.Atoms.Count; i++)
            {
                var atom = source.Atoms[i];
                var element = atom.Element;
                if (hideCarbon && string.Equals(element, "C", System.StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (hideHydrogen && (string.Equals(element, "H", System.StringComparison.OrdinalIgnoreCase) || string.Equals(element, "D", System.StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // For atoms C, O, H with hideCarbon set, O moves from index 1 to 0 and H from 2 to
                // 1.
                map[i] = filtered.Atoms.Count;
                filtered.Atoms.Add(new MolAtom
                {
                    X = atom.X,
                    Y = atom.Y,
                    Z = atom.Z,
                    Element = atom.Element
                });
            }

            foreach (var bond in source.Bonds)
            {
                int mappedA;
                int mappedB;
                // A bond is dropped when either end is missing from the map. In the C, O, H
                // example, bond 0-1 is dropped and bond 1-2 becomes 0-1.
                if (!map.TryGetValue(bond.AtomA, out mappedA) || !map.TryGetValue(bond.AtomB, out mappedB))
                {
                    continue;
                }

                filtered.Bonds.Add(new MolBond
                {
                    AtomA = mappedA,
                    AtomB = mappedB,
                    Order = bond.Order
                });
            }
            return filtered;
        }

        /// <summary>
        /// Copies each atom's coordinates and element and each bond's ends and order into new
        /// objects, keeping the original indices, so edits to the result do not reach the source.
        /// </summary>
        private static MolStructure Clone(MolStructure source)
        {
            var clone = new MolStructure { Title = source.Title };
            foreach (var atom in source.Atoms)
            {
                clone.Atoms.Add(new MolAtom
                {
                    X = atom.X,
                    Y = atom.Y,
                    Z = atom.Z,
                    Element = atom.Element
                });
            }
            foreach (var bond in source.Bonds)
            {
                clone.Bonds.Add(new MolBond
                {
                    AtomA = bond.AtomA,
                    AtomB = bond.AtomB,
                    Order = bond.Order
                });
            }
            return clone;
        }
    }
}
