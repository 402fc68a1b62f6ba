/*
 * Manages macOS print queues through the CUPS command-line tools: lpstat -v lists queues, and
 * lpadmin creates, retags, shares and deletes them. Every listing runs GetPrinters again, which
 * parses each lpstat line into a PrinterInfo and filters it with a predicate. A direct-print queue
 * is tied to its DirectPrinter through a device URI that names a JSON tag file in TagStore. That
 * file is rewritten on each create, rename, retag or configuration change, so the tag always
 * carries the printer's latest state. The constructor makes sure the ippeve description file
 * exists before any queue is created from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Evritro.Mps.PpdParser;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.PrintAgent;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using ElteLix.SecurePullPrint.Service.Utils;

namespace SecurePullPrint.Service.Mac
{
	public partial class Printers : IPrinters
	{
		#region fields
		/// <summary>
		/// Regex Pattern to fetch printer name and uri triggered by "lpstat -v" command.
		/// Example for output of "lpstat -v": device for SecurePrinter: paagent://SecureDeliveryPort
		/// </summary>
		static readonly Regex PrinterNameAndDeviceUriPattern = new Regex(@"device for (?<name>\S+): (?<uri>.+)");

		/// <summary>
		/// Zero means no port has been picked yet; IppPort fills it on first use.
		/// </summary>
		int _ippPort;
		#endregion

		#region constructors
		/// <summary>
		/// In MacOS, ipp printer driver will display "none" (media) if user uses default ippeve like this: "sudo lpadmin -p PreApprovedPrintersIpp -m everywhere" (No “none” option in mac(v13.2.1) Printer Settings Paper size)
		/// </summary>
		public Printers()
		{
			// To work around it, we are manually overriding the ppd.
			if (File.Exists(IppEvePpdPath())) return;

			// Reached only when the ippeve file is missing at the install path, so the file is
			// generated once and later instances reuse it.
			PpdFile ippevePpd = PpdFile.GetIppeve();

			// Remove the "Watermark" block.
			RemoveUiBlockFromPpdFile(ippevePpd, "*Watermark");

			// Remove the "PageOrientation" block.
			RemoveUiBlockFromPpdFile(ippevePpd, "*PageOrientation");

			// Saving to IppEvePpdPath makes the File.Exists check above succeed on the next
			// construction.
			ippevePpd.Save(IppEvePpdPath(), null);
		}
		private static void RemoveUiBlockFromPpdFile(PpdFile ppdFile, string blockName)
		{
			// Gets the lines of the named UI block and deletes the lines that equal them, so the
			// option no longer appears in the description file.
			var watermark = ppdFile.GetUiBlock(blockName);
			ppdFile.DeleteLines(lines => lines == watermark);
		}

		#endregion

		#region properties

		/// <summary>
		/// The port to use for IPP printers we provide.
		/// In MacOS, use any ipp port, in Windows we have to deal with Evritro IPP Port
		/// Not constant for each instance.
		/// </summary>
		public int IppPort
		{
			get
			{
				// Caches the port per instance; if the lookup returned 0, it would be tried again
				// on the next read.
				if (_ippPort == 0)
				{
					// Passes 6631 to the port lookup; the result is reused for the life of this
					// instance.
					_ippPort = ServiceLocator.Services.FindAvailablePort(6631);
				}

				return _ippPort;
			}
		}

		/// <summary>
		/// Uri of SecureDeliveryPort
		/// </summary>
		const string SdpUrl = "paagent://SecureDeliveryPort";

		/// <summary>
		/// Uri of LocalHostedIpp
		/// </summary>
		string IppUrl => $"ipp://127.0.0.1:{IppPort}/ipp/print/SecurePrinter";

		/// <summary>
		/// MacOS printer type is always <see cref="PrinterPortType.SecureDeliveryPort"/> for now.
		/// </summary>
		static PrinterPortType PrinterPortType => PrinterPortType.SecureDeliveryPort;

		#endregion
		#region methods

		public bool PdfDriverInstalled()
		{
			// Reports the driver as present unconditionally; InstallPdfDriver still runs the
			// install script when called.
			return true;
		}

		public void InstallPdfDriver()
		{
			// The Mac prints PDF through the ippeve description file; installing it is the driver script.
			InstallDriver();
		}

		public void ShareQueue()
		{
			// This lookup also deletes any leftover local IPP queue, as a side effect of
			// GetInstalledSecurePrintQueueInfo.
			var queueName = GetInstalledSecurePrintQueueInfo()?.Name;
			if (queueName != null)
			{
				ExecuteLpAdmin($"-p \"{queueName}\" -o printer-is-shared=true");
			}
		}

		/// <summary>
		/// Not a plain read: each evaluation runs lpstat and may run lpadmin to delete a leftover
		/// queue.
		/// </summary>
		public bool IsPrintQueueInstalled => GetInstalledSecurePrintQueueInfo() != null;

		public void CreateQueue()
		{
			Logger.Log($"[Printers.CreateQueue] ...");

			try
			{
				if (IsPrintQueueInstalled)
				{
					Logger.Log("[Printers.CreateQueue] Printer already exists");
					return;
				}

				// A configured SecurePrinterName takes precedence over the brand default.
				var config = LocalConfig.Current;

				// in Macos, QueueName en-us, DisplayName zh-cn example: secure_打印_1 / 安全_打印_1
				var (osQueueName, displayName) = SanitizeQueueName(config.SecurePrinterName ?? MacBranding.SecurePrinterName);
				var deviceUrl = GetDeviceUri();

				// A custom description file shipped at the install path is preferred over the
				// generated ippeve one.
				var ppdPath = File.Exists(CustomPpdPath())
					? CustomPpdPath()
					: IppEvePpdPath();

				CreateOsQueue(osQueueName, displayName, deviceUrl, ppdPath);
			}
			catch (Exception ex)
			{
				// Failures are logged rather than rethrown, so callers cannot tell a failed
				// install from an existing queue.
				if (!MainClass.IsServiceRunning)
				{
					Logger.Log("[Printers.CreateQueue] Thread aborted, service being rebooted");
				}

				Logger.LogError(ex, $"[Printers.CreateQueue] Exception caught while installing queue - {ex.Message}");
			}
		}

		public void RemoveQueues()
		{
			Logger.Log("[Printers.RemoveQueues] Removing the Secure Pull Print queues...");

			// Deletes both secure delivery port and local IPP queues; each deletion runs on its
			// own, so one failure does not stop the rest. Calls for which NoThrow.Run reports
			// false are counted as errors.
			var errors = GetSdpSecurePrinters()
				.Concat(GetIppSecurePrinters())
				.Count(printer => !NoThrow.Run(() => DeletePrinter(printer.Name), $"Remove Queue {printer.Name}"));

			if (errors > 0)
			{
				Logger.Log($"[Printers.RemoveQueues] Encounter {errors} errors");
			}
		}

		public void DeleteQueue(string osQueueName, bool deletePort = false)
		{
			DeleteDirectPrintQueue(osQueueName);
		}

		public DriverInfo GetQueueDriverInfo(string queueName)
		{
			throw new PlatformNotSupportedException();
		}

		public Guid GenerateConfigGuid(DriverInfo driver, DriverConfig driverConfig)
		{
			throw new PlatformNotSupportedException();
		}

		public bool DeleteDirectPrintQueue(string osQueueName)
		{
			// Returns false without error for a missing queue, so a repeated delete is harmless.
			if (!OsQueueExists(osQueueName))
			{
				Logger.Log($"[Printer.DeleteDirectPrintQueue] Print queue already gone - '{osQueueName}'");
				return false;
			}

			// A queue with no DirectPrinter attached through its tag is refused here, which keeps
			// this method away from the main secure queue.
			if (DetectOsDirectPrint(osQueueName) == null)
			{
				throw new InvalidOperationException($"Not a DirectPrint queue - {osQueueName}");
			}

			DeletePrinter(osQueueName);

			return true;
		}

		public DirectPrinter[] ListDirectPrintQueues()
		{
			// Only secure delivery port queues whose tag yields a DirectPrinter with a non-empty
			// QueueName are listed.
			return GetSdpSecurePrinters()
				.Select(pi => DetectOsDirectPrint(pi.Name))
				.Where(x => !string.IsNullOrEmpty(x?.QueueName))
				.ToArray();
		}

		public IEnumerable<string> ListLocalQueues()
		{
			// The always-true predicate returns every queue lpstat -v reports, of any type.
			return GetPrinters(_ => true)
				.Select(pi => pi.Name);
		}

		public DirectPrinter DetectDirectPrint(string queueName)
		{
			// The name is sanitized first, so a display name such as "My Printer" finds the OS
			// queue "MyPrinter".
			var (sanitizedName, _) = SanitizeQueueName(queueName);
			return DetectOsDirectPrint(sanitizedName);
		}

		public PrintQueueInfo GetInstalledSecurePrintQueueInfo()
		{
			PrinterInfo printerInfo = null;

			// PrinterPortType is fixed to SecureDeliveryPort, so only this branch runs today.
			if (PrinterPortType == PrinterPortType.SecureDeliveryPort)
			{
				// Delete any remaining LocalHostedIpp printers.
				DeletePrinter(GetIppSecureQueueName());

				// The secure queue is the first secure delivery port queue with no direct printer
				// attached; direct-print queues share the same port and are skipped.
				printerInfo = GetSdpSecurePrinters().FirstOrDefault(pi => DetectDirectPrint(pi.Name) == null);
				Logger.Log("[Printers.GetInstalledSecurePrintQueueInfo] Detecting SdpSecurePrinters");
			}
			else if (PrinterPortType == PrinterPortType.LocalHostedIpp)
			{
				// Delete any remaining SecureDeliveryPort printers.
				DeletePrinter(GetSdpSecureQueueName());

				printerInfo = GetIppSecurePrinters().FirstOrDefault();
				Logger.Log("[Printers.GetInstalledSecurePrintQueueInfo] Detecting IppSecurePrinters");
			}

			// Returns null when no matching queue exists.
			return printerInfo == null
				? null
				: new PrintQueueInfo { Name = printerInfo.Name, Description = printerInfo.Description };
		}

		public IEnumerable<DriverInfo> ListPrintDrivers()
		{
			return new List<DriverInfo>();
		}

		public void SaveDriver(string driverName, string outputPath)
		{
			throw new PlatformNotSupportedException();
		}

		public void SaveQueueConfig(string queueName, string outputPath, string userAccountName)
		{
			throw new PlatformNotSupportedException();
		}

		public void InstallDriver(DriverInfo driverInfo, string driverFile)
		{
			throw new PlatformNotSupportedException();
		}

		public string InstallQueue(DirectPrinter printer, DriverInfo driverInfo, string configFile)
		{
			throw new PlatformNotSupportedException();
		}

		public string UpdateQueue(DirectPrinter printer, DriverInfo driverInfo, string configFile)
		{
			throw new PlatformNotSupportedException();
		}

		public string UpdateQueueName(DirectPrinter printer, string suggestedNewName)
		{
			if (printer == null)
			{
				throw new ArgumentNullException(nameof(printer));
			}

			Logger.LogVerbose($"[Printers.UpdateQueueName] Rename from {printer.QueueName} to {suggestedNewName}");

			// The display name is set before the device URI is built, so the rewritten tag file
			// carries the new name; the OS queue name stays the same.
			printer.DisplayName = SanitizeQueueName(suggestedNewName).displayName;

			var deviceUri = GetDirectPrintDeviceUri(printer);
			// Sets the device URI again along with the description, so the tag reference survives
			// the rename.
			ExecuteLpAdmin($"-p \"{printer.OsQueueName}\" -v {deviceUri} -D \"{printer.DisplayName}\"");

			return printer.OsQueueName;
		}

		public string UpdateQueueAddress(DirectPrinter printer)
		{
			TagPrinter(printer);
			return printer.OsQueueName;
		}

		public void TagPrinter(DirectPrinter printer)
		{
			// Rewrites the tag file from the printer's current fields and points the queue's
			// device URI at it.
			var deviceUri = GetDirectPrintDeviceUri(printer);
			ExecuteLpAdmin($"-p \"{printer.OsQueueName}\" -v {deviceUri}");
		}

		public void CreateIppDirectPrintQueue(DirectPrinter printer, IPpdBuilder ppdBuilder, Action<DirectPrinter> onOsQueueNamePrepared)
		{
			// Rejects a null printer as well as a blank name, because the null-conditional yields
			// null.
			if (string.IsNullOrWhiteSpace(printer?.QueueName))
			{
				throw new ArgumentException("QueueName must be valid", nameof(printer));
			}

			(printer.OsQueueName, printer.DisplayName) = SanitizeQueueName(printer.QueueName);
			// Makes the OS name unique against existing queues, with OsQueueExists as the
			// existence check and QueueId passed in.
			printer.OsQueueName = ElteLix.SecurePullPrint.Service.Utils.Utils.GenerateUniqueQueueName(printer.OsQueueName, printer.QueueId, OsQueueExists);

			// Runs after the final OS name is known and before the tag is written, so the callback
			// can record or change the printer first.
			onOsQueueNamePrepared?.Invoke(printer);

			var deviceUri = GetDirectPrintDeviceUri(printer);

			// The queue starts from the ippeve description file; ApplyIppQueueConfiguration then
			// edits the copy CUPS keeps for the queue.
			CreateOsQueue(printer.OsQueueName, printer.DisplayName, deviceUri, IppEvePpdPath());

			ApplyIppQueueConfiguration(printer);
		}

		/// <summary>
		/// A work-from-home printer gets a direct-print queue on the ippeve description file; the
		/// formats are the printer's own, so nothing is converted for it here.
		/// </summary>
		public bool CreateWfhDirectPrintQueue(DirectPrinter printer, string[] supportedFormats)
		{
			(printer.OsQueueName, printer.DisplayName) = SanitizeQueueName(printer.QueueName);
			// An existing queue with the same sanitized name is left untouched and false is
			// returned.
			if (OsQueueExists(printer.OsQueueName))
			{
				return false;
			}

			return CreateOsQueue(printer.OsQueueName, printer.DisplayName, GetDirectPrintDeviceUri(printer), IppEvePpdPath());
		}

		public void ApplyIppQueueConfiguration(DirectPrinter printer)
		{
			// Reads the description file CUPS stores under /etc/cups/ppd for this queue, so the
			// queue must already exist.
			var ppdFile = new PpdFileWrapper
			{
				PpdFile = new PpdFile($"/etc/cups/ppd/{printer.OsQueueName}.ppd")
			};

			var printOptionModifier = new PrintOptionModifier(ppdFile, new PpdBuilder());
			printOptionModifier.UpdatePrintOptions(printer);

			// after modified ppd, you gotta set the ipp tags
			TagPrinter(printer);
		}

		public void EnsureSecureDeliveryPort()
		{
			NoOpInMac();
		}
		
		public void CleanUpOrphanIppPorts()
		{
			NoOpInMac();
		}

		private static void NoOpInMac() { }

		/// <summary>
		/// Runs the driver install script before every queue creation, then creates the queue with
		/// lpadmin: -E enables it, -v sets the device URI, -P sets the description file. Supply
		/// polling and sharing are turned off.
		/// </summary>
		static bool CreateOsQueue(string osQueueName, string displayName, string deviceUrl, string ppdPath)
		{
			Logger.Log($"[Printers.CreateOsQueue] Creating Printer {osQueueName}");

			InstallDriver();

			string extraConfig = "-o cupsIPPSupplies=false -o printer-is-shared=false -o cupsSNMPSupplies=false";

			ExecuteLpAdmin($"-p \"{osQueueName}\" -D \"{displayName}\" -E -v {deviceUrl} {extraConfig} -P \"{ppdPath}\"");

			Logger.Log($"[Printers.CreateOsQueue] Printer '{osQueueName}' was created successfully");
			// Returns true once lpadmin has been run; callers in this class do not check the
			// command result here.
			return true;
		}

        #region helpers
        /// <summary>
        /// Same rule as the lookup in GetInstalledSecurePrintQueueInfo: the first secure delivery
        /// port queue with no direct printer attached.
        /// </summary>
        string GetSdpSecureQueueName() => GetSdpSecurePrinters().FirstOrDefault(pi => DetectDirectPrint(pi.Name) == null)?.Name;
        /// <summary>
        /// Yields null when no local IPP queue exists; DeletePrinter ignores null.
        /// </summary>
        static string GetIppSecureQueueName() => GetIppSecurePrinters().FirstOrDefault()?.Name;

        static string CustomPpdPath()
        {
            //in kvs only contain pkg provide folder data
            return KeyValueStorage.BaseInstallPath + "/PrintScout/PrinterDrivers/" + "EvritroSecurePrinter.ppd";
        }

        static string IppEvePpdPath()
        {
            // in kvs only contain pkg provide folder data
            return KeyValueStorage.BaseInstallPath + "/PrintScout/PrinterDrivers/" + "ippeve.ppd";
        }

        /// <summary>
        /// Logs the full command line before running it.
        /// </summary>
        static void ExecuteLpAdmin(string args)
        {
            Logger.Log($"[Printers.ExecuteLpAdmin] Running command: '{MacHelper.LpAdminPath} {args}'");
            MacHelper.ExecuteCmd(MacHelper.LpAdminPath, args);
        }

        static void InstallDriver()
        {
            Logger.Log("[Printers.InstallDriver] Installing Driver");

			// The script path is built from the install base, like the description file paths.
			string executeFile = KeyValueStorage.BaseInstallPath + "/PrintScout/PrinterDrivers/" + "install_driver.sh";

            MacHelper.ExecuteCmdResult installationResult = MacHelper.ExecuteCmd("/bin/bash", $"\"{executeFile}\"");

			Logger.Log($"[Printers.InstallDriver] {installationResult}");
		}

        static DirectPrinter DetectOsDirectPrint(string osQueueName)
        {
            // The name match ignores case, mirroring OsQueueExists; the PrinterInfo reads its
            // attached printer from TagStore.
            return GetPrinters(pi => string.Equals(pi.Name, osQueueName, StringComparison.OrdinalIgnoreCase))
                .Select(pi => pi.GetDirectPrinterAttached(TagStore))
                .FirstOrDefault();
        }

		string GetDeviceUri()
		{
			// Always returns SdpUrl, since PrinterPortType is fixed to SecureDeliveryPort.
			return PrinterPortType != PrinterPortType.SecureDeliveryPort ? IppUrl : SdpUrl;
		}

        string GetDirectPrintDeviceUri(DirectPrinter directPrinter)
        {
            // Direct printing relies on the tag query string, which only the secure delivery port
            // URI carries.
            if (PrinterPortType != PrinterPortType.SecureDeliveryPort)
            {
                throw new NotSupportedException("Only SecureDeliveryPort supports DirectPrint");
            }

            var json = JsonConvert.SerializeObject(directPrinter);
            var tagFile = $"{GuidFrom(directPrinter)}.tag";
            WriteToTagStore(tagFile, json);

            return $"{SdpUrl}/?tagFile={tagFile}";
        }

        static string TryGetCloudServerHostname()
        {
            try
            {
                if (ServiceLocator.Registry.PublicApis.TryGetValue("PrintScoutSrApi", out var printScoutAddress))
                {
                    var uriBuilder = new UriBuilder(printScoutAddress);
                    return uriBuilder.Host;
                }
            }
            catch (Exception e)
            {
                Logger.LogError(e, $"[Printers.TryGetCloudServerHostname] Exception caught '{e.Message}', ignored.");
            }

            return null;
        }

        static void DeletePrinter(string printerName)
        {
            // Null or empty names are skipped, so callers can pass a lookup result without
            // checking it.
            if (string.IsNullOrEmpty(printerName))
            {
                return;
            }

            Logger.Log($"[Printers.DeletePrinter] Deleting the printer '{printerName}'");
            // lpadmin -x removes the queue by name.
            ExecuteLpAdmin($"-x {printerName}");

			Logger.Log($"[Printers.DeletePrinter] Printer '{printerName}' was deleted successfully");
		}

        static bool IsAdAuthEnabled() => ServiceLocator.SecurePrintService?.SettingsManager?.Settings?.SecureReleaseSettings.AuthenticationProvider == AuthenticationProvider.ActiveDirectory &&
             ServiceLocator.SecurePrintService?.SettingsManager?.Settings?.SecureReleaseSettings.EmailAuthenticationEnabled == false;

        /// <summary>
        /// list SecureDeliveryPort Printers
        /// </summary>
        /// <returns></returns>
        static IEnumerable<PrinterInfo> GetSdpSecurePrinters() =>
			GetPrinters(pi => pi.IsSecureDeliveryPortPrinter(), "SecureDeliveryPort");

        /// <summary>
        /// list all LocalIpp Printers, not only "secure-printer" prefix.
        /// </summary>
        /// <returns></returns>
        static IEnumerable<PrinterInfo> GetIppSecurePrinters() =>
			GetPrinters(pi => pi.IsLocalHostedIppPrinter(), "LocalHostedIpp");

        /// <summary>
        /// Sanitizes the queue name for the OS and provides a display name.
        /// </summary>
        /// <param name="queueName"></param>
        /// <returns>Sanitized name suitable for OS, and a queue name suitable for presentation</returns>
        static (string osQueueName, string displayName) SanitizeQueueName(string queueName)
        {
            // Names are sanitized before use as OS queue names; example: "My Printer #2" gives OS
            // name "MyPrinter2" and display name "My Printer #2".
            if (queueName == null)
            {
                throw new ArgumentNullException(nameof(queueName));
            }

            // Characters are removed, as the MacOS GUI says so.
            string osQueueName = Regex.Replace(queueName, @"[\?\s/#\\""']", "");

            // In MacOS, spaces are allowed in the displayName, but the GUI disallows the double quote character
            string displayName = queueName.Replace("\"", "");

            // A name made only of removed characters, such as "# ?", becomes empty and is
            // rejected.
            if (osQueueName.Length == 0)
            {
                throw new ArgumentException($"Invalid printer name {queueName} - sanitized to blank.");
            }

            return (osQueueName, displayName);
        }

        /// <summary>
        /// Reads the description of a printer, returning null on failure.
        /// </summary>
        /// <param name="printerName"></param>
        static string GetDescriptionNoThrow(string printerName)
        {
            try
            {
                // Names with a single quote are not queried and yield null.
                if (printerName.Contains('\''))
                {
                    Logger.LogVerbose($"[Printer.GetDescriptionNoThrow] printerName with \"'\" is not supported");
                    return null;
                }

                var result = MacHelper.ExecuteCmd("/usr/bin/lpstat", $"-l -p \"{printerName}\"");
                // When no Description line exists, the empty-string fallback is used; IndexOf then
                // returns -1, the slice starts at 0, and the result is "".
                var descriptionLine = result.StdOut.Split('\n').FirstOrDefault(line => line.Contains("Description:")) ?? "";
                return descriptionLine?[(descriptionLine.IndexOf(":", StringComparison.Ordinal) + 1)..].Trim();
            }
            catch (Exception e)
            {
                Logger.LogVerbose($"[Printer.GetDescriptionNoThrow] Omit exception {e.Message}");
                return null;
            }
        }

        static IEnumerable<PrinterInfo> GetPrinters(Predicate<PrinterInfo> predicate, string printerTypeForLogging = null)
        {
            // The lpstat result is parsed line by line; a missing StdOut is treated as empty,
            // which yields no printers.
            var result = MacHelper.ExecuteCmd(MacHelper.LpStatPath, "-v", -1, true);
            var stdOutput = result.StdOut ?? "";
            var lines = stdOutput.Split('\n');
            // The method is a lazy iterator, so lpstat runs again on every enumeration and stops
            // early under FirstOrDefault or Any.
            foreach (var resultLine in lines)
            {
                // Lines that do not match the pattern are skipped; the name group stops at the
                // first whitespace.
                var match = PrinterNameAndDeviceUriPattern.Match(resultLine);
                if (match.Success)
                {
                    var printerName = match.Groups["name"].Value;
                    var deviceUri = match.Groups["uri"].Value;
                    var printerInfo = new PrinterInfo
                    {
                        Name = printerName,
                        Uri = deviceUri,
                    };

                    if (predicate(printerInfo))
                    {
                        // The description is fetched only for printers that pass the predicate,
                        // because each fetch runs another lpstat command.
                        printerInfo.Description = GetDescriptionNoThrow(printerName);

                        if (printerTypeForLogging != null)
                        {
                            Logger.Log($"[Printer.GetPrinters] Found {printerTypeForLogging} printer {printerName} {deviceUri}");
                        }

                        yield return printerInfo;
                    }
                }
            }
        }

        static bool OsQueueExists(string osQueueName)
        {
            // The comparison ignores case.
            return GetPrinters(pi =>
                    string.Equals(pi.Name, osQueueName, StringComparison.OrdinalIgnoreCase))
                .Any();
        }

        /// <summary>
        /// Uses the QueueId, or derives a guid from the OS queue name if QueueId is empty.
        /// </summary>
        static Guid GuidFrom(DirectPrinter directPrinter)
        {
            // A non-empty QueueId is used as is, so the tag file name follows the queue id.
            if (directPrinter.QueueId != Guid.Empty)
            {
                return directPrinter.QueueId;
            }

            byte[] hash;
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
            {
                // With no OS name, a random string is hashed, so the resulting guid differs on
                // every call.
                hash = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes(directPrinter.OsQueueName ?? Guid.NewGuid().ToString()));
            }

            // SHA-1 gives 20 bytes; 4 zero bytes plus the first 12 hash bytes make the 16 a Guid
            // needs, so the same name always gives the same guid.
            return new Guid(new byte[4].Concat(hash.Take(12)).ToArray());
        }

        static void WriteToTagStore(string tagFile, string json)
        {
            if (!tagFile.EndsWith(".tag"))
            {
                throw new InvalidOperationException(".tag extension expected.");
            }

            var tagStore = TagStore;
            // Creates the folder if it is missing, so the first tag write does not fail.
            Directory.CreateDirectory(tagStore);
            File.WriteAllText(Path.Combine(tagStore, tagFile), json);
        }

        /// <summary>
        /// Tag files live in a PrintQueues folder under the spooler service's app data folder.
        /// </summary>
        static string TagStore => Path.Combine(CoreConfiguration.SpoolerServiceAppDataFolder, "PrintQueues");
        #endregion
		#endregion
	}
}
