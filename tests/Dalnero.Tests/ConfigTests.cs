/*
 * Checks the order in which DalneroConfig picks each value by loading a new copy of Dalnero.dll
 * for every case. Read puts the DLL and an optional settings file in a temporary folder, sets one
 * environment variable, and reads one static property by reflection. It then restores the
 * variable, unloads the load context and removes the folder. The collection definition keeps these
 * tests from running in parallel with others, because environment variables are shared by the
 * whole process.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using Xunit;

namespace Dalnero.Tests
{
    /// <summary>Sets process environment variables: runs alone, after the parallel tests.</summary>
    [CollectionDefinition("config", DisableParallelization = true)]
    public class ConfigCollection { }

    /// <summary>
    /// DalneroConfig resolves each value once per process, from its environment variable, then
    /// dalnero.settings.json next to Dalnero.dll, then a default. Each read here is a fresh start
    /// of the add-in: a copy of Dalnero.dll, with the given settings file beside it, loaded into
    /// its own load context with the given environment variable.
    /// </summary>
    [Collection("config")]
    public class ConfigTests
    {
        sealed class FreshAddIn : AssemblyLoadContext
        {
            public FreshAddIn() : base("fresh Dalnero", isCollectible: true) { }
            protected override Assembly Load(AssemblyName name) => null; // Revit, Newtonsoft: the host's
        }

        /// <summary>
        /// The property value is turned into an invariant-culture string, so numbers compare as
        /// text such as "60". A null envValue clears the variable, and a null settingsJson writes
        /// no settings file.
        /// </summary>
        static string Read(string property, string envName, string envValue, string settingsJson)
        {
            // A new GUID folder keeps each case's DLL and settings apart from every other case.
            string dir = Path.Combine(Path.GetTempPath(), "dalnero-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "Dalnero.dll"), Path.Combine(dir, "Dalnero.dll"));
            if (settingsJson != null) File.WriteAllText(Path.Combine(dir, "dalnero.settings.json"), settingsJson);
            // The earlier value is saved before any change so that the finally block can restore
            // it, even when the load or the read throws.
            string saved = Environment.GetEnvironmentVariable(envName);
            var context = new FreshAddIn();
            try
            {
                Environment.SetEnvironmentVariable(envName, envValue);
                // Passing true makes GetType throw if the type is missing, rather than return null
                // and fail later on GetProperty.
                Type config = context.LoadFromAssemblyPath(Path.Combine(dir, "Dalnero.dll")).GetType("Dalnero.DalneroConfig", true);
                return Convert.ToString(config.GetProperty(property).GetValue(null), System.Globalization.CultureInfo.InvariantCulture);
            }
            finally
            {
                Environment.SetEnvironmentVariable(envName, saved);
                context.Unload();
                // Deleting the folder may fail while the unloaded DLL file is still held. Those
                // two exceptions are ignored so the test keeps its own result.
                try { Directory.Delete(dir, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }

        /// <summary>
        /// A blank environment value falls through to the settings file, and the value read from
        /// the file is trimmed: "  " with " file-model " gives "file-model".
        /// </summary>
        [Theory]
        [InlineData("env-model", "{\"model\":\"file-model\"}", "env-model")]
        [InlineData("  ", "{\"model\":\" file-model \"}", "file-model")]
        [InlineData(null, null, DalneroConfig.DefaultModel)]
        public void ModelIdTakesEnvThenSettingsThenDefault(string env, string settings, string expected) =>
            Assert.Equal(expected, Read("ModelId", "DALNERO_MODEL", env, settings));

        [Theory]
        [InlineData("   ", "{\"local_url\":\"http://lab:8080/v1/chat/completions\"}", "http://lab:8080/v1/chat/completions")]
        [InlineData(null, "{\"local_url\":\"\"}", DalneroConfig.DefaultLocalUrl)]
        public void BlankValueFallsThrough(string env, string settings, string expected) =>
            Assert.Equal(expected, Read("LocalUrl", "DALNERO_LOCAL_URL", env, settings));

        /// <summary>
        /// From these cases, HeartbeatStaleSec is kept between 2 and 60 and defaults to 6.
        /// RunTimeoutSec is capped at 300 and defaults to 30. For example, "1" becomes 2, 90
        /// becomes 60 and "soon" gives 6.
        /// </summary>
        [Theory]
        [InlineData("HeartbeatStaleSec", "DALNERO_HEARTBEAT_STALE_SEC", "1", null, "2")]
        [InlineData("HeartbeatStaleSec", "DALNERO_HEARTBEAT_STALE_SEC", null, "{\"heartbeat_stale_sec\":90}", "60")]
        [InlineData("HeartbeatStaleSec", "DALNERO_HEARTBEAT_STALE_SEC", "soon", null, "6")]
        [InlineData("RunTimeoutSec", "DALNERO_RUN_TIMEOUT_SEC", "600", null, "300")]
        [InlineData("RunTimeoutSec", "DALNERO_RUN_TIMEOUT_SEC", null, "{\"run_timeout_sec\":\"x\"}", "30")]
        public void NumberIsClampedAndUnparsableDefaults(string property, string envName, string env, string settings, string expected) =>
            Assert.Equal(expected, Read(property, envName, env, settings));

        /// <summary>
        /// A value is lower-cased if it is a known choice, otherwise the default is used. "Medium"
        /// becomes "medium" and "5M" becomes "5m", while "max" gives "high" and "30m" gives "1h".
        /// </summary>
        [Theory]
        [InlineData("Effort", "DALNERO_EFFORT", "max", null, "high")]
        [InlineData("Effort", "DALNERO_EFFORT", null, "{\"effort\":\"Medium\"}", "medium")]
        [InlineData("CacheTtl", "DALNERO_CACHE_TTL", "5M", null, "5m")]
        [InlineData("CacheTtl", "DALNERO_CACHE_TTL", null, "{\"cache_ttl\":\"30m\"}", "1h")]
        public void ChoiceIsNormalisedOrFallsBack(string property, string envName, string env, string settings, string expected) =>
            Assert.Equal(expected, Read(property, envName, env, settings));
    }
}
