// Stand-ins for Windows' own facilities as the maker's libraries wrap them: the registry (values by key in
// FOLDER/registry.json), the group-policy watcher, the user session, shortcuts, and the calls that are only
// logged (process start, app launch, DDV summary). Types that are only registered are empty.
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel.ActiveDirectory;
using Torritix.DordeTor.Client.DomainModel.Deployment;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.Utilities.Contracts
{
    public interface IRegistryUtility
    {
        string GetPropertyValue(string propertyName, string subKey = null);
        void SetPropertyValue(string propertyName, string value);
        void DisableRegistryKeyPermissionsForNonAdmin(string registryKey);
    }

    public interface IServiceWindowLauncher
    {
        IIdentity GetImpersonatedIdentity(bool onlyActiveUser);
        bool CheckAdminPrivilegesForCurrentUser();
        void LaunchUWP(string packageFamilyName, string applicationId, string arguments);
        void StartProcess(string fileName, string arguments, bool waitForExit, string workingDirectory, IIdentity identity);
    }

    public interface IShortcutUtility
    {
        void CreateApplicationShortcut(string folderPath);
        void DeleteShortcut(string folderPath);
        void CreateTaskBarShortcut();
        void DeleteCommonDesktopShortcut();
        void DeleteStartMenuShortcut();
        void DeleteTaskbarShortcut();
    }

    public interface IApplicationUtility
    {
        void GenerateDDVSummaryFileimmediately();
    }

    public interface ITimerUtility
    {
    }
}

namespace Torritix.DordeTor.Client.Utilities
{
    /// <summary>The registry file FOLDER/registry.json: {"KEY": {"Name": "value"}}; repeated backslashes in a key count as one.</summary>
    public static class RegistryFile
    {
        public const string AgentKey = @"SOFTWARE\Torritix\DordeTorAgent";

        private static readonly object Lock = new();

        public static string DefaultPath => Path.Combine(AgentStandIn.Current.ProgramDataDir, "registry.json");

        private static string Normalize(string key) => Regex.Replace(key.Trim().Trim('\\'), @"\\+", @"\").ToUpperInvariant();

        private static Dictionary<string, Dictionary<string, string>> ReadAll(string path) =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) : new();

        /// <summary>The values of the key by name, or null when the key is absent.</summary>
        public static Dictionary<string, string> ReadKey(string key, string path = null)
        {
            lock (Lock)
            {
                var values = ReadAll(path ?? DefaultPath).FirstOrDefault(k => Normalize(k.Key) == Normalize(key)).Value;
                return values == null ? null : new Dictionary<string, string>(values, StringComparer.OrdinalIgnoreCase);
            }
        }

        public static void SetValue(string key, string name, string value)
        {
            lock (Lock)
            {
                var all = ReadAll(DefaultPath);
                string stored = all.Keys.FirstOrDefault(k => Normalize(k) == Normalize(key)) ?? key;
                all[stored] = new Dictionary<string, string>(all.GetValueOrDefault(stored) ?? new(), StringComparer.OrdinalIgnoreCase) { [name] = value };
                File.WriteAllText(DefaultPath, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }

    public class RegistryUtility : IRegistryUtility
    {
        /// <summary>A value of the agent's own key, or of the sub-key given.</summary>
        public string GetPropertyValue(string propertyName, string subKey = null) =>
            RegistryFile.ReadKey(subKey ?? RegistryFile.AgentKey)?.GetValueOrDefault(propertyName);

        public void SetPropertyValue(string propertyName, string value) => RegistryFile.SetValue(RegistryFile.AgentKey, propertyName, value);

        public void DisableRegistryKeyPermissionsForNonAdmin(string registryKey) => LogManager.LogCall(this, nameof(DisableRegistryKeyPermissionsForNonAdmin), registryKey);
    }

    public class ServiceWindowLauncher : IServiceWindowLauncher
    {
        /// <summary>The logged-on user that the agent tracks, or null while nobody is logged on.</summary>
        public IIdentity GetImpersonatedIdentity(bool onlyActiveUser) => AgentStandIn.Current?.LoggedOnUser;

        public bool CheckAdminPrivilegesForCurrentUser() => Environment.IsPrivilegedProcess;

        public void LaunchUWP(string packageFamilyName, string applicationId, string arguments) =>
            LogManager.LogCall(this, nameof(LaunchUWP), packageFamilyName, applicationId, arguments);

        public void StartProcess(string fileName, string arguments, bool waitForExit, string workingDirectory, IIdentity identity) =>
            LogManager.LogCall(this, nameof(StartProcess), fileName, arguments, waitForExit);
    }

    /// <summary>The application shortcut is the file DordeTor.lnk in the folder given; the other places are only logged.</summary>
    public class ShortcutUtility : IShortcutUtility
    {
        public const string ShortcutName = "DordeTor.lnk";

        public void CreateApplicationShortcut(string folderPath)
        {
            LogManager.LogCall(this, nameof(CreateApplicationShortcut), folderPath);
            Directory.CreateDirectory(folderPath);
            // Windows reads a .lnk file as a binary shell link; this stub writes its target as
            // plain text, so the file only marks that a shortcut was made and opens nothing.
            File.WriteAllText(Path.Combine(folderPath, ShortcutName), "shell:AppsFolder\\TorritixInc.TorritixDordeTorforPCs_htrsf667h5kn2!App");
        }

        public void DeleteShortcut(string folderPath)
        {
            LogManager.LogCall(this, nameof(DeleteShortcut), folderPath);
            if (!string.IsNullOrEmpty(folderPath))
            {
                FileUtility.DeleteFile(Path.Combine(folderPath, ShortcutName));
            }
        }

        public void CreateTaskBarShortcut() => LogManager.LogCall(this, nameof(CreateTaskBarShortcut));
        public void DeleteCommonDesktopShortcut() => LogManager.LogCall(this, nameof(DeleteCommonDesktopShortcut));
        public void DeleteStartMenuShortcut() => LogManager.LogCall(this, nameof(DeleteStartMenuShortcut));
        public void DeleteTaskbarShortcut() => LogManager.LogCall(this, nameof(DeleteTaskbarShortcut));
    }

    public class ApplicationUtility : IApplicationUtility
    {
        public void GenerateDDVSummaryFileimmediately() => LogManager.LogCall(this, nameof(GenerateDDVSummaryFileimmediately));
    }

    /// <summary>Only registered.</summary>
    public class TimerUtility : ITimerUtility
    {
    }

    /// <summary>Only registered.</summary>
    public interface IDllImports
    {
    }

    /// <summary>Only registered.</summary>
    public class DllImports : IDllImports
    {
    }
}

namespace Torritix.DordeTor.Client.Utilities.GPO
{
    public interface IGpoRegistryReader
    {
        MstDeploymentSettings ReadDeploymentSettingsFromRegistry(string registryKey);
    }

    public class GpoRegistryReader : IGpoRegistryReader
    {
        /// <summary>The key's values, its PolicyGuid among them, or null where the key is absent.</summary>
        public MstDeploymentSettings ReadDeploymentSettingsFromRegistry(string registryKey)
        {
            var values = RegistryFile.ReadKey(registryKey);
            return values == null ? null : new MstDeploymentSettings { PolicyGuid = values.GetValueOrDefault("PolicyGuid"), Values = values };
        }
    }

    /// <summary>Watches one key of the registry file while the program runs, checking it twice a second.</summary>
    public class GpoMonitor
    {
        // Started monitors are kept here, so that their timers are not collected.
        private static readonly List<GpoMonitor> Running = new();
        private readonly ILogger _logger = LogManager.GetLogger(typeof(GpoMonitor));
        private readonly string _key;
        private readonly string _path;
        private string _lastValues;
        private Timer _timer;

        public GpoMonitor(string registryKey, ERegistryEventType eventType, string value)
        {
            _key = registryKey;
            _path = RegistryFile.DefaultPath;
        }

        public event EventHandler OnCreated;
        public event EventHandler OnModified;
        public event EventHandler OnRemoved;

        public bool Start()
        {
            _lastValues = ReadValues();
            // A change shows up only at the next tick, up to half a second later, whereas Windows
            // can signal a registry watcher as soon as the key changes, so callers must wait for
            // the event.
            _timer = new Timer(_ => Check(), null, 500, 500);
            lock (Running) { Running.Add(this); }
            return true;
        }

        private string ReadValues()
        {
            var values = RegistryFile.ReadKey(_key, _path);
            return values == null ? null : JsonSerializer.Serialize(values.OrderBy(v => v.Key));
        }

        private void Check()
        {
            if (!Monitor.TryEnter(this))
            {
                return;
            }
            try
            {
                string values = ReadValues();
                if (values != _lastValues)
                {
                    EventHandler changed = _lastValues == null ? OnCreated : values == null ? OnRemoved : OnModified;
                    _lastValues = values;
                    changed?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Checking {_key} failed: {ex.Message}");
            }
            finally
            {
                Monitor.Exit(this);
            }
        }
    }
}

namespace Torritix.DordeTor.Client.Utilities.KeyCodeConverters
{
    /// <summary>Only registered.</summary>
    public interface IKeyCodeConverter
    {
    }

    /// <summary>Only registered.</summary>
    public class KeyCodeConverter : IKeyCodeConverter
    {
    }
}
