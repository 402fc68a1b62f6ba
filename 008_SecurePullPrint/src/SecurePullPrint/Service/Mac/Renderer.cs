/*
 * Prints templates to a secure print queue on macOS and renders built-in templates to raw PCL
 * bytes. PrintToSppQueue either downloads an image to a temp file and submits it with lp, or
 * writes a JSON job description to a temp file and runs the bundled SetupGuide executable with
 * that path; in both cases the temp file is deleted afterwards. RenderToRaw returns PCL bytes that
 * TemplateManager loads by branded file name, and for the card-registration template it
 * substitutes the registration code. Branding and the TemplateManager are created lazily on first
 * use.
 */
namespace SecurePullPrint.Service.Mac
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Text;
	using Newtonsoft.Json;
	using ElteLix.PrintAgent;
	using ElteLix.SecurePullPrint.Core;
	using ElteLix.SecurePullPrint.Service;
	using ElteLix.SecurePullPrint.Service.OsSpecific;

	public class Renderer : IRenderer
	{
		/// <summary>
		/// These names are matched by substring against incoming template names and also form the
		/// branded PCL file names.
		/// </summary>
		private static string CardRegistrationTemplate = "CardRegistrationTemplate";
		private static string CardRegistrationDisabled = "CardRegistrationDisabled";

		private readonly Lazy<string> branding;
		private readonly Lazy<TemplateManager> templateManager;
		/// <summary>
		/// Static initializers run in declaration order, so this array sees the two names above;
		/// declaring it before them would fill it with nulls.
		/// </summary>
		private static string[] BuiltInTemplates = new [] { CardRegistrationTemplate, CardRegistrationDisabled};

		public Renderer()
		{
			this.branding = new Lazy<string>(() => ElteLix.SecurePullPrint.Service.BrandingHelper.ProductBrand);
			// The TemplateManager is built only when first needed and is rooted at
			// ApplicationDataPath/SpoolerService/PrintTemplates.
			this.templateManager = new Lazy<TemplateManager>(() => new TemplateManager(Path.Combine(KeyValueStorage.ApplicationDataPath, "SpoolerService", "PrintTemplates")));
		}

		public string Branding => branding.Value;

		/// <summary>
		/// Gets the shared template version of the current renderer.
		/// </summary>
		public string SharedTemplateVersion => templateManager.Value.SharedTemplateVersion;

		/// <summary>
		/// This method will be deprecated.
		/// </summary>
		/// <param name="sppQueueName"></param>
		/// <param name="data"></param>
		/// <param name="documentName"></param>
		/// <exception cref="InvalidOperationException"></exception>
		public void PrintToSppQueue(string sppQueueName, TemplatePrintData data, string documentName)
		{
			Logger.Log($"[Renderer.PrintToSppQueue] Printing to SPP Queue {sppQueueName}...");

			if (data.TemplatePrintType == TemplatePrintType.Image)
			{
				string tmpFileName = null;

				try
				{
					// png or jpg
					tmpFileName = DownloadImage(data.Template);

					SendFileToPrinter(tmpFileName, sppQueueName, documentName);

					Logger.Log("[Renderer.PrintToSppQueue] Image downloaded and sent to printer.");
				}
				finally
				{
					// tmpFileName stays null if DownloadImage throws, so deletion runs only after
					// a temp path has been returned.
					if (!string.IsNullOrEmpty(tmpFileName))
					{
						DeleteFileNoThrow(tmpFileName);
					}
				}
			}
			else if (data.TemplatePrintType == TemplatePrintType.Shared)
			{
				// This is a substring test, so any name containing either marker passes; a null
				// Template throws NullReferenceException here. Print types other than Image and
				// Shared do nothing.
				if(!data.Template.Contains(CardRegistrationTemplate) && !data.Template.Contains(CardRegistrationDisabled))
				{
					throw new InvalidOperationException($"Shared template '{data.Template}' not found.");
				}

				// this supports legacy behaviour for SPP, template set by agent plugin
				var templateName = data.Template.Contains(CardRegistrationTemplate) ? CardRegistrationTemplate : CardRegistrationDisabled + ".html";

				// Newtonsoft serializes TemplatePrintConfig's public fields, and the paper size is
				// always Letter.
				var jsonConfig = JsonConvert.SerializeObject(new TemplatePrintConfig()
				{
					Template = templateName,
					Printer = sppQueueName,
					JobName = documentName,
					Texts = data.Texts,
					PaperSize = "Letter"
				});

				var tempFilename = Path.GetTempFileName();

				// Doubling the quotes keeps the path inside the quoted -templatePrint:"..."
				// argument.
				var sanitisedFilename = tempFilename.Replace("\"", "\"\"");
				var configFile = $"-templatePrint:\"{sanitisedFilename}\"";
				var executable = Path.Combine(KeyValueStorage.BaseInstallPath, "PrintScout", "SetupGuide.app", "Contents", "MacOS", "SetupGuide");

				try
				{
					File.WriteAllText(tempFilename, jsonConfig);

					var result = MacHelper.ExecuteCmd(executable, configFile);
					Logger.Log($"[Renderer.PrintToSppQueue] Renderer ouput: {result.StdOut}");

					Logger.Log("[Renderer.PrintToSppQueue] Template printed to printer.");
				}
				finally
				{
					// Runs whether ExecuteCmd returns or throws, so the config file does not
					// outlive the call.
					DeleteFileNoThrow(tempFilename);
				}
			}
		}

		/// <summary>
		/// Raw printing intended for WFI.
		/// </summary>
		/// <param name="data"> required template data. </param>
		/// <returns>Print data in pcl</returns>
		public byte[] RenderToRaw(TemplatePrintData data)
		{
			if(data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}
			if(data.TemplatePrintType != TemplatePrintType.Shared)
			{
				Logger.Log($"[Renderer.RenderToRaw] TemplatePrintType is not Shared.");
				return null;
			}
			var templateName = GetTemplateName(data.Template);
			// The built-in name must contain templateName, ignoring case. For example,
			// "cardregistration" matches both entries, and an empty name from a null template
			// matches every entry and later falls through to the not-found log.
			if(BuiltInTemplates.Where(x => x.IndexOf(templateName, StringComparison.OrdinalIgnoreCase) != -1).Count() <= 0)
			{
				Logger.Log($"[Renderer.RenderToRaw] template: {templateName} is not found in built in templates : {data.Template}");
				return null;
			}
			try
			{
				string value = KeyValueStorage.Instance.ReadString("PclTemplatePrintDisabled");
				// Any value other than "true" in any case, including a missing one, leaves PCL
				// rendering enabled.
				if(string.Compare(value, "true", StringComparison.OrdinalIgnoreCase) == 0)
				{
					Logger.Log($"[Renderer.RenderToRaw] PclTemplatePrint is disabled.");
					return null;
				}
				// "CardRegistrationDisabled" does not contain "CardRegistrationTemplate", so the
				// two branches cannot both match.
				if(templateName?.IndexOf(CardRegistrationTemplate, StringComparison.OrdinalIgnoreCase) != -1)
				{
					// For example, with brand B this loads "B-CardRegistrationTemplate.pcl".
					var pclData = templateManager.Value.TryGetTemplateData($"{Branding}-{CardRegistrationTemplate}.pcl");
					// A missing RegistrationCode key throws KeyNotFoundException, which the catch
					// below turns into null.
					var textToReplace = data.Texts["RegistrationCode"];
					var registrationCodeTemplate = Encoding.UTF8.GetBytes("REGO-CODE");
					// The "REGO-CODE" placeholder must occur exactly once, otherwise
					// InvalidDataException is thrown and caught below.
					return ReplaceExactOnce(pclData, registrationCodeTemplate, Encoding.UTF8.GetBytes(textToReplace));
				}
				if (templateName?.IndexOf(CardRegistrationDisabled, StringComparison.OrdinalIgnoreCase) != -1)
				{
					return templateManager.Value.TryGetTemplateData($"{Branding}-{CardRegistrationDisabled}.pcl");
				}

				Logger.Log($"[Renderer.RenderToRaw] template: {templateName} is not found : {data.Template}");
			}
			catch (Exception ex)
			{
				// Callers therefore get the same null for a disabled, unsupported or failed
				// render.
				Logger.LogError(ex, $"[Renderer.RenderToRaw]");
			}
			return null;
		}

		/// <summary>
		/// checks if the template exists.
		/// </summary>
		/// <param name="template">template file name</param>
		public bool TemplateExists(string template)
		{
			var templateName = GetTemplateName(template);
			// Built-in names are checked first with the same substring rule; otherwise the full
			// name, extension included, goes to the manager.
			if (BuiltInTemplates.Where(x => x.IndexOf(templateName, StringComparison.OrdinalIgnoreCase) != -1).Count() > 0)
			{
				return true;
			}
			return templateManager.Value.TemplateExists(template);
		}

		/// <summary>
		/// Gets the template name without the file extention.
		/// </summary>
		/// <param name="template">template including file extensions</param>
		/// <returns>template name without file extensions.</returns>
		public string GetTemplateName(string template)
		{
			// Keeps only the text before the first dot: "a.b.pcl" gives "a", and null gives "".
			return template?.Split('.')[0] ?? "";
		}

		/// <summary>
		/// Updates the shared template overrides.
		/// </summary>
		/// <param name="zipFileToCopy">zip file location</param>
		public void UpdateTemplateOverrides(string zipFileToCopy)
		{
			templateManager.Value.UpdateTemplateOverrides(zipFileToCopy);
		}

		private string DownloadImage(string url)
		{
			// GetTempFileName creates an empty file, which DownloadFile then overwrites.
			var tmpFileName = Path.GetTempFileName();

			using (var client = new WebClient())
			{
				// A failed download throws out of PrintToSppQueue.
				client.DownloadFile(url, tmpFileName);
			}

			return tmpFileName;
		}

		private static bool SendFileToPrinter(string spoolFile, string printerName, string jobName)
		{
			try
			{
				// Backslash-escaping embedded quotes keeps each name a single lp argument.
				var arguments = $"-d \"{printerName.Replace("\"", "\\\"")}\" " +
								$"-t \"{jobName.Replace("\"", "\\\"")}\" " +
								$"\"{spoolFile.Replace("\"", "\\\"")}\"";

				Logger.Log($"[{nameof(Renderer)}.{nameof(SendFileToPrinter)}] lp {arguments}");

				MacHelper.ExecuteCmd("/usr/bin/lp", arguments);
				// True means only that ExecuteCmd returned without throwing; exceptions are logged
				// and give false.
				return true;
			}
			catch (Exception e)
			{
				Logger.LogError($"[{nameof(Renderer)}.{nameof(SendFileToPrinter)}] Exception:" + e.Message);
			}

			return false;
		}

		private static void DeleteFileNoThrow(string filename)
		{
			try
			{
				File.Delete(filename);
			}
			catch (Exception)
			{
				// Failures are logged only at verbose level and never raised.
				Logger.LogVerbose($"[{nameof(Renderer)}.{nameof(DeleteFileNoThrow)}] cannot remove {filename}.");
			}
		}

		/// <summary>
		/// Scans left to right, copying bytes and splicing in the replacement at each match. Trace:
		/// data "xxREGO-CODEyy" (13 bytes) with the 9-byte pattern gives limit 4; a match is found
		/// at i=2, the replacement is appended, i jumps to 11, and "yy" is copied.
		/// </summary>
		private static byte[] ReplaceExactOnce(byte[] data, byte[] pattern, byte[] replacement)
		{
			var target = new List<byte>(data.Length);
			var count = 0;
			// This is the last start index at which the pattern fits; it is negative when the
			// pattern is longer than the data, so no match is tried and count stays 0.
			var limit = data.Length - pattern.Length;
			Predicate<int> isMatch = (int offset) =>
			{
				for (var idx = 0; idx < pattern.Length; ++idx)
				{
					if (data[offset + idx] != pattern[idx])
					{
						return false;
					}
				}
				return true;
			};

			var i = 0;
			while (i < data.Length)
			{
				// The i <= limit guard keeps isMatch from reading past the end of data.
				if (i <= limit && isMatch(i))
				{
					++count;
					target.AddRange(replacement);
					// Skipping past the matched bytes means overlapping occurrences are not
					// counted twice.
					i += pattern.Length;
				}
				else
				{
					target.Add(data[i++]);
				}
			}

			// The count is checked only after the full scan, so a second match is still found and
			// rejected.
			if (count == 0)
			{
				throw new System.IO.InvalidDataException("No matche found in ReplaceExactOnce.");
			}
			if (count >= 2)
			{
				throw new System.IO.InvalidDataException("Too many matches found in ReplaceExactOnce.");
			}
			return target.ToArray();
		}
	}

	/// <summary>
	/// Shape of the JSON job file written by PrintToSppQueue and passed to SetupGuide.
	/// </summary>
	internal class TemplatePrintConfig
	{
		public string Template;
		public string Printer;
		public string JobName;
		public Dictionary<string, string> Texts;
		public string PaperSize;
	}
}
