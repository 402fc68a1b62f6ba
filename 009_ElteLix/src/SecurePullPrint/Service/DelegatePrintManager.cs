/*
 * Handles delegate printing through the cloud gateway: searching for delegate users, per-user
 * automatic delegates, and assigning delegates to jobs with the owner's email as label.
 * DelegatePrintFeatureEnabled is false on a print server; FindUser and SetUserAutoDelegate then
 * throw, while the other delegate operations return empty results or do nothing. Auto-delegate
 * settings are cached in memory per user. Before job-related calls, AddUserEmailWhenNeeded tries,
 * at most once a minute per user, to fill a missing email from the cloud or from the injected
 * email searcher.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Mail;
using System.Text.RegularExpressions;
using System.Threading;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Core.Common;
using Evritro.Mps.SecurePullPrint.Interfaces;

namespace ElteLix.SecurePullPrint.Service
{
    internal class DelegatePrintManager : IDelegatePrintManager
    {
        /// <summary>
        /// Lifetime value passed to MemoryCache.Add for every auto-delegate entry.
        /// </summary>
        private const int MemoryCacheTtl = 86400;

        private readonly ISettingsManager _settingsManager;
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly IUserTokenManager _userTokenManager;
        private readonly IUserIdentityManager _userIdentityManager;
        private readonly Func<string, string> _userEmailSearcher;
        private readonly bool _isPrintServer;
        /// <summary>
        /// When true, auto-delegate lookups always reach the cloud; results are still stored in the
        /// memory cache but never read from it.
        /// </summary>
        private readonly bool _disableCache;

        private readonly MemoryCache _memoryCache = new MemoryCache();
        /// <summary>
        /// Throttle state per name@domain for AddUserEmail, compared case-insensitively and emptied
        /// once it exceeds 4096 entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, RecentFindEmailAction> _recentEmailActions = new ConcurrentDictionary<string, RecentFindEmailAction>(StringComparer.OrdinalIgnoreCase);

        public DelegatePrintManager(ISettingsManager settingManager, ICloudApiGateway cloudApiGateway, IUserTokenManager userTokenManager, IUserIdentityManager userIdentityManager, Func<string, string> userEmailSearcher, bool isPrintServer, bool disableCache = false)
        {
            _settingsManager = settingManager ?? throw new ArgumentNullException(nameof(settingManager));
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
            _userTokenManager = userTokenManager ?? throw new ArgumentNullException(nameof(userTokenManager));
            _userIdentityManager = userIdentityManager ?? throw new ArgumentNullException(nameof(userIdentityManager));
            _userEmailSearcher = userEmailSearcher ?? throw new ArgumentNullException(nameof(userEmailSearcher));
            _isPrintServer = isPrintServer;
            _disableCache = disableCache;
        }
        /// <summary>
        /// Throws when the feature is off or the requesting user has no access token; the search
        /// runs in the cloud under that user's token.
        /// </summary>
        public DelegatePrintUser FindUser(string term, IUser requestingUser)
        {
            ThrowOnDelegatePrintNotEnabled();

            var userAccessToken = GetUserAccessToken(requestingUser);
            return _cloudApiGateway.FindDelegateUser(term, userAccessToken);
        }

        /// <summary>
        /// Returns null while the feature is off. First tries to fill the user's email, swallowing
        /// failures, then serves the cached auto-delegate or fetches and caches it.
        /// </summary>
        public AutoDelegate GetUserAutoDelegate(IUser user)
        {
            if (!DelegatePrintFeatureEnabled)
                return null;

            AddUserEmailWhenNeeded(user, true);

            var key = CacheKeyFor(user);
            if (!_disableCache && _memoryCache.TryGetValue(key, out AutoDelegate result))
            {
                return result;
            }

            var accessToken = GetUserAccessToken(user);
            result = _cloudApiGateway.GetUserAutoDelegate(user, accessToken);
            _memoryCache.Add(key, result, MemoryCacheTtl);
            return result;
        }

        /// <summary>
        /// The cache is written only after the cloud call returns, so a failed update keeps the old
        /// cached value and a successful one is seen by GetUserAutoDelegate at once.
        /// </summary>
        public void SetUserAutoDelegate(IUser user, AutoDelegate autoDelegate)
        {
            ThrowOnDelegatePrintNotEnabled();

            var accessToken = GetUserAccessToken(user);
            _cloudApiGateway.SetUserAutoDelegate(user, autoDelegate, accessToken);

            var key = CacheKeyFor(user);
            _memoryCache.Add(key, autoDelegate, MemoryCacheTtl);
        }

        /// <summary>
        /// Needs both a user id and an access token, each of which throws when missing. The owner
        /// label is the stored email when present, else name@domain, and the job goes out as a
        /// one-element batch.
        /// </summary>
        public void SetJobDelegatedUsers(IUser user, Guid jobId, DelegatePrintUser[] delegatePrintUsers)
        {
            if (!DelegatePrintFeatureEnabled) return;

            AddUserEmailWhenNeeded(user, true);

            var userId = GetUserId(user);
            var accessToken = GetUserAccessToken(user);

            var ownerEmail = GetUserEmail(user, true) ?? user.Name + "@" + user.Domain;
            
            Logger.Log($"[DelegatePrintManager.SetJobDelegatedUsers] Owner {ownerEmail} delegating job {jobId} to {delegatePrintUsers.Length} users.");

            _cloudApiGateway.BatchSetJobDelegates(new SetJobDelegatesRequest
            {
                Delegates = new[]
                {
                    new JobDelegate {JobId = jobId, OwnerDisplayName = ownerEmail, DelegateTo = delegatePrintUsers}
                },
            }, userId, accessToken);
        }

        /// <summary>
        /// Delegates the job only when an auto-delegate exists and is Enabled; a null result
        /// compares as not true and nothing is sent.
        /// </summary>
        public void SetJobAutoDelegatedUsers(IUser user, Guid jobId)
        {
            if (!DelegatePrintFeatureEnabled) return;

            Logger.LogVerbose($"[DelegatePrintManager.SetJobAutoDelegatedUsers] Job: {jobId}");

            var autoDelegate = GetUserAutoDelegate(user);
            if (autoDelegate?.Enabled == true)
            {
                SetJobDelegatedUsers(user, jobId, autoDelegate.Users);
            }
        }

        /// <summary>
        /// With the feature off, the response carries an empty, non-null Delegates array.
        /// </summary>
        public GetJobDelegatesResponse BatchGetJobDelegates(IUser user, Guid[] jobIds)
        {
            if (!DelegatePrintFeatureEnabled)
            {
                return new GetJobDelegatesResponse { Delegates = Array.Empty<JobDelegate>() };
            }

            AddUserEmailWhenNeeded(user, true);

            var userId = GetUserId(user);
            var accessToken = GetUserAccessToken(user);
            return _cloudApiGateway.BatchGetJobDelegates(new GetJobDelegatesRequest { JobIds = jobIds }, userId, accessToken);
        }

        /// <summary>
        /// A print server never reports the feature as enabled, whatever the customer setting says.
        /// </summary>
        public bool DelegatePrintFeatureEnabled
        {
            get { return _settingsManager.LastKnownGood.SecureReleaseSettings.DelegatePrintEnabled && !_isPrintServer; }
        }

        /// <summary>
        /// Example: Name 'User1', NormalizedDomain null, Domain 'CORP' gives
        /// 'AutoDelegate#User1@CORP'; unlike the privacy region key, case is kept.
        /// </summary>
        private static string CacheKeyFor(IUser user)
        {
            return $"AutoDelegate#{user.Name}@{user.NormalizedDomain ?? user.Domain}";
        }

        /// <summary>
        /// A null or empty token throws, so no cloud call is made without the user's token.
        /// </summary>
        private string GetUserAccessToken(IUser user)
        {
            var accessToken = _userTokenManager.GetExistingUserAccessTokenAsync(user, false).GetAwaiter().GetResult();
            if (string.IsNullOrEmpty(accessToken))
            {
                throw new InvalidOperationException($"User '{user.Name}@{user.Domain}' not registered with Beacon");
            }
            return accessToken;
        }

        private string GetUserId(IUser user)
        {
            var userId = _userIdentityManager.GetUserInfo(user)?.Id;
            if (string.IsNullOrEmpty(userId))
            {
                throw new InvalidOperationException($"User '{user.Name}@{user.Domain}' has no Beacon Id");
            }
            return userId;
        }

        /// <summary>
        /// With noThrow, a missing email comes back as null or empty instead of an exception.
        /// </summary>
        private string GetUserEmail(IUser user, bool noThrow = false)
        {
            var email = _userIdentityManager.GetUserInfo(user)?.Email;
            if (string.IsNullOrEmpty(email) && !noThrow)
            {
                throw new InvalidOperationException($"User '{user.Name}@{user.Domain}' has no email set");
            }
            return email;
        }

        /// <summary>
        /// With dontThrow the exception filter catches and logs any failure; otherwise failures
        /// reach the caller.
        /// </summary>
        public void AddUserEmailWhenNeeded(IUser user, bool dontThrow = false)
        {
            try
            {
                AddUserEmail(user);
            }
            catch (Exception e) when (dontThrow)
            {
                Logger.LogError($"[DelegatePrintManager.AddUserEmailWhenNeeded] Exception: {e.Message}");
            }
        }

        /// <summary>
        /// Checks the customer setting directly rather than DelegatePrintFeatureEnabled, and acts
        /// only under Kerberos authentication.
        /// </summary>
        private void AddUserEmail(IUser user)
        {
            if (!_settingsManager.LastKnownGood.SecureReleaseSettings.DelegatePrintEnabled)
            {
                return;
            }

            if (_userIdentityManager.CurrentAuthenticationType != AuthenticationType.Kerberos)
            {
                return;
            }

            if (_recentEmailActions.Count > 4096)
            {
                _recentEmailActions.Clear();
            }
            var userNameDomain = $"{user.Name}@{user.Domain}";
            // A new entry has StartTimeUtc at DateTime.MinValue, so a user's first attempt is
            // never throttled.
            var lastAction = _recentEmailActions.GetOrAdd(userNameDomain, new RecentFindEmailAction());
            if (lastAction.TooCloseToLastAction)
            {
                Logger.Log($"[DelegatePrintManager.AddUserEmail] Skip since too close to last action: {lastAction.StartTimeUtc.ToLocalTime()}");
                return;
            }

           
            // Set before the lock and before the checks below, so repeated or concurrent calls
            // within one minute skip instead of queueing, even when this attempt finds nothing.
            lastAction.StartTimeUtc = DateTime.UtcNow;

            // The per-user lock serializes lookups for one user while other users proceed in
            // parallel.
            lock (lastAction.Lock)
            {
                var userInfo = _userIdentityManager.GetUserInfo(user);
                if (userInfo == null) return;
                // Nothing to do when the user is unknown locally or already has an email.
                if (!string.IsNullOrEmpty(userInfo.Email)) return;

                var accessToken = _userTokenManager.GetExistingUserAccessTokenAsync(user, false).GetAwaiter().GetResult();
                if (accessToken == null || string.IsNullOrEmpty(accessToken))
                {
                    return;
                }

                Logger.LogVerbose($"[DelegatePrintManager.AddUserEmail] Getting user '{userNameDomain}' email from Beacon cloud");
                // The cloud copy is tried first; an email found there is only stored locally.
                var email = _cloudApiGateway.GetUserEmail(user, accessToken);
                if (!string.IsNullOrEmpty(email))
                {
                    Logger.Log($"[DelegatePrintManager.AddUserEmail] Got email '{email}'. Persist to local");
                    _userIdentityManager.SetUserInfo(user, new UserInfo {Id = userInfo.Id, Email = email});
                    return;
                }

                Logger.LogVerbose($"[DelegatePrintManager.AddUserEmail] Getting user '{userNameDomain}' email from Active Directory");
                // Otherwise the searcher is asked with name@domain, and a validated result is
                // stored locally and then pushed to the cloud.
                email = ValidateEmail(_userEmailSearcher(userNameDomain));

                if (email != null)
                {
                    Logger.Log($"[DelegatePrintManager.AddUserEmail] Got email '{email}' from AD. Updating Beacon");
                    _userIdentityManager.SetUserInfo(user, new UserInfo { Id = userInfo.Id, Email = email });
                    _cloudApiGateway.SetUserEmail(user, email, accessToken);
                }
            }
        }

        /// <summary>
        /// Captures the address inside angle brackets of a 'Display Name &lt;local@domain&gt;'
        /// string, with 1 to 64 characters before the '@' and 1 to 255 after, none of them '@',
        /// '&lt;' or '&gt;'.
        /// </summary>
        private static readonly Regex RegexEmailWithDisplayName = new Regex(".*<(?<email>[^@<>]{1,64}@[^@<>]{1,255})>");

        /// <summary>
        /// Returns null for empty input. A bracketed address wins; else the input is split on
        /// commas, spaces and semicolons, and the first token that splits at its first '@' into
        /// parts within 1 to 64 and 1 to 255 characters is returned. Example: 'n/a; user@host'
        /// skips 'n/a' and returns 'user@host'.
        /// </summary>
        private string ValidateEmail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return null;
            }

            var match = RegexEmailWithDisplayName.Match(email);
            if (match.Success)
            {
                Logger.Log($"[DelegatePrintManager.ValidateEmail] Found email with display name.");
                return match.Groups["email"].Value;
            }

            var splitChars = ", ;".ToCharArray();
            foreach (var part in email.Split(splitChars, StringSplitOptions.RemoveEmptyEntries))
            {
                // Splitting into at most two parts leaves any later '@' inside the domain part.
                var pair = part.Split(new [] {'@'}, 2);
                if (pair.Length != 2 || pair[0].Length < 1 || pair[0].Length > 64 || pair[1].Length < 1 || pair[1].Length > 255)
                { 
                    Logger.Log($"[DelegatePrintManager.ValidateEmail] Not a valid email - {part}");
                    continue;
                }
                return part;
            }
            Logger.Log($"[DelegatePrintManager.ValidateEmail] Return null as no email detected.");
            return null;
        }

        private void ThrowOnDelegatePrintNotEnabled()
        {
            if (!DelegatePrintFeatureEnabled)
                throw new InvalidOperationException("DelegatePrint is not enabled for current customer.");
        }

        /// <summary>
        /// Throttle record for one user: TooCloseToLastAction stays true for one minute after
        /// StartTimeUtc, and Lock guards that user's lookup.
        /// </summary>
        private class RecentFindEmailAction
        {
            private static readonly TimeSpan RepeatTolerance = TimeSpan.FromMinutes(1);

            public DateTime StartTimeUtc { get; set; }
            public bool TooCloseToLastAction => DateTime.UtcNow - StartTimeUtc < RepeatTolerance;

            public object Lock { get; } = new object();
        }
    }
}
