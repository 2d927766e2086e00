/*
 * Decides whether an analyzed figure should be handled as a ring layout, with both checks
 * returning false for a null analysis. One check reads the sector list and the layout field; the
 * other looks for matching text in notes, hub label, text items or sector labels, using
 * LooksLikeAssembloidText.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using EVNERIA.Models;
using PpParagraphAlignment = Microsoft.Office.Interop.PowerPoint.PpParagraphAlignment;
using Point = System.Windows.Point;

namespace EVNERIA.Services.Ai
{
    internal static partial class LiteratureFigureToPptService
    {
        /// <summary>
        /// A non-empty sector list alone makes this true whatever Layout says; Layout is read only
        /// when Sectors is null or empty.
        /// </summary>
        private static bool IsRingLayout(LiteratureFigureAnalysis analysis)
        {
            if (analysis == null)
            {
                return false;
            }

            if (analysis.Sectors != null && analysis.Sectors.Count > 0)
            {
                return true;
            }

            // 兼容模型返回了 layout=ring 但 sectors 为空的情况
            return string.Equals(analysis.Layout, "ring", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 只用于“环状（scheme）”图的更果断判定：
        /// - 模型可能因为把图中某些文本误判为在“源图框外”，导致 Analysis 漏掉它们；
        /// - 但只要它们匹配类器官/环状示意的特征文本（如 Assembloids/assembly/hub/ring），本工具就认为是同一张图。
        /// </summary>
        private static bool LooksLikeAssembloidRing(LiteratureFigureAnalysis analysis)
        {
            if (analysis == null)
            {
                return false;
            }

            if (LooksLikeAssembloidText(analysis.Notes)
                || LooksLikeAssembloidText(analysis.Hub?.Label))
            {
                return true;
            }

            // Any single matching text item is enough, and null items pass their text as null.
            if (analysis.Texts != null && analysis.Texts.Any(t => LooksLikeAssembloidText(t?.Text)))
            {
                return true;
            }

            // Sector labels count only with at least four sectors, so three sectors with a
            // matching label still fall through to false.
            if (analysis.Sectors != null
                && analysis.Sectors.Any(s => LooksLikeAssembloidText(s?.Label))
                && analysis.Sectors.Count >= 4)
            {
                return true;
            }

            return false;
        }
    }
}
