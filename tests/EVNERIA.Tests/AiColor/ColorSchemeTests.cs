/*
 * Tests of the colour-scheme feature against a PowerPoint slide and the two per-user files it
 * stores. xUnit builds a new instance for each test, so the UserFiles field empties the style file
 * and the user library before every test, and Dispose puts them back afterwards. Shape colours are
 * compared as OLE values, whose low byte is red: "#102030" reads back as 0x302010.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EVNERIA.Services.ColorScheme;
using EVNERIA.Services.ColorTools;
using EVNERIA.UI;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.AiColor
{
    /// <summary>
    /// The colour-scheme dialog and the import, export, library and apply rules it rests on. Generating, colormaps, ASE
    /// files and slide swatches go through System.Windows.Media colours, which Mono lacks: followed through the code.
    /// </summary>
    [Collection("AiColor")]
    public class ColorSchemeTests : IDisposable
    {
        private readonly UserFiles _files = new UserFiles("color-scheme-style.json", "color-scheme-user-library.json");

        public void Dispose() => _files.Dispose();

        [Fact]
        public void ColorScheme_BuiltInPaletteAppliedToSelectionLeavesAndSaved()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            Shape a = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10, 10, 40, 40);
            Shape b = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeOval, 60, 10, 40, 40);
            Shape c = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 110, 10, 40, 40);
            // a and b are grouped, then the group and c are selected together; the colours
            // asserted below land on a, b and c in that order, so the group counts through its
            // members and not as one shape.
            Shape group = slide.Shapes.Range(new object[] { a.Name, b.Name }).Group();
            slide.Shapes.Range(new object[] { group.Name, c.Name }).Select();

            using (new ModalAnswers(f =>
            {
                if (f is ColorSchemeForm)
                    AiColorKit.All<ComboBox>(f).Single(x => x.Items.Contains("2. Ember")).SelectedIndex = 1;
            }))
                ColorSchemeService.RunWithDialog(app);

            var ember = new[] { "#781C24", "#BE4030", "#E88048", "#F4BE78", "#FAE8C4" };
            // Three shapes take the first three of the five colours, in order.
            Assert.Equal(ember.Take(3).Select(ColorCore.HexToOle), new[] { a, b, c }.Select(s => s.Fill.ForeColor.RGB));
            // The whole five-colour palette is stored as favourites, not only the three that were
            // used.
            Assert.Equal(ember, ColorSchemeStore.LoadOrDefault().Favorites);
        }

        [Fact]
        public void Apply_EmptyPaletteOrNoSelection_Refused()
        {
            var app = TestSlide.NewApp();
            // Nothing is selected here either, yet the empty palette is what gets reported, so
            // that check comes before the selection check.
            var ex = Assert.Throws<InvalidOperationException>(() => ColorSchemeApplier.ApplyToSelection(app, new List<string>(), false));
            Assert.Equal("收藏夹为空，无法应用。", ex.Message);
            ex = Assert.Throws<InvalidOperationException>(() => ColorSchemeApplier.ApplyToSelection(app, new[] { "#112233" }, true));
            Assert.Equal("请先选中至少一个可填充的形状。", ex.Message);
        }

        [Fact]
        public void Apply_WithLine_ColoursOutlineToo_AndSamplingReadsThemBack()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var s1 = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 10, 10, 40, 40);
            var s2 = slide.Shapes.AddShape(MsoAutoShapeType.msoShapeRectangle, 60, 10, 40, 40);
            slide.Shapes.Range(new object[] { s1.Name, s2.Name }).Select();

            Assert.Equal(2, ColorSchemeApplier.ApplyToSelection(app, new[] { "#102030" }, true));

            // With the line flag on, fill and outline take the same colour: "#102030" becomes
            // 0x302010, with red 0x10 in the low byte.
            Assert.All(new[] { s1, s2 }, s => Assert.Equal((0x302010, 0x302010), (s.Fill.ForeColor.RGB, s.Line.ForeColor.RGB)));
            // Four reads of one value, two fills and two outlines, come back as a single entry.
            Assert.Equal(new[] { "#102030" }, ColorSchemeApplier.SampleFromSelection(app));
        }

        /// <summary>
        /// Rows: "#aabbcc" and "AABBCC" merge into one upper-case entry, "#123" expands to
        /// "#112233", and Colors is ignored while Favorites is present; a blank entry is skipped
        /// and Colors is used when Favorites is absent; Favorites nested under Options is found; a
        /// file with no palette throws, which a null expected value marks.
        /// </summary>
        [Theory]
        [InlineData("{\"Favorites\":[\"#aabbcc\",\"AABBCC\",\"#123\"],\"Colors\":[\"#000000\"]}", "#AABBCC,#112233")]
        [InlineData("{\"Colors\":[\" \",\"#010203\"]}", "#010203")]
        [InlineData("{\"SchemaVersion\":1,\"Options\":{\"Favorites\":[\"#0a0b0c\"]}}", "#0A0B0C")]
        [InlineData("{\"other\":1}", null)]
        public void Import_JsonPalette(string json, string expected)
        {
            string path = Path.Combine(Path.GetTempPath(), "aicolor-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            try
            {
                if (expected == null)
                    Assert.Throws<InvalidOperationException>(() => ColorSchemeImportService.ImportFile(path));
                else
                    Assert.Equal(expected.Split(','), ColorSchemeImportService.ImportFile(path));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void SavedStyleFile_ImportsBackItsPalette_AndAnUnreadableFileGivesDefaults()
        {
            // Count 40 loads back as 12, so that value is not kept as saved; the favourites come
            // back upper-cased.
            ColorSchemeStore.Save(new ColorSchemeOptions { Favorites = new List<string> { "#ff0000", "#00FF00" }, Count = 40 });
            var loaded = ColorSchemeStore.LoadOrDefault();
            Assert.Equal(12, loaded.Count);
            Assert.Equal(new[] { "#FF0000", "#00FF00" }, loaded.Favorites);
            // The style file itself imports as a palette.
            Assert.Equal(new[] { "#FF0000", "#00FF00" }, ColorSchemeImportService.ImportFile(ColorSchemeStore.GetPath()));

            // Broken JSON yields defaults with no favourites rather than an exception.
            File.WriteAllText(ColorSchemeStore.GetPath(), "{ not json");
            Assert.Empty(ColorSchemeStore.LoadOrDefault().Favorites);
        }

        [Fact]
        public void Export_PythonAndRScriptsListThePaletteInOrder()
        {
            string py = Path.GetTempFileName(), r = Path.GetTempFileName();
            try
            {
                ColorSchemeExportService.ExportPython(new[] { "#112233", "#445566" }, py);
                ColorSchemeExportService.ExportR(new[] { "#112233", "#445566" }, r);
                // Carriage returns are stripped, so the check passes with either CRLF or LF line
                // ends.
                Assert.Contains("colors = [\n    \"#112233\",\n    \"#445566\",\n]", File.ReadAllText(py).Replace("\r", ""));
                Assert.Contains("cols <- c(\"#112233\", \"#445566\")", File.ReadAllText(r));
                Assert.Throws<InvalidOperationException>(() => ColorSchemeExportService.ExportR(new string[0], r));
            }
            finally
            {
                File.Delete(py);
                File.Delete(r);
            }
        }

        [Fact]
        public void UserLibrary_SameNameReplaces_NewestFirst_InvalidColoursDropped()
        {
            ColorSchemeUserLibraryStore.Add("Mine", new[] { "#111111" });
            ColorSchemeUserLibraryStore.Add("Other", new[] { "#222222" });
            // " mine " is trimmed and matched to "Mine" regardless of case; it replaces that entry
            // under the new spelling and moves to the front, its repeated colour is kept once, and
            // "#444" becomes "#444444".
            var replaced = ColorSchemeUserLibraryStore.Add(" mine ", new[] { "#333333", "#333333", "#444" });

            var palettes = ColorSchemeUserLibraryStore.Load().Palettes;
            Assert.Equal(new[] { "mine", "Other" }, palettes.Select(p => p.Name));
            Assert.Equal(new[] { "#333333", "#444444" }, palettes[0].DiscreteHex);
            Assert.Throws<ArgumentException>(() => ColorSchemeUserLibraryStore.Add("x", new string[0]));
            Assert.True(ColorSchemeUserLibraryStore.Remove(replaced.Id));
            // Removing an id that is already gone returns false rather than throwing.
            Assert.False(ColorSchemeUserLibraryStore.Remove(replaced.Id));
        }

        [Fact]
        public void UserLibrary_UnreadableFile_NotOverwrittenBySave()
        {
            string path = ColorSchemeUserLibraryStore.GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "{ \"Palettes\": [ { \"Name\": \"Kept\"");

            // Add throws and the file stays byte for byte as it was, so a library that cannot be
            // read is not replaced by one holding only the new palette.
            Assert.ThrowsAny<Exception>(() => ColorSchemeUserLibraryStore.Add("New", new[] { "#111111" }));
            Assert.Equal("{ \"Palettes\": [ { \"Name\": \"Kept\"", File.ReadAllText(path));
        }

        /// <summary>
        /// Indexes 0 and -5 both give the first built-in palette and 2 gives Ember, but 250 gives
        /// null: a negative index is treated as 0, while one far above the range is not brought
        /// back into it.
        /// </summary>
        [Theory]
        [InlineData(2, "Ember")]
        [InlineData(0, "Deep sea")]
        [InlineData(-5, "Deep sea")]
        [InlineData(250, null)]
        public void BuiltInPalettes_IndexOutsideRangeIsClamped(int index, string name)
        {
            Assert.True(ColorSchemeTheBestColorStore.TryLoadBuiltIn());
            Assert.Equal(name, ColorSchemeTheBestColorStore.FindByIndex(index)?.Name);
        }
    }
}
