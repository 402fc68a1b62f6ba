/*
 * Data contracts for a user's accounts: each Account has id, name, code and optional soft and hard
 * limits, and the response lists the accounts with the active account id and an effective balance.
 */
using System;
using System.Runtime.Serialization;

namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    [DataContract]
    public class Account
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public string AccountName { get; set; }

        [DataMember]
        public string AccountCode { get; set; }

        [DataMember]
        public int? SoftLimit { get; set; }

        [DataMember]
        public int? HardLimit { get; set; }
    }

    [DataContract]
    public class GetUserAccountsResponse
    {
        [DataMember]
        public Guid? ActiveAccountId { get; set; }

        [DataMember]
        public decimal? EffectiveBalance { get; set; }

        [DataMember]
        public Account[] Accounts { get; set; }
    }
}
