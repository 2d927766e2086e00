/*
 * Builds a command list from the add-in's embedded ribbon XML and offers a substring search over
 * it. BuildModules reads each ribbon group and redirects merged groups to their parent bucket. It
 * collects visible buttons that have both an onAction and an id, labelled through
 * RibbonLocalizedUi. GetModules builds this list once and caches it, and Search flattens all
 * modules and filters them by label, tip or control id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 命令总表：<b>唯一数据源</b>为 <c>RibbonEvneRia.xml</c> 中带 <c>onAction</c> 的 button。
    /// 扫描时按 ribbon 分区分桶，再把合并掉的分组折回其父分区。<see cref="Search"/> 用于全局搜索。
    /// </summary>
    internal static class WpsCommandCatalog
    {
        /// <summary>
        /// One ribbon section with its localized title and the buttons collected under it.
        /// </summary>
        internal sealed class Module
        {
            public string GroupId { get; set; }
            public string Title { get; set; }
            public IReadOnlyList<Command> Commands { get; set; }
        }

        internal sealed class Command
        {
            public string ControlId { get; set; }
            public string OnAction { get; set; }
            public string Label { get; set; }
            public string Tip { get; set; }
        }

        private const string RibbonResourceName = "EVNERIA.RibbonEvneRia.xml";

        private static readonly XNamespace RibbonNs = "http://schemas.microsoft.com/office/2009/07/customui";

        /// <summary>合并掉的分组 → 折回的父分区。</summary>
        private static readonly Dictionary<string, string> MergeIntoParent =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "grpArrangeParams", "grpArrange" },
                { "grpThreeDLayout", "grpThreeD" },
                { "grp3DQuickSettings", "grpThreeD" },
                { "grpThreeDRotate", "grpThreeD" }
            };

        private static IReadOnlyList<Module> _modules;

        /// <summary>
        /// The first call builds and caches the list. An empty result from a missing or unreadable
        /// resource is cached too, so later calls do not retry the load.
        /// </summary>
        internal static IReadOnlyList<Module> GetModules()
        {
            return _modules ?? (_modules = BuildModules());
        }

        /// <summary>在所有带 onAction 的命令中按显示名 / 说明 / 控件 id 模糊匹配。</summary>
        internal static IReadOnlyList<Command> Search(string query)
        {
            IEnumerable<Command> all = System.Linq.Enumerable.SelectMany(GetModules(), m => m.Commands);
            // A null or blank query returns every command.
            if (string.IsNullOrWhiteSpace(query))
                return System.Linq.Enumerable.ToList(all);

            // The query is trimmed, so " Rot " matches a command whose id contains "rot", because
            // Contains ignores case.
            string q = query.Trim();
            return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(all, c =>
                Contains(c.Label, q) || Contains(c.Tip, q) || Contains(c.ControlId, q)));
        }

        private static bool Contains(string hay, string needle)
        {
            return !string.IsNullOrEmpty(hay)
                   && hay.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static IReadOnlyList<Module> BuildModules()
        {
            Dictionary<string, List<Command>> buckets =
                new Dictionary<string, List<Command>>(StringComparer.Ordinal);
            // The order list records each bucket id when it is first created, so modules come out
            // in the order their groups first appear in the XML. A merged child that appears
            // before its parent places the parent's module at the child's position.
            List<string> order = new List<string>();

            void EnsureBucket(string groupId)
            {
                if (buckets.ContainsKey(groupId))
                    return;
                buckets[groupId] = new List<Command>();
                order.Add(groupId);
            }

            // Any failure while opening or parsing the XML drops all partially collected commands
            // and returns an empty list.
            try
            {
                using (Stream rs = typeof(WpsCommandCatalog).Assembly.GetManifestResourceStream(RibbonResourceName))
                {
                    if (rs == null)
                        return Array.Empty<Module>();

                    XDocument doc = XDocument.Load(rs);

                    foreach (XElement group in doc.Descendants(RibbonNs + "group"))
                    {
                        string gid = group.Attribute("id")?.Value;
                        if (string.IsNullOrEmpty(gid))
                            continue;
                        // 合并掉的分组，其按钮并入父分区。
                        string mergedInto;
                        if (MergeIntoParent.TryGetValue(gid, out mergedInto))
                            gid = mergedInto;
                        EnsureBucket(gid);

                        foreach (XElement btn in group.Descendants(RibbonNs + "button"))
                        {
                            string onAction = btn.Attribute("onAction")?.Value;
                            if (string.IsNullOrWhiteSpace(onAction) || IsHidden(btn))
                                continue;

                            string id = btn.Attribute("id")?.Value;
                            if (string.IsNullOrEmpty(id))
                                continue;
                            // Each control id is added once per bucket, so a repeat in the same or
                            // a merged group is skipped. The same id in a different bucket is
                            // listed again.
                            if (buckets[gid].Any(c => c.ControlId == id))
                                continue;

                            buckets[gid].Add(new Command
                            {
                                ControlId = id,
                                OnAction = onAction.Trim(),
                                Label = RibbonLocalizedUi.GetLabel(id),
                                Tip = RibbonLocalizedUi.GetScreenTip(id)
                            });
                        }
                    }
                }
            }
            catch
            {
                return Array.Empty<Module>();
            }

            List<Module> result = new List<Module>(order.Count);
            foreach (string gid in order)
            {
                List<Command> list = buckets[gid];
                // Buckets whose buttons were all hidden or lacked onAction or id produce no
                // module.
                if (list.Count == 0)
                    continue;
                // 标题取分区本身的显示名；合并分区此时已指向父分区
                result.Add(new Module
                {
                    GroupId = gid,
                    Title = RibbonLocalizedUi.GetLabel(gid),
                    Commands = list
                });
            }
            return result;
        }

        /// <summary>若某按钮或任意祖先 group 显式 visible="false"，则不参与总表摘取。</summary>
        private static bool IsHidden(XElement element)
        {
            // The walk starts at the element itself and checks every ancestor up to the root, not
            // just groups. Visible="false" on the button, its group or any enclosing element
            // therefore hides it, and the comparison ignores case.
            for (XElement walk = element; walk != null; walk = walk.Parent)
            {
                string vis = walk.Attribute("visible")?.Value;
                if (string.Equals(vis, "false", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
