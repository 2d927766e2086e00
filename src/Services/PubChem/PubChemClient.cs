/*
 * Looks up a compound on the PubChem REST service and packages the result for the add-in. A query
 * is turned into a CID, either directly when it is a positive integer or through a name search.
 * That CID then drives three more requests: formula and IUPAC name, a required 2D SDF record and
 * an optional 3D one. Every request goes through one shared HttpClient and one helper that turns
 * non-success responses into exceptions carrying the status code and a shortened body.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using EVNERIA.Services.Mol;

namespace EVNERIA.Services.PubChem
{
    internal static class PubChemClient
    {
        private const string DefaultBaseUrl = "https://pubchem.ncbi.nlm.nih.gov/rest/pug";
        /// <summary>
        /// Read on every access, so a config change applies to the next request. The trailing slash
        /// is stripped because every path appended below starts with '/'. Only a missing key falls
        /// back to the default; a key that is present but blank gives an empty base.
        /// </summary>
        private static string BaseUrl => ConfigurationManager.AppSettings["PubChemBaseUrl"]?.Trim().TrimEnd('/') ?? DefaultBaseUrl;
        private static readonly HttpClient Http = CreateHttpClient();

        /// <summary>
        /// Blocks until the async chain finishes. Every await below uses ConfigureAwait(false), so
        /// continuations do not need the caller's synchronization context, which is blocked while
        /// it waits here.
        /// </summary>
        internal static PubChemCompoundInfo Fetch(string query)
        {
            return FetchAsync(query).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Any exception in the try block becomes a failure section holding the exception message,
        /// so this never throws for a failed lookup. Lines appended before the exception stay in
        /// the text.
        /// </summary>
        internal static string BuildConnectionTestReport(string query)
        {
            var sb = new StringBuilder();
            sb.AppendLine("PubChem 连接测试");
            sb.AppendLine(new string('=', 40));
            try
            {
                var info = Fetch(query);
                sb.AppendLine("状态：成功");
                sb.AppendLine("查询：" + info.Query);
                sb.AppendLine("测试链接：" + info.ResolveUrl);
                sb.AppendLine("CID：" + info.Cid.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("分子式：" + info.MolecularFormula);
                sb.AppendLine("IUPAC：" + info.IupacName);
                sb.AppendLine("2D SDF：已下载（" + info.Structure2D.Atoms.Count + " 原子，" + info.Structure2D.Bonds.Count + " 键）");
                // Structure3D is null both when no 3D record was downloaded and when it failed to
                // parse, so both cases print the same line.
                if (info.Structure3D != null && info.Structure3D.Atoms.Count > 0)
                    sb.AppendLine("3D SDF：已下载（" + info.Structure3D.Atoms.Count + " 原子，" + info.Structure3D.Bonds.Count + " 键）");
                else
                    sb.AppendLine("3D SDF：无可用记录");
            }
            catch (Exception ex)
            {
                sb.AppendLine("状态：失败");
                sb.AppendLine("查询：" + (query ?? string.Empty));
                sb.AppendLine("详情：" + ex.Message);
            }
            return sb.ToString();
        }

        private static async Task<PubChemCompoundInfo> FetchAsync(string query)
        {
            // Null and surrounding whitespace are normalized first, so "  2244 " later passes the
            // integer check as CID 2244.
            query = (query ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(query))
                throw new InvalidOperationException("请输入 CID、英文名称或 CAS 号。");

            // The CID comes first because every later request is keyed by it; the requests run one
            // after another.
            int cid = await ResolveCidAsync(query).ConfigureAwait(false);
            string resolveUrl = BuildResolveUrl(query);
            var props = await FetchPropertiesAsync(cid).ConfigureAwait(false);
            // Errors from the 2D download propagate, while the 3D download yields null on any
            // failure.
            string sdf2d = await DownloadSdfAsync(cid, record3D: false).ConfigureAwait(false);
            string sdf3d = await TryDownloadSdfAsync(cid, record3D: true).ConfigureAwait(false);

            var structure2D = SdfParser.ParseFirstRecord(sdf2d);
            MolStructure structure3D = null;
            if (!string.IsNullOrWhiteSpace(sdf3d))
            {
                // Any exception from parsing the 3D record is swallowed, leaving Structure3D null;
                // the 2D parse above has no such guard.
                try
                {
                    structure3D = SdfParser.ParseFirstRecord(sdf3d);
                }
                catch
                {
                    structure3D = null;
                }
            }

            return new PubChemCompoundInfo
            {
                Query = query,
                Cid = cid,
                MolecularFormula = props.Item1,
                IupacName = props.Item2,
                Structure2D = structure2D,
                Structure3D = structure3D,
                ResolveUrl = resolveUrl
            };
        }

        private static async Task<int> ResolveCidAsync(string query)
        {
            // A positive integer is used as the CID with no network call. "0" and "-5" fail the
            // cid > 0 test and go to the name search, as do CAS numbers, whose hyphens make the
            // integer parse fail.
            if (int.TryParse(query, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cid) && cid > 0)
                return cid;

            string url = BaseUrl + "/compound/name/" +
                         Uri.EscapeDataString(query) +
                         "/cids/JSON";
            string json = await GetStringAsync(url).ConfigureAwait(false);
            var root = JObject.Parse(json);
            var cids = root["IdentifierList"]?["CID"];
            // When a name matches several compounds, only the first CID listed is used.
            var token = cids?.First ?? cids;
            if (token == null)
                throw new InvalidOperationException("PubChem 未找到匹配的化合物。");
            return token.Value<int>();
        }

        /// <summary>
        /// Builds the URL shown in the test report. Integer text gets the CID-style URL and other
        /// text gets the escaped name-search URL; this method sends no request itself.
        /// </summary>
        private static string BuildResolveUrl(string query)
        {
            if (int.TryParse(query, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                return BaseUrl + "/compound/cid/" + query + "/cids/JSON";
            return BaseUrl + "/compound/name/" + Uri.EscapeDataString(query) + "/cids/JSON";
        }

        private static async Task<(string formula, string iupac)> FetchPropertiesAsync(int cid)
        {
            string url = BaseUrl + "/compound/cid/" +
                         cid.ToString(CultureInfo.InvariantCulture) +
                         "/property/MolecularFormula,IUPACName/JSON";
            string json = await GetStringAsync(url).ConfigureAwait(false);
            var root = JObject.Parse(json);
            // Only the first property row is read. A response without one yields an empty formula
            // and name rather than an error.
            var props = root["PropertyTable"]?["Properties"]?.First;
            if (props == null)
                return (string.Empty, string.Empty);
            string formula = props["MolecularFormula"]?.ToString() ?? string.Empty;
            string iupac = props["IUPACName"]?.ToString() ?? string.Empty;
            return (formula, iupac);
        }

        private static Task<string> DownloadSdfAsync(int cid, bool record3D)
        {
            string rt = record3D ? "3d" : "2d";
            string url = BaseUrl + "/compound/cid/" +
                         cid.ToString(CultureInfo.InvariantCulture) +
                         "/SDF?record_type=" + rt;
            return GetStringAsync(url);
        }

        private static async Task<string> TryDownloadSdfAsync(int cid, bool record3D)
        {
            try
            {
                return await DownloadSdfAsync(cid, record3D).ConfigureAwait(false);
            }
            catch
            {
                return null;
            }
        }

        private static async Task<string> GetStringAsync(string url)
        {
            // The body is read before the status check so that the error message can include it.
            // Disposing the response frees the connection for the shared client.
            using (var response = await Http.GetAsync(url).ConfigureAwait(false))
            {
                string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        "PubChem 请求失败（" + ((int)response.StatusCode).ToString() + "）：" + TrimBody(body));
                }
                return body;
            }
        }

        private static string TrimBody(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return string.Empty;
            string t = body.Trim();
            // Keeps error messages short: a 300-character body becomes its first 240 characters
            // plus an ellipsis, and a blank body contributes nothing.
            return t.Length <= 240 ? t : t.Substring(0, 240) + "…";
        }

        private static HttpClient CreateHttpClient()
        {
            // OR-ing adds TLS 1.2 to the protocols already enabled instead of replacing them. The
            // setting is process-wide and runs once, when the static client is initialized.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(30)
            };
            return client;
        }
    }

    /// <summary>
    /// Result of one lookup. Structure3D is null when no usable 3D record was obtained.
    /// </summary>
    internal sealed class PubChemCompoundInfo
    {
        internal string Query { get; set; } = string.Empty;
        internal int Cid { get; set; }
        internal string MolecularFormula { get; set; } = string.Empty;
        internal string IupacName { get; set; } = string.Empty;
        internal MolStructure Structure2D { get; set; }
        internal MolStructure Structure3D { get; set; }
        internal string ResolveUrl { get; set; } = string.Empty;
    }
}
