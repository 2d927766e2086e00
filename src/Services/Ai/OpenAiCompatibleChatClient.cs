using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// OpenAI 兼容 chat/completions 客户端：POST {BaseUrl}/chat/completions，Bearer API Key，
    /// 返回 choices[0].message.content。
    /// </summary>
    internal sealed class OpenAiCompatibleChatClient : IDisposable
    {
        private readonly AiSettings _settings;
        private readonly HttpClient _http;

        internal OpenAiCompatibleChatClient(AiSettings settings, string apiKey)
        {
            // The settings are cloned before Normalize so the caller's object is never changed.
            // Null settings mean defaults.
            _settings = (settings ?? new AiSettings()).Clone();
            _settings.Normalize();
            // This one timeout covers the whole request, including reading the headers.
            _http = new HttpClient { Timeout = TimeSpan.FromSeconds(_settings.TimeoutSeconds) };
            // The key is trimmed. A null key sends an empty bearer token.
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (apiKey ?? string.Empty).Trim());
        }

        /// <summary>One user message holding the prompt and the image as a base64 data URL.</summary>
        internal string ChatVision(byte[] imageBytes, string mimeType, string prompt, int maxTokens, CancellationToken cancellationToken)
        {
            // The content is a list of parts, text first and then the image as a data URL such as
            // "data:image/png;base64,iVBOR…".
            var content = new JArray
            {
                new JObject { ["type"] = "text", ["text"] = prompt ?? string.Empty },
                new JObject
                {
                    ["type"] = "image_url",
                    ["image_url"] = new JObject { ["url"] = "data:" + (mimeType ?? "image/png") + ";base64," + Convert.ToBase64String(imageBytes ?? new byte[0]) }
                }
            };
            return Complete(content, maxTokens, cancellationToken);
        }

        /// <summary>A short text-only request; returns the model's reply.</summary>
        internal string TestConnectivity() => Complete("ping. Reply with OK.", 16, CancellationToken.None);

        private string Complete(JToken userContent, int maxTokens, CancellationToken cancellationToken)
        {
            var body = new JObject
            {
                ["model"] = _settings.VisionModel,
                ["messages"] = new JArray { new JObject { ["role"] = "user", ["content"] = userContent } },
                ["max_tokens"] = maxTokens
            };
            using (var request = new HttpRequestMessage(HttpMethod.Post, _settings.BaseUrl + "/chat/completions"))
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                HttpResponseMessage response;
                try
                {
                    // This blocks the calling thread until the response headers arrive.
                    response = _http.SendAsync(request, cancellationToken).GetAwaiter().GetResult();
                }
                catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("请求超时（" + _settings.TimeoutSeconds + " 秒）。");
                }

                using (response)
                {
                    string text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    JObject json = null;
                    // A body that is not JSON, such as an HTML error page, leaves json null
                    // instead of throwing, so the status check can still show the raw text.
                    try { json = JObject.Parse(text); } catch (JsonException) { }
                    // The error message uses error.message when present and otherwise the raw
                    // body.
                    if (!response.IsSuccessStatusCode)
                        throw new InvalidOperationException("HTTP " + (int)response.StatusCode + "："
                            + ((string)json?.SelectToken("error.message") ?? text));
                    JToken reply = json?.SelectToken("choices[0].message.content");
                    if (reply == null || reply.Type == JTokenType.Null)
                        throw new InvalidOperationException("模型回复中没有 choices[0].message.content。");
                    // String content is returned as is. Any other shape, such as an array of
                    // parts, is returned as compact JSON text.
                    return reply.Type == JTokenType.String ? (string)reply : reply.ToString(Formatting.None);
                }
            }
        }

        public void Dispose() => _http.Dispose();
    }
}
