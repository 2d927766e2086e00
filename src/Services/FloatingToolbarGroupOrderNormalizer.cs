/*
 * Builds a toolbar group order from a saved list plus the current default list, keeping only ids
 * the defaults contain, each once.
 */
using System.Collections.Generic;
using System.Linq;

namespace EVNERIA.Services;

/// <summary>合并已保存顺序与当前默认列表。</summary>
internal static class FloatingToolbarGroupOrderNormalizer
{
    /// <summary>
    /// 合并已保存顺序与当前默认列表：旧版顺序表移除的分组会被丢弃；
    /// 之后新增的分组会被补到列表末尾，避免新功能被强行挤到靠前位置。
    /// </summary>
    internal static List<string> MergeWithDefaults(
        IEnumerable<string>? stored,
        IReadOnlyList<string>? defaultsFull)
    {
        var defs = defaultsFull ?? System.Array.Empty<string>();
        var order = new List<string>();
        void AppendIfKnown(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;
            if (!defs.Contains(key))
                return;
            if (order.Contains(key))
                return;
            order.Add(key);
        }

        if (stored is not null)
        {
            foreach (var id in stored)
                AppendIfKnown(id);
        }

        // Defaults fill in whatever the saved list lacked, after it: saved [b, x, a] with defaults
        // [a, b, c] gives [b, a, c].
        foreach (var id in defs)
            AppendIfKnown(id);

        return order;
    }
}
