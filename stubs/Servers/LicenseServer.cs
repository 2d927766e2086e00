// Stand-in for the licence web service (orders, licence validation, trial sync, feedback session): it refuses every request.
using System.Net;
using Newtonsoft.Json.Linq;

namespace EVNERIA.StandInServers
{
    public sealed class LicenseServer : StandInServer
    {
        protected override void Handle(HttpListenerContext ctx)
        {
            ReadBody(ctx);
            string path = ctx.Request.Url.AbsolutePath;
            if (!path.StartsWith("/api/v1/", System.StringComparison.Ordinal))
            {
                Reply(ctx, 404, "application/json", new JObject { ["error"] = "not found: " + path }.ToString());
                return;
            }

            // One refusal in every shape the client reads: "error" text, valid / licensed false.
            var refusal = new JObject
            {
                ["error"] = "licence refused by the stand-in server",
                ["valid"] = false,
                ["licensed"] = false,
                ["status"] = "refused",
            };
            Reply(ctx, 403, "application/json", refusal.ToString());
        }
    }
}
