namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    /// <summary>
    /// The interface the plugin publishes to the agent.
    /// </summary>
    public interface IServiceConfigurationMsp
    {
        /// <summary>
        /// Returns true once the service start run by OnStartPlugin has finished.
        /// </summary>
        Task<bool> IsServiceStartCompleteAsync();
    }
}
