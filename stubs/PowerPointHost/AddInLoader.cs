// Stand-in host (plays PowerPoint): finds the COM add-in by its ProgId, runs its lifecycle and calls its ribbon callbacks by name.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using NetOffice.OfficeApi.Native;
using NetOffice.Tools.Native;

namespace PowerPointHost
{
    public sealed class AddInLoader
    {
        public const string AddInProgId = "EVNERIA.Connect";
        public const string AddInFile = "ALVOFEN-LORVARA.dll";
        public const string RibbonId = "Microsoft.PowerPoint.Presentation";

        public object AddIn { get; }
        public string RibbonXml { get; private set; }

        public AddInLoader(object addIn) { AddIn = addIn; }

        /// <summary>The class marked [ProgId(progId)] in the assembly, or null with the types that did not load.</summary>
        public static Type FindClass(string assemblyPath, out string notLoaded, string progId = AddInProgId)
        {
            Type[] types;
            notLoaded = "";
            try { types = Assembly.LoadFrom(assemblyPath).GetTypes(); }
            catch (ReflectionTypeLoadException ex)
            {
                // Under Mono the WPF types do not load; the class is found among the rest.
                types = ex.Types.Where(t => t != null).ToArray();
                notLoaded = string.Join(Environment.NewLine, ex.LoaderExceptions.Where(e => e != null)
                    .Select(e => "  " + e.GetType().FullName + ": " + e.Message).Distinct().Take(20));
            }
            // The add-in class is looked for by its ProgId attribute in one file beside the host,
            // whereas Office looks the ProgId up in the registry.
            return types.FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false)
                .Cast<ProgIdAttribute>().Any(a => a.Value == progId));
        }

        /// <summary>Creates the add-in next to the program and runs what PowerPoint runs at start-up.</summary>
        public static AddInLoader Load(object application, string assemblyPath = null)
        {
            assemblyPath = assemblyPath ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AddInFile);
            if (!File.Exists(assemblyPath))
                throw new FileNotFoundException("The add-in " + AddInFile + " is not next to the host.", assemblyPath);
            var type = FindClass(assemblyPath, out var notLoaded)
                ?? throw new TypeLoadException("No class with [ProgId(\"" + AddInProgId + "\")] in " + assemblyPath + "."
                    + (notLoaded.Length > 0 ? " Types that did not load:" + Environment.NewLine + notLoaded : ""));
            HostLog.Write("creating " + type.FullName);
            var loader = new AddInLoader(Activator.CreateInstance(type));
            loader.Start(application);
            return loader;
        }

        public void Start(object application)
        {
            var ext = (IDTExtensibility2)AddIn;
            Array custom = new object[0];
            HostLog.Write("CALL OnConnection");
            // The AddInInst argument is null here, where Office passes the add-in's COMAddIn
            // object, so an add-in that reads it gets nothing.
            ext.OnConnection(application, ext_ConnectMode.ext_cm_Startup, null, ref custom);
            HostLog.Write("CALL OnAddInsUpdate");
            ext.OnAddInsUpdate(ref custom);
            HostLog.Write("CALL OnStartupComplete");
            ext.OnStartupComplete(ref custom);
            HostLog.Write("CALL GetCustomUI(" + RibbonId + ")");
            RibbonXml = ((IRibbonExtensibility)AddIn).GetCustomUI(RibbonId);
            HostLog.Write("ribbon XML: " + (RibbonXml?.Length ?? 0) + " characters");
        }

        public void Shutdown()
        {
            var ext = (IDTExtensibility2)AddIn;
            Array custom = new object[0];
            try
            {
                HostLog.Write("CALL OnBeginShutdown");
                ext.OnBeginShutdown(ref custom);
                HostLog.Write("CALL OnDisconnection");
                ext.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
            }
            catch (Exception ex) { HostLog.Error("shutdown", ex); }
        }

        /// <summary>Calls a ribbon callback as Office does (by name, late bound); errors are logged and give null.</summary>
        public object Call(string name, params object[] args)
        {
            HostLog.Write("CALL " + name + "(" + string.Join(", ", args.Select(Show)) + ")");
            try
            {
                // Overloads are not told apart by type: the first public method with this name and
                // argument count is called, and an argument of another type goes through
                // Convert.ChangeType rather than Office's late-bound conversion.
                var method = AddIn.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length)
                    ?? throw new MissingMethodException(AddIn.GetType().FullName, name + " with " + args.Length + " parameter(s)");
                var ps = method.GetParameters();
                var call = args.Select((a, i) => a == null || ps[i].ParameterType.IsInstanceOfType(a) ? a : Convert.ChangeType(a, ps[i].ParameterType)).ToArray();
                var result = method.Invoke(AddIn, call);
                if (method.ReturnType != typeof(void)) HostLog.Write("  " + name + " -> " + Show(result));
                return result;
            }
            catch (Exception ex)
            {
                HostLog.Error(name, ex);
                return null;
            }
        }

        static string Show(object v) => v == null ? "null" : v is NetOffice.OfficeApi.IRibbonControl c ? c.Id : v is string s ? "\"" + s + "\"" : v.ToString();
    }
}
