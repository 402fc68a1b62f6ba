/*
 * Derives connection targets for a direct printer: its port spec, a network address that prefers a
 * resolvable host name over the IP address, and an IPP URL that is built from that address when
 * the configured URL is not absolute.
 */
using Evritro.Mps.SecurePullPrint.Interfaces;
using System;
using ElteLix.SecurePullPrint.Core;

namespace ElteLix.SecurePullPrint.Service.Extensions
{
    public static class DirectPrinterExtensions
    {
        public static PortSpec GetPortSpec(this DirectPrinter directPrinter)
        {
            // With the secure print service port enabled, the port is the fixed name
            // "SecureDeliveryPort" with the flag true; otherwise it is the network address with
            // false.
            return directPrinter.UseSecurePrintServicePort
                ? new PortSpec("SecureDeliveryPort", true)
                : new PortSpec(directPrinter.GetNetworkAddress(), false);
        }

        public static string GetNetworkAddress(this DirectPrinterDto directPrinter)
        {
            return Utilities.IsHostResolvable(directPrinter.HostName)
                ? directPrinter.HostName
                : directPrinter.IpAddress;
        }

        public static Uri GetIppUrl(this DirectPrinterQueueDto directPrinterQueueDto)
        {
            var uriString = directPrinterQueueDto.IppUrl;
            if (Uri.TryCreate(uriString, UriKind.Absolute, out var parsedIppPortUri))
            {
                return parsedIppPortUri;
            }

            var ippPortUriBuilder = new UriBuilder("ipp", directPrinterQueueDto.GetNetworkAddress())
            {
                Path = "ipp/print"
            };

            return ippPortUriBuilder.Uri;
        }
    }
}
