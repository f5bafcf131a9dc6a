/*
 * Raises each scheduled workflow event directly on a started plug-in, with tables, policy and
 * registry values seeded to steer its branches, then checks tables, app settings and log counts.
 * The half-hour-only job is expected to finish its one-time tasks and remove itself from the
 * scheduler. The half-hour workflow handles the scheduled-scan notification and uploads the MST
 * log after a registration failure. The daily, weekly and fourteen-day workflows refresh device
 * details, delete old files and records, and handle downloads. The optimize notification is queued
 * only when no counted scan happened recently.
 */
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.Notification;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace ServiceMsp.Tests
{
    /// <summary>The scheduled workflow jobs, raised by their event names as the scheduler would.</summary>
    public class WorkflowTests
    {
        /// <summary>
        /// Registry keys read by the plug-in; values under BiosKey supply the serial number used as
        /// the service tag.
        /// </summary>
        private const string AgentKey = @"SOFTWARE\Torritix\DordeTorAgent";
        private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>
        /// Gives a Unix timestamp a number of days in the past; fractions are allowed, so 1.0 / 24
        /// means one hour ago.
        /// </summary>
        private static long DaysAgo(double days) => DateTime.Now.AddDays(-days).ToUnixTimeStamp();

        [Fact]
        public void HalfHourOnlyJob_RunsTheFirstHalfHourTasksOnce()
        {
            using var run = new Run();
            run.LaterStart(new { IsHeadless = "true" })
               .Db("Scheduler", new Dictionary<string, SchedulerConfiguration> { ["HalfHourOnlyJob"] = new SchedulerConfiguration() })
               .Db("WarrantyList", new[] { new { StartDate = "2022-06-01" }, new { StartDate = "2021-02-03" } })
               .Policy(new { AutoUpgrade = true }, new { EHashDB = new { IsUpdateAvailable = false, DownloadPathURL = "hashdb/v2.cab" }, EOSLEndDateManualFallback = "3" })
               .Registry(AgentKey, new { FactoryInstalled = "TorritixFactory", IsHelpAssistInstalled = "true" })
               .Registry(BiosKey, new { SystemSerialNumber = "TAG9" })
               .Start();

            run.Raise("HalfHourOnlyJob");

            Assert.Empty(run.Read<Dictionary<string, SchedulerConfiguration>>("Scheduler"));
            Assert.Equal("true", run.AppSetting("IsServiceHalfHourBlockCompleted"));
            Assert.Equal(1, run.Count("GenerateFullSysInfoAsync("));
            // With no Proxy table, the proxy argument is logged as null.
            Assert.Equal(1, run.Count("DownloadHashDb(https://downloads.torritix.example/hashdb/v2.cab, null)"));
            Assert.Equal(1, run.Count("InitiateAutoUpgradeSystemContext(Start"));
            Assert.Equal(1, run.Count("UpdateConfigurationFilesAsync()"));
            var device = run.Read<DeviceDetails>("DeviceDetails");
            Assert.Equal("TAG9", device.ServiceTag);
            Assert.Equal(new DateTime(2024, 2, 3).ToUnixTimeStamp(), device.SystemEndOfLife);
            Assert.Equal(new DateTime(2021, 2, 3).ToUnixTimeStamp(), device.SystemAge);
        }

        /// <summary>
        /// Expected: an upgrade needs AutoUpgrade and a headless device, and then either a factory
        /// value, matched regardless of case, or no HelpAssist install.
        /// </summary>
        [Theory]
        [InlineData(true, "true", "", "false", true)]
        [InlineData(true, "true", "", "true", false)]
        [InlineData(true, "true", "torritixfactory", "true", true)]
        [InlineData(true, "false", "TorritixFactory", "false", false)]
        [InlineData(false, "true", "TorritixFactory", "false", false)]
        public void HalfHourOnlyJob_UpgradesOnlyAllowedHeadlessFactoryOrNoHelpAssistInstalls(bool allowed, string headless, string factory, string helpAssist, bool expected)
        {
            using var run = new Run();
            run.LaterStart(new { IsHeadless = headless })
               .Policy(new { AutoUpgrade = allowed }, new { EHashDB = new { DownloadPathURL = "db.cab" } })
               .Registry(AgentKey, new { FactoryInstalled = factory, IsHelpAssistInstalled = helpAssist })
               .Start();

            run.Raise("HalfHourOnlyJob");

            Assert.Equal(expected, run.Count("InitiateAutoUpgradeSystemContext(") == 1);
        }

        /// <summary>
        /// Expected: with the takeover flag true, the notification is queued when there is no
        /// antivirus and no active protection entitlement, and the existing one is deleted when
        /// protection is present; with the flag false nothing changes.
        /// </summary>
        [Theory]
        [InlineData(false, null, "true", "queued")]
        [InlineData(false, "TorritixDPPExpress,-30,Expired", "true", "queued")]
        [InlineData(false, "TorritixDPPPlus,30,ACTIVE", "true", "deleted")]
        [InlineData(true, null, "true", "deleted")]
        [InlineData(false, null, "false", "none")]
        public void HalfhourWorkflow_QueuesTheScheduleScanNotification_OnlyWithoutProtection(bool antivirus, string entitlement, string takenOver, string expected)
        {
            using var run = new Run();
            // Each entitlement string holds a service level code, an expiry offset in days, where
            // a negative offset means already expired, and a status.
            string[] warranty = entitlement?.Split(',');
            run.LaterStart(new { DPPScheduledScanNotificationTakenOver = takenOver })
               .Policy(new { TorritixPrivacyProtect = true, BSSP = true })
               .Db("Notifications", new[] { new { QueueId = 1, Name = "UpdateScheduleScan" } })
               .Db("AntiVirusInstalled", antivirus ? new[] { new { ProductName = "Defender" } } : new object[0])
               .Db("WarrantyList", warranty == null ? new object[0] : new[]
               {
                   new { ServiceLevelCode = warranty[0], ExpiryDate = DateTime.Now.AddDays(int.Parse(warranty[1])), StatusDescription = warranty[2] }
               })
               .Start();

            run.Raise("HalfhourWorkflow");

            var queue = run.Read<List<NotificationResult>>("Notifications");
            // One notification is seeded, so queuing gives two entries, leaving it alone gives
            // one, and deleting it gives none.
            Assert.Equal(expected == "queued" ? 2 : expected == "none" ? 1 : 0, queue.Count);
            Assert.Equal(expected == "queued" ? "true" : null, run.AppSetting("IsDPPScheduledScanStatusUploaded"));
            // Queuing is expected to reset the takeover flag to "false"; otherwise it keeps the
            // seeded value.
            Assert.Equal(expected == "queued" ? "false" : takenOver, run.AppSetting("DPPScheduledScanNotificationTakenOver"));
            Assert.Equal(expected == "queued", long.TryParse(run.AppSetting("DPPScheduledScanNotificationPushedTime"), out _));
            // The deletion path is recognised by its ModifiedToUploadedState log line.
            Assert.Equal(expected == "deleted", run.Count("ModifiedToUploadedState") == 1);
        }

        [Fact]
        public void HalfhourWorkflow_UploadsTheMstDebugLog_AfterARegistrationFailure()
        {
            using var run = new Run();
            // The failure event list is seeded with a single entry and is expected to be emptied,
            // not removed, once the log has been uploaded.
            run.LaterStart(new { StartupRegistrationFailureEvents = "1040" }).Start();

            run.Raise("HalfhourWorkflow");

            string upload = File.ReadAllText(Assert.Single(Directory.GetFiles(run.PathOf("uploads"), "*_debuglogs.json")));
            Assert.Contains("\"MSTDeployment\"", upload);
            Assert.Contains("\"IsRegistrationFailure\": true", upload);
            Assert.Equal("", run.AppSetting("StartupRegistrationFailureEvents"));
        }

        [Theory]
        [InlineData(true, "false")]
        [InlineData(false, "true")]
        public void OneDayWorkflow_RefreshesTheDeviceDetails_AndChecksTheVendorLibrary(bool antivirusFeature, string expectedFlag)
        {
            using var run = new Run();
            // Shipped 2019-03-15 is expected to give an end of life of 2023-03-15, four years
            // later.
            run.LaterStart(new { IsOnlyDPPAvailableOnSystem = "true" })
               .Policy(new { TorritixAntiVirus = antivirusFeature })
               .Db("AssetDetails", new { ShippedDate = new DateTime(2019, 3, 15) })
               .Registry(BiosKey, new { SystemSerialNumber = "TAG5" })
               .Start();

            run.Raise("OneDayWorkflow");

            // The flag is expected to stay "true" only when the antivirus feature is off.
            Assert.Equal(expectedFlag, run.AppSetting("IsOnlyDPPAvailableOnSystem"));
            var device = run.Read<DeviceDetails>("DeviceDetails");
            Assert.Equal("TAG5", device.ServiceTag);
            Assert.Equal(new DateTime(2023, 3, 15).ToUnixTimeStamp(), device.SystemEndOfLife);
            Assert.Equal(new DateTime(2019, 3, 15).ToUnixTimeStamp(), device.SystemAge);
        }

        [Fact]
        public void WeeklyWorkflow_DeletesOldLogsReportsFeedsAndRecords()
        {
            using var run = new Run();
            run.LaterStart()
               .Db("CaseDetails", new[] { new { Id = 1, ModifiedTime = DaysAgo(181) }, new { Id = 2, ModifiedTime = DaysAgo(10) } })
               .Db("DriverScan", new[] { new { Id = 3, ModifiedTime = DaysAgo(200) } })
               .Start();
            // Old log files are aged by last write time (91 and 120 days), and reports and click
            // feeds by creation time (31 and 45 days). The recent files are new, except the driver
            // log, which is 7 days old.
            string[] old = { "logs/old.log", "logs/Driver/old.log", "reports/old.txt", "reports/olddir", "ClickFeed/old.txt" };
            string[] recent = { "logs/new.log", "logs/Driver/week.log", "reports/new.txt", "ClickFeed/new.txt" };
            // reports/olddir is left out of this loop because it is a directory, created with
            // content just below.
            foreach (string file in old.Concat(recent).Where(f => f != "reports/olddir"))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(run.PathOf(file)));
                File.WriteAllText(run.PathOf(file), "");
            }
            Directory.CreateDirectory(run.PathOf("reports/olddir/inner"));
            File.SetLastWriteTime(run.PathOf("logs/old.log"), DateTime.Now.AddDays(-91));
            File.SetLastWriteTime(run.PathOf("logs/Driver/old.log"), DateTime.Now.AddDays(-120));
            File.SetLastWriteTime(run.PathOf("logs/Driver/week.log"), DateTime.Now.AddDays(-7));
            File.SetCreationTime(run.PathOf("reports/old.txt"), DateTime.Now.AddDays(-31));
            File.SetCreationTime(run.PathOf("ClickFeed/old.txt"), DateTime.Now.AddDays(-45));
            Directory.SetCreationTime(run.PathOf("reports/olddir"), DateTime.Now.AddDays(-31));

            run.Raise("WeeklyWorkflow");

            // Path.Exists covers both the files and the removed report directory.
            Assert.All(old, path => Assert.False(Path.Exists(run.PathOf(path)), path));
            Assert.All(recent, path => Assert.True(File.Exists(run.PathOf(path)), path));
            Assert.Equal(new[] { 2L }, run.Read<List<ScanDetails>>("CaseDetails").Select(r => r.Id));
            Assert.Empty(run.Read<List<ScanDetails>>("DriverScan"));
        }

        /// <summary>
        /// Expected: the hash database is downloaded only when an update is available, and the
        /// heartbeat is sent only when the device is not headless.
        /// </summary>
        [Theory]
        [InlineData(true, "false")]
        [InlineData(false, "true")]
        public void FourteenDaysWorkflow_DownloadsAnAvailableHashDb_AndSendsTheHeartbeatUnlessHeadless(bool updateAvailable, string headless)
        {
            using var run = new Run();
            run.LaterStart(new { IsHeadless = headless })
               .Policy(new { }, new { EHashDB = new { IsUpdateAvailable = updateAvailable, DownloadPathURL = "hashdb/v3.cab" } })
               .Db("Proxy", new { Address = "http://proxy.local:8080" })
               .Start();

            run.Raise("FourteenDaysWorkflow");

            // With a Proxy table present, the download is logged with the proxy's type name
            // instead of null.
            Assert.Equal(updateAvailable ? 1 : 0, run.Count("DownloadHashDb(https://downloads.torritix.example/hashdb/v3.cab, System.Net.WebProxy)"));
            Assert.Equal(headless == "false" ? 1 : 0, run.Count("ProcessHeartBeatAsync(False)"));
        }

        /// <summary>
        /// Expected: a clean-file scan, a recent hardware scan and, only with the AntivirusScan
        /// feature, an antivirus scan all hold the notification back. DIY and pre-scan records and
        /// a five-day-old driver scan do not. A commercial device needs its informational and PIB
        /// alerts on.
        /// </summary>
        [Theory]
        [InlineData("none", true)]
        [InlineData("clean file scan yesterday", false)]
        [InlineData("DIY clean file scan yesterday", true)]
        [InlineData("driver scan five days ago", true)]
        [InlineData("pre-scan driver record yesterday", true)]
        [InlineData("hardware scan an hour ago", false)]
        [InlineData("antivirus scan yesterday", true)]
        [InlineData("antivirus scan yesterday, feature on", false)]
        [InlineData("commercial, alerts off", false)]
        [InlineData("commercial, informational and PIB alerts on", true)]
        public void OptimizeSystemNotificationJob_QueuesOnlyWithoutAScanInThreeDays(string scenario, bool expected)
        {
            using var run = new Run();
            // The AntivirusScan feature is switched on only for the scenario ending in "feature
            // on".
            run.LaterStart().Policy(new { AntivirusScan = scenario.EndsWith("feature on") });
            long? yesterday = DaysAgo(1);
            switch (scenario)
            {
                case "clean file scan yesterday": run.Db("CleanFiles", new[] { new { Id = 1, ModifiedTime = yesterday } }); break;
                case "DIY clean file scan yesterday": run.Db("CleanFiles", new[] { new { Id = 1, DIY = "manual", ModifiedTime = yesterday } }); break;
                case "driver scan five days ago": run.Db("DriverDetails", new[] { new { ID = 1, Status = "Scanned", ModifiedTime = DaysAgo(5) } }); break;
                case "pre-scan driver record yesterday": run.Db("DriverDetails", new[] { new { ID = 1, Status = "PreScan", ModifiedTime = yesterday } }); break;
                // The LastHwScanTime table holds a bare timestamp, not a record.
                case "hardware scan an hour ago": run.Db("LastHwScanTime", DaysAgo(1.0 / 24)); break;
                case "commercial, alerts off":
                case "commercial, informational and PIB alerts on":
                    bool on = scenario.EndsWith("on");
                    run.Db("InstallDetails", new { ProjectType = "Commercial" }).Db("SubClientType", "Commercial")
                       .Db("Preferences", new { EnableCriticalAlertNotification = "false", EnablePIBAlertNotification = on.ToString(), EnableInformationalAlertNotification = on.ToString() });
                    break;
                default:
                    if (scenario.StartsWith("antivirus"))
                    {
                        run.Db("AntiVirusScanDetails", new[] { new { Id = 1, ModifiedTime = yesterday } });
                    }
                    break;
            }
            run.Start();

            run.Raise("OptimizeSystemNotificationJob");

            // When nothing is queued the table is absent, the read gives null, and the comparison
            // is false; Single requires exactly one queued entry.
            Assert.Equal(expected, run.Read<List<NotificationResult>>("Notifications")?.Single().Name == ENotificationName.OptimizeSystem);
        }
    }
}
