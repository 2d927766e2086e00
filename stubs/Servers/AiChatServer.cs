// Stand-in for an OpenAI-compatible chat-completions endpoint with a vision model: lays out the sent figure with OpenCvSharp.
using System;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OpenCvSharp;

namespace EVNERIA.StandInServers
{
    public sealed class AiChatServer : StandInServer
    {
        protected override void Handle(HttpListenerContext ctx)
        {
            if (ctx.Request.HttpMethod != "POST" || !ctx.Request.Url.AbsolutePath.EndsWith("/chat/completions", StringComparison.Ordinal))
            {
                Error(ctx, 404, "not found: " + ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath);
                return;
            }
            string auth = ctx.Request.Headers["Authorization"] ?? string.Empty;
            // Any non-empty bearer token is accepted here, whereas the OpenAI service checks the
            // key and answers 401 with this message when the key is wrong.
            if (!auth.StartsWith("Bearer ", StringComparison.Ordinal) || auth.Length <= 7)
            {
                Error(ctx, 401, "Incorrect API key provided.");
                return;
            }

            var request = JObject.Parse(Encoding.UTF8.GetString(ReadBody(ctx)));
            string image = request.SelectTokens("messages[*].content[*].image_url.url").Select(t => (string)t).FirstOrDefault();
            // A request without an image always gets "OK", and one with an image gets the contour
            // layout whatever the prompt asks, where a real model writes its answer from the
            // prompt and image.
            string content = image == null ? "OK" : Layout(image).ToString(Formatting.None);
            // Unlike OpenAI responses, this reply has no "created" or "usage" field.
            var reply = new JObject
            {
                ["id"] = "chatcmpl-" + Guid.NewGuid().ToString("N"),
                ["object"] = "chat.completion",
                ["model"] = request["model"],
                ["choices"] = new JArray
                {
                    new JObject
                    {
                        ["index"] = 0,
                        ["message"] = new JObject { ["role"] = "assistant", ["content"] = content },
                        ["finish_reason"] = "stop"
                    }
                }
            };
            Reply(ctx, 200, "application/json", reply.ToString(Formatting.None));
        }

        /// <summary>
        /// The panels are the bounding boxes of the non-white regions once gaps inside a panel are closed,
        /// in reading order and lettered a, b, c…; boxes under 5% of the side are dropped.
        /// </summary>
        private static JObject Layout(string dataUrl)
        {
            byte[] bytes = Convert.FromBase64String(dataUrl.Substring(dataUrl.IndexOf(',') + 1));
            using (var img = Cv2.ImDecode(bytes, ImreadModes.Color))
            using (var gray = new Mat())
            using (var bin = new Mat())
            {
                Cv2.CvtColor(img, gray, ColorConversionCodes.BGR2GRAY);
                Cv2.Threshold(gray, bin, 245, 255, ThresholdTypes.BinaryInv);
                int k = Math.Max(3, Math.Min(img.Width, img.Height) / 60);
                using (var kernel = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(k, k)))
                    Cv2.MorphologyEx(bin, bin, MorphTypes.Close, kernel);
                Cv2.FindContours(bin, out Point[][] contours, out _, RetrievalModes.External, ContourApproximationModes.ApproxSimple);
                var boxes = contours.Select(c => Cv2.BoundingRect(c))
                    .Where(r => r.Width >= img.Width * 0.05 && r.Height >= img.Height * 0.05)
                    .OrderBy(r => r.Y / Math.Max(1, img.Height / 10)).ThenBy(r => r.X)
                    .ToList();

                var panels = new JArray();
                for (int i = 0; i < boxes.Count; i++)
                {
                    string id = ((char)('a' + i % 26)).ToString();
                    panels.Add(new JObject
                    {
                        ["id"] = id,
                        ["x"] = Math.Round(boxes[i].X / (double)img.Width, 4),
                        ["y"] = Math.Round(boxes[i].Y / (double)img.Height, 4),
                        ["w"] = Math.Round(boxes[i].Width / (double)img.Width, 4),
                        ["h"] = Math.Round(boxes[i].Height / (double)img.Height, 4),
                        ["label"] = id
                    });
                }
                return new JObject
                {
                    ["figureType"] = boxes.Count >= 2 ? "multi_panel" : "other",
                    ["layout"] = "flat",
                    ["confidence"] = boxes.Count >= 2 ? 0.8 : 0.3,
                    ["panels"] = panels,
                    ["texts"] = new JArray(),
                    ["arrows"] = new JArray(),
                    ["boxes"] = new JArray(),
                    ["notes"] = boxes.Count + " panel(s) from contour analysis"
                };
            }
        }

        private static void Error(HttpListenerContext ctx, int status, string message) =>
            Reply(ctx, status, "application/json", new JObject { ["error"] = new JObject { ["message"] = message, ["type"] = "invalid_request_error" } }.ToString(Formatting.None));
    }
}
