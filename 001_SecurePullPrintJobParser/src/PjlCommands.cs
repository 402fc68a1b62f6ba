using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SecurePullPrint.JobParser
{
    /// <summary>
    /// This is a very very very basic PJL parser
    /// </summary>
    public class PjlCommands : IPrintCommand
    {
        /// <summary>
        /// Get the original bytes
        /// </summary>
        public List<byte> OriginalBytes { get; }

        /// <summary>
        /// Get the commands found in the bytes
        /// </summary>
        public List<string> Commands { get; }

        /// <summary>
        /// True if any parsing error detected
        /// </summary>
        public bool HasError { get; private set; }

        /// <summary>
        /// The end-of-command marker for the PJL is U+001B 25 2D 31 32 33 34 35 58, also known as Esc%-12345X.
        /// </summary>
        public static readonly byte[] UEL =
          Encoding.GetEncoding("ISO8859-1").GetBytes("\x1B%-12345X");

        /// <summary>
        /// Get the printing personality detected
        /// </summary>
        public PjlPersonality Personality { get; private set; }

        /// <summary>
        ///  If defined, specifies the number (an integer) of copies to print with jobs that
        ///  enable multiple “collated” copies.
        /// </summary>
        public int? CollatedCopies { get; private set; }

        /// <summary>
        /// If defined, specifies the number (an integer) of channels the printer uses for color
        /// renderings.
        /// </summary>
        public int? PlanesInUses { get; private set; }

        /// <summary>
        /// If defined, specifies the number (an integer) of copies to print with jobs that
        /// do not enable multiple “collated” copies.
        /// </summary>
        public int? UncollatedCopiesDefault { get; private set; }

        /// <summary>
        /// If defined, specifies whether two-sided (true) or one-sided (false) printing is to be
        /// used as the default.
        /// </summary>
        public bool? DuplexDefault { get; private set; }

        /// <summary>
        /// Set to 1 by JOB and -1 by EOJ; if both appear, the last one wins; otherwise it stays 0.
        /// </summary>
        internal int JobDelta { get; private set; }

        /// <summary>
        /// Ctor
        /// </summary>
        public PjlCommands(List<byte> bytes)
        {
            OriginalBytes = bytes;
            Commands = new List<string>();
            // Any parse exception is turned into HasError instead of escaping, so construction
            // always succeeds.
            try
            {
                this.Parse();
            }
            catch (Exception ex)
            {
                HasError = true;
                Logger.Log("[PjlCommands.ctor] Set HasError, due to parsing exception: {0}",
                  ex.Message);
            }
        }

        /// <summary>
        /// Access the bytes that define this command
        /// </summary>
        public List<byte> GetBytes()
        {
            return OriginalBytes;
        }

        public override string ToString()
        {
            if (HasError)
                return "[PJL with errors]";
            return string.Join("\r\n", Commands);
        }

        void Parse()
        {
            // UTF-8 decoding is used here; non-ASCII bytes may decode differently from the raw
            // bytes in OriginalBytes.
            using (var rdr = new StreamReader(
              new MemoryStream(OriginalBytes.ToArray()),
              Encoding.UTF8))
            {
                string line;
                while ((line = rdr.ReadLine()) != null)
                {
                    // Blank lines, such as the one left by CR LF handling or trailing padding, are
                    // skipped and not recorded.
                    if (line == "")
                        continue;

                    // The prefix requires a space, so a bare "@PJL" line is treated as non-PJL and
                    // stops parsing.
                    if (!line.StartsWith("@PJL "))
                    {
                        HasError = true;
                        Logger.Log("[PjlCommands.Parse] Stop PJL parsing after encountering non-PJL line: {0}", line);
                        break;
                    }
                    // '=' is a separator, so "SET COPIES=2" and "SET COPIES = 2" both give the
                    // tokens [@PJL, SET, COPIES, 2].
                    var toks = line.Split(" \t=".ToArray(), StringSplitOptions.RemoveEmptyEntries);
                    var cmd = toks.Length <= 1 ? "" : toks[1].ToUpperInvariant();
                    switch (cmd)
                    {
                        case "ENTER":
                            if (toks.Length >= 4 && toks[2].ToUpperInvariant() == "LANGUAGE")
                            {
                                Personality = TryParsePersonality(toks[3]);
                                break;
                            }
                            Logger.Log("[PjlCommands.Parse] Unrecognized ENTER command: {0}", line);
                            break;
                        case "RESET":
                        // Both clear collated copies and planes; UncollatedCopiesDefault and
                        // DuplexDefault are kept.
                        case "INITIALIZE":
                            CollatedCopies = null;
                            PlanesInUses = null;
                            break;
                        case "JOB":
                            JobDelta = 1;
                            // JOB and EOJ also reset the per-job values.
                            goto case "RESET";
                        case "EOJ":
                            JobDelta = -1;
                            goto case "RESET";
                        case "SET":
                          if (toks.Length >= 4)
                            ParseSetCommand(toks);
                          else
                            Logger.Log("[PjlCommands.Parse] Unrecognized SET command: {0}", line);
                          break;
                        case "OPMSG":
                        case "STMSG":
                        case "DEFAULT":
                        case "COMMENT":
                        case "INQUIRE":
                        case "USTATUS":
                        case "FSMKDIR":
                        case "FSQUERY":
                        case "USTATUSOFF":
                        case "FSDOWNLOAD":
                        case "DMINFO":
                        case "RDYMSG":
                        case "FSINIT":
                        case "ECHO":
                        case "INFO":
                        case "DINQUIRE":
                        case "FSAPPEND":
                        case "FSDELETE":
                        case "FSUPLOAD":
                        case "FSDIRLIST":
                        // An empty command comes from a line holding only "@PJL ".
                        case "":
                            break;
                        default:
                            Logger.Log("[PjlCommands.Parse] Unexpected command: {0}", line);
                            break;
                    }
                    // Every PJL line is recorded, including unrecognized ones.
                    this.Commands.Add(line);
                }
            }
        }

        void ParseSetCommand(string[] toks)
        {
            var what = toks[2].ToUpperInvariant();
            var val = toks[3].ToUpperInvariant();
            switch (what)
            {
                case "QTY":
                    // A non-integer value sets the property back to null instead of keeping the
                    // earlier value.
                    CollatedCopies = TryParseInteger(val);
                    break;
                case "PLANESINUSE":
                    PlanesInUses = TryParseInteger(val);
                    break;
                case "COPIES":
                    UncollatedCopiesDefault = TryParseInteger(val);
                    break;
                case "DUPLEX":
                    // Any value other than ON or OFF leaves DuplexDefault unchanged.
                    if (val == "ON")
                        DuplexDefault = true;
                    if (val == "OFF")
                        DuplexDefault = false;
                    break;
            }
        }

        static PjlPersonality TryParsePersonality(string s)
        {
            s = (s ?? "").ToUpperInvariant();
            PjlPersonality ret;
            // Enum.TryParse also accepts numeric strings, so "1" maps to whichever personality has
            // that value.
            if (!Enum.TryParse<PjlPersonality>(s, out ret))
                return PjlPersonality.Unrecognized;
            return ret;
        }

        static int? TryParseInteger(string s)
        {
            int i;
            if (!int.TryParse(s, out i))
                return null;
            return i;
        }
     }
}
