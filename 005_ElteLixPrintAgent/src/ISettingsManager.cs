/*
 * Gives access to agent settings: settings of a SettingType as a string, refresh and cache
 * invalidation, the parsed and default settings, a loaded flag and a nullable last-update time.
 */
using System;
using System.Xml.Serialization;
using ElteLix.PrintAgent.Contracts;
using AgentSettings = ElteLix.PrintAgent.Contracts.AgentSettings;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent
{
    public interface ISettingsManager
    {
        string GetSettings(SettingsManager.SettingType settingType);

        void RefreshSettings();

        void InvalidateSettingsCache();

        AgentSettings.Settings Settings { get; }

        bool SettingsLoaded { get; }

        DateTime? SettingsUpdatedTime { get; }

        AgentSettings.Settings DefaultSettings { get; }
    }
}
