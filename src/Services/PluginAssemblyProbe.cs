/*
 * Lets the runtime load dependency assemblies that sit beside this assembly when normal probing
 * fails. EnsureRegistered records the executing assembly's directory once and hooks
 * AppDomain.AssemblyResolve. OnAssemblyResolve then maps each requested name to a DLL in that
 * directory and loads it if the file exists, otherwise returning null.
 */
using System;
using System.IO;
using System.Reflection;

namespace EVNERIA.Services
{
    internal static class PluginAssemblyProbe
    {
        private static readonly object Gate = new object();
        private static bool _registered;
        private static string _pluginDir;

        public static void EnsureRegistered()
        {
            if (_registered) return;
            lock (Gate)
            {
                // The second check inside the lock stops two racing callers from subscribing the
                // handler twice.
                if (_registered) return;
                try
                {
                    var loc = Assembly.GetExecutingAssembly().Location;
                    _pluginDir = Path.GetDirectoryName(loc);
                }
                catch
                {
                    _pluginDir = null;
                }

                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                _registered = true;
            }
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // With no directory known, every request falls through unresolved.
            if (string.IsNullOrEmpty(_pluginDir) || string.IsNullOrEmpty(args?.Name))
                return null;

            try
            {
                var name = new AssemblyName(args.Name);
                var fileName = name.Name + ".dll";
                var candidate = Path.Combine(_pluginDir, fileName);
                if (File.Exists(candidate))
                    return Assembly.LoadFrom(candidate);
            }
            catch
            {
                /* ignore */
            }

            return null;
        }
    }
}
