// Stand-in for PubChem's PUG REST service (name → CID, properties, 2D/3D SDF), answering from a folder of SDF/MOL files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace EVNERIA.StandInServers
{
    /// <summary>
    /// Each record of each .sdf/.mol file in the folder is one compound record. Its CID is the
    /// PUBCHEM_COMPOUND_CID data item (else the title line when it is a number); it is found by the
    /// file name, the title line or PUBCHEM_IUPAC_NAME; the header's dimension code (2D/3D) says
    /// which record type it is.
    /// </summary>
    public sealed class PubChemServer : StandInServer
    {
        private const string Root = "/rest/pug/compound/";
        private readonly List<Record> _records = new List<Record>();

        public PubChemServer(string folder)
        {
            if (!Directory.Exists(folder))
                throw new DirectoryNotFoundException("PubChem store folder not found: " + folder);
            foreach (string path in Directory.GetFiles(folder).Where(p => p.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase) || p.EndsWith(".mol", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p, StringComparer.Ordinal))
            {
                string text = File.ReadAllText(path).Replace("\r\n", "\n");
                foreach (string block in text.Split(new[] { "$$$$\n", "$$$$" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var rec = Record.Parse(block.TrimEnd('\n') + "\n$$$$\n", Path.GetFileNameWithoutExtension(path));
                    if (rec != null)
                        _records.Add(rec);
                }
            }
        }

        /// <summary>The folder is the value of the `pubchem-dir=` argument, else the pubchem-store folder beside the program.</summary>
        public static string FolderFrom(string[] args)
        {
            string arg = args.FirstOrDefault(a => a.StartsWith("pubchem-dir=", StringComparison.OrdinalIgnoreCase));
            return arg?.Substring("pubchem-dir=".Length) ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pubchem-store");
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            // Only GET is answered here, while PUG REST also takes POST requests.
            if (ctx.Request.HttpMethod != "GET" || !path.StartsWith(Root, StringComparison.Ordinal))
            {
                Fault(ctx, 400, "PUGREST.BadRequest", "Unrecognized URL");
                return;
            }

            string[] seg = path.Substring(Root.Length).Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (seg.Length == 4 && seg[0] == "name" && seg[2] == "cids" && seg[3] == "JSON")
            {
                // A name matches only a record's file name, title line or IUPAC name, whole and
                // ignoring case, whereas PubChem also searches its synonyms.
                var cids = _records.Where(r => r.Names.Contains(seg[1].Trim())).Select(r => r.Cid).Distinct().ToList();
                if (cids.Count == 0)
                    Fault(ctx, 404, "PUGREST.NotFound", "No CID found", "No CID found that matches the given name");
                else
                    Json(ctx, new JObject { ["IdentifierList"] = new JObject { ["CID"] = new JArray(cids) } });
                return;
            }

            // A comma-separated CID list gets a 400 here, while PubChem accepts several CIDs in
            // one request.
            if (seg.Length < 3 || seg[0] != "cid" || !int.TryParse(seg[1], NumberStyles.None, CultureInfo.InvariantCulture, out int cid))
            {
                Fault(ctx, 400, "PUGREST.BadRequest", "Unrecognized URL");
                return;
            }

            var all = _records.Where(r => r.Cid == cid).ToList();
            if (seg.Length == 5 && seg[2] == "property" && seg[4] == "JSON")
            {
                if (all.Count == 0)
                {
                    Fault(ctx, 404, "PUGREST.NotFound", "No records found for the given CID(s)");
                    return;
                }

                var props = new JObject { ["CID"] = cid };
                foreach (string name in seg[3].Split(','))
                {
                    // Only MolecularFormula and IUPACName are filled in; any other name, such as
                    // MolecularWeight, which PubChem returns, is left out without an error.
                    if (name == "MolecularFormula")
                        props[name] = all[0].Formula;
                    else if (name == "IUPACName" && all.Any(r => r.Iupac != null))
                        props[name] = all.First(r => r.Iupac != null).Iupac;
                }

                Json(ctx, new JObject { ["PropertyTable"] = new JObject { ["Properties"] = new JArray(props) } });
                return;
            }

            if (seg.Length == 3 && seg[2] == "SDF")
            {
                bool want3D = string.Equals(ctx.Request.QueryString["record_type"], "3d", StringComparison.OrdinalIgnoreCase);
                var rec = all.FirstOrDefault(r => r.Is3D == want3D);
                if (rec == null)
                    Fault(ctx, 404, "PUGREST.NotFound", "No records found for the given CID(s)");
                else
                    Reply(ctx, 200, "chemical/x-mdl-sdfile", rec.Sdf);
                return;
            }

            Fault(ctx, 400, "PUGREST.BadRequest", "Unrecognized URL");
        }

        private static void Json(HttpListenerContext ctx, JObject body) => Reply(ctx, 200, "application/json", body.ToString());

        private static void Fault(HttpListenerContext ctx, int status, string code, string message, params string[] details)
        {
            var fault = new JObject { ["Code"] = code, ["Message"] = message };
            if (details.Length > 0)
                fault["Details"] = new JArray(details);
            Reply(ctx, status, "application/json", new JObject { ["Fault"] = fault }.ToString());
        }

        private sealed class Record
        {
            public int Cid;
            public bool Is3D;
            public string Formula, Iupac, Sdf;
            public readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            public static Record Parse(string sdf, string fileStem)
            {
                string[] lines = sdf.Split('\n');
                if (lines.Length < 4 || lines[3].Length < 6)
                    return null;
                var data = new Dictionary<string, string>();
                for (int i = 0; i < lines.Length - 1; i++)
                {
                    int open = lines[i].StartsWith(">", StringComparison.Ordinal) ? lines[i].IndexOf('<') : -1;
                    int close = open < 0 ? -1 : lines[i].IndexOf('>', open);
                    if (close > open)
                        data[lines[i].Substring(open + 1, close - open - 1)] = lines[i + 1].Trim();
                }

                string title = lines[0].Trim();
                if (!int.TryParse(data.TryGetValue("PUBCHEM_COMPOUND_CID", out var c) ? c : title, NumberStyles.None, CultureInfo.InvariantCulture, out int cid))
                    return null;
                var rec = new Record { Cid = cid, Sdf = sdf, Is3D = lines[1].Length >= 22 && lines[1].Substring(20, 2) == "3D" };
                data.TryGetValue("PUBCHEM_IUPAC_NAME", out rec.Iupac);
                rec.Formula = data.TryGetValue("PUBCHEM_MOLECULAR_FORMULA", out var f) ? f : HillFormula(lines);
                foreach (string n in new[] { fileStem, title, rec.Iupac })
                {
                    if (!string.IsNullOrWhiteSpace(n))
                        rec.Names.Add(n.Trim());
                }

                return rec;
            }

            /// <summary>Hill order from the atom block: C, then H, then the rest alphabetically (all alphabetically without carbon).</summary>
            private static string HillFormula(string[] lines)
            {
                int atoms = int.Parse(lines[3].Substring(0, 3).Trim(), CultureInfo.InvariantCulture);
                var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
                for (int i = 4; i < 4 + atoms && i < lines.Length; i++)
                {
                    string el = lines[i].Length >= 34 ? lines[i].Substring(31, 3).Trim() : string.Empty;
                    if (el.Length > 0)
                        counts[el] = counts.TryGetValue(el, out int n) ? n + 1 : 1;
                }

                var order = counts.ContainsKey("C")
                    ? new[] { "C", "H" }.Where(counts.ContainsKey).Concat(counts.Keys.Where(k => k != "C" && k != "H"))
                    : counts.Keys;
                return string.Concat(order.Select(k => counts[k] == 1 ? k : k + counts[k].ToString(CultureInfo.InvariantCulture)));
            }
        }
    }
}
