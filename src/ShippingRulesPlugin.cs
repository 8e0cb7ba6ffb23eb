/*
 * Registers a nopCommerce misc plugin that links the admin to its configuration page and manages
 * its locale resources and stored settings. Install writes the resources and saves a disabled
 * settings record stamped with PluginLog.ReleaseVersion. Uninstall removes both. Update reapplies
 * the resources only when the stored version is older than the release version. All three methods
 * resolve their services through EngineContext instead of the constructor.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Shipping.ShippingRules.Logger;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Shipping.ShippingRules
{
    public class ShippingRulesPlugin : BasePlugin, IMiscPlugin
    {
        private readonly IWebHelper _webHelper;

        public ShippingRulesPlugin(IWebHelper webHelper)
        {
            _webHelper = webHelper;
        }
        /// <summary>
        /// Gets a configuration page URL
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            // The admin configure route is appended directly to the store location.
            return $"{_webHelper.GetStoreLocation()}Admin/ShippingRulesAdmin/Configure";
        }

        /// <summary>
        /// Install plugin
        /// </summary>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            var settingService = EngineContext.Current.Resolve<ISettingService>();
            // A fresh install starts disabled, with debug info off and the current release version
            // recorded.
            await settingService.SaveSettingAsync(new ShippingRulesSettings
            {
                Enabled = false,
                SerialNumber = "",
                showDebugInfo = false,
                Version = PluginLog.ReleaseVersion
            });

            // The base install runs only after the resources and settings are written.
            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstall plugin
        /// </summary>
        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync("MelveVo.Plugin.Shipping.ShippingRules");

            var settingService = EngineContext.Current.Resolve<ISettingService>();
            // Removes the stored settings record, so a later install starts again from the
            // defaults above.
            await settingService.DeleteSettingAsync<ShippingRulesSettings>();


            await base.UninstallAsync();
        }

        /// <summary>
        /// Update plugin
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var settings = EngineContext.Current.Resolve<ShippingRulesSettings>();
            // The decision uses the stored settings Version. For example, a stored 3 with release
            // 4 updates resources and saves 4, while equal or newer versions do nothing.
            if (settings.Version < PluginLog.ReleaseVersion)
            {
                await InstallLocaleResources.UpdateAsync();

                settings.Version = PluginLog.ReleaseVersion;
                // Saving the new version makes the next update call skip the resource refresh.
                await settingService.SaveSettingAsync(settings);
            }
        }
    }
}
