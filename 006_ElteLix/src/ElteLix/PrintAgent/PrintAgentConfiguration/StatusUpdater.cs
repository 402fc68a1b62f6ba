using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ElteLix.PrintAgent.Logging;

namespace ElteLix.PrintAgent.PrintAgentConfiguration
{
	/// <summary>
	/// This class keeps the tray icons updated. There are used to indicate
	/// the state of the print agent.
	/// </summary>
	internal class StatusUpdater
	{
		/// <summary>
		/// Only static members are used, so no instance is created.
		/// </summary>
		private StatusUpdater()
		{ }

		private static string StatusConfigFile
		{
			get
			{
				return Path.Combine(LocalConfig.Current.ApplicationDataPath, "SpoolerService", "status.config");
			}
		}

		/// <summary>
		/// Whether to send toast notifications or not.  This is always set to 
		/// true, we may add a print agent setting to change this at a later date.
		/// </summary>
		private static bool ShowNotifications
		{
			get { return true; }
		}

		/// <summary>
		/// Update the scouts status message.  
		/// </summary>
		public static void UpdateStatusMessage(Status status, string message, Dictionary<string, string> parameters = null)
		{
			Logger.Log($"[PrintAgentConfiguration.StatusUpdater] Updating status to {status} with message to '{message}'.");
			var statusConfig = new StatusConfig()
			{
				UtcTime = DateTime.UtcNow,
				Status = status,
				MessageCode = ShowNotifications ? message : "",
				Tooltip = status == Status.Normal ? "" : message,
				MessageParameters = new Dictionary<string, string>
				{
					{ "appName", "Print Scout" }
				}
			};

			if (parameters != null)
			{
				foreach (var item in parameters)
				{
					// Add throws on a duplicate key, so a caller passing "appName" gets an
					// ArgumentException and no status is written.
					statusConfig.MessageParameters.Add(item.Key, item.Value);
				}
			}

			WriteStatusUpdate(statusConfig);
		}

		/// <summary>
		/// Write the status update config file to the data folder.
		/// When this file changes the tray app will read it in and
		/// update the status appropriately.
		/// </summary>
		private static void WriteStatusUpdate(StatusConfig statusConfig)
		{
			// CreateText overwrites the whole file each time, so the tray app only ever sees the
			// latest status; the SpoolerService folder must already exist.
			using (StreamWriter sw = File.CreateText(StatusConfigFile))
			{
				JsonSerializer serializer = new JsonSerializer();
				serializer.Serialize(sw, statusConfig);
			}
		}
	}

	class StatusConfig
	{
		public DateTime UtcTime;
		/// <summary>
		/// Serialized as the enum name rather than its number, so the reader matches on the name.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter))]
		public Status Status;
		public string MessageCode;
		public string Tooltip;
		public Dictionary<string, string> MessageParameters;
	}
}
