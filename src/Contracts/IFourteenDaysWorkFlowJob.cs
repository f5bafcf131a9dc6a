namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    /// <summary>
    /// IFourteenDaysWorkFlowJob
    /// </summary>
    public interface IFourteenDaysWorkFlowJob
    {
        /// <summary>
        /// Intialization
        /// </summary>
        void Intialization();
    }
}
