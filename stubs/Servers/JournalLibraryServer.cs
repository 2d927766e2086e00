// Stand-in for the journal library's version source (VersionCheckUrl in journal_ui_state.json): answers the library version as JSON.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace EVNERIA.StandInServers
{
    public sealed class JournalLibraryServer : StandInServer
    {
        public const string VersionPath = "/journals/version";

        /// <summary>Option <c>journals.version=TEXT</c> (default "1", the built-in library's version).</summary>
        public string Version { get; set; }

        public JournalLibraryServer(string[] args)
        {
            Version = (args ?? new string[0]).Where(a => a.StartsWith("journals.version=", StringComparison.OrdinalIgnoreCase))
                .Select(a => a.Substring("journals.version=".Length)).LastOrDefault() ?? "1";
        }

        protected override void Handle(HttpListenerContext ctx)
        {
            if (ctx.Request.Url.AbsolutePath == VersionPath)
                Reply(ctx, 200, "application/json", new JObject { ["libraryVersion"] = Version }.ToString());
            else
                Reply(ctx, 404, "text/plain", "not found: " + ctx.Request.Url.AbsolutePath);
        }
    }
}
