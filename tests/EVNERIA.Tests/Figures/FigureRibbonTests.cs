/*
 * Drives the figure jobs end to end through the same ribbon callbacks the host calls. Each test
 * connects a new add-in to a new application and sets options by control id through drop-down,
 * combo, edit box and check box callbacks. It then fires the job's button callback inside an
 * Answerer, which answers and records any modal window, so an empty record shows the job ran
 * without asking anything. Results are read straight off the slide's shapes, the pattern store or
 * the exported image.
 */
using System;
using System.IO;
using System.Linq;
using EVNERIA.Services;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.OfficeApi;
using Xunit;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Tests.Figures
{
    /// <summary>The figures jobs driven as the host does: ribbon drop-downs, boxes and check boxes set the state, the button runs it.</summary>
    [Collection("Figures")]
    public class FigureRibbonTests
    {
        /// <summary>
        /// Only the id is filled in; ArrCombo_OnChange serves cbCols, cbImgH and cbColGap and tells
        /// them apart by this id alone.
        /// </summary>
        private static IRibbonControl Ctl(string id) => new PowerPointHost.RibbonControl(id, null, null);

        private static (Application app, Slide slide, Connect connect) Connected()
        {
            var app = TestSlide.NewApp();
            var connect = new Connect();
            Array custom = new object[0];
            // OnConnection takes the custom array by ref, so an empty array is passed through a
            // local.
            connect.OnConnection(app, NetOffice.Tools.Native.ext_ConnectMode.ext_cm_Startup, null, ref custom);
            return (app, TestSlide.Of(app), connect);
        }

        [Fact]
        public void Arrange_UsesTheSortArrangeAndSizeChosenOnTheRibbon()
        {
            var (app, slide, c) = Connected();
            // Native sizes are 150×75, 75×75 and 75×150 pt (0.75 pt per px), so only a shared
            // height setting can make all three the same height.
            var pics = new[] { FiguresKit.Picture(slide, 300, 200, 200, 100), FiguresKit.Picture(slide, 20, 30, 100, 100), FiguresKit.Picture(slide, 150, 40, 100, 200) };
            FiguresKit.Select(slide, pics);
            c.DdSort_OnAction(Ctl("ddSort"), null, 0);
            c.DdArrange_OnAction(Ctl("ddArrange"), null, 0);
            c.ArrCombo_OnChange(Ctl("cbCols"), "2");
            c.ArrCombo_OnChange(Ctl("cbImgH"), "4");
            c.ArrCombo_OnChange(Ctl("cbColGap"), "5");
            // Each combo keeps its own typed value when read back.
            Assert.Equal(("2", "4"), (c.ArrCombo_GetText(Ctl("cbCols")), c.ArrCombo_GetText(Ctl("cbImgH"))));

            using (var ans = new Answerer())
            {
                c.OnArrangeClick(Ctl("btnArrange"));
                Assert.Empty(ans.Seen);
            }

            // 113.39 pt is the 4 typed into cbImgH taken as centimetres (4 × 72 / 2.54); every
            // picture gets that height whatever its aspect.
            Assert.All(pics, p => Assert.Equal(113.39, p.Height, 0.1));
            // pics[1], whose top (30) is the smallest, comes first and stays at its original
            // corner, so the grid starts there.
            Assert.Equal((20f, 30f), (pics[1].Left, pics[1].Top));
            // pics[2] sits to its right one gap away; 14.17 pt is 5 mm, the value typed into
            // cbColGap.
            Assert.Equal(pics[1].Left + pics[1].Width + 14.17, pics[2].Left, 0.1);
            // With two columns, pics[0] wraps to the second row, back at the first column's left
            // edge.
            Assert.Equal(20f, pics[0].Left, 0.1);
        }

        [Fact]
        public void AddLabel_UsesTemplateAnchorSizeAndBoldFromTheRibbon()
        {
            var (app, slide, c) = Connected();
            var pic = FiguresKit.Picture(slide, 100, 100, 200, 100);
            FiguresKit.Select(slide, pic);
            // Template index 0 reads "(A)" below; anchor index 1 is the one the later asserts
            // place at the picture's top-right corner.
            c.LblTpl_OnAction(Ctl("ddLblTpl"), null, 0);
            c.LblAnchor_OnAction(Ctl("ddLblAnchor"), null, 1);
            c.LblSize_OnChange(Ctl("cbLblSize"), "16");
            c.ChkLblBold_OnAction(Ctl("chkLblBold"), true);
            Assert.Equal("(A)", c.LblTpl_GetItemLabel(Ctl("ddLblTpl"), 0));
            var picked = System.Drawing.Color.Empty;
            // The colour dialog is answered by clicking the first flat swatch that is strongly red
            // and weak in green; its colour is kept to compare with the label's font colour.
            using (new Answerer(f =>
            {
                var swatch = FiguresKit.All<System.Windows.Forms.Button>(f).First(b => b.FlatStyle == System.Windows.Forms.FlatStyle.Flat && b.BackColor.R > 150 && b.BackColor.G < 80);
                picked = swatch.BackColor;
                swatch.PerformClick();
            }))
                c.LblPickColor_OnAction(Ctl("btnLblPickColor"));

            using (var ans = new Answerer())
            {
                c.OnAddLabelClick(Ctl("btnAddLabel"));
                Assert.Empty(ans.Seen);
            }

            // The label is found by its EVNERIA_LABEL tag, and Single also proves that exactly one
            // label was added.
            var label = FiguresKit.Shapes(slide).Single(s => s.Tags["EVNERIA_LABEL"] == "1");
            var font = label.TextFrame.TextRange.Font;
            Assert.Equal(("(A)", 16f, MsoTriState.msoTrue), (label.TextFrame.TextRange.Text, font.Size, font.Bold));
            // ToOle turns the System.Drawing colour into the BGR integer that Font.Color.RGB
            // holds.
            Assert.Equal(System.Drawing.ColorTranslator.ToOle(picked), font.Color.RGB);
            // Right edges and tops match within half a point, so the label sits inside the
            // picture's top-right corner.
            Assert.Equal(pic.Left + pic.Width, label.Left + label.Width, 0.5);
            Assert.Equal(pic.Top, label.Top, 0.5);
        }

        [Fact]
        public void LabelTemplate_AddItemSavesACustomPatternThatLabelsUse()
        {
            string file = LabelCustomPatternStore.GetPath();
            // The pattern file's text is kept now and the file deleted, so the list starts with no
            // saved patterns; the finally block writes the old text back, or deletes the file the
            // test created.
            string saved = File.Exists(file) ? File.ReadAllText(file) : null;
            try
            {
                if (saved != null) File.Delete(file);
                var (app, slide, c) = Connected();
                FiguresKit.Select(slide, FiguresKit.Picture(slide, 100, 100, 200, 100));
                // The last item of the list is the add entry; choosing it opens a dialog that the
                // Answerer accepts with its default content.
                int add = c.LblTpl_GetItemCount(Ctl("ddLblTpl")) - 1;
                using (new Answerer())
                    c.LblTpl_OnAction(Ctl("ddLblTpl"), null, add);

                // The new pattern becomes item 14 (index 13) and is selected at once.
                Assert.Equal(14, c.LblTpl_GetSelectedItemIndex(Ctl("ddLblTpl")) + 1);
                Assert.Equal("我的格式", c.LblTpl_GetItemLabel(Ctl("ddLblTpl"), 13));
                Assert.Equal("Fig.{n}", Assert.Single(LabelCustomPatternStore.LoadPatterns()).Pattern);
                using (new Answerer())
                    c.OnAddLabelClick(Ctl("btnAddLabel"));
                // The pattern Fig.{n} gives the first label the number 1.
                Assert.Equal("Fig.1", FiguresKit.Shapes(slide).Single(s => s.Tags["EVNERIA_LABEL"] == "1").TextFrame.TextRange.Text);
            }
            finally
            {
                if (saved != null) File.WriteAllText(file, saved); else File.Delete(file);
            }
        }

        [Fact]
        public void ExportSlide_UsesTheFormatAndDpiChosenOnTheRibbon()
        {
            var (app, _, c) = Connected();
            // Format index 3 is the one saved as slide.bmp below; the PNG transparency check box
            // is hidden for it.
            c.ExportFmt_OnAction(Ctl("ddExportFmt"), null, 3);
            c.ExportDpi_OnChange(Ctl("edExportDpi"), "48");
            Assert.False(c.ChkExportPngTransparent_GetVisible(Ctl("chkExportPngTransparent")));
            string target = Path.Combine(FiguresKit.TempDir(), "slide.bmp");

            // The file dialog gets the target path filled in and is then accepted; any message box
            // after that is answered No.
            using (new Answerer(f => FileDialogKit.Answer(f, target), System.Windows.Forms.DialogResult.No))
                c.OnExportSlideClick(Ctl("btnExportSlide"));

            // 640×360 px is a 960×540 pt slide at 48 dpi (48/72 px per pt), so this size shows the
            // typed DPI was used.
            using (var img = new System.Drawing.Bitmap(target))
                Assert.Equal((640, 360), (img.Width, img.Height));
        }
    }
}
