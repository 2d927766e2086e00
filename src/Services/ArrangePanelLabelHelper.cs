/*
 * Reads a panel letter such as "(a)" from a shape's name or alternative text and turns it into an
 * index 0–25. The index is used two ways: as a small score adjustment when the plan's
 * top-to-bottom, left-to-right order agrees or clashes with the letters, and as a sort key inside
 * each row. ApplyWeakBoostToPlan gathers each figure's letter and position, gets a pairwise
 * agreement ratio from TryReadingOrderConsistency, nudges Score, then calls
 * ReorderRowsByPanelLetter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 轻量 panel 字母 / reading order 辅助：
    ///   - 从 Shape Name / AlternativeText 抽取 “(a)” 或 “a” 字母索引 (0..25)
    ///   - 把该信号作为弱加权计入排版方案的评分，并按字母重排每一行。
    /// </summary>
    internal static class ArrangePanelLabelHelper
    {
        /// <summary>
        /// Three alternatives each capture one letter: a letter in ASCII or full-width parentheses
        /// anywhere, a leading letter followed by a period, bracket or ideographic comma, or a
        /// trailing letter after an underscore, hyphen or space; "Fig_c" yields index 2.
        /// </summary>
        private static readonly Regex PanelLetterRegex = new Regex(
            @"[\(（]\s*([a-zA-Z])\s*[\)）]|^\s*([a-zA-Z])\s*[\.\)\]、]|[_\-\s]([a-zA-Z])\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>从 Name / AlternativeText 抽取 panel 字母索引 (0..25)，没有返回 null。</summary>
        public static int? TryParsePanelIndex(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var m = PanelLetterRegex.Match(text.Trim());
            if (!m.Success) return null;
            // Only one alternative can match, so the first successful group holds the letter;
            // folding case makes "(B)" and "b." both give 1.
            for (int i = 1; i <= m.Groups.Count - 1; i++)
            {
                if (!m.Groups[i].Success || m.Groups[i].Length != 1) continue;
                char ch = char.ToLowerInvariant(m.Groups[i].Value[0]);
                if (ch >= 'a' && ch <= 'z') return ch - 'a';
            }
            return null;
        }

        public static int? TryGetPanelIndex(Shape shape)
        {
            if (shape == null) return null;
            try
            {
                // The name is tried before the alternative text, and a read that throws falls
                // through to the next source.
                int? fromName = TryParsePanelIndex(shape.Name);
                if (fromName.HasValue) return fromName;
            }
            catch
            {
            }
            try
            {
                int? fromAlt = TryParsePanelIndex(shape.AlternativeText);
                if (fromAlt.HasValue) return fromAlt;
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// 评估一个候选结构（按 (r,c) 网格）的 reading-order 一致度。
        /// 返回 0..1 之间的比例：至少 3 个且不少于 45% 的图带 panel 信号时才有意义。
        /// 1.0 表示当前 (r,c) 顺序与 panel 字母一致；低于 0.5 表示大概率推断插反了。
        /// </summary>
        public static double? TryReadingOrderConsistency(IReadOnlyList<(int shapeId, int? panel, double left, double top)> items)
        {
            if (items == null) return null;
            var labeled = items.Where(i => i.panel.HasValue).ToList();
            // With 4 labelled items out of 10 this returns null, since 4 < 4.5.
            if (labeled.Count < 3 || labeled.Count < items.Count * 0.45) return null;

            // Order uses exact top then left, not row bands, so a figure a fraction higher sorts
            // first.
            var ordered = labeled.OrderBy(i => i.top).ThenBy(i => i.left).ToList();
            int pairs = 0;
            int agree = 0;
            for (int i = 0; i < ordered.Count; i++)
            {
                for (int j = i + 1; j < ordered.Count; j++)
                {
                    pairs++;
                    // 在当前 (r,c) 顺序里 i 在 j 之前；如果 panel letter 也按 i<j，则一致
                    if (ordered[i].panel.Value <= ordered[j].panel.Value) agree++;
                }
            }
            if (pairs == 0) return null;
            return (double)agree / pairs;
        }

        /// <summary>
        /// 把 panel letter 信号加权到现有 plan 上：
        ///   基本一致（≥0.78）： +0.05（最多 0.98）
        ///   明显反向（≤0.45）： -0.04（最少 0.20）
        ///   其他情况：保持原状
        /// 同时把每一行的 Figures 按 panel 字母强序重排，让人看上去和 (a)(b) 一一对应。
        /// </summary>
        public static void ApplyWeakBoostToPlan(ArrangeStructurePlan plan, IReadOnlyList<Shape> shapes)
        {
            if (plan == null || shapes == null || shapes.Count == 0) return;
            var byId = new Dictionary<int, Shape>();
            foreach (var sh in shapes)
            {
                try { byId[sh.Id] = sh; } catch { }
            }

            var items = new List<(int shapeId, int? panel, double left, double top)>();
            Action<ArrangeFigureRef> addFig = fig =>
            {
                if (fig == null || !byId.TryGetValue(fig.ShapeId, out var sh)) return;
                try
                {
                    items.Add((fig.ShapeId, TryGetPanelIndex(sh), sh.Left, sh.Top));
                }
                catch
                {
                }
            };

            // 有 SpanCells 时只取 SpanCells，否则取 SidePillar 与 Rows
            if (plan.SpanCells != null && plan.SpanCells.Count > 0)
            {
                foreach (var f in plan.SpanCells) addFig(f);
            }
            else
            {
                if (plan.SidePillar != null) addFig(plan.SidePillar);
                if (plan.Rows != null)
                {
                    foreach (var r in plan.Rows)
                    {
                        foreach (var f in r.Figures) addFig(f);
                    }
                }
            }

            var consistency = TryReadingOrderConsistency(items);
            if (consistency.HasValue)
            {
                // A consistent plan at 0.96 reaches 0.98, not 1.01; an inverted plan at 0.22 drops
                // to 0.20.
                if (consistency.Value >= 0.78)
                {
                    plan.Score = Math.Min(0.98, plan.Score + 0.05);
                }
                else if (consistency.Value <= 0.45)
                {
                    plan.Score = Math.Max(0.20, plan.Score - 0.04);
                }
            }

            // 始终按 panel letter 强序重排每一行：哪怕 Score 不加，也保证 a→b→c 从左到右的视觉对应。
            ReorderRowsByPanelLetter(plan, byId);
        }

        public static void ReorderRowsByPanelLetter(ArrangeStructurePlan plan, IReadOnlyDictionary<int, Shape> byId)
        {
            if (plan?.Rows == null) return;
            foreach (var row in plan.Rows)
            {
                // Rows with fewer than two figures, or fewer than two labelled figures, keep their
                // order.
                if (row.Figures == null || row.Figures.Count < 2) continue;
                var withKey = row.Figures
                    .Select(f =>
                    {
                        int? panel = null;
                        if (byId != null && byId.TryGetValue(f.ShapeId, out var sh)) panel = TryGetPanelIndex(sh);
                        return new { Fig = f, Panel = panel };
                    })
                    .ToList();
                if (withKey.Count(k => k.Panel.HasValue) < 2) continue;
                // Unlabelled figures sort after labelled ones through the key 999, ties fall back
                // to GridCol with negative columns treated as 0, and LINQ's stable sort keeps any
                // remaining ties in their current order.
                row.Figures = withKey
                    .OrderBy(k => k.Panel.GetValueOrDefault(999))
                    .ThenBy(k => k.Fig.GridCol >= 0 ? k.Fig.GridCol : 0)
                    .Select(k => k.Fig)
                    .ToList();
            }
        }
    }
}
