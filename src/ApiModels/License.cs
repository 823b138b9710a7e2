using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Dalnero;

namespace ApiModels {
    /// <summary>
    /// License-key gating. Reads the user's key from the exchange folder and
    /// validates it against Keygen.sh's public API.
    /// </summary>
    internal static class License {
        private static readonly string AccountId = "YOUR_KEYGEN_ACCOUNT_ID";
        private static readonly string ValidateUrl = $"https://api.keygen.sh/v1/accounts/{AccountId}/licenses/actions/validate-key";
        public static readonly string LicenseFilePath = Path.Combine(IdlingScriptRunner.ExchangeFolder, "license.key");

        // License name from the last validate response that reported a valid key.
        public static string LastLicenseName { get; private set; }

        /// <summary>
        /// One shared client for the process, reused across validations.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();
        public static string LoadLicenseKey() {
            // A missing file and a blank file both mean "no key" and return null.
            if (!File.Exists(LicenseFilePath)) return null;
            string key = File.ReadAllText(LicenseFilePath).Trim();
            return string.IsNullOrEmpty(key) ? null : key;
        }
        public static void SaveLicenseKey(string key) {
            Directory.CreateDirectory(IdlingScriptRunner.ExchangeFolder);
            // Stored trimmed, matching what LoadLicenseKey returns.
            File.WriteAllText(LicenseFilePath, key.Trim());
        }

        public static void DeleteLicenseKey() {
            if (File.Exists(LicenseFilePath)) File.Delete(LicenseFilePath);
        }

        /// <summary>Query Keygen. Returns true when the key is reported valid.
        /// Throws TimeoutException if the request does not complete within 5 seconds.</summary>
        public static async Task<bool> ValidateKeyAsync(string key) {
            // The 5-second token covers only the POST; reading the body afterwards has no timeout
            // of its own.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
            var body = new JObject {
                ["meta"] = new JObject { ["key"] = key }
            };
            string json = body.ToString(Formatting.None);
            var content = new StringContent(json, Encoding.UTF8, "application/vnd.api+json");
            HttpResponseMessage response;
            try {
                response = await Http.PostAsync(ValidateUrl, content, cts.Token);
            } catch (OperationCanceledException) {
                throw new TimeoutException("Keygen.sh did not respond within 5 seconds.");
            }
            string text = await response.Content.ReadAsStringAsync();
            // A non-JSON body (for example an error page) makes Parse throw out of this method; a
            // missing or non-true "valid" yields false.
            var result = JObject.Parse(text);
            var val = result["meta"]?["valid"]?.Value<bool>() ?? false;
            // Cleared on every invalid response, so it never outlives the key that produced it.
            LastLicenseName = val ? result["data"]?["attributes"]?["name"]?.ToString() : null;
            return val;
        }
    }
}
