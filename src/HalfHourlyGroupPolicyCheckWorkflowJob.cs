/*
 * A scheduled job that re-runs the group policy check: each Initialization passes the fixed
 * deployment policy key to the GPO handler. Errors are not caught here, so anything the handler
 * throws reaches the caller.
 */
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using System.Runtime.Versioning;
using System.Diagnostics.CodeAnalysis;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    [SupportedOSPlatform("windows")]
    public class HalfHourlyGroupPolicyCheckWorkflowJob : IHalfHourlyGroupPolicyCheckWorkflowJob
    {
        private readonly IGpoHandler _gpoHandler;

        public HalfHourlyGroupPolicyCheckWorkflowJob(IGpoHandler gpoHandler)
        {
            _gpoHandler = gpoHandler;
        }

        public void Initialization()
        {
            _gpoHandler.ManageGroupPolicyRegistryChanges("SOFTWARE\\\\Policies\\\\Torritix\\\\DordeTorAgent\\\\Deployment");
        }
    }
}
