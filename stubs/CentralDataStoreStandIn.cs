// Stand-in for the agent's central data store plug-in. Each table is one JSON file under FOLDER/db/,
// read on each call and written on each change, so a run can be prepared and read back by hand.
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.TorritixPrivacyProtect;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.AgentContracts
{
    /// <summary>Base of the plug-in stand-ins: each one is loaded and enabled.</summary>
    public abstract class PluginStandIn : ServiceRegistry.IPluginController
    {
        public AgentPluginInfo GetAgentPluginInfo() => new AgentPluginInfo { PluginName = GetType().Name, PluginEnabled = true };

        /// <summary>Logs a call that the stand-in only records.</summary>
        protected Task Log(string call, params object[] args)
        {
            Logger.LogManager.LogCall(this, call, args);
            return Task.CompletedTask;
        }

        /// <summary>Logs a call that the stand-in only records, answering true.</summary>
        protected Task<bool> LogDone(string call, params object[] args)
        {
            Logger.LogManager.LogCall(this, call, args);
            return Task.FromResult(true);
        }
    }

    public class CentralDataStoreStandIn : PluginStandIn, ICentralDataStore
    {
        public static readonly JsonSerializerOptions JsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        private readonly AgentStandIn _agent;
        private readonly string _folder;
        private readonly object _lock = new();
        private bool _closed;

        public CentralDataStoreStandIn(AgentStandIn agent)
        {
            _agent = agent;
            _folder = Path.Combine(agent.ProgramDataDir, "db");
        }

        /// <summary>Reads a table, or gives the default when its file is missing.</summary>
        public T Read<T>(string table)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_closed, this);
                string path = Path.Combine(_folder, table + ".json");
                return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions) : default;
            }
        }

        public void Write<T>(string table, T value)
        {
            lock (_lock)
            {
                ObjectDisposedException.ThrowIf(_closed, this);
                Directory.CreateDirectory(_folder);
                File.WriteAllText(Path.Combine(_folder, table + ".json"), JsonSerializer.Serialize(value, JsonOptions));
            }
        }

        /// <summary>Reads, changes and writes back a table in one step.</summary>
        public bool Change<T>(string table, Action<T> change) where T : new()
        {
            lock (_lock)
            {
                T value = Read<T>(table) ?? new T();
                change(value);
                Write(table, value);
                return true;
            }
        }

        /// <summary>Sets or, for a null value, removes a value of a table of named strings.</summary>
        public bool SetValue(string table, string key, string value) =>
            Change<Dictionary<string, string>>(table, values => { if (value == null) values.Remove(key); else values[key] = value; });

        public string GetValue(string table, string key) => Read<Dictionary<string, string>>(table)?.GetValueOrDefault(key);

        public ValueTask<string> GetAppSettingsValueAsync(EAppSetting key) => ValueTask.FromResult(GetValue("AppSettings", key.ToString()));

        public ValueTask<bool> SaveAppSettingValueAsync(EAppSetting key, string value, bool raiseChangeEvent = true) =>
            ValueTask.FromResult(SetValue("AppSettings", key.ToString(), value));

        public Task<string> GetDeploymentDetailsAsync(EAppSetting key) => Task.FromResult(GetValue("DeploymentDetails", key.ToString()));

        public Task<bool> SaveDeploymentDetailsAsync(EAppSetting key, string value) => Task.FromResult(SetValue("DeploymentDetails", key.ToString(), value));

        public Task<bool> DeleteDeploymentDetailsAsync(EAppSetting key) => Task.FromResult(SetValue("DeploymentDetails", key.ToString(), null));

        public Task<string> GetPreferenceValueAsync(EPreference key) => Task.FromResult(GetValue("Preferences", key.ToString()));

        /// <summary>The stored install details; the program-data folder defaults to the agent's, the bin folder to the program's.</summary>
        public ValueTask<InstallDetails> GetInstallDetailsAsync()
        {
            InstallDetails details = Read<InstallDetails>("InstallDetails") ?? new InstallDetails();
            details.ProgramDataDir ??= _agent.ProgramDataDir;
            details.InstallBinDir ??= AppContext.BaseDirectory;
            return ValueTask.FromResult(details);
        }

        public Task<EProjectType> GetSubClientTypeAsync() => Task.FromResult(Read<EProjectType>("SubClientType"));

        public ValueTask<DeviceDetails> GetDeviceDetailsAsync() => ValueTask.FromResult(Read<DeviceDetails>("DeviceDetails"));

        public Task<bool> SaveDeviceDetailsAsync(DeviceDetails deviceDetails, bool raiseChangeEvent)
        {
            Write("DeviceDetails", deviceDetails);
            return Task.FromResult(true);
        }

        public Task<AssetDetails> GetAssetDetailsAsync() => Task.FromResult(Read<AssetDetails>("AssetDetails"));

        public Task<List<WarrantyDetails>> GetWarrantyListAsync() => Task.FromResult(Read<List<WarrantyDetails>>("WarrantyList"));

        public ValueTask<RegistrationDetails> GetRegistrationDetailsAsync() => ValueTask.FromResult(Read<RegistrationDetails>("RegistrationDetails"));

        public Task<Proxy> GetProxyAsync() => Task.FromResult(Read<Proxy>("Proxy"));

        public Task<bool> CheckIfFirstServiceStartAsync() =>
            Task.FromResult(!GetValue("AppSettings", EAppSetting.IsFirstServiceStart.ToString()).GetBoolValueFromString());

        public Task<List<StateInfo>> GetCurrentAppStateAsync() => Task.FromResult(Read<List<StateInfo>>("AppStates"));

        public Task<bool> SaveCurrentAppStateAsync(StateInfo stateInfo) => Task.FromResult(Change<List<StateInfo>>("AppStates", states => states.Add(stateInfo)));

        public Task<bool> RemoveCurrentAppStateAsync(EOperationType operationType, EScanSource scanSource) =>
            Task.FromResult(Change<List<StateInfo>>("AppStates", states => states.RemoveAll(s => s.OperationType == operationType && s.CurrentOwner == scanSource)));

        /// <summary>Drops the states that the given source or launch context owns.</summary>
        public Task<bool> RemoveCurrentStateOnAppCloseAsync(bool isValidateScanCompleted, EScanSource scanSource, ELaunchContext launchContext) =>
            Task.FromResult(Change<List<StateInfo>>("AppStates", states => states.RemoveAll(s => s.CurrentOwner == scanSource || s.Context == launchContext)));

        public Task<List<AVDetailsModel>> GetAllAntiVirusInstalledInformationAsync() =>
            Task.FromResult(Read<List<AVDetailsModel>>("AntiVirusInstalled") ?? new List<AVDetailsModel>());

        public Task<bool> SaveAntiVirusInformationAsync(List<AVDetailsModel> antiVirusList)
        {
            Write("AntiVirusInstalled", antiVirusList);
            return Task.FromResult(true);
        }

        public Task<McAfeeSubscriptionModel> GetMcAfeeAntiVirusInstalledDataAsync() => Task.FromResult(Read<McAfeeSubscriptionModel>("McAfeeSubscription"));

        public Task<bool> SaveMcAfeeSubscriptionInformationAsync(McAfeeSubscriptionModel subscription)
        {
            Write("McAfeeSubscription", subscription);
            return Task.FromResult(true);
        }

        public Task<bool> DeleteMcAfeeInformationAsync()
        {
            Write<McAfeeSubscriptionModel>("McAfeeSubscription", null);
            return Task.FromResult(true);
        }

        public Task<long> GetLastHwScanTimeAsync() => Task.FromResult(Read<long>("LastHwScanTime"));

        public Task<List<DriverDetails>> GetDriverDetailsAsync() => Task.FromResult(Read<List<DriverDetails>>("DriverDetails"));

        public Task<List<ScanDetails>> GetCleanFilesAsync() => Scans();

        public Task<List<ScanDetails>> GetTunePerformanceAsync() => Scans();

        public Task<List<ScanDetails>> GetOptimizeNetworkAsync() => Scans();

        public Task<List<ScanDetails>> GetAntiVirusScanDetailsAsync() => Scans();

        /// <summary>The scan records of the table that the calling Get...Async method names.</summary>
        private Task<List<ScanDetails>> Scans([CallerMemberName] string caller = null) => Task.FromResult(Read<List<ScanDetails>>(caller[3..^5]));

        public Task<bool> DeleteAntiVirusDetailsAsync(int days) => Purge(days);
        public Task<bool> DeleteAntiVirusAsync(int days) => Purge(days);
        public Task<bool> DeleteAppCrashTroubleshootingStepsAsync(int days) => Purge(days);
        public Task<bool> DeleteAppCrashBsodDetailsAsync(int days) => Purge(days);
        public Task<bool> DeleteAppCrashEventDetailsAsync(int days) => Purge(days);
        public Task<bool> DeleteAppCrashDetailsAsync(int days) => Purge(days);
        public Task<bool> DeleteAVDetailsAsync(int days) => Purge(days);
        public Task<bool> DeleteCaseDetailsAsync(int days) => Purge(days);
        public Task<bool> DeleteCleanFileDetailsMapAsync(int days) => Purge(days);
        public Task<bool> DeleteCleanFilesMapAsync(int days) => Purge(days);
        public Task<bool> DeleteDriverInstallAsync(int days) => Purge(days);
        public Task<bool> DeleteDriverScanDetailsAsync(int days) => Purge(days);
        public Task<bool> DeleteInventoryDetailsAsync(int days) => Purge(days);
        public Task<bool> DeleteDriverScanAsync(int days) => Purge(days);
        public Task<bool> DeleteHardwareDiagResultsAsync(int days) => Purge(days);
        public Task<bool> DeleteOptimizeNetworkDetailsMapAsync(int days) => Purge(days);
        public Task<bool> DeleteOptimizeNetworkMapAsync(int days) => Purge(days);
        public Task<bool> DeleteSystemHardwarePropertyChangesAsync(int days) => Purge(days);
        public Task<bool> DeleteSystemHardwareChangesAsync(int days) => Purge(days);
        public Task<bool> DeleteSystemProgramServiceChangeAsync(int days) => Purge(days);
        public Task<bool> DeleteSystemSoftwarePropertyChangesAsync(int days) => Purge(days);
        public Task<bool> DeleteSystemSoftwareChangesAsync(int days) => Purge(days);
        public Task<bool> DeleteTunePerformanceDetailsMapAsync(int days) => Purge(days);
        public Task<bool> DeleteTunePerformanceMapAsync(int days) => Purge(days);

        /// <summary>
        /// Deletes the records older than the given days from the table that the calling Delete...Async
        /// method names; a record's age is its ModifiedTime, in Unix seconds.
        /// </summary>
        private Task<bool> Purge(int days, [CallerMemberName] string caller = null)
        {
            string table = caller[6..^5];
            long oldest = DateTime.Now.AddDays(-days).ToUnixTimeStamp();
            if (Read<JsonArray>(table) is JsonArray records)
            {
                foreach (JsonNode record in records.Where(r => (long?)r?["ModifiedTime"] < oldest).ToList())
                {
                    records.Remove(record);
                }
                Write(table, records);
            }
            return Task.FromResult(true);
        }

        /// <summary>Closes the store: it is neither read nor written afterwards.</summary>
        public void CDSDispose()
        {
            lock (_lock) { _closed = true; }
        }
    }
}
