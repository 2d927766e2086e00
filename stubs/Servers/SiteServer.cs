// Stand-in for the product website: the update manifest (a given file), downloads beside it, and the feedback page (what it receives is appended to a file).
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace EVNERIA.StandInServers
{
    public sealed class SiteServer : StandInServer
    {
        /// <summary>The path of AppSiteSettings.UpdateManifestUrl in the host's App.config.</summary>
        public const string ManifestPath = "/update/manifest.json";

        private readonly string _manifestFile;
        private readonly object _feedbackLock = new object();

        /// <summary>Folder of <see cref="FeedbackLog"/>.</summary>
        public string FeedbackDir { get; }

        public string FeedbackLog => Path.Combine(FeedbackDir, "feedback.log");

        /// <summary>Options: <c>site.manifest=FILE</c>, <c>site.feedback=DIR</c> (default: a folder under the temp path).</summary>
        public SiteServer(string[] args)
        {
            _manifestFile = Option(args, "site.manifest");
            FeedbackDir = Option(args, "site.feedback") ?? Path.Combine(Path.GetTempPath(), "evneria-site-feedback");
            Directory.CreateDirectory(FeedbackDir);
        }

        private static string Option(string[] args, string key) =>
            (args ?? new string[0]).Where(a => a.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring(key.Length + 1)).LastOrDefault();

        protected override void Handle(HttpListenerContext ctx)
        {
            byte[] body = ReadBody(ctx);
            string path = ctx.Request.Url.AbsolutePath;
            if (path == ManifestPath)
            {
                if (_manifestFile != null && File.Exists(_manifestFile))
                    Reply(ctx, 200, "application/json", File.ReadAllBytes(_manifestFile));
                else
                    Reply(ctx, 404, "text/plain", "no manifest given (site.manifest=FILE)");
            }
            else if (path == "/feedback")
            {
                string query = ctx.Request.Url.Query.TrimStart('?');
                if (query.Length > 0 || body.Length > 0)
                {
                    string line = DateTime.UtcNow.ToString("o") + "\t" + ctx.Request.HttpMethod + "\t" + Uri.UnescapeDataString(query)
                                  + "\t" + Encoding.UTF8.GetString(body).Replace("\r", " ").Replace("\n", " ") + Environment.NewLine;
                    lock (_feedbackLock)
                        File.AppendAllText(FeedbackLog, line, new UTF8Encoding(false));
                }

                Reply(ctx, 200, "text/html; charset=utf-8",
                    "<html><body><h1>Feedback</h1><form method=\"post\"><textarea name=\"text\"></textarea><button>Send</button></form></body></html>");
            }
            else if (path.StartsWith("/download/", StringComparison.Ordinal) && _manifestFile != null
                     && File.Exists(Path.Combine(Path.GetDirectoryName(_manifestFile), Path.GetFileName(path))))
                Reply(ctx, 200, "application/octet-stream", File.ReadAllBytes(Path.Combine(Path.GetDirectoryName(_manifestFile), Path.GetFileName(path))));
            else if (path == "/" || path == "/download")
                Reply(ctx, 200, "text/html; charset=utf-8", "<html><body><h1>EVNERIA</h1><p><a href=\"/feedback\">Feedback</a></p></body></html>");
            else
                Reply(ctx, 404, "text/plain", "not found: " + path);
        }
    }
}
