using System;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Dalnero.Tests
{
    public class AnthropicResponseTests
    {
        // With extended thinking the first block is a thinking block: the answer is the text after it.
        [Fact]
        public void TextAfterThinkingIsTheAnswer()
        {
            var root = JObject.Parse("{\"content\":[{\"type\":\"thinking\",\"thinking\":\"plan\"},{\"type\":\"text\",\"text\":\"Walls: 4\"}],\"stop_reason\":\"end_turn\"}");
            Assert.Equal("Walls: 4", AnthropicResponse.FirstText(root));
        }

        // Thinking that used up max_tokens leaves no text: the error says why.
        [Fact]
        public void NoTextBlockThrowsWithStopReason()
        {
            var root = JObject.Parse("{\"content\":[{\"type\":\"thinking\",\"thinking\":\"long plan\"}],\"stop_reason\":\"max_tokens\"}");
            var ex = Assert.Throws<InvalidOperationException>(() => AnthropicResponse.FirstText(root));
            Assert.Contains("stop_reason=max_tokens", ex.Message);
        }
    }
}
