/*
 * Keeps short-lived in-memory sessions for authenticated users and resolves them from an
 * "X-Spp-Session <id>" authorization value. CachePrincipal first prunes expired entries, then
 * creates a principal with a new GUID session id and the current tick count, and enqueues it.
 * ToAuthorization yields the header value that GetPrincipal later parses and looks up. All
 * sessions share one static queue. Entries older than the ten-minute TTL are rejected on lookup
 * and are removed only during the next CachePrincipal.
 */
using System;
using System.Security.Principal;
using System.Text;
using System.Collections.Concurrent;
using System.Linq;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service
{
    public class SppSessionPrincipal : IPrincipal
    {
        public string SessionId { get; }
        public string Username { get; }
        public string Domain { get; }
        public int Timestamp { get; }

        private const string SppSessionScheme = "X-Spp-Session";
        private static readonly ConcurrentQueue<SppSessionPrincipal> Sessions = new ConcurrentQueue<SppSessionPrincipal>();
        private static readonly object PruneLock = new object();

        private SppSessionPrincipal(string username, string domain)
        {
            SessionId = Guid.NewGuid().ToString();
            Username = username;
            Domain = domain;
            // Environment.TickCount counts milliseconds, the same unit as Ttl.
            Timestamp = Environment.TickCount;
        }

        /// Return SPP user principal.
        /// null returned in case of errors.
        public static SppSessionPrincipal GetPrincipal(string authorization)
        {
            string[] toks = (authorization ?? "").Split(' ');
            // A null header is treated as empty and fails this scheme check.
            if (toks[0] != SppSessionScheme)
            {
                Logger.Log("[SppSessionPrincipal.GetPrincipal] Authorization scheme '" + toks[0] + "' not supported.");
                return null;
            }
            if (toks.Length != 2)
            {
                Logger.Log("[SppSessionPrincipal.GetPrincipal] Bad authorization format: " + authorization);
                return null;
            }
            // Linear scan over the whole queue, including expired entries that have not been
            // pruned yet.
            SppSessionPrincipal principal = Sessions.FirstOrDefault(x => x.SessionId == toks[1]);
            if (principal == null)
            {
                Logger.Log("[SppSessionPrincipal.GetPrincipal] Warning - No cached entry found for '" + toks[1] + "'.");
                return null;
            }

            if (Environment.TickCount - principal.Timestamp > Ttl)
            {
                // not removed here; outdated sessions are removed when a new principal is cached
                return null;
            }

            return principal;
        }

        /// Return cached SPP user principal.
        public static SppSessionPrincipal CachePrincipal(string username, string domain)
        {
            Logger.LogVerbose("[SppSessionPrincipal.CachePrincipal] adding " + domain + "\\" + username + " to cache.");
            RemoveOutdatedSessions();

            SppSessionPrincipal principal = new SppSessionPrincipal(username, domain);
            Sessions.Enqueue(principal);

            return principal;
        }

        /// <summary>
        /// 600000 ms, i.e. ten minutes.
        /// </summary>
        const int Ttl = 600000;

        public static string GetAuthenticateHeaderValue()
        {
            return SppSessionScheme;
        }

        public string ToAuthorization()
        {
            StringBuilder builder = new StringBuilder(SppSessionScheme);
            builder.Append(" ");
            builder.Append(SessionId);
            return builder.ToString();
        }

        /// Remove outdated sessions from Queue
        private static void RemoveOutdatedSessions()
        {
            lock (PruneLock)
            {
                // Entries are enqueued in creation order, so once the head is within the TTL the
                // rest are too, and the scan stops. The lock keeps two pruners from peeking the
                // same head and dequeuing a live entry.
                while (Sessions.TryPeek(out SppSessionPrincipal principal) && Environment.TickCount - principal.Timestamp > Ttl)
                {
                    Sessions.TryDequeue(out _);
                }
            }
        }

        #region IPrincipal

        IIdentity IPrincipal.Identity => throw new NotImplementedException();

        bool IPrincipal.IsInRole(string role) => throw new NotImplementedException();

        #endregion
    }
}
