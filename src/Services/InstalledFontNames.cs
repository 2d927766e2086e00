/*
 * Lists the installed GDI font family names once per process and caches them as one sorted array
 * for a font drop-down. GetAll builds the list lazily under a lock, and Count, GetAt, IndexOfName
 * and ClampIndex all read that same cached array, so an index from one method matches the order
 * the others use. Names found in PreferredFontOrder come first, in that order. All other names
 * follow, sorted by current culture and ignoring case. If enumeration throws or finds nothing, a
 * fixed list of five names is used, so the array is never empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing.Text;

namespace EVNERIA.Services;

/// <summary>
/// 枚举本机<strong>当前用户/系统</strong>已安装字体(GDI),
/// 供字体下拉使用。不限于微软雅黑、宋体等内置列表。
///
/// 会话内缓存:首次请求时枚举,避免每次打开下拉都扫盘。
/// </summary>
internal static class InstalledFontNames
{
    /// <summary>
    /// Lock object for the one-time build of the cache.
    /// </summary>
    private static readonly object Sync = new();
    private static string[]? _sortedNames;

    /// <summary>
    /// 已去重的字体家族名列表。优先将常见中英文字体排在前面,其余按本地化名称排序。
    /// </summary>
    public static string[] GetAll()
    {
        // Fast path without the lock. Once the array is set it is never reset, so a non-null read
        // can be returned directly.
        if (_sortedNames != null)
        {
            return _sortedNames;
        }

        lock (Sync)
        {
            // Checked again inside the lock so that two first callers racing here still build the
            // list only once.
            if (_sortedNames != null)
            {
                return _sortedNames;
            }

            try
            {
                var col = new InstalledFontCollection();
                var names = col.Families
                    .Select(f => f.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();

                // 常用字体置顶,便于「中文排版」时直接看到微软雅黑、宋体等
                var head = new List<string>(names.Count);
                // Tracks names already placed, ignoring case. The preferred loop and the tail
                // filter share it, so no name appears twice in the result.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var pref in PreferredFontOrder)
                {
                    // Find returns the name in its installed spelling and casing, not the casing
                    // used in PreferredFontOrder.
                    var hit = names.Find(
                        n => string.Equals(n, pref, StringComparison.OrdinalIgnoreCase));
                    if (hit != null && seen.Add(hit))
                    {
                        head.Add(hit);
                    }
                }

                // The list is sorted first, then filtered. seen.Add returns false for names
                // already in head, which drops them. For example, an installed "Arial" that was
                // already placed at the top is skipped here.
                var tail = names
                    .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                    .Where(n => seen.Add(n))
                    .ToList();
                head.AddRange(tail);
                _sortedNames = head.ToArray();
            }
            catch
            {
                // Any enumeration failure gives an empty list, which then falls through to the
                // fallback below.
                _sortedNames = Array.Empty<string>();
            }

            if (_sortedNames.Length == 0)
            {
                // These fallback names are not checked against the installed fonts.
                _sortedNames = new[] { "Segoe UI", "Microsoft YaHei", "Arial", "Times New Roman", "Calibri" };
            }

            return _sortedNames;
        }
    }

    /// <summary>
    /// 枚举到的字体数量(至少 1)
    /// </summary>
    public static int Count => GetAll().Length;

    public static string GetAt(int index)
    {
        var list = GetAll();
        if (index < 0 || index >= list.Length)
        {
            // An out-of-range index returns the first entry instead of throwing. GetAll never
            // returns an empty array, so index 0 always exists.
            return list[0];
        }

        return list[index];
    }

    /// <summary>
    /// 精确匹配本机的字体名,在列表中的下标;无匹配返回 -1
    /// </summary>
    public static int IndexOfName(string? fontName)
    {
        if (string.IsNullOrWhiteSpace(fontName))
        {
            return -1;
        }

        // The name is trimmed and compared ordinally ignoring case. The first matching index is
        // returned, so " arial " finds "Arial".
        var n = fontName.Trim();
        var list = GetAll();
        for (var i = 0; i < list.Length; i++)
        {
            if (string.Equals(list[i], n, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// 将 Items/ SelectedIndex 限制在合法下标(空列表时返回 0)
    /// </summary>
    public static int ClampIndex(int index)
    {
        var n = Count;
        if (n <= 0)
        {
            return 0;
        }

        if (index < 0)
        {
            return 0;
        }

        // Example with 5 names: index 7 becomes 4, index -3 becomes 0, and index 2 stays 2.
        return index >= n ? n - 1 : index;
    }

    /// <summary>下拉顶部排在前面的常用字体,其余安装字体按名称排序。</summary>
    private static readonly string[] PreferredFontOrder =
    {
        // Windows 简体中文常见
        "微软雅黑", "Microsoft YaHei",
        "宋体", "SimSun",
        "黑体", "SimHei",
        "楷体", "KaiTi",
        "仿宋", "FangSong",
        "等线", "DengXian",
        // 西文(排版与混合行常用)
        "Arial", "Calibri", "Cambria", "Times New Roman", "Segoe UI", "Georgia",
        "Verdana", "Tahoma", "Trebuchet MS", "Palatino Linotype", "Candara",
        "Corbel", "Constantia", "Consolas"
    };
}
