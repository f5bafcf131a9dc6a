/*
 * Drives the plug-in's start sequence through the Run harness. Each test seeds a fresh data folder
 * with tables, policy and registry values, starts the plug-in, then checks the tables, app
 * settings and log line counts the start leaves behind. A fresh install is expected to run the
 * first start once and fill the scheduler. A later start, marked by the start flags that
 * LaterStart writes, registers no jobs but still subscribes their events. Other tests cover the
 * steps run on every start, pending registration, shortcut removal, the uninstall-marker watcher
 * that stopping must end, and the upgrade start with its registration checks.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace ServiceMsp.Tests
{
    /// <summary>The start that the agent runs: first start, every start, upgrade start and stop.</summary>
    public class StartTests
    {
        /// <summary>
        /// The jobs a first start writes to the Scheduler table.
        /// LaterStart_RegistersNoJobs_ButSubscribesTheJobEvents skips the first entry, so
        /// HalfHourOnlyJob must stay at the head of this list.
        /// </summary>
        private static readonly string[] FirstStartJobs =
        {
            "HalfHourOnlyJob", "HalfhourWorkflow", "OneDayWorkflow", "WeeklyWorkflow", "FourteenDaysWorkflow", "OptimizeSystemNotificationJob", "WeeklyDiagsJob"
        };

        [Fact]
        public async Task FreshInstall_RunsFirstStartThenServiceStart()
        {
            // No LaterStart call is made, so the AppSettings table has no start flags and the
            // first start is expected to run.
            using var run = new Run();
            bool startRaised = false;
            // The handler is registered in the beforeStart callback, before the plug-in is built,
            // so the event raised during the start is caught.
            run.Db("AssetDetails", new { ShippedDate = new DateTime(2022, 3, 15) })
               .Start(agent => agent.RegisterForEvent("ServiceConfigurationMsp", (sender, args) => startRaised = true));

            // Both sides are sorted so that the test does not depend on the order of keys in the
            // stored dictionary.
            Assert.Equal(FirstStartJobs.OrderBy(j => j), run.Read<Dictionary<string, SchedulerConfiguration>>("Scheduler").Keys.OrderBy(j => j));
            foreach (string setting in new[] { "IsFirstServiceStart", "IsIntroduction", "IsAppUpgradeRequired", "IsMspInstall" })
            {
                Assert.Equal("true", run.AppSetting(setting));
            }
            foreach (string setting in new[] { "SwUpdateEnable", "SwInventoryEnable", "isMSPNavigating" })
            {
                Assert.Equal("false", run.AppSetting(setting));
            }
            Assert.True(File.Exists(run.PathOf("PackageInstalled.txt")));
            // The first start is expected to write both halves of the key pair into the data
            // folder.
            Assert.True(File.Exists(run.PathOf(CertificateUtilityExtn.PublicKeyFile)) && File.Exists(run.PathOf(CertificateUtilityExtn.PrivateKeyFile)));
            Assert.True(startRaised);
            var device = run.Read<DeviceDetails>("DeviceDetails");
            Assert.Equal(Environment.MachineName, device.ServiceTag);
            // A ShippedDate of 2022-03-15 is expected to give an end of life of 2026-03-15, four
            // years later, stored as a Unix timestamp.
            Assert.Equal(new DateTime(2026, 3, 15).ToUnixTimeStamp(), device.SystemEndOfLife);
            // A count of exactly one shows that the first start ran once during the whole start,
            // not at every check.
            Assert.Equal(1, run.Count("Initialize FirstServiceStartMsp complete."));
            Assert.Equal("ServiceConfigurationMsp", run.Plugin.GetAgentPluginInfo().PluginName);
            Assert.True(run.Plugin.GetAgentPluginInfo().PluginEnabled);
            Assert.Equal(EServiceType.Main, await run.Plugin.GetServiceTypeAsync());
        }

        [Fact]
        public void LaterStart_RegistersNoJobs_ButSubscribesTheJobEvents()
        {
            using var run = new Run();
            // With IsServiceHalfHourBlockCompleted set to true, HalfHourOnlyJob is expected to
            // stay unsubscribed while the other jobs keep their events.
            run.LaterStart(new { IsServiceHalfHourBlockCompleted = "true" }).Start();

            // Null means the table file was never written, which is stricter than an empty table.
            Assert.Null(run.Read<Dictionary<string, SchedulerConfiguration>>("Scheduler"));
            Assert.Equal(0, run.Count("FirstServiceStartMsp"));
            Assert.Equal(0, run.Count("UpgradeServiceStartMsp"));
            Assert.False(run.Agent.IsRegistered("HalfHourOnlyJob"));
            // Skip(1) drops HalfHourOnlyJob, the first entry of FirstStartJobs.
            Assert.All(FirstStartJobs.Skip(1), job => Assert.True(run.Agent.IsRegistered(job), job));
        }

        [Fact]
        public void EveryStart_OnMspDevice_InstallsCertificateOnce_AndRunsTheEnabledSteps()
        {
            using var run = new Run();
            // The MSP sub-client type, CRL access and both policy features together switch on
            // every optional step of the start.
            run.LaterStart()
               .Db("SubClientType", EProjectType.TorritixMsp)
               .Db("DeploymentDetails", new { HasCertificateCRLAccess = "true" })
               .Policy(new { EnableAgentInitiatedActions = true, IsDataSanitizationEnabled = true })
               .Start();

            // The value is expected capitalised, unlike the lowercase start flags, so the case
            // matters when comparing it.
            Assert.Equal("True", run.AppSetting("IsCertificateInstalled"));
            Assert.Equal(1, run.Count("InstallTorritixCertificate()"));
            Assert.Equal(1, run.Count("SaveSystemInformationAsync()"));
            Assert.Equal(1, run.Count("StartEsupportServiceAsync()"));
            Assert.True(run.Agent.IsRegistered("TryToResumeSanitizationJobEvent"));
            Assert.True(ApplicationConstants_IsMspServiceReady());
            // With CRL access stored as true, the revocation check is expected to stay on.
            Assert.False(CertificateUtility.CanSkipRevocationCheck);

            // The second start reuses the same folder and log. The certificate count stays at one
            // across both starts, while the revocation flag follows the new CRL value.
            run.Db("DeploymentDetails", new { HasCertificateCRLAccess = "false" }).Start();
            Assert.Equal(1, run.Count("InstallTorritixCertificate()"));
            Assert.True(CertificateUtility.CanSkipRevocationCheck);
        }

        /// <summary>
        /// The flag is a static, which survives between tests; this is one reason tests do not run
        /// in parallel.
        /// </summary>
        private static bool ApplicationConstants_IsMspServiceReady() => Torritix.DordeTor.Client.Utilities.ApplicationConstants.IsMspServiceReady;

        [Fact]
        public void EveryStart_WithFeaturesOff_SkipsWmiAndSanitization_AndConsumerGetsNoCertificate()
        {
            using var run = new Run();
            // No sub-client type and no policy are written, so the device is treated as a consumer
            // with every feature off.
            run.LaterStart().Start();

            // The search text has no parentheses, so any log line naming the step counts.
            Assert.Equal(0, run.Count("SaveSystemInformationAsync"));
            Assert.False(run.Agent.IsRegistered("TryToResumeSanitizationJobEvent"));
            Assert.Equal(0, run.Count("InstallTorritixCertificate"));
            // Null means the setting was never written, not merely set to false.
            Assert.Null(run.AppSetting("IsCertificateInstalled"));
        }

        /// <summary>
        /// Registration is expected only in the first case, with no MST and no stored registration
        /// id.
        /// </summary>
        [Theory]
        [InlineData(false, false, true)]
        [InlineData(true, false, false)]
        [InlineData(false, true, false)]
        public void PendingRegistration_RunsOnlyWithoutMstAndRegistrationId(bool mstPresent, bool registered, bool expectRegistration)
        {
            using var run = new Run();
            run.LaterStart()
               .Db("RegistrationDetails", new { RegistrationId = registered ? "known-id" : null })
               .Registry(@"SOFTWARE\Torritix\DordeTorAgent", new { IsMstPresent = mstPresent.ToString() })
               .Start();

            Assert.Equal(expectRegistration ? 1 : 0, run.Count("PerformPendingRegistrationAsync("));
            string id = run.Read<RegistrationDetails>("RegistrationDetails").RegistrationId;
            // A run that registers is expected to store a new GUID; otherwise the stored id must
            // be left as it was.
            Assert.True(expectRegistration ? Guid.TryParse(id, out _) : id == (registered ? "known-id" : null));
        }

        [Fact]
        public void Start_RemovesOldShortcuts()
        {
            using var run = new Run();
            string oldFolder = run.PathOf("old-shortcuts");
            Directory.CreateDirectory(oldFolder);
            File.WriteAllText(Path.Combine(oldFolder, "DordeTor.lnk"), "old");
            // The old custom shortcut folder points at a folder inside the test's data folder, so
            // the deletion can be checked there.
            run.Db("DeploymentDetails", new { OldShortcutType = "Custom", OldCustomShortcutPath = oldFolder }).Start();

            Assert.False(File.Exists(Path.Combine(oldFolder, "DordeTor.lnk")));
            var details = run.Read<Dictionary<string, string>>("DeploymentDetails");
            Assert.False(details.ContainsKey("OldShortcutType") || details.ContainsKey("OldCustomShortcutPath"));
        }

        [Fact]
        public void StopPlugin_StopsTheUninstallMarkerWatcher()
        {
            using var run = new Run();
            run.Start();
            // The marker sits in the run's root folder, beside the data folder rather than inside
            // it.
            string marker = Path.Combine(Path.GetDirectoryName(run.Folder), "DordeTorUnInstallation.txt");

            File.WriteAllText(marker, "");
            Run.WaitFor(() => run.Count("VerifyUnInstallation  is started") == 1, "the uninstall check");
            // The marker is deleted once it has been seen, so writing it again later is a fresh
            // change for the watcher.
            File.Delete(marker);

            // Stop is called here and again by Dispose; the stop message is counted before Dispose
            // runs.
            run.Plugin.OnStopPlugin();
            Run.WaitFor(() => run.Count("Service Configuration MSP Plugin Stopped") == 1, "the stop");
            File.WriteAllText(marker, "");
            // The pause gives a watcher that was still running time to fire; the count must remain
            // one.
            Thread.Sleep(1000);
            Assert.Equal(1, run.Count("VerifyUnInstallation  is started"));
        }

        [Fact]
        public void UpgradeStart_CompletesTheUpgrade()
        {
            using var run = new Run();
            string shortcutFolder = run.PathOf("desktop");
            Directory.CreateDirectory(shortcutFolder);
            File.WriteAllText(Path.Combine(shortcutFolder, "DordeTor.lnk"), "");
            // One recurring configuration, every 60 minutes, is shared by all four scheduler
            // entries.
            var job = new SchedulerConfiguration { PrimaryTriggerCondition = PrimaryTriggerCondition.Recurring, TimeIntervalInMinutes = 60 };
            // Upgrade set to true in the agent key is what triggers the upgrade start here, since
            // LaterStart leaves the app-settings flags marking a later start.
            run.Registry(@"SOFTWARE\Torritix\DordeTorAgent", new { Upgrade = "true" })
               .LaterStart(new { ManualUpgradeState = "Initiated" })
               .Db("InstallDetails", new { Version = "5.1", UpgradedFrom = "4.2", ProjectType = "TorritixMsp" })
               .Db("RegistrationDetails", new { RegistrationId = "id-1" })
               .Db("DeploymentDetails", new { ShortcutType = "Custom", CustomShortcutPath = shortcutFolder, IsDesktopShortcutCreated = "TRUE" })
               .Db("Scheduler", new Dictionary<string, SchedulerConfiguration>
               {
                   ["TPMRetryJobForRegistration"] = job, ["InstallFullpackage"] = job, ["InstallFullpackageRetry"] = job, ["SemiWeeklySilentDriverScan"] = job
               })
               .Start();

            Assert.Equal(1, run.Count("Initialize UpgradeServiceStartMsp complete."));
            // The manual upgrade state is expected to move from Initiated to
            // InstallationCompleted.
            Assert.Equal("InstallationCompleted", run.AppSetting("ManualUpgradeState"));
            Assert.Equal("true", run.AppSetting("IsFullPackageUpgradeCompleted"));
            Assert.Equal("0", run.AppSetting("FullpackageInstallAttempt"));
            Assert.Equal(1, run.Count("UpdateVersionAsync()"));
            var jobs = run.Read<Dictionary<string, SchedulerConfiguration>>("Scheduler");
            // Of the four seeded jobs, only TPMRetryJobForRegistration is kept, and its trigger
            // changes from Recurring to RunEveryTimeAfterTimeInterval.
            Assert.Equal(new[] { "TPMRetryJobForRegistration" }, jobs.Keys);
            Assert.Equal(PrimaryTriggerCondition.RunEveryTimeAfterTimeInterval, jobs["TPMRetryJobForRegistration"].PrimaryTriggerCondition);
            Assert.False(File.Exists(Path.Combine(shortcutFolder, "DordeTor.lnk")));
            var details = run.Read<Dictionary<string, string>>("DeploymentDetails");
            Assert.False(details.ContainsKey("CustomShortcutPath") || details.ContainsKey("IsDesktopShortcutCreated"));
            // The shortcut keys are removed and the shortcut is marked disabled with the
            // capitalised text "False".
            Assert.Equal("False", details["IsShortcutEnabled"]);
        }

        /// <summary>
        /// Expected cases: CBMultiTenant upgraded from 3.9.1 resets registration, and from 4.0.0
        /// only updates the version. TorritixMsp from 3.9.1 updates and syncs the site
        /// configuration. A true WSS value in the registry skips all of these.
        /// </summary>
        [Theory]
        [InlineData("CBMultiTenant", "3.9.1", false, "reset")]
        [InlineData("CBMultiTenant", "4.0.0", false, "update")]
        [InlineData("TorritixMsp", "3.9.1", false, "update and sync")]
        [InlineData("CBMultiTenant", "3.9.1", true, "none")]
        public void UpgradeStart_ValidatesRegistration(string projectType, string upgradedFrom, bool mstWss, string expected)
        {
            using var run = new Run();
            run.Registry(@"SOFTWARE\Torritix\DordeTorAgent", new { Upgrade = "true", WSS = mstWss.ToString() })
               .LaterStart()
               .Db("InstallDetails", new { Version = "5.1", UpgradedFrom = upgradedFrom, ProjectType = projectType })
               .Db("RegistrationDetails", new { RegistrationId = "id-1", IsAnonymousRegistration = false })
               .Start();

            Assert.Equal(expected == "reset", run.Count("ResetRegistrationDetailsAsync()") == 1);
            // The flag is expected to be "true" after a reset, absent when WSS skips the checks,
            // and "false" otherwise.
            Assert.Equal(expected == "reset" ? "true" : expected == "none" ? null : "false", run.AppSetting("JitPMPAnonySettingsProvided"));
            Assert.Equal(expected.StartsWith("update"), run.Count("UpdateVersionAsync()") == 1);
            Assert.Equal(expected == "update and sync", run.Count("SyncSiteConfigurationAsync()") == 1);
            // IsWSSMSTPassed is expected to be written, as "True", only when the registry's WSS
            // value is true.
            Assert.Equal(mstWss ? "True" : null, run.Value("DeploymentDetails", "IsWSSMSTPassed"));
        }
    }
}
