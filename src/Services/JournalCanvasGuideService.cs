/*
 * Draws, removes and temporarily hides dashed rectangle frames on a PowerPoint slide that show the
 * width of a single- or double-column journal layout. UpdateGuideForJournal takes the frame width
 * from the template column width, and its position and height from the bounds of the arrange
 * target pictures plus their plugin labels. It then deletes existing frames and adds one new
 * tagged rectangle. RemoveGuidesOnSlide and RunWithFramesHiddenForExport find frames through
 * ShapePictureHelper.IsJournalLayoutFrame. The hide method restores each frame's earlier
 * visibility after running an export callback. Failures while setting frame properties are
 * swallowed one by one, so a partly styled frame is still kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Shape = Microsoft.Office.Interop.PowerPoint.Shape;

namespace EVNERIA.Services;

/// <summary>
/// 在当前幻灯片上绘制单栏/双栏版面参考线框（所见即所得的可裁区域）。
/// </summary>
internal static class JournalCanvasGuideService
{
    /// <summary>
    /// Value stored under the frame tag key when a frame is created.
    /// </summary>
    private const string TagValue = "1";

    /// <summary>
    /// 在执行 <paramref name="action" /> 之前临时隐藏版面参考框，结束后再恢复。
    /// </summary>
    public static void RunWithFramesHiddenForExport(Slide? slide, Action? action)
    {
        if (slide == null)
        {
            // With no slide there is nothing to hide, but the action still runs.
            action?.Invoke();
            return;
        }

        if (action == null)
        {
            return;
        }

        // Records each frame's original visibility state so restoring puts back exactly that
        // state, not just msoTrue.
        var hidden = new List<(Shape shape, MsoTriState vis)>();
        try
        {
            // The Shapes collection is 1-based in COM interop.
            for (var i = 1; i <= slide.Shapes.Count; i++)
            {
                var shape = slide.Shapes[i];
                if (!ShapePictureHelper.IsJournalLayoutFrame(shape))
                {
                    continue;
                }

                try
                {
                    var vis = (MsoTriState)shape.Visible;
                    // Only frames that are not already hidden are recorded, so frames the user had
                    // hidden stay hidden after restore.
                    if (vis != MsoTriState.msoFalse)
                    {
                        hidden.Add((shape, vis));
                        shape.Visible = MsoTriState.msoFalse;
                    }
                }
                catch
                {
                    // 单个参考框读写失败不影响导出流程
                }
            }

            // If the action throws, the exception propagates, but the finally block still restores
            // the frames first.
            action();
        }
        finally
        {
            // Restores in reverse order of hiding. One failure does not stop the rest of the
            // frames from being restored.
            for (var j = hidden.Count - 1; j >= 0; j--)
            {
                try
                {
                    hidden[j].shape.Visible = hidden[j].vis;
                }
                catch
                {
                    // 恢复失败不应再抛出
                }
            }
        }
    }

    /// <summary>
    /// 删除当前页上的版面参考线框。
    /// </summary>
    public static void RemoveGuidesOnSlide(Slide? slide)
    {
        if (slide == null)
        {
            return;
        }

        // Frames are collected first and deleted afterwards, because deleting inside the indexed
        // loop would shift the 1-based indices and skip shapes.
        var candidates = new List<Shape>();
        for (var i = 1; i <= slide.Shapes.Count; i++)
        {
            var shape = slide.Shapes[i];
            if (!ShapePictureHelper.IsJournalLayoutFrame(shape))
            {
                continue;
            }

            candidates.Add(shape);
        }

        foreach (var shape in candidates)
        {
            try
            {
                shape.Delete();
            }
            catch
            {
                // 锁定或异常对象跳过
            }
        }
    }

    /// <param name="mode"><c>1</c>=单栏、<c>2</c>=双栏。</param>
    public static void UpdateGuideForJournal(Application app, JournalTemplate template, int mode)
    {
        if (app == null || app.ActiveWindow?.View?.Slide == null || template == null)
        {
            return;
        }

        if (mode != 1 && mode != 2)
        {
            return;
        }

        // The width comes only from the template, not from the pictures, so the frame can be
        // narrower or wider than the current figure.
        var widthCm = mode == 1 ? template.SingleColumnCm : template.DoubleColumnCm;
        if (widthCm <= 0)
        {
            return;
        }

        var widthPoints = (float)ImageArrangeService.CmToPoints(widthCm);
        var slide = (Slide)app.ActiveWindow.View.Slide;
        var targets = ShapePictureHelper.CollectTargetPictures(app, true)
            .Where(ShapePictureHelper.IsArrangeTargetPicture)
            .ToList();

        float left;
        float top;
        float height;
        if (targets.Count == 0)
        {
            // With no target pictures, the frame is placed at a default spot: 40 pt left and 80 pt
            // top, 4 cm converted to points tall, and never under 4 pt.
            left = 40f;
            top = 80f;
            height = Math.Max(4f, (float)ImageArrangeService.CmToPoints(4));
        }
        else
        {
            left = targets.Min(s => s.Left);
            top = targets.Min(s => s.Top);
            var right = targets.Max(s => s.Left + s.Width);
            var bottom = targets.Max(s => s.Top + s.Height);
            // Widens the bounding box to include the plugin labels of the targets, so the frame's
            // top-left corner and height cover the labels too.
            ImageLabelService.UnionBoundsWithPluginLabels(slide, targets, ref left, ref top, ref right, ref bottom);
            // The height is kept to at least 4 pt so a degenerate bounding box still gives a
            // visible shape.
            height = Math.Max(4f, bottom - top);
        }

        // Old frames are removed before adding the new one, so repeated calls replace the frame
        // instead of stacking copies.
        RemoveGuidesOnSlide(slide);

        var frame = slide.Shapes.AddShape(
            MsoAutoShapeType.msoShapeRectangle,
            left,
            top,
            Math.Max(4f, widthPoints),
            height);

        try
        {
            frame.Name = "FireLorvara 版面参考 " + (mode == 1 ? "单栏" : "双栏");
        }
        catch
        {
            // 设置名称失败时仍保留线框
        }

        try
        {
            // Tags the shape with a key so it can be identified later as a layout frame.
            frame.Tags.Add("EVNERIA_JOURNAL_FRAME", TagValue);
        }
        catch
        {
            // 写入标记失败时仍保留线框
        }

        try
        {
            frame.Fill.Visible = MsoTriState.msoFalse;
        }
        catch
        {
            // 无填充属性时跳过
        }

        try
        {
            frame.Line.Visible = MsoTriState.msoTrue;
            frame.Line.DashStyle = MsoLineDashStyle.msoLineSquareDot;
            frame.Line.Weight = 1.5f;
        }
        catch
        {
            // 无边线时跳过
        }

        try
        {
            // Sends the frame behind everything so it does not cover the pictures or catch clicks
            // meant for them.
            frame.ZOrder(MsoZOrderCmd.msoSendToBack);
        }
        catch
        {
            // 置底失败不影响标记
        }
    }
}
