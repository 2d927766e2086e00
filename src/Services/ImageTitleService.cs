/*
 * Adds a caption text box beside each chosen shape on the active PowerPoint slide.
 * ResolveTitleAnchors picks the shapes. AddTitles then creates one text box per shape, tags it,
 * binds it to its shape, formats it from TitleOptions, positions it, and can group the pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services
{
internal sealed class TitleOptions
{
    public string FontName { get; set; }
    public float FontSizePt { get; set; }
    public double GapCm { get; set; }
    public string Text { get; set; }
    public bool Bold { get; set; }
    public bool Center { get; set; }
    public TitlePlacement Placement { get; set; }
    public int FontColorOleRgb { get; set; }
    public bool GroupWithPicture { get; set; }
}

internal static class ImageTitleService
{
    public static void AddTitles(Microsoft.Office.Interop.PowerPoint.Application app, TitleOptions options)
    {
        if (app == null || app.ActiveWindow?.View?.Slide == null)
            throw new System.InvalidOperationException("请先打开幻灯片。");
        var slide = (Microsoft.Office.Interop.PowerPoint.Slide)app.ActiveWindow.View.Slide;
        var anchors = ResolveTitleAnchors(app);
        if (anchors.Count == 0)
            throw new System.InvalidOperationException("请先选中图片、组合或形状。");

        // A negative gap is clamped to zero, so -1 cm becomes 0 pt.
        double gapPt = ImageArrangeService.CmToPoints(System.Math.Max(0, options.GapCm));

        foreach (Microsoft.Office.Interop.PowerPoint.Shape pic in anchors)
        {
            string titleText = string.IsNullOrEmpty(options.Text) ? "图片标题" : options.Text;
            float left = pic.Left;
            float top = options.Placement == TitlePlacement.Below
                ? pic.Top + pic.Height + (float)gapPt
                : pic.Top - (float)gapPt - 40f;
            float width = pic.Width;

            var tb = (Microsoft.Office.Interop.PowerPoint.Shape)((dynamic)slide).Shapes.AddTextbox(1, left, top, width, 40f);
            tb.Tags.Add("EVNERIA_TITLE", "1");
            SemPictureBindIdService.BindCompanion(tb, pic);
            dynamic tr = tb.TextFrame.TextRange;
            tr.Text = titleText;
            tr.Font.Name = options.FontName ?? "微软雅黑";
            tr.Font.Size = options.FontSizePt > 0 ? options.FontSizePt : 14;
            // -1 is the COM true value and 0 is false.
            tr.Font.Bold = options.Bold ? -1 : 0;
            // An invalid color is ignored, and the text keeps its default color.
            try { tr.Font.Color.RGB = options.FontColorOleRgb; } catch { }
            dynamic tf = tb.TextFrame;
            tf.AutoSize = (int)Microsoft.Office.Interop.PowerPoint.PpAutoSize.ppAutoSizeShapeToFitText;
            tf.WordWrap = -1;

            if (options.Center)
                tr.ParagraphFormat.Alignment = Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment.ppAlignCenter;

            // The text box is re-anchored so its bottom edge sits gapPt above the shape, whatever
            // height autosize produced.
            if (options.Placement == TitlePlacement.Above)
                tb.Top = pic.Top - (float)gapPt - tb.Height;

            if (options.GroupWithPicture)
            {
                try
                {
                    // Shapes.Range takes 1-based positions, so each Id's list index is shifted by
                    // one. An Id at index 0 becomes position 1.
                    var ids = slide.Shapes.Cast<Microsoft.Office.Interop.PowerPoint.Shape>().Select(s => s.Id).ToList();
                    slide.Shapes.Range(new object[] { ids.IndexOf(pic.Id) + 1, ids.IndexOf(tb.Id) + 1 }).Group();
                }
                catch { }
            }
        }
    }

    private static List<Microsoft.Office.Interop.PowerPoint.Shape> ResolveTitleAnchors(
        Microsoft.Office.Interop.PowerPoint.Application app)
    {
        var selected = ShapePictureHelper.CollectSelectedTitleAnchors(app);
        if (selected.Count > 0)
            return selected;
        try
        {
            var sel = app.ActiveWindow.Selection;
            // If shapes are selected but none of them qualify, the empty list is returned.
            // AddTitles then throws instead of silently captioning other pictures.
            if (sel.Type == Microsoft.Office.Interop.PowerPoint.PpSelectionType.ppSelectionShapes
                && sel.ShapeRange.Count > 0)
                return selected;
        }
        catch { }
        // With no shape selection, this falls back to the target pictures found by the helper.
        return ShapePictureHelper.CollectTargetPictures(app, true);
    }
}
}
