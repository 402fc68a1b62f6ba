/*
 * Caches, per user, the recent release targets the cloud reports, keyed case-insensitively by
 * name@domain. Users enter the tracked set through TrackUser or PostUserReleaseActivity.
 * DownloadUsersRecentReleaseTargets then fills the cache for every tracked user, and
 * GetUsersCachedReleaseTargets only reads what the last download stored, never calling the cloud
 * itself.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Evritro.Mps.SecurePullPrint.Interfaces;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    /// <summary>
    /// Keeps the users seen printing here and their recent release targets (printers), fetched
    /// from the cloud, so they are known for a failover release while the cloud is unreachable.
    /// </summary>
    internal class ReleaseActivityManager : IReleaseActivityManager
    {
        private readonly ICloudApiGateway _cloudApiGateway;
        private readonly ConcurrentDictionary<string, User> _trackedUsers = new ConcurrentDictionary<string, User>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, ReleaseTarget[]> _releaseTargets = new ConcurrentDictionary<string, ReleaseTarget[]>(StringComparer.OrdinalIgnoreCase);

        public ReleaseActivityManager(ICloudApiGateway cloudApiGateway)
        {
            _cloudApiGateway = cloudApiGateway ?? throw new ArgumentNullException(nameof(cloudApiGateway));
        }

        /// <summary>
        /// Prefers the normalized domain: name "u1" with NormalizedDomain null and Domain "CORP"
        /// gives "u1@CORP", and because the dictionaries ignore case "U1@corp" is the same entry.
        /// </summary>
        private static string KeyFor(User user) => $"{user.Name}@{user.NormalizedDomain ?? user.Domain}";

        public ReleaseTarget[] GetUsersCachedReleaseTargets(User user, int maximum)
        {
            _releaseTargets.TryGetValue(KeyFor(user), out var targets);
            // A user never downloaded gives an empty array; a negative maximum is clamped to zero,
            // so maximum -3 returns no targets.
            return (targets ?? Array.Empty<ReleaseTarget>()).Take(Math.Max(0, maximum)).ToArray();
        }

        public void DownloadUsersRecentReleaseTargets()
        {
            foreach (var entry in _trackedUsers)
            {
                try
                {
                    // A null answer is stored as empty and replaces older targets; a failure keeps
                    // the previous entry and moves on to the next user.
                    _releaseTargets[entry.Key] = _cloudApiGateway.DownloadUserRecentReleaseTargets(entry.Value) ?? Array.Empty<ReleaseTarget>();
                }
                catch (Exception e)
                {
                    Logger.LogError($"[ReleaseActivityManager.DownloadUsersRecentReleaseTargets] {entry.Key}: {e.Message}");
                }
            }
        }

        public void PostUserReleaseActivity(User user, ReleaseActivity releaseActivity)
        {
            // The user is tracked before posting, so even when the post throws the user is
            // included in the next download.
            TrackUser(user);
            _cloudApiGateway.PostUserReleaseActivity(user, releaseActivity);
        }

        /// <summary>
        /// Returns the number of users tracked.
        /// </summary>
        public int TrackUser(User user)
        {
            // A null user or one without a name is ignored, yet the current count is still
            // returned.
            if (user?.Name != null)
            {
                // Assigning by indexer replaces the stored User under the same key, keeping the
                // latest instance.
                _trackedUsers[KeyFor(user)] = user;
            }
            return _trackedUsers.Count;
        }
    }
}
