/*
 * Reads encrypted job upload files from the SpoolerService/JobUpload folder under the agent's data
 * path, rebuilds each job with transaction, reprint and network destination details, applies
 * information protection and hands the job to the injected poster. A 60-second timer calls Pump
 * after Start, and Pump can also be called directly; an interlocked flag lets only one pump run at
 * a time. A file that cannot be read is deleted, while a file whose processing throws is kept and
 * tried again on a later pump. Instance wires the default dependencies; tests can inject their
 * own.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Timers;
using Microsoft.Win32;
using ElteLix.PrintAgent.Logging;
using ElteLix.PrintAgent.Contracts;
using ElteLix.PrintAgent.Contracts.AgentSettings;
using Timer = System.Timers.Timer;
using Newtonsoft.Json;
using static ElteLix.SecurePullPrint.Core.DateTimeExtension;

namespace ElteLix.PrintAgent
{
	internal class JobUploadProcessing
	{
		private readonly ISettingsManager _settingsManager;
		private readonly IJobPosting _jobPosting;
		private readonly IInformationProtectionManager _informationProtectionManager;
		private readonly Action<Destination> _jobDestinationSnmpCollector;
		private readonly Func<string, IPAddress> _ipAddressResolver;

		public static JobUploadProcessing Instance { get; } = new JobUploadProcessing(SettingsManager.Instance, JobPosting.Instance, InformationProtectionManager.Instance, JobParser.CollectSnmpInfo, DnsResolveIpAddress);

		/// <summary>
		/// 60000 ms is one minute; the timer does not fire until Start is called.
		/// </summary>
		private readonly Timer _jobUploadMonitoringTimer = new Timer(60000);
		/// <summary>
		/// 0 means idle and 1 means a pump is running; it is only changed through Interlocked.
		/// </summary>
		private int jobUploadInProcessing = 0;

		public JobUploadProcessing(ISettingsManager settingsManager, IJobPosting jobPosting, IInformationProtectionManager informationProtectionManager, Action<Destination> jobDestinationSnmpCollector, Func<string, IPAddress> ipAddressResolver)
		{
			// Every dependency is required, so a null argument fails at construction rather than
			// during a pump.
			this._settingsManager = settingsManager ?? throw new ArgumentNullException(nameof(settingsManager));
			this._jobPosting = jobPosting ?? throw new ArgumentNullException(nameof(jobPosting));
			this._informationProtectionManager = informationProtectionManager ?? throw new ArgumentNullException(nameof(informationProtectionManager));
			this._jobDestinationSnmpCollector = jobDestinationSnmpCollector ?? throw new ArgumentNullException(nameof(jobDestinationSnmpCollector));
			this._ipAddressResolver = ipAddressResolver ?? throw new ArgumentNullException(nameof(ipAddressResolver));

			// monitor for job upload
			_jobUploadMonitoringTimer.Elapsed += JobUploadMonitoringTimer_Elapsed;
		}

		public void Start()
		{
			Logger.Log("[JobUploadProcessing.Start] Initializing and listening for SettingsChanged events");
			// System.Timers.Timer raises Elapsed on thread-pool threads, so a tick can overlap a
			// direct Pump call; the flag in Pump handles this.
			this._jobUploadMonitoringTimer.Start();
		}

		public void Stop()
		{
			Logger.Log("[JobUploadProcessing.Stop]");
			this._jobUploadMonitoringTimer.Stop();
		}

		#region Queued job upload pump

		/// <summary>
		///		Monitor the job upload folder to determine when any left over
		///		job uploads for processing that need uploading.   This is a
		///		guarentee that any uploaded jobs made before the start even is
		///		registered will be run.
		/// </summary>
		private void JobUploadMonitoringTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			this.Pump();
		}

		/// <summary>Collects the job metadata from disk and posts it to the job tracking server(beacon).</summary>
		public void Pump()
		{
			// The flag is set to 1 only if it was 0; a concurrent caller sees 1 and returns at
			// once without waiting or queueing.
			if (Interlocked.CompareExchange(ref this.jobUploadInProcessing, 1, 0) == 0)
			{
				try
				{
					Logger.Log("[JobUploadProcessing.Pump]");

					var path = Path.Combine(LocalConfig.Current.ApplicationDataPath, "SpoolerService", "JobUpload");
					// A missing folder means nothing is queued; the finally block still clears the
					// flag on this early return.
					if (!Directory.Exists(path))
						return;

					foreach (var job in Directory.GetFiles(path))
					{
						ProcessFileUploadNoThrow(job);
					}
				}
				finally
				{
					// Resetting in finally keeps an exception from leaving the pump locked for
					// good.
					Interlocked.Exchange(ref this.jobUploadInProcessing, 0);
				}
			}
		}

		private void ProcessFileUploadNoThrow(string fullPath)
		{
			Logger.Log("[JobUploadProcessing.ProcessFileUploadNoThrow] Processing {0}", fullPath);
			try
			{
				JobUpload entry = ReadJob_NoThrow(fullPath);
				if (entry != null)
					ProcessJobUpload(entry);
				// An unreadable file comes back as null and is still deleted here; if
				// ProcessJobUpload throws, this line is skipped and the file remains.
				Utilities.DeleteFileNoThrow(fullPath);
			}
			catch (Exception ex)
			{
				// we only log off this error as repeated attempt will only repeat the issue (same error)
				// varying reasons including: 
				//  - failure to post to the server 
				//	- failure to get user information for KF
				//	- anything else could happen from now till eternity...
				Logger.LogError("[JobUploadProcessing.ProcessFileUploadNoThrow] Failed to process and post job. Exception: {0}", ex.Message);
			}
		}

		[DataContract]
		public class JobUpload
		{
			/// <summary>
			/// The release time is stored in the JSON as a round-trip string; the DateTime property
			/// below is not a data member and converts on every get and set.
			/// </summary>
			[DataMember(Name = "ReleaseTime")]
			private string _releaseTime;
			[DataMember]
			public string PrinterAddress { get; set; }
			[DataMember]
			public bool IsReprint { get; set; }
			[DataMember]
			public TransactionType TransactionType { get; set; }
			public DateTime ReleaseTime { get => _releaseTime.RoundTripToDateTime(); set => _releaseTime = value.RoundTripToString(); }
			[DataMember]
			public string DataPrivacyRegion { get; set; }
			[DataMember]
			public string JobMetaData { get; set; }
			/// <summary>
			/// Not a data member, so it is not read from the JSON; ReadJob_NoThrow fills it from
			/// JobMetaData.
			/// </summary>
			public Job Job { get; set; }
		}

		internal void ProcessJobUpload(JobUpload entry)
		{
			if (entry.TransactionType == TransactionType.LocalPrinting || entry.TransactionType == TransactionType.UniversalPrinting)
			{
				// Local and universal printing jobs are dropped only when the setting is
				// explicitly true; null settings or null JobTracking let them through.
				if (_settingsManager.Settings?.JobTracking?.DisableDirectReporting == true)
				{
					Logger.Log($"[JobUploadProcessing.ProcessFileUploadNoThrow] " +
							   $"DisableDirectReporting is set, '{entry.TransactionType}' job will not post to server.");
					return;
				}
			}

			var job = entry.Job;

			var ipAddress = TryResolveIpAddress(entry.PrinterAddress);
			// A host name gives Dns and is kept as Hostname; an IP literal gives a different type,
			// so Hostname stays null.
			var isDns = Uri.CheckHostName(entry.PrinterAddress) == UriHostNameType.Dns;
			if (entry.IsReprint)
			{
				// A reprint gets a fresh Identifier and keeps the earlier one as
				// ReprintIdentifier, so the server sees a distinct job linked to the first.
				job.ReprintIdentifier = job.Identifier;
				job.Identifier = Guid.NewGuid();
			}
			else
			{
				job.ReprintIdentifier = null;
			}
			job.Transaction = new Transaction
			{
				Type = entry.TransactionType,
				Time = entry.ReleaseTime
			};
			// Existing printer details are kept, but the destination is always rebuilt from the
			// upload entry.
			job.Printer = job.Printer ?? new Printer();
			job.Printer.Destination = new Destination
			{
				Type = DestinationType.Network,
				Network = new Network
				{
					IPAddress = ipAddress?.ToString(),
					Hostname = isDns ? entry.PrinterAddress : null
				}
			};

			// Called after the destination is built, so it receives the resolved address and host
			// name.
			_jobDestinationSnmpCollector(job.Printer.Destination);
			var information = _informationProtectionManager.GetInformationProtection(entry.DataPrivacyRegion);
			if (information == null)
			{
				Logger.Log("[JobUploadProcessing.ProcessFileUploadNoThrow] DataPrivacyRegion not tagged. Will try GetInformationProtectionForUser");
				// Used only when the region tag yields no protection settings.
				information = _informationProtectionManager.ResolveInformationProtection(job.User, false);
			}
			// The email is applied before trimming, so the protection step runs over the complete
			// job.
			JobParser.ApplyOpenIdEmail(job);
			JobParser.TrimJob(job, information, true);
			_jobPosting.PostJob(job);
		}

		private static JobUpload ReadJob_NoThrow(string fullPath)
		{
			try
			{
				JobUpload entry = null;
				using (var fs = File.OpenRead(fullPath))
				{
					// Decrypted content is handed to the callback, and entry is assigned inside
					// it.
					SecurityUtil.MachineDecrypt(fs, stream =>
					{
						using (var reader = new StreamReader(stream))
						{
							var raw = reader.ReadToEnd();
							// Content not starting with "{" throws, lands in the catch below and
							// returns null, so the caller deletes the file.
							if (!raw.StartsWith("{"))
								throw new InvalidOperationException("Legacy job upload data encountered. To discard.");
							entry = JsonConvert.DeserializeObject<JobUpload>(raw) ?? throw new InvalidOperationException("null JobUpload");
							entry.Job = Utilities.JsonDeserialize<Job>(entry.JobMetaData);
						}
					});
				}
				Logger.Log($"[JobUploadProcessing.ReadJob_NoThrow] Job loaded. Id:{entry.Job?.Identifier}, IsReprint:{entry.IsReprint}, Printer:{entry.PrinterAddress}, PrivacyRegion:{entry.DataPrivacyRegion}, Transaction:{entry.TransactionType}");
				return entry;
			}
			catch (Exception ex)
			{
				Logger.LogError("[JobUploadProcessing.ReadJob_NoThrow] Failed to read job. Exception: {0}", ex.Message);
				return null;
			}
		}

		private IPAddress TryResolveIpAddress(string address)
		{
			// IP literals are used as they are; only other strings go to the resolver, and any
			// exception it throws leaves result null.
			var result = TryParseIpAddress(address);
			if (result == null)
			{
				try
				{
					result = _ipAddressResolver(address);
				}
				catch { }
			}
			if (result == null)
			{
				Logger.LogWarning("[JobUploadProcessing.TryResolveIpAddress] Failed to resolve ip for hostname:{0}", address);
			}
			// An IPv6-only result is still returned, only with a warning.
			if (result?.AddressFamily == AddressFamily.InterNetworkV6)
			{
				Logger.LogWarning("[JobUploadProcessing.TryResolveIpAddress] Only got ipv6 for hostname:{0}", address);
			}
			return result;
		}

		private static IPAddress DnsResolveIpAddress(string address)
		{
			var addressList = Dns.GetHostEntry(address).AddressList;
			// IPv4 is preferred; the first IPv6 address is the fallback, and null is returned when
			// neither exists.
			var result = addressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork);
			result = result ?? addressList.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetworkV6);
			return result;
		}

		private static IPAddress TryParseIpAddress(string address)
		{
			if (!IPAddress.TryParse(address, out var result))
				return null;
			return result;
		}
		#endregion
	}
}
