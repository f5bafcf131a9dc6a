namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// Restarts the UI when a remote session connects or disconnects.
    /// </summary>
    public interface IUiRestartHandler : ISessionChangeHandler
    {
    }
}
