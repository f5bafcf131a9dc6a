/*
 * Contract for installing, updating and uninstalling the Appx package under an install directory,
 * exiting, and saving DeviceDetails.
 */
using Torritix.DordeTor.Client.DomainModel;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;

public interface IMspUtility
{
    void InstallAppx(bool isUpgrade, string installDir);
    void UpdateAppx(string installDir, string isUpgrade);
    void UnInstallAppx();
    void Exit();
    void UpdateAndSaveDeviceDetails(DeviceDetails deviceDetails);
}
