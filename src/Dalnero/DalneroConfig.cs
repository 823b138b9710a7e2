using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace Dalnero {
    /// <summary>
    /// Resolved runtime config. Get these once at startup; cache per-process.
    /// 
    /// Model id precedence:
    ///   1. DALNERO_MODEL env var          (per-user, transient)
    ///   2. dalnero.settings.json next to the DLL  (per-install, persistent)
    ///   3. DefaultModel const          (hard fallback)
    /// </summary>
    public static class DalneroConfig {
        public const string DefaultModel = "claude-opus-4-8";
        public const string DefaultLocalModel = "hermes-3-llama-3.1-8b";
        public const string DefaultLocalUrl = "http://127.0.0.1:1234/v1/chat/completions";
        private static string modelId;
        private static bool? dogfoodMode;
        private static bool? disableIdling;
        private static bool? morningBriefing;
        private static string localModelId;
        private static string localUrl;
        private static string version;
        /// <summary>
        /// The model id to use. Env DALNERO_MODEL wins; then dalnero.settings.json "model".
        /// Examples: "claude-opus-4-8", "gpt-5.1-codex-max"
        /// </summary>
        public static string ModelId => modelId ?? (modelId = ResolveModelId());

        private static string cacheTtl;
        private static string effort;
        private static int? heartbeatStaleSec;
        private static int? runTimeoutSec;
        private static int? testRaiseDelayMs;
        /// <summary>
        /// Version of the Dalnero addin (e.g. "1.0.9"), read from the assembly's
        /// AssemblyInformationalVersion, falling back to the assembly version,
        /// then to "0.0.0".
        /// </summary>
        public static string Version => version ?? (version = ResolveVersion());

        private static string ResolveVersion() {
        try {
            var asm = typeof(DalneroConfig).Assembly;
            var attr = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            var raw = attr?.InformationalVersion;
            // InformationalVersion may carry a build-metadata suffix
            // (e.g. "1.0.9+abcdef12"); strip the +meta part.
            if (!string.IsNullOrWhiteSpace(raw)) {
                // Only the part before the first '+' is kept: "1.0.9+abcdef12" becomes "1.0.9".
                int plus = raw.IndexOf('+');
                if (plus >= 0) raw = raw.Substring(0, plus);
                raw = raw.Trim();
                if (raw.Length > 0) return raw;
            }
            var v = asm.GetName().Version;
            // Build is -1 when the version has only two parts, so it is clamped to 0: 1.2 becomes
            // "1.2.0".
            if (v != null) return v.Major + "." + v.Minor + "." + Math.Max(v.Build, 0);
        } catch { /* never let version resolution take down the addin */ }
        // Reached both when no version is found and when reflection throws.
        return "0.0.0";
        }

        /// <summary>
        /// Prompt-cache TTL. "1h" (default) or "5m". Env DALNERO_CACHE_TTL wins;
        /// then dalnero.settings.json "cache_ttl". Invalid values fall back to 1h.
        /// </summary>
        public static string CacheTtl => cacheTtl ?? (cacheTtl = ResolveCacheTtl());

        private static string ResolveCacheTtl() {
        string d = Environment.GetEnvironmentVariable("DALNERO_CACHE_TTL");
        if (string.IsNullOrWhiteSpace(d)) {
            try {
                // When the assembly location is empty, dir becomes "" and the settings file is
                // looked up relative to the working directory.
                string dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
                string jsonPath = Path.Combine(dir, "dalnero.settings.json");
                if (File.Exists(jsonPath)) {
                    var j = JObject.Parse(File.ReadAllText(jsonPath));
                    d = (string)j["cache_ttl"];
                }
            } catch { /* ignore config read errors */ }
        }
        // Matching is case-insensitive: "5M" becomes "5m", and anything else, including a blank
        // value, gives "1h".
        string v = (d ?? "").Trim().ToLowerInvariant();
        return v == "5m" ? "5m" : "1h";
        }

        /// <summary>
        /// Extended-thinking effort: low/medium/high. Default high (also the fallback
        /// for invalid values). Env DALNERO_EFFORT wins; then dalnero.settings.json "effort".
        /// </summary>
        public static string Effort => effort ?? (effort = ResolveEffort());

        private static string ResolveEffort() {
        string d = Environment.GetEnvironmentVariable("DALNERO_EFFORT");
        if (string.IsNullOrWhiteSpace(d)) {
            try {
                string dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
                string jsonPath = Path.Combine(dir, "dalnero.settings.json");
                if (File.Exists(jsonPath)) {
                    var j = JObject.Parse(File.ReadAllText(jsonPath));
                    d = (string)j["effort"];
                }
            } catch { }
        }
        string v = (d ?? "").Trim().ToLowerInvariant();
        // Unknown values such as "max" fall back to "high" rather than being passed through.
        return v == "low" || v == "medium" || v == "high" ? v : "high";
        }

        /// <summary>
        /// Model id for local (OpenAI-compatible server) sessions. Independent of
        /// ModelId. Env: DALNERO_LOCAL_MODEL; settings key: local_model.
        /// Default DefaultLocalModel.
        /// </summary>
        public static string LocalModelId => localModelId ?? (localModelId = ResolveLocalModelId());

        /// <summary>
        /// Full URL of the local server's OpenAI-compatible /v1/chat/completions
        /// endpoint. Env: DALNERO_LOCAL_URL; settings key: local_url.
        /// Default DefaultLocalUrl.
        /// </summary>
        public static string LocalUrl => localUrl ?? (localUrl = ResolveLocalUrl());

        /// <summary>
        /// Morning-briefing flag. Default off. Env DALNERO_BRIEFING wins; then
        /// dalnero.settings.json morning_briefing.
        /// </summary>
        // Each flag is resolved once per process and cached, so later changes to the env
        // var or settings file are not seen until restart.
        public static bool MorningBriefing => morningBriefing ?? (morningBriefing = ResolveMorningBriefing()).Value;

        private static bool ResolveMorningBriefing() {
        string b = Environment.GetEnvironmentVariable("DALNERO_BRIEFING");
        if (!string.IsNullOrWhiteSpace(b))
            return b.Trim() == "1" || b.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        try {
            var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
            var jsonPath = Path.Combine(dir, "dalnero.settings.json");
            if (File.Exists(jsonPath)) {
                var j = JObject.Parse(File.ReadAllText(jsonPath));
                // A non-boolean value here throws, the catch swallows it, and the result is the
                // false default.
                var flag = (bool?)j["morning_briefing"];
                if (flag.HasValue) return flag.Value;
            }
        } catch { }
        return false;
        }

        /// <summary>
        /// Is dogfood mode on? Resolution order: DALNERO_DOGFOOD env (authoritative),
        /// then dalnero.settings.json "dogfood" (read from the same dir as the DLL).
        /// Defaults false (release mode) if neither is set.
        /// </summary>
        public static bool DogfoodMode => dogfoodMode ?? (dogfoodMode = ResolveDogfoodMode()).Value;

        private static bool ResolveDogfoodMode() {
        string b = Environment.GetEnvironmentVariable("DALNERO_DOGFOOD");
        if (!string.IsNullOrWhiteSpace(b))
            return b.Trim() == "1" || b.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        try {
            var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
            var jsonPath = Path.Combine(dir, "dalnero.settings.json");
            if (File.Exists(jsonPath)) {
                var j = JObject.Parse(File.ReadAllText(jsonPath));
                var flag = (bool?)j["dogfood"];
                if (flag.HasValue) return flag.Value;
            }
        } catch { }
        return false;
        }

        /// <summary>
        /// Escape hatch for the idling script runner. Env DALNERO_DISABLE_IDLING wins;
        /// then "disable_idling" in dalnero.settings.json next to the DLL. Defaults false.
        /// </summary>
        public static bool DisableIdling => disableIdling ?? (disableIdling = ResolveDisableIdling()).Value;

        private static bool ResolveDisableIdling() {
        string b = Environment.GetEnvironmentVariable("DALNERO_DISABLE_IDLING");
        if (!string.IsNullOrWhiteSpace(b))
            return b.Trim() == "1" || b.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
        try {
            var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
            var jsonPath = Path.Combine(dir, "dalnero.settings.json");
            if (File.Exists(jsonPath)) {
                var j = JObject.Parse(File.ReadAllText(jsonPath));
                var flag = (bool?)j["disable_idling"];
                if (flag.HasValue) return flag.Value;
            }
        } catch { }
        return false;
        }

        private static string ResolveModelId() {
        string d = Environment.GetEnvironmentVariable("DALNERO_MODEL");
        // A whitespace-only env var counts as unset and falls through to the settings file.
        if (!string.IsNullOrWhiteSpace(d)) return d.Trim();
        try {
            var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
            var jsonPath = Path.Combine(dir, "dalnero.settings.json");
            if (File.Exists(jsonPath)) {
                var j = JObject.Parse(File.ReadAllText(jsonPath));
                var model = (string)j["model"];
                // A blank "model" entry is treated as absent, so DefaultModel is used rather than
                // an empty id.
                if (!string.IsNullOrWhiteSpace(model)) return model.Trim();
            }
        } catch { /* ignore config read errors */ }
        // Also reached when the settings file is missing or unreadable, because read errors are
        // swallowed.
        return DefaultModel;
        }

        private static string ResolveLocalModelId() {
        string e = Environment.GetEnvironmentVariable("DALNERO_LOCAL_MODEL");
        if (!string.IsNullOrWhiteSpace(e)) return e.Trim();
        try {
            var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
            var jsonPath = Path.Combine(dir, "dalnero.settings.json");
            if (File.Exists(jsonPath)) {
                var j = JObject.Parse(File.ReadAllText(jsonPath));
                var model = (string)j["local_model"];
                if (!string.IsNullOrWhiteSpace(model)) return model.Trim();
            }
        } catch { /* ignore config read errors */ }
        return DefaultLocalModel;
        }

        private static string ResolveLocalUrl() {
        string e = Environment.GetEnvironmentVariable("DALNERO_LOCAL_URL");
        if (!string.IsNullOrWhiteSpace(e)) return e.Trim();
        try {
            var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
            var jsonPath = Path.Combine(dir, "dalnero.settings.json");
            if (File.Exists(jsonPath)) {
                var j = JObject.Parse(File.ReadAllText(jsonPath));
                var url = (string)j["local_url"];
                if (!string.IsNullOrWhiteSpace(url)) return url.Trim();
            }
        } catch { /* ignore config read errors */ }
        return DefaultLocalUrl;
        }

        /// <summary>
        /// Heartbeat freshness window (seconds). Default 6s. Env DALNERO_HEARTBEAT_STALE_SEC
        /// wins; then dalnero.settings.json heartbeat_stale_sec. Clamped to 2-60.
        /// </summary>
        public static int HeartbeatStaleSec => heartbeatStaleSec ?? (heartbeatStaleSec = ResolveHeartbeatStaleSec()).Value;

        private static int ResolveHeartbeatStaleSec() {
        string b = Environment.GetEnvironmentVariable("DALNERO_HEARTBEAT_STALE_SEC");
        int v;
        if (string.IsNullOrWhiteSpace(b)) {
            try {
                var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
                var jsonPath = Path.Combine(dir, "dalnero.settings.json");
                if (File.Exists(jsonPath)) {
                    var j = JObject.Parse(File.ReadAllText(jsonPath));
                    // A numeric JSON value casts to its string form, so 10 and "10" both parse the
                    // same way.
                    b = (string)j["heartbeat_stale_sec"];
                }
            } catch { /* ignore config read errors */ }
        }
        // An unparsable or missing value falls back to 6 before clamping; an out-of-range value is
        // clamped, not reset: 1 gives 2 and 90 gives 60.
        if (!int.TryParse(b, out v)) v = 6;
        return Math.Clamp(v, 2, 60);
        }

        /// <summary>
        /// Per-run cap (seconds) for a whole idling script.
        /// Env DALNERO_RUN_TIMEOUT_SEC wins; then dalnero.settings.json run_timeout_sec.
        /// Clamped to 10-300, defaults to 30.
        /// </summary>
        public static int RunTimeoutSec => runTimeoutSec ?? (runTimeoutSec = ResolveRunTimeoutSec()).Value;

        private static int ResolveRunTimeoutSec() {
        string b = Environment.GetEnvironmentVariable("DALNERO_RUN_TIMEOUT_SEC");
        int v;
        if (string.IsNullOrWhiteSpace(b)) {
            try {
                var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
                var jsonPath = Path.Combine(dir, "dalnero.settings.json");
                if (File.Exists(jsonPath)) {
                    var j = JObject.Parse(File.ReadAllText(jsonPath));
                    b = (string)j["run_timeout_sec"];
                }
            } catch { /* ignore config read errors */ }
        }
        // Defaults to 30 and is then clamped to 10-300: 5 gives 10 and 600 gives 300.
        if (!int.TryParse(b, out v)) v = 30;
        return Math.Clamp(v, 10, 300);
        }

        /// <summary>
        /// Test-only: ms to wait before the test raiser fires.
        /// Env DALNERO_TEST_RAISE_DELAY_MS wins; then dalnero.settings.json key
        /// "test_raise_delay_ms". Default 0.
        /// </summary>
        public static int TestRaiseDelayMs => testRaiseDelayMs ?? (testRaiseDelayMs = ResolveTestRaiseDelayMs()).Value;

        private static int ResolveTestRaiseDelayMs() {
        string b = Environment.GetEnvironmentVariable("DALNERO_TEST_RAISE_DELAY_MS");
        int v;
        if (string.IsNullOrWhiteSpace(b)) {
            try {
                var dir = Path.GetDirectoryName(typeof(DalneroConfig).Assembly.Location) ?? "";
                var jsonPath = Path.Combine(dir, "dalnero.settings.json");
                if (File.Exists(jsonPath)) {
                    var j = JObject.Parse(File.ReadAllText(jsonPath));
                    b = (string)j["test_raise_delay_ms"];
                }
            } catch { /* ignore config read errors */ }
        }
        // No clamping here, so a negative value passes through unchanged.
        if (!int.TryParse(b, out v)) v = 0;
        return v;
        }
    }
}
