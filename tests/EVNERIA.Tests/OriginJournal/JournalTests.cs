/*
 * Tests the journal template library, its editor, import and export, the remote version check and
 * the font scaling of resized groups, mostly without the ribbon. The library tests run inside a
 * UserFilesGuard over the user library and state files. They share the JournalUserFiles collection
 * with the ribbon tests, so the two sets never touch those files at the same time. Templates merge
 * by name: a user entry with the built-in journal's name takes its place in GetMergedTemplates.
 * The font-sync tests build a grouped graph on a new slide, resize it and call
 * HandleAfterShapeSizeChange directly after each resize.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using EVNERIA.Services;
using EVNERIA.StandInServers;
using Microsoft.Office.Core;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.OriginJournal
{
    [Collection("JournalUserFiles")]
    public class JournalTests
    {
        /// <summary>
        /// Only the library and state paths are guarded here, since these tests do not touch the
        /// layout store.
        /// </summary>
        private static UserFilesGuard Guard() =>
            new UserFilesGuard(JournalTemplateStore.GetUserLibraryPath(), JournalTemplateStateStore.GetStateFilePath());

        [Fact]
        public void JournalList_BuiltInLibraryListedAndUserEntryReplacesItByName()
        {
            using (Guard())
            {
                // Assert.Single also proves the built-in library holds exactly one journal.
                var builtIn = Assert.Single(JournalTemplateStore.GetMergedTemplates());
                Assert.True(builtIn.IsFromBuiltIn);
                Assert.Equal(17.5, builtIn.DoubleColumnCm);
                // Its column spacing resolves to 2 mm.
                Assert.Equal(2, builtIn.ResolvedColumnSpacingMm);

                // DeepClone keeps the name, so upserting the copy gives a user entry with the same
                // name as the built-in one.
                var mine = builtIn.DeepClone();
                mine.DoubleColumnCm = 18;
                JournalTemplateStore.UpsertUserTemplate(mine);

                // There is still one entry: the user copy replaces the built-in journal instead of
                // being listed next to it.
                var merged = Assert.Single(JournalTemplateStore.GetMergedTemplates());
                Assert.False(merged.IsFromBuiltIn);
                Assert.Equal(18, merged.DoubleColumnCm);
            }
        }

        /// <summary>Manage / spec: the editor the (WPF) list window opens; editing the built-in journal saves a user copy.</summary>
        [Fact]
        public void JournalEditor_EditingTheBuiltInJournalSavesAUserCopy()
        {
            using (Guard())
            {
                var builtIn = JournalTemplateStore.GetMergedTemplates().Single();
                using (var edit = new EVNERIA.UI.JournalTemplateEditorForm(builtIn.DeepClone(), builtIn.IsFromBuiltIn))
                {
                    // Shown modelessly, so the calls below run without a modal loop that would
                    // need answering.
                    edit.Show();
                    var field = typeof(EVNERIA.UI.JournalTemplateEditorForm).GetField("_doubleCm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                    ((System.Windows.Forms.NumericUpDown)field.GetValue(edit)).Value = 18;
                    ((System.Windows.Forms.Button)edit.AcceptButton).PerformClick();
                    // The result has no id and is marked custom, so upserting it adds a user entry
                    // instead of changing the built-in one.
                    Assert.Null(edit.ResultEntry.Id);
                    Assert.True(edit.ResultEntry.IsCustomTemplate);
                    JournalTemplateStore.UpsertUserTemplate(edit.ResultEntry);
                }

                var merged = Assert.Single(JournalTemplateStore.GetMergedTemplates());
                Assert.False(merged.IsFromBuiltIn);
                Assert.Equal(18, merged.DoubleColumnCm);
                // The copy keeps the built-in name, which is what lets it replace the built-in
                // journal in the merged list.
                Assert.Equal(builtIn.TemplateName, merged.TemplateName);
            }
        }

        [Fact]
        public void JournalImport_ThenExport_UserLibraryRoundTrips()
        {
            using (Guard())
            {
                string src = Path.GetTempFileName(), dst = Path.GetTempFileName();
                // Two entries, the second with an empty name; only Demo is expected to be
                // imported.
                File.WriteAllText(src, "[{\"JournalName\":\"Demo\",\"SingleCm\":8,\"SubFigureGapCm\":0.3},{\"JournalName\":\"\"}]");

                // The return value counts imported entries, which is 1 the first time.
                Assert.Equal(1, JournalTemplateStore.ImportFromFile(src, replaceExistingNames: false));
                // The same name again is skipped unless replacing is asked for.
                Assert.Equal(0, JournalTemplateStore.ImportFromFile(src, replaceExistingNames: false));
                // With replacing asked for, the overwritten Demo entry counts as imported again.
                Assert.Equal(1, JournalTemplateStore.ImportFromFile(src, replaceExistingNames: true));

                // The library is exported, the library file is then overwritten with an empty JSON
                // object, and the exported file is imported back into it.
                JournalTemplateStore.ExportUserLibraryToFile(dst);
                File.WriteAllText(JournalTemplateStore.GetUserLibraryPath(), "{}");
                Assert.Equal(1, JournalTemplateStore.ImportFromFile(dst, replaceExistingNames: false));
                var demo = JournalTemplateStore.GetUserTemplatesOnly().Single();
                Assert.Equal("Demo", demo.TemplateName);
                // The legacy cm gap becomes both split mm gaps.
                Assert.Equal(3, demo.ResolvedColumnSpacingMm, 6);
                // SubFigureGapCm 0.3 is 3 mm, so row and column spacing both come out as 3,
                // checked to six decimal places.
                Assert.Equal(3, demo.ResolvedRowSpacingMm, 6);
                File.Delete(src);
                File.Delete(dst);
            }
        }

        [Fact]
        public void JournalImport_FileWithoutTemplatesIsRefused()
        {
            using (Guard())
            {
                string src = Path.GetTempFileName();
                // An object with an empty journals array holds no templates, and ImportFromFile
                // throws instead of returning 0.
                File.WriteAllText(src, "{\"journals\":[]}");
                Assert.Throws<InvalidOperationException>(() => JournalTemplateStore.ImportFromFile(src, false));
                File.Delete(src);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task JournalCheckUpdate_ReadsTheRemoteVersionFromTheStandIn()
        {
            // A local HTTP server on a free port answers the version path with the line
            // journals.version=2.
            using (var server = new JournalLibraryServer(new[] { "journals.version=2" }))
            {
                server.Start(OjKit.FreePort());
                string url = server.BaseUrl + JournalLibraryServer.VersionPath;

                // Local version 1 against remote 2: the check succeeds, reports 2, and its message
                // includes the local version.
                var newer = await JournalTemplateStore.CheckRemoteLibraryVersionAsync(url, "1", CancellationToken.None);
                Assert.True(newer.Success);
                Assert.Equal("2", newer.RemoteVersion);
                Assert.Contains(" 1", newer.Message);

                // Equal versions also succeed, but they give a different message.
                var same = await JournalTemplateStore.CheckRemoteLibraryVersionAsync(url, "2", CancellationToken.None);
                Assert.True(same.Success);
                Assert.NotEqual(newer.Message, same.Message);

                // A path the server does not serve gives Success false rather than an exception.
                var missing = await JournalTemplateStore.CheckRemoteLibraryVersionAsync(server.BaseUrl + "/nothing", "1", CancellationToken.None);
                Assert.False(missing.Success);
            }
        }

        [Fact]
        public void GroupScaleFontSync_ResizingATaggedGroupScalesItsText()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // OriginGraph builds a grouped graph with the given axis titles plus tick labels;
            // MarkGroupForFontSync tags it for scaling.
            var graph = OjKit.OriginGraph(slide, new[] { "Time (s)" }, new[] { "Intensity" });
            GroupScaleFontSyncService.MarkGroupForFontSync(graph);
            var title = OjKit.Leaves(graph).Single(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.TextRange.Text == "Time (s)");

            // Both sides are halved, so text is expected at half size: 6 pt is half of the 12 pt
            // title size the two-step test starts from.
            graph.Width *= 0.5f;
            graph.Height *= 0.5f;
            GroupScaleFontSyncService.HandleAfterShapeSizeChange(graph);

            Assert.Equal(6f, title.TextFrame.TextRange.Font.Size, 2);
            Assert.Equal(5f, OjKit.Leaves(graph).First(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.TextRange.Text == "0").TextFrame.TextRange.Font.Size, 2);
        }

        [Fact]
        public void GroupScaleFontSync_ShrinkingInTwoStepsScalesTextOncePerStep()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            var graph = OjKit.OriginGraph(slide, new[] { "Time (s)" }, new[] { "Intensity" });
            GroupScaleFontSyncService.MarkGroupForFontSync(graph);
            var title = OjKit.Leaves(graph).Single(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.TextRange.Text == "Time (s)");

            try
            {
                graph.Width *= 0.5f;
                GroupScaleFontSyncService.HandleAfterShapeSizeChange(graph);
                // The pause puts time between the two resizes before the second call.
                Thread.Sleep(150);
                graph.Height *= 0.5f;
                GroupScaleFontSyncService.HandleAfterShapeSizeChange(graph);

                // Each step halves one side, and the text is expected to shrink by 0.75 per step:
                // 12 × 0.75 × 0.75 = 6.75 pt, compared to one decimal place.
                Assert.Equal(12f * 0.75f * 0.75f, title.TextFrame.TextRange.Font.Size, 1);
            }
            finally
            {
                // The gesture is still open; its state must not reach other tests' shapes of the same id.
                GroupScaleFontSyncService.BindHostApplication(null);
            }
        }

        [Fact]
        public void GroupScaleFontSync_UntaggedGroupKeepsItsText()
        {
            var app = TestSlide.NewApp();
            var slide = TestSlide.Of(app);
            // MarkGroupForFontSync is not called here, so the handler is expected to leave the
            // text alone.
            var graph = OjKit.OriginGraph(slide, new[] { "Time (s)" }, new[] { "Intensity" });

            graph.Width *= 0.5f;
            graph.Height *= 0.5f;
            GroupScaleFontSyncService.HandleAfterShapeSizeChange(graph);

            // Every text leaf stays at 10 pt or more, so none was scaled by the halving.
            Assert.All(OjKit.Leaves(graph).Where(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue),
                s => Assert.True(s.TextFrame.TextRange.Font.Size >= 10f));
        }
    }
}
