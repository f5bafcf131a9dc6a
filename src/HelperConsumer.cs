/*
 * Consumer implementation of IHelper, registered for every sub-client type other than TorritixMsp;
 * it exposes its own product code, and its certificate step does nothing.
 */
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.Utilities;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// Contains methods specific to Consumer devices.
    /// </summary>
    public class HelperConsumer : IHelper
    {
        public string ProductCode => "{B0DDB66E-BAB8-4DAC-A438-57433A0514C8}";

        public HelperConsumer()
        {
        }

        public void InstallCertificateIfNotInstalled()
        {
        }
    }
}
