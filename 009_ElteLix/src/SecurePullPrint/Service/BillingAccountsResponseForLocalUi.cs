/*
 * Carries a serializable snapshot of a user's billing accounts for the local UI: the account list,
 * which account is active, a balance and two portal links.
 */
using System;
using System.Runtime.Serialization;

using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    [DataContract]
    public class BillingAccountsResponseForLocalUi
	{
        public BillingAccountsResponseForLocalUi() { }

        /// <summary>
        /// The active id and the balance are both nullable, so either may be serialized as null.
        /// </summary>
        [DataMember]
        public Guid? ActiveAccountId { get; set; }

        [DataMember]
        public decimal? EffectiveBalance { get; set; }

        [DataMember]
        public Account[] Accounts { get; set; }

        [DataMember]
        public string UserPortalUrl { get; set; }

        [DataMember]
        public string UserPortalUrlChangeActiveAccount { get; set; }
    }
}
