using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SecurePullPrint.JobParser
{
    public class JobAnalyser
    {
        /** The language as reported by a PJL command. */
        private PjlPersonality languageDetected = PjlPersonality.Unrecognized;

        /** The number of copies reported by the last PCL command. */
        private int lastPclNumberOfCopies = 1;

        /** The number of copies reported by the last PCL6 EndPage command. */
        private int lastPcl6PageCopies = 1;

        /** The last orientation seen. */
        private string lastOrientation = "DefaultOrientation";

        /** The last page size seen. */
        private string lastPageSize = "DefaultSize";

        /** A map of known PCL5 page sizes. */
        private static readonly Dictionary<int, string> KnownPcl5PageSize = new Dictionary<int, string>()
        {
            { 1, "Executive" },
            { 2, "Letter" },
            { 3, "Legal" },
            { 6, "Ledger" },
            { 25, "A5" },
            { 26, "A4" },
            { 27, "A3" },
            { 101, "Custom" },
        };

        
        private struct PageInfo
        {
            public string Size;
            public string Orientation;
            public int PageCopies;

            
            public override string ToString()
            {                
                return $"{Size}-{Orientation}*{PageCopies}";
            }
        }
        

        /**
         * Analyse stream looking for pjl, pcl or pcl6 commands.
         */
        public static JobModificationCapabilities Analyse(Stream stream)
        {
            // A null or write-only stream is rejected before any parsing; this is the only failure
            // that reaches the caller.
            if (stream == null || !stream.CanRead)
            {
                throw new ArgumentException("must be a readable stream");
            }

            // A parse error, an unsupported language, several documents or leading raw data all
            // end in an exception here and return None, so no modification is allowed.
            try
            {
                JobAnalyser analyser = new JobAnalyser();
                return analyser.AnalyseInternal(stream);
            }

            catch (Exception ex)
            {
                Logger.Log("[JobAnalyser.Analyse] Return 0 as exception occurred: {0}", ex.Message);                
                return JobModificationCapabilities.None;
            }
        }

        public static bool IsPdfStream(Stream s, out Stream modifiedStream)
        {
            // Peeking reads bytes out of the source, so the caller must keep using the returned
            // stream, which replays them first.
            var peekStream = new PreviewStream(s, true);
            byte[] byteArrayToPeek = Encoding.UTF8.GetBytes("%PDF");
            // The marker is compared against the first four bytes of the stream only; a PDF
            // wrapped in PJL is not detected.
            bool isPDF = peekStream.Peek(byteArrayToPeek.Length).SequenceEqual(byteArrayToPeek);
            // PreviewStream reads bytes into buffer -> modifiedStream has to start from buffer
            modifiedStream = peekStream;
            return isPDF;
        }

        // This analyses a PCL print job stream, parses all known commands of interest. 
        private JobModificationCapabilities AnalyseInternal(Stream stream)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (IPrintCommand cmd in PclParser.Parse(stream))
            {
                OnPrintCommand(cmd);
            }
            sw.Stop();

            Logger.Log("[JobAnalyser] Done in {0}ms. Language={1} QTY={2} Experimental Pages=({3})",
                sw.ElapsedMilliseconds, languageDetected, pjlCopies.FirstOrDefault(), String.Join(", ", pagesDetected.Select(x => x.ToString())));                

            // The three checks only read the lists gathered above, so they must run after the
            // whole stream has been parsed.
            bool isCopiesSupported = IsCopiesSupported();
            bool isDuplexSupported = IsDuplexSupported();
            bool isMonoSupported = IsMonoSupported();
            
            return (isCopiesSupported ? JobModificationCapabilities.Copies : JobModificationCapabilities.None) |
                (isDuplexSupported ? JobModificationCapabilities.Duplex : JobModificationCapabilities.None) |
                (isMonoSupported ? JobModificationCapabilities.MonoSupport : JobModificationCapabilities.None);  
        }

        private int pjlCount = 0;
        private int jobCount = 0;
        private int pclCount = 0;
        private int pcl6Count = 0;

        private void OnPrintCommand(IPrintCommand cmd)
        {
            // A command that is none of the three kinds is treated as print data; a null from the
            // cast is handled downstream.
            if (cmd is PjlCommands pjl) { pjlCount += 1; OnPjlCommands(pjl); }
            else if (cmd is PclCmd pclCmd) { pclCount += 1; OnPclCmd(pclCmd); }
            else if (cmd is Pcl6Command pcl6) { pcl6Count += 1; OnPcl6Cmd(pcl6); }
            else OnPrintData(cmd as PrintData);
        }

        private readonly List<PageInfo> pagesDetected = new List<PageInfo>();

        private readonly List<int> pjlCopies = new List<int>();
        private readonly List<int> pjlPlanesInUse = new List<int>();
        private readonly List<bool> pjlDuplex = new List<bool>();

        private readonly List<int> pclCopies = new List<int>();
        private readonly List<PclCmd> pclDuplexCmds = new List<PclCmd>();
        private readonly List<Pcl6Operation> pcl6BeginPageCmds = new List<Pcl6Operation>();
        private readonly List<Pcl6Operation> pcl6EndPageCmds = new List<Pcl6Operation>();

        private void OnPjlCommands(PjlCommands pjl)
        {
            // Memorise language detected for later test case analysis and debugging.
            if (pjlCount == 1)
            {
                languageDetected = pjl.Personality;
            }

            if (pjl.HasError)
            {
                throw new InvalidDataException("Encountered PJL error. language=" + pjl.Personality.ToString());
            }

            #region Currently supported languages for document processing

            // Unrecognized is allowed so that a PJL header without a language does not block the
            // job.
            if (pjl.Personality != PjlPersonality.PCL &&
                pjl.Personality != PjlPersonality.PCLXL &&
                pjl.Personality != PjlPersonality.Unrecognized)
            {
                throw new InvalidDataException("Unsupported print language " + pjl.Personality.ToString());
            }
            #endregion

            if (pjl.CollatedCopies.HasValue)
            {
                pjlCopies.Add(pjl.CollatedCopies.Value);
            }

            if (pjl.PlanesInUses.HasValue)
            {
                pjlPlanesInUse.Add(pjl.PlanesInUses.Value);
            }

            if (pjl.DuplexDefault.HasValue)
            {
                pjlDuplex.Add(pjl.DuplexDefault.Value);
            }

            // A JobDelta of 1 counts a job start; a second one aborts the analysis because only a
            // single document can be modified.
            if (pjl.JobDelta == 1)
            {
                if (++jobCount > 1)
                {
                    throw new InvalidDataException("Multiple documents not supported for modification");
                }
            }

        }

        private void OnPclCmd(PclCmd cmd)
        {
            if (ReferenceEquals(cmd.Descriptor, PclCmdDescriptor.NumberOfCopies))
            {
                if (cmd.Value != null)
                {
                    // A copies command with no value is ignored and does not overwrite the last
                    // count.
                    lastPclNumberOfCopies = (int)cmd.Value;
                    pclCopies.Add(lastPclNumberOfCopies);
                }
            }
            else if (ReferenceEquals(cmd.Descriptor, PclCmdDescriptor.SimplexDuplex))
            {
                pclDuplexCmds.Add(cmd);
            }
            else if(ReferenceEquals(cmd.Descriptor, PclCmdDescriptor.PageSize))
            {
                // Unrecognised sizes, and a missing value read as 0, leave the previous page size
                // in place; Custom (101) is the only non-physical entry mapped.
                int pclPaperType = (int)(cmd.Value ?? 0);
                if (KnownPcl5PageSize.TryGetValue(pclPaperType, out string knownSize))
                {
                    lastPageSize = knownSize;
                }                
            }
            else if(ReferenceEquals (cmd.Descriptor, PclCmdDescriptor.Orientation))
            {
                // A missing orientation value reads as 0, so it is recorded as Portrait rather
                // than Unknown.
                int pclOrientation = (int)(cmd.Value ?? 0);
                lastOrientation = pclOrientation switch
                {
                    0 => "Portrait",
                    1 => "Landscape",
                    _ => "Unknown",
                };
            }

        }

        private void OnPcl6Cmd(Pcl6Command cmd)
        {
            if (!(cmd is Pcl6Operation operation))
            {
                return;
            }

            if (operation.Operator == Pcl6Tag.BeginPage)
            {
                pcl6BeginPageCmds.Add(operation);
                Pcl6Attribute mediaSize = operation.FindAttribute(Pcl6AttrId.MediaSize);
                if (mediaSize != null)
                {
                    lastPageSize = Pcl6AttributeMediaSize.GetMediaSize(mediaSize);
                }
                Pcl6Attribute orientation = operation.FindAttribute(Pcl6AttrId.Orientation);
                if (orientation != null)
                {
                    lastOrientation = Convert.ToString(orientation.GetDataAsEnum<Orientation>());
                }
            }
            else if (operation.Operator == Pcl6Tag.EndPage)
            {
                pcl6EndPageCmds.Add(operation);

                var pageCopies = operation.FindAttribute(Pcl6AttrId.PageCopies);
                int? numCopies = pageCopies?.GetDataAsNumber();
                // An EndPage without PageCopies inherits the previous page's count, so the
                // recorded copies carry forward from page to page.
                lastPcl6PageCopies = numCopies ?? lastPcl6PageCopies;

                pagesDetected.Add(new PageInfo { Size=lastPageSize, Orientation=lastOrientation, PageCopies=lastPcl6PageCopies});
            }            
        }

        private void OnPrintData(PrintData printData)
        {
            // re-sum a PrintData in InputStreamFilter can create a empty List, as we discard the data/page anyway atm handle this
            var data = printData?.GetBytes() ?? new List<byte>();

            // If there is no modification command found yet, and there is any binary command,
            // let's consider it as raw printing we are unable or unwilling to handle.
            if (pjlCount == 0 && pclCount == 0 && pcl6Count == 0)
            {
                // Leading data of at most 1024 bytes, or made only of zero bytes, is let through
                // before any command, so padding or a short preamble does not abort the scan.
                if (data.Count > 1024)
                {
                    // JobAnalyser only sees 32k at a time. A printing command that overflows
                    // the buffer i.e. header with color icc-profile (>32k) will fail the analysis
                    // this is obviously not perfect, maybe we can handle the detection different in the future
                    // but it works for now as an early abort for us.
                    if (data.Any(x => x != 0))
                    {
                        Logger.Log("[JobAnalyser.OnPrintData] Large raw print data seen before PJL/PCL command.");
                        throw new InvalidDataException("Large raw print data seen before PJL/PCL command");
                    }
                }
            }

            // Trace for debugging / testing PJL behavior only. Consider MonoFilter for real job handling.
            int pageCount = data.Count(x => x == 12); // form feed
            for (int i = 0; i < pageCount; i++)
            {
                pagesDetected.Add(new PageInfo 
                {
                    Size = lastPageSize, 
                    Orientation = lastOrientation, 
                    PageCopies = lastPclNumberOfCopies
                });
            }
        }

        private bool IsCopiesSupported()
        {
            // We expect EITHER one pjl qty command, OR a pcl copies.
            if (pjlCopies.Count == 1)
            {
                Logger.Log("[JobAnalyser.IsCopiesSupported] One 'QTY' pjl command observed. Assume copies-supported as true.");
                return true;
            }

            if (pjlCopies.Count > 1)
            {                
                Logger.Log("[JobAnalyser.IsCopiesSupported] More than one 'QTY' pjl commands observed. Assume copies-supported as false.");
                return false;
            }

            if (pcl6EndPageCmds.Count > 0)
            {
                // Each EndPage contributes one entry, null when it has no PageCopies, so the list
                // length equals the EndPage count.
                var endPageCopies = pcl6EndPageCmds.Select(x => x.Attributes.FirstOrDefault(a => a.Id == Pcl6AttrId.PageCopies)?.GetDataAsNumber())
                    .ToList();
                // A single EndPage is accepted whatever its PageCopies value.
                if (endPageCopies.Count == 1)
                {
                    Logger.Log("[JobAnalyser.IsCopiesSupported] One Pcl6 EndPage operation observed. Assume copies-supported as true.");
                    return true;
                }
                // Distinct also collapses null entries, and null counts as the default of one; for
                // example 1, null, 1 passes, while 1, 2 fails.
                if (endPageCopies.Distinct().All(x => x.GetValueOrDefault() == 1 || !x.HasValue))
                {
                    Logger.Log("[JobAnalyser.IsCopiesSupported] All Pcl6 PageCopies attributes set to one (or default). Assume copies-supported as true.");
                    return true;
                }

                var endPageCopiesString = String.Join(",", endPageCopies.Select(x => Convert.ToString(x)));
                Logger.Log("[JobAnalyser.IsCopiesSupported] Inconsistent Pcl6 PageCopies attributes observed. ({0})", endPageCopiesString);
                return false;
            }

            // No PJL QTY, no PCL6 EndPage and zero or one PCL copies command counts as supported,
            // so a job with no copy commands at all is modifiable.
            if (pclCopies.Count <= 1)
            {
                Logger.Log("[JobAnalyser.IsCopiesSupported] At most one pcl-copies command observed. Assume copies-supported as true.");
                return true;
            }

            var distinctCopies = pclCopies.Distinct().ToList();
            // Several PCL copies commands pass only when every one asks for exactly one copy; 2, 2
            // still fails.
            if (distinctCopies.Count == 1 && distinctCopies.First() == 1)
            {
                Logger.Log("[JobAnalyser.IsCopiesSupported] All pcl-copies commands set to one copy. Assume copies-supported as true.");
                return true;
            }

            Logger.Log("[JobAnalyser.IsCopiesSupported] pjlCopies:" + string.Join(",", pjlCopies.Select((x) => x.ToString())));
            Logger.Log("[JobAnalyser.IsCopiesSupported] pclCopies:" + string.Join(",", pclCopies.Select((x) => x.ToString())));
            Logger.Log("[JobAnalyser.IsCopiesSupported] Assume copies-supported as false");
            return false;
        }

        private bool IsDuplexSupported()
        {
            // If more than one pjl duplex command found, consider as unable to modify
            if (pjlDuplex.Count > 1)
            {
                Logger.Log("[JobAnalyser.IsDuplexSupported] More than one pjl Duplex observed. Assume duplex-supported as false.");
                return false;
            }

            // No PCL6 BeginPage means the job is treated as PCL5 or plain, so only PJL and PCL
            // sides commands are checked.
            if (pcl6BeginPageCmds.Count == 0)
            {
                // Fallback for PCL legacy support
                if (pjlDuplex.Count == 1 && pclDuplexCmds.Count == 0)
                {
                    Logger.Log("[JobAnalyser.IsDuplexSupported] Exactly one pjl Duplex observed, and no pcl sides found. Assume duplex-supported as true.");
                    return true;
                }

                if (pclDuplexCmds.Count == 1)
                {
                    Logger.Log("[JobAnalyser.IsDuplexSupported] Exactly one pcl sides-command observed. Assume duplex-supported as true.");
                    return true;
                }

                Logger.Log("[JobAnalyser.IsDuplexSupported] {0} pcl sides-command observed. Assume duplex-supported as false.", pclDuplexCmds.Count);
                return false;
            }

            // PCL6 specific tests
            // If MediaSize or Orientation are not the same we conservatively don't support duplex operation
            // this is done to prevent tooling to insert stuff along duplex pages (i.e. cancellations), this
            // ensures then when a tool inserts something, its not placed on the back on top of the content of the page
            // before
            if (!CheckAttributeConsistency(pcl6BeginPageCmds, Pcl6AttrId.MediaSize))
            {
                Logger.Log("[JobAnalyser.IsDuplexSupported] Different MediaSize attributes observed. Assume duplex-supported as false.");
                return false;
            }

            if (!CheckAttributeConsistency(pcl6BeginPageCmds, Pcl6AttrId.Orientation))
            {
                Logger.Log("[JobAnalyser.IsDuplexSupported] Different Orientation attributes observed. Assume duplex-supported as false.");
                return false;
            }

            // we don't really understand what OnePageBinding does - However we need to exclude it from duplex support
            // as it seems to destroy the duplex assumption, that on page used will be imposed per sheet
            if(!CheckAttributeConsistency(pcl6BeginPageCmds, Pcl6AttrId.DuplexPageMode))
            {
                Logger.Log("[JobAnalyser.IsDuplexSupported] Different DuplexPageMode attributes observed. Assume duplex-supported as false.");
                return false;
            }

            // We don't need to check tumble mode, as all other theoretically true duplex features are covered

            if (pcl6BeginPageCmds.Count > 1)
            {
                Logger.Log("[JobAnalyser.IsDuplexSupported] {0} Pcl6 pages detected. Assume duplex-supported as true.", pcl6BeginPageCmds.Count);
                return true;
            }

            Logger.Log("[JobAnalyser.IsDuplexSupported] {0} Pcl6 page detected. Assume duplex-supported as false.", pcl6BeginPageCmds.Count);
            return false;
        }

        /// <summary>
        /// Pages lacking the attribute are skipped; the first attribute found sets the reference
        /// bytes, and every later one must match it byte for byte. No attribute at all counts as
        /// consistent.
        /// </summary>
        private bool CheckAttributeConsistency(IEnumerable<Pcl6Operation> operations, Pcl6AttrId id)
        {
            byte[] value = null;
            foreach (var attr in operations.Select(x => x.FindAttribute(id)))
            {
                if (attr != null)
                {
                    if (value == null)
                    {
                        value = attr.Data;
                    }
                    if (!attr.Data.SequenceEqual(value))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private bool IsMonoSupported()
        {
            // Zero or one PlanesInUse entries allow mono; two or more, even with equal values, do
            // not.
            bool isMonoSupported = pjlPlanesInUse.Count <= 1;
            Logger.Log("[JobAnalyser.IsMonoSupported] {0} pjl-PlanesInUse commands observed. Assume mono-supported as {1}.", pjlPlanesInUse.Count, isMonoSupported); 
            return isMonoSupported;
        }
    }
}
