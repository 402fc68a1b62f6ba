/*
 * Describes a print queue by name, URI and description, and classifies it by URI pattern. For
 * secure-delivery-port URIs it recovers attached DirectPrinter settings from the query string.
 * Those settings come either inline as Base64 JSON in 'tag', or from a JSON file named by
 * 'tagFile' inside a given store folder.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using ElteLix.SecurePullPrint.Core;

namespace SecurePullPrint.Service.Mac
{
	using Evritro.Mps.SecurePullPrint.Interfaces;
	using ElteLix.SecurePullPrint.Service;

	internal class PrinterInfo
	{
		public string Name; //comp_printscout == PrinterQueue.Name
		public string Uri; //paagent://SecureDeliveryPort
		public string Description; //secure printer:49298/ipp/print/secureprinter

		/// <summary>
		/// Neither pattern is anchored, so a match anywhere in the URI counts; IsMatch ignores the
		/// captured port.
		/// </summary>
		static readonly Regex SecurePrinterSdpPattern = new Regex("paagent://SecureDeliveryPort", RegexOptions.IgnoreCase);
		static readonly Regex SecurePrinterIppPattern = new Regex(@".+:(?<port>\d+)/ipp/print/secureprinter", RegexOptions.IgnoreCase);

		public bool IsSecureDeliveryPortPrinter()
		{
			return SecurePrinterSdpPattern.IsMatch(Uri ?? "");
		}

		public bool IsLocalHostedIppPrinter()
		{
			return SecurePrinterIppPattern.IsMatch(Uri ?? "");
		}

		public DirectPrinter GetDirectPrinterAttached(string tagStore)
		{
			if (!IsSecureDeliveryPortPrinter())
			{
				return null;
			}

			if (!System.Uri.TryCreate(this.Uri, UriKind.Absolute, out var uri))
			{
				return null;
			}

			// Takes the first query parameter starting with 'tag=' or 'tagFile=' and splits at the
			// first '=' only, so Base64 padding stays in the value. Example: '?a=1&tagFile=p.json'
			// gives ['tagFile', 'p.json']. With no such parameter kvArry is null, which also fails
			// the length test below.
			var kvArry = (uri.Query ?? "").TrimStart('?')
				.Split('&')
				.FirstOrDefault(x => x.StartsWith("tag=") || x.StartsWith("tagFile="))?
				.Split("=".ToCharArray(), 2);

			if (kvArry?.Length != 2)
			{
				return null;
			}
			if (kvArry[0] == "tag")
			{
				return CreateFromTag(kvArry[1]);
			}
			else
			{
				return CreateFromTagFile(tagStore, kvArry[1]);
			}
		}

		private static DirectPrinter CreateFromTag(string tag)
		{
			// Invalid Base64 throws FormatException to the caller.
			var dataBytes = Convert.FromBase64String(tag);
			return JsonConvert.DeserializeObject<DirectPrinter>(System.Text.Encoding.UTF8.GetString(dataBytes));
		}

		private static DirectPrinter CreateFromTagFile(string tagStore, string tagFile)
		{
			// The trailing separator keeps a sibling folder such as /store2 from passing a prefix
			// test against /store. Example: tagFile '../x.json' resolves outside root and yields
			// null. An absolute tagFile replaces root in Combine and is accepted only if it lies
			// inside the store.
			var root = System.IO.Path.GetFullPath(tagStore).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, tagFile));
			if (!path.StartsWith(root, StringComparison.Ordinal))
			{
				return null;
			}
			return JsonConvert.DeserializeObject<DirectPrinter>(System.IO.File.ReadAllText(path));
		}
	}
}
