/*
 * Wraps a PCL/PJL print job in a read-only stream that rewrites it on the fly to apply a requested
 * copy count, duplex mode and monochrome output. Each Read pulls the next command parsed by
 * PclParser and hands it to a handler chosen by its type. The handler queues either rewritten
 * bytes or the command's original bytes in an internal buffer, and Read drains that buffer into
 * the caller's array. The three handled flags make each PJL insertion happen at most once. When
 * the commands run out or parsing fails, the stream switches to an end-of-data stream or passes
 * the remaining source bytes through.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SecurePullPrint.JobParser
{
    /// <summary>
    /// Sends messages to LogOverride or LogErrorOverride when one is assigned, and otherwise to
    /// TraceLogger; an assigned override replaces the trace output rather than adding to it.
    /// </summary>
    internal class Logger
    {
        /// <summary>
        /// Static, so it is shared by every caller in the process; the override receives the
        /// unformatted format string and the argument array.
        /// </summary>
        public static Action<string, object[]> LogOverride = null;
        public static Action<string, object[]> LogErrorOverride = null;

        internal static void Log(string format, params object[] args)
        {
            LogOverride?.Invoke(format, args);
            if (LogOverride == null)
            {
                TraceLogger.Log(format, args);
            }
        }

        /// <summary>
        /// Without an override, errors go to TraceLogger with an "[Error] " prefix on the format
        /// string, so they obey the same job.parser switch and category as normal lines.
        /// </summary>
        internal static void LogError(string format, params object[] args)
        {
            LogErrorOverride?.Invoke(format, args);
            if (LogErrorOverride == null)
            {
                TraceLogger.Log("[Error] " + format, args);
            }
        }
    }

    class TraceLogger
    {
        private static readonly string formatError = "Logger format error.";
        /// <summary>
        /// The switch named job.parser defaults to "0", so nothing is written unless configuration
        /// enables it.
        /// </summary>
        private static readonly System.Diagnostics.BooleanSwitch LogSwitch = new System.Diagnostics.BooleanSwitch("job.parser", "", "0");

        public static void Log(string format, params object[] args)
        {
            if (!LogSwitch.Enabled) return;

            // A bad format string or an argument mismatch must not break job processing, so
            // formatting errors are swallowed and the fixed formatError text is written instead.
            string msg = formatError;
            try
            {
                msg = string.Format(format, args);
            }
            catch
            {
            }
            System.Diagnostics.Trace.WriteLine(msg, "job.parser");
        }
    }


    /// <summary>
    /// Bytes reach the caller in this order: whatever is queued in currentBuffer first, then, once
    /// currentStream is set, bytes read straight from that stream.
    /// </summary>
    public class JobModifierStream : ReadonlyStream
    {
        /// <summary>
        /// Each pattern is anchored to the start of a PJL line and is case-sensitive; DMINFO also
        /// requires whitespace after the keyword.
        /// </summary>
        static readonly Regex regexEnterLanguage = new Regex(@"^@PJL\s+ENTER\s+LANGUAGE");
        static readonly Regex regexDmInfo = new Regex(@"^@PJL\s+DMINFO\s");
        static readonly Regex regexSetProcessingAction = new Regex(@"^@PJL\s+SET\s+PROCESSINGACTION");
        static readonly Regex regexSetQty = new Regex(@"^@PJL\s+SET\s+QTY");
        static readonly Regex regexSetPlanesInUse = new Regex(@"^@PJL\s+SET\s+PLANESINUSE");
        static readonly Regex regexSetRenderMode = new Regex(@"^@PJL\s+SET\s+RENDERMODE");
        static readonly Regex regexSetDuplex = new Regex(@"^@PJL\s+SET\s+DUPLEX");

        /// <summary>
        /// Requested settings; null means the job keeps its own value for that setting.
        /// OnPcl6Command maps duplex 1 to vertical binding and duplex 2 to horizontal binding.
        /// </summary>
        readonly int? copies;
        readonly int? duplex;
        readonly bool? mono;

        /// <summary>
        /// True once a setting needs no more PJL work, either because it was never requested or
        /// because it has already been written; the constructor sets them first, then the SetPjl
        /// helpers and the SET DUPLEX rewrite.
        /// </summary>
        bool copiesHandled;
        bool duplexHandled;
        bool monoHandled;

        /// <summary>
        /// pjlCount and printDataCount only gate EmitPjlIfNeeded: a PJL header is synthesized only
        /// when a PCL command appears before any PJL block or print data.
        /// </summary>
        int printDataCount;
        int pjlCount;
        int pclCount;
        /// <summary>
        /// Collects every BeginPage and EndPage operation that OnPcl6Command edits, so counting
        /// entries by operator gives the current page number for the first-page check and for log
        /// lines.
        /// </summary>
        readonly List<Pcl6Operation> pcl6PageOperations = new List<Pcl6Operation>();

        readonly bool leaveOpen;
        readonly Stream jobStream;
        readonly IEnumerator<IPrintCommand> printCommandEnumerator;
        readonly object lockObj = new object();

        /// <summary>
        /// Read position in currentBuffer; bytes before it have already been returned to the
        /// caller, and YieldData discards them once the whole buffer has been consumed.
        /// </summary>
        int currentOffset;
        readonly List<byte> currentBuffer = new List<byte>();
        /// <summary>
        /// Null while commands are still being parsed; once it is set, the parser is no longer
        /// advanced and Read copies from this stream after draining the buffer.
        /// </summary>
        Stream currentStream;

        /// <summary>
        /// Throws ArgumentException before any parsing when duplex is outside 0..2, copies is below
        /// 1, or the stream is null or unreadable. leaveOpen decides whether Dispose also disposes
        /// jobStream.
        /// </summary>
        public JobModifierStream(int? copies, int? duplex, bool? mono, Stream jobStream, bool leaveOpen = false)
        {
            if (duplex.HasValue)
            {
                if (duplex.Value < 0 || duplex.Value > 2)
                {
                    throw new ArgumentException("duplex can only be 0,1,2");
                }
            }

            if (copies.HasValue)
            {
                if (copies < 1)
                {
                    throw new ArgumentException("copies must be positive number");
                }
            }

            if (jobStream == null || !jobStream.CanRead)
            {
                throw new ArgumentException("jobStream must be readable");
            }

            this.copies = copies;
            this.duplex = duplex;
            this.mono = mono;
            this.jobStream = jobStream;
            this.leaveOpen = leaveOpen;

            // A setting that was not requested starts out handled, so the PJL rewrite never tries
            // to insert it.
            copiesHandled = !copies.HasValue;
            duplexHandled = !duplex.HasValue;
            monoHandled = !mono.HasValue;

            // The enumerator is created once here and advanced one command per GetNextPrintCommand
            // call.
            printCommandEnumerator = PclParser.Parse(jobStream).GetEnumerator();

            Logger.Log("[JobModifier.ctor] Constructed with copies={0} duplex={1} mono={2}", copies, duplex, mono);
        }

        /// <summary>
        /// Runs under lockObj. Each pass drains queued bytes and returns as soon as count is met.
        /// If a fallback stream is set, it adds one Read from that stream and returns, possibly
        /// with fewer bytes than asked. Otherwise it parses one more command, which queues output,
        /// and loops. A count of 0 returns 0 at once.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (lockObj)
            {
                int n = 0;
                int bytesRead;

                while (true)
                {
                    bytesRead = ReadCurrentBuffer(buffer, offset, count - n);
                    offset += bytesRead;
                    n += bytesRead;

                    if (n == count)
                    {
                        return n;
                    }
                    else if (currentStream != null)
                    {
                        bytesRead = currentStream.Read(buffer, offset, count - n);
                        n += bytesRead;
                        return n;
                    }
                    else if (!GetNextPrintCommand())
                    {
                        // A false result always leaves currentStream set, so this re-entrant call
                        // (Monitor locks are re-entrant) first emits any offloaded bytes just
                        // queued by a parser failure and then reads from the new stream.
                        bytesRead = this.Read(buffer, offset, count - n);
                        n += bytesRead;
                        return n;
                    }
                }
            }
        }

        /// <summary>
        /// Copies queued bytes one at a time from currentOffset, stopping at count or at the end of
        /// the buffer, and returns how many were copied.
        /// </summary>
        int ReadCurrentBuffer(byte[] buffer, int offset, int count)
        {
            int n = 0;
            while ((n < count) && (currentOffset < currentBuffer.Count))
            {
                buffer[offset + n] = currentBuffer[currentOffset];
                currentOffset++;
                n++;
            }
            return n;
        }

        /// <summary>
        /// Returns true after one command has been handled and its output queued. Otherwise it
        /// switches to a fallback and returns false: Stream.Null at the end of the commands, so
        /// later reads return 0 once the buffer is empty, or the rest of the source after a
        /// failure. Handler exceptions are caught here too, such as NotSupportedException while
        /// re-serializing a PCL6 operation.
        /// </summary>
        bool GetNextPrintCommand()
        {
            try
            {
                if (this.printCommandEnumerator.MoveNext())
                {
                    OnPrintCommand(this.printCommandEnumerator.Current);
                    return true;
                }
                else
                {
                    Logger.Log("[JobModifier.GetNextPrintCommand] Finish pulling all print commands.");

                    SwitchToStream(Stream.Null);
                }
            }
            catch (PclParserException ex)
            {
                Logger.LogError("[JobModifier.GetNextPrintCommand] A parser exception occurred: {0}", ex.Message);
                Logger.Log("[JobModifier.GetNextPrintCommand] Switch to leftover stream.");

                // The bytes the failing command had already consumed are queued first, so they
                // precede the leftover stream in the output; jobStream is used when the exception
                // carries no LeftoverStream.
                YieldData(ex.OffloadedBytes);
                SwitchToStream(ex.LeftoverStream ?? jobStream);
            }
            catch (Exception ex)
            {
                Logger.LogError("[JobModifier.GetNextPrintCommand] An unexpected exception occurred: {0}", ex.Message);
                Logger.Log("[JobModifier.GetNextPrintCommand] Switch to original stream.");

                // Any other failure continues unmodified from jobStream at whatever position it
                // has reached.
                SwitchToStream(jobStream);
            }
            return false;
        }

        protected override void Dispose(bool disposing)
        {
            if (!this.leaveOpen)
            {
                this.jobStream.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Appends bytes to the output queue and ignores null or empty input. When every queued
        /// byte has already been read, the buffer is cleared and currentOffset reset first, so the
        /// buffer does not keep growing over a long job.
        /// </summary>
        void YieldData(List<byte> data)
        {
            if (data?.Count > 0)
            {
                if (currentOffset == currentBuffer.Count)
                {
                    currentBuffer.Clear();
                    currentOffset = 0;
                }
                currentBuffer.AddRange(data);
            }
        }

        void SwitchToStream(Stream stream)
        {
            currentStream = stream;
        }

        /// <summary>
        /// Dispatches by runtime type. When a handler returns false, or the command has any other
        /// type, the command's original bytes from GetBytes are queued unchanged.
        /// </summary>
        void OnPrintCommand(IPrintCommand cmd)
        {
            bool handled = false;
            if (cmd is PclCmd pcl)
            {
                handled = OnPclCommand(pcl);
            }
            else if (cmd is Pcl6Command pcl6)
            {
                handled = OnPcl6Command(pcl6);
            }
            else if (cmd is PjlCommands commands)
            {
                handled = OnPjlCommands(commands);
            }
            else if (cmd is PrintData data)
            {
                handled = OnPrintData(data);
            }

            if (!handled)
            {
                YieldData(cmd.GetBytes());
            }
        }

        /// <summary>
        /// Rebuilds the PJL block line by line while any requested setting is still pending, and
        /// returns true so the original bytes are not also emitted. A block flagged with errors, or
        /// one arriving after everything is handled, passes through as is. Because the check
        /// includes duplexHandled, each later block is also rebuilt while a requested duplex has
        /// not yet met a SET DUPLEX line.
        /// </summary>
        bool OnPjlCommands(PjlCommands e)
        {
            pjlCount++;

            if (e.HasError)
            {
                Logger.LogError("[JobModifier.OnPjlCommands] Pjl error(s) detected. Will use the original data");
                return false;
            }

            if (!monoHandled || !copiesHandled || !duplexHandled)
            {
                // Counts SET PROCESSINGACTION lines within this block only.
                int n = 0;
                var buf = new StringBuilder();
                foreach (var p in e.Commands)
                {
                    bool appendLine = true;

                    // Pending mono and copies lines go into buf before the ENTER LANGUAGE line
                    // itself is appended, so they come ahead of the language switch.
                    if (IsEnterLanguageCmd(p))
                    {
                        SetPjlMonoIfNeeded(buf, this.mono);
                        SetPjlCopiesIfNeeded(buf, this.copies);
                    }
                    // For HP only devices, we add this line to indicate the the following PJL values have been changed by the driver.
                    else if (IsDmInfoCmd(p))
                    {
                        SetPjlMonoIfNeeded(buf, this.mono);
                    }
                    // For HP only devices that don't have "DMINFO", normally it is also the last PJL attribute before PCL attribute.
                    // We move SET QTY after that so the PCL attribute won't overwrite the SET QTY value.
                    else if (IsSetProcessingActionCmd(p))
                    {
                        n++;
                        // Copies are inserted just before the second PROCESSINGACTION line of the
                        // block; the first one passes through untouched.
                        if (n == 2)
                        {
                            SetPjlCopiesIfNeeded(buf, this.copies);
                        }
                    }
                    else if (IsSetSetDuplexCmd(p))
                    {
                        if (!duplexHandled)
                        {
                            // duplex 0 gives OFF, and 1 or 2 both give ON. Only the first SET
                            // DUPLEX line is replaced; any later SET DUPLEX lines in the job are
                            // kept as written.
                            var str = (this.duplex == 0) ? "OFF" : "ON";
                            buf.AppendFormat("@PJL SET DUPLEX={0}\r\n", str);
                            Logger.Log("[JobModifier.OnPjlCommands] Change to PJL line: SET DUPLEX={0}", str);
                            appendLine = false;
                            duplexHandled = true;
                        }
                    }
                    else if (IsSetQtyCmd(p))
                    {
                        // Every existing SET QTY line is dropped whenever copies were requested,
                        // including lines after the new one has been written, so only the inserted
                        // value remains.
                        if (this.copies != null)
                        {
                            appendLine = false;
                        }
                    }
                    else if (IsSetSetPlanesInUseCmd(p) || IsSetRenderModeCmd(p))
                    {
                        // Existing RENDERMODE and PLANESINUSE lines are dropped whenever mono is
                        // non-null; with mono false, nothing is written in their place.
                        if (this.mono != null)
                        {
                            appendLine = false;
                        }
                    }

                    if (appendLine)
                    {
                        buf.AppendFormat("{0}\r\n", p);
                    }
                }

                // Won't insert if already inserted.
                SetPjlMonoIfNeeded(buf, this.mono);
                SetPjlCopiesIfNeeded(buf, this.copies);

                var data = Encoding.UTF8.GetBytes(buf.ToString()).ToList();
                YieldData(data);

                return true;
            }

            // Sumatra declares that modification is not supported and we should use the original data.
            return false;
        }

        /// <summary>
        /// Returns true when it has queued replacement bytes. Duplex selection commands get the
        /// requested digit, and a per-page copy count other than 1 is forced to 1, leaving PJL SET
        /// QTY to carry the requested count.
        /// </summary>
        bool OnPclCommand(PclCmd cmd)
        {
            pclCount++;

            var bufferSizeToYield = 1; // This is for return the change in "per-page copies" or "duplex"

            // A non-UEL PCL command seen before any PJL block or print data means the job has no
            // PJL header yet, so one is queued ahead of this command's bytes. Later calls find
            // copies and mono handled and emit nothing.
            if ((this.pjlCount == 0) &&
                (cmd.Descriptor != PclCmdDescriptor.UEL) &&
                (this.printDataCount == 0))
            {
                Logger.Log("[JobModifier.OnPclCommand] Pcl command detected before Pjl. Emit Pjl commands if needed.");
                EmitPjlIfNeeded();
            }

            if (this.duplex != null)
            {
                if (cmd.Descriptor == PclCmdDescriptor.SimplexDuplex)
                {
                    // Every ASCII digit byte in the command is replaced by the requested value;
                    // with duplex 2, a command whose digits read 1 comes out reading 2.
                    var rawData = cmd.GetBytes()
                        .Select(x => (char.IsDigit((char)x)) ? ((byte)('0' + this.duplex.Value)) : x)
                        .ToList();

                    YieldData(rawData);
                    Logger.Log("[JobModifier.OnPclCommand] Apply duplex:{0}", this.duplex.Value);

                    return true;
                }
            }

            if (this.copies != null)
            {
                // this is to have "& l1X"
                if (cmd.Descriptor == PclCmdDescriptor.NumberOfCopies)
                {
                    // A value of 1 is left alone. Otherwise the first digit becomes '1' and every
                    // later digit is dropped, so digits 12 before X come out as 1X.
                    if (cmd.Value != bufferSizeToYield)
                    {
                        var rawData = new List<byte>();
                        var overwrite = false;

                        foreach (var b in cmd.GetBytes())
                        {
                            if (char.IsDigit((char)b))
                            {
                                if (!overwrite)
                                {
                                    rawData.Add(0x31);
                                    overwrite = true;
                                }
                            }
                            else
                            {
                                rawData.Add(b);
                            }
                        }

                        YieldData(rawData);
                        Logger.Log("[JobModifier.OnPclCommand] Change per-page copies from {0} to 1", cmd.Value);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Edits PCL6 page operations through their attribute lists and queues re-serialized bytes
        /// only when an attribute actually changed; all other PCL6 commands return false and pass
        /// through unchanged.
        /// </summary>
        bool OnPcl6Command(Pcl6Command cmd)
        {
            if (cmd is Pcl6Operation op)
            {
                if ((op.Operator == Pcl6Tag.BeginPage) &&
                    (this.duplex != null))
                {
                    pcl6PageOperations.Add(op);
                    // Counts the BeginPage operations collected so far, including this one, so the
                    // first page is 1.
                    var page = pcl6PageOperations.Count(x => x.Operator == Pcl6Tag.BeginPage);

                    // duplex 1 maps to vertical binding, 2 to horizontal binding, and 0 to no
                    // duplex attribute at all.
                    var duplexAttr =
                        (this.duplex == 1) ? new Pcl6AttributeDuplexPageMode(DuplexPageMode.eDuplexVerticalBinding)
                        : (this.duplex == 2) ? new Pcl6AttributeDuplexPageMode(DuplexPageMode.eDuplexHorizontalBinding)
                        : null;

                    if (duplexAttr != null)
                    {
                        // Always set the DuplexPageMode of the first page:
                        if (page == 1)
                        {
                            Logger.Log("[JobModifier.OnPcl6Command] Set first page's DuplexPageMode attribute to {0}.", duplexAttr.Mode);
                            SetPcl6Attribute(op, duplexAttr);
                        }

                        // Remove all existing SimplexPageMode attributes throughout the pages:
                        Logger.Log("[JobModifier.OnPcl6Command] Remove SimplexPageMode attributes from page number {0}.", page);
                        RemovePcl6Attribute(op, Pcl6AttrId.SimplexPageMode);
                    }
                    else
                    {
                        // Remove all existing DuplexPageMode and DuplexPageSide attributes throughout the pages:
                        Logger.Log("[JobModifier.OnPcl6Command] Remove DuplexPageMode and DuplexPageSide attributes from page number {0}.", page);
                        RemovePcl6Attribute(op, Pcl6AttrId.DuplexPageMode);
                        RemovePcl6Attribute(op, Pcl6AttrId.DuplexPageSide);
                    }
                }
                else if ((op.Operator == Pcl6Tag.EndPage) &&
                         (this.copies != null))
                {
                    pcl6PageOperations.Add(op);
                    // Counts only EndPage entries; BeginPage entries in the same list are ignored
                    // here.
                    var page = pcl6PageOperations.Count(x => x.Operator == Pcl6Tag.EndPage);

                    Logger.Log("[JobModifier.OnPcl6Command] Set PageCopies to 1 in page number {0}.", page);
                    // PageCopies is forced to 1 on every page; SetPcl6Attribute leaves the
                    // operation unmodified when it already holds 1.
                    SetPcl6Attribute(op, new Pcl6AttributePageCopies(1));
                }
            }

            // Modified is set only by UpdateAttributes, so an operation the helpers left alone
            // keeps its original raw bytes.
            if (cmd is Pcl6Operation operation && operation.Modified)
            {
                var data = operation.GetBytes();
                YieldData(data);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only counts print-data bytes for the check in OnPclCommand; the data itself is always
        /// passed through.
        /// </summary>
        bool OnPrintData(PrintData cmd)
        {
            printDataCount += (cmd?.GetBytes().Count ?? 0);
            return false;
        }

        void EmitPjlIfNeeded()
        {
            if (copiesHandled && monoHandled)
            {
                return;
            }

            var sb = new StringBuilder();

            sb.Append("@PJL \r\n");
            SetPjlMonoIfNeeded(sb, this.mono);
            SetPjlCopiesIfNeeded(sb, this.copies);
            sb.Append("@PJL \r\n");

            var pjl = Encoding.UTF8.GetBytes(sb.ToString());

            // The UEL bytes are queued before the PJL text.
            YieldData(PjlCommands.UEL.ToList());
            YieldData(pjl.ToList());
        }

        /// <summary>
        /// Appends SET QTY only on the first call, and marks copies handled even when nothing was
        /// appended; a null copies compares false against 0, so nothing is appended.
        /// </summary>
        void SetPjlCopiesIfNeeded(StringBuilder sb, int? copies)
        {
            if (copiesHandled == false)
            {
                if (copies > 0)
                {
                    sb.AppendFormat("@PJL SET QTY={0}\r\n", copies.Value);
                    Logger.Log("[JobModifier.SetPjlCopiesIfNeeded] Add to PJL: SET QTY={0}", copies);
                }
            }
            copiesHandled = true;
        }

        /// <summary>
        /// mono true appends three grayscale lines; mono false appends nothing but still marks mono
        /// handled.
        /// </summary>
        void SetPjlMonoIfNeeded(StringBuilder sb, bool? mono)
        {
            if (monoHandled == false)
            {
                if (mono == true)
                {
                    sb.Append("@PJL SET RENDERMODE=GRAYSCALE\r\n");
                    sb.Append("@PJL SET PLANESINUSE=1\r\n");
                    sb.Append("@PJL SET GRAYSCALE=COMPOSITE\r\n");
                    Logger.Log("[JobModifier.SetPjlMonoIfNeeded] Add to PJL: RENDERMODE=GRAYSCALE, PLANESINUSE=1, GRAYSCALE=COMPOSITE");
                }
            }
            monoHandled = true;
        }

        /// <summary>
        /// Removes every attribute with the given id, and rebuilds the list only when such an
        /// attribute exists, so an operation without it is not marked Modified.
        /// </summary>
        void RemovePcl6Attribute(Pcl6Operation op, Pcl6AttrId id)
        {
            if (op.FindAttribute(id) != null)
            {
                op.UpdateAttributes(op.Attributes.Where(a => a.Id != id));
            }
        }

        /// <summary>
        /// Replaces the first attribute with the same id, or appends the new one at the end when no
        /// attribute has that id. If the existing data is byte-for-byte equal, it returns without
        /// calling UpdateAttributes, so the operation keeps its raw bytes.
        /// </summary>
        void SetPcl6Attribute(Pcl6Operation op, Pcl6Attribute attribute)
        {
            var attrs = new List<Pcl6Attribute>(op.Attributes);
            for (var i = 0; i < attrs.Count; i++)
            {
                if (attrs[i].Id == attribute.Id)
                {
                    if (attrs[i].Data.SequenceEqual(attribute.Data))
                    {
                        return;
                    }

                    attrs[i] = attribute;
                    op.UpdateAttributes(attrs);
                    return;
                }
            }

            attrs.Add(attribute);
            op.UpdateAttributes(attrs);
        }


        static bool IsEnterLanguageCmd(string line)
        {
            return regexEnterLanguage.IsMatch(line);
        }

        static bool IsDmInfoCmd(string line)
        {
            return regexDmInfo.IsMatch(line);
        }

        static bool IsSetProcessingActionCmd(string line)
        {
            return regexSetProcessingAction.IsMatch(line);
        }

        static bool IsSetQtyCmd(string line)
        {
            return regexSetQty.IsMatch(line);
        }

        static bool IsSetSetPlanesInUseCmd(string line)
        {
            return regexSetPlanesInUse.IsMatch(line);
        }

        static bool IsSetRenderModeCmd(string line)
        {
            return regexSetRenderMode.IsMatch(line);
        }

        static bool IsSetSetDuplexCmd(string line)
        {
            return regexSetDuplex.IsMatch(line);
        }
    }

}
