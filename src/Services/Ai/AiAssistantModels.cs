/*
 * Holds the chat-API settings object and the fixed list of provider presets. AiSettings carries a
 * provider id, base URL, vision model and timeout, with defaults taken from the first preset.
 * Normalize repairs blank or out-of-range values, and Clone makes an independent copy, which the
 * settings store relies on to keep its cache apart from callers. GetPresets builds the list a
 * caller can pick from to fill those fields.
 */
using System.Collections.Generic;

namespace EVNERIA.Services.Ai
{
    /// <summary>
    /// OpenAI 兼容 AI 设置：预设 / BaseUrl / VisionModel / 超时。
    /// API Key 单独通过 <see cref="AiSettingsStore"/> 保存。
    /// </summary>
    internal sealed class AiSettings
    {
        internal const string DefaultBaseUrl = "https://api.moonshot.cn/v1";
        internal const string DefaultVisionModel = "kimi-k3";

        public string ProviderId { get; set; } = "kimi_cn";
        public string BaseUrl { get; set; } = DefaultBaseUrl;
        public string VisionModel { get; set; } = DefaultVisionModel;
        public int TimeoutSeconds { get; set; } = 600;

        /// <summary>
        /// Fills blanks with defaults and canonicalises the rest. The provider id is trimmed and
        /// lower-cased, and a blank id becomes "custom". The base URL is trimmed and loses all
        /// trailing slashes, so a path can be appended to it. The model name is trimmed. The
        /// timeout is clamped to 30–900 seconds, so 10 becomes 30 and 1200 becomes 900.
        /// </summary>
        public void Normalize()
        {
            if (string.IsNullOrWhiteSpace(ProviderId))
                ProviderId = "custom";
            else
                ProviderId = ProviderId.Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(BaseUrl))
                BaseUrl = DefaultBaseUrl;
            else
                BaseUrl = BaseUrl.Trim().TrimEnd('/');

            if (string.IsNullOrWhiteSpace(VisionModel))
                VisionModel = DefaultVisionModel;
            else
                VisionModel = VisionModel.Trim();

            if (TimeoutSeconds < 30)
                TimeoutSeconds = 30;
            if (TimeoutSeconds > 900)
                TimeoutSeconds = 900;
        }

        /// <summary>
        /// Copies field by field; every field is a string or an int, so the copy shares nothing
        /// mutable with the original.
        /// </summary>
        public AiSettings Clone() =>
            new AiSettings
            {
                ProviderId = ProviderId,
                BaseUrl = BaseUrl,
                VisionModel = VisionModel,
                TimeoutSeconds = TimeoutSeconds
            };

        /// <summary>
        /// Builds a new list on every call, so a caller may change it freely; the first entry
        /// matches the class defaults.
        /// </summary>
        internal static IList<AiProviderPreset> GetPresets() => new List<AiProviderPreset>
        {
            new AiProviderPreset("kimi_cn", "Kimi / Moonshot（国内）", DefaultBaseUrl, DefaultVisionModel),
            new AiProviderPreset("kimi_global", "Kimi / Moonshot（国际）", "https://api.moonshot.ai/v1", DefaultVisionModel),
            new AiProviderPreset("openai", "OpenAI", "https://api.openai.com/v1", "gpt-4o"),
            new AiProviderPreset("deepseek", "DeepSeek", "https://api.deepseek.com/v1", "deepseek-chat"),
            new AiProviderPreset("qwen", "通义千问（DashScope 兼容模式）", "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-vl-plus"),
            new AiProviderPreset("siliconflow", "SiliconFlow", "https://api.siliconflow.cn/v1", "Qwen/Qwen2-VL-72B-Instruct"),
            new AiProviderPreset("custom", "自定义（OpenAI 兼容）", "https://api.example.com/v1", "your-vision-model")
        };
    }

    internal sealed class AiProviderPreset
    {
        public AiProviderPreset(string id, string displayName, string baseUrl, string visionModel)
        {
            Id = id;
            DisplayName = displayName;
            BaseUrl = baseUrl;
            VisionModel = visionModel;
        }

        public string Id { get; }
        public string DisplayName { get; }
        public string BaseUrl { get; }
        public string VisionModel { get; }

        /// <summary>
        /// Returns the display name, so anything that formats a preset with ToString shows a
        /// readable label.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
