// Stand-in for the maker's utility library (Torritix.DordeTor.Client.Utilities): plain working versions
// of the helpers that the plug-in calls, and the constants it reads.
using System.Net;
using System.Text.Json;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.Utilities
{
    public static class ExtensionUtility
    {
        /// <summary>The value parsed as a bool, or the default when it does not parse.</summary>
        public static bool GetBoolValueFromString(this string value, bool defaultValue = false) =>
            bool.TryParse(value?.Trim(), out bool result) ? result : defaultValue;

        public static T GetAsyncResult<T>(this Task<T> task, bool continueOnCapturedContext = true) =>
            task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();

        public static T GetAsyncResult<T>(this ValueTask<T> task, bool continueOnCapturedContext = true) =>
            task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();

        public static void GetAsyncResult(this Task task, bool continueOnCapturedContext = true) =>
            task.ConfigureAwait(continueOnCapturedContext).GetAwaiter().GetResult();

        /// <summary>Seconds since 1970-01-01 UTC.</summary>
        public static long ToUnixTimeStamp(this DateTime dateTime) => (long)(dateTime.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;

        /// <summary>The local time of a Unix time stamp in seconds.</summary>
        public static DateTime ConvertToSystemDateTimeFromUnixTimeStamp(this long unixTimeStamp) => DateTime.UnixEpoch.AddSeconds(unixTimeStamp).ToLocalTime();

        /// <summary>The proxy to use, or null for a direct connection.</summary>
        public static IWebProxy ConvertProxyToWebProxy(this Proxy proxy) => string.IsNullOrWhiteSpace(proxy?.Address) ? null : new WebProxy(proxy.Address);
    }

    public static class EnumUtility<T> where T : struct, Enum
    {
        public static T TryParse(string value, T defaultValue) => Enum.TryParse(value, true, out T result) ? result : defaultValue;
    }

    public static class FileUtility
    {
        public static void DeleteFile(string filePath)
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }

        /// <summary>Marks in the program-data folder that the app package is installed.</summary>
        public static void CreatePackageInstalledFileForUWP(string programDataDir)
        {
            if (!string.IsNullOrEmpty(programDataDir))
            {
                File.WriteAllText(Path.Combine(programDataDir, "PackageInstalled.txt"), DateTime.Now.ToString("o"));
            }
        }
    }

    public static class DirectoryUtility
    {
        /// <summary>Deletes the files directly in the folder; false when one could not be deleted.</summary>
        public static bool DeleteFilesInDirectory(string directoryPath)
        {
            try
            {
                foreach (string file in Directory.Exists(directoryPath) ? Directory.GetFiles(directoryPath) : Array.Empty<string>())
                {
                    File.Delete(file);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class ValidationUtility
    {
        public static bool IsJsonValid(string filePath)
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(File.ReadAllText(filePath));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class CommonUtility
    {
        public static DebugLogsRequest GetDebugLogInfo(EDebugLogType logType) => new DebugLogsRequest { LogType = logType };
    }

    public static class ApplicationConstants
    {
        public const int HALF_AN_HOUR_INTERVAL_IN_MINUTES = 30;
        public const int ONEDAY_INTERVAL_IN_MINUTES = 1440;
        public const int WEEKLY_INTERVAL_IN_MINUTES = 10080;
        public const int FOURTEEN_DAYS_INTERVAL_IN_MINUTES = 20160;

        public static bool IsMspServiceReady { get; set; }

        public static bool UninstallTriggered { get; set; }
    }

    /// <summary>Runs an action again, after the interval, while RetryWhen holds, for at most the attempts given.</summary>
    public static class RetryPolicyManager
    {
        public static async Task<T> ExecuteAsync<T>(Func<T> action, Action<RetryOptions<T>> configure)
        {
            var options = new RetryOptions<T>();
            configure(options);
            T result = action();
            int attempt = 1;
            while (options.ShouldRetry(result, attempt) && attempt < options.Attempts)
            {
                await Task.Delay(options.Interval);
                result = action();
                attempt++;
            }
            return options.EndRetry != null && options.ShouldRetry(result, attempt) ? options.EndRetry(result, attempt) : result;
        }
    }

    public class RetryOptions<T>
    {
        internal Func<T, int, bool> ShouldRetry { get; private set; } = (result, retryCount) => false;
        internal Func<T, int, T> EndRetry { get; private set; }
        internal int Interval { get; private set; }
        internal int Attempts { get; private set; } = 1;

        public RetryOptions<T> RetryWhen(Func<T, int, bool> condition) { ShouldRetry = condition; return this; }
        public RetryOptions<T> SetRetryInterval(int milliseconds) { Interval = milliseconds; return this; }
        public RetryOptions<T> RetryAttempts(int attempts) { Attempts = attempts; return this; }
        public RetryOptions<T> OnEndRetry(Func<T, int, T> onEnd) { EndRetry = onEnd; return this; }
    }

    /// <summary>The agent's restart is only logged.</summary>
    public static class AgentServiceUtility
    {
        public static void DoDordeTorServiceRestart(ICertificateUtility certificateUtility, IServiceWindowLauncher serviceWindowLauncher) =>
            LogManager.GetLogger(typeof(AgentServiceUtility)).Info($"{nameof(DoDordeTorServiceRestart)}()");
    }

    /// <summary>The auto-upgrade is only logged.</summary>
    public static class AutoUpgradeUtilities
    {
        public static void InitiateAutoUpgradeSystemContext(EProcessArgument processArgument, string installBinDir,
            ICertificateUtility certificateUtility, IServiceWindowLauncher serviceWindowLauncher) =>
            LogManager.GetLogger(typeof(AutoUpgradeUtilities)).Info($"{nameof(InitiateAutoUpgradeSystemContext)}({processArgument}, {installBinDir})");
    }
}
