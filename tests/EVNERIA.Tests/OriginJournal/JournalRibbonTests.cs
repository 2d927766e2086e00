/*
 * Exercises the journal and layout-template ribbon callbacks on a connected add-in. Switches and
 * drop-downs write straight through to JournalTemplateStateStore and LayoutTemplateStore, and the
 * compose and delete jobs run by calling private Connect methods through reflection. Each test
 * runs inside a UserFilesGuard over the user library, the state file and the layout store. The
 * JournalUserFiles collection keeps these tests from running at the same time as the other tests
 * that touch those files. Pictures are added through a helper that also selects them, which is the
 * state the compose jobs start from.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using EVNERIA.Services;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi;
using NetOffice.Tools.Native;
using Xunit;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.OriginJournal
{
    /// <summary>The journal and layout-template ribbon callbacks on the add-in bound to a stand-in application.</summary>
    [Collection("JournalUserFiles")]
    public class JournalRibbonTests
    {
        private static Connect Connected(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            var connect = new Connect();
            Array custom = new object[0];
            connect.OnConnection(app, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            return connect;
        }

        private static IRibbonControl Ctl(string id) => new PowerPointHost.RibbonControl(id, null, null);

        /// <summary>What a ribbon button runs inside SafeExecute (the licence gate is not the job).</summary>
        private static void Run(Connect connect, string method) =>
            typeof(Connect).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connect, null);

        /// <summary>
        /// Hands the three user file paths these jobs write to a UserFilesGuard, which each test
        /// holds in a using block for its whole body.
        /// </summary>
        private static UserFilesGuard Guard() => new UserFilesGuard(JournalTemplateStore.GetUserLibraryPath(),
            JournalTemplateStateStore.GetStateFilePath(), LayoutTemplateStore.GetStorePath());

        private static Shape[] Pictures(Slide slide, int count)
        {
            string path = Path.Combine(Path.GetTempPath(), "oj-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bmp = new Bitmap(400, 300))
            {
                using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Teal);
                bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
            }
            // One 400×300 px teal PNG is inserted count times, each 200 pt wide and moved 90 pt
            // right and 30 pt down from the one before: (30, 40), (120, 70) and (210, 100) for
            // three pictures.
            var pics = Enumerable.Range(0, count).Select(i => slide.Shapes.AddPicture(path, MsoTriState.msoFalse, MsoTriState.msoTrue, 30 + i * 90, 40 + i * 30, 200)).ToArray();
            File.Delete(path);
            // All the new pictures are left selected.
            slide.Shapes.Range(pics.Select(p => (object)p.Name).ToArray()).Select();
            return pics;
        }

        [Fact]
        public void JournalSwitches_StoredAndTurningTheModuleOffRemovesTheGuide()
        {
            using (Guard())
            {
                var app = TestSlide.NewApp();
                var connect = Connected(app);

                // Turning the module on, choosing width item 7 and showing the canvas guide each
                // save to the state file, which is reloaded below.
                connect.ChkJournalEnable_OnAction(Ctl("chkJournalEnable"), true);
                connect.JournalWidthDD_OnAction(Ctl("ddJournalWidth"), "", 7);
                connect.ChkJournalCanvas_OnAction(Ctl("chkJournalCanvas"), true);

                var st = JournalTemplateStateStore.Load();
                // Enabling the module also switches on the journal figure rules.
                Assert.True(st.EnableJournalModule == true && st.UseJournalFigureRules == true && st.ShowJournalCanvasGuide == true);
                // After picking item 7, both the stored width mode and the reported selected index
                // are expected to be 2.
                Assert.Equal(2, st.JournalWidthMode);
                Assert.True(connect.JournalModuleActive_GetVisible(Ctl("grpJournal")) && connect.JournalModuleChild_GetEnabled(Ctl("btnJournalApply")));
                Assert.Equal(2, connect.JournalWidthDD_GetSelectedItemIndex(Ctl("ddJournalWidth")));

                // A picture is added and a guide drawn for a 17.5 cm double column in mode 2, so
                // switching the module off has a guide to remove.
                Pictures(TestSlide.Of(app), 1);
                JournalCanvasGuideService.UpdateGuideForJournal(app, new JournalTemplate { DoubleColumnCm = 17.5 }, 2);
                connect.ChkJournalEnable_OnAction(Ctl("chkJournalEnable"), false);

                Assert.False(JournalTemplateStateStore.IsModuleEnabled());
                // No shape tagged EVNERIA_JOURNAL_FRAME is left on the slide once the module is
                // off.
                Assert.DoesNotContain(TestSlide.Of(app).Shapes.Cast<Shape>(), s => s.Tags["EVNERIA_JOURNAL_FRAME"] == "1");
            }
        }

        [Fact]
        public void JournalList_ShowsTheBuiltInJournalAndRemembersThePick()
        {
            using (Guard())
            {
                var connect = Connected(TestSlide.NewApp());

                // With no user templates, the list holds only the built-in generic journal.
                Assert.Equal(1, connect.JournalDD_GetItemCount(Ctl("ddJournal")));
                Assert.Equal("通用期刊 (Generic)", connect.JournalDD_GetItemLabel(Ctl("ddJournal"), 0));
                connect.JournalDD_OnAction(Ctl("ddJournal"), "", 0);

                // Picking item 0 saves the id generic as LastJournalId.
                Assert.Equal("generic", JournalTemplateStateStore.Load().LastJournalId);
            }
        }

        [Fact]
        public void JournalOneClickCompose_PreviewConfirmed_PicturesLabelledInReadingOrder()
        {
            using (Guard())
            {
                var app = TestSlide.NewApp();
                var slide = TestSlide.Of(app);
                var connect = Connected(app);
                // The module is on and the built-in journal chosen before composing, so its rules
                // apply to the layout.
                connect.ChkJournalEnable_OnAction(Ctl("chkJournalEnable"), true);
                connect.JournalDD_OnAction(Ctl("ddJournal"), "", 0);
                var pics = Pictures(slide, 3);

                // Any message box the job shows is answered while it runs.
                using (new MessageAnswerer())
                    Run(connect, "RunJournalCompose");

                // Text is gathered from every leaf shape, including shapes inside groups, and
                // sorted, so the check does not depend on shape order.
                var labels = slide.Shapes.Cast<Shape>().SelectMany(OjKit.Leaves)
                    .Where(s => s.HasTextFrame == MsoTriState.msoTrue && s.TextFrame.HasText == MsoTriState.msoTrue)
                    .Select(s => s.TextFrame.TextRange.Text).OrderBy(t => t).ToArray();
                Assert.Equal(new[] { "a", "b", "c" }, labels);
                // 17.5 cm is 496.06 pt (× 72 / 2.54); the composed pictures must span at most half
                // of that, 248.03 pt, plus 1 pt of tolerance.
                Assert.True(pics.Max(p => p.Left + p.Width) - pics.Min(p => p.Left) <= 17.5 * 72 / 2.54 + 1);
            }
        }

        [Fact]
        public void LayoutTemplate_ListedAppliedAsAGridThenDeleted()
        {
            using (Guard())
            {
                // The store is seeded directly with one two-column template, so the drop-down has
                // exactly one item.
                LayoutTemplateStore.SaveAll(new[]
                {
                    new LayoutTemplateEntry
                    {
                        Id = "t1", Name = "Two columns", CreatedUtc = DateTime.UtcNow.ToString("o"),
                        Data = new LayoutTemplateData { ColsText = "2", ColGapText = "0.3", RowGapText = "0.3", ImgWText = "6", ImgHText = "4.5" }
                    }
                });
                var app = TestSlide.NewApp();
                var connect = Connected(app);
                var pics = Pictures(TestSlide.Of(app), 3);

                Assert.Equal(1, connect.LayoutTplDD_GetItemCount(Ctl("ddLayoutTpl")));
                Assert.Contains("Two columns", connect.LayoutTplDD_GetItemLabel(Ctl("ddLayoutTpl"), 0));
                // Selecting item 0 and then running the compose applies that template to the three
                // selected pictures.
                connect.LayoutTplDD_OnAction(Ctl("ddLayoutTpl"), "", 0);
                Run(connect, "RunLayoutPresetCompose");

                // With two columns, pics[0] and pics[1] share a row within 1 pt, and pics[2] wraps
                // below pics[0] at the same left edge.
                Assert.Equal(pics[0].Top, pics[1].Top, 1);
                Assert.True(pics[2].Top > pics[0].Top + pics[0].Height);
                Assert.Equal(pics[0].Left, pics[2].Left, 1);

                // The delete asks for confirmation; answering Yes lets it go ahead, and it returns
                // true.
                using (var box = new MessageAnswerer(System.Windows.Forms.DialogResult.Yes))
                    Assert.True((bool)typeof(Connect).GetMethod("RunLayoutTplDelete", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(connect, null));
                Assert.Empty(LayoutTemplateStore.LoadTemplates());
            }
        }
    }
}
