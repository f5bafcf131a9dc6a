namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    /// <summary>
    /// IWeeklyWorkflowJob
    /// </summary>
    public interface IWeeklyWorkflowJob
    {
        /// <summary>
        /// Intialization For WeeklyWorkflowJob
        /// </summary>
        void Intialization();
    }
}
