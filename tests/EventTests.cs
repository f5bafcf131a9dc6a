using System.ServiceProcess;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Utilities;
using Xunit;

namespace ServiceMsp.Tests
{
    /// <summary>The agent's events: service tag change, deactivation, data sanitization, IoT connection and session changes.</summary>
    public class EventTests
    {
        /// <summary>
        /// Same key as RegistryFile.AgentKey, which RegistryUtility reads and writes when no
        /// sub-key is given.
        /// </summary>
        private const string AgentKey = @"SOFTWARE\Torritix\DordeTorAgent";
        private const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

        /// <summary>
        /// Folders under the run that a service tag change must leave completely empty.
        /// </summary>
        private static readonly string[] EmptiedFolders = { "ClickFeed", "Downloads/Config", "FullSysInfo", "reports", "logs/Driver" };

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ServiceTagChange_DeregistersWipesAndExits(bool raised)
        {
            using var run = new Run();
            run.LaterStart()
               .Db("DeviceDetails", new { ServiceTag = "OLDTAG" })
               .Registry(BiosKey, new { SystemSerialNumber = raised ? "OLDTAG" : "NEWTAG" })
               .Registry(AgentKey, new { IsUpgrade = "true" });
            // Each folder gets a top-level file plus a sub-folder holding another file, so the
            // emptiness check below fails if either files or sub-folders survive.
            foreach (string folder in EmptiedFolders)
            {
                Directory.CreateDirectory(run.PathOf(folder, "sub"));
                File.WriteAllText(run.PathOf(folder, "file.txt"), "");
                File.WriteAllText(run.PathOf(folder, "sub", "file.txt"), "");
            }

            // Both cases expect the same wipe. With raised false, the BIOS serial NEWTAG differs
            // from the stored OLDTAG and no event is named, so the mismatch alone must trigger it.
            // With raised true, the serials match and only the named OnServiceTagChanged event
            // triggers it.
            var (exitCode, output) = raised ? run.RunExample("OnServiceTagChanged") : run.RunExample();

            Assert.Equal(0, exitCode);
            Assert.Contains("DeRegisterAsync(token-", output);
            Assert.DoesNotContain("Service Configuration MSP Plugin Stopped", output);
            Assert.All(EmptiedFolders, folder => Assert.Empty(Directory.GetFileSystemEntries(run.PathOf(folder))));
            Assert.Empty(Directory.GetFiles(run.PathOf("db")));
            // The registry file is read by explicit path because RegistryFile.DefaultPath goes
            // through AgentStandIn.Current.
            var agentKey = RegistryFile.ReadKey(AgentKey, run.PathOf("registry.json"));
            // IsUpgrade was seeded as "true", so "false" below shows that the agent key was
            // rewritten as well as FirstServiceStart set.
            Assert.Equal("true", agentKey["FirstServiceStart"]);
            Assert.Equal("false", agentKey["IsUpgrade"]);
        }

        [Fact]
        public void MatchingServiceTag_SavesTheCurrentDeviceDetails()
        {
            using var run = new Run();
            run.LaterStart()
               .Db("DeviceDetails", new { ServiceTag = "TAG1" })
               .Db("AssetDetails", new { ShippedDate = new DateTime(2020, 5, 4) })
               .Registry(BiosKey, new { SystemSerialNumber = " tag1 ", SystemProductName = "Model 7" })
               .Start();

            var saved = run.Read<DeviceDetails>("DeviceDetails");
            Assert.Equal("Model 7", saved.Model);
            // End of life is the shipped date plus four years (2020-05-04 gives 2024-05-04), while
            // SystemAge holds the shipped date itself; both are Unix seconds from ToUnixTimeStamp.
            Assert.Equal(new DateTime(2024, 5, 4).ToUnixTimeStamp(), saved.SystemEndOfLife);
            Assert.Equal(new DateTime(2020, 5, 4).ToUnixTimeStamp(), saved.SystemAge);
        }

        [Fact]
        public void DeviceDeactivated_EmptiesTheDatabases_AndAsksTheAgentsRestart()
        {
            using var run = new Run();
            run.LaterStart().Start();

            run.Raise("OnDeviceDeactivated");

            Assert.Empty(Directory.GetFiles(run.PathOf("db")));
            // The Count text matches what AgentServiceUtility logs for the restart: the method
            // name followed by ().
            Assert.Equal(1, run.Count("DoDordeTorServiceRestart()"));
        }

        [Fact]
        public void SanitizationEvents_EachAskTheirAction()
        {
            using var run = new Run();
            run.LaterStart().Policy(new { IsDataSanitizationEnabled = true }).Start();

            run.Raise("TryToResumeSanitizationJobEvent");
            run.Raise("TryShutdownOnTimeoutEvent");
            run.Raise("CheckAndTriggerSanitizationOnBootEvent");
            run.Raise("StartSanitizationOnNextBootEvent");

            // Each matching log line is cut at its first '(' and the next ')', so
            // "HandleSanitizationActionAsync(TryShutdownOnTimeout)" yields TryShutdownOnTimeout.
            // The list must follow the raise order, and CheckAndTriggerSanitizationOnBootEvent
            // maps to TriggerSanitizationOnBoot.
            Assert.Equal(
                new[] { "TryToResumeSanitization", "TryShutdownOnTimeout", "TriggerSanitizationOnBoot", "StartSanitizationOnNextBoot" },
                run.Log.Split('\n').Where(l => l.Contains("HandleSanitizationActionAsync(")).Select(l => l.Split('(', ')')[1]));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void IoTConnection_SendsTheFinalSystemRestoreStatusOnce(bool connectedAtStart)
        {
            using var run = new Run();
            run.LaterStart(new { IsSystemRestoreFinalStatus = "true" }).Db("IotConnection", connectedAtStart).Start();
            // With the connection already recorded, the final status is sent once during start;
            // without it, nothing is sent until the first IoTConnectionEstablished.
            Assert.Equal(connectedAtStart ? 1 : 0, run.Count("SendFinalSystemRestoreStatusAsync()"));

            run.Raise("IoTConnectionEstablished");
            run.Raise("IoTConnectionEstablished");

            // In both cases the total is still one after two more raises, and the setting ends as
            // false, so a repeated connection sends nothing new.
            Assert.Equal(1, run.Count("SendFinalSystemRestoreStatusAsync()"));
            Assert.Equal(1, run.Count("InitiateDriverScanAfterRebootAsync()"));
            Assert.Equal("false", run.AppSetting("IsSystemRestoreFinalStatus"));
        }

        [Fact]
        public void SessionLogon_CreatesTheShortcut_ThenDeletesItOnceDisabled()
        {
            using var run = new Run();
            // ShortcutUtility writes ShortcutName into the folder it is given, here the
            // CustomShortcutPath seeded below.
            string shortcut = Path.Combine(run.PathOf("desktop"), ShortcutUtility.ShortcutName);
            run.LaterStart()
               .Db("DeploymentDetails", new { IsShortcutEnabled = "true", ShortcutType = "Custom", CustomShortcutPath = run.PathOf("desktop") })
               .Db("Preferences", new { StartDordeTorDesktopOnStartup = "true", UserRoleForDesktopApp = "AllUsers" })
               .Start();

            run.Raise("OnUserSessionChange", SessionChangeReason.SessionLogon);
            Assert.True(File.Exists(shortcut));
            // The created flag is stored in upper case, TRUE, not true.
            Assert.Equal("TRUE", run.Value("DeploymentDetails", "IsDesktopShortcutCreated"));

            // The record is rewritten with shortcuts disabled and the created flag kept, so the
            // later events alone decide whether the file goes.
            run.Db("DeploymentDetails", new { IsShortcutEnabled = "false", ShortcutType = "Custom", CustomShortcutPath = run.PathOf("desktop"), IsDesktopShortcutCreated = "TRUE" });
            run.Raise("OnUserSessionChange", SessionChangeReason.RemoteConnect);
            // A remote connect must leave the file in place; only the session logon that follows
            // removes it.
            Assert.True(File.Exists(shortcut));
            run.Raise("OnUserSessionChange", SessionChangeReason.SessionLogon);
            Assert.False(File.Exists(shortcut));
            Assert.Equal("FALSE", run.Value("DeploymentDetails", "IsDesktopShortcutCreated"));
        }

        [Theory]
        [InlineData(true, "4321", true, true)]
        [InlineData(true, "", true, false)]
        [InlineData(false, "4321", false, false)]
        public void RemoteConnect_RefreshesRdpAndRestartsUi_OnMspDevices(bool msp, string uiConnected, bool expectRefresh, bool expectRestart)
        {
            using var run = new Run();
            // With UiHostedProcessId empty, an MSP device refreshes its session info but does not
            // restart the UI; an OEM device does neither, even with a process id.
            run.LaterStart(new { UiHostedProcessId = uiConnected })
               .Db("SubClientType", msp ? EProjectType.TorritixMsp : EProjectType.OEM)
               .Start();

            run.Raise("OnUserSessionChange", SessionChangeReason.RemoteConnect);

            Assert.Equal(expectRefresh, run.Count("GetSessionInfo(True)") == 1);
            Assert.Equal(expectRestart, run.Count("RestartUIAsync()") == 1);
        }

        [Fact]
        public void DeferredAutoLaunch_HappensAtTheFirstLogon()
        {
            using var run = new Run();
            run.LaterStart(new { IsSAAutoLaunch = "true" }).Start();
            // The auto-launch stays pending through start: no launch is logged and the setting is
            // still true.
            Assert.Equal(0, run.Count("LaunchUWP("));
            Assert.Equal("true", run.AppSetting("IsSAAutoLaunch"));

            run.Raise("OnUserSessionChange", SessionChangeReason.SessionLogon);
            run.Raise("OnUserSessionChange", SessionChangeReason.SessionLogon);

            // Two logons give exactly one launch, and the setting ends as false, so later logons
            // launch nothing.
            Assert.Equal(1, run.Count("LaunchUWP("));
            Assert.Equal("false", run.AppSetting("IsSAAutoLaunch"));
        }
    }
}
