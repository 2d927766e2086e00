/*
 * Turns a parsed molecule into a crystal structure and inserts it as a ball-and-stick model on the
 * active PowerPoint slide. Insert checks for an open slide and at least one atom, converts the
 * molecule, loads the stored render options and passes everything to the crystal renderer with
 * fixed direction vectors and the requested width. The conversion keeps the bonds' zero-based atom
 * indices and orders unchanged.
 */
using System;
using System.Windows.Media.Media3D;
using Microsoft.Office.Interop.PowerPoint;
using EVNERIA.Services.Cif;

namespace EVNERIA.Services.Mol;

internal static class MolBallStickBuilder
{
    internal static Shape Insert(Application app, MolStructure mol, float widthCm = 10f)
    {
        if (app == null || app.ActiveWindow?.View?.Slide == null)
            throw new InvalidOperationException("请先打开幻灯片。");
        if (mol == null || mol.Atoms.Count == 0)
            throw new InvalidOperationException("分子为空。");

        CrystalStructure structure = ToCrystalStructure(mol);
        CifRenderOptions opts = CifRenderOptionsStore.LoadOrDefault();
        return CifRenderService.InsertBallStickModel(
            app, structure, opts, new Vector3D(0, 0, 0), new Vector3D(0, 1, 0), widthCm, true);
    }

    private static CrystalStructure ToCrystalStructure(MolStructure mol)
    {
        // Only a null title falls back to "Molecule"; an empty title stays empty.
        CrystalStructure s = new CrystalStructure { Title = mol.Title ?? "Molecule" };
        for (int i = 0; i < mol.Atoms.Count; i++)
        {
            MolAtom a = mol.Atoms[i];
            // Labels are generated from position, so the third atom becomes "M3".
            s.Atoms.Add(new CrystalAtom(
                $"M{i + 1}",
                a.Element,
                new Point3D(a.X, a.Y, a.Z),
                null));
        }

        foreach (MolBond b in mol.Bonds)
            s.Bonds.Add(new CrystalBond(b.AtomA, b.AtomB, b.Order));

        // With zero bonds this is false.
        s.BondsFromFile = s.Bonds.Count > 0;
        CrystalSceneBuilder.EnsureElementStyles(s, CifRenderOptionsStore.LoadOrDefault());
        return s;
    }
}
