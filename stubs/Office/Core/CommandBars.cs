// Stand-in of PowerPoint's object model (type CommandBars).
using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.PowerPoint;

namespace Microsoft.Office.Core
{
    public class CommandBars : ComObject
    {
        readonly Application app;

        internal CommandBars(Application app) { this.app = app; Owner = app; }

        // PowerPoint's own icons are not here.
        public object GetImageMso(string idMso, int Width, int Height) => throw new COMException("GetImageMso : no image for " + idMso + ".");

        // The ribbon commands that act on the selection; dialogs, galleries and undo are not here.
        public void ExecuteMso(string idMso)
        {
            var win = app.ActiveWindow;
            var slide = win.View.Current;
            var sel = win.Selection;
            ShapeRange R() => sel.ShapeRange;
            void Fonts(Action<Font> act) { foreach (Shape s in R()) if (s.HasTextFrame == MsoTriState.msoTrue) act(s.TextFrame.TextRange.Font); }
            MsoTriState Toggle(MsoTriState v) => v == MsoTriState.msoTrue ? MsoTriState.msoFalse : MsoTriState.msoTrue;
            var one = sel.Type == PpSelectionType.ppSelectionShapes && R().Count == 1 ? MsoTriState.msoTrue : MsoTriState.msoFalse;
            switch (idMso)
            {
                case "ObjectsAlignLeftSmart": R().Align(MsoAlignCmd.msoAlignLefts, one); break;
                case "ObjectsAlignCenterHorizontalSmart": R().Align(MsoAlignCmd.msoAlignCenters, one); break;
                case "ObjectsAlignRightSmart": R().Align(MsoAlignCmd.msoAlignRights, one); break;
                case "ObjectsAlignTopSmart": R().Align(MsoAlignCmd.msoAlignTops, one); break;
                case "ObjectsAlignMiddleVerticalSmart": R().Align(MsoAlignCmd.msoAlignMiddles, one); break;
                case "ObjectsAlignBottomSmart": R().Align(MsoAlignCmd.msoAlignBottoms, one); break;
                case "AlignDistributeHorizontally": R().Distribute(MsoDistributeCmd.msoDistributeHorizontally, one); break;
                case "AlignDistributeVertically": R().Distribute(MsoDistributeCmd.msoDistributeVertically, one); break;
                case "SizeSameWidth": { var w = R()[1].Width; foreach (Shape s in R()) s.Width = w; break; }
                case "SizeSameHeight": { var h = R()[1].Height; foreach (Shape s in R()) s.Height = h; break; }
                case "ObjectsGroup": R().Group().Select(); break;
                case "ObjectsUngroup": R().Ungroup().Select(); break;
                case "ObjectBringToFront": R().ZOrder(MsoZOrderCmd.msoBringToFront); break;
                case "ObjectSendToBack": R().ZOrder(MsoZOrderCmd.msoSendToBack); break;
                case "ObjectBringForward": R().ZOrder(MsoZOrderCmd.msoBringForward); break;
                case "ObjectSendBackward": R().ZOrder(MsoZOrderCmd.msoSendBackward); break;
                case "ObjectRotateRight90": R().IncrementRotation(90); break;
                case "ObjectRotateLeft90": R().IncrementRotation(-90); break;
                case "ObjectFlipHorizontal": R().Flip(MsoFlipCmd.msoFlipHorizontal); break;
                case "ObjectFlipVertical": R().Flip(MsoFlipCmd.msoFlipVertical); break;
                case "ShapesUnion": R().MergeShapes(MsoMergeCmd.msoMergeUnion); break;
                case "ShapesCombine": R().MergeShapes(MsoMergeCmd.msoMergeCombine); break;
                case "ShapesFragment": R().MergeShapes(MsoMergeCmd.msoMergeFragment); break;
                case "ShapesIntersect": R().MergeShapes(MsoMergeCmd.msoMergeIntersect); break;
                case "ShapesSubtract": R().MergeShapes(MsoMergeCmd.msoMergeSubtract); break;
                case "Bold": Fonts(f => f.Bold = Toggle(f.Bold)); break;
                case "Italic": Fonts(f => f.Italic = Toggle(f.Italic)); break;
                case "Underline": Fonts(f => f.Underline = Toggle(f.Underline)); break;
                // Grow and shrink step by 2 points here, while PowerPoint moves to the next or
                // previous size in its font size list.
                case "FontSizeIncrease": Fonts(f => f.Size += 2); break;
                case "FontSizeDecrease": Fonts(f => f.Size = Math.Max(1, f.Size - 2)); break;
                case "AlignLeft": case "AlignCenter": case "AlignRight":
                    var a = idMso == "AlignLeft" ? PpParagraphAlignment.ppAlignLeft : idMso == "AlignCenter" ? PpParagraphAlignment.ppAlignCenter : PpParagraphAlignment.ppAlignRight;
                    foreach (Shape s in R()) if (s.HasTextFrame == MsoTriState.msoTrue) s.TextFrame.TextRange.ParagraphFormat.Alignment = a;
                    break;
                case "Cut": R().Cut(); break;
                case "Copy": R().Copy(); break;
                case "Paste": win.View.Paste(); break;
                case "PasteDuplicate": R().Duplicate().Select(); break;
                case "SelectAll": slide.Shapes.SelectAll(); break;
                // The new slide here is always blank, while PowerPoint's New Slide reuses the
                // current slide's layout.
                case "SlideNew": win.View.GotoSlide(win.Presentation.Slides.Add(slide.SlideIndex + 1, PpSlideLayout.ppLayoutBlank).SlideIndex); break;
                // Only the slide in view is deleted or duplicated here, while PowerPoint acts on
                // every slide selected in the thumbnails.
                case "SlideDelete": slide.Delete(); break;
                case "DuplicateSelectedSlides": slide.Duplicate(); break;
                default: throw new COMException("ExecuteMso : the command " + idMso + " is not available.");
            }
        }
    }
}
