/*
 * Event data carrying one DirectPrinter to handlers; it is set in the constructor and cannot be
 * reassigned.
 */
using System;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    public class DirectPrinterEventArgs : EventArgs
    {
        public DirectPrinterEventArgs(DirectPrinter directPrinter)
        {
            this.DirectPrinter = directPrinter;
        }

        /// <summary>
        /// Stored as passed, without a null check.
        /// </summary>
        public DirectPrinter DirectPrinter { get; }
    }
}
