using Newtonsoft.Json.Linq;

namespace Dalnero
{
    public static class AnthropicResponse
    {
        // max_tokens caps hidden thinking first, so block[0] can be a thinking block.
        public static string FirstText(JObject root)
        {
            // Missing or non-array content falls through to the throw; a text block with null text
            // returns empty.
            if (root["content"] is JArray content)
                foreach (var block in content)
                    if ((string)block["type"] == "text")
                        return (string)block["text"] ?? "";
            throw new System.InvalidOperationException(
                "The model returned no answer (stop_reason=" + (root["stop_reason"]?.ToString() ?? "none") + ")");
        }
    }
}
