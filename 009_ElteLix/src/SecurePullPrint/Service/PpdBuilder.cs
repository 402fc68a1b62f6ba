/*
 * Builds a PPD for a directly addressed printer. It asks the printer over IPP for a fixed set of
 * capability attributes, then narrows a template PPD to what the printer reports. GetPpdFor chains
 * three steps: resolve the printer URL, send Get-Printer-Attributes (retrying once at another
 * version if refused), and apply one update method per capability to the same PpdFile. A separate
 * pair of methods reads finishing values back out of a PPD's UI blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Evritro.Mps.PpdParser;
using ElteLix.IppCore;
using ElteLix.IppCore.Client;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Extensions;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public class PpdBuilder : IPpdBuilder
    {
        /// <summary>
        /// Shared instance; the class keeps no state, so one object can serve all callers.
        /// </summary>
        public static readonly IPpdBuilder Instance = new PpdBuilder();

        #region IPpdBuilder Implementation

        /// <summary>
        /// Nothing is cached between calls: each call queries the printer again.
        /// </summary>
        public PpdFile GetPpdFor(DirectPrinter directPrinter, PpdFile template = null)
        {
            var url = GetIppUrl(directPrinter);
            var ippResponse = QueryPrinter(url);
            var ppd = UpdatePpdByIppQuery(ippResponse, template);
            return ppd;
        }

        #endregion

        #region Implementation
        /// <summary>
        /// Attributes requested from the printer. Each is read by one Update method below, so a new
        /// capability needs an entry here, or the printer is not asked for it.
        /// </summary>
        private static readonly string[] CapabilityAttributes = {
            "color-supported",
            "print-color-mode-supported",
            "media-supported",
            "sides-supported",
            "media-source-supported",
            "media-type-supported",
            "output-bin-supported",
            "finishings-supported",
            "multiple-document-handling-supported",
            "copies-supported"
        };

        public static PpdFile UpdatePpdByIppQuery(IppMessage ippQueryResponse, PpdFile template = null)
        {
            // A supplied template is changed in place and returned; without one, PpdFile.GetIppeve
            // provides the starting PPD.
            var ppd = template ?? PpdFile.GetIppeve();

            // Each update works on its own part of the PPD and only removes, disables or clears
            // options, except MaxCopies, which is overwritten.
            UpdateColorDevice(ppd, ippQueryResponse);
            UpdatePaperSizes(ppd, ippQueryResponse);
            UpdateDuplexOptions(ppd, ippQueryResponse);
            UpdateInputSlots(ppd, ippQueryResponse);
            UpdateOutputTrays(ppd, ippQueryResponse);
            UpdateMediaTypes(ppd, ippQueryResponse);
            UpdateFinishings(ppd, ippQueryResponse);
            UpdateCollates(ppd, ippQueryResponse);
            UpdateMaxCopies(ppd, ippQueryResponse);

            return ppd;
        }

        public static Uri GetIppUrl(DirectPrinter directPrinter)
        {
            if (Uri.TryCreate(directPrinter.IppUrl, UriKind.Absolute, out Uri url)) return url;
            return new UriBuilder("ipp", directPrinter.GetNetworkAddress())
            {
                Path = "ipp/print"
            }.Uri;
        }

        public static IppMessage QueryPrinter(Uri ippUrl, Version ippVersion = null)
        {
            // The first attempt uses IPP 2.0 unless a version is passed in.
            var version2 = new Version(2, 0);
            var requestedAttributes = new IppAttribute(IppAttributeTag.Keyword, "requested-attributes", CapabilityAttributes);
            var request = CreateIppRequest(IppOperation.GetPrinterAttributes, ippUrl, ippVersion ?? version2, requestedAttributes);
            var response = IppClient.Send(ippUrl.ToString(), request);
            // Example: a printer answering at version 1.1 with ServerErrorVersionNotSupported is
            // asked again at 1.1. A reply at 2.0 or higher retries at 2.0. The retry passes a
            // version, so at most two requests are sent.
            if (ippVersion == null)
            {
                ippVersion = response.Version < version2 ? response.Version : version2;
                if (response.StatusCode == IppStatusCode.ServerErrorVersionNotSupported)
                {
                    return QueryPrinter(ippUrl, ippVersion);
                }
            }
            // Only the final response is logged; any other status is returned to the caller
            // unchanged.
            Logger.LogVerbose($"[PpdBuilder.QueryPrinter] {response.Dump()}");
            return response;
        }

        public static IEnumerable<Finishings> GetFinishingsSupported(PpdFile ppd)
        {
            // Collects finishing values from the four finishing UI blocks; blocks the PPD lacks
            // contribute nothing.
            var uiBlocks = new[] { "*StapleLocation", "*BindType", "*FoldType", "*PunchMedia" }
                .SelectMany(feature => GetFinishingsSupported(ppd.GetUiBlock(feature)));
            // None always comes first, and the blocks' values are appended without removing
            // duplicates.
            return new[] { Finishings.None }.Concat(uiBlocks);
        }

        public static IEnumerable<Finishings> GetFinishingsSupported(PpdUiBlock block)
        {
            if (block == null)
            {
                yield break;
            }
            // Option names the block offers; a finishing line counts only if the option it names
            // is among them.
            var options = new HashSet<string>(block.Options);
            foreach (var line in block.Lines.OfType<PpdStatement>())
            {
                if (line.MainKey == PpdKeyword.cupsIPPFinishings)
                {
                    // The option key of a cupsIPPFinishings line holds the numeric finishing
                    // value; lines with non-numeric keys are skipped.
                    if (int.TryParse(line.Option?.Key, out int finishings))
                    {
                        // Example: the value token "*StapleLocation X" splits to its last word X",
                        // and trimming the quotes leaves X.
                        var optKey = (line.Value?.ValueToken ?? string.Empty)
                            .Split(' ')
                            .Last()
                            .Trim('"');

                        // Numbers outside the Finishings enum are dropped even when the option
                        // exists.
                        if (options.Contains(optKey) && Enum.IsDefined(typeof(Finishings), finishings))
                        {
                            yield return (Finishings)finishings;
                        }
                    }
                }
            }
        }

        private static IppMessage CreateIppRequest(IppOperation op, Uri printerUri, Version protocolVersion, params IppAttribute[] more)
        {
            // printer-uri goes in first, followed by the extra attributes in the order given.
            var msg = new IppMessage(op)
            {
                Version = protocolVersion,
                OperationAttributes =
                {
                    new IppAttribute(IppAttributeTag.Uri, "printer-uri", printerUri)
                }
            };
            msg.OperationAttributes.AddRange(more);
            return msg;
        }

        /// <summary>
        /// ColorDevice is only cleared, never set true. A missing or false color-supported clears
        /// it, as does a print-color-mode list lacking "color"; a missing mode list leaves the
        /// template value.
        /// </summary>
        private static void UpdateColorDevice(PpdFile ppd, IppMessage msg)
        {
            //  Color Device
            if (!GetPrinterAttribute<bool>(msg, "color-supported"))
            {
                ppd.ColorDevice = false;
            }
            else
            {
                string[] printColorModeSupported = GetPrinterAttribute<string[]>(msg, "print-color-mode-supported");
                if (printColorModeSupported == null)
                {
                    return;
                }
                if (!printColorModeSupported.Contains("color"))
                {
                    ppd.ColorDevice = false;
                }
            }
        }

        private static void UpdatePaperSizes(PpdFile ppd, IppMessage msg)
        {
            //  Paper Size
            string[] mediaSupported = GetPrinterAttribute<string[]>(msg, "media-supported");
            // A missing or empty list leaves paper sizes as they are in the template.
            if (mediaSupported == null || mediaSupported.Length == 0)
            {
                return;
            }
            var paperSizesNotSupported = IppPpdMap.GetOptionsNotSupported(IppPpdMap.MediaToPaperSizeMap, mediaSupported, Array.Empty<string>());
            ppd.RemovePaperSizes(paperSizesNotSupported);
        }

        private static void UpdateDuplexOptions(PpdFile ppd, IppMessage msg)
        {
            //  Duplex
            string[] sidesSupported = GetPrinterAttribute<string[]>(msg, "sides-supported");
            if (sidesSupported == null || sidesSupported.Length == 0)
            {
                return;
            }
            var sidesOptionsNotSupported = IppPpdMap.GetOptionsNotSupported(IppPpdMap.SidesToDuplexMap, sidesSupported, Array.Empty<string>());
            ppd.RemoveDuplexOptions(sidesOptionsNotSupported);
        }

        private static void UpdateInputSlots(PpdFile ppd, IppMessage msg)
        {
            //  Media Tray
            string[] mediaSourceSupported = GetPrinterAttribute<string[]>(msg, "media-source-supported");
            if (mediaSourceSupported == null || mediaSourceSupported.Length == 0)
            {
                return;
            }
            // Unlike paper sizes and duplex, "Auto" is passed to GetOptionsNotSupported as the
            // last argument here.
            var sourceOptionsNotSupported = IppPpdMap.GetOptionsNotSupported(IppPpdMap.MediaSourceToInputSlotMap, mediaSourceSupported, "Auto");
            ppd.RemoveInputSlots(sourceOptionsNotSupported);
        }

        private static void UpdateOutputTrays(PpdFile ppd, IppMessage msg)
        {
            //  Output Tray
            string[] outputBinSupported = GetPrinterAttribute<string[]>(msg, "output-bin-supported");
            if (outputBinSupported == null || outputBinSupported.Length == 0)
            {
                return;
            }
            var outputBinsNotSupported = IppPpdMap.GetOptionsNotSupported(IppPpdMap.OutputBinMap, outputBinSupported, "Auto");
            ppd.RemoveOutputBins(outputBinsNotSupported);
        }

        private static void UpdateMediaTypes(PpdFile ppd, IppMessage msg)
        {
            //  Media Type
            string[] mediaTypeSupported = GetPrinterAttribute<string[]>(msg, "media-type-supported");
            if (mediaTypeSupported == null || mediaTypeSupported.Length == 0)
            {
                return;
            }
            var mediaTypesNotSupported = IppPpdMap.GetOptionsNotSupported(IppPpdMap.MediaTypeMap, mediaTypeSupported, "Auto");
            ppd.RemoveMediaTypes(mediaTypesNotSupported);
        }

        private static void UpdateFinishings(PpdFile ppd, IppMessage msg)
        {
            //  Finishings
            int[] finishingsSupported = GetPrinterAttribute<int[]>(msg, "finishings-supported") ?? Array.Empty<int>();

            //  Staple
            var staplesNotSupported = IppPpdMap.GetOptionsNotSupported(IppPpdMap.StapleMap, finishingsSupported, "None");
            ppd.RemoveStapleLocations(staplesNotSupported);

            //  Bind
            var bindNotSupported = IppPpdMap.GetOptionsNotSupported(IppPpdMap.BindMap, finishingsSupported, "None");
            ppd.RemoveBindTypes(bindNotSupported);

            //  Punch
            var punchMedias = IppPpdMap.GetOptionsNotSupported(IppPpdMap.PunchMap, finishingsSupported, "None");
            ppd.RemovePunchMedias(punchMedias);

            //  Fold
            var foldTypes = IppPpdMap.GetOptionsNotSupported(IppPpdMap.FoldMap, finishingsSupported, "None");
            ppd.RemoveFoldTypes(foldTypes);

            //  Do not support BookBind when the printer does not support BookletMaker.
            var hasBooklet = IppPpdMap.BookletMap.Keys.Intersect(finishingsSupported).Any();
            if (!hasBooklet)
            {
                ppd.DisableBooklet();
            }
        }

        private static void UpdateCollates(PpdFile ppd, IppMessage msg)
        {
            //  Collate
            string[] multipleDocumentHandlingSupported = GetPrinterAttribute<string[]>(msg, "multiple-document-handling-supported");
            // An absent attribute leaves collation alone. A present list without
            // separate-documents-collated-copies disables it, and an empty list does too.
            if (multipleDocumentHandlingSupported != null)
            {
                if (multipleDocumentHandlingSupported.All(x => x != "separate-documents-collated-copies"))
                {
                    ppd.DisableCollate();
                }
            }
        }

        private static void UpdateMaxCopies(PpdFile ppd, IppMessage msg)
        {
            //  Max Copies
            var supported = GetPrinterAttribute<RangeOfIntegers>(msg, "copies-supported");
            if (supported != null)
            {
                // Example: copies-supported 1-999 sets MaxCopies to 999; an upper bound of 0 or
                // less keeps the template value.
                if (supported.UpperBound > 0)
                {
                    ppd.MaxCopies = supported.UpperBound;
                }
            }
        }

        private static T GetPrinterAttribute<T>(IppMessage msg, string attributeName)
        {
            // Takes the first attribute with that name; when none exists, the default of T is
            // returned, such as null for arrays and false for bool.
            var attr = msg.PrinterAttributes.FirstOrDefault(x => x.Name == attributeName);
            return attr != null ? attr.GetValue<T>() : default;
        }
        #endregion

    }
}
