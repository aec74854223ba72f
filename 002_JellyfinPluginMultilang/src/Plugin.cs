/*
 * Acts as the plugin entry point and records itself as the static Instance when it is constructed.
 * It names two embedded HTML pages for the dashboard. On uninstall it sets Uninstalling, holds
 * store maintenance and removes the injected web script. It can also delete the "multilang" data
 * folder and its configuration file before the base uninstall runs.
 */
using System;
using System.Collections.Generic;
using Jellyfin.Plugin.Multilang.Configuration;
using MediaBrowser.Common.Configuration;
using MediaBrowser.Model.Plugins;
using MediaBrowser.Model.Serialization;

namespace Jellyfin.Plugin.Multilang {
    /// <summary>
    /// Multilang plugin.
    /// </summary>
    public sealed class Plugin : MediaBrowser.Common.Plugins.BasePlugin<PluginConfiguration>, IHasWebPages {
        /// <summary>
        /// Store is assigned from outside this class; while it is still null, OnUninstalling skips
        /// entering maintenance.
        /// </summary>
        internal Data.TranslationStore? Store { get; set; }
        internal bool Uninstalling { get; private set; }
        public static Plugin? Instance { get; private set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        public Plugin(
            IApplicationPaths applicationPaths,
            IXmlSerializer xmlSerializer)
            : base(applicationPaths, xmlSerializer) {
            // Instance always points at the most recently constructed plugin, so static code can
            // reach its configuration.
            Instance = this;
        }

        public override string Name => "Multilang";
        public override Guid Id => Guid.Parse("9d7c61a5-7a1b-4d1e-9b79-4c8c6d2e8a2a");

        public override void OnUninstalling() {
            Uninstalling = true;
            // The using declaration keeps the maintenance handle until the method returns, so the
            // deletions below happen while it is held. GetResult blocks because this override is
            // synchronous. When Store is null the handle is null and the using does nothing.
            using var maintenance = Store?.EnterMaintenanceAsync(System.Threading.CancellationToken.None).GetAwaiter().GetResult();
            Services.Injection.WebScriptInjector.RemoveInjected(ApplicationPaths.WebPath);
            // Deletion is opt-in; without CleanupDataOnUninstall the data folder and configuration
            // file stay on disk.
            if (Configuration.CleanupDataOnUninstall) {
                var data = System.IO.Path.Combine(ApplicationPaths.DataPath, "multilang");
                if (System.IO.Directory.Exists(data))
                    System.IO.Directory.Delete(data, true);
                if (System.IO.File.Exists(ConfigurationFilePath))
                    System.IO.File.Delete(ConfigurationFilePath);
            }

            base.OnUninstalling();
        }

        /// <summary>
        /// Only the first page appears in the main menu, under the plugins section. Both resource
        /// paths assume the HTML files are embedded under Configuration in this class's namespace.
        /// </summary>
        public IEnumerable<PluginPageInfo> GetPages() {
            yield return new PluginPageInfo {
                Name = "Multilang",
                DisplayName = "Multilang",
                EmbeddedResourcePath = $"{GetType().Namespace}.Configuration.configPage.html",
                EnableInMainMenu = true,
                MenuSection = "plugins",
                MenuIcon = "translate"
            };
            yield return new PluginPageInfo {
                Name = "MultilangUser",
                DisplayName = "Multilang User Rules",
                EmbeddedResourcePath = $"{GetType().Namespace}.Configuration.userRulesPage.html"
            };
        }
    }
}
