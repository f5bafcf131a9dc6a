namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    /// <summary>
    /// IHalfHour
    /// </summary>
    public interface IHalfhourWorkflowJob
    {
        /// <summary>
        /// Intialization
        /// </summary>
        void Intialization();
    }
}
