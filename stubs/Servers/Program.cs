// Stand-in web servers: starts the named stand-ins, e.g. `mono Servers.exe license=18701 site=18702 site.manifest=FILE`.
using System;
using System.Collections.Generic;
using System.Threading;

namespace EVNERIA.StandInServers
{
    public static class Program
    {
        /// <summary>Each stand-in by the name given on the command line.</summary>
        public static readonly Dictionary<string, Func<string[], StandInServer>> Known =
            new Dictionary<string, Func<string[], StandInServer>>(StringComparer.OrdinalIgnoreCase)
            {
                ["particlelab"] = _ => new ParticleLabServer(),
                ["license"] = _ => new LicenseServer(),
                ["site"] = args => new SiteServer(args),
                ["journals"] = args => new JournalLibraryServer(args),
                ["pubchem"] = a => new PubChemServer(PubChemServer.FolderFrom(a)),
                ["ai"] = _ => new AiChatServer(),
            };

        public static void Main(string[] args)
        {
            foreach (var arg in args)
            {
                var kv = arg.Split(new[] { '=' }, 2);
                if (kv[0].Contains("."))
                    continue; // an option of a stand-in, e.g. site.manifest=FILE
                if (kv[0].EndsWith("-dir", StringComparison.OrdinalIgnoreCase))
                    continue; // a stand-in's folder option, e.g. pubchem-dir=
                if (kv.Length != 2 || !Known.TryGetValue(kv[0], out var make))
                {
                    Console.Error.WriteLine("unknown stand-in: " + arg + " (known: " + string.Join(", ", Known.Keys) + ")");
                    continue;
                }
                var server = make(args).Start(int.Parse(kv[1]));
                Console.WriteLine(kv[0] + " at " + server.BaseUrl);
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
