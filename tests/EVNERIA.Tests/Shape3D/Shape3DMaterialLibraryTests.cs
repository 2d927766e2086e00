/*
 * Drives the material library window against a throwaway library file. It applies a built-in metal
 * entry to a box, then saves the box's changed format as a new user entry. OverrideLibraryPath
 * redirects the store to a temp path and is reset in finally, with the file deleted, so the user's
 * own library is untouched.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.Shape3D;
using Microsoft.Office.Core;
using Xunit;
using static EVNERIA.Tests.Shape3D.Shape3DTestKit;

namespace EVNERIA.Tests.Shape3D
{
    [Collection("Shape3DSettings")]
    public class Shape3DMaterialLibraryTests
    {
        [Fact]
        public void LibraryWindow_AppliesTheChosenMaterialAndSavesTheSelectionAsANewEntry()
        {
            string lib = Path.Combine(Path.GetTempPath(), "s3d-lib-" + System.Guid.NewGuid().ToString("N") + ".json");
            Shape3DSceneMaterialLibraryStore.OverrideLibraryPath = lib;
            try
            {
                var app = TestSlide.NewApp();
                var a = AddBox(TestSlide.Of(app), 100, 100, depth: 10);
                Select(a);
                using (var form = new MaterialLibraryForm(app))
                {
                    form.Show();
                    var list = DialogDriver.Find<ListView>(form, l => true);
                    // Built-in entries are listed from the start, and their count is the baseline
                    // for the added entry.
                    int builtIns = list.Items.Count;
                    Assert.True(builtIns > 0, "the library starts with its built-in materials");

                    var metal = list.Items.Cast<ListViewItem>()
                        .First(i => ((Shape3DSceneMaterialEntry)i.Tag).PresetMaterial == (int)MsoPresetMaterial.msoMaterialMetal);
                    metal.Selected = true;
                    DialogDriver.Find<Button>(form, b => b.Text == "应用到选区").PerformClick();
                    Assert.Equal(MsoPresetMaterial.msoMaterialMetal, a.ThreeD.PresetMaterial);

                    // The format is changed before saving so the new entry can be told apart from
                    // the metal one.
                    a.ThreeD.PresetMaterial = MsoPresetMaterial.msoMaterialWarmMatte;
                    a.ThreeD.BevelTopType = MsoBevelType.msoBevelCircle;
                    DialogDriver.Find<Button>(form, b => b.Text == "从选区保存").PerformClick();
                    Assert.Equal(builtIns + 1, list.Items.Count);
                    // The new entry must also be persisted, not only listed, so it is read back
                    // from the store as non-built-in.
                    Assert.Contains(Shape3DSceneMaterialLibraryStore.LoadEntries(), e => !e.BuiltIn && e.PresetMaterial == (int)MsoPresetMaterial.msoMaterialWarmMatte);
                }
            }
            finally
            {
                Shape3DSceneMaterialLibraryStore.OverrideLibraryPath = null;
                File.Delete(lib);
            }
        }
    }
}
