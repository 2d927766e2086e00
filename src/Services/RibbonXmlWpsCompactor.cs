/*
 * Rewrites a Ribbon customUI XML string into a WPS-compatible layout and records which generated
 * control ids stand for which original controls. Compact parses the XML, runs a fixed chain of
 * passes over the tree, and writes back the original declaration or a default UTF-8 one. It holds
 * CompactLock for the whole run. The passes prune hidden module groups, flatten nested split
 * buttons, wrap tall boxes, promote large buttons, convert slim numeric inputs, add anchors,
 * resize and add separators. The id map SplitToPrimary is cleared at the start of each run and
 * refilled by the passes; ResolvePrimaryId reads it under the same lock, so lookups reflect the
 * most recent Compact call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// WPS 兼容的 Ribbon XML 后处理。
    /// </summary>
    internal static class RibbonXmlWpsCompactor
    {
        /// <summary>
        /// Column height used when WrapTallCommandBoxes splits a vertical box: each new column
        /// holds at most this many visible controls.
        /// </summary>
        private const int MaxVerticalCommandRows = 3;

        /// <summary>
        /// Maps each generated or split control id to the id of the control it stands for. It is
        /// cleared at the start of every CompactCore run, so entries only describe the most
        /// recently compacted XML.
        /// </summary>
        private static readonly Dictionary<string, string> SplitToPrimary = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Serialises Compact with ResolvePrimaryId, because both use the shared SplitToPrimary
        /// dictionary.
        /// </summary>
        private static readonly object CompactLock = new object();

        /// <summary>
        /// Walks back from a generated id to the original one by repeatedly stripping a known
        /// prefix or following one SplitToPrimary entry, for at most six steps. For example,
        /// "splitWps_wpsLead_grpX" loses "splitWps_" and then "wpsLead_" to give "grpX". Null or
        /// empty input is returned unchanged.
        /// </summary>
        internal static string ResolvePrimaryId(string controlId)
        {
            if (string.IsNullOrEmpty(controlId)) return controlId;
            lock (CompactLock)
            {
                var id = controlId;
                for (int i = 0; i < 6; i++)
                {
                    if (id.StartsWith("splitWps_", StringComparison.Ordinal))
                        id = id.Substring("splitWps_".Length);
                    else if (id.StartsWith("aliasWps_", StringComparison.Ordinal))
                        id = id.Substring("aliasWps_".Length);
                    else if (id.StartsWith("wpsLead_", StringComparison.Ordinal))
                        id = id.Substring("wpsLead_".Length);
                    else if (SplitToPrimary.TryGetValue(id, out var mapped)
                        && !string.Equals(mapped, id, StringComparison.Ordinal))
                        id = mapped;
                    else
                        break;
                }
                return id;
            }
        }

        internal static string Compact(string xml)
        {
            return Compact(xml, null);
        }

        /// <summary>
        /// moduleSettings may be null, in which case no groups are pruned; blank input is returned
        /// as is without parsing.
        /// </summary>
        internal static string Compact(string xml, RibbonModuleSettings moduleSettings)
        {
            if (string.IsNullOrWhiteSpace(xml)) return xml;
            lock (CompactLock)
            {
                return CompactCore(xml, moduleSettings);
            }
        }

        private static string CompactCore(string xml, RibbonModuleSettings moduleSettings)
        {
            if (string.IsNullOrWhiteSpace(xml))
                return xml;

            // XDocument.Parse throws on malformed XML, and the exception propagates to the caller
            // of Compact.
            var doc = XDocument.Parse(xml);
            var root = doc.Root;
            if (root == null)
                return xml;

            var ns = root.Name.Namespace;
            // Mappings from a previous run are discarded before this document's ids are recorded.
            SplitToPrimary.Clear();

            // The order matters. Mappings are recorded before nested split buttons are flattened,
            // because the resulting menu keeps the split id. Anchors are added only to groups that
            // still lack a large child after the first promotion. The second promotion then turns
            // those new large anchors into split buttons.
            PruneHiddenModuleGroups(doc, ns, moduleSettings);
            RecordSplitMappings(doc, ns);
            FlattenNestedSplitButtons(doc, ns);
            WrapTallCommandBoxes(doc, ns);
            PromoteGroupLevelLargeButtons(doc, ns);
            ConvertSlimNumericInputsToDropDowns(doc, ns);
            EnsureLargeGroupAnchors(doc, ns);
            PromoteGroupLevelLargeButtons(doc, ns);
            // NormalizeSizes runs after both promotions, so the large split buttons it must leave
            // alone already exist.
            NormalizeSizes(doc, ns);
            ShrinkSizeStrings(doc);
            EnsureGroupSeparators(doc, ns);

            var decl = doc.Declaration;
            var body = root.ToString(SaveOptions.DisableFormatting);
            // The body is written without indentation; when the source has no declaration, a UTF-8
            // declaration is prepended.
            return (decl != null ? decl.ToString() + Environment.NewLine : "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" + Environment.NewLine) + body;
        }

        /// <summary>
        /// Writes the given XML to a fixed file under the user's application-data folder, replacing
        /// any earlier dump. Null is written as an empty file, and any I/O exception is swallowed.
        /// </summary>
        internal static void TryDump(string xml)
        {
            try
            {
                var dir = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ALVOFEN-LORVARA");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(
                    System.IO.Path.Combine(dir, "wps-customui.xml"),
                    xml ?? string.Empty);
            }
            catch { }
        }

        /// <summary>
        /// Removes groups whose visibility is bound to RibbonModule_GetVisible when the settings
        /// report their module as hidden. Groups without that callback or without an id are kept.
        /// </summary>
        private static void PruneHiddenModuleGroups(XDocument doc, XNamespace ns, RibbonModuleSettings settings)
        {
            if (settings == null) return;
            foreach (var group in doc.Descendants(ns + "group").ToArray())
            {
                var getVisible = (string)group.Attribute("getVisible");
                if (!string.Equals(getVisible, "RibbonModule_GetVisible", StringComparison.Ordinal))
                    continue;
                var gid = (string)group.Attribute("id");
                if (string.IsNullOrEmpty(gid)) continue;
                // A group with no parent group id in the catalog is checked under its own id.
                var parentId = RibbonModuleCatalog.ResolveParentGroupId(gid) ?? gid;
                if (!settings.IsVisible(parentId))
                    group.Remove();
            }
        }

        /// <summary>
        /// Records, for each splitButton that has an id and a direct child button with an id, that
        /// the split id stands for the button id.
        /// </summary>
        private static void RecordSplitMappings(XDocument doc, XNamespace ns)
        {
            foreach (var split in doc.Descendants(ns + "splitButton"))
            {
                var splitId = (string)split.Attribute("id");
                var btn = split.Element(ns + "button");
                var primaryId = (string)btn?.Attribute("id");
                if (!string.IsNullOrEmpty(splitId) && !string.IsNullOrEmpty(primaryId))
                    SplitToPrimary[splitId] = primaryId;
            }
        }

        /// <summary>
        /// Replaces every splitButton that is not a direct child of a group with a normal-size
        /// menu. The menu keeps the split's attributes and fills in label, image and tip callbacks
        /// from the inner button. It contains a copy of that button followed by copies of the old
        /// menu's items.
        /// </summary>
        private static void FlattenNestedSplitButtons(XDocument doc, XNamespace ns)
        {
            foreach (var split in doc.Descendants(ns + "splitButton").ToArray())
            {
                if (split.Parent != null && split.Parent.Name == ns + "group")
                    continue;

                var btn = split.Element(ns + "button");
                var menu = split.Element(ns + "menu");

                var replacement = new XElement(ns + "menu");
                // Attributes are copied first, so the split's own callbacks win over the button's
                // in CopyCallbackIfMissing.
                foreach (var attr in split.Attributes())
                    replacement.SetAttributeValue(attr.Name, attr.Value);
                CopyCallbackIfMissing(replacement, btn, "getLabel");
                CopyCallbackIfMissing(replacement, btn, "getImage");
                CopyCallbackIfMissing(replacement, btn, "getScreentip");
                CopyCallbackIfMissing(replacement, btn, "getSupertip");
                // Set after the attribute copy, so any size taken from the split is overwritten.
                replacement.SetAttributeValue("size", "normal");
                if (btn != null)
                    replacement.Add(new XElement(btn));
                if (menu != null)
                    foreach (var child in menu.Elements())
                        replacement.Add(new XElement(child));

                split.ReplaceWith(replacement);
            }
        }

        private static readonly HashSet<string> CommandControlNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "button", "menu", "splitButton", "toggleButton", "gallery", "dynamicMenu"
        };

        private static readonly HashSet<string> WrapTallCommandBoxIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "bxSchematic"
        };

        /// <summary>
        /// Splits a listed vertical box that sits directly in a group and holds more than
        /// MaxVerticalCommandRows visible command controls into side-by-side columns inside a
        /// horizontal box with the same id. For example, seven visible controls and one hidden one
        /// give columns of 3, 3 and 1, with the hidden one added to the last column. The columns
        /// get the ids bxWpsCol_bxSchematic_0 to _2.
        /// </summary>
        private static void WrapTallCommandBoxes(XDocument doc, XNamespace ns)
        {
            foreach (var box in doc.Descendants(ns + "box").ToArray())
            {
                if (box.Parent == null || box.Parent.Name != ns + "group")
                    continue;

                var boxStyle = (string)box.Attribute("boxStyle");
                if (!string.Equals(boxStyle, "vertical", StringComparison.OrdinalIgnoreCase))
                    continue;

                var id = (string)box.Attribute("id");
                if (string.IsNullOrEmpty(id) || !WrapTallCommandBoxIds.Contains(id))
                    continue;

                var children = box.Elements().ToList();
                if (children.Count == 0)
                    continue;

                // Boxes containing anything other than a command control are left untouched.
                if (children.Any(c => !CommandControlNames.Contains(c.Name.LocalName)))
                    continue;

                var visible = children.Where(c => !IsRibbonHidden(c)).ToList();
                var hidden = children.Where(IsRibbonHidden).ToList();

                if (visible.Count <= MaxVerticalCommandRows)
                    continue;

                var wrapper = new XElement(ns + "box");
                wrapper.SetAttributeValue("id", id);
                wrapper.SetAttributeValue("boxStyle", "horizontal");

                var colIndex = 0;
                for (var start = 0; start < visible.Count; start += MaxVerticalCommandRows)
                {
                    var col = new XElement(ns + "box");
                    col.SetAttributeValue("id", "bxWpsCol_" + id + "_" + colIndex);
                    col.SetAttributeValue("boxStyle", "vertical");
                    var colCount = Math.Min(MaxVerticalCommandRows, visible.Count - start);
                    for (var i = 0; i < colCount; i++)
                        col.Add(visible[start + i]);
                    // Hidden controls are appended only to the final column, so they add no
                    // columns of their own.
                    if (start + colCount >= visible.Count)
                        foreach (var h in hidden)
                            col.Add(h);
                    wrapper.Add(col);
                    colIndex++;
                }

                box.ReplaceWith(wrapper);
            }
        }

        /// <summary>
        /// Counts a control as hidden when visible is "false" in any letter case, or when its
        /// visibility callback is SchematicSoftFx_GetVisible.
        /// </summary>
        private static bool IsRibbonHidden(XElement el)
        {
            if (string.Equals((string)el.Attribute("visible"), "false", StringComparison.OrdinalIgnoreCase))
                return true;
            var getVisible = (string)el.Attribute("getVisible");
            return string.Equals(getVisible, "SchematicSoftFx_GetVisible", StringComparison.Ordinal);
        }
        /// <summary>
        /// 将分组级 size="large" 按钮改为大尺寸 splitButton（原按钮 + 菜单）。
        /// </summary>
        private static void PromoteGroupLevelLargeButtons(XDocument doc, XNamespace ns)
        {
            // Only buttons that are direct children of a group are promoted. The original button
            // keeps its id and loses its size attribute. It becomes the split's face, and a copy
            // with id aliasWps_<id> becomes the only menu item. The split copies the button's
            // getVisible, and both new ids map back to the original id.
            foreach (var group in doc.Descendants(ns + "group"))
            {
                foreach (var btn in group.Elements(ns + "button").ToArray())
                {
                    var size = (string)btn.Attribute("size");
                    if (!string.Equals(size, "large", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var primaryId = (string)btn.Attribute("id");
                    if (string.IsNullOrEmpty(primaryId))
                        continue;

                    var splitId = "splitWps_" + primaryId;
                    var menuFaceId = "aliasWps_" + primaryId;
                    SplitToPrimary[splitId] = primaryId;
                    SplitToPrimary[menuFaceId] = primaryId;

                    btn.Attribute("size")?.Remove();

                    var menuFace = new XElement(btn);
                    menuFace.SetAttributeValue("id", menuFaceId);

                    var split = new XElement(ns + "splitButton");
                    split.SetAttributeValue("id", splitId);
                    split.SetAttributeValue("size", "large");
                    var getVisible = (string)btn.Attribute("getVisible");
                    if (!string.IsNullOrEmpty(getVisible))
                        split.SetAttributeValue("getVisible", getVisible);

                    var menu = new XElement(ns + "menu",
                        new XAttribute("id", "menuWps_" + primaryId),
                        menuFace);

                    // The button is swapped out before being re-added, so it moves under the split
                    // instead of remaining in the group.
                    btn.ReplaceWith(split);
                    split.Add(btn);
                    split.Add(menu);
                }
            }
        }

        /// <summary>
        /// Copies one attribute from source to target unless target already has it; a null source
        /// changes nothing.
        /// </summary>
        private static void CopyCallbackIfMissing(XElement target, XElement source, string name)
        {
            if (target.Attribute(name) != null) return;
            var value = source?.Attribute(name);
            if (value != null)
                target.SetAttributeValue(name, (string)value);
        }

        /// <summary>
        /// Exact-match replacements for sizeString values, mapping wide sample strings to narrower
        /// ones.
        /// </summary>
        private static readonly Dictionary<string, string> SizeStringSlim = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "000", "8" },
            { "-000", "8" },
            { "88", "8" },
            { "WWWWWW", "WWWW" },
            { "WWWWW", "WW" },
            { "WWW", "WW" },
            { "TIFF", "PNG" },
            { "自动", "3" },
            { "0.00", "0.0" }
        };

        /// <summary>
        /// Sets sizeString on every comboBox, editBox and dropDown. When it is missing or empty, it
        /// is filled by input kind: slim numeric inputs get "3" or "4", controls inside
        /// grpArrangeParams get "WW" for a dropDown or "3" otherwise, and everything else gets
        /// "WWWW" for a dropDown or "8" otherwise. An existing value is first mapped through
        /// SizeStringSlim and then overridden by the same rules for slim and arrange-parameter
        /// inputs.
        /// </summary>
        private static void ShrinkSizeStrings(XDocument doc)
        {
            foreach (var el in doc.Descendants())
            {
                var localName = el.Name.LocalName;
                if (localName != "comboBox" && localName != "editBox" && localName != "dropDown")
                    continue;

                var sizeAttr = el.Attribute("sizeString");
                if (sizeAttr == null || string.IsNullOrEmpty(sizeAttr.Value))
                {
                    if (IsSlimNumericInput(el))
                        el.SetAttributeValue("sizeString", SlimNumericSizeString(el));
                    else if (IsArrangeParamInput(el))
                        el.SetAttributeValue("sizeString", localName == "dropDown" ? "WW" : "3");
                    else
                        el.SetAttributeValue("sizeString", localName == "dropDown" ? "WWWW" : "8");
                    continue;
                }

                if (SizeStringSlim.TryGetValue(sizeAttr.Value, out var slim))
                    sizeAttr.Value = slim;

                // After ConvertSlimNumericInputsToDropDowns, a slim input such as cbRowBandTol is
                // already a dropDown and still ends with "4" here, whatever the table gave.
                if (IsSlimNumericInput(el) || (IsArrangeParamInput(el) && (localName == "comboBox" || localName == "editBox")))
                    el.SetAttributeValue("sizeString", SlimNumericSizeString(el));
                else if (IsArrangeParamInput(el) && localName == "dropDown")
                    el.SetAttributeValue("sizeString", "WW");
            }
        }

        /// <summary>
        /// True when any ancestor, not only the parent, is a group with id grpArrangeParams.
        /// </summary>
        private static bool IsArrangeParamInput(XElement el)
        {
            return el.Ancestors().Any(a => a.Name.LocalName == "group"
                && string.Equals((string)a.Attribute("id"), "grpArrangeParams", StringComparison.Ordinal));
        }

        private static readonly HashSet<string> SlimNumericInputIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "cbCols", "cbColGap", "cbRowGap", "cbImgW", "cbImgH", "cbRowBandTol", "cbLblSize", "edLblOffX", "edLblOffY"
        };

        private static bool IsSlimNumericInput(XElement el)
        {
            var id = (string)el.Attribute("id");
            return !string.IsNullOrEmpty(id) && SlimNumericInputIds.Contains(id);
        }

        /// <summary>
        /// Renames each comboBox or editBox whose id is in SlimNumericInputIds to dropDown and
        /// binds it to the WpsNumeric item callbacks. Other attributes are kept.
        /// </summary>
        private static void ConvertSlimNumericInputsToDropDowns(XDocument doc, XNamespace ns)
        {
            foreach (var el in doc.Descendants().ToArray())
            {
                if (!IsSlimNumericInput(el))
                    continue;
                var name = el.Name.LocalName;
                if (name != "comboBox" && name != "editBox")
                    continue;
                el.Name = ns + "dropDown";
                el.SetAttributeValue("getItemCount", "WpsNumeric_GetItemCount");
                el.SetAttributeValue("getItemLabel", "WpsNumeric_GetItemLabel");
                el.SetAttributeValue("getSelectedItemIndex", "WpsNumeric_GetSelectedItemIndex");
                el.SetAttributeValue("onAction", "WpsNumeric_OnAction");
                // The text callbacks have no meaning on a dropDown and are dropped.
                el.Attribute("getText")?.Remove();
                el.Attribute("onChange")?.Remove();
            }
        }

        private static readonly HashSet<string> SkipLargeGroupAnchorIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "grpMisc",
            "grpArrangeParams"
        };

        /// <summary>
        /// Inserts a large anchor button as the first child of each group with an id that has no
        /// direct child marked size large, except the skipped groups. The anchor's id
        /// wpsLead_&lt;group id&gt; maps back to the group id.
        /// </summary>
        private static void EnsureLargeGroupAnchors(XDocument doc, XNamespace ns)
        {
            foreach (var group in doc.Descendants(ns + "group"))
            {
                var id = (string)group.Attribute("id");
                if (string.IsNullOrEmpty(id) || SkipLargeGroupAnchorIds.Contains(id))
                    continue;

                // A group that went through the first promotion now holds a large splitButton, so
                // it counts as already anchored.
                if (group.Elements().Any(el => string.Equals((string)el.Attribute("size"), "large", StringComparison.OrdinalIgnoreCase)))
                    continue;

                var leadId = "wpsLead_" + id;
                SplitToPrimary[leadId] = id;

                var anchor = new XElement(ns + "button");
                anchor.SetAttributeValue("id", leadId);
                anchor.SetAttributeValue("size", "large");
                anchor.SetAttributeValue("getLabel", "Ribbon_GetLocalizedLabel");
                anchor.SetAttributeValue("getScreentip", "Ribbon_GetLocalizedScreenTip");
                anchor.SetAttributeValue("getSupertip", "Ribbon_GetLocalizedSuperTip");
                anchor.SetAttributeValue("getImage", "Ribbon_GetImage");
                anchor.SetAttributeValue("onAction", "OnWpsGroupLeadClick");
                group.AddFirst(anchor);
            }
        }

        /// <summary>WPS 分组之间不会自动画分隔线；每组末尾插入 separator（末组除外)。</summary>
        private static void EnsureGroupSeparators(XDocument doc, XNamespace ns)
        {
            // Within each tab, appends a separator to every group except the last, unless that
            // group already ends with a separator. Three groups give separators in the first two
            // only.
            foreach (var tab in doc.Descendants(ns + "tab"))
            {
                var groups = tab.Elements(ns + "group").ToList();
                for (var i = 0; i < groups.Count - 1; i++)
                {
                    var group = groups[i];
                    // A group without an id gets a name from its position in the tab, such as
                    // "g0", so the separator still has an id.
                    var groupId = (string)group.Attribute("id") ?? "g" + i;
                    var lastChild = group.Elements().LastOrDefault();
                    if (lastChild != null && lastChild.Name == ns + "separator")
                        continue;
                    var sep = new XElement(ns + "separator");
                    sep.SetAttributeValue("id", "wpsSep_" + groupId);
                    group.Add(sep);
                }
            }
        }

        /// <summary>
        /// cbRowBandTol gets four characters of width; every other slim input gets three.
        /// </summary>
        private static string SlimNumericSizeString(XElement el)
        {
            var id = (string)el.Attribute("id");
            return string.Equals(id, "cbRowBandTol", StringComparison.Ordinal) ? "4" : "3";
        }
        private static readonly string[] SizedElements =
        {
            "button", "menu", "toggleButton", "gallery", "dynamicMenu"
        };

        /// <summary>
        /// Forces size normal on the listed controls when they sit directly in a group or box.
        /// Direct group children already marked large are kept as they are. Controls inside a
        /// splitButton or menu keep their size. splitButton is not in the list, so promoted splits
        /// stay large.
        /// </summary>
        private static void NormalizeSizes(XDocument doc, XNamespace ns)
        {
            foreach (var name in SizedElements)
            {
                foreach (var el in doc.Descendants(ns + name).ToArray())
                {
                    var size = (string)el.Attribute("size");
                    var parent = el.Parent;
                    if (parent == null) continue;

                    if (parent.Name == ns + "splitButton" || parent.Name == ns + "menu")
                        continue;

                    if (parent.Name == ns + "group" && string.Equals(size, "large", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (parent.Name == ns + "group" || parent.Name == ns + "box")
                        el.SetAttributeValue("size", "normal");
                }
            }
        }
    }
}
