/*
 * Gives addresses a total order for sorting or for sorted collections, built on the address family
 * and then the raw address bytes.
 */
using System.Collections.Generic;
using System.Net;

namespace ElteLix.SecurePullPrint.Service.Utils {
    /// <summary>
    /// Orders addresses by family, then byte by byte (network order), so 10.0.0.2 &lt; 10.0.0.10.
    /// Null comes first.
    /// </summary>
    public class IPAddressComparer : IComparer<IPAddress> {
        public static IPAddressComparer Default { get; } = new IPAddressComparer();

        public int Compare(IPAddress x, IPAddress y) {
            if (ReferenceEquals(x, y))
                return 0;
            if (x == null)
                return -1;
            if (y == null)
                return 1;
            // Ordering by family first also means both byte arrays have the same length (4 for
            // IPv4, 16 for IPv6) before the loop indexes b with the length of a.
            if (x.AddressFamily != y.AddressFamily)
                return x.AddressFamily.CompareTo(y.AddressFamily);

            var a = x.GetAddressBytes();
            var b = y.GetAddressBytes();
            for (var i = 0; i < a.Length; i++) {
                if (a[i] != b[i])
                    return a[i].CompareTo(b[i]);
            }

            return 0;
        }
    }
}
