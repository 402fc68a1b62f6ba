/*
 * Gives each configurator the virtual printer it edits, rejecting null at construction, and
 * declares the two abstract steps: capabilities from a device response, then intended defaults.
 */
using ElteLix.IppCore;
using System;
using System.Collections.Generic;

namespace ElteLix.SecurePullPrint.Service.Ipp.Configurator
{
    abstract class VirtualPrinterConfiguratorBase : IVirtualPrinterConfigurator
    {
        protected readonly IppPrinterObject VirtualPrinter;

        public abstract void ApplyCapabilities(IppMessage deviceCapabilities);

        public abstract void ApplyDefaults(IReadOnlyDictionary<string, string> intendedDefaults);

        protected VirtualPrinterConfiguratorBase(IppPrinterObject virtualPrinter)
        {
            VirtualPrinter = virtualPrinter ?? throw new ArgumentNullException(nameof(virtualPrinter));
        }

        /// <summary>
        /// Category is the runtime class name, e.g. 'ConfiguratorColor'.
        /// </summary>
        public string Category => GetType().Name;
    }
}
