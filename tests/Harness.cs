using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.Plugin.ServiceMsp;
using Xunit;

// The plug-in keeps its agent and container in statics: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceMsp.Tests
{
    /// <summary>
    /// One run of the plug-in as the agent starts it, on a new program-data folder that the test prepares
    /// (data-store tables, policy.json, registry.json); the log lines of the run are captured.
    /// </summary>
    public sealed class Run : IDisposable
    {
        private readonly StringWriter _log = new();
        // Writes to the console go through this writer, which locks itself; the log is read under the same lock.
        private readonly TextWriter _sync;
        private readonly TextWriter _console = Console.Out;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "servicemsp-tests", Guid.NewGuid().ToString("N"));

        public Run()
        {
            Folder = Path.Combine(_root, "data");
            Directory.CreateDirectory(Folder);
            _sync = TextWriter.Synchronized(_log);
            Console.SetOut(_sync);
        }

        public string Folder { get; }
        public AgentStandIn Agent { get; private set; }
        public ServiceConfigurationMsp Plugin { get; private set; }
        public string Log
        {
            get { lock (_sync) { return _log.ToString(); } }
        }

        public string PathOf(params string[] parts) => Path.Combine(new[] { Folder }.Concat(parts).ToArray());

        public Run Db(string table, object value) => WriteJson(PathOf("db", table + ".json"), value);

        /// <summary>
        /// Stores app settings for a later start: neither the first start nor the upgrade start runs
        /// unless the values given say otherwise.
        /// </summary>
        public Run LaterStart(object appSettings = null)
        {
            var settings = new JsonObject { ["IsFirstServiceStart"] = "true", ["IsUpgradeServiceStart"] = "true", ["IsUpgradeFirstServiceStart"] = "true" };
            foreach (var setting in JsonSerializer.SerializeToNode(appSettings ?? new { }).AsObject().ToList())
            {
                settings[setting.Key] = setting.Value?.DeepClone();
            }
            return Db("AppSettings", settings);
        }

        public Run Policy(object features, object settings = null) => WriteJson(PathOf("policy.json"), new { Features = features, Settings = settings ?? new { } });

        /// <summary>Sets the values of a registry key; null removes the key.</summary>
        public Run Registry(string key, object values)
        {
            string path = PathOf("registry.json");
            var registry = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
            registry.Remove(key);
            if (values != null)
            {
                registry[key] = JsonSerializer.SerializeToNode(values);
            }
            return WriteJson(path, registry);
        }

        private Run WriteJson(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(value, CentralDataStoreStandIn.JsonOptions));
            return this;
        }

        /// <summary>Creates the agent and the plug-in, starts it and waits until its start is complete.</summary>
        public Run Start(Action<AgentStandIn> beforeStart = null)
        {
            Agent = new AgentStandIn(Folder);
            beforeStart?.Invoke(Agent);
            Plugin = new ServiceConfigurationMsp(Agent);
            Plugin.OnStartPlugin();
            WaitFor(() => Plugin.IsServiceStartCompleteAsync().Result, "the service start");
            return this;
        }

        public void Raise(string eventName, object data = null) => Agent.RaiseEvent(eventName, Agent, new EventManagerArgs(data));

        public T Read<T>(string table)
        {
            string path = PathOf("db", table + ".json");
            // The plug-in may be writing the table at this moment: a half-written file is read again.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), CentralDataStoreStandIn.JsonOptions) : default;
                }
                catch (Exception e) when (attempt < 5 && e is IOException or JsonException)
                {
                    Thread.Sleep(50);
                }
            }
        }

        public string Value(string table, string key) => Read<Dictionary<string, string>>(table)?.GetValueOrDefault(key);

        public string AppSetting(string key) => Value("AppSettings", key);

        public int Count(string text) => Log.Split(text).Length - 1;

        public static void WaitFor(Func<bool> condition, string what, int seconds = 20)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed.TotalSeconds < seconds, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        /// <summary>Runs the example on this folder as the agent's process, with standard input closed.</summary>
        public (int ExitCode, string Output) RunExample(params string[] events)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            start.ArgumentList.Add(Folder);
            events.ToList().ForEach(start.ArgumentList.Add);
            using var process = Process.Start(start);
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "the example did not end");
            return (process.ExitCode, output);
        }

        public void Dispose()
        {
            // Stops the plug-in as the agent would, which also ends its file watcher.
            Plugin?.OnStopPlugin();
            Console.SetOut(_console);
            try
            {
                Directory.Delete(_root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
