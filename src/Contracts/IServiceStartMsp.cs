/*
 * Contract for service start work: an Initialization call paired with OnStop.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;

public interface IServiceStartMsp
{
    void Initialization();
    void OnStop();
}
