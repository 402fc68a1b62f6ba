/*
 * Entry point of the macOS service. It wires platform implementations plus the storage and
 * password hooks. It then either removes print queues and exits, or runs the service and its
 * socket server until Enter is pressed at a terminal or SIGTERM arrives. After the servers start
 * it runs a print-settings script. Each reported job launches a helper that sends saved jobs.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service;
using ElteLix.SecurePullPrint.Service.OsSpecific;
using ElteLix.PrintAgent;

namespace SecurePullPrint.Service.Mac
{
	public static class MainClass
	{
		public static bool IsServiceRunning { get; private set; }

		static void Main(string[] args)
		{
			// Checked before any setup, so printing the version touches no configuration or
			// logging.
			if (args.Any(x => x == "--version"))
			{
				PrintVersion();
				return;
			}

			IRegistry registry = new Registry();
			IServices service = new Services();
			IUsers impersonation = new Users();
			Printers system = new Printers();
			IRenderer render = new Renderer();
			IUserScopeStorage userProfile = new UserScopeStorage();

			var removeQueues = args.Any(x => x == "-removequeues");
			// A separate log id keeps queue-removal runs apart from the running service's logs.
			var logId = "SecurePrintService" + (removeQueues ? "-removequeues" : "");

			// The password and storage hooks are assigned before registration and logging, so
			// later code finds them already set.
			ElteLix.SecurePullPrint.Service.SecurityUtil.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreatePrintScoutMachinePassword;
			LocalConfigImpl.KeyValueStorageFactory = () => new KeyValueStorage();
			ElteLix.PrintAgent.SecurityUtil.ProtectDataPasswordProvider = MachinePasswordManager.GetOrCreatePrintScoutMachinePassword;
			ServiceLocator.Register(registry, service, impersonation, system, render, userProfile);
			Logger.InitializeDefaultLogging(logId, Settings.LogsFolder, Settings.LogsIncludeVerbose);

			if (args.Any(x => x == "-removequeues"))
			{
				// Remove queues now
				system.RemoveQueues();
			}
			else
			{
				// Standard input is a terminal only when started by hand; under a service manager
				// the process waits for SIGTERM instead.
				bool tty = Syscall.isatty(UnixStream.StandardInputFileDescriptor);
				if (tty)
				{
					// Interactive: Log to console (only when started from terminal)
					Logger.AddLogger(new ConsoleLogger(Logger.SourceName));
				}

				SecurePrintService securePrintService = new SecurePrintService();
				DomainSocketServer ipcServer = new DomainSocketServer(securePrintService);
				JobReporter.JobReported += OnJobReported;

				// The service starts before the socket server, so requests arriving on the socket
				// find it running; shutdown reverses this order.
				securePrintService.Start();

				// Now listen on a Unix domain socket to receive requests from job sender
				ipcServer.Start();
				IsServiceRunning = true;

				EnsurePrintSettings();

				if (tty)
				{
					Console.WriteLine("Press 'Enter' key to exit...");
					Console.ReadLine();
				}
				else
				{
					# pragma warning disable 219
					// Blocks the main thread until SIGTERM arrives.
					using (UnixSignal termSignal = new UnixSignal(Signum.SIGTERM))
					{
						termSignal.WaitOne();
					}
					# pragma warning restore 219
				}

				// Stopping the socket server first means no new request reaches the service while
				// it shuts down.
				ipcServer.Stop();
				securePrintService.Stop();
				IsServiceRunning = false;
				Logger.Log($"SecurePrintService stopped.");
			}
		}

		private static void PrintVersion()
		{
			var assemblyPath = typeof(MainClass).Assembly.Location;
			var fileVersionInfo = System.Diagnostics.FileVersionInfo.GetVersionInfo(assemblyPath);
			Console.WriteLine(fileVersionInfo.FileVersion);
		}

		private static void EnsurePrintSettings()
		{
			// The default base path contains a space, so the script path is passed to bash in
			// quotes.
			var ensurePrintSettingsScript = KeyValueStorage.BaseInstallPath + "/PrintScout/PrinterDrivers/ensure_print_settings.sh";
			Logger.Log($"[SpoolerService.EnsurePrintSettings] running {ensurePrintSettingsScript}");
			// With dontThrow set, a failing script only shows up in the logged output.
			var result = MacHelper.ExecuteCmd("/bin/bash",
					$"\"{ensurePrintSettingsScript}\"",
					dontThrow: true);
			Logger.Log("[SpoolerService.EnsurePrintSettings] result.stdout: " + result.StdOut);
			Logger.Log("[SpoolerService.EnsurePrintSettings] result.stderr: " + result.StdErr);
		}

		/// <summary>
		/// Runs the helper synchronously on the raising thread with no timeout. A non-zero exit
		/// throws and is logged here, so the event source never sees it.
		/// </summary>
		private static void OnJobReported(object sender, EventArgs args)
		{
			try
			{
				MacHelper.ExecuteCmd(
					Path.Combine(KeyValueStorage.BaseInstallPath, "PrintScout", "JobSender.app/Contents/MacOS/JobSender"),
					"-sendSavedJobs");
			}
			catch (Exception ex)
			{
				Logger.LogError(ex, "[MainClass.OnJobReported] Exception in invoking JobSender -sendSavedJobs.");
			}
		}
	}

	public static class Misc
	{
		/// <summary>
		/// Short host name: 'mac01.local' gives 'mac01'.
		/// </summary>
		public static String MachineName => Environment.MachineName.Split('.')[0];
	}
}
