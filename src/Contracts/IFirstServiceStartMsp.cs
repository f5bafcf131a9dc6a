/*
 * Contract for work done on the first service start, run through Intialization.
 */
namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;

public interface IFirstServiceStartMsp
{
    void Intialization();
}
