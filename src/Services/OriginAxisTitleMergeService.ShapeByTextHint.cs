/*
 * Finds a PowerPoint shape whose text matches a hint. The entry method trims the hint and searches
 * the given root shapes first, and it falls back to every shape on the slide only when the roots
 * give no match. Both passes feed one recursive scorer, which descends into groups and keeps the
 * best candidate in shared ref variables. The score is the text length, plus a 1000 bonus for
 * vertical rotation when that is requested.
 */
using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.PowerPoint;
namespace EVNERIA.Services
{
    internal static partial class OriginAxisTitleMergeService
    {
        private static Shape? TryFindShapeByTextHint(
            Slide slide,
            IReadOnlyList<Shape>? searchRoots,
            string? textHint,
            bool preferVertical)
        {
            if (string.IsNullOrWhiteSpace(textHint))
            {
                return null;
            }

            var needle = textHint.Trim();
            Shape? best = null;
            // Starting at -1 lets the first match replace the null, because any matched text
            // scores at least 1.
            var bestScore = -1;

            if (searchRoots != null)
            {
                foreach (var root in searchRoots)
                {
                    FindShapeByTextHintRecursive(root, needle, preferVertical, ref best, ref bestScore);
                }
            }

            if (best == null && slide != null)
            {
                var n = slide.Shapes.Count;
                // The COM Shapes collection is 1-based, so the loop runs from 1 to n inclusive.
                for (var i = 1; i <= n; i++)
                {
                    FindShapeByTextHintRecursive(slide.Shapes[i], needle, preferVertical, ref best, ref bestScore);
                }
            }

            return best;
        }

        /// <summary>在组内/幻灯片递归查找文本匹配的形状，优先选择竖排且文本更长的一份。</summary>
        private static void FindShapeByTextHintRecursive(
            Shape? sh,
            string needle,
            bool preferVertical,
            ref Shape? best,
            ref int bestScore)
        {
            if (sh == null)
            {
                return;
            }

            try
            {
                dynamic d = sh;
                // A group has no text of its own, so only its members are scored.
                if ((int)d.Type == MsoGroupShapeType)
                {
                    var count = (int)d.GroupItems.Count;
                    for (var i = 1; i <= count; i++)
                    {
                        FindShapeByTextHintRecursive((Shape)d.GroupItems[i], needle, preferVertical, ref best, ref bestScore);
                    }

                    return;
                }

                if ((int)d.HasTextFrame == 0 || (int)d.TextFrame.HasText == 0)
                {
                    return;
                }

                var text = ((string)d.TextFrame.TextRange.Text ?? string.Empty).Trim();
                if (text.Length == 0)
                {
                    return;
                }

                // Only the exact test is case-sensitive, and matching works both ways: a shape
                // reading "Time" matches the hint "Time (s)".
                var matched = string.Equals(text, needle, StringComparison.Ordinal)
                              || text.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                              || needle.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
                if (!matched)
                {
                    return;
                }

                var rot = 0d;
                try
                {
                    // If Rotation cannot be read, rot stays 0 and is judged by IsVerticalRotation
                    // as unrotated.
                    rot = (double)d.Rotation;
                }
                catch
                {
                    // ignored
                }

                var score = text.Length;
                if (preferVertical && IsVerticalRotation(rot))
                {
                    score += 1000;
                }

                // The strict comparison lets a tie keep the shape found earlier, so roots win over
                // slide shapes.
                if (score > bestScore)
                {
                    bestScore = score;
                    best = sh;
                }
            }
            catch
            {
                // ignored
            }
        }
    }
}
