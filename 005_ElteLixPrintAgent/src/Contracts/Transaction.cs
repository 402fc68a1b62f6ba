/*
 * Records how a job reached the printer and at what time.
 */
using System;

namespace ElteLix.PrintAgent.Contracts
{
    public class Transaction
    {
        public TransactionType Type { get; set; }

        public DateTime Time { get; set; }
    }
}
