/*
 * Drains a JSON queue file of pending material imports on the PowerPoint thread and imports each
 * entry through SchematicAssetPackService. An entry's package comes from its localPath when that
 * file exists; otherwise it is downloaded into an imports folder. Processed entries are removed
 * from the queue file by id, and one message box reports the results. Sync serialises access to
 * the queue file, and an interlocked flag keeps processing runs from overlapping.
 */
using Microsoft.Office.Interop.PowerPoint;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EVNERIA.Services
{
    /// <summary>
    /// 浏览器「一键导入素材」：本地队列中的待导入条目在 PowerPoint 主线程消费并导入。
    /// </summary>
    internal static class MaterialWebImportQueue
    {
        private static readonly object Sync = new object();
        /// <summary>
        /// Set to 1 while ProcessPendingOnUiThread runs, so an overlapping call returns at once
        /// instead of importing the same entries twice.
        /// </summary>
        private static int _processing;

        private static string QueuePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "pending-material-imports.json");

        internal static bool HasPending()
        {
            lock (Sync)
            {
                return LoadItems().Count > 0;
            }
        }

        /// <summary>在 STA 主线程调用。</summary>
        internal static void ProcessPendingOnUiThread(Microsoft.Office.Interop.PowerPoint.Application app)
        {
            if (app == null) return;
            if (Interlocked.CompareExchange(ref _processing, 1, 0) != 0)
                return;

            try
            {
                List<JObject> items;
                lock (Sync)
                {
                    // The lock covers only the read. Entries added during the import stay in the
                    // file, because RemoveIds re-reads it and drops only the ids processed here.
                    items = LoadItems();
                    if (items.Count == 0)
                        return;
                }

                var successIds = new List<string>();
                var successLines = new List<string>();
                var failLines = new List<string>();

                foreach (JObject item in items)
                {
                    // A missing id is replaced with a random one, which also names any downloaded
                    // file.
                    string id = (string)item["id"] ?? Guid.NewGuid().ToString("N");
                    string title = (string)item["title"] ?? "素材";
                    string localPath = (string)item["localPath"];
                    string url = (string)item["url"];
                    try
                    {
                        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
                        {
                            if (string.IsNullOrWhiteSpace(url))
                                throw new InvalidOperationException("缺少文件。");
                            // An HTTP failure throws and is reported as a failure for this item
                            // only.
                            localPath = DownloadToImports(url, id);
                        }

                        // A count of zero or less counts as failure. On success the package file
                        // is deleted, whether it was downloaded or came from localPath.
                        int n = SchematicAssetPackService.ImportPack(app, localPath, null);
                        if (n <= 0)
                            throw new InvalidOperationException("未能导入任何素材。");

                        successIds.Add(id);
                        successLines.Add(title + "（" + n + " 项）");
                        try { File.Delete(localPath); } catch { }
                    }
                    catch (Exception ex)
                    {
                        failLines.Add(title + "：" + ex.Message);
                        // Failed entries are also removed from the queue, so they are not retried
                        // and appear only in the failure list.
                        successIds.Add(id);
                    }
                }

                if (successIds.Count > 0)
                {
                    lock (Sync)
                    {
                        RemoveIds(successIds);
                    }
                }

                if (successLines.Count == 0 && failLines.Count == 0)
                    return;

                var sb = new StringBuilder();
                if (successLines.Count > 0)
                    sb.Append("已从官网导入到示意图素材库：\n· ").Append(string.Join("\n· ", successLines));
                if (failLines.Count > 0)
                {
                    if (sb.Length > 0) sb.Append("\n\n");
                    sb.Append("失败：\n· ").Append(string.Join("\n· ", failLines));
                }

                MessageBox.Show(sb.ToString(), "FireLorvara · 一键导入", MessageBoxButtons.OK,
                    failLines.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
            }
            finally
            {
                Interlocked.Exchange(ref _processing, 0);
            }
        }

        private static string DownloadToImports(string url, string id)
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALVOFEN-LORVARA", "imports");
            Directory.CreateDirectory(dir);
            // Takes the extension from the URL path when it is at most 12 characters; a path
            // ending in "/packs/set.rar" gives ".rar". If there is no such extension, or the URL
            // cannot be parsed, ".zip" is used.
            string ext = ".zip";
            try
            {
                var u = new Uri(url);
                string af = Path.GetExtension(u.AbsolutePath);
                if (!string.IsNullOrEmpty(af) && af.Length <= 12)
                    ext = af;
            }
            catch { }
            string fileName = id + ext;
            // An id with characters invalid in file names gets a random name. The full-path check
            // below also switches to a random name if the path would fall outside the imports
            // folder.
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                fileName = Guid.NewGuid().ToString("N") + ext;
            string path = Path.Combine(dir, fileName);
            string fullDir = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(fullDir, StringComparison.OrdinalIgnoreCase))
                path = Path.Combine(dir, Guid.NewGuid().ToString("N") + ext);

            // Blocks the calling thread for up to five minutes and holds the whole file in memory
            // before writing it.
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromMinutes(5);
                byte[] bytes = http.GetByteArrayAsync(url).GetAwaiter().GetResult();
                File.WriteAllBytes(path, bytes);
            }

            return path;
        }

        /// <summary>
        /// Expects {"items":[...]}. A missing file, invalid JSON or a missing array gives an empty
        /// list, and entries that are not objects are skipped. Callers hold Sync.
        /// </summary>
        private static List<JObject> LoadItems()
        {
            var list = new List<JObject>();
            string path = QueuePath;
            if (!File.Exists(path))
                return list;

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                var root = JObject.Parse(json);
                var arr = root["items"] as JArray;
                if (arr == null) return list;
                foreach (JToken t in arr)
                {
                    if (t is JObject jo)
                        list.Add(jo);
                }
            }
            catch
            {
            }

            return list;
        }

        private static void RemoveIds(IEnumerable<string> ids)
        {
            // Ids match case-insensitively, and entries without an id are kept. The file is
            // rewritten as indented UTF-8 without a BOM, and any error leaves it unchanged.
            var set = new HashSet<string>(ids, StringComparer.OrdinalIgnoreCase);
            string path = QueuePath;
            if (!File.Exists(path))
                return;

            try
            {
                string json = File.ReadAllText(path, Encoding.UTF8);
                var root = JObject.Parse(json) ?? new JObject();
                var arr = root["items"] as JArray ?? new JArray();
                var next = new JArray();
                foreach (JToken t in arr)
                {
                    if (!(t is JObject jo))
                        continue;
                    string id = (string)jo["id"];
                    if (!string.IsNullOrEmpty(id) && set.Contains(id))
                        continue;
                    next.Add(jo);
                }

                root["items"] = next;
                File.WriteAllText(path, root.ToString(Formatting.Indented), new UTF8Encoding(false));
            }
            catch
            {
                /* keep queue on failure */
            }
        }
    }
}
