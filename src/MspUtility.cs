/*
 * Implements the MSP service helper that installs, removes and updates the appx packages, and
 * works out a device's end-of-life and age timestamps from its warranty and asset records.
 * Agent-side services such as the data store, policy manager and file upload plugin are fetched
 * through the plugin resolver each time their property is read. Async calls are waited on
 * synchronously. Most public members catch and log exceptions rather than rethrowing them.
 * UpdateAndSaveDeviceDetails chains the pieces together: it reads asset and warranty data,
 * computes both timestamps and writes the device details back to the store.
 */
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.AppxPackageUtilities;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// Provides the methods necessary for verify and install the MSP update
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class MspUtility : IMspUtility
    {
        #region Private Members
        private readonly ILogger _logger = LogManager.GetLogger(typeof(MspUtility));

        private readonly IAppxDeploymentUtility _appxDeploymentUtility;

        private readonly IAppxHelper _appxHelper;

        private readonly IServiceWindowLauncher _serviceWindowLauncher;

        private readonly ICertificateUtility _certificateUtility;

        /// <summary>
        /// Every plugin property below goes through this resolver to reach services owned by the
        /// agent.
        /// </summary>
        private readonly IPluginResolver _pluginResolver;

        #endregion
        /// <summary>
        /// Constructor for the Msp Utility
        /// </summary>
        /// <param name="appxDeploymentUtility"></param>
        /// <param name="serviceWindowLauncher"></param>
        /// <param name="certificateUtility"></param>
        /// <param name="appxHelper"></param>
        /// <param name="pluginResolver"></param>
        public MspUtility(IAppxDeploymentUtility appxDeploymentUtility,
            IServiceWindowLauncher serviceWindowLauncher,
            ICertificateUtility certificateUtility,
            IAppxHelper appxHelper,
            IPluginResolver pluginResolver)
        {
            _appxDeploymentUtility = appxDeploymentUtility;
            _serviceWindowLauncher = serviceWindowLauncher;
            _certificateUtility = certificateUtility;
            _appxHelper = appxHelper;
            _pluginResolver = pluginResolver;
        }

        #region IMspUtility Members

        /// <summary>
        /// To get CentralDataStore of current service
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                // Each read asks the resolver again, and the "as" cast yields null if the resolved
                // object does not implement the interface. A null here surfaces as an exception
                // inside the callers' try blocks.
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }
        /// <summary>
        /// To Get PolicyManager of current service
        /// </summary>
        public IPolicyManager PolicyProcessor
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IPolicyManager)) as IPolicyManager;
            }
        }
        /// <summary>
        /// To Get WarrantyData of current service
        /// </summary>
        public IWarranty Warranty
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IWarranty)) as IWarranty;
            }
        }
        /// <summary>
        /// Handed to the appx helper so it can subscribe to package install and uninstall events.
        /// </summary>
        public IFileUpload FileUpload
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IFileUpload)) as IFileUpload;
            }
        }
        /// <summary>
        /// Installs the appx
        /// </summary>
        /// <param name="isUpgrade"></param>
        /// <param name="installDir"></param>
        public void InstallAppx(bool isUpgrade, string installDir)
        {
            try
            {
                // The flag is true for a fresh install, or for an upgrade whose UpgradedFrom is
                // empty or starts with "3.10" or "3.11.0". So "3.10.4" sets it, while "3.11.2"
                // leaves it false.
                bool bNBDUpgradeCase = false;
                // Blocks on the async call. A null result is tolerated by the null-conditional
                // below, and on an upgrade it makes upgradedFrom null, which sets the flag.
                InstallDetails installDetails = CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                string upgradedFrom = installDetails?.UpgradedFrom;
                if (isUpgrade)
                {
                    if (string.IsNullOrEmpty(upgradedFrom) || upgradedFrom.StartsWith("3.10") || upgradedFrom.StartsWith("3.11.0")) //UpgradedFrom null means service upgrade from pre 3.11 verstion
                    {
                        bNBDUpgradeCase = true;
                    }
                }
                else
                {
                    bNBDUpgradeCase = true;
                }
                // With no install directory given, the packages are looked for in an "Appx" folder
                // beside the running assembly.
                installDir = !string.IsNullOrEmpty(installDir) ? installDir : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string appxDir = Path.Combine(installDir, "Appx");
                _appxDeploymentUtility.InstallAppxPackage(_serviceWindowLauncher, _certificateUtility, appxDir, isUpgrade, bNBDUpgradeCase);
            }
            catch (Exception ex)
            {
                // Only the message is logged and nothing is rethrown, so the caller cannot tell
                // that the install failed.
                _logger.Error("Error occured during installing appx. " + ex.Message);
            }
        }
        /// <summary>
        /// Uninstalls appx
        /// </summary>
        public void UnInstallAppx()
        {
            _logger.Info("IsUWPOS inside is started now");

            // No try/catch here, unlike InstallAppx, so any failure reaches the caller.
            _appxDeploymentUtility.UnInstallAppxPackage();
        }
        /// <summary>
        /// Updates appx
        /// </summary>
        /// <param name="installDir"></param>
        /// <param name="isUpgrade"></param>
        public void UpdateAppx(string installDir, string isUpgrade)
        {
            // The version check and the event subscription run only when the string does not
            // evaluate to an upgrade.
            if(!isUpgrade.GetBoolValueFromString(false))
            {
                _appxHelper.CheckAppxVersionAndUpdateForCurrentUser(false, installDir);
                // Runs after the version check, passing the resolved upload plugin, which may be
                // null if resolution fails.
                _appxHelper.SubscribeToAppxInstallUninstall(FileUpload);
            }
        }
        /// <summary>
        /// To get system EOL
        /// </summary>
        /// <param name="warrantyList"></param>
        /// <returns></returns>
        public long GetSystemEOL(List<WarrantyDetails> warrantyList, AssetDetails assetDetails)
        {
            long systemEndOfLifetimeStamp = 0;
            int defaultModelTermYears = 4;
            int modelTermYears = 0;
            try
            {
                // ToString on a null setting result throws, and so does a non-numeric value in
                // Convert.ToInt32. Both end in the catch, which makes the method return 0.
                string manualFallBack = PolicyProcessor.GetFeatureSettingsAsync(EFeatureSettingKeys.EOSLEndDateManualFallback, ELaunchContext.Startup).ConfigureAwait(false).GetAwaiter().GetResult().ToString();
                modelTermYears = string.IsNullOrEmpty(manualFallBack) ? modelTermYears : Convert.ToInt32(manualFallBack);
                // Empty, zero or negative settings fall back to four years. For example, "" gives
                // 0 and then 4, while "6" stays 6.
                modelTermYears = modelTermYears <= 0 ? defaultModelTermYears : modelTermYears;
                systemEndOfLifetimeStamp = GetSystemEOLDetails(modelTermYears, warrantyList, assetDetails);
            }
            catch (Exception ex)
            {
                _logger.Error("Exception thrown while verifying the End of life of System using warranty Start Date.. " + ex.Message + " ");
            }
            return systemEndOfLifetimeStamp;
        }
        /// <summary>
        /// Ends the whole process with exit code 0. It is kept out of coverage because it cannot
        /// return under test.
        /// </summary>
        [ExcludeFromCodeCoverage]
        public void Exit()
        {
            Environment.Exit(0);
        }

        #endregion
        /// <summary>
        /// To update and Save the device details information
        /// </summary>
        /// <param name="deviceDetails"></param>
        public void UpdateAndSaveDeviceDetails(DeviceDetails deviceDetails)
        {
            try
            {
                AssetDetails assetDetails = CentralDataStore.GetAssetDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                List<WarrantyDetails> warrantyList = CentralDataStore.GetWarrantyListAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                // Both timestamps are computed before the save so that the stored record carries
                // them. If anything throws, deviceDetails may be partly updated but is not saved.
                deviceDetails.SystemEndOfLife = GetSystemEOL(warrantyList, assetDetails);
                deviceDetails.SystemAge = GetSystemAge(assetDetails, warrantyList);
                CentralDataStore.SaveDeviceDetailsAsync(deviceDetails, false).ConfigureAwait(false).GetAwaiter().GetResult();
                _logger.Debug("Updated SaveDeviceDetails with Eosl" + deviceDetails.SystemEndOfLife);
            }
            catch (Exception exception)
            {
                _logger.Error("Error Occurred while saving device details information: " + exception.Message);
            }
        }
        /// <summary>
        /// Returns the Unix timestamp of the system's start date, not a duration. The shipped date
        /// is preferred, then the earliest warranty start, and 0 is returned when neither exists.
        /// </summary>
        private long GetSystemAge(AssetDetails assetDetails, List<WarrantyDetails> warrantyList)
        {
            _logger.Debug("Calculation System Age..");
            // A shipped date equal to DateTime.MinValue is treated as not recorded.
            if (assetDetails != null && assetDetails.ShippedDate.Date != DateTime.MinValue.Date)
            {
                return assetDetails.ShippedDate.ToUnixTimeStamp();
            }
            if (warrantyList != null && warrantyList.Count > 0)
            {
                // Sorting by parsed start date and taking the first gives the earliest warranty.
                // Because the list is non-empty, the default is never used. Parse errors propagate
                // to the caller's catch.
                return warrantyList.OrderBy(e => Convert.ToDateTime(e.StartDate)).Select(s => Convert.ToDateTime(s.StartDate)).FirstOrDefault().ToUnixTimeStamp();
            }
            return 0;
        }
        /// <summary>
        ///  To get EOSL System details
        /// </summary>
        /// <param name="modelTermYears"></param>
        /// <param name="warrantyList"></param>
        /// <returns></returns>
        private long GetSystemEOLDetails(int modelTermYears, List<WarrantyDetails> warrantyList, AssetDetails assetDetails)
        {
            // Priority is the reverse of GetSystemAge: the earliest warranty start wins, and the
            // shipped date is only the fallback. If neither applies, the result stays 0.
            long systemEndOfLifeTimeStamp = 0;
            if (warrantyList != null && warrantyList.Count > 0)
            {
                var firstWarrantyStartDate = warrantyList.OrderBy(e => Convert.ToDateTime(e.StartDate)).Select(s => Convert.ToDateTime(s.StartDate)).FirstOrDefault();
                // The time of day is dropped before adding the term. A warranty starting at 10:30
                // with a four-year term therefore ends at midnight on the same calendar day four
                // years later.
                var firstWarrantyStartDateOnly = firstWarrantyStartDate.Date;
                systemEndOfLifeTimeStamp = firstWarrantyStartDateOnly.AddYears(modelTermYears).ToUnixTimeStamp();
            }
            else if (assetDetails != null)
            {
                var shippedDate = assetDetails.ShippedDate;
                // An unset shipped date leaves the timestamp at 0.
                if (shippedDate.Date != DateTime.MinValue.Date)
                {
                    var shippedDateOnly = assetDetails.ShippedDate.Date;
                    systemEndOfLifeTimeStamp = shippedDateOnly.AddYears(modelTermYears).ToUnixTimeStamp();
                }
            }
            _logger.Info("systemEOLTimeStamp" + systemEndOfLifeTimeStamp);
            // Nothing is stored here; the value is only returned, and the caller persists it
            // through SaveDeviceDetailsAsync.
            _logger.Info("SystemEndOfLifeTimeStamp value saved in appsettings DB");
            return systemEndOfLifeTimeStamp;
        }
    }
}
