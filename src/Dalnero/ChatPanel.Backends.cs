/*
 * Sends the chat conversation to a cloud or local model endpoint and returns the reply text. It
 * also checks a saved license key at startup and makes the Enter key send the input.
 * GetModelReplyAsync picks the cloud path when CloudModeEnabled is set, and otherwise the local
 * OpenAI-style path. Both paths keep only the last 16 eligible history messages and post JSON
 * through the shared httpClient. The cloud path attaches pendingScreenshot to the newest user
 * message and then clears it, logs token usage and stores lastOutputTokens. CallModelAsync is a
 * separate single-message cloud request with no history and no system prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Dalnero
{
    public partial class ChatPanel : UserControl, IDockablePaneProvider
    {
        // ---------- Backend selection ----------
        private async Task<string> GetModelReplyAsync()
        {
            if (CloudModeEnabled)
                return await GetCloudReplyAsync();

            return await GetLocalReplyAsync();
        }

        // ---------- Cloud backend (cached system prompt) ----------
        private async Task<string> GetCloudReplyAsync()
        {
            // The TTL is logged only while cacheTtlLogged is false, and the flag is set before
            // logging so later calls skip this step.
            if (!cacheTtlLogged)
            {
                cacheTtlLogged = true;
                AppendRoutingLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\tCACHE\tttl={DalneroConfig.CacheTtl}");
            }

            string context = ModelContextGatherer.ReadContextString();
            List<object> messages = new List<object>();

            // System-role entries are dropped because the system prompt travels in the separate
            // system field. With 20 remaining messages, Skip(4) keeps indexes 4 through 19.
            var recent = ChatHistory.Where(x => x.Role != "system")
                .ToList();
            if (recent.Count > 16)
                recent = recent.Skip(recent.Count - 16).ToList();

            for (int i = 0; i < recent.Count; i++)
            {
                ChatMessage msg = recent[i];
                // The image is attached only when the last kept message is from the user.
                // Otherwise pendingScreenshot stays set for a later request.
                bool attachImage = i == recent.Count - 1
                    && msg.Role == "user"
                    && pendingScreenshot != null;

                if (attachImage)
                {
                    // The content array holds the base64 PNG block first and the message text
                    // second.
                    messages.Add(new
                    {
                        role = msg.Role,
                        content = new object[]
                        {
                            new
                            {
                                type = "image",
                                source = new
                                {
                                    type = "base64",
                                    media_type = "image/png",
                                    data = pendingScreenshot
                                }
                            },
                            new { type = "text", text = msg.content }
                        }
                    });
                    // Clearing the screenshot after use keeps the same image from being sent again
                    // with the next request.
                    pendingScreenshot = null;
                }
                else
                {
                    messages.Add(new { role = msg.Role, content = msg.content });
                }
            }

            // The SystemPrompt block carries cache_control with the configured TTL, so this fixed
            // prefix can be cached. The context read on each call goes in a second block without
            // cache_control, after the cached part.
            List<object> system = new List<object>
            {
                new
                {
                    type = "text",
                    text = SystemPrompt,
                    cache_control = new { type = "ephemeral", ttl = DalneroConfig.CacheTtl }
                }
            };
            // Empty or whitespace context adds no block at all.
            if (!string.IsNullOrWhiteSpace(context))
                system.Add(new { type = "text", text = context });

            object payload = new
            {
                model = ModelId,
                max_tokens = 8192,
                system = system,
                messages = messages,
                output_config = new { effort = DalneroConfig.Effort }
            };

            string jsonPayload = JsonConvert.SerializeObject(payload);

            var request = new HttpRequestMessage(
                HttpMethod.Post,
                CloudflareUrl);
            // The saved license key is sent as the bearer token.
            string apiKey = ApiModels.License.LoadLicenseKey();
            request.Headers.Add(
                "Authorization",
                "Bearer " + apiKey);
            request.Content = new StringContent(
                jsonPayload,
                Encoding.UTF8,
                "application/json");

            var resp = await httpClient.SendAsync(request);

            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                int status = (int)resp.StatusCode;

                // Out-of-credit detection checks both the 402 status and the error body text, and
                // it runs before the 429 check. A 429 whose body mentions insufficient_quota is
                // therefore reported as out of credits.
                if (status == 402
                    || err.Contains("credit_balance", StringComparison.OrdinalIgnoreCase)
                    || err.Contains("credit balance", StringComparison.OrdinalIgnoreCase)
                    || err.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Your Dalnero plan is out of credits. Top up to keep going.");

                if (status == 429)
                    throw new Exception("Dalnero is busy right now: wait a moment and try again.");

                // Any other failure status gets a generic message, and the response body is not
                // passed on to the user.
                throw new Exception("Something went wrong on Dalnero's end. Try again in a moment.");
            }

            var json = await resp.Content.ReadAsStringAsync();

            JObject obj = JObject.Parse(json);

            // The label chooses attemptCount first. For example, attemptCount 1 gives "codegen
            // attempt 2". If attemptCount is 0 and continuationCount is 3, the label is
            // "continuation 3"; with both at 0 it is "codegen".
            LogTokenUsage(
                ModelId,
                obj,
                attemptCount > 0 ? $"codegen attempt {attemptCount + 1}"
                    : continuationCount > 0 ? $"continuation {continuationCount}"
                    : "codegen");

            JToken outputTokens = obj["usage"]?["output_tokens"];
            // A missing or null usage.output_tokens is recorded as -1, so callers can tell that
            // the count is unknown rather than zero.
            lastOutputTokens = outputTokens == null || outputTokens.Type == JTokenType.Null
                ? -1
                : outputTokens.Value<int>();

            // Only the first text block is returned, after StripToolMarkup runs on it.
            return StripToolMarkup(AnthropicResponse.FirstText(obj));
        }

        // ---------- Cloud backend, one-shot request ----------
        private async Task<string> CallModelAsync(string userMsg, int maxTokens)
        {
            object payload = new
            {
                model = ModelId,
                max_tokens = maxTokens,
                messages = new object[]
                {
                    new { role = "user", content = userMsg }
                },
                output_config = new { effort = DalneroConfig.Effort }
            };
            var request = new HttpRequestMessage(
                HttpMethod.Post,
                CloudflareUrl);
            request.Headers.Add(
                "Authorization",
                "Bearer " + ApiModels.License.LoadLicenseKey());
            request.Content = new StringContent(
                JsonConvert.SerializeObject(payload),
                Encoding.UTF8,
                "application/json");
            var resp = await httpClient.SendAsync(request);
            // Unlike GetCloudReplyAsync, a failure status here throws HttpRequestException with no
            // friendly message. The returned text also skips StripToolMarkup.
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync();
            JObject o = JObject.Parse(json);
            LogTokenUsage(ModelId, o, "oneshot");
            return AnthropicResponse.FirstText(o);
        }

        // ---------- Local backend (LM Studio, OpenAI-compatible) ----------
        private async Task<string> GetLocalReplyAsync()
        {
            // The local path builds its prompt with BuildModelPrompt and sends it as a leading
            // system-role message, which is how OpenAI-compatible chat requests carry
            // instructions.
            string sys = BuildModelPrompt();
            List<object> args = new List<object>();

            args.Add(new { role = "system", content = sys });

            // Include proper conversation history (up to 16 messages)
            var hist = ChatHistory.Where(x => x.show)
                .ToList();
            if (hist.Count > 16)
                hist = hist.Skip(hist.Count - 16).ToList();

            args.AddRange(
                hist.Select(x => new
                {
                    role = x.Role,
                    content = x.content
                })
            );

            // With stream set to false, the whole reply arrives as a single JSON body. Replies are
            // capped at 1024 tokens, with a low temperature.
            object payload = new
            {
                model = LocalModelId,
                messages = args,
                temperature = 0.3,
                max_tokens = 1024,
                stream = false
            };

            var jsonPayload = JsonConvert.SerializeObject(payload);

            var httpContent = new StringContent(
                jsonPayload,
                Encoding.UTF8,
                "application/json");

            var resp = await httpClient.PostAsync(LocalUrl, httpContent);

            if (!resp.IsSuccessStatusCode)
            {
                var err = await resp.Content.ReadAsStringAsync();
                // The exception text includes the status code and the raw response body.
                throw new Exception(
                    $"LM Studio error {resp.StatusCode}: {err}");
            }

            var json = await resp.Content.ReadAsStringAsync();

            JObject obj = JObject.Parse(json);

            LogPromptTokenUsage(LocalModelId, obj, "local");

            // The reply is read from choices[0].message.content through dynamic access, so a
            // response without that shape throws at runtime.
            return (string)((dynamic)obj)
                .choices[0]
                .message
                .content;
        }

        // ---------- Saved license check ----------
        private async Task CheckSavedLicenseAsync()
        {
            string key = ApiModels.License.LoadLicenseKey();
            // When no key is saved, the method returns without changing the footer.
            if (key == null)
                return;

            FooterText.Text = "Verifying license…";
            FooterText.Foreground = new SolidColorBrush(Color.FromRgb(137, 180, 250));

            try
            {
                bool valid = await ApiModels.License.ValidateKeyAsync(key);
                if (valid)
                {
                    StartSession();
                }
                else
                {
                    // A rejected key is deleted so that it is not checked again on the next start.
                    ApiModels.License.DeleteLicenseKey();
                    FooterText.Text = "Saved license is no longer valid. Please re-enter your key.";
                    FooterText.Foreground = new SolidColorBrush(Color.FromRgb(243, 139, 168));
                }
            }
            catch (TimeoutException)
            {
                // A timeout keeps the saved key, so verification can be tried again later.
                FooterText.Text = "Can't verify your license: check your connection and try again.";
                FooterText.Foreground = new SolidColorBrush(Color.FromRgb(243, 139, 168));
            }
            catch (HttpRequestException)
            {
                // Connection failures are handled the same way as timeouts. Exceptions of other
                // types are not caught here.
                FooterText.Text = "Can't verify your license: check your connection and try again.";
                FooterText.Foreground = new SolidColorBrush(Color.FromRgb(243, 139, 168));
            }
        }

        // ---------- Input: Enter sends, Shift+Enter keeps a new line ----------
        private async void OnInputKeyDown(object sender, KeyEventArgs e)
        {
            // Only Shift alone lets Enter through to insert a newline. Enter with Ctrl or other
            // modifiers still sends.
            if (e.Key == Key.Return && Keyboard.Modifiers != ModifierKeys.Shift)
            {
                // The key is marked handled before awaiting, so the TextBox does not insert a
                // newline while the queue is processed.
                e.Handled = true;
                await ProcessQueueAsync();
            }
        }
    }
}
