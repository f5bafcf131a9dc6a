/*
 * Builds the dependency-injection container for the MSP service plugin. A single shared resolver
 * is created lazily through GetInstance, and two configuration roots are loaded lazily from JSON
 * files and kept in static fields for the life of the process. Register asks the central data
 * store plugin for the sub-client type before building, because that type decides which IHelper
 * and which commercial-only utilities are registered; if the store cannot be loaded, it returns
 * null and builds nothing. Each successful call builds a new ServiceProvider with its own
 * singletons and stores it in ServiceProvider.
 */
using Torritix.DordeTor.Client.AppxPackageUtilities;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.Plugin.ServiceMsp.Contracts;
using Torritix.DordeTor.Client.SecurityHelper;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.SystemInformation.Interfaces;
using Torritix.DordeTor.Client.SystemInformation.RDP;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using Torritix.DordeTor.Client.Utilities.GPO;
using Torritix.DordeTor.Client.Utilities.KeyCodeConverters;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Versioning;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    [SupportedOSPlatform("windows")]
    public class MspDependencyResolver
    {
        /// <summary>
        /// Created on the first GetInstance call and returned by every later call.
        /// </summary>
        private static MspDependencyResolver _resolver;
        private static IConfigurationRoot _configuration;
        private static IConfigurationRoot _applicationConfiguration;
        private static readonly ILogger logger = LogManager.GetLogger(typeof(MspDependencyResolver));
        /// <summary>
        /// Created on the first Register call and reused afterwards; it serves only the data store
        /// lookup, while the container creates its own separate PluginResolver for IPluginResolver.
        /// </summary>
        private IPluginResolver pluginResolver;

        /// <summary>
        /// Replaced on each successful Register; left unchanged when Register returns null.
        /// </summary>
        public ServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Gets an instance of Microsoft.Extensions.Configuration.IConfigurationRoot.
        /// </summary>
        public static IConfigurationRoot ApplicationConfiguration
        {
            get
            {
                // Built on first access; AddJsonFile without the optional flag makes Build throw
                // if applicationSettings.json is missing.
                if (_applicationConfiguration == null)
                {
                    _applicationConfiguration = new ConfigurationBuilder()
                        .AddJsonFile(@"applicationSettings.json")
                        .Build();
                }

                return _applicationConfiguration;
            }
        }

        /// <summary>
        /// Gets an instance of Microsoft.Extensions.Configuration.IConfigurationRoot.
        /// </summary>
        public static IConfigurationRoot Configuration
        {
            get
            {
                // Same lazy pattern for endPoints.json, which must also exist.
                if (_configuration == null)
                {
                    _configuration = new ConfigurationBuilder()
                        .AddJsonFile(@"endPoints.json")
                        .Build();
                }

                return _configuration;
            }
        }

        /// <summary>
        /// Gets the shared instance of MspDependencyResolver.
        /// </summary>
        public static MspDependencyResolver GetInstance()
        {
            if (_resolver == null)
            {
                _resolver = new MspDependencyResolver();
            }
            return _resolver;
        }

        /// <summary>
        /// Registers all the required Utility classes
        /// Returns a Reference to the ServiceProvider containing all registered classes
        /// </summary>
        /// <returns>ServiceProvider</returns>
        [ExcludeFromCodeCoverage]
        public ServiceProvider Register()
        {
            //create a instance of service collection which provides a Lightweight dependency injection container
            ServiceCollection serviceCollection = new ServiceCollection();

            //register all the required utility classes
            serviceCollection.AddSingleton(ApplicationConfiguration);
            // Both configuration roots are registered as IConfigurationRoot, so
            // GetService<IConfigurationRoot> returns this later one from endPoints.json, while
            // GetServices returns both.
            serviceCollection.AddSingleton(Configuration);

            serviceCollection.AddSingleton<IMspUtility, MspUtility>();

            serviceCollection.AddSingleton<IFirstServiceStartMsp, FirstServiceStartMsp>();

            serviceCollection.AddSingleton<IServiceStartMsp, ServiceStartMsp>();

            serviceCollection.AddSingleton<IUpgradeServiceStartMsp, UpgradeServiceStartMsp>();

            serviceCollection.AddSingleton<IShortcutUtility, ShortcutUtility>();
            serviceCollection.AddSingleton<IShortcutHandler, ShortcutHandler>();
            if(pluginResolver == null)
            {
                pluginResolver = new PluginResolver();
            }
            serviceCollection.AddSingleton<IPluginResolver, PluginResolver>();

            // The data store is read before the container exists because the helper choice below
            // depends on its answer.
            var datastore = pluginResolver.GetInternalPlugin(
                        ServiceConfigurationMsp.Agent,
                        typeof(AgentContracts.ICentralDataStore)) as AgentContracts.ICentralDataStore;

            if (datastore == null)
            {
                logger.Error("Central Data Store plugin could not be loaded.");
                return null;
            }
            
            // Only this branch registers the timer, RDP session and UI restart services; for other
            // sub-client types GetService returns null for them.
            if (datastore.GetSubClientTypeAsync().GetAsyncResult() == DomainModel.EProjectType.TorritixMsp)
            {
                serviceCollection.AddSingleton<IHelper, HelperCommercial>();
                serviceCollection.AddSingleton<ITimerUtility, TimerUtility>();
                serviceCollection.AddSingleton<IRdpSessionUtility, RdpSessionUtility>();
                serviceCollection.AddSingleton<IRdpSessionRefreshHandler, RdpSessionRefreshHandler>();
                serviceCollection.AddSingleton<IUiRestartHandler, UiRestartHandler>();
            }
            else
            {
                serviceCollection.AddSingleton<IHelper, HelperConsumer>();
            }

            serviceCollection.AddSingleton<IHalfHourlyGroupPolicyCheckWorkflowJob, HalfHourlyGroupPolicyCheckWorkflowJob>();
            serviceCollection.AddSingleton<IGpoRegistryReader, GpoRegistryReader>();
            serviceCollection.AddSingleton<IGpoHandler, GpoHandler>();
            serviceCollection.AddSingleton<IFirstHalfHourWorkflowTasks, FirstHalfHourWorkflowTasks>();
            // The container builds this job with its parameterless constructor, which calls
            // Register again, so the first resolution of the job from any container builds one
            // more container.
            serviceCollection.AddSingleton<IHalfhourWorkflowJob, HalfhourWorkflowJob>();
            // The only transient registration: each resolution creates a new TerminateAgents.
            serviceCollection.AddTransient<DiagsHelper.ITerminateAgents,DiagsHelper.TerminateAgents>();
            serviceCollection.AddSingleton<AutoUpdateUtilities.IAutoUpdate, AutoUpdateUtilities.AutoUpdate>();
            serviceCollection.AddSingleton<IRegistryUtility, RegistryUtility>();
            serviceCollection.AddSingleton<IDailyWorkflowJob, DailyWorkflowJob>();
            serviceCollection.AddSingleton<IWeeklyWorkflowJob, WeeklyWorkflowJob>();
            serviceCollection.AddSingleton<IFourteenDaysWorkFlowJob, FourteenDaysWorkFlowJob>();
            serviceCollection.AddSingleton<IAppxDeploymentUtility, AppxDeploymentUtility>();
            
            serviceCollection.AddSingleton<IServiceWindowLauncher, ServiceWindowLauncher>();
            serviceCollection.AddSingleton<IDllImports, DllImports>();
            serviceCollection.AddSingleton<ICertificateUtility, CertificateUtility>();
            serviceCollection.AddSingleton<ICertificateUtilityExtn, CertificateUtilityExtn>();
            serviceCollection.AddSingleton<IAppxHelper, AppxHelper>();
            serviceCollection.AddSingleton<IKeyCodeConverter, KeyCodeConverter>();
            serviceCollection.AddSingleton<IEncryptionDecryption, EncryptionDecryption>();

            serviceCollection.AddSingleton<IApplicationUtility, ApplicationUtility>();
            serviceCollection.AddSingleton<IDeviceDetailsProvider, WindowsDeviceDetailsProvider>();
            // IRegistryUtility is also registered above; GetService uses this last descriptor, and
            // GetServices yields two separate singletons.
            serviceCollection.AddSingleton<IRegistryUtility, RegistryUtility>();
            serviceCollection.AddSingleton<IWeeklyDiagsJob, WeeklyDiagsJob>();

            // Singletons are constructed on their first resolution, not at this point.
            this.ServiceProvider = serviceCollection.BuildServiceProvider();
            return this.ServiceProvider;
        }
    }
}
