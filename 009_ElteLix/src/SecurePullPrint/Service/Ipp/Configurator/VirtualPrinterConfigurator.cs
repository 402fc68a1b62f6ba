/*
 * Base for fitting one capability category of a virtual IPP printer to a real device.
 * ApplyCapabilities narrows the supported values to those the device also lists under
 * CapabilityKey and moves the default to the first remaining value if it dropped out.
 * ApplyDefaults then takes a subclass-parsed default from a string map, but only if that value is
 * within the current capabilities, so calling it after ApplyCapabilities keeps the default inside
 * the narrowed set.
 */
using ElteLix.IppCore;
using ElteLix.SecurePullPrint.Core;
using ElteLix.SecurePullPrint.Service.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    internal abstract class VirtualPrinterConfigurator<T> : VirtualPrinterConfiguratorBase
    {
        protected VirtualPrinterConfigurator(IppPrinterObject virtualPrinter, string capabilityKey) : base(virtualPrinter)
        {
            CapabilityKey = capabilityKey;
        }

        internal abstract T[] PrinterCapabilities { get; set; }
        internal abstract T PrinterDefault { get; set; }
        internal string CapabilityKey { get; }

        public override void ApplyCapabilities(IppMessage deviceCapabilities)
        {
            T[] consolidatedCapabilities = ConsolidateCapabilities(deviceCapabilities);
            PrinterCapabilities = consolidatedCapabilities;
            // First() needs at least one value; consolidation can only come back empty when
            // PrinterCapabilities is already empty.
            if (!consolidatedCapabilities.Contains(PrinterDefault))
            {
                PrinterDefault = consolidatedCapabilities.First();
            }
        }

        public override void ApplyDefaults(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            var intendedDefault = GetDefault(intendedDefaults);
            // GetDefault must return a boxed T or null, because the cast here throws for any other
            // type.
            if (intendedDefault != null && PrinterCapabilities.Contains((T)intendedDefault))
            {
                PrinterDefault = (T)intendedDefault;
                Logger.LogVerbose($"[VirtualPrinterConfigurator.ApplyDefaults] Category:{Category} Default:{intendedDefault}");
            }
        }

        internal T[] ConsolidateCapabilities(IppMessage deviceCapabilities)
        {
            var deviceType = deviceCapabilities.GetPrinterAttribute<T[]>(CapabilityKey);
            if (deviceType == null)
            {
                return PrinterCapabilities;
            }

            // Intersect keeps the virtual printer's order and drops duplicates: virtual [A4,
            // Letter, A3] with device [Letter, A4] gives [A4, Letter].
            var consolidatedCapabilities = PrinterCapabilities.Intersect(deviceType).ToArray();
            if (consolidatedCapabilities.Any())
            {
                return consolidatedCapabilities;
            }

            Logger.LogVerbose($"[VirtualPrinterConfigurator.ConsolidateCapabilities] Consolidated caps are empty. Fallback to virtual printer original.");
            return PrinterCapabilities;
        }

        /// <summary>
        /// Returns the raw string unchanged, or null when the key is absent.
        /// </summary>
        internal object GetIntendedDefaultAsString(IReadOnlyDictionary<string, string> intendedDefaults, string key)
        {
            if (!intendedDefaults.TryGetValue(key, out var value))
            {
                return null;
            }

            return value;
        }

        /// <summary>
        /// The dash-separated keyword is converted to camel case before parsing into TK; a missing
        /// key or an unparseable value gives null.
        /// </summary>
        internal object GetIntendedDefaultAsKeyword<TK>(IReadOnlyDictionary<string, string> intendedDefaults, string key) where TK : struct
        {
            if (intendedDefaults.TryGetValue(key, out var value) &&
                Enum.TryParse(IppFormatter.DashSeparatedToCamelCase(value), out TK valueEnum))
            {
                return valueEnum;
            }

            return null;
        }

        internal abstract object GetDefault(IReadOnlyDictionary<string, string> intendedDefaults);
    }
}
