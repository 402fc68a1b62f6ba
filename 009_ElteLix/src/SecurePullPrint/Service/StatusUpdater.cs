/*
 * Writes the service's current status as JSON to status.config in the spooler service app-data
 * folder, replacing the previous content on each update. UpdateStatusMessage builds a StatusConfig
 * with a UTC timestamp, the status written as its enum name, message and tooltip text, and message
 * parameters that always begin with appName. WriteStatusUpdate then serializes it.
 */
using Newtonsoft.Json;
using ElteLix.SecurePullPrint.Core;
using System;
using System.Collections.Generic;
using System.IO;

namespace ElteLix.SecurePullPrint.Service
{
    internal class StatusUpdater
    {
        private StatusUpdater() { }

        private static string StatusConfigFile => Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "status.config");

        private static bool ShowNotifications => !ServiceLocator.Registry.IsSilentInstallMode;

        public static void UpdateStatusMessage(Status status, string message, Dictionary<string, string> parameters = null) {
            Logger.Log($"[SecurePrintService.StatusUpdater] Updating status to {status} with message to '{message}'.");
            // The message code is blanked in silent install mode and the tooltip is blanked for
            // Offline status, so each text can be empty on its own.
            var statusConfig = new StatusConfig {
                UtcTime = DateTime.UtcNow,
                Status = status,
                MessageCode = ShowNotifications ? message : "",
                Tooltip = (status == Status.Offline) ? "" : message,
                MessageParameters = new Dictionary<string, string> {{"appName", "Print Scout"} } };

            if (parameters != null)
            {
                foreach (var key in parameters)
                {
                    // Dictionary.Add throws ArgumentException on a duplicate key, so a caller
                    // passing appName aborts the update before anything is written.
                    statusConfig.MessageParameters.Add(key.Key, key.Value);
                }
            }
            WriteStatusUpdate(statusConfig);
        }

        private static void WriteStatusUpdate(StatusConfig statusConfig)
        {
            // File.CreateText truncates an existing file, so only the latest status is kept.
            using (StreamWriter file = File.CreateText(StatusConfigFile))
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(file, statusConfig);
            }
        }
    }

    class StatusConfig
    {
        public DateTime UtcTime;
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Status Status;
        public string MessageCode;
        public string Tooltip;
        public Dictionary<string, string> MessageParameters;

    }
}
