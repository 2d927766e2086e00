/*
 * Checks the ribbon XML embedded in the add-in assembly, both as stored and after
 * RibbonXmlWpsCompactor.Compact with default settings, against Connect's public instance methods.
 * Every attribute whose name starts with "on" or "get" is treated as a callback. The first test
 * requires, for each such attribute, a method of that name whose return and parameter types are
 * the ones HostSignature gives for the attribute and the control kind. The second requires each
 * public method declared on Connect that takes IRibbonControl or IRibbonUI first to be named by
 * some control in either variant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using EVNERIA.Services;
using NetOffice.OfficeApi;
using NetOffice.OfficeApi.Native;
using Xunit;

namespace EVNERIA.Tests.Shell
{
    /// <summary>The embedded ribbon (and its WPS-compacted form) against the callbacks on Connect.</summary>
    public class RibbonXmlTests
    {
        /// <summary>
        /// If the resource name does not match, the stream is null and the StreamReader constructor
        /// throws ArgumentNullException.
        /// </summary>
        private static string RibbonXml()
        {
            using (var s = typeof(Connect).Assembly.GetManifestResourceStream("EVNERIA.RibbonEvneRia.xml"))
            using (var r = new StreamReader(s))
                return r.ReadToEnd();
        }

        private static IEnumerable<XDocument> Ribbons()
        {
            string xml = RibbonXml();
            yield return XDocument.Parse(xml);
            // Both variants go through the same checks, so a callback that is wrong in either one
            // fails the tests.
            yield return XDocument.Parse(RibbonXmlWpsCompactor.Compact(xml, new RibbonModuleSettings()));
        }

        /// <summary>
        /// The prefix match is ordinal and case-sensitive, and it applies to every attribute on
        /// every element, including onLoad on the root customUI element.
        /// </summary>
        private static IEnumerable<(XElement control, XAttribute callback)> Callbacks(XDocument doc) =>
            doc.Descendants().SelectMany(e => e.Attributes()
                .Where(a => a.Name.LocalName.StartsWith("on", StringComparison.Ordinal) || a.Name.LocalName.StartsWith("get", StringComparison.Ordinal))
                .Select(a => (e, a)));

        /// <summary>Return and parameter types Office passes to a callback, by attribute and control kind (null return: any reference type).</summary>
        private static (Type ret, Type[] args) HostSignature(string attribute, string kind)
        {
            Type c = typeof(IRibbonControl);
            switch (attribute)
            {
                case "onLoad":
                    return (typeof(void), new[] { typeof(IRibbonUI) });
                case "onAction":
                    // Toggle buttons and check boxes also pass the pressed state.
                    if (kind == "toggleButton" || kind == "checkBox")
                        return (typeof(void), new[] { c, typeof(bool) });
                    // Drop-downs and galleries also pass the selected item's id and its index.
                    if (kind == "dropDown" || kind == "gallery")
                        return (typeof(void), new[] { c, typeof(string), typeof(int) });
                    return (typeof(void), new[] { c });
                case "onChange":
                    return (typeof(void), new[] { c, typeof(string) });
                case "getImage":
                    return (null, new[] { c });
                case "getVisible":
                case "getEnabled":
                case "getPressed":
                    return (typeof(bool), new[] { c });
                case "getItemCount":
                case "getSelectedItemIndex":
                    return (typeof(int), new[] { c });
                case "getItemLabel":
                case "getItemID":
                    return (typeof(string), new[] { c, typeof(int) });
                // Any other attribute, for example getLabel or getScreentip, is expected to take
                // the control and return a string.
                default:
                    return (typeof(string), new[] { c });
            }
        }

        [Fact]
        public void EveryCallbackTheRibbonNames_IsOnConnectWithTheSignatureTheHostCalls()
        {
            var methods = typeof(Connect).GetMethods(BindingFlags.Public | BindingFlags.Instance);
            var wrong = new List<string>();
            foreach (var doc in Ribbons())
                foreach (var (control, callback) in Callbacks(doc))
                {
                    // The control kind is the element's local name, so a button element maps to
                    // ("onAction", "button") and expects void with one IRibbonControl parameter.
                    var (ret, args) = HostSignature(callback.Name.LocalName, control.Name.LocalName);
                    // A null expected return accepts any return type that is not a value type;
                    // parameter types must match exactly and in order.
                    if (!methods.Any(m => m.Name == callback.Value
                                          && (ret == null ? !m.ReturnType.IsValueType : m.ReturnType == ret)
                                          && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args)))
                        wrong.Add(control.Name.LocalName + " " + (string)control.Attribute("id") + " " + callback.Name.LocalName + "=" + callback.Value);
                }

            // The same wrong callback can show up once per variant, so Distinct lists each failure
            // only once.
            Assert.Empty(wrong.Distinct());
        }

        [Fact]
        public void EveryRibbonCallbackOnConnect_IsNamedByAControl()
        {
            // Names from both variants are pooled, so a method counts as named if either ribbon
            // uses it.
            var named = new HashSet<string>(Ribbons().SelectMany(Callbacks).Select(x => x.callback.Value));
            // DeclaredOnly leaves out inherited methods, and the filter on the first parameter's
            // type picks out methods shaped like ribbon callbacks.
            var callbacks = typeof(Connect).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)
                .Where(m => m.GetParameters().Length > 0
                            && (m.GetParameters()[0].ParameterType == typeof(IRibbonControl) || m.GetParameters()[0].ParameterType == typeof(IRibbonUI)))
                .Select(m => m.Name).Distinct().ToList();

            // The floor stops the next assertion from passing vacuously if the filter above
            // matches nothing, for example after the parameter type changes.
            Assert.True(callbacks.Count > 350, callbacks.Count + " callbacks");
            Assert.Empty(callbacks.Where(n => !named.Contains(n)));
        }
    }
}
