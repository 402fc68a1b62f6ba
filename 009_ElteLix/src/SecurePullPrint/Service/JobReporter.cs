/*
 * Records a released print job for later upload. ReportJob fills in finishing options, decoding
 * them from the job's base64 IPP attributes when none are passed. It then rescales the job's page
 * and sheet counts to those options and enriches the job's JSON metadata. Last, it writes an
 * encrypted transaction file into the JobUpload folder. The counts must be adjusted before the
 * metadata merge so that the stored Contents reflects them, and job.MetaData must be rewritten
 * before the transaction is saved because that step reads it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.AssetManagement;
using ElteLix.IppCore;
using ElteLix.SecurePullPrint.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElteLix.SecurePullPrint.Service
{
	/// <summary>
	/// Stateless apart from the static event, so the shared Instance and any new instance behave
	/// the same.
	/// </summary>
	public class JobReporter : IJobReporter
	{
		public static JobReporter Instance { get; } = new JobReporter();
		/// <summary>
		/// Raised with a null sender and empty args only after a transaction file has been fully
		/// written. Failed writes never raise it.
		/// </summary>
		public static event EventHandler JobReported;

		public void ReportJob(Job job, FinishingOptions finishingOptions, string printerAddress, bool isReprint, JobManager.JobReleaseTransactionType transactionType)
		{
			if (job == null)
			{
				throw new ArgumentNullException(nameof(job));
			}

			if (finishingOptions == null)
			{
				// When this also yields null, the null-conditional checks below skip finishing,
				// and AddFinishingOptionsToJobMetadata returns early.
				finishingOptions = OptionsFromIppAttributes(job);
			}

			if (finishingOptions?.Copies != null || finishingOptions?.Duplex != null || finishingOptions?.Mono != null)
			{
				ApplyFinishingOptionsToJobContents(job, finishingOptions);
			}
			else
			{
				Logger.Log($"[JobReporter.ReportJob] Null finishing options. Wont apply finishing to job.MetaData");
			}

			// Null when MetaData is empty or not valid JSON. ReportPrintTransaction then throws on
			// empty metadata, and the catch below only logs it.
			var analyticsMetaData = GetJobAnalyticsMetaData(job);
			if (analyticsMetaData != null)
			{
				ApplyApplicationToJobMetadata(job, analyticsMetaData);
				ApplyOpenIdLoginEmailToJobMetadata(job, analyticsMetaData);
				ApplyActivityCorrelationIdToJobMetadata(job, analyticsMetaData);
				AddFinishingOptionsToJobMetadata(job, finishingOptions, analyticsMetaData);
				job.MetaData = analyticsMetaData.ToString();
			}

			try
			{
				// Errors here are logged and swallowed, so a failed upload record never fails the
				// release itself.
				ReportPrintTransaction(job, printerAddress, isReprint, transactionType);
			}
			catch (Exception e)
			{
				Logger.LogError($"[{nameof(JobReporter)}.{nameof(ReportJob)}] ReportPrintTransaction failed. {e}");
			}
		}

		private static JObject GetJobAnalyticsMetaData(Job job)
		{
			// Returns null rather than an empty object, so callers skip all metadata enrichment.
			if (string.IsNullOrEmpty(job.MetaData))
			{
				return null;
			}
			try
			{
				return JObject.Parse(job.MetaData);
			}
			catch (Exception e)
			{
				Logger.LogError("[JobReporter.GetJobAnalyticsMetaData] Exception: " + e.Message);
			}
			return null;
		}

		/// <summary>
		/// Adds application metadata to the job.
		/// </summary>
		static void ApplyApplicationToJobMetadata(Job job, JObject analyticsMetaData)
		{
			// Skips when the job has no application or the application has neither a name nor a
			// description. Otherwise it replaces the stored token only when it differs
			// structurally, so unchanged metadata produces no log entry.
			if (job.Application?.Name == null && job.Application?.Description == null) return;

			var jtoken = analyticsMetaData["Application"];
			var newAppJtoken = JToken.FromObject(job.Application);

			if (!JToken.DeepEquals(newAppJtoken, jtoken))
			{
				Logger.Log($"[JobReporter.ApplyApplicationToJobMetadata] Updating Application from {jtoken?.ToString(Formatting.None)} to {newAppJtoken.ToString(Formatting.None)}");
				analyticsMetaData["Application"] = newAppJtoken;
			}
		}

		static void ApplyOpenIdLoginEmailToJobMetadata(Job job, JObject analyticsMetaData)
		{
			if (string.IsNullOrEmpty(job.OpenIdLoginEmail))
			{
				return;
			}

			Logger.Log($"[JobReporter.ApplyOpenIdLoginEmailToJobMetadata] Updating OpenIdLoginEmail to {job.OpenIdLoginEmail}");
			analyticsMetaData["OpenIdLoginEmail"] = job.OpenIdLoginEmail;
		}

		static void ApplyActivityCorrelationIdToJobMetadata(Job job, JObject analyticsMetaData)
		{
			Logger.Log($"[{nameof(JobReporter)}.{nameof(ApplyActivityCorrelationIdToJobMetadata)}] Updating ActivityCorrelationId to {job.Identifier}");
			analyticsMetaData["ActivityCorrelationId"] = job.Identifier;
		}

		public static void ApplyFinishingOptionsToJobContents(Job job, FinishingOptions finishingOptions)
		{
			if (job == null)
			{
				throw new ArgumentNullException(nameof(job));
			}

			if (finishingOptions == null)
			{
				return;
			}

			// The checks run in list order and stop at the first hit. Each lambda's earlier
			// entries guarantee that the parents it dereferences are non-null, so reordering them
			// could throw NullReferenceException.
			var conditions = new List<Tuple<Func<bool>, string>>();
			conditions.Add(new Tuple<Func<bool>, string>(() => job.SupportedOptions == null, "job.SupportedOptions is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.SupportedOptions.Finishing == null, "job.SupportedOptions.Finishing is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.Contents == null, "job.Contents is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.Contents.Counts == null, "job.Contents.Counts is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.Contents.Duplex == null, "job.Contents.Duplex is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.Contents.Counts.Copies == null, "job.Contents.Counts.Copies is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.Contents.Counts.Pages == null, "job.Contents.Counts.Pages is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.Contents.Counts.PagesBW == null, "job.Contents.Counts.PagesBW is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.Contents.Counts.PagesColor == null, "job.Contents.Counts.PagesColor is null"));
			conditions.Add(new Tuple<Func<bool>, string>(() => job.Contents.Counts.Sheets == null, "job.Contents.Counts.Sheets is null"));

			foreach (var condition in conditions)
			{
				var testFunc = condition.Item1;
				var message = condition.Item2;
				if (testFunc())
				{
					Logger.Log($"[{nameof(JobReporter)}.{nameof(ApplyFinishingOptionsToJobContents)}] Not applying finishing options to job {job.Identifier} contents: {message}");
					return;
				}
			}

			var contents = job.Contents;
			var counts = job.Contents.Counts;

			Logger.Log($"[{nameof(JobReporter)}.{nameof(ApplyFinishingOptionsToJobContents)}] Applying finishing options to job {job.Identifier} contents: {JsonConvert.SerializeObject(job.Contents)}");

			// Folds colour pages into black-and-white, for example BW 6 and colour 4 become BW 10
			// and colour 0. It needs both the request and the job's support flag.
			if (finishingOptions.Mono == true && job.SupportedOptions.Finishing.Mono == true)
			{
				if (counts.PagesColor > 0)
				{
					counts.PagesBW = counts.PagesBW + counts.PagesColor;
					counts.PagesColor = 0;
				}
			}

			if (finishingOptions.Duplex != null && job.SupportedOptions.Finishing.Duplex == true)
			{
				if (contents.Duplex != finishingOptions.Duplex)
				{
					if (finishingOptions.Duplex == true)
					{
						contents.Duplex = true;
						// Rounds up when halving, for example 5 sheets become 3.
						counts.Sheets = (counts.Sheets + 1) / 2;
					}
					else
					{
						contents.Duplex = false;
						// Assumes one sheet per page when simplex.
						counts.Sheets = counts.Pages;
					}
				}
			}

			if (finishingOptions.Copies != null && job.SupportedOptions.Finishing.Copies == true)
			{
				// Counts are treated as totals over all copies. They are first reduced to a single
				// copy, then multiplied out. For example, with BW 6, colour 4, 5 sheets, 2 copies
				// and duplex, one copy gives BW 3, colour 2, 5 pages and round(2.5) = 2 sheets,
				// raised to the minimum of 3. Asking for 3 copies then gives BW 9, colour 6, 15
				// pages and 9 sheets.
				if (finishingOptions.Copies != counts.Copies)
				{
					int oldPagesBW = CountForSingleCopy(counts.PagesBW, counts.Copies);
					int oldPagesColor = CountForSingleCopy(counts.PagesColor, counts.Copies);
					int oldPages = oldPagesBW + oldPagesColor;
					int oldSheets = CountForSingleCopy(counts.Sheets, counts.Copies);

					// Ensure the Sheet count is correct
					int minimumSheets = (contents.Duplex == false) ? oldPages : (oldPages + 1) / 2;
					if (oldSheets < minimumSheets)
					{
						oldSheets = minimumSheets;
					}

					counts.Copies = finishingOptions.Copies;
					counts.PagesBW = oldPagesBW * finishingOptions.Copies;
					counts.PagesColor = oldPagesColor * finishingOptions.Copies;
					counts.Pages = oldPages * finishingOptions.Copies;
					counts.Sheets = oldSheets * finishingOptions.Copies;
				}
			}

			Logger.Log($"[{nameof(JobReporter)}.{nameof(ApplyFinishingOptionsToJobContents)}] Applied finishing options to job {job.Identifier} contents: {JsonConvert.SerializeObject(job.Contents)}");
		}

		static int CountForSingleCopy(int? count, int? copies)
		{
			// Zero or null counts stay zero, and a null or single copy count means the total
			// already equals one copy.
			if (count == null || count == 0)
			{
				return 0;
			}

			if (copies == null || copies == 1)
			{
				return (int)count;
			}
			else
			{
				// Math.Round uses banker's rounding, so 2.5 becomes 2. Any nonzero count never
				// drops below 1, for example 1 page over 3 copies gives 0.33, which is raised to
				// 1.
				var value = (int)Math.Round(((float)count) / ((float)copies));
				return value < 1 ? 1 : value;
			}
		}

		static void AddFinishingOptionsToJobMetadata(Job job, FinishingOptions finishingOptions, JObject analyticsMetaData)
		{
			if (finishingOptions == null)
			{
				return;
			}

			// Only updates a Contents object that already exists in the metadata. Overlapping
			// properties take the values from job.Contents, and the key is never created when it
			// is absent.
			if (analyticsMetaData["Contents"] is JObject contentsJToken && job.Contents != null)
			{
				// Merge based on overlapping (ours takes precedence)
				contentsJToken.Merge(JToken.FromObject(job.Contents));
			}

			Logger.Log($"[{nameof(JobReporter)}.{nameof(AddFinishingOptionsToJobMetadata)}] Adding modified finishing options to job {job.Identifier} metadata");
			// Stores the requested options as given, even those skipped because the job does not
			// support them.
			analyticsMetaData["ModifiedFinishingOptions"] = JToken.FromObject(finishingOptions);
		}

		static void ReportPrintTransaction(Job job, string printerAddress, bool isReprint, JobManager.JobReleaseTransactionType transactionType)
		{
			if (string.IsNullOrEmpty(job.MetaData))
			{
				throw new InvalidOperationException("job.MetaData must not be empty.");
			}
			// A newline is rejected as well as an empty address.
			if (string.IsNullOrEmpty(printerAddress) || printerAddress.IndexOf('\n') >= 0)
			{
				throw new InvalidOperationException("printerAddress cannot be empty or contain invalid character");
			}
			var dataFolder = Path.Combine(Settings.AppDataFolder, "JobUpload");
			// Ordinary releases reuse the job identifier and overwrite any earlier file via
			// FileMode.Create. Reprints probe for a free name instead: id#reprint, then
			// id#reprint1, id#reprint2 and so on.
			var filename = Path.Combine(dataFolder, job.Identifier.ToString() + (isReprint ? "#reprint" : ""));
			for (var collisionCount = 1; isReprint && File.Exists(filename); ++collisionCount)
			{
				filename = Path.Combine(dataFolder, job.Identifier.ToString() + "#reprint" + collisionCount.ToString());
			}

			var dict = new Dictionary<string, object>
			{
				{"PrinterAddress", printerAddress},
				{"IsReprint", isReprint},
				{"TransactionType", transactionType.ToString()},
				{"ReleaseTime", DateTime.UtcNow.ToString("o")}
			};

			// Added unconditionally, so the key is present even when the region value is null.
			dict.Add("DataPrivacyRegion", job.DataPrivacyRegion);
			dict.Add("JobMetaData", job.MetaData);

			Utilities.EnsureFolderExists(dataFolder, false);
			using (var fs = new FileStream(filename, FileMode.Create))
			{
				// The JSON is written through the encrypting stream, and disposing the writer
				// flushes it before the file stream closes.
				SecurityUtil.MachineEncrypt(fs, (secureStream) =>
				{
					using (var writer = new StreamWriter(secureStream))
					{
						writer.Write(JsonConvert.SerializeObject(dict));
					}
				});
			}

			JobReported?.Invoke(null, EventArgs.Empty);
		}

		private static FinishingOptions OptionsFromIppAttributes(Job job)
		{
			// mono, duplex

			if (string.IsNullOrEmpty(job.IppAttributes))
			{
				return null;
			}

			try
			{
				var bytes = Convert.FromBase64String(job.IppAttributes);
				var ippMessage = new IppMessage(bytes, 0, bytes.Length);

				var ippColorMode = ippMessage.JobAttributes.Find(a => a.Name == "print-color-mode");
				var ippSidesMode = ippMessage.JobAttributes.Find(a => a.Name == "sides");

				// Mono is true for any present print-color-mode other than "color" and null when
				// the attribute is absent. Duplex is true for any "two-sided-…" sides value, false
				// for other values and null when absent. Copies is left unset.
				var options = new FinishingOptions
				{
					Mono = ippColorMode != null ? ippColorMode.GetValue<string>() != "color" : (bool?)null,
					Duplex = ippSidesMode?.GetValue<string>().StartsWith("two-sided")
				};

				// Marks the decoded options as supported so that
				// ApplyFinishingOptionsToJobContents does not skip them for missing support flags.
				AdjustSupportedOptions(job, options);

				Logger.Log($"[JobReporter.OptionsFromIppAttributes] mono:'{options.Mono}' duplex:'{options.Duplex}'");
				return options;
			}
			catch (Exception e)
			{
				// A bad base64 string or an unparsable IPP message lands here and yields null,
				// which leaves the job unadjusted.
				Logger.LogError(e, "[JobReporter.OptionsFromIppAttributes]");
			}
			return null;
		}

		private static void AdjustSupportedOptions(Job job, FinishingOptions options)
		{
			if (job.SupportedOptions == null)
			{
				job.SupportedOptions = new SupportedOptions();
			}

			var supOptions = job.SupportedOptions;
			var supFin = supOptions.Finishing ?? (supOptions.Finishing = new SupportedFinishingOptions());

			// Only ever turns support flags on. A false option leaves any existing flag unchanged.
			if (options.Mono == true)
			{
				supFin.Mono = true;
			}

			if (options.Duplex == true)
			{
				supFin.Duplex = true;
			}
		}
	}

}
