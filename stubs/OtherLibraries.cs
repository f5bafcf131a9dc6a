// Stand-ins for the maker's smaller libraries: security helper (certificates, asymmetric key files), system
// information (device details from the registry file's BIOS key, RDP session), app-package utilities,
// auto-update (hash-DB download) and the diagnostics helper (result files, the sysinfo patch and delta
// through JsonDiffPatch.Net, unloading the diagnostics agent). Calls that Windows would carry out are logged.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using JsonDiffPatchDotNet;
using Newtonsoft.Json.Linq;
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;

namespace Torritix.DordeTor.Client.SecurityHelper
{
    public interface ICertificateUtility
    {
        bool ValidateFileCertificate(string filePath, List<string> signerNames);
    }

    public class CertificateUtility : ICertificateUtility
    {
        public static bool CanSkipRevocationCheck { get; set; }

        /// <summary>True when the file's Authenticode signer names one of the given signers; false where that cannot be read.</summary>
        public bool ValidateFileCertificate(string filePath, List<string> signerNames)
        {
            try
            {
#pragma warning disable SYSLIB0057
                string subject = X509Certificate.CreateFromSignedFile(filePath).Subject;
#pragma warning restore SYSLIB0057
                return signerNames.Any(name => subject.Contains(name, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                LogManager.LogCall(this, nameof(ValidateFileCertificate), filePath, ex.Message);
                return false;
            }
        }
    }

    public interface ICertificateUtilityExtn
    {
        bool InstallTorritixCertificate();
        void GenerateAsymmetricData(string programDataDir);
    }

    public class CertificateUtilityExtn : ICertificateUtilityExtn
    {
        public const string PublicKeyFile = "AsymmetricPublicKey.pem";
        public const string PrivateKeyFile = "AsymmetricPrivateKey.pem";

        /// <summary>The certificate install is only logged.</summary>
        public bool InstallTorritixCertificate()
        {
            LogManager.LogCall(this, nameof(InstallTorritixCertificate));
            return true;
        }

        /// <summary>Writes a new RSA key pair into the folder when either key file is missing.</summary>
        public void GenerateAsymmetricData(string programDataDir)
        {
            string publicKeyPath = Path.Combine(programDataDir, PublicKeyFile);
            string privateKeyPath = Path.Combine(programDataDir, PrivateKeyFile);
            if (File.Exists(publicKeyPath) && File.Exists(privateKeyPath))
            {
                return;
            }
            using RSA rsa = RSA.Create(2048);
            File.WriteAllText(privateKeyPath, rsa.ExportRSAPrivateKeyPem());
            File.WriteAllText(publicKeyPath, rsa.ExportRSAPublicKeyPem());
            LogManager.LogCall(this, nameof(GenerateAsymmetricData), programDataDir);
        }
    }

    /// <summary>Only registered.</summary>
    public interface IEncryptionDecryption
    {
    }

    /// <summary>Only registered.</summary>
    public class EncryptionDecryption : IEncryptionDecryption
    {
    }
}

namespace Torritix.DordeTor.Client.SystemInformation.Interfaces
{
    public interface IDeviceDetailsProvider
    {
        DeviceDetails GetDeviceDetails();
    }

    /// <summary>
    /// The current service tag and model: SystemSerialNumber and SystemProductName of the registry file's BIOS key;
    /// without that key, this machine's name is the serial number.
    /// </summary>
    public class WindowsDeviceDetailsProvider : IDeviceDetailsProvider
    {
        public const string BiosKey = @"HARDWARE\DESCRIPTION\System\BIOS";

        public DeviceDetails GetDeviceDetails()
        {
            var bios = RegistryFile.ReadKey(BiosKey);
            return bios == null
                ? new DeviceDetails { ServiceTag = Environment.MachineName }
                : new DeviceDetails { ServiceTag = bios.GetValueOrDefault("SystemSerialNumber"), Model = bios.GetValueOrDefault("SystemProductName") };
        }
    }
}

namespace Torritix.DordeTor.Client.SystemInformation.RDP
{
    public interface IRdpSessionUtility
    {
        void GetSessionInfo(bool refresh);
    }

    /// <summary>The RDP session refresh is only logged.</summary>
    public class RdpSessionUtility : IRdpSessionUtility
    {
        public void GetSessionInfo(bool refresh) => LogManager.LogCall(this, nameof(GetSessionInfo), refresh);
    }
}

namespace Torritix.DordeTor.Client.AppxPackageUtilities
{
    public interface IAppxDeploymentUtility
    {
        void InstallAppxPackage(IServiceWindowLauncher serviceWindowLauncher, ICertificateUtility certificateUtility, string appxDirectory, bool isUpgrade, bool isNbdUpgrade);
        void UnInstallAppxPackage();
    }

    /// <summary>App-package install and removal are only logged.</summary>
    public class AppxDeploymentUtility : IAppxDeploymentUtility
    {
        public void InstallAppxPackage(IServiceWindowLauncher serviceWindowLauncher, ICertificateUtility certificateUtility, string appxDirectory, bool isUpgrade, bool isNbdUpgrade) =>
            LogManager.LogCall(this, nameof(InstallAppxPackage), appxDirectory, isUpgrade, isNbdUpgrade);

        public void UnInstallAppxPackage() => LogManager.LogCall(this, nameof(UnInstallAppxPackage));
    }

    public interface IAppxHelper
    {
        void CheckAppxVersionAndUpdateForCurrentUser(bool isUpgrade, string installDirectory);
        void SubscribeToAppxInstallUninstall(IFileUpload fileUpload);
    }

    /// <summary>App-package update is only logged.</summary>
    public class AppxHelper : IAppxHelper
    {
        public void CheckAppxVersionAndUpdateForCurrentUser(bool isUpgrade, string installDirectory) =>
            LogManager.LogCall(this, nameof(CheckAppxVersionAndUpdateForCurrentUser), isUpgrade, installDirectory);

        public void SubscribeToAppxInstallUninstall(IFileUpload fileUpload) => LogManager.LogCall(this, nameof(SubscribeToAppxInstallUninstall));
    }
}

namespace Torritix.DordeTor.Client.AutoUpdateUtilities
{
    public static class AutoUpdateConstants
    {
        public const string FtpServerPath = "https://downloads.torritix.example/";
    }

    public interface IAutoUpdate
    {
        void DownloadHashDb(string downloadUrl, IWebProxy proxy);
    }

    /// <summary>The hash-DB download is only logged.</summary>
    public class AutoUpdate : IAutoUpdate
    {
        public void DownloadHashDb(string downloadUrl, IWebProxy proxy) => LogManager.LogCall(this, nameof(DownloadHashDb), downloadUrl, proxy);
    }
}

namespace Torritix.DordeTor.Client.DiagsHelper
{
    public static class DiagnosticUtility
    {
        public const string FullSysInfoFolder = "FullSysInfo";

        /// <summary>A result file in the FullSysInfo folder; for SysInfoBase the newest full_sysinfo_base* file, else the plain name.</summary>
        public static string GetHwDiagResultsFilePath(string programDataDir, EHwDiagFileType fileType)
        {
            string folder = Path.Combine(programDataDir, FullSysInfoFolder);
            return Path.Combine(folder, fileType switch
            {
                EHwDiagFileType.SysInfo => "full_sysinfo.json",
                EHwDiagFileType.SysInfoResponse => "full_sysinfo_response.json",
                EHwDiagFileType.DeltaSysInfo => "delta_sysinfo.json",
                _ => Directory.Exists(folder)
                    ? new DirectoryInfo(folder).GetFiles("full_sysinfo_base*").OrderByDescending(f => f.LastWriteTime).FirstOrDefault()?.Name ?? "full_sysinfo_base.json"
                    : "full_sysinfo_base.json"
            });
        }

        /// <summary>Writes the patch from the base to the generated inventory; false when either is not valid JSON.</summary>
        public static bool CreatePatchFullSysInfo(string basePath, string generatedPath, string patchPath)
        {
            try
            {
                JToken patch = new JsonDiffPatch().Diff(JToken.Parse(File.ReadAllText(basePath)), JToken.Parse(File.ReadAllText(generatedPath)));
                File.WriteAllText(patchPath, (patch ?? new JObject()).ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Writes the base with the patch applied; false when either cannot be read.</summary>
        public static bool CreateDeltaFullSysInfo(string patchPath, string basePath, string deltaPath)
        {
            try
            {
                JToken delta = new JsonDiffPatch().Patch(JToken.Parse(File.ReadAllText(basePath)), JToken.Parse(File.ReadAllText(patchPath)));
                File.WriteAllText(deltaPath, delta.ToString());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public interface ITerminateAgents
    {
        bool IsAgentAvailableForRequestedSource(IAgent agent, EServiceType serviceType, Type pluginType);
        void UnLoadPluginsAndTerminateSubAgents(IAgent agent, EServiceType serviceType, int terminateCount);
    }

    /// <summary>Unloads the agent's external plug-ins of a service type.</summary>
    public class TerminateAgents : ITerminateAgents
    {
        public bool IsAgentAvailableForRequestedSource(IAgent agent, EServiceType serviceType, Type pluginType) =>
            (agent as AgentStandIn)?.IsExternalPluginLoaded(pluginType, serviceType) == true;

        public void UnLoadPluginsAndTerminateSubAgents(IAgent agent, EServiceType serviceType, int terminateCount) =>
            (agent as AgentStandIn)?.UnloadExternalPlugins(serviceType);
    }
}
