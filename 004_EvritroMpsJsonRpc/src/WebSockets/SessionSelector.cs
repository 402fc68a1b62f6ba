using System;
using System.Linq;

namespace Evritro.Mps.JsonRpc.WebSockets
{
    /// <summary>
    /// Picks the session a routed request goes to. A session matches a route when its routing key
    /// starts with it; its routing distance is the number of '#' segments its key has beyond the route.
    /// </summary>
    public class SessionSelector
    {
        private readonly Random _random = new Random();

        public string SelectSession(IConnectionSessionHost host, string route, RouteSelection routeSelection)
        {
            if (string.IsNullOrEmpty(route))
            {
                return null;
            }

            if (routeSelection == RouteSelection.Exact)
            {
                return host.ContainsSession(route) ? route : null;
            }

            var matched = host.ListSessions()
                .Where(key => key.StartsWith(route, StringComparison.Ordinal))
                .Select(key => new { Key = key, Distance = key.Substring(route.Length).Count(c => c == '#') })
                .ToList();

            if (matched.Count == 0)
            {
                return null;
            }

            if (routeSelection == RouteSelection.FirstMatched)
            {
                int minDistance = matched.Min(x => x.Distance);
                matched = matched.Where(x => x.Distance == minDistance).ToList();
            }

            lock (this._random)
            {
                return matched[this._random.Next(matched.Count)].Key;
            }
        }
    }
}
