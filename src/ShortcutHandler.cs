/*
 * Keeps application shortcuts in line with stored deployment settings and preferences when a user
 * logs on or attaches to the console. HandleSessionChange filters the reason and calls
 * CreateOrDeleteShortcuts. That method resolves the folder through GetShortcutPath, applies a
 * local rule, and then either creates desktop and taskbar shortcuts or removes every kind. The
 * IsDesktopShortcutCreated flag is read first and updated afterwards, so the desktop shortcut is
 * made once rather than at each logon. DeleteOldShortcuts clears a shortcut at the previously
 * stored location and then drops those old settings.
 */
using Torritix.Client.Framework.Interfaces;
using Torritix.DordeTor.Client.AgentContracts;
using Torritix.DordeTor.Client.DomainModel;
using Torritix.DordeTor.Client.Logger;
using Torritix.DordeTor.Client.ServiceRegistry;
using Torritix.DordeTor.Client.Utilities;
using Torritix.DordeTor.Client.Utilities.Contracts;
using System;
using System.ServiceProcess;

namespace Torritix.DordeTor.Client.Plugin.ServiceMsp
{
    public class ShortcutHandler : IShortcutHandler, ISessionChangeHandler
    {
        private readonly IAgent _agent;
        private readonly IPluginResolver _pluginResolver;
        private readonly IServiceWindowLauncher _serviceWindowLauncher;
        private readonly IShortcutUtility _shortCutUtility;

        /// <summary>
        /// Resolved on every access rather than cached; the as cast gives null if the resolved
        /// object is not an ICentralDataStore.
        /// </summary>
        private ICentralDataStore CentralDataStore => _pluginResolver.GetInternalPlugin(_agent, typeof(ICentralDataStore)) as ICentralDataStore;

        private readonly ILogger _logger = LogManager.GetLogger(typeof(ShortcutHandler));

        /// <summary>
        /// Initializes a new instance of the <see cref="ShortcutHandler"/> class
        /// </summary>
        /// <param name="pluginResolver">Resolves Dependecy</param>
        /// <param name="serviceWindowLauncher">Handles current service UI window.</param>
        /// <param name="shortCutUtility">Shortcut related functionality.</param>
        public ShortcutHandler(IPluginResolver pluginResolver, IServiceWindowLauncher serviceWindowLauncher, IShortcutUtility shortCutUtility)
        {
            // Taken from static configuration, so it must be set before construction; it is the
            // key for every data-store lookup.
            _agent = ServiceConfigurationMsp.Agent;
            _pluginResolver = pluginResolver;
            _serviceWindowLauncher = serviceWindowLauncher;
            _shortCutUtility = shortCutUtility;
        }

        /// <inheritdoc/>
        public void HandleSessionChange(SessionChangeReason reason)
        {
            _logger.Info($"Handling Shortcuts : {reason}");
            if (reason == SessionChangeReason.ConsoleConnect || reason == SessionChangeReason.SessionLogon)
            {
                CreateOrDeleteShortcuts();
            }
            else
            {
                _logger.Warning("Invalid Reason. No attempt will be made to handle shortcuts.");
            }
        }

        /// <inheritdoc/>
        public void CreateOrDeleteShortcuts()
        {
            _logger.Info("Create|Delete shortcuts.");

            // The checks run in order: a non-empty path, the IsShortcutEnabled setting, the
            // start-on-startup preference, then the user's rights. The first failing check returns
            // false and skips the later store reads.
            bool IsShortcutRequired(string customShortCutPath)
            {
                if (string.IsNullOrEmpty(customShortCutPath))
                {
                    _logger.Info("Shortcut path is empty.");
                    return false;
                }

                if (!CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.IsShortcutEnabled).GetAsyncResult().GetBoolValueFromString())
                {
                    _logger.Info($"{nameof(EAppSetting.IsShortcutEnabled)} : False.");
                    return false;
                }

                if (!CentralDataStore.GetPreferenceValueAsync(EPreference.StartDordeTorDesktopOnStartup).GetAsyncResult().GetBoolValueFromString())
                {
                    _logger.Info($"{nameof(EPreference.StartDordeTorDesktopOnStartup)} : False.");
                    return false;
                }

                var isuserAdmin = _serviceWindowLauncher.CheckAdminPrivilegesForCurrentUser();
                var userRole = CentralDataStore.GetPreferenceValueAsync(EPreference.UserRoleForDesktopApp).GetAsyncResult();
                _logger.Debug($"isAdmin : {isuserAdmin} | Role : {userRole}");

                // An admin user always qualifies; otherwise the stored role must equal ALLUSERS
                // ignoring case, so "allusers" passes while any other role, or a null role, fails.
                if (isuserAdmin || string.Equals(userRole, "ALLUSERS", StringComparison.InvariantCultureIgnoreCase))
                {
                    _logger.Debug("Can Create Shortcut : True");
                    return true;
                }

                _logger.Debug("Can Create Shortcut : False");
                return false;
            }

            // Both settings are read up front; with a Default type the custom path is ignored and
            // the common desktop folder is used instead.
            var shortcutPath = GetShortcutPath(CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.ShortcutType).GetAsyncResult(),
                                                CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.CustomShortcutPath).GetAsyncResult());
            var isShortcutRequired = IsShortcutRequired(shortcutPath);
            var isDesktopShortcutCreated = IsDesktopShortcutCreated();
            _logger.Debug($"IsShortcutRequired : {isShortcutRequired} | IsDesktopShortcutCreated : {isDesktopShortcutCreated}");

            if (isShortcutRequired)
            {
                // The stored flag gates desktop creation, and it is written only after
                // CreateApplicationShortcut returns; the taskbar shortcut below is created
                // whenever a shortcut is required.
                if (!isDesktopShortcutCreated)
                {
                    _shortCutUtility.CreateApplicationShortcut(shortcutPath);
                    CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.IsDesktopShortcutCreated, "TRUE");
                }
                _shortCutUtility.CreateTaskBarShortcut();
            }
            else
            {
                if (isDesktopShortcutCreated)
                {
                    CentralDataStore.SaveDeploymentDetailsAsync(EAppSetting.IsDesktopShortcutCreated, "FALSE");
                }
                _shortCutUtility.DeleteShortcut(shortcutPath);
                _shortCutUtility.DeleteCommonDesktopShortcut();
                _shortCutUtility.DeleteStartMenuShortcut();
                _shortCutUtility.DeleteTaskbarShortcut();
            }
        }

        /// <inheritdoc/>
        public void DeleteOldShortcuts()
        {
            // Old-location cleanup runs only while the desktop-created flag is false; when it is
            // true, nothing is touched, including the old settings.
            if (!IsDesktopShortcutCreated())
            {
                var shortcutPath = GetShortcutPath(CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.OldShortcutType).GetAsyncResult(),
                                                        CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.OldCustomShortcutPath).GetAsyncResult());
                // A Default old type yields the common desktop folder, so the guard skips only
                // when the type is not Default and no old custom path is stored.
                if (!string.IsNullOrEmpty(shortcutPath))
                {
                    _shortCutUtility.DeleteShortcut(shortcutPath);
                    _logger.Debug("Shortcut deleted from : " + shortcutPath);
                }
                // The old settings are removed even when no path was found, so a later call finds
                // no old type or path and deletes nothing.
                CentralDataStore.DeleteDeploymentDetailsAsync(EAppSetting.OldCustomShortcutPath).GetAsyncResult();
                CentralDataStore.DeleteDeploymentDetailsAsync(EAppSetting.OldShortcutType).GetAsyncResult();
            }
        }

        private bool IsDesktopShortcutCreated()
        {
            var isDesktopShortCutCreated = CentralDataStore.GetDeploymentDetailsAsync(EAppSetting.IsDesktopShortcutCreated).GetAsyncResult().GetBoolValueFromString();
            _logger.Info($"IsDesktopShortcutCreated {isDesktopShortCutCreated}");
            return isDesktopShortCutCreated;
        }

        private string GetShortcutPath(string shortcutType, string path)
        {
            // A null type becomes empty so Equals cannot throw. The comparison ignores case, so
            // "default" or "DEFAULT" both select the all-users desktop folder. Any other type
            // returns path unchanged, possibly null.
            var shortcutLocationPath = (shortcutType ?? string.Empty).Equals(EShortcutType.Default.ToString(), StringComparison.InvariantCultureIgnoreCase)
                                       ? Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) : path;
            _logger.Info($" Shortcut Type : {shortcutType} | Path : {shortcutLocationPath}");
            return shortcutLocationPath;
        }
    }
}
