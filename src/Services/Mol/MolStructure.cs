/*
 * Holds a parsed molecule as a title, a list of atoms with 3D coordinates and element symbols, and
 * bonds that join two atoms by position in that list.
 */
using System.Collections.Generic;

namespace EVNERIA.Services.Mol;

internal sealed class MolStructure
{
    internal string Title { get; set; } = string.Empty;
    internal List<MolAtom> Atoms { get; } = new List<MolAtom>();
    internal List<MolBond> Bonds { get; } = new List<MolBond>();
}

internal sealed class MolAtom
{
    internal float X { get; set; }
    internal float Y { get; set; }
    internal float Z { get; set; }
    internal string Element { get; set; } = "C";
}

internal sealed class MolBond
{
    /// <summary>
    /// These are zero-based indices into MolStructure.Atoms.
    /// </summary>
    internal int AtomA { get; set; }
    internal int AtomB { get; set; }
    /// <summary>
    /// The parser always sets the order from the file, so this default applies only to bonds built
    /// elsewhere.
    /// </summary>
    internal int Order { get; set; } = 1;
}
