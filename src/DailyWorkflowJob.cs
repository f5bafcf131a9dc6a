/*
 * Runs a daily job that checks installed antivirus products through a native DLL, stores what
 * changed and then refreshes device details. The DLL is only queried when a stored app setting and
 * the antivirus feature state both allow it. Intialization calls GetAntiVirusSummaryInformation.
 * That method calls GetAVInformationFromMcAfeeAPI, which checks the DLL's certificate before each
 * native call, and SaveAntiVirusProductList parses the returned XML. When a product name matches
 * the vendor substring, a second native query fetches subscription details.
 * CompareObjectsforMatching compares JSON against the stored copy to decide what to save. The
 * dppAntiVirusDataChanged field is reset at the start of each successful summary pass and set by
 * either comparison, so one upload follows whenever anything changed. The native result code also
 * rewrites the gating setting, so after a failing call later runs skip the DLL until that setting
 * reads true again.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.DomainModel.TorritixPrivacyProtect;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.SystemInformation.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Xml;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    /// <summary>
    /// Declares the class Windows-only for platform-compatibility analysis; its native imports and
    /// BSTR handling assume Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class DailyWorkflowJob : IDailyWorkflowJob
    {
        #region Private Members

        /// <summary>
        /// _logger member to log
        /// </summary>
        private readonly ILogger _logger = LogManager.GetLogger(typeof(DailyWorkflowJob));
        
        /// <summary>
        /// Check if AntiVirus data has changed or not
        /// </summary>
        private bool dppAntiVirusDataChanged = false;
        
        /// <summary>
        /// To User for checking hresult values with api return values
        /// </summary>
        private readonly long S_OK = 0x00000000;
        /// <summary>
        /// The L suffix makes this a positive 64-bit value, so it equals a native Int64 result only
        /// when that result holds these 32 bits zero-extended; GetAntiVirusSummaryInformation
        /// treats it like S_OK when writing the compatibility setting.
        /// </summary>
        private readonly long E_OUTOFMEMORY = 0x8007000EL;

        /// <summary>
        /// Resolves dll's.
        /// </summary>
        private readonly IPluginResolver _pluginResolver;

        /// <summary>
        /// Provides the device details.
        /// </summary>
        private readonly IDeviceDetailsProvider _deviceDetailsProvider;
        /// <summary>
        /// MSP utility methods.
        /// </summary>
        private readonly IMspUtility _mspUtility;

        /// <summary>
        /// Both imports use cdecl and bind the DLL by file name when first called; each returns an
        /// Int64 status compared with the HRESULT constants above and writes a BSTR pointer that
        /// GetAVInformationFromMcAfeeAPI reads with PtrToStringBSTR and frees with FreeBSTR.
        /// </summary>
        [DllImport("McSysSecCheck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern Int64 GetSummaryProtectionStatus(out IntPtr ptrAV);

        [DllImport("McSysSecCheck.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private static extern Int64 GetMcAfeeProtectionStatus(out IntPtr mcAfeePtrData);

        private ICertificateUtility CertificateUtility { get; set; }

        /// <summary>
        /// Each access asks the resolver again; the as cast yields null when the resolved plugin
        /// doesn't implement the interface.
        /// </summary>
        public ICentralDataStore CentralDataStore
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(ICentralDataStore)) as ICentralDataStore;
            }
        }

        /// <summary>
        /// Resolved per access like CentralDataStore; a null result fails at GetFeatureStateAsync,
        /// inside the caller's catch block.
        /// </summary>
        public IPolicyManager PolicyProcessor
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IPolicyManager)) as IPolicyManager;
            }
        }
        public IFileUpload FileUpload
        {
            get
            {
                return _pluginResolver.GetInternalPlugin(ServiceConfigurationMsp.Agent, typeof(IFileUpload)) as IFileUpload;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// constructor of DailyWorkflowJob
        /// </summary>
        public DailyWorkflowJob(IPluginResolver pluginResolver,
            ICertificateUtility certificateUtility, IDeviceDetailsProvider deviceDetailsProvider, IMspUtility mspUtility)
        {
            _pluginResolver = pluginResolver;
            CertificateUtility = certificateUtility;
            _deviceDetailsProvider = deviceDetailsProvider;
            _mspUtility = mspUtility;  
        }

        /// <summary>
        /// Runs the antivirus pass before saving device details; because
        /// GetAntiVirusSummaryInformation catches errors raised inside it, device details are still
        /// updated when that pass fails.
        /// </summary>
        public void Intialization(IAgent agent)
        {
            _logger.Debug($"Daily workflow job trigered");

            GetAntiVirusSummaryInformation(PolicyProcessor);
            _mspUtility.UpdateAndSaveDeviceDetails(_deviceDetailsProvider.GetDeviceDetails());
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Brings the Anti Virus and security status.
        /// </summary>
        /// <param name="policyProcessor">Retrieve current state of feature.</param>
        private void GetAntiVirusSummaryInformation(IPolicyManager policyProcessor)
        {
            try
            {
                // Each async call is blocked on synchronously; ConfigureAwait(false) keeps the
                // continuation off the caller's synchronization context.
                bool dppAvFeatureState = policyProcessor.GetFeatureStateAsync(EFeatureName.TorritixAntiVirus).ConfigureAwait(false).GetAwaiter().GetResult();
                // A missing or unparsable value leaves the flag false (null or "yes" both give
                // false), and the native DLL is then not queried.
                _ = bool.TryParse(CentralDataStore.GetAppSettingsValueAsync(EAppSetting.IsOnlyDPPAvailableOnSystem).ConfigureAwait(false).GetAwaiter().GetResult(), out bool isOnlyDPPAvailableOnSystem);
                // Both must hold; the values logged further down are the ones read here, not the
                // setting rewritten inside this branch.
                if (isOnlyDPPAvailableOnSystem && dppAvFeatureState)
                {
                    Tuple<string, long> installedAntiVirusInfoTuple = GetAVInformationFromMcAfeeAPI("AVSummary");
                    // The product list is handled before the result code is checked;
                    // SaveAntiVirusProductList itself ignores any result other than S_OK.
                    SaveAntiVirusProductList(installedAntiVirusInfoTuple);
                    // Worked case: S_OK (0) or E_OUTOFMEMORY keep the setting "true", while the -1
                    // returned when the signature check fails or the call throws writes "false",
                    // so the guard above skips the DLL on later runs.
                    if (installedAntiVirusInfoTuple.Item2 == S_OK || installedAntiVirusInfoTuple.Item2 == E_OUTOFMEMORY)
                    {
                        //Both conditions for making system compatible is still valid in case of output container size diff then true.
                        CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsOnlyDPPAvailableOnSystem, "true").ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                    else
                    {
                        //Not compatble
                        CentralDataStore.SaveAppSettingValueAsync(EAppSetting.IsOnlyDPPAvailableOnSystem, "false").ConfigureAwait(false).GetAwaiter().GetResult();
                    }
                }
                _logger.Debug($"Last DPP security api check from dll with value is: {isOnlyDPPAvailableOnSystem} And Is Torritix Privacy Protect Enabled: {dppAvFeatureState} ");
            }
            catch (XmlException exp)
            {
                // XmlException reaches here from LoadXml in SaveAntiVirusProductList, which has no
                // handler of its own; the compatibility setting is then left as it was.
                _logger.Error($"Exception occurred while xml parsing at Get AntiVirus Summary Information : {exp.Message}");
            }
            catch (Exception ex)
            {
                _logger.Error($"Error Occurred while checking antivirus in Get AntiVirus Summary Information: {ex.Message}");

            }
        }

        /// <summary>
        /// Fetches the McAfee activated AntiVirus information
        /// </summary>
        private McAfeeSubscriptionModel GetMcAfeeAntiVirusInformation(out long mcAfeeApiReturnValue)
        {
            McAfeeSubscriptionModel mcAfeeSubscriptionModels = null;
            // -1 stays as the result when an exception escapes before the native result is read.
            mcAfeeApiReturnValue = -1;           
            try
            {
                _logger.Debug($"GetMcAfeeAntiVirusInformation started.");
                Tuple<string, long> mcAfeeSubscriptionTuple = GetAVInformationFromMcAfeeAPI("McAfeeDetails");
                mcAfeeApiReturnValue = mcAfeeSubscriptionTuple.Item2;
                // Only S_OK output is parsed; any other code returns null, which
                // SavingMcAfeeSubscriptionModels then ignores.
                if (mcAfeeApiReturnValue == S_OK)
                {
                    // A null XmlResolver stops the document from fetching external DTDs or
                    // entities while loading.
                    XmlDocument xmlDocument = new XmlDocument() { XmlResolver = null };
                    xmlDocument.LoadXml(mcAfeeSubscriptionTuple.Item1);
                    mcAfeeSubscriptionModels = ExtractXmlData(xmlDocument);
                }
            }
            catch (XmlException exp)
            {
                // Only XmlException is caught; other exceptions from ExtractXmlData propagate
                // through SaveAntiVirusProductList to GetAntiVirusSummaryInformation, skipping the
                // rest of that pass.
                _logger.Error($"Exception occurred while xml parsing at GetMcAfeeAntiVirusInformation : {exp.Message}");
            }
            return mcAfeeSubscriptionModels;
        }

        /// <summary>
        /// Reads only the grandchildren of the root element, e.g.
        /// &lt;root&gt;&lt;group&gt;&lt;packagedetails .../&gt;&lt;/group&gt;&lt;/root&gt;;
        /// elements directly under the root contribute only through their children.
        /// </summary>
        private static McAfeeSubscriptionModel ExtractXmlData(XmlDocument xmlDocument)
        {
            McAfeeSubscriptionModel mcAfeeSubscriptionModels = null;
            foreach (XmlNode root in xmlDocument.DocumentElement.ChildNodes)
            {
                foreach (XmlNode product in root.ChildNodes)
                {
                    // The model is created on the first grandchild of any name, so a document with
                    // no grandchildren returns null, while one holding only unrecognised elements
                    // returns an empty model.
                    mcAfeeSubscriptionModels ??= new();
                    // Element and attribute names match case-sensitively; a repeated element
                    // overwrites values from an earlier one, and a missing attribute yields an
                    // empty string.
                    if (product.Name == "packagedetails")
                    {
                        mcAfeeSubscriptionModels.ProductSuitName = GetXmlAttributeValue(product.Attributes["product-suite-name"]);
                        mcAfeeSubscriptionModels.LocalizedProductSuitName = GetXmlAttributeValue(product.Attributes["Localized-product-suite-name"]);
                        mcAfeeSubscriptionModels.PackageId = GetXmlAttributeValue(product.Attributes["package-Id"]);
                        mcAfeeSubscriptionModels.ReleaseVersion = GetXmlAttributeValue(product.Attributes["Release-Version"]);
                        mcAfeeSubscriptionModels.Rcode = GetXmlAttributeValue(product.Attributes["rcode"]);
                        mcAfeeSubscriptionModels.Affid = GetXmlAttributeValue(product.Attributes["Affid"]);
                        mcAfeeSubscriptionModels.Culture = GetXmlAttributeValue(product.Attributes["culture"]);
                        mcAfeeSubscriptionModels.LCID = GetXmlAttributeValue(product.Attributes["LCID"]);
                    }
                    if (product.Name == "registrationdetails")
                    {
                        mcAfeeSubscriptionModels.ProductRegistrationStatus = GetXmlAttributeValue(product.Attributes["registration-complete-status"]);
                    }
                    if (product.Name == "expirydetails")
                    {
                        // Only the literal "1" counts as true; see GetXmlAttributeBoolValue.
                        mcAfeeSubscriptionModels.IsTrialVersion = GetXmlAttributeBoolValue(product.Attributes["trial"]);
                        mcAfeeSubscriptionModels.IsExpired = GetXmlAttributeBoolValue(product.Attributes["expired"]);
                        // Day counts stay as strings; nothing here parses them as numbers.
                        mcAfeeSubscriptionModels.ExpiredSince = GetXmlAttributeValue(product.Attributes["days-since-expiry"]);
                        mcAfeeSubscriptionModels.ProductExpiryDays = GetXmlAttributeValue(product.Attributes["days-left"]);
                    }
                }
            }
            return mcAfeeSubscriptionModels;
        }

        /// <summary>
        /// Retrieves AntiVirus Summary Information from McAfee DLL Api.
        /// </summary>
        private Tuple<string, long> GetAVInformationFromMcAfeeAPI(string apiName)
        {
            // These defaults are what the caller receives when the signature check fails or an
            // exception occurs: an empty string and -1.
            string detailsXml = string.Empty;
            long mcafeeProtectionCoreApiReturnValue = -1; 
            // The pointer starts as an allocated empty BSTR, so PtrToStringBSTR and FreeBSTR still
            // get a valid value when an unknown apiName skips both native calls.
            IntPtr mcafeeFeatureStatus = Marshal.StringToBSTR(string.Empty);
            try
            {
                _logger.Debug($"GetAVInformationFromMcAfeeAPI method started");
                // The check runs on every call, so a pass that makes both queries validates the
                // file twice.
                if (ValidateMcAfeeDllSignature())
                {
                    _logger.Debug("Before executing the DPP API");
                    // apiName selects the native function; String.Equals here is ordinal and
                    // case-sensitive.
                    if (apiName.Equals("AVSummary"))
                    {
                        _logger.Debug("Executing the GetSummaryProtectionStatus DPP API");
                        mcafeeProtectionCoreApiReturnValue = GetSummaryProtectionStatus(out mcafeeFeatureStatus);
                    }
                    else if (apiName.Equals("McAfeeDetails"))
                    {
                        _logger.Debug("Executing the GetDPPAntiVirusProtectionStatus DPP API");
                        mcafeeProtectionCoreApiReturnValue = GetMcAfeeProtectionStatus(out mcafeeFeatureStatus);
                    }
                    // Copies the BSTR into a managed string before finally frees it.
                    detailsXml = Marshal.PtrToStringBSTR(mcafeeFeatureStatus);
                    _logger.Debug($"Execution of DPP api is completed with return value : {mcafeeProtectionCoreApiReturnValue}");
                }
            }
            catch (Exception exp)
            {
                _logger.Error($"Exception occurred while retrieving the antivirus information from DPP api : {exp.Message}");
            }
            finally
            {
                // Runs on every path, including failures and skipped calls, freeing whichever BSTR
                // the pointer holds at that point.
                Marshal.FreeBSTR(mcafeeFeatureStatus);
            }
            return Tuple.Create<string, long>(detailsXml, mcafeeProtectionCoreApiReturnValue);
        }
        /// <summary>
        /// Validate McAfee Security Dll Signature.
        /// </summary>
        /// <returns>Return true is dll signature is valid.</returns>
        private bool ValidateMcAfeeDllSignature()
        {
            bool isMcAfeeSecurityDllSignatureVerified = false;
            // Joins InstallBinDir from the stored install details with the DLL file name; an
            // exception here reaches GetAVInformationFromMcAfeeAPI, which logs it and returns -1.
            string mcAfeeSecurityDllFilePath = Path.Combine(CentralDataStore.GetInstallDetailsAsync().ConfigureAwait(false).GetAwaiter().GetResult().InstallBinDir, "McSysSecCheck.dll");
            if (File.Exists(mcAfeeSecurityDllFilePath))
            {
                // The file counts as verified only when ValidateFileCertificate returns true for
                // this list of two signer names.
                if (CertificateUtility.ValidateFileCertificate(mcAfeeSecurityDllFilePath, new List<string> { "McAfee, Inc.", "Torritix Inc" }))
                {
                    _logger.Debug($"DPP Security Dll signature Verification is completed");
                    isMcAfeeSecurityDllSignatureVerified = true;
                }
                else
                {
                    _logger.Debug($"DPP Security Dll signature can't be verified");
                }
            }
            else
            {
                _logger.Debug($"File doesn't exists in the specified path for DPP Security Dll");
            }
            return isMcAfeeSecurityDllSignatureVerified;
        }
        /// <summary>
        /// Compares the incoming model values from api with model in ST Side.
        /// </summary>
        /// <param name="aVDetailsModelsFromApi">Anti Virus Model from API</param>
        /// <param name="apiType">Anti Virus API Type</param>
        /// <returns>True if the stored data differs from the API data.</returns>
        private bool CompareObjectsforMatching<T>(T aVDetailsModelsFromApi, string apiType)
        {
            bool isModelChanged = false;
            try
            {
                _logger.Debug($"CompareObjectsforMatching method started.");
                // dynamic lets the two stored shapes, one subscription model or a product list,
                // share one comparison; an apiType matching neither leaves it null, which counts
                // as changed.
                dynamic dataFromDb = null;  
                if (apiType.Equals("McAfeeDetails"))
                {
                    dataFromDb = CentralDataStore.GetMcAfeeAntiVirusInstalledDataAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }
                else if (apiType.Equals("AVSummary"))
                {
                    dataFromDb = CentralDataStore.GetAllAntiVirusInstalledInformationAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // When nothing is stored yet, the data counts as changed, so the first result is
                // saved and uploaded.
                if (aVDetailsModelsFromApi != null)
                {
                    // Equality is by serialized JSON text, so property order and every serialized
                    // value count; e.g. the same products stored in a different order than the API
                    // returned compare as changed.
                    var jsonModel = JsonSerializer.Serialize(aVDetailsModelsFromApi);
                    string jsonDbModel = dataFromDb == null ? null : JsonSerializer.Serialize(dataFromDb);
                    if (jsonModel != jsonDbModel)
                    {
                        // Sets the instance flag as well as the return value, so
                        // SaveAntiVirusProductList learns of a change from either comparison.
                        dppAntiVirusDataChanged = isModelChanged = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the comparison reports no change, so nothing is saved and the flag is
                // left as it was.
                _logger.Error($"Exception thrown while comparing objects CompareObjectsforMatching :{ex.Message}");
            }
            return isModelChanged;
        }

        /// <summary>
        /// Stores the McAfee SubscriptionModels 
        /// </summary>
        private void SavingMcAfeeSubscriptionModels(McAfeeSubscriptionModel mcAfeeSubscriptionModels, long mcAfeeApiReturnValue)
        {
            try
            {
                _logger.Debug($"savingMcAfeeSubscriptionModels method started.");
                // && short-circuits, so the comparison and its effect on the change flag only
                // happen for a non-null model with an S_OK result.
                if (mcAfeeSubscriptionModels != null && mcAfeeApiReturnValue == S_OK && CompareObjectsforMatching(mcAfeeSubscriptionModels, "McAfeeDetails"))
                {
                    CentralDataStore.SaveMcAfeeSubscriptionInformationAsync(mcAfeeSubscriptionModels).ConfigureAwait(false).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                _logger.Error($"Exception thrown while savingMcAfeeSubscriptionModels :{ex.Message}");
            }
        }
        /// <summary>
        /// Stores the AntiVirus Product List
        /// </summary>
        private void SaveAntiVirusProductList(Tuple<string, long> installedAntiVirusInfoTuple)
        {
            // Any result other than S_OK, including E_OUTOFMEMORY, leaves stored product data,
            // subscription data and the change flag untouched.
            if (installedAntiVirusInfoTuple.Item2 == S_OK)
            {
                // Resets the change flag so that only comparisons made in this pass can trigger
                // the upload.
                dppAntiVirusDataChanged = false;
                List<AVDetailsModel> avProductList = new List<AVDetailsModel>();
                XmlDocument xmlDoc = new XmlDocument() { XmlResolver = null };
                // LoadXml throws XmlException on malformed output; nothing here catches it, so the
                // pass ends before anything is saved.
                xmlDoc.LoadXml(installedAntiVirusInfoTuple.Item1);

                // Get a list of all the products added
                XmlNodeList avProducts = xmlDoc.GetElementsByTagName("productdetails");

                // Retrieve individual antivirus product information
                for (int i = 0; i <= avProducts.Count - 1; i++)
                {
                    AVDetailsModel avProductModel = new()
                    {
                        ProductName = GetXmlAttributeValue(avProducts[i].Attributes["product-name"]),
                        ProductType = GetXmlAttributeValue(avProducts[i].Attributes["product-type"]),
                        SignatureStatus = GetXmlAttributeValue(avProducts[i].Attributes["signature-status"]),
                        ProductStatus = GetXmlAttributeValue(avProducts[i].Attributes["product-status"])
                    };
                    // GetXmlAttributeValue never returns null, so a missing product-name becomes
                    // an empty string and gives false.
                    avProductModel.IsMcAfeeAV = avProductModel.ProductName.Contains("mcafee", StringComparison.InvariantCultureIgnoreCase);
                    avProductList.Add(avProductModel);
                }

                // An empty list is neither compared nor saved, so previously stored products stay;
                // the stored subscription data is still deleted below because no product matches.
                if (avProductList.Count > 0 && CompareObjectsforMatching(avProductList, "AVSummary"))
                {
                    CentralDataStore.SaveAntiVirusInformationAsync(avProductList).ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // Uses the same substring test as IsMcAfeeAV; e.g. with two products, one whose
                // name contains it, a second native query fetches subscription details.
                if (avProductList.Exists((mcafee) => mcafee.ProductName.Contains("mcafee", StringComparison.InvariantCultureIgnoreCase)))
                {
                    McAfeeSubscriptionModel mcAfeeSubscriptionModels = GetMcAfeeAntiVirusInformation(out long mcAfeeApiReturnValue);
                    SavingMcAfeeSubscriptionModels(mcAfeeSubscriptionModels, mcAfeeApiReturnValue);
                }
                else
                {
                    // With no matching product, stored subscription data is removed without a
                    // comparison, and the removal alone does not set the change flag.
                    CentralDataStore.DeleteMcAfeeInformationAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                }

                // Uploads once per pass when the product list or the subscription model differed
                // from what was stored.
                if(dppAntiVirusDataChanged)
                {
                    FileUpload.UploadDPPAntiVirusClientInfoAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    _logger.Debug("Antivirus installed information has changed");
                }
            }
        }
        /// <summary>
        /// Read xml node attribute value
        /// </summary>
        private static string GetXmlAttributeValue(XmlNode node)
        {
            // Takes the indexer result for an attribute that may be missing; null maps to an empty
            // string, so callers never see null.
            if (node == null)
            {
                return string.Empty;
            }
            return node.Value;
        }
        /// <summary>
        /// Treats only the exact value "1" as true; "true", "0" and a missing attribute all give
        /// false.
        /// </summary>
        private static bool GetXmlAttributeBoolValue(XmlNode node)
        {
            if (node != null && node.Value == "1")
            {
                return true;
            }
            return false;
        }
        #endregion
    }
}
