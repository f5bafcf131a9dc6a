namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// Refreshes the RDP session info when a remote session connects.
    /// </summary>
    public interface IRdpSessionRefreshHandler : ISessionChangeHandler
    {
    }
}
