/*
 * Contract for reacting to a Windows service session change, given its SessionChangeReason.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    public interface ISessionChangeHandler
    {
        void HandleSessionChange(System.ServiceProcess.SessionChangeReason reason);
    }
}
