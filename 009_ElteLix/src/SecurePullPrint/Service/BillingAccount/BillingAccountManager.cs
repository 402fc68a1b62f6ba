/*
 * Fetches billing accounts from the cloud gateway and keeps them in an in-memory cache keyed by
 * the account GUID string. Listing a user's accounts first checks the user ID, the billing setting
 * and an existing user token, then stores each returned account in the cache, so later
 * single-account lookups can be answered from it. A single lookup either bypasses the cache or
 * fills it on a miss.
 */
using ElteLix.SecurePullPrint.Core;
using System;
using Evritro.Mps.SecurePullPrint.Interfaces;
using System.Linq;
using System.Threading.Tasks;

namespace ElteLix.SecurePullPrint.Service.BillingAccount
{
	internal class BillingAccountManager : IBillingAccountManager
	{
		private readonly ISettingsManager _settingManager;
		private readonly ICloudApiGateway _cloudApiGateway;
		private readonly IUserTokenManager _userTokenManager;
		/// <summary>
		/// Shared by GetAccount and UpdateAccountsCache; both build keys with Guid.ToString() in
		/// the default format, so both paths must keep formatting IDs the same way for lookups to
		/// hit.
		/// </summary>
		private readonly MemoryCache _accountsCache = new MemoryCache();

		public BillingAccountManager(ISettingsManager settingManager, ICloudApiGateway cloudApiGateway, IUserTokenManager userTokenManager)
		{
			_settingManager = settingManager ?? throw new ArgumentNullException(nameof(settingManager));
			_cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
			_userTokenManager = userTokenManager ?? throw new ArgumentNullException(nameof(userTokenManager));
		}

		public bool BillingAccountEnabled
		{
			get { return _settingManager.LastKnownGood.SecureReleaseSettings.BillingAccountEnabled; }
		}

		public async Task<GetUserAccountsResponse> GetUserAccountsAsync(User user)
		{
			// Checks run in order: user ID, then the billing setting, then the token, so the
			// gateway is only called once all three pass.
			if (string.IsNullOrEmpty(user.Id))
			{
				throw new InvalidOperationException("User.Id not set");
			}

			if (!BillingAccountEnabled)
			{
				throw new InvalidOperationException("BillingAccount not enabled");
			}

			var userJwtToken = await _userTokenManager.GetExistingUserAccessTokenAsync(user, false);
			if (userJwtToken == null)
			{
				throw new InvalidOperationException("Cannot get user's account. User identity not yet acquired.");
			}

			var response = _cloudApiGateway.GetUserAccounts(user.Id, userJwtToken);
			UpdateAccountsCache(response);

			return response;
		}

		public Account GetAccount(Guid accountId, bool disallowCache)
		{
			// With disallowCache the cache is neither read nor written; the freshly fetched
			// account is not stored.
			if (disallowCache) return GetAccount(accountId);

			var id = accountId.ToString();
			if (!_accountsCache.TryGetValue<Account>(id, out var account))
			{
				// Not in cache
				account = GetAccount(accountId);
				_accountsCache.Add<Account>(id, account, 86400);
			}

			return account;
		}

		private Account GetAccount(Guid accountId)
		{
			return _cloudApiGateway.GetAccount(accountId);
		}

		private void UpdateAccountsCache(GetUserAccountsResponse response)
		{
			// A null response or a null Accounts list leaves the cache unchanged, while
			// GetUserAccountsAsync still returns the response to its caller.
			if (response == null) return;

			foreach (var account in response.Accounts ?? Enumerable.Empty<Account>())
			{
				// Uses the same third argument, 86400, as GetAccount, so accounts cached from a
				// listing and from a single lookup get the same setting.
				_accountsCache.Add<Account>(account.Id.ToString(), account, 86400);
			}
		}
	}
}
