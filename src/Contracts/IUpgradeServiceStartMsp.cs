/*
 * Contract for service start work after an upgrade, entered through Intialization.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    public interface IUpgradeServiceStartMsp
    {
        void Intialization();
    }
}
