namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    /// <summary>
    /// HalfHourlyGroupPolicyCheckWorkflowJob
    /// </summary>
    public interface IHalfHourlyGroupPolicyCheckWorkflowJob
    {
        /// <summary>
        /// Initialization
        /// </summary>
        void Initialization();
    }
}
