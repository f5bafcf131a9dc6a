/*
 * Exercises the WeeklyDiagsJob event on a later start whose policy sets both inventory frequencies
 * to 7. Each test raises the job and inspects the FullSysInfo and uploads folders and the app
 * settings. The first run is expected to keep a dated base inventory and upload it; a second run
 * keeps the base and uploads only a patch. The job is expected to do nothing while a hardware scan
 * owns the app state. It uploads neither an invalid inventory nor the logs more than once per
 * frequency, and leaves the inventory in place when upload is off.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Xunit;

namespace ServiceMsp.Tests
{
    /// <summary>WeeklyDiagsJob: the full system inventory uploaded as a base file, then as a patch.</summary>
    public class WeeklyDiagsTests
    {
        /// <summary>
        /// AppStates is written only when given, so the other tests start without that table.
        /// </summary>
        private static Run Prepare(Run run, object features, object appStates = null)
        {
            run.LaterStart().Policy(features, new { FullSysInfoUploadFrequency = 7, FrequencyOnSysInfoValidationFailure = 7 });
            if (appStates != null)
            {
                run.Db("AppStates", appStates);
            }
            return run.Start();
        }

        /// <summary>
        /// Returns bare file names, or an empty array when the folder does not exist, so that
        /// assertions can compare names directly.
        /// </summary>
        private static string[] Files(Run run, string folder, string pattern = "*") =>
            Directory.Exists(run.PathOf(folder)) ? Directory.GetFiles(run.PathOf(folder), pattern).Select(Path.GetFileName).ToArray() : new string[0];

        [Fact]
        public void WeeklyDiagsJob_UploadsTheBase_ThenAPatchAgainstIt()
        {
            using var run = Prepare(new Run(), new { EnableSysInfoUpload = true });
            // Month and day are not zero-padded, so 5 March gives full_sysinfo_base_35.json; the
            // date must not change between building the name and running the job.
            string baseName = $"full_sysinfo_base_{DateTime.Now.Month}{DateTime.Now.Day}.json";

            run.Raise("WeeklyDiagsJob");

            Assert.Equal(new[] { baseName }, Files(run, "FullSysInfo"));
            // The uploaded copy carries a prefix, separated by an underscore, before the base
            // name.
            Assert.Single(Files(run, "uploads", "*_" + baseName));
            Assert.True(long.TryParse(run.AppSetting("SysInfoLastUploaded"), out _));
            Assert.True(long.TryParse(run.AppSetting("LastPatchFullSysInfoUploadDate"), out _));
            Assert.Equal(1, run.Count("GetAppCrashAsync("));
            // The diagnostics plug-in that the job loads is expected to be unloaded again once the
            // job ends.
            Assert.False(run.Agent.IsExternalPluginLoaded(typeof(IHardwareDiagnostics), EServiceType.HWDIAG));
            // The job is expected to leave no state entry behind in AppStates.
            Assert.Empty(run.Read<List<StateInfo>>("AppStates"));

            run.Raise("WeeklyDiagsJob");

            Assert.Equal(new[] { baseName }, Files(run, "FullSysInfo"));
            // On the second run the base stays the only kept file, and exactly one patch is
            // uploaded beside the base.
            string patch = Assert.Single(Files(run, "uploads", "*_patch_sysinfo_*.txt"));
            Assert.EndsWith($"_patch_sysinfo_{DateTime.Now.Month}{DateTime.Now.Day}.txt", patch);
            Assert.Equal(2, run.Count("GetAppCrashAsync("));
        }

        [Fact]
        public void WeeklyDiagsJob_IsDropped_WhileAHardwareDiagnosticRuns()
        {
            // A HWDiagScan state owned by Periodic is expected to make the job drop its run
            // entirely.
            using var run = Prepare(new Run(), new { EnableSysInfoUpload = true }, new[] { new { OperationType = "HWDiagScan", CurrentOwner = "Periodic" } });

            run.Raise("WeeklyDiagsJob");

            Assert.Equal(0, run.Count("GenerateFullSysInfoAsync("));
            Assert.Empty(Files(run, "uploads"));
        }

        [Fact]
        public void WeeklyDiagsJob_DoesNotUploadAnInvalidInventory_AndUploadsTheLogsOncePerFrequency()
        {
            using var run = Prepare(new Run(), new { EnableSysInfoUpload = true, LogUploadOnSysInfoValidationFailure = true });
            // Two runs fall inside one 7-day frequency, so the log bundle is expected only once.
            for (int week = 0; week < 2; week++)
            {
                // The inventory is spoilt by a handler that the diagnostics plug-in calls before the job's own.
                var diagnostics = (IHardwareDiagnostics)run.Agent.LoadExternalPlugin(typeof(IHardwareDiagnostics), EServiceType.HWDIAG);
                diagnostics.OnProgressChanged += (sender, response) =>
                {
                    if (response.ResponseData is FullSysInfoResponse)
                    {
                        // Overwriting the inventory with text that is not JSON makes its
                        // validation fail.
                        File.WriteAllText(run.PathOf("FullSysInfo", "full_sysinfo.json"), "{ not json");
                    }
                };

                run.Raise("WeeklyDiagsJob");
            }

            // The invalid inventory is expected to be deleted and never uploaded.
            Assert.Empty(Files(run, "FullSysInfo"));
            Assert.Empty(Files(run, "uploads", "*sysinfo*"));
            string logs = File.ReadAllText(run.PathOf("uploads", Assert.Single(Files(run, "uploads", "*_debuglogs.json"))));
            Assert.Contains("\"ServiceLog\"", logs);
            Assert.Contains("\"PluginHwDiagLog\"", logs);
            Assert.True(long.TryParse(run.AppSetting("LastSysInfoValidationFailureLogUploaded"), out _));
        }

        [Fact]
        public void WeeklyDiagsJob_WithUploadOff_LeavesTheInventory()
        {
            // An empty feature set leaves EnableSysInfoUpload off.
            using var run = Prepare(new Run(), new { });

            run.Raise("WeeklyDiagsJob");

            Assert.Contains("full_sysinfo.json", Files(run, "FullSysInfo"));
            Assert.Empty(Files(run, "uploads"));
            Assert.Null(run.AppSetting("SysInfoLastUploaded"));
        }
    }
}
