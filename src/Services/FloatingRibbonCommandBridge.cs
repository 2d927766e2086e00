/*
 * Maps ribbon control ids to onAction method names from an embedded JSON index, and calls those
 * methods by reflection on a host object. EnsureIndex builds the map and the method cache once
 * under Gate. Every entry point calls it first, and InvokeOnAction depends on that because it
 * reads _methodCache. TryDispatch accepts "ribbon:"-prefixed ids such as those
 * FloatingCommandLibraryCatalog builds, for example "ribbon:btnX", which resolves to control
 * "btnX".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services
{
    /// <summary>
    /// 悬浮窗调用 Ribbon 索引中的回调：控件 Id → onAction 方法名。
    /// </summary>
    internal static class FloatingRibbonCommandBridge
    {
        private const string IndexResource = "EVNERIA.Data.FloatingRibbonCommandIndex.json";
        private const string RibbonPrefix = "ribbon:";

        private static readonly object Gate = new object();
        private static Dictionary<string, string> _idToOnAction;
        private static Dictionary<string, System.Reflection.MethodInfo> _methodCache;

        /// <summary>
        /// Returns false only when the id is not a ribbon id. Once the prefix matches it returns
        /// true, even if nothing was invoked.
        /// </summary>
        internal static bool TryDispatch(object host, string cmdId)
        {
            if (host == null || string.IsNullOrEmpty(cmdId))
                return false;
            if (!cmdId.StartsWith(RibbonPrefix, StringComparison.Ordinal))
                return false;
            var controlId = cmdId.Substring(RibbonPrefix.Length).Trim();
            // A prefix with nothing after it is still claimed, but no method is run.
            if (string.IsNullOrEmpty(controlId))
                return true;
            EnsureIndex();
            if (_idToOnAction == null || !_idToOnAction.TryGetValue(controlId, out var onAction) || string.IsNullOrEmpty(onAction))
                return true;
            InvokeOnAction(host, onAction);
            return true;
        }

        /// <summary>直接按 Ribbon onAction 名调用。</summary>
        internal static bool TryInvokeOnAction(object host, string onAction)
        {
            if (host == null || string.IsNullOrWhiteSpace(onAction))
                return false;
            // Needed even though the map is not consulted here, because it creates the method
            // cache that InvokeOnAction reads.
            EnsureIndex();
            InvokeOnAction(host, onAction.Trim());
            return true;
        }

        /// <summary>Ribbon 控件 Id → onAction 方法名。</summary>
        internal static IReadOnlyDictionary<string, string> GetControlIdToOnAction()
        {
            EnsureIndex();
            return _idToOnAction ?? new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Double-checked locking: the unlocked check keeps the common path cheap, and the second
        /// check stops two threads from loading the index twice.
        /// </summary>
        private static void EnsureIndex()
        {
            if (_idToOnAction != null)
                return;
            lock (Gate)
            {
                if (_idToOnAction != null)
                    return;
                // A missing resource or a JSON error leaves an empty or partial map. That map is
                // still stored, so loading is never retried.
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                try
                {
                    using (var stream = typeof(FloatingRibbonCommandBridge).Assembly.GetManifestResourceStream(IndexResource))
                    {
                        if (stream != null)
                        {
                            using (var reader = new StreamReader(stream))
                            {
                                var arr = JArray.Parse(reader.ReadToEnd());
                                foreach (var item in arr)
                                {
                                    if (!(item is JObject o))
                                        continue;
                                    var id = o["id"]?.Value<string>();
                                    var oa = o["onAction"]?.Value<string>();
                                    // Entries with a blank id or onAction are skipped; a later
                                    // duplicate id overwrites an earlier one.
                                    if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(oa))
                                        map[id.Trim()] = oa.Trim();
                                }
                            }
                        }
                    }
                }
                catch
                {
                }

                _idToOnAction = map;
                // The cache is created together with the map, so both exist once EnsureIndex has
                // run.
                _methodCache = new Dictionary<string, System.Reflection.MethodInfo>(StringComparer.Ordinal);
            }
        }

        /// <summary>
        /// Looks up the method by name on the host's runtime type, public or not, and caches the
        /// result by name. Null results are cached too, so a missing method is searched for only
        /// once. The call itself runs outside the lock.
        /// </summary>
        private static void InvokeOnAction(object host, string onAction)
        {
            System.Reflection.MethodInfo mi;
            lock (Gate)
            {
                if (!_methodCache.TryGetValue(onAction, out mi))
                {
                    mi = host.GetType().GetMethod(onAction,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _methodCache[onAction] = mi;
                }
            }

            if (mi == null)
                return;

            // 无参、单参（传 null），或第二项为 bool 的两参（传 null, true）。
            var pars = mi.GetParameters();
            if (pars.Length == 0)
            {
                mi.Invoke(host, null);
                return;
            }
            if (pars.Length == 1)
            {
                mi.Invoke(host, new object[] { null });
                return;
            }

            // Methods with any other signature are found but not called, and nothing is reported.
            if (pars.Length == 2 && pars[1].ParameterType == typeof(bool))
            {
                mi.Invoke(host, new object[] { null, true });
                return;
            }
        }
    }
}
