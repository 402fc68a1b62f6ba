/*
 * Keeps the customer's UI theme in a theme.json file under the app data folder, in step with the
 * theme named in the customer settings. The constructor loads any saved file and then subscribes
 * to SettingsChanged. When the theme name changes, the stored timestamp is cleared and
 * CheckForThemeUpdate runs: it downloads and saves the theme, or deletes the file when no theme is
 * set. The download passes the last-modified value, and a result without lastModified counts as
 * unchanged.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    public class ThemeManager : IDisposable
    {
        private readonly ICloudApiGateway cloudApiGateway;
        private readonly ISettingsManager settingsManager;

        private Theme currentTheme;
        /// <summary>
        /// currentThemeName and themeLastModified drive the download decisions. A failed save
        /// clears currentTheme but does not reset them.
        /// </summary>
        private string currentThemeName;
        private string themeLastModified;

        public ThemeManager(ISettingsManager settingsManager, ICloudApiGateway cloudApiGateway)
        {
            this.settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
            this.cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            LoadTheme();
            settingsManager.SettingsChanged += this.SettingsManager_SettingsChanged;
        }

        /// <summary>
        /// Uses the same SpoolerService folder as the Settings app data default, with a Theme
        /// subfolder added.
        /// </summary>
        private string ThemeFolder => Path.Combine(ServiceLocator.Registry.PrintScoutAppDataPath, "SpoolerService", "Theme");
        private string ThemeFile => Path.Combine(this.ThemeFolder, "theme.json");

        /// <summary>
        /// Explicit implementation, so the unsubscribe runs only through an IDisposable reference
        /// or a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            settingsManager.SettingsChanged -= this.SettingsManager_SettingsChanged;
        }

        private void LoadTheme()
        {
            try
            {
                if (File.Exists(ThemeFile))
                {
                    var jsonTheme = File.ReadAllText(ThemeFile);
                    // Any read or JSON error goes to the catch and leaves currentTheme null.
                    this.currentTheme = JsonConvert.DeserializeObject<Theme>(jsonTheme);
                }
                else
                {
                    this.currentTheme = null;
                }
                this.currentThemeName = this.currentTheme?.name;
                this.themeLastModified = this.currentTheme?.lastModified;
                Logger.Log($"[ThemeManager.LoadTheme] Current theme name '{this.currentThemeName}', last modified '{this.themeLastModified}'");
            }
            catch (Exception ex)
            {
                Logger.LogError($"[ThemeManager.LoadTheme] Exception: {ex.Message}");
                this.currentTheme = null;
            }
        }

        private void SaveTheme()
        {
            try
            {
                if (!Directory.Exists(this.ThemeFolder))
                    Directory.CreateDirectory(this.ThemeFolder);

                var jsonTheme = JsonConvert.SerializeObject(this.currentTheme);
                File.WriteAllText(this.ThemeFile, jsonTheme);
            }
            catch (Exception ex)
            {
                Logger.LogError($"[ThemeManager.SaveTheme] Exception: {ex.Message}");
                // The in-memory theme is cleared, but the name and the new timestamp stay set, so
                // the next update check sends the downloaded timestamp.
                this.currentTheme = null;
            }
        }

        private void SettingsManager_SettingsChanged(object sender, SettingsChangedEventArgs e)
        {
            // A missing theme becomes the empty string. With no saved file, currentThemeName is
            // null, so even an empty name counts as a change and runs the removal path in
            // CheckForThemeUpdate.
            var newThemeName = e.NewSettings.SecureReleaseSettings?.Theme ?? "";
            if (newThemeName == this.currentThemeName)
            {
                Logger.Log($"[ThemeManager.SettingsManager_SettingsChanged] no theme name change detected. theme:'{newThemeName}'");
                return;
            }

            // new theme
            this.currentThemeName = newThemeName;
            // The previous theme's timestamp is dropped so it is not sent with the request for the
            // new name.
            this.themeLastModified = "";
            Logger.Log($"[ThemeManager.SettingsManager_SettingsChanged] new theme assigned:'{newThemeName}'");
            try
            {
                // Download and file errors are caught here. Callers that invoke
                // CheckForThemeUpdate directly receive those exceptions.
                this.CheckForThemeUpdate();
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "[ThemeManager.SettingsManager_SettingsChanged]");
            }
        }

        public void CheckForThemeUpdate()
        {
            Logger.Log("[SecurePrintService.CheckForThemeUpdate] Re-sync theme...");
            // An empty name removes the saved theme file, and nothing is downloaded.
            if (string.IsNullOrEmpty(this.currentThemeName))
            {
                Logger.Log($"[ThemeManager.CheckForThemeUpdate] No theme set");
                if (File.Exists(this.ThemeFile))
                    File.Delete(this.ThemeFile);
                return;
            }

            Logger.Log($"[ThemeManager.CheckForThemeUpdate] retrieving theme '{this.currentThemeName}'...");
            var theme = this.cloudApiGateway.DownloadTheme(this.currentThemeName, this.themeLastModified);
            // A null result and an empty lastModified both mean there is nothing to apply, and the
            // saved file is left as it is.
            if (string.IsNullOrEmpty(theme?.lastModified))
            {
                Logger.Log($"[ThemeManager.CheckForThemeUpdate] No change to theme '{this.currentThemeName}'");
                return; // no change to theme
            }

            Logger.Log($"[ThemeManager.CheckForThemeUpdate] Applying changes to theme '{this.currentThemeName}'");
            // a change was made
            this.currentTheme = theme;
            // The saved theme carries the requested name, so LoadTheme after a restart restores
            // the same currentThemeName and skips the download when the settings name matches.
            this.currentTheme.name = this.currentThemeName;
            this.themeLastModified = this.currentTheme?.lastModified;
            this.SaveTheme();
        }
    }
}
