/*
 * Contract for fetching a user's billing accounts asynchronously, or one account by id with
 * optional cache bypass.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using System;
using System.Threading.Tasks;

namespace ElteLix.SecurePullPrint.Service.BillingAccount
{
    public interface IBillingAccountManager
    {
        Task<GetUserAccountsResponse> GetUserAccountsAsync(User user);
        Account GetAccount(Guid accountId, bool disallowCache = false);
    }
}
