/*
 * Builds, once per process, a catalog of ribbon groups whose visibility can be switched. It reads
 * them from the embedded ribbon XML resource, or from a built-in list when that resource is
 * absent, unreadable or has no such group. Each descriptor pairs a group id with the first image
 * control inside it and, for satellite groups, the main group they follow. Every public lookup
 * goes through EnsureLoaded: the first call parses, and later calls reuse the cached list and its
 * derived main-group ids.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// Ribbon 分组目录：从 RibbonEvneRia.xml 解析可配置分组（id + 首个图标控件 id），
    /// 若资源缺失则回退到内置固定列表。
    /// </summary>
    internal static class RibbonModuleCatalog
    {
        /// <summary>
        /// Groups are matched only under this namespace, so a ribbon written with another namespace
        /// yields no groups and falls back to the built-in list.
        /// </summary>
        private static readonly XNamespace RibbonNs = "http://schemas.microsoft.com/office/2009/07/customui";

        /// <summary>附属分组 → 所属主模块 id。</summary>
        private static readonly Dictionary<string, string> SatelliteParentByGroupId =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "grpThreeDLayout", "grpThreeD" },
                { "grp3DQuickSettings", "grpThreeD" },
                { "grpThreeDRotate", "grpThreeD" },
                { "grpArrangeParams", "grpArrange" }
            };

        /// <summary>
        /// If no embedded resource has this exact name, GetManifestResourceStream yields null and
        /// the built-in list is used instead.
        /// </summary>
        private const string RibbonResourceName = "EVNERIA.RibbonEvneRia.xml";

        /// <summary>
        /// Null until the first load; after that it stays fixed for the process, in XML document
        /// order or built-in order.
        /// </summary>
        private static IReadOnlyList<RibbonModuleDescriptor> _allGroups;
        private static string[] _configurableIds;

        /// <summary>所有带 getVisible 分组（含附属分组）。</summary>
        internal static IReadOnlyList<RibbonModuleDescriptor> GetAllGroups()
        {
            EnsureLoaded();
            return _allGroups;
        }

        /// <summary>可单独配置的主模块 group id（不含附属分组）。</summary>
        internal static string[] GetConfigurableGroupIds()
        {
            EnsureLoaded();
            return _configurableIds;
        }

        /// <summary>
        /// Returns the main group a satellite belongs to. A main group, an unknown id or null/empty
        /// input gives null, since main groups carry no ParentGroupId.
        /// </summary>
        internal static string ResolveParentGroupId(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                return null;
            }

            EnsureLoaded();
            return _allGroups.FirstOrDefault(g => string.Equals(g.GroupId, groupId, StringComparison.Ordinal))?.ParentGroupId;
        }

        /// <summary>
        /// Matches the id case-sensitively and skips satellites, so asking for a satellite id
        /// returns null even though the group exists.
        /// </summary>
        internal static RibbonModuleDescriptor FindConfigurable(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                return null;
            }

            EnsureLoaded();
            return _allGroups.FirstOrDefault(g =>
                string.Equals(g.GroupId, groupId, StringComparison.Ordinal) && !g.IsSatellite);
        }

        private static void EnsureLoaded()
        {
            if (_allGroups != null)
            {
                return;
            }

            _allGroups = ParseRibbonXml();
            _configurableIds = _allGroups.Where(g => !g.IsSatellite).Select(g => g.GroupId).ToArray();
        }

        /// <summary>
        /// Keeps only groups whose getVisible attribute is exactly RibbonModule_GetVisible; groups
        /// without an id are dropped through ParseGroup returning null.
        /// </summary>
        private static IReadOnlyList<RibbonModuleDescriptor> ParseRibbonXml()
        {
            using (Stream stream = typeof(RibbonModuleCatalog).Assembly.GetManifestResourceStream(RibbonResourceName))
            {
                if (stream == null)
                {
                    return FallbackDescriptors();
                }

                try
                {
                    XDocument doc = XDocument.Load(stream);
                    var descriptors = doc.Descendants(RibbonNs + "group")
                        .Where(g => string.Equals(g.Attribute("getVisible")?.Value, "RibbonModule_GetVisible", StringComparison.Ordinal))
                        .Select(ParseGroup)
                        .Where(d => d != null)
                        .ToList();

                    // A resource with no matching group also falls back, so the catalog is never
                    // empty.
                    return descriptors.Count > 0 ? descriptors : FallbackDescriptors();
                }
                catch
                {
                    // Malformed XML or any other parse failure is swallowed and replaced by the
                    // built-in list.
                    return FallbackDescriptors();
                }
            }
        }

        private static RibbonModuleDescriptor ParseGroup(XElement group)
        {
            string groupId = group.Attribute("id")?.Value;
            if (string.IsNullOrEmpty(groupId))
            {
                return null;
            }

            // An explicit moduleParent wins; a missing or whitespace-only one lets the built-in
            // map supply a parent, so grpThreeDRotate without the attribute becomes a satellite of
            // grpThreeD.
            string parent = group.Attribute("moduleParent")?.Value;
            if (string.IsNullOrWhiteSpace(parent) && SatelliteParentByGroupId.TryGetValue(groupId, out string inferredParent))
            {
                parent = inferredParent;
            }

            // Blank parents become null so that IsSatellite stays false for main groups.
            if (string.IsNullOrWhiteSpace(parent))
            {
                parent = null;
            }

            // When no qualifying control is found, the group id itself serves as the icon id.
            return new RibbonModuleDescriptor
            {
                GroupId = groupId,
                ParentGroupId = parent,
                IconControlId = FindFirstIconControlId(group) ?? groupId
            };
        }

        /// <summary>
        /// Walks all descendants in document order, including controls nested inside menus. It
        /// returns the id of the first button, menu, splitButton or toggleButton whose getImage is
        /// Ribbon_GetImage, comparing element names by local name only. A matching control without
        /// an id is skipped rather than ending the search.
        /// </summary>
        private static string FindFirstIconControlId(XElement group)
        {
            foreach (XElement control in group.Descendants())
            {
                if (control.Name.LocalName != "button" && control.Name.LocalName != "menu" &&
                    control.Name.LocalName != "splitButton" && control.Name.LocalName != "toggleButton")
                {
                    continue;
                }

                if (!string.Equals(control.Attribute("getImage")?.Value, "Ribbon_GetImage", StringComparison.Ordinal))
                {
                    continue;
                }

                string id = control.Attribute("id")?.Value;
                if (!string.IsNullOrEmpty(id))
                {
                    return id;
                }
            }

            return null;
        }

        private static IReadOnlyList<RibbonModuleDescriptor> FallbackDescriptors()
        {
            // 兜底列表
            return new[]
            {
                Descriptor("grpPictureImport", "btnImportPictures"),
                Descriptor("grpArrange", "btnArrange"),
                Descriptor("grpJournal", "btnJournalOneClick"),
                Descriptor("grpLabel", "btnLabelOptions"),
                Descriptor("grpInset", "btnInsetLocal"),
                Descriptor("grpExport", "btnExportOrig"),
                Descriptor("grpSem", "btnSemAddManual"),
                Descriptor("grpThreeD", "menuShapeOneClick3D"),
                Descriptor("grpThreeD", "btnShapeOneClick3DSphere"),
                Descriptor("grpThreeD", "btnShapeOneClick3DRod"),
                Descriptor("grpThreeD", "btnShapeOneClick3DCube"),
                Descriptor("grpThreeD", "btnShapeOneClick3DCrystal"),
                Descriptor("grpThreeD", "btnShapeOneClick3D"),
                Descriptor("grpMisc", "btnSmartSelect")
            };
        }

        private static RibbonModuleDescriptor Descriptor(string groupId, string iconControlId)
        {
            return new RibbonModuleDescriptor { GroupId = groupId, IconControlId = iconControlId };
        }

        /// <summary>
        /// IsSatellite is derived only from ParentGroupId being non-empty, so there is no separate
        /// flag to keep in sync.
        /// </summary>
        internal sealed class RibbonModuleDescriptor
        {
            public string GroupId { get; set; }
            public string IconControlId { get; set; }
            public string ParentGroupId { get; set; }
            public bool IsSatellite => !string.IsNullOrEmpty(ParentGroupId);
        }
    }
}
