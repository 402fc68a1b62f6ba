/*
 * Holds one parsed PCL escape sequence (its parameterized, group and command characters, numeric
 * value and raw bytes) and turns those characters into a signature string that selects a shared
 * descriptor from the PclCmdDescriptor catalog.
 */
using System;
using System.Collections.Generic;

namespace SecurePullPrint.JobParser
{
    public class PclCmd : IPrintCommand
    {
        internal char Parameterized;
        internal char Group;
        internal char Command;
        internal byte[] Data = new byte[] { };
        internal List<byte> RawData;
        public decimal? Value;
        private PclCmdDescriptor descriptor;

        public bool IsTwoCharCmd
        {
            get
            {
                // A command counts as two-character only when no parameterized char was stored and
                // the command char falls in PclRange.TwoCharCmd.
                return Parameterized == '\0' && PclRange.TwoCharCmd.InRange(Command);
            }
        }
        public bool IsTerminated
        {
            get
            {
                return IsTwoCharCmd || PclRange.Terminator.InRange(Command) || Command == '\0';
            }
        }
        public string Signature
        {
            get
            {
                if (Parameterized == '\0' && Command == '\0')
                {
                    return "(Empty)";
                }

                if (IsTwoCharCmd)
                {
                    return CharToString(Command);
                }
                // Example: Parameterized '&', Group 'l', Command 'x' gives "&l#X"; the value
                // becomes '#' and only the command char is upper-cased, so lower-case command
                // letters reach the same catalog key.
                return $"{CharToString(Parameterized)}{CharToString(Group)}#{CharToString(Char.ToUpperInvariant(Command))}";
            }
        }

        public PclCmdDescriptor Descriptor
        {
            get
            {
                // Looked up on first access and then cached, so a later change to the characters
                // does not refresh it.
                descriptor = descriptor ?? PclCmdDescriptor.GetDescriptor(this);
                return descriptor;
            }
        }

        public override string ToString()
        {
            return $"<ESC>{CharToString(Parameterized)}{CharToString(Group)}{Value}{CharToString(Command)} {Descriptor}";
        }

        /// <summary>
        /// Returns an empty new list instead of null when no raw bytes were kept.
        /// </summary>
        public List<byte> GetBytes()
        {
            return RawData ?? new List<byte>();
        }

        private static string CharToString(char c)
        {
            return c != '\0' ? c.ToString() : "";
        }
    }
}
