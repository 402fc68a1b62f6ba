/*
 * Declares the platform operations the service needs around print queues and drivers. They cover
 * the secure pull-print queue and its PDF driver (install, share, inspect, delete), the secure
 * delivery port and leftover IPP ports, and exporting, listing and installing drivers and queue
 * configurations. The remaining members list, detect, install, update, rename, readdress, tag and
 * delete direct-print queues, including IPP and work-from-home variants. Each member that creates
 * or changes a direct-print queue takes the DirectPrinter being handled.
 */
using System;
using System.Collections.Generic;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service.OsSpecific
{
	/// <summary>
	/// The print queues and drivers of the platform: the secure pull-print queue and the direct-print queues.
	/// </summary>
	public interface IPrinters
	{
		bool IsPrintQueueInstalled { get; }
		bool PdfDriverInstalled();
		void InstallPdfDriver();
		void CreateQueue();
		void ShareQueue();
		void DeleteQueue(string osQueueName, bool deletePort = false);
		PrintQueueInfo GetInstalledSecurePrintQueueInfo();
		void EnsureSecureDeliveryPort();
		void CleanUpOrphanIppPorts();

		DriverInfo GetQueueDriverInfo(string queueName);
		Guid GenerateConfigGuid(DriverInfo driver, DriverConfig driverConfig);
		IEnumerable<DriverInfo> ListPrintDrivers();
		void SaveDriver(string driverName, string outputPath);
		void SaveQueueConfig(string queueName, string outputPath, string userAccountName);
		void InstallDriver(DriverInfo driverInfo, string driverFile);

		bool DeleteDirectPrintQueue(string osQueueName);
		DirectPrinter[] ListDirectPrintQueues();
		IEnumerable<string> ListLocalQueues();
		DirectPrinter DetectDirectPrint(string queueName);
		string InstallQueue(DirectPrinter printer, DriverInfo driverInfo, string configFile);
		string UpdateQueue(DirectPrinter printer, DriverInfo driverInfo, string configFile);
		string UpdateQueueName(DirectPrinter printer, string suggestedNewName);
		string UpdateQueueAddress(DirectPrinter printer);
		void TagPrinter(DirectPrinter printer);
		void CreateIppDirectPrintQueue(DirectPrinter printer, IPpdBuilder ppdBuilder, Action<DirectPrinter> onOsQueueNamePrepared);
		/// <summary>
		/// Returns false when the queue could not be created.
		/// </summary>
		bool CreateWfhDirectPrintQueue(DirectPrinter printer, string[] supportedFormats);
		void ApplyIppQueueConfiguration(DirectPrinter printer);
	}
}
