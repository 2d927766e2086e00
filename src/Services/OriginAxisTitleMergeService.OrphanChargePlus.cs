/*
 * Finds a fragment holding only a charge plus sign that lies beside or over an already merged axis
 * title, and folds it into the title. When the charge-fixing helpers change the title text, the
 * text is replaced, its captured font profile is reapplied and exponent runs are superscripted.
 * The fragment's name goes into removeNames before its shape is deleted, so callers sharing that
 * set skip it. At most one fragment is consumed per call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Interop.PowerPoint;
using NetOffice.PowerPointApi;
using MsoConstants = NetOffice.OfficeApi.Enums.MsoConstants;
using MsoTextOrientation = NetOffice.OfficeApi.Enums.MsoTextOrientation;

namespace EVNERIA.Services
{
    /// <summary>
    /// 将 Origin 导出图中轴标题被拆成的多个碎片文本框合并为一个文本框。
    /// </summary>
    internal static partial class OriginAxisTitleMergeService
    {
        private static void TryAppendNearbyOrphanChargePlus(Microsoft.Office.Interop.PowerPoint.Slide slide, Microsoft.Office.Interop.PowerPoint.Shape merged, IReadOnlyList<TextFragment> pool, HashSet<string> removeNames, double medianFont, IReadOnlyList<Microsoft.Office.Interop.PowerPoint.Shape> searchRoots)
        {
            if (slide == null || merged == null || pool == null) return;
            try
            {
                dynamic dynMerged = merged;
                double mx = dynMerged.Left, my = dynMerged.Top;
                double mr = mx + (double)dynMerged.Width, mb = my + (double)dynMerged.Height;
                dynamic titleRange = merged.TextFrame.TextRange;
                string merT = (titleRange.Text as string ?? string.Empty).Trim();
                // Titles shorter than three trimmed characters are left alone, and no fragment is
                // consumed.
                if (merT.Length < 3) return;
                foreach (var p in pool)
                {
                    if (p == null || string.IsNullOrEmpty(p.ShapeName) || removeNames.Contains(p.ShapeName)) continue;
                    if (!IsChargePlusOnly(p.Text)) continue;
                    // The fragment qualifies if it is near the vertical title or overlaps the
                    // title box, the last argument being at least 18 and otherwise 1.2 times the
                    // median font, so a median of 20 gives 24.
                    if (!IsOrphanChargePlusNearVerticalTitle(p, mx, my, mr, mb, medianFont)
                        && !OverlapsTitleClusterBox(p, mx, mr, my, mb, Math.Max(18.0, medianFont * 1.2)))
                        continue;
                    string fixedTitle = EnsureIonChargePlusInAxisTitle(merT);
                    // The insertion fallback runs only when the first helper left the text
                    // unchanged and it has no ASCII or full-width plus.
                    if (string.Equals(fixedTitle, merT, StringComparison.Ordinal) && merT.IndexOf('+') < 0 && merT.IndexOf('＋') < 0)
                        fixedTitle = TryInsertChargePlusAfterFirstIonToken(merT);
                    if (!string.IsNullOrEmpty(fixedTitle) && !string.Equals(fixedTitle, merT, StringComparison.Ordinal))
                    {
                        dynamic cap = CaptureFontProfileFromTextRange(titleRange);
                        titleRange.Text = fixedTitle;
                        if (cap != null) ApplyFontProfile(titleRange, cap);
                        ApplySuperscriptToExponentRuns(titleRange, fixedTitle, null, cap);
                        merT = fixedTitle;
                    }
                    // The matched fragment is removed and the loop ends even when the title text
                    // was not changed.
                    removeNames.Add(p.ShapeName);
                    TryDeleteShapeByName(slide, p.ShapeName, searchRoots);
                    break;
                }
            }
            catch { }
        }
    }
}
