/*
 * Keeps the virtual printer's finishings list in step with the device and picks its default
 * finishings from staple, bind and punch options. ApplyCapabilities replaces the supported list
 * with the device's, with None added when missing, and narrows the existing default to it;
 * ApplyDefaults rebuilds the default from scratch against that list.
 */
using ElteLix.IppCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    class ConfiguratorFinishings : VirtualPrinterConfiguratorBase
    {
        public ConfiguratorFinishings(IppPrinterObject virtualPrinter)
            : base(virtualPrinter)
        {
        }

        public override void ApplyCapabilities(IppMessage deviceCapabilities)
        {
            var printerFinishingsSupported = deviceCapabilities.GetPrinterAttribute<Finishings[]>("finishings-supported");
            // A device that reports no finishings leaves both the list and the default untouched.
            if (printerFinishingsSupported == null || printerFinishingsSupported.Length == 0)
            {
                return;
            }

            // patch device capability 'finishings-supported' since virtual printer requires 'none' to support basic features like selecting multi-up layout.
            if (!printerFinishingsSupported.Contains(Finishings.None))
            {
                printerFinishingsSupported = new[] { Finishings.None }.Concat(printerFinishingsSupported).ToArray();
            }

            VirtualPrinter.FinishingsSupported = printerFinishingsSupported;
            var vFinishingsDefault = VirtualPrinter.FinishingsDefault.Intersect(printerFinishingsSupported).ToArray();
            // Example: an old default of [Staple, Punch] against device [None, Staple] keeps
            // [Staple]; if nothing survives, the default falls back to [None].
            VirtualPrinter.FinishingsDefault = vFinishingsDefault.Any() ? vFinishingsDefault : new Finishings[] { Finishings.None };
        }

        public override void ApplyDefaults(IReadOnlyDictionary<string, string> intendedDefaults)
        {
            var supported = new HashSet<Finishings>(VirtualPrinter.FinishingsSupported);
            // Any earlier default is discarded: a dictionary without staple, bind or punch keys
            // yields [None], as happens when DefaultDefaults is applied.
            var defaults = new[]
            {
                GetFinishingDefault(intendedDefaults, supported, "staple-default"),
                GetFinishingDefault(intendedDefaults, supported, "bind-default"),
                GetFinishingDefault(intendedDefaults, supported, "punch-default"),
            }
            .Where(f => f != null).Cast<Finishings>().ToArray();

            VirtualPrinter.FinishingsDefault = defaults.Length != 0 ? defaults : new[] { Finishings.None };
        }

        /// <summary>
        /// Returns null when the key is absent, the value is 'none', the converted name is not a
        /// Finishings member, or the finishing is not in the supported set.
        /// </summary>
        internal static Finishings? GetFinishingDefault(IReadOnlyDictionary<string, string> defaults, HashSet<Finishings> supported, string category)
        {
            if (!defaults.TryGetValue(category, out var value))
            {
                return null;
            }

            if (value == "auto")
            {
                value = category switch { "staple-default" => "staple", "bind-default" => "bind", "punch-default" => "punch", _ => "none" };
            }
            if (value != "none" &&
                Enum.TryParse<Finishings>(IppFormatter.DashSeparatedToCamelCase(value), out var f) &&
                supported.Contains(f))
            {
                return f;
            }
            return null;
        }
    }
}
