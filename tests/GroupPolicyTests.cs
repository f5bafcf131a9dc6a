/*
 * Checks how group-policy deployment settings reach the DeploymentDetails record. One path is the
 * HalfHourlyGroupPolicyWorkflow event when DeploySoftware is on; the other is the registry watcher
 * when IsGpoBasedDeploymentEnabled is on. Each test writes, changes or drops the policy key in the
 * run's registry file and then inspects the stored values. The two paths differ on removal: the
 * workflow clears GpoGUID to null, while the watcher leaves it as an empty string.
 */
using Torritix.DordeTor.Client.DomainModel;
using Xunit;

namespace ServiceMsp.Tests
{
    /// <summary>Group-policy deployment settings, from the half-hourly check and from the registry watcher.</summary>
    public class GroupPolicyTests
    {
        /// <summary>
        /// RegistryFile.ReadKey matches this key ignoring case, with repeated backslashes counted
        /// as one.
        /// </summary>
        private const string PolicyKey = @"SOFTWARE\Policies\Torritix\DordeTorAgent\Deployment";

        [Fact]
        public void HalfHourlyGroupPolicyWorkflow_AppliesANewPolicyOnce_AndMarksNoAdDeploymentWithoutOne()
        {
            using var run = new Run();
            run.Policy(new { DeploySoftware = true }).Registry(PolicyKey, new { PolicyGuid = "guid-1", ShortcutType = "Default" }).Start();
            Assert.True(run.Read<Dictionary<string, SchedulerConfiguration>>("Scheduler").ContainsKey("HalfHourlyGroupPolicyWorkflow"));

            run.Raise("HalfHourlyGroupPolicyWorkflow");
            run.Raise("HalfHourlyGroupPolicyWorkflow");

            // The second raise with the same guid-1 must neither apply the settings again nor
            // repeat the sub-client change.
            Assert.Equal(1, run.Count("ApplyDeploymentSettingsAsync(guid-1, Mst)"));
            Assert.Equal(1, run.Count("HandleSubClientChangeAsync(True)"));
            Assert.Equal("guid-1", run.Value("DeploymentDetails", "GpoGUID"));
            Assert.Equal("Default", run.Value("DeploymentDetails", "ShortcutType"));

            // Dropping the key makes the next workflow run mark IsDeployFromAd as False and clear
            // GpoGUID.
            run.Registry(PolicyKey, null);
            run.Raise("HalfHourlyGroupPolicyWorkflow");

            Assert.Equal("False", run.Value("DeploymentDetails", "IsDeployFromAd"));
            Assert.Null(run.Value("DeploymentDetails", "GpoGUID"));
        }

        [Fact]
        public void HalfHourlyGroupPolicyWorkflow_IsNotSubscribed_WithoutDeploySoftware()
        {
            using var run = new Run();
            run.Start();

            Assert.False(run.Agent.IsRegistered("HalfHourlyGroupPolicyWorkflow"));
            Assert.False(run.Read<Dictionary<string, SchedulerConfiguration>>("Scheduler").ContainsKey("HalfHourlyGroupPolicyWorkflow"));
        }

        [Fact]
        public void RegistryWatcher_AppliesAPolicyWrittenWhileRunning_AndEmptiesTheGuidOnRemoval()
        {
            using var run = new Run();
            run.LaterStart().Policy(new { IsGpoBasedDeploymentEnabled = true }).Start();

            run.Registry(PolicyKey, new { PolicyGuid = "guid-2" });
            // WaitFor is needed because the watcher picks up changes on its own timer, every half
            // second in the stub, not during the Registry call.
            Run.WaitFor(() => run.Value("DeploymentDetails", "GpoGUID") == "guid-2", "the new policy");
            run.Registry(PolicyKey, new { PolicyGuid = "guid-3" });
            Run.WaitFor(() => run.Value("DeploymentDetails", "GpoGUID") == "guid-3", "the changed policy");
            run.Registry(PolicyKey, null);
            // On removal the GUID becomes an empty string here, not null as in the half-hourly
            // workflow.
            Run.WaitFor(() => run.Value("DeploymentDetails", "GpoGUID") == "", "the removal");
        }
    }
}
