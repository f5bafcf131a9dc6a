/*
 * Contract for starting an automatic upgrade, driven by an EProcessArgument value.
 */
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;

public interface IAutoUpgrade
{
    void InitiateAutoUpgrade(EProcessArgument processArgument);
}
