/*
 * Turns the CUPS option string of a print job into an IPP Print-Job request. ConvertCupsOptions
 * strips the leading tag, splits the rest into key/value pairs and starts from default operation
 * and job attributes. It then overwrites or adds attributes, looking up values in the static
 * tables (ColorModelMap, FinishingsMap, and MediaSizes through CreateMediaOption). Both attribute
 * sets are keyed by IPP name, so each attribute appears once and a later option replaces an
 * earlier one, except finishings, which accumulate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElteLix.IppCore;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Extensions;

namespace ElteLix.SecurePullPrint.Service
{
	internal class CupsHelper
	{
		public const string CupsOptionsTag = "!CUPSOPTIONS!";

		/// <summary>
		/// PPD ColorModel choices mapped to IPP print-color-mode keywords; any choice not listed
		/// here becomes "monochrome" in ConvertCupsOptions.
		/// </summary>
		internal static readonly Dictionary<string, string> ColorModelMap = new Dictionary<string, string>
		{
			{"RGB", "color" },
			{"CMYK", "color" },
			{"Gray", "monochrome" },
		};

		/// <summary>
		/// Table to convert PPD media size (eg 'Letter') to width x height options in 100ths of a mm.
		/// Several names are taken from PWG5101.1-2002, section 5.1.
		/// </summary>
		internal static readonly List<(string[] Names, (int Width, int Height) Dimensions)> MediaSizes =
			new List<(string[], (int Width, int Height))>(39)
			{
				(new[] {"letter", "na-letter", "na_letter_8.5x11in"}, (21590, 27940)),
				(new[] {"legal", "na-legal", "na_legal_8.5x14in"}, (21590, 35560)),
				(new[] {"tabloid", "na_ledger_11x17in" }, (27940, 43180)),
				(new[] {"a3", "iso-a3", "iso_a3_297x420mm"}, (297 * 100, 420 * 100)),
				(new[] {"a4", "iso-a4", "iso_a4_210x297mm"}, (210 * 100, 297 * 100)),
				(new[] {"a5", "iso-a5", "iso_a5_148x210mm"}, (148 * 100, 210 * 100)),
				(new[] {"Statement", "Statement"}, (13970, 21590)),
				(new[] {"Executive", "Executive"}, (18415, 26670)),
				(new[] {"B4", "JIS B4"}, (257 * 100, 364 * 100)),
				(new[] {"B5", "JIS B5"}, (182 * 100, 257 * 100)),
				(new[] {"11x17", "11 x 17"}, (27940, 43180)),
				(new[] {"Env9", "Envelope #9"}, (9843, 22543)),
				(new[] {"Env10", "Envelope #10"}, (10478, 24130)),
				(new[] {"EnvDL", "Envelope DL"}, (11000, 22000)),
				(new[] {"EnvC5", "Envelope C5"}, (16256, 22860)),
				(new[] {"EnvC6", "Envelope C6"}, (11430, 16256)),
				(new[] {"EnvISOB5", "Envelope B5"}, (176 * 100, 250 * 100)),
				(new[] {"EnvMonarch", "Envelope Monarch"}, (9843, 19050)),
				(new[] {"Postcard", "Japanese Postcard"}, (100 * 100, 148 * 100)),
				(new[] {"A6", "A6"}, (105 * 100, 148 * 100)),
				(new[] {"DoublePostcardRotated", "Double Japanese Postcard Rotated"}, (148 * 100, 200 * 100)),
				(new[] {"B6", "JIS B6"}, (128 * 100, 182 * 100)),
				(new[] {"Oficio", "Oficio 8.5 x 13.4"}, (21590, 34036)),
				(new[] {"ARCHB", "12 x 18"}, (30480, 45720)),
				(new[] {"4x6", "4 x 6"}, (10160, 15240)),
				(new[] {"5x7", "5 x 7"}, (12700, 17780)),
				(new[] {"5x8", "5 x 8"}, (12700, 20320)),
				(new[] {"RA3", "ISO RA3"}, (305 * 100, 430 * 100)),
				(new[] {"SRA3", "ISO SRA3"}, (320 * 100, 450 * 100)),
				(new[] {"RA4", "ISO RA4"}, (215 * 100, 305 * 100)),
				(new[] {"SRA4", "ISO SRA4"}, (225 * 100, 320 * 100)),
				(new[] {"100x150mm", "100 x 150mm"}, (100 * 100, 150 * 100)),
				(new[] {"216x340mm", "Oficio 216x340 mm"}, (21600, 34000)),
				(new[] {"270x390mm", "8K 270x390 mm"}, (270 * 100, 390 * 100)),
				(new[] {"195x270mm", "16K 195x270 mm"}, (195 * 100, 270 * 100)),
				(new[] {"260x368mm", "8K 260x368 mm"}, (260 * 100, 368 * 100)),
				(new[] {"184x260mm", "16K 184x260 mm"}, (184 * 100, 260 * 100)),
				(new[] {"273x394mm", "8K 273x394 mm"}, (273 * 100, 394 * 100)),
				(new[] {"197x273mm", "16K 197x273 mm"}, (197 * 100, 273 * 100))
			};

		// Finishings map does not include CUPS duplex options:
		//  * '2SidedPortrait', '2SidedLandscape', 'Tabletop', 'Manual2SidedPortrait', 'Manual2SidedLandscape', 'ManualTabletop'
		internal static readonly Dictionary<string, Dictionary<string, Finishings>> FinishingsMap = new Dictionary<string, Dictionary<string, Finishings>>
		{
			{
				"FoldType", new Dictionary<string, Finishings>
				{
					{"Accordion", Finishings.FoldAccordion},
					{"DoubleGate", Finishings.FoldDoubleGate},
					{"Gate", Finishings.FoldGate},
					{"Half", Finishings.FoldHalf},
					{"HalfZ", Finishings.FoldHalfZ},
					{"LeftGate", Finishings.FoldLeftGate},
					{"Letter", Finishings.FoldLetter},
					{"Parallel", Finishings.FoldParallel},
					{"XFold", Finishings.FoldPoster},
					{"RightGate", Finishings.FoldRightGate},
					{"ZFold", Finishings.FoldZ},
				}
			},
			{
				"BindType", new Dictionary<string, Finishings>
				{
					{"BindAuto", Finishings.Bind},
					{"BindRevLandscape", Finishings.BindBottom},
					{"BindPortrait", Finishings.BindLeft},
					{"BindRevPortrait", Finishings.BindRight},
					{"BindLandscape", Finishings.BindTop},
				}
			},
			{
				"StapleLocation", new Dictionary<string, Finishings>
				{
					{"SingleAuto", Finishings.Staple},
					{"EdgeStitchRevLandscape", Finishings.EdgeStitchBottom},
					{"EdgeStitchPortrait", Finishings.EdgeStitchLeft},
					{"EdgeStitchRevPortrait", Finishings.EdgeStitchRight},
					{"EdgeStitchLandscape", Finishings.EdgeStitchTop},
					{"SaddleStitch", Finishings.SaddleStitch},
					{"SingleRevLandscape", Finishings.StapleBottomLeft},
					{"SingleRevPortrait", Finishings.StapleBottomRight},
					{"DualRevLandscape", Finishings.Staple2Bottom},
					{"DualPortrait", Finishings.Staple2Left},
					{"DualRevPortrait", Finishings.Staple2Right},
					{"DualLandscape", Finishings.Staple2Top},
					{"SinglePortrait", Finishings.StapleTopLeft},
					{"SingleLandscape", Finishings.StapleTopRight},
					{"TriplePortrait", Finishings.Staple3Left},
					{"TripleRevPortrait", Finishings.Staple3Right},
					{"TripleLandscape", Finishings.Staple3Top},
					{"TripleRevLandscape", Finishings.Staple3Bottom},
				}
			},
			{
				"PunchMedia", new Dictionary<string, Finishings>
				{
					{"SingleAuto", Finishings.Punch},
					{"SingleRevLandscape", Finishings.PunchBottomLeft},
					{"SingleRevPortrait", Finishings.PunchBottomRight},
					{"DualRevLandscape", Finishings.Punch2Bottom},
					{"DualPortrait", Finishings.Punch2Left},
					{"DualRevPortrait", Finishings.Punch2Right},
					{"DualLandscape", Finishings.Punch2Top},
					{"SinglePortrait", Finishings.PunchTopLeft},
					{"SingleLandscape", Finishings.PunchTopRight},
					{"TriplePortrait", Finishings.Punch3Left},
					{"TripleRevPortrait", Finishings.Punch3Right},
					{"TripleLandscape", Finishings.Punch3Top},
					{"TripleRevLandscape", Finishings.Punch3Bottom},
				}
			}
		};

		/// <summary>
		/// Build an ipp request based on Cups attributes
		/// </summary>
		/// <param name="request"></param>
		/// <returns>The request as an ipp-message ready to be serialized</returns>
		public static IppMessage ConvertCupsOptions(UpdateJobRawDataRequest request)
		{
			// The options string must begin with CupsOptionsTag, because its length is cut from
			// the front without checking the content.
			var ippRequest = new IppMessage(IppOperation.PrintJob);

			// An escaped space ("\ ") becomes "_" so a value such as "My\ Report" stays one token,
			// "My_Report", before splitting on spaces. Each token splits at its first '=' only, so
			// values may contain '='. A token with no '=' (for example "collate") gets a null
			// value. Empty tokens from doubled spaces give an empty key, which falls to the
			// default case.
			var options = request.IppAttributes.Remove(0, CupsOptionsTag.Length).Replace("\\ ", "_").Split(' ').Aggregate(
				new List<KeyValuePair<string, string>>(), (list, s) =>
				{
					var pair = s.Split(new[] {'='}, 2);
					list.Add(new KeyValuePair<string, string>(pair[0], pair.Length == 2 ? pair[1] : null));
					return list;
				}).ToArray();

			// Operation attributes
			var mappedOperationAttributes = new Dictionary<string, IppAttribute>
			{
				["compression"] = new IppAttribute(IppAttributeTag.Keyword, "compression", "none"),
				["document-name"] =
					new IppAttribute(IppAttributeTag.NameWithoutLanguage, "document-name",
						request.DocumentName ?? "Untitled"),
				["ipp-attribute-fidelity"] = new IppAttribute(IppAttributeTag.Boolean, "ipp-attribute-fidelity", false),
				["requesting-user-name"] =
					new IppAttribute(IppAttributeTag.NameWithoutLanguage, "requesting-user-name", request.Owner)
			};

			// Speculate mapping for IPP/2.0
			var mappedJobAttributes = new Dictionary<string, IppAttribute>
			{
				["media-col"] = CreateMediaOption("Letter", "auto", "auto"),
				["multiple-document-handling"] = new IppAttribute(IppAttributeTag.Keyword,
					"multiple-document-handling", "separate-documents-uncollated-copies"),
				["sheet-collate"] = new IppAttribute(IppAttributeTag.Keyword, "sheet-collate", "uncollated")
			};

			// Map CUPS attributes to IPP attributes
			foreach (var option in options)
			{
				Logger.Log($"[{option.Key}]=[{option.Value}]");
				switch (option.Key)
				{
					case "com.apple.print.DocumentTicket.PMSpoolFormat":
						mappedOperationAttributes["document-format"] = new IppAttribute(IppAttributeTag.MimeMediaType,
							"document-format", option.Value);
						break;
					// int.Parse throws on a missing or non-numeric value, which aborts the whole
					// conversion.
					case "com.apple.print.PrintSettings.PMCopies..n.":
						mappedJobAttributes["copies"] = new IppAttribute(IppAttributeTag.Integer, "copies",
							int.Parse(option.Value));
						break;
					case "cupsPrintQuality":
						// The parse ignores case; a value that matches no PrintQuality member
						// leaves print-quality unset.
						if (Enum.TryParse<PrintQuality>(option.Value, true, out var printQuality))
						{
							mappedJobAttributes["print-quality"] = new IppAttribute(IppAttributeTag.Enum, "print-quality",
								printQuality);
						}

						break;
					case "ColorModel":
						if (!ColorModelMap.TryGetValue(option.Value, out var modeValue))
						{
							modeValue = "monochrome"; // Black default
						}

						mappedJobAttributes["print-color-mode"] =
							new IppAttribute(IppAttributeTag.Keyword, "print-color-mode", modeValue);
						break;
					case "PunchMedia":
					case "FoldType":
					case "BindType":
					case "StapleLocation":
						if (FinishingsMap[option.Key].TryGetValue(option.Value, out var finishing) &&
							!StringComparer.OrdinalIgnoreCase.Equals(finishing, "none"))
						{
							// The first finishing creates the attribute, and later ones are merged
							// with Union, so "StapleLocation=SinglePortrait" followed by
							// "PunchMedia=DualPortrait" yields {StapleTopLeft, Punch2Left} with no
							// duplicates.
							if (!mappedJobAttributes.TryGetValue("finishings", out var existing))
							{
								mappedJobAttributes["finishings"] = new IppAttribute(IppAttributeTag.Enum, "finishings",
									new[] {finishing});
							}
							else
							{
								var finishingsOptionList = existing.GetValue<Finishings[]>();
								mappedJobAttributes["finishings"] = new IppAttribute(IppAttributeTag.Enum, "finishings",
									finishingsOptionList.Union(new[] {finishing}).ToArray());
							}
						}

						break;
					case "OutputBin":
						mappedJobAttributes["output-bin"] = new IppAttribute(IppAttributeTag.Keyword, "output-bin",
							option.Value.PpdToIppKeyword() ?? "auto");
						break;
					case "collate":
						// The option's value is ignored; the presence of the key alone switches
						// both attributes to collated.
						mappedJobAttributes["sheet-collate"] =
							new IppAttribute(IppAttributeTag.Keyword, "sheet-collate", "collated");
						mappedJobAttributes["multiple-document-handling"] = new IppAttribute(IppAttributeTag.Keyword,
							"multiple-document-handling", "separate-documents-collated-copies");
						break;
					case "document-name":
					case "document-name-supplied":
						mappedOperationAttributes["document-name"] =
							new IppAttribute(IppAttributeTag.NameWithoutLanguage, "document-name", option.Value);
						break;
					case "media":
						// MediaType and InputSlot are looked up in the whole option list, so their
						// position relative to "media" does not matter; if they are absent or
						// convert to nothing, "auto" is used.
						mappedJobAttributes["media-col"] = CreateMediaOption(
							option.Value,
							options.FirstOrDefault(o => o.Key == "MediaType").Value.PpdToIppKeyword() ?? "auto",
							options.FirstOrDefault(o => o.Key == "InputSlot").Value.PpdToIppKeyword() ?? "auto");
						break;
					case "orientation-requested":
						// XPS/Postscript driver provides Portrait which means the document is in portrait.
						// If passed on would cause a double rotate 90+90=180 !
						Logger.LogVerbose($"[JobMetaDataService.ConvertCupsOptions] Omit CUPS orientation-requested '{option.Value}' which could case a double rotate");
						break;
					case "sides":
						// pass on same keyword value
						mappedJobAttributes[option.Key] =
							new IppAttribute(IppAttributeTag.Keyword, option.Key, option.Value);
						break;
					// Options not listed, including the empty key from stray spaces, are dropped.
					default:
						break;
				}
			}
			ippRequest.OperationAttributes.AddRange(mappedOperationAttributes.Values);
			ippRequest.JobAttributes.AddRange(mappedJobAttributes.Values);
			Logger.Log("IPP Request: {0}", ippRequest.Dump());

			return ippRequest;
		}
		/// <summary>
		/// Builds a media-col collection with media-size in hundredths of a millimetre, plus
		/// media-source and media-type keywords. A null source or type falls back to "auto".
		/// </summary>
		private static IppAttribute CreateMediaOption(string mediaSize, string mediaType, string mediaSource)
		{
			// Matches any alias ignoring case, so "A4" finds "a4" and gives 21000 x 29700.
			var ms = MediaSizes.FirstOrDefault(m => m.Names.Contains(mediaSize, StringComparer.OrdinalIgnoreCase));
			// A missed search returns the default tuple, whose Names is null. In that case the
			// first entry is used: letter, 21590 x 27940, which is 8.5 in x 2540.
			if (ms.Names == null)
				ms = MediaSizes.First();
			return new IppAttribute(IppAttributeTag.BegCollection, "media-col", new Collection
			{
				new IppAttribute(IppAttributeTag.BegCollection, "media-size", new Collection
				{
					new IppAttribute(IppAttributeTag.Integer, "x-dimension", ms.Dimensions.Width),
					new IppAttribute(IppAttributeTag.Integer, "y-dimension", ms.Dimensions.Height)
				}), new IppAttribute(IppAttributeTag.Keyword, "media-source", mediaSource ?? "auto"),
				new IppAttribute(IppAttributeTag.Keyword, "media-type", mediaType ?? "auto"),
			});
		}
	}
}
