/*
 * Switches the current slide to a blank layout or inserts a new blank slide after it, depending on
 * whether Ctrl is held when the mode is read. Apply starts an undo entry and dispatches to one of
 * the two paths. Each path first tries the built-in blank layout and, if that throws, falls back
 * to the first master custom layout whose name matches a blank term. DescribeMode gives the status
 * text for a mode.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;

using Application = Microsoft.Office.Interop.PowerPoint.Application;
using Slide = Microsoft.Office.Interop.PowerPoint.Slide;

namespace EVNERIA.Services
{
    internal static class BlankSlideLayoutService
    {
        /// <summary>
        /// Reads the keyboard state at the moment of the call, so it reflects Ctrl only while the
        /// triggering click is being handled; Ctrl held selects insert-after, and anything else
        /// applies the layout to the current slide.
        /// </summary>
        internal static BlankSlideLayoutMode ReadMode()
        {
            return (Control.ModifierKeys & Keys.Control) != 0
                ? BlankSlideLayoutMode.InsertAfterCurrent
                : BlankSlideLayoutMode.ApplyToCurrent;
        }

        /// <summary>
        /// Returns 1 on both paths; failures surface as exceptions rather than as a zero count.
        /// </summary>
        internal static int Apply(Application app, BlankSlideLayoutMode mode)
        {
            var win = ShapePictureHelper.TryGetUiDocumentWindow(app);
            if (win?.View?.Slide == null)
            {
                throw new System.InvalidOperationException("请先打开演示文稿并进入幻灯片编辑视图。");
            }

            GroupScaleFontSyncService.TryStartNewUndoEntryBeforeRibbonOperation(app);

            var slide = (Slide)win.View.Slide;
            if (mode == BlankSlideLayoutMode.InsertAfterCurrent)
            {
                InsertBlankSlideAfter(app, win, slide);
                return 1;
            }

            ApplyBlankLayout(slide);
            return 1;
        }

        internal static string DescribeMode(BlankSlideLayoutMode mode)
        {
            return mode == BlankSlideLayoutMode.InsertAfterCurrent
                ? "已在当前页后插入空白版式幻灯片"
                : "当前幻灯片已切换为空白版式";
        }

        private static void ApplyBlankLayout(Slide slide)
        {
            if (slide == null)
            {
                throw new System.InvalidOperationException("未找到当前幻灯片。");
            }

            // An exception from the built-in layout is swallowed so the name search over custom
            // layouts can run as the second attempt.
            try
            {
                slide.Layout = PpSlideLayout.ppLayoutBlank;
                return;
            }
            catch
            {
                // 主题中若无内建 Blank，仍可尝试自定义空白版式
            }

            CustomLayout blank = TryFindBlankCustomLayout(slide);
            if (blank != null)
            {
                slide.CustomLayout = blank;
                return;
            }

            throw new System.InvalidOperationException("未能将当前幻灯片设为空白版式（主题中无可用空白版式）。");
        }

        private static void InsertBlankSlideAfter(Application app, DocumentWindow win, Slide slide)
        {
            Presentation presentation = slide.Parent as Presentation;
            if (presentation == null)
            {
                throw new System.InvalidOperationException("未找到演示文稿。");
            }

            // SlideIndex is 1-based, so a current slide at index 3 puts the new slide at 4,
            // directly after it; on the last slide the index is Count + 1, which appends.
            int insertIndex = slide.SlideIndex + 1;
            Slide newSlide;
            try
            {
                newSlide = presentation.Slides.Add(insertIndex, PpSlideLayout.ppLayoutBlank);
            }
            catch
            {
                CustomLayout blank = TryFindBlankCustomLayout(slide);
                if (blank == null)
                {
                    throw new System.InvalidOperationException("无法插入空白版式幻灯片（主题中无可用空白版式）。");
                }

                newSlide = presentation.Slides.AddSlide(insertIndex, blank);
            }

            // Navigation tries the captured window first, then the active window; if both throw,
            // the new slide still exists and the view stays on the original slide.
            try
            {
                win.View.GotoSlide(newSlide.SlideIndex);
            }
            catch
            {
                try
                {
                    app.ActiveWindow.View.GotoSlide(newSlide.SlideIndex);
                }
                catch
                {
                    // 仍停留在原页也可继续操作
                }
            }
        }

        private static CustomLayout TryFindBlankCustomLayout(Slide slide)
        {
            if (slide == null)
            {
                return null;
            }

            try
            {
                // The collection is used through dynamic and indexed from 1 to Count. The first
                // layout whose name contains the Chinese blank term or "blank", ignoring case, is
                // returned, and any COM error yields null.
                dynamic customLayouts = slide.Master.CustomLayouts;
                if (customLayouts == null || customLayouts.Count < 1)
                {
                    return null;
                }

                for (int i = 1; i <= (int)customLayouts.Count; i++)
                {
                    CustomLayout layout = (CustomLayout)customLayouts[i];
                    string name = layout.Name ?? string.Empty;
                    if (name.IndexOf("空白", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.IndexOf("blank", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return layout;
                    }
                }
            }
            catch
            {
                // 忽略，无可用空白版式时由调用方统一报错
            }

            return null;
        }
    }
}
