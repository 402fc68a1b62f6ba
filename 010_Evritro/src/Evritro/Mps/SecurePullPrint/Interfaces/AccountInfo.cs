/*
 * Extends an account with its effective balance, which can be null.
 */
namespace Evritro.Mps.SecurePullPrint.Interfaces
{
    using System.Runtime.Serialization;

    public class AccountInfo : Account
    {
        [DataMember]
        public decimal? EffectiveBalance { get; set; }

        /// <summary>
        /// Copies the id, name, code and both limits into a new instance and sets the balance. A
        /// null account throws NullReferenceException.
        /// </summary>
        public static AccountInfo FromAccountWithBalance(Account account, decimal? effectiveBalance)
        {
            return new AccountInfo
            {
                Id = account.Id,
                AccountName = account.AccountName,
                AccountCode = account.AccountCode,
                HardLimit = account.HardLimit,
                SoftLimit = account.SoftLimit,
                EffectiveBalance = effectiveBalance
            };
        }
    }
}
