namespace SecurePullPrint.Service.Mac
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using Newtonsoft.Json;
	using Evritro.Mps.PpdParser;
	using Evritro.Mps.SecurePullPrint.Interfaces;
	using ElteLix.PrintAgent;
	using ElteLix.SecurePullPrint.Core;
	using ElteLix.SecurePullPrint.Service;
	using ElteLix.SecurePullPrint.Service.Utils;

	public class PrintOptionModifier : IPrintOptionModifier
	{
		/// <summary>
		/// Maps each web-portal option name to the PPD feature keyword it sets; the portal sends
		/// the chosen value under the option name plus "-default".
		/// </summary>
		private static readonly Dictionary<string, string> WebPortalOptionMap = new Dictionary<string , string>
		{
			{ "print-color-mode", "*ColorModel" }, // with choices Color, Monochrome AND webPortal value is suffixed with '-default' e.g "print-color-mode-default"
			{ "sides", "*Duplex" }, // with choices "two-sided-long-edge", "two-sided-short-edge", "one-sided" AND webPortal value is suffixed with '-default' e.g "sides-default"
			{ "media-source", "*InputSlot" }, // with choices tray-1, tray-2 AND webPortal value is suffixed with '-default' e.g "media-source-default"
			{ "output-bin", "*OutputBin" }, // with choices tray-1, tray-2 AND webPortal value is suffixed with '-default' e.g "output-bin-default"
			{ "media-type", "*MediaType" }, // with choices cardstock, labels, letterhead, stationery, transparency AND webPortal value is suffixed with '-default' e.g "media-type-default"
			{ "staple", "*StapleLocation" }, // with choices staple, staple-top-left, staple-top-right, staple-bottom-left, staple-bottom-right, staple-dual-top, staple-dual-bottom, staple-dual-left, staple-dual-right, edge-stitch-top, edge-stitch-bottom, edge-stitch-left, edge-stitch-right, saddle-stitch AND webPortal value is suffixed with '-default' e.g "staple-default"
			{ "bind", "*BindType" }, // with choices bind, bind-top, bind-bottom, bind-left, bind-right AND webPortal value is suffixed with '-default' e.g "bind-default"
			{ "punch", "*PunchMedia" } // with choices punch, punch-top-left, punch-top-right, punch-bottom-left, punch-bottom-right, punch-dual-top, punch-dual-bottom, punch-dual-left, punch-dual-right AND webPortal value is suffixed with '-default' e.g "punch-default"
		};

		/// <summary>
		/// Keys are "option.value" as sent by the portal; values are the PPD choice names. An
		/// option whose portal value is absent becomes "not-specified", so every option here needs
		/// a ".not-specified" entry to get a PPD fallback.
		/// </summary>
		private static readonly Dictionary<string, string> WebPortalToPpdValueMap = new Dictionary<string , string>
		{
			// Print color
			{ "print-color-mode.color", "RGB"},
			{ "print-color-mode.monochrome", "Gray"},
			{ "print-color-mode.not-specified", "Gray" }, // convert not-specified to "Gray" not "Auto"

			// Media Size
			{ "media-size.iso_a3", "iso-a3"},
			{ "media-size.iso_a4", "iso-a4"},
			{ "media-size.iso_a5", "iso-a5"},
			{ "media-size.na_letter", "na-letter"},
			{ "media-size.na_legal", "na-legal"},
			{ "media-size.na_ledger_11x17in", "tabloid"}, // Mixed Media Size - 11×17in with na-letter size sets to Tabloid
			{ "media-size.not-specified", "na-letter"},

			// Print sides
			{ "sides.two-sided-long-edge", "DuplexNoTumble"},
			{ "sides.two-sided-short-edge", "DuplexTumble"},
			{ "sides.one-sided", "None"},
			{ "sides.not-specified", "None"}, // convert not-specified to "None"

			// Media Sources
			{ "media-source.tray-1", "Tray1"}, // same format as UIOption: 'Tray1'
			{ "media-source.tray-2", "Tray2"}, // same format as UIOption: 'Tray2'
			{ "media-source.tray-3", "Tray3"}, // same format as UIOption: 'Tray3'
			{ "media-source.tray-4", "Tray4"}, // same format as UIOption: 'Tray4'
			{ "media-source.tray-5", "Tray5"}, // same format as UIOption: 'Tray5'
			{ "media-source.tray-6", "Tray6"}, // same format as UIOption: 'Tray6'
			{ "media-source.tray-7", "Tray7"}, // same format as UIOption: 'Tray7'
			{ "media-source.tray-8", "Tray8"}, // same format as UIOption: 'Tray8'
			{ "media-source.tray-9", "Tray9"}, // same format as UIOption: 'Tray9'
			{ "media-source.tray-10", "Tray10"}, // same format as UIOption: 'Tray10'
			{ "media-source.manual", "Manual"}, // same format as UIOption: 'Manual'
			{ "media-source.not-specified", "Auto"}, 

			// Media Output Bin
			{ "output-bin.tray-1", "Tray1"}, // same format as UIOption: 'Tray1'
			{ "output-bin.tray-2", "Tray2"}, // same format as UIOption: 'Tray2'
			{ "output-bin.tray-3", "Tray3"}, // same format as UIOption: 'Tray3'
			{ "output-bin.tray-4", "Tray4"}, // same format as UIOption: 'Tray4'
			{ "output-bin.tray-5", "Tray5"}, // same format as UIOption: 'Tray5'
			{ "output-bin.tray-6", "Tray6"}, // same format as UIOption: 'Tray6'
			{ "output-bin.tray-7", "Tray7"}, // same format as UIOption: 'Tray7'
			{ "output-bin.tray-8", "Tray8"}, // same format as UIOption: 'Tray8'
			{ "output-bin.tray-9", "Tray9"}, // same format as UIOption: 'Tray9'
			{ "output-bin.tray-10", "Tray10"}, // same format as UIOption: 'Tray10'
			{ "output-bin.not-specified", "Auto"},

			// Paper Types
			{ "media-type.cardstock", "Cardstock"},
			{ "media-type.labels", "Labels"},
			{ "media-type.letterhead", "Letterhead"},
			{ "media-type.stationery", "Stationery"},
			{ "media-type.transparency", "Transparency"},
			{ "media-type.not-specified", "Auto"},

			// Finishing options
			{ "staple.staple", "SingleAuto"}, // not-specified with format - Staple-Edge-[Configuration, SingleAuto or DualAuto]
			{ "staple.staple-top-left", "SinglePortrait"}, // format - Staple-Edge-Configuration
			{ "staple.staple-top-right", "SingleLandscape"}, // format - Staple-Edge-Configuration
			{ "staple.staple-bottom-left", "SingleRevLandscape"}, // format - Staple-Edge-Configuration
			{ "staple.staple-bottom-right", "SingleRevPortrait"}, // format - Staple-Edge-Configuration
			{ "staple.staple-dual-top", "DualLandscape"}, // format - Staple-Edge-Configuration
			{ "staple.staple-dual-bottom", "DualRevLandscape"}, // format - Staple-Edge-Configuration
			{ "staple.staple-dual-left", "DualPortrait"}, // format - Staple-Edge-Configuration
			{ "staple.staple-dual-right", "DualRevPortrait"}, // format - Staple-Edge-Configuration
			{ "staple.edge-stitch-top", "EdgeStitchLandscape"}, // format - Staple-Edge-Configuration
			{ "staple.edge-stitch-bottom", "EdgeStitchRevLandscape"}, // format - Staple-Edge-Configuration
			{ "staple.edge-stitch-left", "EdgeStitchPortrait"}, // format - Staple-Edge-Configuration
			{ "staple.edge-stitch-right", "EdgeStitchRevPortrait"}, // format - Staple-Edge-Configuration
			{ "staple.saddle-stitch", "SaddleStitch"},
			{ "staple.not-specified", "None"}, 

			// Bind option
			{ "bind.bind", "BindAuto"}, // not-specified with format - Staple-Edge-[Configuration, SingleAuto or DualAuto]
			{ "bind.bind-top", "BindLandscape"}, // format - Staple-Edge-Configuration
			{ "bind.bind-bottom", "BindRevLandscape"}, // format - Staple-Edge-Configuration
			{ "bind.bind-left", "BindPortrait"}, // format - Staple-Edge-Configuration
			{ "bind.bind-right", "BindRevPortrait"}, // format - Staple-Edge-Configuration
			{ "bind.not-specified", "None"}, 

			// Punch Option
			{ "punch.punch", "SingleAuto"}, // not-specified with format - Punch-Edge-[Configuration, SingleAuto or DualAuto]
			{ "punch.punch-top-left", "SinglePortrait"}, // format - Punch-Edge-Configuration
			{ "punch.punch-top-right", "SingleLandscape"}, // format - Punch-Edge-Configuration
			{ "punch.punch-bottom-left", "SingleRevLandscape"}, // format - Punch-Edge-Configuration
			{ "punch.punch-bottom-right", "SingleRevPortrait"}, // format - Punch-Edge-Configuration
			{ "punch.punch-dual-top", "DualLandscape"}, // format - Punch-Edge-Configuration
			{ "punch.punch-dual-bottom", "DualRevLandscape"}, // format - Punch-Edge-Configuration
			{ "punch.punch-dual-left", "DualPortrait"}, // format - Punch-Edge-Configuration
			{ "punch.punch-dual-right", "DualRevPortrait"}, // format - Punch-Edge-Configuration
			{ "punch.not-specified", "None"}
		};

		/// <summary>
		/// Order of options applied to the PPD; each one must have an entry in WebPortalOptionMap
		/// or its feature name comes back null.
		/// </summary>
		private static readonly string[] _supportedWebPortalOptionsInPpd =
		{
			"print-color-mode",
			"sides",
			"media-source",
			"output-bin",
			"media-type",
			"staple",
			"bind",
			"punch"
		};

		private readonly IPpdBuilder _ppdBuilder;
		private readonly PpdFileWrapper _ppdFileWrapper;

		public PrintOptionModifier(PpdFileWrapper ppdFileWrapper, IPpdBuilder ppdBuilder)
		{
			_ppdFileWrapper = ppdFileWrapper ?? throw new ArgumentNullException(nameof(ppdFileWrapper));
			_ppdBuilder = ppdBuilder ?? throw new ArgumentNullException(nameof(ppdBuilder));
		}

		/// <summary>
		/// Capability trimming runs first so that a portal default the device cannot honour (for
		/// example RGB on a mono device) is no longer a UI option and is dropped. Each step is
		/// wrapped separately so one failure does not stop the rest, and the file is still saved.
		/// </summary>
		public void UpdatePrintOptions(DirectPrinter printer)
		{
			NoThrow.Run(() =>
			{
				UpdatePpdToDisableUnsupportedOptions(printer);
			});

			// Without a portal configuration the PPD keeps only the capability changes.
			if (!string.IsNullOrEmpty(printer?.IppQueueConfiguration))
			{
				NoThrow.Run(() =>
				{
					UpdatePpdToWebPortalDefault(printer.IppQueueConfiguration);
				});
			}

			// Saves over the CUPS PPD for this queue, e.g. OsQueueName "Office" writes
			// /etc/cups/ppd/Office.ppd.
			NoThrow.Run(() => _ppdFileWrapper.Save("/etc/cups/ppd/" + printer.OsQueueName + ".ppd"));
		}

		private void UpdatePpdToWebPortalDefault(string ippQueueConfiguration)
		{
			// SelectedOptions holds portal keys such as "sides-default" mapped to portal values
			// such as "two-sided-long-edge".
			var portalOptions = JsonConvert.DeserializeObject<IppQueueConfiguration>(ippQueueConfiguration);
			Dictionary<string, string> selectedOptions = portalOptions.SelectedOptions;
			UpdatePpdToSetDefaultPrintOptions(selectedOptions);
		}

		private void UpdatePpdToSetDefaultPrintOptions(Dictionary<string, string> webPortalOptions)
		{
			foreach (var supportedWebPortalOption in _supportedWebPortalOptionsInPpd)
			{
				// Each option is applied in its own guard so a feature missing from this PPD skips
				// only that option.
				NoThrow.Run(() =>
				{
					string featureName = WebPortalOptionMap.GetValueOrDefault(supportedWebPortalOption);
					string defaultValue = GetDefaultValueFromWebPortOptions(supportedWebPortalOption, webPortalOptions);

					Logger.Log($"[{nameof(PrintOptionModifier)}.{nameof(UpdatePpdToSetDefaultPrintOptions)}] setting PPD {featureName} to {defaultValue}");

					// if default value is not in the UI options, use system default
					bool isDefaultSupportedInPpd = _ppdFileWrapper.PpdFile.GetUiOptions(featureName).Any(x => x == defaultValue);
					// A null default is passed on to SetDefault so the PPD's own default applies
					// rather than a choice the device does not list.
					if (!isDefaultSupportedInPpd)
					{
						defaultValue = null;
					}

					_ppdFileWrapper.SetDefault(featureName, defaultValue);
				});
			}
		}

		private static string GetDefaultValueFromWebPortOptions(string option, Dictionary<string, string> webPortalOptions)
		{
			// Example: option "sides" with "sides-default" = "two-sided-short-edge" gives
			// "DuplexTumble"; a missing key gives "None" via "sides.not-specified".
			var webPortValue = webPortalOptions.GetValueOrDefault(option + "-default") ?? "not-specified";
			return ConvertWebPortalValueToPpdValue(option, webPortValue);
		}

		internal void UpdatePpdToDisableUnsupportedOptions(DirectPrinter printer)
		{
			Logger.Log($"[{nameof(PrintOptionModifier)}.{nameof(UpdatePpdToDisableUnsupportedOptions)}] updating {printer.OsQueueName}'s PPD according to the printer's capability");

			PpdFile ppdFile = _ppdBuilder.GetPpdFor(printer, _ppdFileWrapper.PpdFile);

			// Only an explicit false trims colour; a null ColorDevice leaves the PPD alone. Gray
			// is made the default before RGB is removed so the default stays a listed choice.
			if (ppdFile.ColorDevice == false)
			{
				ppdFile.SetDefault("*ColorModel", "Gray");
				ppdFile.RemoveUiOptions("*ColorModel", new [] { "RGB"});
			}
		}

		private static string ConvertWebPortalValueToPpdValue(string option, string WebPortValue)
		{
			// Values with no map entry pass through unchanged, so they take effect only if they
			// already match a PPD choice name.
			return WebPortalToPpdValueMap.GetValueOrDefault(option + "." + WebPortValue) ?? WebPortValue;
		}
	}
}
