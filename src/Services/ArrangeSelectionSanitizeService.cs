/*
 * Screens a selection before structure inference. It drops shapes that look like scale bars,
 * colour bars, lone letter labels or thin strips, judged by keywords in the name or alternative
 * text and by size and shape against the selection's median area. Removed shapes are reported by
 * name. If filtering would leave fewer than two shapes, the whole selection is kept instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Office.Interop.PowerPoint;

namespace EVNERIA.Services
{
    /// <summary>
    /// 选区预处理：把「比例条 / 色条 / 狭长文本条 / 单字母标签」从主集合里摘出去，
    /// 防止它们占用 (r,c) 槽位、被错误吸成某一列或某一行的主图之一。
    /// </summary>
    internal static class ArrangeSelectionSanitizeService
    {
        private static readonly Regex ScaleBarNameRegex = new Regex(
            @"scale\s*bar|比例尺|标尺|colorbar|colour\s*bar|色条|色标|colorbar|legend\s*bar",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex LoneLetterRegex = new Regex(
            @"^\s*[\(（]?\s*[a-zA-Z]\s*[\)）]?\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        public sealed class Result
        {
            public List<Shape> Kept { get; set; } = new List<Shape>();
            public List<string> RemovedNames { get; set; } = new List<string>();
        }

        public static Result Sanitize(IReadOnlyList<Shape> shapes)
        {
            var result = new Result();
            if (shapes == null || shapes.Count == 0) return result;

            // 选区中位面积：用于把显著偏小/狭长的形状判定为非主图。
            double medianArea;
            try
            {
                var areas = shapes
                    .Select(s =>
                    {
                        try { return Math.Max(0.001, (double)s.Width * s.Height); }
                        catch { return 0d; }
                    })
                    .Where(a => a > 0)
                    .OrderBy(a => a)
                    .ToList();
                // Shapes whose size cannot be read are left out; the median is the element at
                // Count/2, so areas 1, 2, 3, 4 give 3, and an empty list or a failure gives 1.
                medianArea = areas.Count == 0 ? 1 : areas[areas.Count / 2];
            }
            catch
            {
                medianArea = 1;
            }

            foreach (var shape in shapes)
            {
                if (shape == null) continue;
                string name = null;
                double w = 0, h = 0, area = 0;
                try
                {
                    name = shape.Name ?? string.Empty;
                    w = Math.Max(0.001, shape.Width);
                    h = Math.Max(0.001, shape.Height);
                    area = w * h;
                }
                catch { continue; }

                if (ShouldExclude(shape, name, w, h, area, medianArea))
                {
                    // Unnamed shapes are reported as "#" plus their id, or "#0" if the id cannot
                    // be read.
                    result.RemovedNames.Add(string.IsNullOrWhiteSpace(name) ? "#" + SafeId(shape) : name);
                    continue;
                }

                result.Kept.Add(shape);
            }

            // 防回归：Kept 至少保留 2 个，否则结构推断无事可为。
            if (result.Kept.Count < 2 && shapes.Count >= 2)
            {
                // Every non-null input shape comes back, including any that threw on read, and the
                // removed list is cleared to match.
                result.Kept = shapes.Where(s => s != null).ToList();
                result.RemovedNames.Clear();
            }

            return result;
        }

        /// <summary>
        /// Rules are checked in order and the first hit excludes; the name and alternative-text
        /// checks come before any size test.
        /// </summary>
        private static bool ShouldExclude(
            Shape shape, string name, double w, double h, double area, double medianArea)
        {
            // 1) 命中「比例尺 / 色条 / 标尺」关键词
            if (ScaleBarNameRegex.IsMatch(name ?? string.Empty)) return true;

            // 2) 替代文本也含比例字样
            try
            {
                string alt = shape.AlternativeText ?? string.Empty;
                if (ScaleBarNameRegex.IsMatch(alt)) return true;
            }
            catch { }

            // 3) 面积很小且名字只是单个字母（如 (a)）
            if (area < medianArea * 0.04 && LoneLetterRegex.IsMatch(name ?? string.Empty))
            {
                // For a median of 10,000 this means a lone-letter shape under 400.
                return true;
            }

            // 4) 极端狭长：面积/主流显著小，且宽高比极端 → 大概率是比例尺 / 文本条
            double ratio = w / Math.Max(h, 1e-6);
            // A 120×15 shape (ratio 8, area 1,800) against median 20,000 is removed, since 1,800 <
            // 2,400.
            if (area < medianArea * 0.12 && (ratio >= 6.0 || ratio <= 1.0 / 6.0))
            {
                return true;
            }

            // 5) 极薄的横条，无论面积
            if (h < Math.Sqrt(medianArea * 0.002) && ratio > 4.0) return true;

            // The thin-strip rule above uses a height limit of √(0.002 × median), about 4.47 for
            // median 10,000, so a 30×4 line (ratio 7.5) is dropped whatever its area.
            return false;
        }

        private static int SafeId(Shape sh)
        {
            try { return sh.Id; }
            catch { return 0; }
        }
    }
}
