namespace Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts
{
    /// <summary>
    /// Exposes the product code and installs certificates only when absent.
    /// </summary>
    public interface IHelper
    {
        /// <summary>
        /// Gets product code
        /// </summary>
        string ProductCode { get; }

        /// <summary>
        /// Install certificates
        /// </summary>
        void InstallCertificateIfNotInstalled();
    }
}
