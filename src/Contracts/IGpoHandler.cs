/*
 * Handles group policy registry changes and sets up a watcher for a key, reporting success as
 * bool.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    public interface IGpoHandler
    {
        void ManageGroupPolicyRegistryChanges(string groupPolicyRegistryKey);
        bool SetUpRegistryWatcherForGroupPolicyChanges(string groupPolicyRegistryKey);
    }
}
