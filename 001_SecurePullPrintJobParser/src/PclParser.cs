/*
 * Splits a print job stream into a lazily produced sequence of commands. Plain byte runs become
 * PrintData, escape sequences become PclCmd objects, PJL lines after a UEL command become
 * PjlCommands, and once PJL enters PCLXL the stream goes to Pcl6StreamParser. Bytes read through
 * ReadByte, ReadBytes or ReadPjlLine collect in the shared data list, and HarvestData swaps it out
 * so each yielded command owns the bytes it came from. Lookahead is undone by pushing bytes back
 * onto the PreviewStream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace SecurePullPrint.JobParser {
  public class PclParser {
    private const int EOF = -1;
    private const int ESC = 27;

    private List<byte> data = new List<byte>();
    private PreviewStream previewStream;
    private bool pcl6Detected = false;

    private PclParser(Stream stream) {
      if (stream == null)
        throw new ArgumentNullException(nameof(stream));
      if (!stream.CanRead)
        throw new ArgumentException("stream is not readable.");

      previewStream = new PreviewStream(stream, true);
    }
    public static IEnumerable<IPrintCommand> Parse(Stream stream) { return new PclParser(stream).Parse(); }

    IEnumerable<IPrintCommand> Parse() {
      while (true) {
        // While pcl6Detected stays true, each pass flushes pending bytes and hands the stream to
        // Pcl6StreamParser before this loop reads a byte itself.
        if (this.pcl6Detected && data.Count > 0) {
          yield return new PrintData(HarvestData());
        }

        if (this.pcl6Detected) {
          var pcl6Commands = Pcl6StreamParser.Parse(previewStream);
          foreach (var x in pcl6Commands) yield return x;
        }

        var b = previewStream.ReadByte();
        if (b == EOF) {
          if (data.Count > 0) {
            yield return new PrintData(HarvestData());
          }
          break;
        } else if (b == ESC) {
            previewStream.Pushback((byte)b);
            if (data.Count > 0) {
              yield return new PrintData(HarvestData());
            }
            foreach (var x in GetPclCommands())
              yield return x;
        } else
            data.Add((byte)b);
      }
    }

    /// <summary>
    /// Read a PJL line from the underlying stream into the specified
    /// buffer.  Return true if the content looks a PJL line, otherwise
    /// return false.
    /// </summary>
    bool ReadPjlLine(List<byte> targetBuffer) {
      int b;
      var stash = new List<byte>();

      const string prefix = "@PJL";
      foreach (var ch in prefix) {
        b = previewStream.ReadByte();
        if (b != EOF)
          stash.Add((byte)b);
        // A mismatch or end of stream ends the match. Pushing the stash in reverse restores the
        // order: after reading '@','P','X' the pushes are X, P, @, so the next reads give @, P, X.
        if (b != ch) {
          // Not a match, but content already got consumed, push 'em back!
          foreach (var x in stash.Reverse<byte>())
            previewStream.Pushback(x);
          return false;
        }
      }

      targetBuffer.AddRange(stash);
      while ((b = previewStream.ReadByte()) != EOF ) {
        targetBuffer.Add((byte)b);
        if (b == '\n')
          break;
      }

      return true;
    }

    PjlCommands ReadPjlCommands() {
      // If the first line is not PJL, nothing is collected, and GetPclCommands yields nothing for
      // the empty result.
      while (ReadPjlLine(data))
        continue;
      return new PjlCommands(HarvestData());
    }

    IEnumerable<IPrintCommand> GetPclCommands() {
      if (ReadByte() != ESC)
        yield break;

      PclCmd cmd = null;
      // The first call parses the whole escape. Later calls reuse its parameterized and group
      // characters for combined sequences until a command reports IsTerminated.
      while (true) {
        if (cmd == null || !cmd.IsTerminated)
          yield return cmd = GetOneCommand(cmd);
        else
          break;
      }

      if (cmd.Descriptor == PclCmdDescriptor.UEL) {
        var pjl = ReadPjlCommands();
        if (pjl.HasError || !supportedPersonalities.Any(x => x == pjl.Personality))
          throw new PclParserException($"Encounter unsupported feature in PJL: PJL.Error={pjl.HasError}, PJL.Language={pjl.Personality}", null) {
            OffloadedBytes = pjl.OriginalBytes,
            LeftoverStream = previewStream
          };
        pcl6Detected = pjl.Personality == PjlPersonality.PCLXL;

        if (pjl.GetBytes().Any())
        {
            yield return pjl;
        }
      }
    }

    PclCmd GetOneCommand(PclCmd prevCmd) {
      PclCmd cmd;
      if (prevCmd == null) {
        var b = (char)ReadByte(true);
        // Any character from 0x30 to 0x7E right after the escape forms a two-character command
        // such as Esc E; unfamiliar ones are only logged.
        if (PclRange.TwoCharCmd.InRange(b)) {
          if ("=9EYZ".IndexOf(b) < 0)
            Logger.Log("[PclParser.GetOneCommand] Unrecognized two-Char command: <Esc>{0}", b);
          return new PclCmd { Command = b, RawData = HarvestData() };
        } else if (PclRange.Parameterized.InRange(b)) {
          cmd = new PclCmd { Parameterized = b };
          cmd.Group = ReadGroup();
        } else
          throw new PclParserException($"Invalid parameterized character:{(int)b}", null) {
            OffloadedBytes = data,
            LeftoverStream = previewStream
          };
      } else {
        cmd = new PclCmd {
          Parameterized = prevCmd.Parameterized,
          Group = prevCmd.Group,
        };
      }

      // Trace for Esc%-12345X: '%' is parameterized, '-' is outside the group range and is pushed
      // back, ReadNumber yields -12345 and ReadCommand gives 'X'.
      cmd.Value = ReadNumber();
      cmd.Command = ReadCommand();

      if (!PclRange.AllValidCmd.InRange(cmd.Command))
        throw new PclParserException($"Invalid command character:{(int)cmd.Command}", null) {
          OffloadedBytes = data,
          LeftoverStream = previewStream
        };

      if (cmd.Descriptor.HasData) {
        var value = cmd.Value.GetValueOrDefault();
        // The bound keeps ExtraBytes plus value within int. A missing value counts as 0, and the
        // cast drops fractions, so 1.5 reads 1 byte plus ExtraBytes.
        if (value < 0 || value > int.MaxValue - cmd.Descriptor.ExtraBytes)
          throw new PclParserException($"Invalid data length:{value}", null) {
            OffloadedBytes = data,
            LeftoverStream = previewStream
          };
        var len = cmd.Descriptor.ExtraBytes + (int)value;
        cmd.Data = ReadBytes(len);
      }

      cmd.RawData = HarvestData();
      return cmd;
    }

    decimal? ReadNumber() {
      var chars = new List<char>();
      const int MAX_LEN = 32;
      // Takes at most 32 digits, signs and dots. The first other character is pushed back for
      // ReadCommand, and no characters gives null.
      while (chars.Count < MAX_LEN) { 
        var b = ReadByte();
        if (b == EOF) 
          break;
        var c = (char)b;
        if (char.IsDigit(c) || "+-.".IndexOf(c) > -1)
          chars.Add(c);
        else {
          UndoReadByte();
          break;
        }
      }
      return chars.Count == 0 ? default(decimal?) : decimal.Parse(new string(chars.ToArray()), CultureInfo.InvariantCulture);
    }

    char ReadGroup() {
      var b = ReadByte(true);
      if (PclRange.Group.InRange(b))
        return (char)b;
      UndoReadByte();
      return '\0';
    }

    char ReadCommand() {
      return (char)ReadByte(true);
    }

    byte[] ReadBytes(int length) {
      var ret = previewStream.ReadBytes(length);
      data.AddRange(ret);
      return ret;
    }

	/// <summary>
	/// Every byte read is recorded in data. At end of stream it returns -1, or throws with the
	/// bytes recorded so far when throwOnEof is set.
	/// </summary>
	private int ReadByte(bool throwOnEof = false) {
      var v = previewStream.ReadByte();
      if (v == EOF) {
        if (throwOnEof)
          throw new PclParserException("Unexpected end of stream.", null) {
            OffloadedBytes = data,
            LeftoverStream = previewStream
          };
      } else
        data.Add((byte)v);
      return v;
    }

    /// <summary>
    /// Needs the previous ReadByte to have recorded a byte, so it is called only after a read that
    /// was not EOF.
    /// </summary>
    void UndoReadByte() {
      var b = data[data.Count - 1];
      data.RemoveAt(data.Count - 1);
      previewStream.Pushback(b);
    }

    List<byte> HarvestData()
    {
        return Interlocked.Exchange(ref data, new List<byte>());
    }

    /// <summary>
    /// PJL naming any other personality, including Unrecognized, makes GetPclCommands throw.
    /// </summary>
    static PjlPersonality[] supportedPersonalities =
      new [] { PjlPersonality.PCL, PjlPersonality.PCLXL, PjlPersonality.NotSpecified };
  }

  class PclRange {
    public int Lower;
    public int Upper;

    public bool InRange(int i) { return i >= Lower && i <= Upper; }

    public static PclRange AllValidCmd = new PclRange { Lower = 0x30, Upper = 0x7E };
    public static PclRange TwoCharCmd = new PclRange { Lower = 0x30, Upper = 0x7E };
    public static PclRange Parameterized = new PclRange { Lower = 0x21, Upper = 0x2F };
    public static PclRange Parameter = new PclRange { Lower = 0x60, Upper = 0x7E };
    public static PclRange Group = new PclRange { Lower = 0x60, Upper = 0x7E };
    public static PclRange Terminator = new PclRange { Lower = 0x40, Upper = 0x5E };
  }
}
